/*
 * Bit flags that pick which drawing planes are written; All joins the visual, priority and control
 * bits but leaves out Aux, Remap and Direct.
 */
using ClipperLib;
using System;
using UnityEngine;

namespace Jalsanix
{
    [Flags]
    internal enum DrawEnable
    {
        None = 0x0,

        Visual = 0x1,
        Priority = 0x2,
        Control = 0x4,
        All = Visual | Priority | Control,

        Direct = 0x80,

        Aux = 0x8,

        Remap = 0x10,
    }
}
