namespace Jalsanix
{
    /// <summary>
    /// A saved rectangle of the screens chosen by a DrawEnable mask (SCI's SaveBits). Data holds
    /// one plane of PortAdjustedRect.Width x PortAdjustedRect.Height bytes, row by row, for each
    /// chosen screen in the order of Planes.
    /// </summary>
    class SavePixels : PooledObject
    {
        static readonly DrawEnable[] Planes =
        {
            DrawEnable.Visual, DrawEnable.Priority, DrawEnable.Control, DrawEnable.Aux, DrawEnable.Remap, DrawEnable.Direct,
        };

        public SavePixels()
        {
        }

        public SavePixels(Rectangle rect, DrawEnable screenFlags, byte[] data)
        {
            PortAdjustedRect = rect;
            ScreenFlags = screenFlags;
            Data = data;
        }

        /// <summary>
        /// Where the pixels were saved, in screen coordinates, and the size of the saved planes.
        /// </summary>
        public Rectangle PortAdjustedRect { get; private set; }
        public DrawEnable ScreenFlags { get; private set; }
        public byte[] Data { get; private set; }

        /// <summary>
        /// Saves rect, local to the current port, clipped to the screen.
        /// </summary>
        public void Save(GraphicsSystem graphics, Rectangle rect, DrawEnable screenFlags)
        {
            SaveMinify(graphics, rect, screenFlags, 1, 1);
        }

        /// <summary>
        /// Saves rect like Save, keeping only every step-th pixel of every step-th row, so the
        /// result is step times smaller each way (a save-game thumbnail); step 1 is a plain save.
        /// coordFlags is the kernel's: it has already added Remap to screenFlags when it is 1.
        /// </summary>
        public void SaveMinify(GraphicsSystem graphics, Rectangle rect, DrawEnable screenFlags, int coordFlags, int step)
        {
            graphics.Port.OffsetRect(ref rect);
            rect.Clip(SCIHelper.SCIRect);

            int width = rect.Width / step;
            int height = rect.Height / step;
            PortAdjustedRect = new Rectangle(rect.x, rect.y, width, height);
            ScreenFlags = screenFlags;

            int planeCount = 0;
            foreach (DrawEnable plane in Planes)
            {
                if ((screenFlags & plane) != 0)
                    planeCount++;
            }
            // Pooled objects keep their array when the size is the same.
            if (Data == null || Data.Length != planeCount * width * height)
                Data = new byte[planeCount * width * height];

            int i = 0;
            foreach (DrawEnable plane in Planes)
            {
                if ((screenFlags & plane) == 0)
                    continue;
                Screen screen = GetScreen(graphics.DisplayBuffer, plane);
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                        Data[i++] = screen.Get(rect.x + x * step, rect.y + y * step);
                }
            }
        }

        /// <summary>
        /// Puts the pixels back where they were saved. It does not show them.
        /// </summary>
        public void Restore(GraphicsSystem graphics)
        {
            DrawPixels(graphics.DisplayBuffer, PortAdjustedRect.x, PortAdjustedRect.y);
        }

        /// <summary>
        /// Writes the saved planes into the matching screens of buffer with their top-left at the
        /// screen position (x, y). Pixels off the screen are dropped. It does not show them.
        /// </summary>
        public void DrawPixels(DisplayBuffer buffer, int x, int y)
        {
            int width = PortAdjustedRect.Width;
            int height = PortAdjustedRect.Height;
            int i = 0;
            foreach (DrawEnable plane in Planes)
            {
                if ((ScreenFlags & plane) == 0)
                    continue;
                Screen screen = GetScreen(buffer, plane);
                for (int row = 0; row < height; row++)
                {
                    for (int column = 0; column < width; column++)
                        screen.SafeSet(x + column, y + row, Data[i++]);
                }
            }
        }

        static Screen GetScreen(DisplayBuffer buffer, DrawEnable plane)
        {
            switch (plane)
            {
                case DrawEnable.Visual: return buffer.VisualScreen;
                case DrawEnable.Priority: return buffer.PriScreen;
                case DrawEnable.Control: return buffer.ControlScreen;
                case DrawEnable.Aux: return buffer.AuxScreen;
                case DrawEnable.Remap: return buffer.RemapScreen;
                default: return buffer.Display;
            }
        }
    }
}
