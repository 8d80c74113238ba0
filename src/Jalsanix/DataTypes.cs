/*
 * Text alignment codes, where right is -1, and the two pen modes.
 */
using UnityEngine;

namespace Jalsanix
{
    internal enum TextAlignment { Left = 0, Right = -1, Center = 1 };

    internal enum PenMode { Normal, Invert };
}
