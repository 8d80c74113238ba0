/*
 * Window style bits that combine; Default sets none of them.
 */
using System;

namespace Jalsanix
{
    [Flags]
    internal enum WindowFlags
    {
        Default = 0,
        Transparent = 0x01,
        NoFrame = 0x02,
        Title = 0x04,
        TopMost = 0x08,
        NoDraw = 0x80,
    }
}
