/*
 * Describes controls and the data handed to text drawing. It holds a control type code, a set of
 * control state bits, and a text draw request. That request carries font, origin, colours,
 * alignment, width, pixel save and restore handles and optional limits. A cel placement record
 * adds a minimum priority colour and a control mask.
 */
using System;
using System.Collections.Generic;

namespace Jalsanix
{
    internal enum ControlType
    {
        None = 0x0000,
        Button = 0x0001,
        Text = 0x0002,
        Edit = 0x0003,
        Icon = 0x0004,
        Selector = 0x0006,
        Bitmap = 0x0008,
    }

    /// <summary>
    /// Each state has its own bit, so a control can carry several at once; for example 0x0001 |
    /// 0x0008 is a selectable control that is selected.
    /// </summary>
    [Flags]
    internal enum ControlState
    {
        Selectable = 0x0001,
        Exit = 0x0002,

        Disabled = 0x0004,
        Selected = 0x0008,
    }

    internal struct DrawFontCommand
    {
        // Font must be preexisting.
        public SCIFont Font;

        // (X,Y) is the origin.
        public int x;
        public int y;

        public int TextColor;

        public int BgColor;

        public int PriColor;

        public TextAlignment Align;
        public int Width;

        // This is the string to print.
        public string String;

        public SavePixels SavePixels;
        public SavePixels RestorePixels;

        public ControlType Type;
        public ControlState State;

        public int? CharactersToPrint;
        public int? MaxLines;

        public List<ColorRange> ColorRanges;
    }

    internal struct DisplacementMapInfo
    {
        public Cel Cel;

        public int X;
        public int Y;

        public byte MinPriColor;
        public ushort ControlMask;
    }
}
