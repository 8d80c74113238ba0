/*
 * Draw requests for a view cel and for a selector control. The view command carries loop and cel
 * numbers, screen position, priority and signal bits. It also holds an optional mask view with its
 * own placement, plus rotation, scale, remap and optional blending. The selector command carries
 * its mark, text address, position, fonts, rectangle and state.
 */
using UnityEngine;

namespace Jalsanix
{
    internal struct DrawViewCommand
    {
        public int Loop;
        public int Cel;
        public View View;
        public int Priority; // only used if SIGNAL_FIXED_PRI is not set

        public int x; // SCREEN coordinates
        public int y; // SCREEN coordinates

        public Rect celRectF;
        public int Number;
        public SignalBits Signal;

        public ushort DisplacementControlMask;
        public byte ChannelMask;
        public byte[] AdjustExisting;

        public int MaskLoop;
        public int MaskCel;
        public View MaskView;
        public int MaskX;
        public int MaskY;

        public int Rotation;
        public int Scale;

        public short Remap;

        public BlendInfo? BlendInfo;
        public AltSignalBits AltSignalBits;
    }

    internal struct DrawSelectorCommand
    {
        public int Mark;
        public Reg TopTextAddress;
        public int x;
        public int y;
        public SCIFont Font;
        public SCIFont ArrowFont;
        public Rectangle nsRect;
        public ControlState State;
    }
}
