/*
 * Placement or visibility choices for a vignette, including no change and hidden.
 */
namespace Jalsanix
{
    public enum VignetteVisible
    {
        Normal,
        Bottom,
        Top,
        NoChange,
        Hidden
    }
}
