namespace Jalsanix
{
    /// <summary>
    /// An SCI0 window: a port whose client rect is the rect it was made with, plus a one-pixel
    /// black frame (unless NoFrame) with a grey title bar above the client rect (Title flag and a
    /// title) and a one-pixel shadow to the right and below. GlobalRect covers all of that.
    /// </summary>
    class Window : Port
    {
        const int TitleBarHeight = 10;
        const byte FrameColor = 0;
        const byte TitleBarColor = 8;

        string title;
        WindowFlags flags;
        ushort priority;
        SavePixels underBits = new SavePixels();

        public Window(Rectangle rect, string title, WindowFlags flags, ushort priority, ushort foreground, ushort background)
            : base(0)
        {
            this.title = title;
            this.flags = flags;
            this.priority = priority;
            Foreground = foreground;
            Background = background;
            GlobalClientRect = rect;

            if ((flags & WindowFlags.NoFrame) == 0)
            {
                rect = FrameRect();
                // Shadow
                rect.Width++;
                rect.Height++;
            }
            GlobalRect = rect;
        }

        bool HasTitleBar
        {
            get { return (flags & WindowFlags.Title) != 0 && !string.IsNullOrEmpty(title); }
        }

        // The frame line around the client rect, title bar included, without the shadow.
        Rectangle FrameRect()
        {
            Rectangle frame = GlobalClientRect;
            frame.Inflate(1, 1);
            if (HasTitleBar)
            {
                frame.y -= TitleBarHeight;
                frame.Height += TitleBarHeight;
            }
            return frame;
        }

        /// <summary>
        /// Saves what lies under the window, then draws it (unless NoDraw) and shows it. The
        /// background is filled unless Transparent, in the priority screen too when a priority
        /// other than -1 was given.
        /// </summary>
        public void DrawBackground(GraphicsSystem graphics)
        {
            // MenuPort covers the whole screen from (0, 0), so through it global coordinates are
            // local ones and nothing outside the client rect is clipped away.
            Port oldPort = graphics.SetPort(graphics.MenuPort);
            underBits.Save(graphics, GlobalRect, DrawEnable.Visual | DrawEnable.Priority | DrawEnable.Remap);

            if ((flags & WindowFlags.NoDraw) == 0)
            {
                Rectangle frame = (flags & WindowFlags.NoFrame) == 0 ? FrameRect() : GlobalClientRect;
                if ((flags & WindowFlags.Transparent) == 0)
                {
                    DrawEnable screens = priority == 0xFFFF ? DrawEnable.Visual : DrawEnable.Visual | DrawEnable.Priority;
                    graphics.FillRect(frame, screens, (byte)Background, (byte)priority, 0);
                }

                if ((flags & WindowFlags.NoFrame) == 0)
                {
                    graphics.FrameRect(frame, FrameColor);
                    graphics.FillRect(new Rectangle(frame.Right, frame.y + 1, 1, frame.Height), DrawEnable.Visual, FrameColor, 0, 0);
                    graphics.FillRect(new Rectangle(frame.x + 1, frame.Bottom, frame.Width, 1), DrawEnable.Visual, FrameColor, 0, 0);

                    if (HasTitleBar)
                    {
                        Rectangle titleBar = new Rectangle(frame.x, frame.y, frame.Width, TitleBarHeight + 1);
                        graphics.FrameRect(titleBar, FrameColor);
                        titleBar.Inflate(-1, -1);
                        graphics.FillRect(titleBar, DrawEnable.Visual, TitleBarColor, 0, 0);

                        // The title helper draws in the current port's foreground.
                        ushort foreground = graphics.MenuPort.Foreground;
                        graphics.MenuPort.Foreground = GraphicsSystem.ColorWhite;
                        graphics.DrawTitleTextHelper(title, titleBar.x, titleBar.y, TextAlignment.Center, titleBar.Width);
                        graphics.MenuPort.Foreground = foreground;
                    }
                }
                graphics.BitsShowGlobal(GlobalRect, true);
            }
            graphics.SetPort(oldPort);
        }

        /// <summary>
        /// Puts back what was under the window and shows it. With reanimate, the cast of the last
        /// Animate is then drawn over that area and shown, since it may have moved under the
        /// window. The caller has made WindowManagerPort the current port.
        /// </summary>
        public void OnRemove(GraphicsSystem graphics, bool reanimate, Kernel kernel)
        {
            underBits.Restore(graphics);
            graphics.BitsShowGlobal(GlobalRect, true);
            if (reanimate)
            {
                Rectangle rect = GlobalRect;
                graphics.GlobalToLocal(ref rect);
                graphics.RedrawBox(rect, kernel);
            }
        }
    }
}
