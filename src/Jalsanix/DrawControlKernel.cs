/*
 * Draws one dialog control according to its type, mostly by recording draw commands with
 * GraphicsSystem during _Initialize. Text controls with a positive optional speed are instead
 * revealed progressively. Continue redraws them with more characters each frame and returns Yield
 * until the whole string is shown. All other types finish in _Initialize, so Continue returns Done
 * straight away.
 */
using UnityEngine;

namespace Jalsanix
{
	/// <summary>
	/// Support for drawing controls.
	/// </summary>
	class DrawControlKernel : CallKInstructionStateFrame
	{
		private GraphicsSystem graphics;
		private ClassHelper classHelper;
		private Kernel kernel;

		/// <summary>
		/// The text command kept for progressive drawing across Continue calls.
		/// </summary>
		private DrawFontCommand dfcTypeWriter;  // synthesized SCI2.
		private bool doTypeWriter;
		/// <summary>
		/// Both values are in seconds. elapsedTime grows by Time.deltaTime on each Continue.
		/// </summary>
		private float elapsedTime;
		private float totalTime;
		/// <summary>
		/// Added to a Bitmap control caption's y position.
		/// </summary>
		private const ushort HackBitmapTextOffset = 5;

		public DrawControlKernel()
		{ }

		protected override void _Initialize()
		{
			kernel = interpreter.Kernel;
			graphics = interpreter.Kernel.Graphics;
			classHelper = interpreter.ClassHelper;
			doTypeWriter = false;
			Accessor control = new Accessor(GetArg(0), classHelper);
		    ControlState state = control.state;
			switch (control.ControlType)
			{
				case ControlType.Edit:
                    DrawFontCommand dfc;
                    dfc = new DrawFontCommand();
                    dfc.PriColor = -1;
                    dfc.State = state;
                    dfc.Type = control.ControlType;
                    dfc.Font = (SCIFont)interpreter.LoadResource(ResourceType.Font, control.font);
                    Rectangle r = control.nsRect;
                    dfc.x = r.x;
                    dfc.y = r.y;
                    dfc.Width = r.Width;
                    dfc.TextColor = graphics.Port.Foreground;
                    dfc.BgColor = graphics.Port.Background;
                    dfc.String = interpreter.ReadString(control.text);

                    short cursor = (short)control.cursor;
                    // The picNotValid flag tells the recorder whether the picture is still
                    // awaiting a redraw.
                    graphics.RecordDrawEdit(dfc, r, kernel.picNotValid != 0, cursor);
					break;
				case ControlType.Icon:
					DrawViewCommand dvc;
					dvc = new DrawViewCommand();
					dvc.Scale = 100;    // don't scale.
					dvc.ChannelMask = 0x00FF;	// all hues.
					dvc.Number = control.view;
					dvc.View = (View)interpreter.LoadResource(ResourceType.View, control.view);
					dvc.Loop = control.loop;
					dvc.Cel = control.cel;
					dvc.Priority = -1;
					// Can change loop and cel in place against the loaded view before the cel is
					// recorded.
					kernel.FixLoopCel(dvc.View, ref dvc.Loop, ref dvc.Cel);
					Rectangle rect1 = control.nsRect;
					dvc.x = rect1.x;
					dvc.y = rect1.y;
					Rectangle recticon = graphics.RecordDrawCel(dvc, true);
					// Shows exactly the rectangle that RecordDrawCel reports as drawn.
					graphics.BitsShowGlobal(recticon, true);
					break;
				case ControlType.Selector:
                    DrawSelectorCommand dsc;
                    dsc = new DrawSelectorCommand();
                    dsc.Font = (SCIFont)interpreter.LoadResource(ResourceType.Font, control.font);
                    // The arrow glyphs always come from font resource 0.
                    dsc.ArrowFont = (SCIFont)interpreter.LoadResource(ResourceType.Font, 0);
                    dsc.State = control.state;
                    dsc.nsRect = control.nsRect;
                    dsc.x = control.PosX;
                    dsc.y = control.PosY;
                    dsc.TopTextAddress = control.lsTopSelector;
                    dsc.Mark = control.mark;
                    graphics.RecordDrawSelector(dsc);
					break;
				case ControlType.Button:
					graphics.DrawButton(interpreter.ReadString(control.text), control.nsRect, (SCIFont)interpreter.LoadResource(ResourceType.Font, control.font), state, kernel.picNotValid != 0);
					break;
				case ControlType.Text:
					DrawFontCommand dfc2;
					dfc2 = new DrawFontCommand();
					dfc2.PriColor = -1;
					dfc2.State = state;
					dfc2.Type = control.ControlType;
					dfc2.Font = (SCIFont)interpreter.LoadResource(ResourceType.Font, control.font);
					Rectangle textRect = control.nsRect;
					dfc2.x = textRect.x;
					dfc2.y = textRect.y;
					dfc2.Width = textRect.Width;
					dfc2.TextColor = graphics.Port.Foreground;
					dfc2.BgColor = graphics.Port.Background;
					dfc2.String = interpreter.ReadString(control.text);
					dfc2.Align = (TextAlignment)control.mode;

                    // SCI2
                    if (control.speed_optional > 0 && dfc2.String.Length > 0)
                    {
                        // For example, 20 characters at speed 50 give 1000 ms, so totalTime is 1.0
                        // seconds. The first draw then happens in Continue.
                        doTypeWriter = true;
                        dfcTypeWriter = dfc2;
                        int totalMs = dfc2.String.Length * control.speed_optional;
                        totalTime = totalMs / 1000f;
                        elapsedTime = 0;
                    }
                    else
                    {
					    graphics.RecordDrawFont(dfc2, kernel.picNotValid != 0, true, false);
                    }
					break;
				case ControlType.Bitmap:
					// With no saved under-bits, the area is filled with the port background
					// instead.
					SavePixels orig = control.underBits == Reg.Null ? null : interpreter.GetSavePixels(control.underBits);
					Rectangle r2 = control.nsRect;
					if (orig != null)
					{
						// Restore to backup
						int originX = graphics.Port.GlobalClientRect.x + r2.x;
						int originY = graphics.Port.GlobalClientRect.y + r2.y;
						orig.DrawPixels(graphics.DisplayBuffer, originX, originY);
					}
					else
					{
						// Record restore
						graphics.PaintRect(r2, (byte)graphics.Port.Background, DrawEnable.Visual);
					}
                    Reg textadd = control.text;
                    // The caption is drawn twice: first in back at x+3, then in color one pixel up
                    // and to the left. With nsRect.x 10, for example, the two passes land at x 13
                    // and 12.
                    if (textadd != Reg.Null)
                    {
                        string text = interpreter.ReadString(textadd);
                        DrawFontCommand dfc3;
                        dfc3 = new DrawFontCommand();
                        dfc3.PriColor = -1;
                        dfc3.Font = (SCIFont)interpreter.LoadResource(ResourceType.Font, control.font);
                        dfc3.Type = ControlType.Text;
                        dfc3.TextColor = control.back;
                        dfc3.BgColor = -1;
                        dfc3.String = text;
                        dfc3.Width = r2.Width - 4;
                        dfc3.x = r2.x + 1 + 2;
                        dfc3.y = r2.y + 1 + HackBitmapTextOffset;
                        dfc3.Align = TextAlignment.Center;
                        graphics.RecordDrawFont(dfc3, kernel.picNotValid != 0, false, false);
                        dfc3.x -= 1;
                        dfc3.y -= 1;
                        dfc3.TextColor = control.color;
                        graphics.RecordDrawFont(dfc3, kernel.picNotValid != 0, false, false);
                    }
                    // A selected control gets a foreground frame plus a background frame inset by
                    // one pixel.
                    if ((control.state & ControlState.Selected) == ControlState.Selected)
                    {
                        graphics.FrameRect(r2, (byte)graphics.Port.Foreground, DrawEnable.Visual);
                        Rectangle r3 = r2;
                        r3.Inflate(-1, -1);
                        graphics.FrameRect(r3, (byte)graphics.Port.Background, DrawEnable.Visual);
                    }
                    // Redraws the whole control rectangle, which covers both the restore and the
                    // caption.
                    graphics.BitsShow(r2, true); // must be called or the control will never appear.
					break;
			}
		}
        
        public override StepResult Continue()
        {
            StepResult doRes = StepResult.Done;

            // The character count scales with time. For example, 20 characters with totalTime 1.0
            // and 0.25 s elapsed print 5. Once elapsed exceeds total, the full string is drawn and
            // the call ends with Done.
            if (doTypeWriter)  // SCI2
            {
                elapsedTime += Time.deltaTime;
                if (elapsedTime > totalTime)
                {
                    dfcTypeWriter.CharactersToPrint = dfcTypeWriter.String.Length;
                }
                else
                {
                    dfcTypeWriter.CharactersToPrint = (int)((dfcTypeWriter.String.Length * elapsedTime) / totalTime);
                    doRes = StepResult.Yield;
                }
                graphics.RecordDrawFont(dfcTypeWriter, kernel.picNotValid != 0, true, false);
            }

            return doRes;
        }
    }
}
