/*
 * A single bit flag that marks scaling as switched on.
 */
using System;
using UnityEngine;

namespace Jalsanix
{
    [Flags]
    internal enum ScaleBits
    {
        DoScaling = 1
    }
}
