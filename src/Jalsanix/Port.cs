namespace Jalsanix
{
    /// <summary>
    /// An SCI drawing port. Coordinates given to drawing calls are local to the port: they are
    /// moved by the top-left of GlobalClientRect into screen space, and clipped to it.
    /// GlobalRect is the whole area the port covers on screen (for a window, frame, title bar
    /// and shadow included).
    /// </summary>
    class Port
    {
        /// <summary>
        /// The identity colour map (colour map 0): every colour maps to itself.
        /// </summary>
        public static byte[] StandardRemap = new byte[256];

        static Port()
        {
            for (int i = 0; i < StandardRemap.Length; i++)
                StandardRemap[i] = (byte)i;
        }

        public Port(ushort handle)
        {
            Handle = handle;
        }

        public ushort Handle { get; set; }
        public Rectangle GlobalRect { get; set; }
        public Rectangle GlobalClientRect { get; set; }

        // Black text on white, which is what the menu bar (MenuPort) is drawn with.
        public ushort Foreground { get; set; }
        public ushort Background { get; set; } = GraphicsSystem.ColorWhite;
        public PenMode PenMode { get; set; }
        public byte ColorMap { get; set; }
        public ushort FontId { get; }

        public int Width
        {
            get { return GlobalRect.Width; }
        }

        public void OffsetPoint(ref int x, ref int y)
        {
            x += GlobalClientRect.x;
            y += GlobalClientRect.y;
        }

        public void OffsetRect(ref Rectangle rect)
        {
            rect.Offset(GlobalClientRect.x, GlobalClientRect.y);
        }

        public void OffsetRect(ref int top, ref int left, ref int bottom, ref int right)
        {
            top += GlobalClientRect.y;
            bottom += GlobalClientRect.y;
            left += GlobalClientRect.x;
            right += GlobalClientRect.x;
        }

        public void OffsetRectAndClip(ref Rectangle rect)
        {
            OffsetRect(ref rect);
            rect.Clip(GlobalClientRect);
        }
    }
}
