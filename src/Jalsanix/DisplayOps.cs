namespace Jalsanix
{
    /// <summary>
    /// The option codes game scripts pass to the Display kernel (SCI0 values). priColor has no
    /// SCI0 code and takes the next free one.
    /// </summary>
    internal enum DisplayOps
    {
        text = 100,       // followed by x y: where the text goes
        alignment = 101,
        colors = 102,     // text colour
        reverse = 103,    // background colour
        gray = 104,
        font = 105,
        width = 106,
        save = 107,       // save what lies under the text; Display returns the handle
        restore = 108,    // followed by a handle from save
        dim = 121,        // draw but do not show
        priColor = 122,
    }
}
