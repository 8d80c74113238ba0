/*
 * Drawing flags and a blend record. AltSignalBits values combine as a bitmask, and BlendInfo pairs
 * an alpha byte with source and destination blend factors.
 */
using System;

namespace Jalsanix
{
    [Flags]
    internal enum AltSignalBits : ushort
    {
        None,
        DontWriteVis = 0x1,
        SetColorMap = 0x2,
        WriteAlways = 0x4,
    }

    internal struct BlendInfo
    {
        public byte Alpha;
        public BlendMode SourceBlend;
        public BlendMode DestBlend;
    }

    internal enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 2,
        InvSrcAlpha = 3,
    }
}
