/*
 * A Unity component that draws a small performance overlay onto the interpreter's menu port each
 * frame. For every counter it keeps a ring buffer of the last 60 samples, plots them as vertical
 * bars scaled to the buffer's peak, and labels that peak. Start must run before LateUpdate, since
 * it gets the graphics system and allocates the buffers. OnDisable passes the overlay rectangle,
 * one pixel taller, to BitsShowGlobal.
 */
using System;
using UnityEngine;
using Jalsanix;

public class InGamePerf : MonoBehaviour
{
    private const int LastNToShow = 60;
    private const int LabelWidth = 40;
    private const int Height = 30;

    /// <summary>
    /// One ring buffer per entry of counterInfos, each LastNToShow long. currentIndex is the slot
    /// written this frame, and it is shared by all buffers.
    /// </summary>
    private long[][] lastValues;

    public Interpreter Interpreter;

    private GraphicsSystem graphics;
    private int currentIndex = 0;

    private struct PerfCounterInfo
    {
        public PerfCounter Counter;
        public bool ShowMs;
        public byte Color;
        public string FormatString;
    }

    /// <summary>
    /// Counters are drawn top to bottom, one row of Height pixels each. ShowMs entries are divided
    /// by 10000 before formatting; the others are printed raw.
    /// </summary>
    private static PerfCounterInfo[] counterInfos = new PerfCounterInfo[]
    {
        new PerfCounterInfo { Counter = PerfCounter.Update, ShowMs = true, Color = 238, FormatString = "Updt: {0:0.00}ms"},
        new PerfCounterInfo { Counter = PerfCounter.DrawPic, ShowMs = true, Color = 136, FormatString = "DrPc: {0:0.00}ms"},
        new PerfCounterInfo { Counter = PerfCounter.InstructionCount, ShowMs = false, Color = 102, FormatString = "Inst: {0}"},
    };

    void Start()
    {
        graphics = Interpreter.Kernel.Graphics;
        lastValues = new long[counterInfos.Length][];
        for (int i = 0; i < counterInfos.Length; ++i)
        {
            lastValues[i] = new long[LastNToShow];
        }
    }

    void OnDisable()
    {
        Rectangle r = new Rectangle(0, 0, 100, Height * counterInfos.Length + 1);
        graphics.BitsShowGlobal(r, true);
    }

    void LateUpdate()
    {
        // With three counters the overlay is 100 pixels wide and 90 tall; it is cleared before the
        // rows are redrawn.
        Rectangle r = new Rectangle(0, 0, 100, Height * counterInfos.Length);

        // The previous port is restored at the end, so later drawing does not stay on the menu
        // port.
        Port prev = graphics.Port;
        graphics.SetPort(graphics.MenuPort);

        graphics.FillRect(r, DrawEnable.Direct, 0, 15, 0, null);

        // y is the bottom of the current row, and the bars grow upward from it.
        int y = Height;
        int x = 0;

        for (int counterIndex = 0; counterIndex < counterInfos.Length; ++counterIndex)
        {
            long[] values = lastValues[counterIndex];
            values[currentIndex] = Interpreter.GetPerfCounter(counterInfos[counterIndex].Counter);

            long max = 0;

            // The peak over the whole buffer sets the scale. A zero peak, such as at startup
            // before any sample is nonzero, skips the row, so the division below never divides by
            // zero.
            for (int i = 0; i < LastNToShow; ++i)
            {
                max = Math.Max(max, values[i]);
            }

            if (max > 0)
            {
                for (int i = 0; i < LastNToShow; ++i)
                {
                    // Starting one past currentIndex walks from the oldest sample to the newest,
                    // so the newest lands at the right edge. With currentIndex 5, i=0 reads slot 6
                    // and i=59 reads slot 5.
                    int index = (i + currentIndex + 1) % LastNToShow;
                    // Bar height is value*Height/max: a sample at half the peak gives a 15-pixel
                    // bar.
                    graphics.DrawLine(x + i, y, x + i, (int)(y - values[index] * Height / max), -1, -1, -1, counterInfos[counterIndex].Color);
                }

                DrawFontCommand fontCmd = new DrawFontCommand();
                fontCmd.Font = (SCIFont)Interpreter.LoadResource(ResourceType.Font, 0x6A);
                fontCmd.TextColor = 0xFF;
                fontCmd.BgColor = 0;
                // For ShowMs counters the peak is divided by 10000, so 25000 shows as "Updt:
                // 2.50ms".
                if (counterInfos[counterIndex].ShowMs)
                    fontCmd.String = String.Format(counterInfos[counterIndex].FormatString, max / 10000f);
                else
                    fontCmd.String = String.Format(counterInfos[counterIndex].FormatString, max);
                // The label sits just right of the 60-pixel graph, 15 pixels above the row's
                // bottom.
                fontCmd.x = x + LastNToShow;
                fontCmd.y = y - 15;
                graphics.RecordDrawFont(fontCmd, false, false, true);
            }

            y += Height;
        }

        graphics.SetPort(prev);

        // Advances the shared ring slot, wrapping from 59 back to 0.
        currentIndex++;
        currentIndex %= LastNToShow;
    }
}
