using System;
using System.Collections.Generic;

namespace Jalsanix
{
    public static class SegmentIds
    {
        // empty handle segment
        public const ushort Immediate = 2000;

        // stack segment
        public const ushort Stack = 2001;

        // clones segment
        public const ushort Clones = 2002;

        // save dir segment
        public const ushort SaveDir = 2003;

        // nodes segments
        public const ushort Nodes = 2004;

        // lists nodes segments
        public const ushort Lists = 2005;

        public const ushort Memory = 2006;

        /// <summary>
        /// One past the last valid id.
        /// </summary>
        public const ushort SegmentMax = 2007;

        public const ushort Invalid = 0xffff;
    }
}
