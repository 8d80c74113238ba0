namespace Jalsanix
{
    /// <summary>
    /// CCW is 1 and CW is 0, so the values act like a true/false test for counter-clockwise.
    /// </summary>
    internal enum WindingOrder
    {
        CCW = 1,  // Counter-clockwise winding order
        CW = 0    // Clockwise winding order
    }
}
