/*
 * Renders the interpreter's screen into layered byte screens (visual, priority, control, aux,
 * remap) held in a DisplayBuffer. It draws pics, cels, text, controls and shapes relative to the
 * current Port, then copies changed regions into the display buffer through BitsShow. Pics are
 * drawn into the working screens and copied into baseBuffers, which RefreshBackground restores,
 * and a three-slot cache skips redrawing a repeated pic. Cels pass through rotation and mip-map
 * caches, a priority test and channel masks. Each draw records its remap index so ApplyPostProcess
 * can apply color maps and post effects. Menus, transitions and an autocompleting edit control
 * reuse this state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix
{
    partial class GraphicsSystem
    {
        /// <summary>
        /// Full-width port below the menu bar. It is the main port, the first entry of windows, and
        /// the port RemoveWindow switches to before a window is taken out.
        /// </summary>
        public Port WindowManagerPort;
        public Window PicWindow;
        /// <summary>
        /// Covers the screen from row 0 down the full pic height. Menu and status text are measured
        /// and drawn with its font and colors.
        /// </summary>
        public Port MenuPort;
        /// <summary>
        /// The bar's height is one less than the menu bar height, so menuBarLine can sit in the
        /// last row of the bar area.
        /// </summary>
        public Rectangle menuBarRect;
        public Rectangle menuBarLine;
        PicState picState;
        PicState picState2;
        public const ushort ColorWhite = 15;
        /// <summary>
        /// One pic cache slot: the pic number and palette that identify it, the pic drawing state
        /// after drawing, and copies of the visual, priority, control and aux screens. picNumber
        /// starts at 65535, so an empty slot only matches a request for that number with palette 0.
        /// </summary>
        class PicCache
        {
            public ushort picNumber = 65535;
            public int paletteNumber;
            public byte[] colorMap;
            public PicState picState2;
            public DisplayBuffer buffer = new DisplayBuffer(0, 0, 0);
        }
        GameSettings settings;
        /// <summary>
        /// Working screens that all drawing writes to. baseBuffers keeps the pic-only visual,
        /// priority and control screens, which RefreshBackground copies back.
        /// </summary>
        DisplayBuffer buffers = new DisplayBuffer(0, 0, 0);
        DisplayBuffer baseBuffers = new DisplayBuffer(0, 0, 0);
        /// <summary>
        /// Handle lookup filled in the constructor, where 0 and 1 both map to the main port.
        /// </summary>
        Dictionary<ushort, Port> knownPorts = new Dictionary<ushort, Port>();

        System.Random random = new System.Random();

        /// <summary>
        /// Row range and band count set by InitPriorityBands. _priorityBottom is kept as a valid
        /// index into _priorityBands.
        /// </summary>
        short _priorityTop;
        short _priorityBottom;
        short _priorityBandCount;
        /// <summary>
        /// Cels that DrawCel recorded with a displacement control mask. BitsShowGlobalWorker bends
        /// the presented pixels under them instead of drawing them, and every full-screen pic
        /// clears the list.
        /// </summary>
        List<DisplacementMapInfo> displacementMapInfos = new List<DisplacementMapInfo>();

        bool displayDirtyInternal;
        /// <summary>
        /// Priority band for each screen row, filled by InitPriorityBands.
        /// </summary>
        byte[] _priorityBands = new byte[200];

        const ushort ppRAIN = 0;
        const ushort ppVORTEXLINES = 1;
        const ushort ppDISABLE = 0;
        const ushort ppENABLE = 1;

        /// <summary>
        /// Presented frame after color maps. Pixels whose remap index is not in the current list
        /// keep the value an earlier frame left there.
        /// </summary>
        byte[] colorMappedBytes;
        public byte[] LastDataWePresented;
        int lastPicCacheIndex = 0;

        public const float TransitionTimeDefault = 0.5f;
        public float TransitionTime = 0.5f;
        /// <summary>
        /// Only cleared here, when DisplayDirty is set to false.
        /// </summary>
        Dictionary<byte, Rectangle> dirtyRegionsPerRemapIndex = new Dictionary<byte, Rectangle>();
        /// <summary>
        /// Remap index of each presented pixel. It is written alongside the display buffer when
        /// UnditherTo256 is on.
        /// </summary>
        Screen remapPresentationData = new Screen(0);
        /// <summary>
        /// Per-pixel threshold tables for the dissolve and iris transitions, built once in the
        /// constructor.
        /// </summary>
        byte[] randomFadeNumbers;
        byte[] irisNumbers;
        public byte[] blackScreen;
        /// <summary>
        /// Snapshot of the display buffer taken by CacheCurrentScreen and slid out of view by
        /// StepTransitionSCI01.
        /// </summary>
        byte[] presentationCache;

        List<PostProcess> postProcesses = new List<PostProcess>();
        /// <summary>
        /// Three cache slots, replaced in turn through lastPicCacheIndex.
        /// </summary>
        PicCache[] picCache = new PicCache[3];

        public int nextAnimation;
        /// <summary>
        /// Remap indexes drawn since the last ApplyPostProcess, without duplicates. The previous
        /// list keeps the set the last frame used.
        /// </summary>
        List<byte> colorMapsToRender = new List<byte>();
        List<byte> previousColorMapsToRender = new List<byte>();

        // KEdit cursor
        Rectangle textEditCursorRect;
        /// <summary>
        /// Tracks whether the cursor rect is currently inverted on screen; inverting twice restores
        /// the pixels. textEditBlinkTime holds the DateTime tick count at which the cursor next
        /// toggles.
        /// </summary>
        bool textEditCursorVisible = false;
        long textEditBlinkTime;
        /// <summary>
        /// Open ports in creation order. AddWindow searches the list for a free handle, and after
        /// RemoveWindow the last entry becomes the current Port.
        /// </summary>
        List<Port> windows = new List<Port>();

        // Autocomplete
        List<string> lastAutocompleteResults = new List<string>();
        /// <summary>
        /// Upper bound on the number of autocomplete results the vocabulary lookup returns.
        /// </summary>
        const int MaxACResults = 6;
        /// <summary>
        /// Passed to the pic state when a pic is drawn from scratch.
        /// </summary>
        LayeredScreen layeredScreenWorker = new LayeredScreen();
        Interpreter interpreter;
        /// <summary>
        /// Reused list of highlight ranges for the autocomplete line, cleared on each redraw.
        /// </summary>
        List<ColorRange> colorRangeWorker = new List<ColorRange>();
        /// <summary>
        /// Room remembered by ApplyAC for later calls that pass 65535 as the room. It also starts
        /// at 65535.
        /// </summary>
        ushort lastCurrentRoom = 65535;
        FontAntiAlias fontAntiAlias = new FontAntiAlias();

        const byte Black = 0;
        const byte White = 15;
        const byte Magenta = 13;
        const byte Cyan = 11;
        const float RotOffset = 0f;
        public const float PixelCenter = 0.5f;

        public DrawEnable ActiveScreen = DrawEnable.Visual;

        /// <summary>
        /// Both tables are indexed by a 4-bit color. When CGA emulation is on, BitsShowGlobalWorker
        /// picks one table or the other by pixel parity.
        /// </summary>
        byte[] cgaMappingEven = new byte[] { Black, Magenta, Cyan, Black, Magenta, Black, White, Cyan, Black, Cyan, Cyan, Black, Magenta, Black, White, White };
        byte[] cgaMappingOdd = new byte[] { Black, Magenta, Cyan, Cyan, Magenta, Magenta, White, Magenta, Black, Cyan, Cyan, Cyan, Magenta, Magenta, White, White };

        /// <summary>
        /// Offsets of the four pixels of a 2x2 block in the previous mip level. GetMipChain refills
        /// them for each level.
        /// </summary>
        static int[] sampleOffsetWorker = new int[4];
        /// <summary>
        /// Times DrawBlended; the totals go into g_alphaDraws and g_alphaTicks.
        /// </summary>
        System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Sets up the post effects, empty pic cache slots, the main and menu ports, the transition
        /// tables, the full-screen pic window and the default priority bands. When the constructor
        /// returns, PicWindow is the current Port, because AddWindow makes the window it adds
        /// current.
        /// </summary>
        public GraphicsSystem(GameSettings settings, Interpreter interpreter)
        {
            // These ids are matched against the first argument of KernelPostProcess.
            postProcesses.Add(new RainPostProcess(ppRAIN, interpreter));
            postProcesses.Add(new VortexLinesPostProcess(ppVORTEXLINES, interpreter));

            for (int i = 0; i < picCache.Length; ++i)
            {
                picCache[i] = new PicCache();
            }

            this.settings = settings;

            // With color 15, the low byte gives background 15 and the high byte gives foreground
            // 0.
            ushort color = ColorWhite;
            int menuBarHeight = 10;

            WindowManagerPort = new Port(1);
            WindowManagerPort.GlobalClientRect = new Rectangle(
                0,
                menuBarHeight,
                SCIHelper.PicWidth,
                190);
            WindowManagerPort.GlobalRect = WindowManagerPort.GlobalClientRect;
            WindowManagerPort.Background = (byte)(color & 0xFF);
            WindowManagerPort.Foreground = (byte)(color >> 8 & 0xFF);

            // Dissolve threshold per pixel is a random byte, so each pixel appears once the
            // transition's limit reaches its value.
            randomFadeNumbers = new byte[SCIHelper.SCIRect.Width * SCIHelper.SCIRect.Height];
            for (int i = 0; i < randomFadeNumbers.Length; i++)
            {
                randomFadeNumbers[i] = (byte)random.Next(256);
            }

            // Iris threshold per pixel is the distance from the rect's center, scaled so half of
            // the larger side maps to 255. For a 320-wide rect the divisor is 160, so a pixel 80
            // columns from the center gets 127, and far corners clamp to 255.
            irisNumbers = new byte[SCIHelper.SCIRect.Width * SCIHelper.SCIRect.Height];
            int xCenter = (SCIHelper.SCIRect.Left + SCIHelper.SCIRect.Right) / 2;
            int yCenter = (SCIHelper.SCIRect.Top + SCIHelper.SCIRect.Bottom) / 2;
            float divisor = Mathf.Max(SCIHelper.SCIRect.Width, SCIHelper.SCIRect.Height) / 2;
            for (int y = SCIHelper.SCIRect.Top; y < SCIHelper.SCIRect.Bottom; y++)
            {
                float yComponent = (y - yCenter) * 255f / divisor;
                for (int x = SCIHelper.SCIRect.Left; x < SCIHelper.SCIRect.Right; x++)
                {
                    float xComponent = (x - xCenter) * 255f / divisor;
                    float distance = Mathf.Sqrt(xComponent * xComponent + yComponent * yComponent);
                    irisNumbers[x + y * SCIHelper.SCIRect.Width] = (byte)Mathf.Clamp((int)distance, 0, 255);
                }
            }
            blackScreen = new byte[SCIHelper.SCIRect.Width * SCIHelper.SCIRect.Height];

            // Both pic states clip to the main port's client area below the menu bar.
            picState.SetClipRect(WindowManagerPort.GlobalClientRect);
            picState2.SetClipRect(WindowManagerPort.GlobalClientRect);

            MenuPort = new Port(0xFFFF);
            MenuPort.GlobalClientRect = new Rectangle(
                0,
                0,
                SCIHelper.PicWidth,
                SCIHelper.PicHeight);
            MenuPort.GlobalRect = MenuPort.GlobalClientRect;
            WindowManagerPort.Background = (byte)(color & 0xFF);
            WindowManagerPort.Foreground = (byte)(color >> 8 & 0xFF);
            // The bar takes rows 0 to menuBarHeight-2 and the separator line takes the next row.
            // With a height of 10, the bar is rows 0-8 and the line is row 9.
            menuBarRect = new Rectangle(0, 0, SCIHelper.PicWidth, menuBarHeight - 1);
            menuBarLine = new Rectangle(0, menuBarHeight - 1, SCIHelper.PicWidth, 1);


            // The main port is the first window. AddWindow then gives PicWindow the lowest free
            // handle from 2 up and makes it current.
            windows.Add(WindowManagerPort);
            Port = WindowManagerPort;

            // Manually add these, because we skip the kernel call
            knownPorts[0] = WindowManagerPort;
            knownPorts[1] = WindowManagerPort;
            Map = DrawEnable.Visual;
            DisplayDirty = true;

            // A transparent, frameless window over the main port's client rect. Its background is
            // drawn at once, and it becomes the current Port.
            PicWindow = new Window(WindowManagerPort.GlobalClientRect,
                null, WindowFlags.Transparent | WindowFlags.NoFrame, 0, 0, color);
            AddWindow(PicWindow, true);

            SetDefaultPriorityBands();
        }

        public Screen VisualScreen { get { return buffers.VisualScreen; } }
        public Screen PriScreen { get { return buffers.PriScreen; } }
        public Screen ControlScreen { get { return buffers.ControlScreen; } }
        public Screen RemapScreen { get { return buffers.RemapScreen; } }

        public DisplayBuffer DisplayBuffer { get { return buffers; } }

        /// <summary>
        /// Records a cel to apply as a displacement map the next time the display is shown.
        /// MinPriColor and ControlMask decide which screen pixels it may bend. Nothing is drawn
        /// here.
        /// </summary>
        internal void SetDisplacementMap(Cel cel, int x, int y, int minPriColor, ushort controlMask)
        {
            DisplacementMapInfo displaceInfo = new DisplacementMapInfo();
            displaceInfo.Cel = cel;
            displaceInfo.X = x;
            displaceInfo.Y = y;
            displaceInfo.MinPriColor = (byte)minPriColor;
            displaceInfo.ControlMask = controlMask;
            displacementMapInfos.Add(displaceInfo);
        }
        /// <summary>
        /// Drops all recorded maps. RecordDrawPic does the same for every full-screen pic.
        /// </summary>
        internal void ClearDisplacementMaps()
        {
            displacementMapInfos.Clear();
        }

        /// <summary>
        /// SCI0 bands start at row 42 and later versions start at row 0; both run 14 bands down to
        /// row 190.
        /// </summary>
        public void SetDefaultPriorityBands()
        {
            switch (SCIHelper.Version)
            {
                case SCIVersion.Zero:
                    InitPriorityBands(14, (short)(43 - 1), 190);
                    break;
                default:
                    InitPriorityBands(14, 0, 190);
                    break;
            }
        }

        /// <summary>
        /// Initializes the priority bands for the display.
        /// </summary>
        /// <param name="bandCount">BandCount</param>
        /// <param name="top">Top priority shade, bands are drawn using SCI internal numbers</param>
        /// <param name="bottom">Bottom priority shade, bands are drawn using SCI internal numbers</param>
        public void InitPriorityBands(short bandCount, short top, short bottom)
        {
            // Each row from top to bottom-1 gets band 1 + (row-top)*2000/increment, where
            // increment is (bottom-top)*2000/bandCount; the factor 2000 keeps integer precision.
            // With SCI0's (14, 42, 190), increment is 21142, row 42 is band 1, and row 189 is band
            // 14. Rows from bottom on are filled with the band count. A bandCount of -1 keeps the
            // previous count.
            short cur;
            int increment;

            // Check if priority band paramters need to be changed
            // SCI1 games can change this by doing (SetPriority -1 #bands #Top #Bottom),
            // where #bands -> [1..15], #Top, #Bottom -> [0..199].
            if (bandCount != -1)
            {
                _priorityBandCount = bandCount;
            }

            _priorityTop = top;
            _priorityBottom = bottom;

            // Calculate priority band heights
            increment = ((_priorityBottom - _priorityTop) * 2000) / _priorityBandCount;

            // Then fill in pri bands - clear it first
            for (int i = 0; i < _priorityBands.Length; ++i)
                _priorityBands[i] = 0;

            // Insert priority zone coordinates
            for (cur = _priorityTop; cur < _priorityBottom; cur++)
            {
                // Rows above top stay 0 after the clear, so they belong to no band.
                _priorityBands[cur] = (byte)(1 + ((cur - _priorityTop) * 2000) / increment);
            }

            // With 15 bands, the last rows before bottom can compute band 15. This loop walks back
            // from bottom-1 and lowers each trailing 15 to 14, so band 15 is left to the rows from
            // bottom on, which the next loop fills.
            if (_priorityBandCount == 15)
            {
                // 15 priority bands
                cur = _priorityBottom;
                while (_priorityBands[--cur] == _priorityBandCount)
                    _priorityBands[cur]--;
            }

            // Fill in the rest of the upper part of the screen (into bands)
            for (cur = _priorityBottom; cur < SCIHelper.PicHeight; cur++)
                _priorityBands[cur] = (byte)_priorityBandCount;

            // When bottom equals the pic height it moves up one row, so it stays a valid index for
            // PriorityFromYCoord and KernelPriorityToCoordinate.
            if (_priorityBottom == SCIHelper.PicHeight)
                _priorityBottom--;

        }
        /// <summary>
        /// Converts a priority band number to a y position.
        /// </summary>
        /// <param name="priority">Priority band number</param>
        /// <returns>The y coordinate at which the queried priority band starts</returns>
        public int KernelPriorityToCoordinate(int priority)
        {
            // Returns the first row whose band equals priority, scanning rows 0 to
            // _priorityBottom. With the SCI0 bands, priority 0 gives row 0 and priority 1 gives
            // row 42. A priority above the band count, or one that isn't found, gives
            // _priorityBottom.
            if (priority <= _priorityBandCount)
            {
                for (short ret_val = 0; ret_val <= _priorityBottom; ret_val++)
                    if (_priorityBands[ret_val] == priority)
                        return ret_val;
            }
            return _priorityBottom;
        }

        /// <summary>
        /// Returns the priority from a y coordinate.
        /// </summary>
        /// <param name="y">The y coordinate to check the priority for</param>
        /// <returns>The priority at the specified y coordinate</returns>
        public ushort PriorityFromYCoord(int y)
        {
            // Rows above the screen use row 0's band and rows below _priorityBottom use the bottom
            // row's band, so every y maps to some band.
            if (y < 0)
                return (_priorityBands[0]);

            if (y > _priorityBottom)
                return (_priorityBands[_priorityBottom]);

            return (_priorityBands[y]);
        }

        /// <summary>
        /// Height of the arrow rows at the top and bottom of a selector list, not counting their
        /// border line.
        /// </summary>
        const int SelectorHeaderHeight = 10;
        /// <summary>
        /// One-character strings for code points 24 and 25, drawn with the selector's arrow font.
        /// </summary>
        static string UpArrow = new string((char)24, 1);
        static string DownArrow = new string((char)25, 1);

        /// <summary>
        /// Returns the index of the open menu's item under the mouse, or -1. It repeats DrawMenu's
        /// layout without drawing: the menu's x is 8 plus the widths of the earlier titles, rows
        /// start just below the menu bar, and every row is as wide as the widest item.
        /// </summary>
        public int HitTestMenu(List<Menu> menus, int selectedMenuIndex, int xMouse, int yMouse)
        {
            int yStart = 1;
            int xStart = 8;

            for (int i = 0; i < selectedMenuIndex; ++i)
            {
                // A null screen with calcRectOnly set only measures the string.
                xStart += DrawMenuStringHelper(menus[i].Title, xStart, yStart, null, true);
            }

            Menu menu = menus[selectedMenuIndex];
            int leftMargin = 8;
            int rightMargin = 6;
            int labelKeyGap = 5;

            int menuItemHeight = GetMenuItemHeight();

            // Every row is as wide as the widest item, as DrawMenu draws it.
            int maxWidth = 0;
            for (int i = 0; i < menu.Items.Count; ++i)
            {
                MenuItem item = menu.Items[i];
                int width = DrawMenuStringHelper(item.Text, 0, 0, null, true);
                width += DrawMenuStringHelper(item.KeyText, 0, 0, null, true);

                // Draw a black line after calculating the dimensions
                // for correct centering. The left and right margins are
                // *not* considered when calculating the divider width.

                width += leftMargin + rightMargin + labelKeyGap;
                maxWidth = Mathf.Max(maxWidth, width);
            }

            // Example with a line height of 8: item 2 spans rows menuBarRect.Bottom+17 to
            // menuBarRect.Bottom+24.
            for (int i = 0; i < menu.Items.Count; ++i)
            {
                Rectangle itemRect = new Rectangle(xStart,
                    menuBarRect.Bottom + 1 + i * menuItemHeight,
                    maxWidth,
                    menuItemHeight);

                if (itemRect.Contains(xMouse, yMouse))
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Walks the titles left to right from x 8. Each title is as wide as its measured text and
        /// as tall as the menu bar, and the first one under the mouse is returned, or -1.
        /// </summary>
        public int HitTestMenuBar(List<Menu> menus, int xMouse, int yMouse)
        {
            int yStart = 1;
            int xStart = 8;
            for (int i = 0; i < menus.Count; ++i)
            {
                int width = DrawMenuStringHelper(menus[i].Title, xStart, yStart, null, true);
                if (new Rectangle(xStart, menuBarRect.y, width, menuBarRect.Height).Contains(xMouse, yMouse))
                    return i;
                xStart += width;
            }
            return -1;
        }

        /// <summary>
        /// Clears the bar in the menu background, then makes two passes over the titles. The first
        /// pass only measures each title, to place the highlight box behind the selected one. The
        /// second pass draws the text, inverted for the selected title, so the text lands on top of
        /// the highlight.
        /// </summary>
        public void DrawMenuBar(List<Menu> menus, int selectedIndex, Screen menuScreen)
        {
            FillRect(menuBarRect, DrawEnable.Direct, (byte)MenuPort.Background, 0, 0, menuScreen.GetBytes());

            int yStart = 1;
            int xStart = 8;
            for (int i = 0; i < menus.Count; ++i)
            {
                int width = DrawMenuStringHelper(menus[i].Title, xStart, yStart, menuScreen, true, TextAlignment.Left, i == selectedIndex);

                Rectangle invertRect = new Rectangle(xStart, menuBarRect.y, width, menuBarRect.Height);
                if (selectedIndex == i)
                    FillRect(invertRect, DrawEnable.Direct, (byte)MenuPort.Foreground, 0, 0, menuScreen.GetBytes());
                xStart += width;
            }
            xStart = 8;
            for (int i = 0; i < menus.Count; ++i)
            {
                xStart += DrawMenuStringHelper(menus[i].Title, xStart, yStart, menuScreen, false, TextAlignment.Left, i == selectedIndex);
            }

            // With DrawEnable.Direct and no byte array, FillRect writes this separator into the
            // display buffer, not into menuScreen.
            FillRect(menuBarLine, DrawEnable.Direct, 0, 0, 0);
        }

        /// <summary>
        /// Draws the open menu below the bar, at the x of its title; a currentMenu outside the list
        /// draws nothing. The currentItem row is filled with the foreground color and the other
        /// rows with the background color. The whole menu is framed one pixel outside its rows.
        /// </summary>
        public void DrawMenu(List<Menu> menus, int currentMenu, int currentItem, Screen menuScreen)
        {
            int yStart = 1;
            int xStart = 8;
            if (currentMenu >= 0 && currentMenu < menus.Count)
            {
                // Only draw one menu
                for (int i = 0; i < currentMenu; ++i)
                {
                    xStart += DrawMenuStringHelper(menus[i].Title, xStart, yStart, menuScreen, true);
                }

                Menu menu = menus[currentMenu];
                int leftMargin = 8;
                int rightMargin = 6;
                int labelKeyGap = 5;

                // Calculate item width
                // This relies on the port being set to the menubar

                int maxWidth = 0;
                List<int> itemWidths = new List<int>();

                // Each width is label plus key text plus both margins and the gap, and the widest
                // sets the row width. Example: a label 30 wide and key text 12 wide give
                // 30+12+8+6+5 = 61.
                foreach (MenuItem item in menu.Items)
                {
                    int width = DrawMenuStringHelper(item.Text, 0, 0, menuScreen, true);
                    width += DrawMenuStringHelper(item.KeyText, 0, 0, menuScreen, true);

                    // Draw a black line after calculating the dimensions
                    // for correct centering. The left and right margins are
                    // *not* considered when calculating the divider width.

                    width += leftMargin + rightMargin + labelKeyGap;

                    itemWidths.Add(width);
                    maxWidth = Mathf.Max(maxWidth, width);
                }

                Rectangle rect = new Rectangle();
                rect.y = menuBarRect.Bottom + 1;
                rect.x = xStart;
                rect.Width = maxWidth;
                rect.Height = GetMenuItemHeight() * menu.Items.Count;

                int itemY = rect.y;
                for (int i = 0; i < menu.Items.Count; ++i)
                {
                    MenuItem item = menu.Items[i];
                    bool invert = (i == currentItem);
                    Rectangle invertRect = new Rectangle(xStart, itemY, rect.Width, GetMenuItemHeight());
                    if (invert)
                        FillRect(invertRect, DrawEnable.Direct, (byte)MenuPort.Foreground, 0, 0, menuScreen.GetBytes());
                    else
                        FillRect(invertRect, DrawEnable.Direct, (byte)MenuPort.Background, 0, 0, menuScreen.GetBytes());

                    // Items with Key 0 are drawn as a one-pixel divider across the middle of the
                    // row, in the color opposite the row fill.
                    if (item.Key == 0)
                    {
                        FillRect(new Rectangle(rect.x, itemY + GetMenuItemHeight() / 2, rect.Width, 1), DrawEnable.Direct, (byte)(invert ? MenuPort.Background : MenuPort.Foreground), 0, 0, menuScreen.GetBytes());
                    }
                    else
                    {
                        // The label starts leftMargin in. The key text is right-aligned in a box
                        // maxWidth-leftMargin-labelKeyGap wide from the same x, so it ends
                        // labelKeyGap short of the row's right edge. With maxWidth 61 and the menu
                        // at x 8, the label starts at 16 and the key text ends at 64.
                        int textX = rect.x + leftMargin;
                        DrawMenuStringHelper(item.Text, textX, itemY, menuScreen, false, TextAlignment.Left, invert);
                        int keyRight = maxWidth - leftMargin - labelKeyGap;
                        DrawMenuStringHelper(item.KeyText, textX, itemY, menuScreen, false, TextAlignment.Right, invert, keyRight);
                    }
                    itemY += GetMenuItemHeight();
                }

                // Inflating by one puts the frame just outside the rows, so it does not cover the
                // highlight.
                rect.Inflate(1, 1);
                FrameRect(rect, (byte)this.Port.Foreground, DrawEnable.Direct, menuScreen);
            }
        }
        /// <summary>
        /// Menu row height is the line height of MenuPort's font, which is loaded on each call.
        /// </summary>
        int GetMenuItemHeight()
        {
            SCIFont font = ((SCIFont)interpreter.LoadResource(ResourceType.Font, MenuPort.FontId));
            return font.LineHeight;
        }

        /// <summary>
        /// Draws into the visual screen with MenuPort's font and port but with the current Port's
        /// foreground and no background (-1), and returns the drawn width.
        /// </summary>
        public int DrawTitleTextHelper(string text, int x, int y, TextAlignment align = TextAlignment.Left, int width = -1)
        {
            int foreground = Port.Foreground;
            int background = -1;
            SCIFont font = ((SCIFont)interpreter.LoadResource(ResourceType.Font, MenuPort.FontId));
            Rectangle returnRect = font.Draw(fontAntiAlias, -1, GetScreen(DrawEnable.Visual), MenuPort, text, x, y, width, foreground, background, align, false, false, true);
            return returnRect.Width;
        }
        /// <summary>
        /// Measures or draws a string with MenuPort's font, swapping foreground and background when
        /// invert is set. It returns the width of the text rect, and the menu layout adds these
        /// widths to step along the bar.
        /// </summary>
        int DrawMenuStringHelper(string text, int x, int y, Screen menuScreen, bool calcRectOnly = false, TextAlignment align = TextAlignment.Left, bool invert = false, int width = -1)
        {
            int foreground = invert ? MenuPort.Background : MenuPort.Foreground;
            int background = invert ? MenuPort.Foreground : MenuPort.Background;
            SCIFont font = ((SCIFont)interpreter.LoadResource(ResourceType.Font, MenuPort.FontId));
            Rectangle returnRect = font.Draw(fontAntiAlias, -1, menuScreen, MenuPort, text, x, y, width, foreground, background, align, false, calcRectOnly, true);
            return returnRect.Width;
        }

        /// <summary>
        /// Draws a status line over the menu bar. It switches to MenuPort so coordinates are
        /// screen-relative, fills the bar, draws the text one row down, paints the separator in
        /// MenuPort's foreground, shows the bar and restores the previous port.
        /// </summary>
        public void DrawStatus(string text, int fgColor, int bgColor)
        {
            Port oldPort = SetPort(MenuPort);

            FillRect(menuBarRect, DrawEnable.Visual, (byte)bgColor, 0, 0);
            Rectangle textRect = menuBarRect;
            // Moves the text box one row down; only its x and y are passed to the font.
            ++textRect.y;
            --textRect.Bottom;
            SCIFont font = ((SCIFont)interpreter.LoadResource(ResourceType.Font, MenuPort.FontId));
            font.Draw(fontAntiAlias, -1, GetScreen(DrawEnable.Visual), MenuPort, text, textRect.x, textRect.y, -1, fgColor, bgColor, TextAlignment.Left, false, false, true);
            PaintRect(menuBarLine, DrawEnable.Visual);
            BitsShow(menuBarRect, true);
            SetPort(oldPort);
        }

        /// <summary>
        /// Setting it to false also drops the per-remap-index dirty regions. Shows and transition
        /// steps set it to true.
        /// </summary>
        public bool DisplayDirty
        {
            get { return displayDirtyInternal; }
            set
            {
                displayDirtyInternal = value;
                if(!displayDirtyInternal)
                    dirtyRegionsPerRemapIndex.Clear();
            }
        }

        /// <summary>
        /// Bytes of the display buffer. Transitions and BitsShowGlobalWorker write the presented
        /// frame through this array.
        /// </summary>
        public byte[] PresentationData
        {
            get { return buffers.Display.GetBytes(); }
        }

        public byte[] RemapPresentationData
        {
            get { return remapPresentationData.GetBytes(); }
        }

        /// <summary>
        /// The arguments are the effect id and an enable flag. Only the value 1 enables; any other
        /// value disables. An effect that is being enabled receives Initialize with the whole
        /// argument list.
        /// </summary>
        internal void KernelPostProcess(List<Reg> args)
        {
            ushort ppId = args[0].GetImmediate();
            bool enabled = args[1].GetImmediate() == ppENABLE;

            foreach(PostProcess pp in postProcesses)
            {
                if(pp.Id == ppId)
                {
                    pp.Enabled = enabled;
                    if(enabled)
                        pp.Initialize(args);
                }
            }
        }

        /// <summary>
        /// True when at least one post effect is on.
        /// </summary>
        internal bool HasActivePostProcess()
        {
            foreach(PostProcess pp in postProcesses)
            {
                if(pp.Enabled)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Appends the remap indexes the last ApplyPostProcess used, without clearing output first.
        /// </summary>
        internal void GetPreviousColorMaps(List<byte> output)
        {
            output.AddRange(previousColorMapsToRender);
        }

        /// <summary>
        /// Keeps the list free of duplicates, so ApplyPostProcess walks each color map once per
        /// frame.
        /// </summary>
        internal void AddColorMapToRender(byte colorMapIndex)
        {
            if(!colorMapsToRender.Contains(colorMapIndex))
                colorMapsToRender.Add(colorMapIndex);
        }

        /// <summary>
        /// Builds the presented frame. When ActiveScreen is not Visual, it returns the display
        /// bytes untouched. Otherwise, each pixel whose remap index is in the current list gets
        /// that color map's entry for its display color. The list then becomes the previous list
        /// and is cleared, and the enabled post effects run in list order, each taking the previous
        /// one's output. The result is also kept in LastDataWePresented.
        /// </summary>
        public byte[] ApplyPostProcess()
        {
            byte[] visualBytes = buffers.Display.GetBytes();

            if(ActiveScreen != DrawEnable.Visual)
            {
                LastDataWePresented = visualBytes;
                return visualBytes;
            }

            // Allocated on first use and reused. Pixels not rewritten in a frame keep their
            // earlier values.
            if(colorMappedBytes == null)
                colorMappedBytes = new byte[visualBytes.Length];

            // Add the window's color map in case it was remapped but never drawn
            foreach(Port port in windows)
                AddColorMapToRender(port.ColorMap);

            // Example: a pixel with display color 7 and remap index 2 becomes entry 7 of color map
            // 2, provided index 2 was added this frame.
            byte[] remapBytes = remapPresentationData.GetBytes();
            foreach(byte colorMapIndex in colorMapsToRender)
            {
                byte[] colorMap = interpreter.Kernel.GetColorMap(colorMapIndex);
                for(int i = 0; i < visualBytes.Length; i++)
                {
                    if(remapBytes[i] == colorMapIndex) // remap and apply in one step
                        colorMappedBytes[i] = colorMap[visualBytes[i]];
                }
            }
            previousColorMapsToRender.Clear();
            previousColorMapsToRender.AddRange(colorMapsToRender);
            colorMapsToRender.Clear();

            visualBytes = colorMappedBytes;
            foreach(PostProcess pp in postProcesses)
            {
                if(pp.Enabled)
                    visualBytes = pp.Process(visualBytes, buffers, buffers.VisualScreen.Width, buffers.VisualScreen.Height);
            }

            LastDataWePresented = visualBytes;
            return visualBytes;
        }

        public void SetInterpreter(Interpreter interpreter)
        {
            this.interpreter = interpreter;
        }

        public Port MainPort
        {
            get { return WindowManagerPort; }
        }

        /// <summary>
        /// The port that local coordinates, colors and color maps refer to. SetPort swaps it and
        /// returns the old one, so callers can restore it.
        /// </summary>
        public Port Port { get; set; }

        public List<Port> Windows { get { return windows; } }

        /// <summary>
        /// Gives the window the smallest handle from 2 up that no listed window uses, appends it
        /// and makes it the current Port. Example: with windows holding handles 2 and 4, the new
        /// window gets 3. When draw is set, the window draws its background at once.
        /// </summary>
        public void AddWindow(Window window, bool draw)
        {
            ushort handle = 2;
            bool foundFreeHandle = false;
            while(!foundFreeHandle)
            {
                foundFreeHandle = true;
                foreach(Port checkForConflict in windows)
                {
                    if(checkForConflict.Handle == handle)
                    {
                        foundFreeHandle = false;
                        break;
                    }
                }
                if(!foundFreeHandle)
                    handle++;
            }

            window.Handle = handle;
            windows.Add(window);
            if(draw)
                window.DrawBackground(this);
            Port = window;
        }
        /// <summary>
        /// Switches to the main port before the window's OnRemove runs. Afterwards the last
        /// remaining window becomes current, so removal falls back to the most recently added
        /// window still open.
        /// </summary>
        public void RemoveWindow(Window window, bool reanimate, Kernel kernel)
        {
            // Switch to main port first

            SetPort(WindowManagerPort);

            windows.Remove(window);
            window.OnRemove(this, reanimate, kernel);
            if(windows.Count == 0)
            {
                Debug.Log("Fatal error, last window removed.");
            }
            SetPort(windows[windows.Count - 1]);
        }
        public Port SetPort(Port port)
        {
            Port oldPort = Port;
            Port = port;
            return oldPort;
        }

        /// <summary>
        /// Converts rect from the current port's coordinates to PicWindow's, reanimates that area
        /// and restores the port. Example: a current client origin of (20,30) and a PicWindow
        /// origin of (0,10) turn (5,5) into (25,25).
        /// </summary>
        public void RedrawBox(Rectangle rect, Kernel kernel)
        {
            LocalToGlobal(ref rect);
            Port oldPort = SetPort(PicWindow);
            GlobalToLocal(ref rect);
            kernel.Reanimate(rect);
            SetPort(oldPort);
        }

        /// <summary>
        /// Only the position moves; width and height are kept.
        /// </summary>
        public void LocalToGlobal(ref Rectangle rect)
        {
            LocalToGlobal(ref rect.x, ref rect.y);
        }

        public void GlobalToLocal(ref Rectangle rect)
        {
            GlobalToLocal(ref rect.x, ref rect.y);
        }

        /// <summary>
        /// Local coordinates are relative to the current Port's client rect, and GlobalToLocal
        /// below is the exact inverse.
        /// </summary>
        public void LocalToGlobal(ref int x, ref int y)
        {
            x = x + Port.GlobalClientRect.x;
            y = y + Port.GlobalClientRect.y;
        }
        public void GlobalToLocal(ref int x, ref int y)
        {
            x = x - Port.GlobalClientRect.x;
            y = y - Port.GlobalClientRect.y;
        }

        /// <summary>
        /// Draws a pic into the working screens and refreshes baseBuffers from them. A full-screen
        /// pic (ClearScreen) first looks for a cache slot with the same pic number and palette. A
        /// hit restores the pic state and the base and aux screens and skips drawing. A miss resets
        /// the pic state, draws the pic and stores the result in the next slot. An overlay pic is
        /// drawn on top of the current screens and is never cached. The pic size comes back from
        /// the pic state.
        /// </summary>
        public void RecordDrawPic(DrawPicCommand dpc, out ushort picWidth, out ushort picHeight)
        {
            bool foundInCache = false;
            if(dpc.ClearScreen)
            {
                for(int i = 0; i < picCache.Length; i++)
                {
                    if(picCache[i].picNumber == dpc.Number && picCache[i].paletteNumber == dpc.DefaultPalette)
                    {
                        // On a hit, only baseBuffers and the aux screen change. The working
                        // visual, priority and control screens get the cached image when
                        // RefreshBackground copies baseBuffers into them.
                        picState2 = picCache[i].picState2;

                        baseBuffers.VisualScreen.CopyFrom(picCache[i].buffer.VisualScreen);
                        baseBuffers.PriScreen.CopyFrom(picCache[i].buffer.PriScreen);
                        baseBuffers.ControlScreen.CopyFrom(picCache[i].buffer.ControlScreen);
                        buffers.AuxScreen.CopyFrom(picCache[i].buffer.AuxScreen);
                        foundInCache = true;
                        break;
                    }
                }

                // Every full-screen pic resets the priority bands, cached or not, so bands set for
                // an earlier pic do not carry over.
                SetDefaultPriorityBands();
                if(!foundInCache)
                    picState2.Reset(this.DisplayBuffer, dpc.DefaultPalette, layeredScreenWorker);

                displacementMapInfos.Clear();
            }

            if(!foundInCache)
            {
                // Rewinding lets the same pic object be drawn again from its first command.
                dpc.Pic.Rewind();
                dpc.Pic.Draw(ref picState2);

                // Slots are replaced in turn. The first, second and third misses fill slots 0, 1
                // and 2, and the fourth overwrites slot 0, whatever slots were hit in between.
                if(dpc.ClearScreen)
                {
                    picCache[lastPicCacheIndex].paletteNumber = dpc.DefaultPalette;
                    picCache[lastPicCacheIndex].picNumber = dpc.Number;
                    picCache[lastPicCacheIndex].picState2 = picState2;
                    picCache[lastPicCacheIndex].buffer.VisualScreen.CopyFrom(buffers.VisualScreen);
                    picCache[lastPicCacheIndex].buffer.PriScreen.CopyFrom(buffers.PriScreen);
                    picCache[lastPicCacheIndex].buffer.ControlScreen.CopyFrom(buffers.ControlScreen);
                    picCache[lastPicCacheIndex].buffer.AuxScreen.CopyFrom(buffers.AuxScreen);
                    ++lastPicCacheIndex;
                    lastPicCacheIndex %= picCache.Length;
                }

                // Overlay pics also update the base, so RefreshBackground keeps them.
                baseBuffers.VisualScreen.CopyFrom(buffers.VisualScreen);
                baseBuffers.PriScreen.CopyFrom(buffers.PriScreen);
                baseBuffers.ControlScreen.CopyFrom(buffers.ControlScreen);
            }

            picWidth = (ushort)picState2.picWidth;
            picHeight = (ushort)picState2.picHeight;
            // Animation 100 becomes -1, which DoTransition treats as showing the whole port at
            // once.
            nextAnimation = dpc.Animation;
            if(nextAnimation == 100)
                nextAnimation = -1;
        }

        /// <summary>
        /// Restores the visual, priority and control screens to the last pic image and marks every
        /// pixel with the current Port's color map.
        /// </summary>
        internal void RefreshBackground()
        {
            buffers.VisualScreen.CopyFrom(baseBuffers.VisualScreen);
            buffers.PriScreen.CopyFrom(baseBuffers.PriScreen);
            buffers.ControlScreen.CopyFrom(baseBuffers.ControlScreen);
            buffers.RemapScreen.Fill(Port.ColorMap);
        }

        /// <summary>
        /// Snapshots the display buffer so StepTransitionSCI01 can slide the old frame out. The
        /// array is allocated once with the display's size.
        /// </summary>
        internal void CacheCurrentScreen()
        {
            if(presentationCache == null)
                presentationCache = new byte[PresentationData.Length];

            Array.Copy(PresentationData, presentationCache, presentationCache.Length);
        }

        /// <summary>
        /// Advances a slide transition. Progress is currentTime/TransitionTime clamped to 0..1 and
        /// passed through the interpreter's easing curve. The cached old frame and the new
        /// sourceBytes are then copied side by side into the display buffer, at offsets set by that
        /// progress. Returns true once currentTime reaches TransitionTime.
        /// </summary>
        internal bool StepTransitionSCI01(ShowStyle animation, byte[] sourceBytes, byte[] remapBytes, float currentTime)
        {
            Rectangle rect = Port.GlobalRect;
            int left = rect.Left;
            int right = rect.Right;
            int bottom = rect.Bottom;
            int top = rect.Top;

            float percentDone = Mathf.Clamp01(currentTime / TransitionTime);
            percentDone = interpreter.SlideTransitionEase.Evaluate(percentDone);

            switch(animation)
            {
            // Example for a port 320 wide at x 0, at half progress: left becomes 160. The old
            // frame is placed at x -160, so its right half fills columns 0-159. The new frame is
            // placed at x 160, so its left half fills columns 160-319.
            case ShowStyle.SlideLeft:
                left = (int)Mathf.Lerp(left, right, percentDone);
                CopyRect(rect, presentationCache, PresentationData, rect.Width, rect.Height, bottom, 0, top, -left, top);
                CopyRect(rect, sourceBytes,       PresentationData, rect.Width, rect.Height, bottom, 0, top, rect.Width - left, top);
                break;
            case ShowStyle.SlideRight:
                left = (int)Mathf.Lerp(right, left, percentDone);
                CopyRect(rect, presentationCache, PresentationData, rect.Width, rect.Height, bottom, 0, top, rect.Width - left, top);
                CopyRect(rect, sourceBytes,       PresentationData, rect.Width, rect.Height, bottom, 0, top, -left, top);
                break;
            // The vertical slides work the same way along rows: offset is how far the old frame
            // has moved, and the new frame follows one port height behind it.
            case ShowStyle.SlideUp:
                int offset = (int)Mathf.Lerp(top, bottom, percentDone) - top;
                CopyRect(rect, presentationCache, PresentationData, rect.Width, rect.Height, bottom, 0, top, 0, top - offset);
                CopyRect(rect, sourceBytes,       PresentationData, rect.Width, rect.Height, bottom, 0, top, 0, top + rect.Height - offset);
                break;
            case ShowStyle.SlideDown:
                offset = (int)Mathf.Lerp(bottom, top, percentDone) - top;
                CopyRect(rect, presentationCache, PresentationData, rect.Width, rect.Height, bottom, 0, top, 0, top + rect.Height - offset);
                CopyRect(rect, sourceBytes,       PresentationData, rect.Width, rect.Height, bottom, 0, top, 0, top - offset);
                break;
            }

            DisplayDirty = true;
            return currentTime >= TransitionTime;
        }

        /// <summary>
        /// Copies a width-by-height block from source, starting at (xSourceOrig, ySourceOrig), to
        /// dest at (xDestOrig, yDestOrig). width serves as both the block width and the row stride
        /// of both arrays. Columns are clipped to 0..width in both arrays. A row is skipped when
        /// its source row is outside 0..bottom-1 or its dest row is outside clipRect.Top..bottom-1.
        /// </summary>
        private void CopyRect(Rectangle clipRect, byte[] source, byte[] dest, int width, int height, int bottom, int xSourceOrig, int ySourceOrig, int xDestOrig, int yDestOrig)
        {
            int xDest = xDestOrig;
            int xDestEnd = xDestOrig + width;
            int xSource = xSourceOrig;
            int xSourceEnd = xSourceOrig + width;

            // Clip left
            if(xDest < 0)
            {
                xSource += -xDest;
                xDest = 0;
            }
            if(xSource < 0)
            {
                xDest += -xSource;
                xSource = 0;
            }
            // Clip right
            if(xDestEnd > width)
            {
                xSourceEnd -= xDestEnd - width;
                xDestEnd = width;
            }
            if(xSourceEnd > width)
            {
                xDestEnd -= xSourceEnd - width;
                xSourceEnd = width;
            }

            // Example with width 320 and xDestOrig -100: xDest becomes 0, xSource becomes 100 and
            // xDestEnd is 220, so 220 bytes per row are copied. A block shifted fully out of range
            // gives rowWidth 0 and returns at once.
            int rowWidth = Math.Min(xSourceEnd - xSource, xDestEnd - xDest);
            if(rowWidth <= 0)
                return;

            for(int y = 0; y < height; y++)
            {
                int ySource = y + ySourceOrig;
                int yDest = y + yDestOrig;

                // Clip top and bottom
                if(ySource < 0 || ySource >= bottom
                   || yDest < clipRect.Top || yDest >= bottom)
                    continue;

                int sourceIndex = ySource * width + xSource;
                int destIndex = yDest * width + xDest;
                Array.Copy(source, sourceIndex, dest, destIndex, rowWidth);
            }
        }

        /// <summary>
        /// Advances the non-slide transitions and returns true once currentTime reaches
        /// TransitionTime. Shutter-open and wipe styles move rectangle edges linearly with progress
        /// and show that rectangle, and shutter-close styles show two bands growing in from the
        /// edges. Iris and dissolve copy each pixel whose threshold table value lies in a range
        /// that widens with progress. Rectangle styles go through BitsShowGlobalWorker and get its
        /// dithering or remap handling, while table styles copy source bytes straight into the
        /// display buffer.
        /// </summary>
        internal bool StepTransition(ShowStyle animation, byte[] sourceBytes, byte[] remapBytes, float currentTime)
        {
            Rectangle rect = Port.GlobalRect;
            int left = rect.Left;
            int right = rect.Right;
            int bottom = rect.Bottom;
            int top = rect.Top;

            int xCenter = (left + right) / 2;
            int yCenter = (top + bottom) / 2;

            float percentDone = Mathf.Clamp01(currentTime / TransitionTime);

            bool simpleRect = true;
            byte[] outputNumbers = null;
            byte minExclusive = 0;
            byte maxInclusive = 255;

            switch(animation)
            {
            // Example: HorizontalShutterOpen on a port from x 0 to 320 at 25% progress shows
            // columns 120 to 200.
            case ShowStyle.HorizontalShutterOpen:
                left  = (int)Mathf.Lerp(xCenter, left,  percentDone);
                right = (int)Mathf.Lerp(xCenter, right, percentDone);
                break;
            case ShowStyle.VerticalShutterOpen:
                top    = (int)Mathf.Lerp(yCenter, top,    percentDone);
                bottom = (int)Mathf.Lerp(yCenter, bottom, percentDone);
                break;
            case ShowStyle.WipeLeft:
                left = (int)Mathf.Lerp(right, left, percentDone);
                break;
            case ShowStyle.WipeRight:
                right = (int)Mathf.Lerp(left, right, percentDone);
                break;
            case ShowStyle.WipeUp:
                top = (int)Mathf.Lerp(bottom, top, percentDone);
                break;
            case ShowStyle.WipeDown:
                bottom = (int)Mathf.Lerp(top, bottom, percentDone);
                break;
            // IrisIn starts with only the pixels whose value is 255 (the far corners) and lowers
            // the lower bound, so the picture closes in from the edges. IrisOut raises the upper
            // bound from 0, so it opens from the center. At half progress, IrisIn copies values
            // 127-255 and IrisOut copies values 0-127.
            case ShowStyle.IrisIn:
                outputNumbers = irisNumbers;
                minExclusive = (byte)(255 - (255 * percentDone));
                simpleRect = false;
                break;
            case ShowStyle.IrisOut:
                outputNumbers = irisNumbers;
                maxInclusive = (byte)(255 * percentDone);
                simpleRect = false;
                break;
            // Dissolve reveals pixels in random order: at progress p, a pixel shows once its
            // random byte is at most 255p.
            case ShowStyle.Dissolve:
                outputNumbers = randomFadeNumbers;
                maxInclusive = (byte)(255 * percentDone);
                simpleRect = false;
                break;
            case ShowStyle.HorizontalShutterClose:
                // 2 Rectangles that grow from the edges to the center
                int left2 = (int)Mathf.Lerp(left, xCenter, percentDone);
                int right2 = (int)Mathf.Lerp(right, xCenter, percentDone);
                // Example at 50% on a port from x 0 to 320: the bands are columns 0-79 and
                // 240-319, and both reach column 160 at the end.
                BitsShowGlobalWorker(new Rectangle(left, top, left2 - left, bottom - top), true, sourceBytes, remapBytes);
                BitsShowGlobalWorker(new Rectangle(right2, top, right - right2, bottom - top), true, sourceBytes, remapBytes);
                simpleRect = false;
                break;
            case ShowStyle.VerticalShutterClose:
                // 2 Rectangles that grow from the edges to the center
                int top2 = (int)Mathf.Lerp(top, yCenter, percentDone);
                int bottom2 = (int)Mathf.Lerp(bottom, yCenter, percentDone);
                BitsShowGlobalWorker(new Rectangle(left, top, right - left, top2 - top), true, sourceBytes, remapBytes);
                BitsShowGlobalWorker(new Rectangle(left, bottom2, right - left, bottom - bottom2), true, sourceBytes, remapBytes);
                simpleRect = false;
                break;
            }

            if(simpleRect)
            {
                Rectangle showRect = new Rectangle(left, top, right - left, bottom - top);
                BitsShowGlobalWorker(showRect, true, sourceBytes, remapBytes);
            }
            else if(outputNumbers != null)
            {
                // The tables and the display are indexed with the same stride, the main port's
                // width.
                int backBufferWidth = MainPort.Width;
                byte[] destBytes = PresentationData;
                for(int y = rect.Top; y < rect.Bottom; y++)
                {
                    for(int x = rect.Left; x < rect.Right; x++)
                    {
                        int i = x + y * backBufferWidth;
                        if(outputNumbers[i] >= minExclusive && outputNumbers[i] <= maxInclusive)
                            destBytes[i] = sourceBytes[i];
                    }
                }
                DisplayDirty = true;
                simpleRect = false;
            }
            return currentTime >= TransitionTime;
        }

        /// <summary>
        /// With no animation pending, it shows the whole current port and finishes at once.
        /// Otherwise it pushes a pooled transition frame that steps the animation over later calls,
        /// and returns what the context reports for that frame.
        /// </summary>
        internal StepResult DoTransition(ExecutionContext context)
        {
            if(nextAnimation == -1)
            {
                BitsShowGlobal(Port.GlobalRect, true);
                return StepResult.Done;
            }

            var frame = interpreter.poolPicTransitionOperationFrame.BorrowTyped();
            frame.Initialize(this);
            context.PushStateFrame(frame);
            return context.ContinueAndPopCurrentStateFrameIfDone();
        }

        /// <summary>
        /// Catches keys that accept an autocomplete choice. Tab takes the first result. Return
        /// takes the result under the autocomplete cursor and sets the event's message to 0. A
        /// chosen result is appended to the edit text, the control is redrawn when the text
        /// changed, and the event is claimed either way.
        /// </summary>
        internal void ACInterceptEvent(Accessor editControl, Accessor ev, Interpreter interpreter)
        {
            if(ev.type == EventType.Keyboard)
            {
                int finalIndex = -1;
                if(ev.message == (ushort)SCIEventType.Tab)
                {
                    if(lastAutocompleteResults.Count > 0)
                        finalIndex = 0;
                }
                else if(ev.message == (ushort)SCIEventType.Return)
                {
                    Accessor textAC = new Accessor(editControl.textAC_Optional, interpreter.ClassHelper);
                    // The cursor is stored unsigned. Reading it as short turns 0xFFFF into -1,
                    // which means no result is selected.
                    int cursor = (short)textAC.cursor;
                    if(cursor >= 0 && cursor < lastAutocompleteResults.Count)
                    {
                        finalIndex = cursor;
                        ev.message = 0;
                    }
                }

                if(finalIndex != -1)
                {
                    string currentEditText = interpreter.ReadString(editControl.text);
                    string newText = PushACChoiceToEdit(editControl, currentEditText, finalIndex);
                    if(currentEditText != newText)
                        CommitNewTextToEdit(editControl, newText, interpreter.Vocabulary.WordTable, editControl.cursor);
                    ev.claimed = 1;
                }
            }
        }

        /// <summary>
        /// Completes the last word of the edit text with the chosen result. It tries prefixes of
        /// the result, from one character shorter than the whole word down to one character, and
        /// stops at the first that occurs in the text. Only if that occurrence ends the text is the
        /// rest of the word plus a space appended. Example: text "look at ta" with choice "table"
        /// matches "ta" at the end and becomes "look at table ". Text already ending in "table"
        /// matches "tabl" earlier and adds nothing.
        /// </summary>
        private string PushACChoiceToEdit(Accessor editControl, string currentEditText, int validatedIndex)
        {
            Rectangle rect = editControl.nsRect;
            SCIFont font = (SCIFont)interpreter.LoadResource(ResourceType.Font, editControl.font);

            string intendedString = lastAutocompleteResults[validatedIndex];
            string stringToAdd = null;
            for(int i = intendedString.Length - 1; i > 0; i--)
            {
                string sub = intendedString.Substring(0, i);
                int lastIndexOf = currentEditText.LastIndexOf(sub);
                if(lastIndexOf != -1)
                {
                    if(lastIndexOf + sub.Length == currentEditText.Length)
                        stringToAdd = intendedString.Substring(sub.Length, intendedString.Length - sub.Length);

                    break;
                }
            }
            if(stringToAdd != null)
            {
                stringToAdd += " ";
                // Width is the sum of the glyph widths of the whole new text, which must stay
                // strictly below the control's width.
                int width = 0;
                foreach(char c in stringToAdd)
                    width += font.GetCharWidth(c);
                foreach(char c in currentEditText)
                    width += font.GetCharWidth(c);
                if(width < rect.Width)
                {
                    currentEditText += stringToAdd;
                    // The cursor moves to the end of the completed text.
                    editControl.cursor = (ushort)currentEditText.Length;
                }
            }
            return currentEditText;
        }

        // Given an entire grouping of characters (the whole edit string), and a prefix of characters,
        //  select a new socket result set
        internal void ApplyAC(string entireString, Accessor editControl, WordTable wordTable, Interpreter interpreter, ushort currentRoom = 65535)
        {
            // A room of 65535 reuses the last room given. Any other value is remembered for later
            // calls, such as the one CommitNewTextToEdit makes.
            if(currentRoom == 65535)
            {
                currentRoom = lastCurrentRoom;
            }
            else
                lastCurrentRoom = currentRoom;

            // Results are rebuilt on each call, even when no autocomplete text control is
            // attached.
            lastAutocompleteResults.Clear();

            Reg textControlReg = editControl.textAC_Optional;
            if(textControlReg != Reg.Null)
            {
                Accessor textAC = new Accessor(textControlReg, interpreter.ClassHelper);
                int maxLength = (short)textAC.max;

                // Trim the text to the current word
                string prefix = null;
                // The prefix is the text after the last whitespace, or the whole string if there
                // is none. Text ending in a space gives an empty prefix, so the lookup is skipped
                // and the list stays empty.
                for(int i = entireString.Length - 1; i >= 0; i--)
                {
                    if(Char.IsWhiteSpace(entireString[i]))
                    {
                        prefix = entireString.Substring(i + 1);
                        break;
                    }
                }
                if(prefix == null)
                    prefix = entireString;

                if(prefix != null && prefix.Length > 0)
                {
                    // includePartial is set only while the whole text is a single word.
                    bool includePartial = (prefix == entireString);
                    interpreter.VocabAutocomplete.GetResultsFromPrefix(interpreter, prefix, lastAutocompleteResults, MaxACResults, includePartial, currentRoom);
                }

                // Each result is added with a leading space while its length plus the text length
                // plus 2 stays below the control's max. Example with max 20: "table" gives "
                // table" (7 < 20), and "tablet" then gives " table tablet" (14 < 20).
                string text = String.Empty;
                foreach(string s in lastAutocompleteResults)
                {
                    if(s.Length + text.Length + 2 >= maxLength)
                        break;

                    text += " ";
                    text += s;
                }

                // 0xFFFF reads back as -1, so no result is highlighted until one is selected.
                textAC.cursor = 0xFFFF;
                interpreter.WriteString(textAC.text, text);
                _RedrawTextAC(textAC);
            }
        }

        /// <summary>
        /// Redraws the autocomplete line as one line of text in the control's rect and colors, with
        /// one colored range. The selected result gets hiliteColor; with nothing selected, the
        /// first result gets loliteColor.
        /// </summary>
        void _RedrawTextAC(Accessor textAC)
        {
            DrawFontCommand dfc = new DrawFontCommand();
            dfc.MaxLines = 1;
            dfc.PriColor = -1;
            dfc.State = textAC.state;
            dfc.Type = textAC.ControlType;
            dfc.Font = ((SCIFont)interpreter.LoadResource(ResourceType.Font, textAC.font));
            Rectangle nsRect = textAC.nsRect;
            dfc.x = nsRect.x;
            dfc.y = nsRect.y;
            dfc.Width = nsRect.Width;
            dfc.TextColor = textAC.foreground;
            dfc.BgColor = Port.Background;
            dfc.String = interpreter.ReadString(textAC.text);
            dfc.Align = (TextAlignment)textAC.mode;
            colorRangeWorker.Clear();

            int cursor = (short)textAC.cursor;
            if(cursor >= 0 && cursor < lastAutocompleteResults.Count)
            {
                // Offsets follow the layout ApplyAC writes, with a space before every result.
                // Example for " table tablet" with cursor 1: cursorPos is 1 + 6 = 7, and the range
                // 7-13 covers "tablet".
                int cursorPos = 1;
                for(int i = 0; i < cursor; i++)
                    cursorPos += lastAutocompleteResults[i].Length + 1;
                colorRangeWorker.Add(new ColorRange(cursorPos, cursorPos + lastAutocompleteResults[cursor].Length, (byte)textAC.hiliteColor));
            }
            else if(dfc.String.Length > 1)
            {
                // With no selection, the range runs from 0 to the first space after the leading
                // one, which covers " table" in the same example.
                int firstSpaceAfterBegin = dfc.String.IndexOf(' ', 1);
                if(firstSpaceAfterBegin != -1)
                    colorRangeWorker.Add(new ColorRange(0, firstSpaceAfterBegin, (byte)textAC.loliteColor));
            }

            dfc.ColorRanges = colorRangeWorker;
            // redraw is true and picNotValid is false, so the line is shown right away.
            RecordDrawFont(dfc, false, true);
        }

        /// <summary>
        /// Replaces the edit control's text on screen and in script memory. The cursor is erased
        /// first, which clears its visible flag, so TextEditCursorDraw, which only draws a hidden
        /// cursor, draws it again at the given position. Between those steps the rect is cleared
        /// and the text is drawn and shown. Autocomplete then reruns on the new text with the last
        /// room.
        /// </summary>
        private void CommitNewTextToEdit(Accessor editControl, string s, WordTable wordTable, ushort cursor)
        {
            Rectangle textEditRect = editControl.nsRect;
            TextEditCursorErase();
            EraseRect(textEditRect);
            SCIFont font = ((SCIFont)interpreter.LoadResource(ResourceType.Font, editControl.font));
            font.Draw(fontAntiAlias, -1, VisualScreen, Port, s, textEditRect.x, textEditRect.y, textEditRect.Width, Port.Foreground, Port.Background, TextAlignment.Left, (0 != (editControl.state & ControlState.Disabled)), false, false);
            BitsShow(textEditRect, true);
            TextEditCursorDraw(font, textEditRect, s, (short)cursor);
            interpreter.WriteString(editControl.text, s);
            ApplyAC(s, editControl, wordTable, interpreter);
        }

        /// <summary>
        /// Handles one event for an edit control. Editing keys change the text copy s and the
        /// cursor and set updateNeeded. Arrow keys can also move the autocomplete selection. With
        /// no update due and the blink time passed, the cursor is toggled instead. The cursor is
        /// written back to the control at the end in every case.
        /// </summary>
        public void TextEditChange(Accessor editControl, Accessor ev, WordTable wordTable, Interpreter interpreter)
        {
            Reg textControlReg = editControl.text;
            ushort textCursor = editControl.cursor;
            ushort maxChars = editControl.max;

            bool updateNeeded = false;
            bool inserting = false;

            string s = interpreter.ReadString(textControlReg);
            // Lengths and bounds below use the text as it was before this key.
            int textLength = s.Length;
            ushort pressedKey = ev.message;
            int finalIndex = -1;
            // Autocomplete keys are handled only for controls that have a textAC selector.
            bool validateWithSelector = editControl.HasSelector("textAC");

            if(ev.type == EventType.Keyboard)
            {
                EventModifiers modifier = ev.modifiers;
                switch(pressedKey)
                {
                case (ushort)SCIEditControlKeyCode.Backspace:
                    // Backspace removes the character before the cursor and Delete the one under
                    // it. Neither does anything at the text's edge it works toward.
                    if(textCursor > 0)
                    {
                        --textCursor;
                        s = s.Remove(textCursor, 1);
                        updateNeeded = true;
                    }
                    break;
                case (ushort)SCIEditControlKeyCode.Delete:
                    if(textCursor < textLength)
                    {
                        s = s.Remove(textCursor, 1);
                        updateNeeded = true;
                    }
                    break;
                case (ushort)SCIEditControlKeyCode.Home:
                    textCursor = 0;
                    updateNeeded = true;
                    break;
                case (ushort)SCIEditControlKeyCode.End:
                    textCursor = (ushort)textLength;
                    updateNeeded = true;
                    break;
                case (ushort)SCIEditControlKeyCode.Left:
                    // Left first moves the autocomplete selection one result to the left while it
                    // is past the first result. Only when it can't does the text cursor move, so
                    // with nothing selected (-1), the text cursor moves.
                    bool changedState = true;
                    if(validateWithSelector)
                    {
                        Accessor textAC = new Accessor(editControl.textAC_Optional, interpreter.ClassHelper);
                        int textCursorAC = (short)textAC.cursor;
                        if(lastAutocompleteResults.Count > 0 && textCursorAC > 0)
                        {
                            --textCursorAC;
                            textAC.cursor = (ushort)(short)textCursorAC;
                            _RedrawTextAC(textAC);
                            changedState = false;
                        }
                    }
                    if(changedState && textCursor > 0)
                    {
                        --textCursor;
                        updateNeeded = true;
                    }
                    break;
                case (ushort)SCIEditControlKeyCode.Right:
                    // Right moves the text cursor until the end of the text. After that it steps
                    // the autocomplete selection right, up to the last result; from -1 it selects
                    // result 0.
                    if(textCursor < textLength)
                    {
                        ++textCursor;
                        updateNeeded = true;
                    }
                    else if(validateWithSelector)
                    {
                        Accessor textAC = new Accessor(editControl.textAC_Optional, interpreter.ClassHelper);
                        int textCursorAC = (short)textAC.cursor;
                        if(textCursorAC < lastAutocompleteResults.Count - 1)
                        {
                            ++textCursorAC;
                            textAC.cursor = (ushort)(short)textCursorAC;
                            _RedrawTextAC(textAC);
                        }
                    }
                    break;
                case (ushort)SCIEditControlKeyCode.Down:
                    // Down selects the first result only when none is selected. Up always clears
                    // the selection.
                    if(validateWithSelector)
                    {
                        Accessor textAC = new Accessor(editControl.textAC_Optional, interpreter.ClassHelper);
                        int textCursorAC = (short)textAC.cursor;
                        if(textCursorAC == -1 && lastAutocompleteResults.Count > 0)
                        {
                            textAC.cursor = 0;
                            _RedrawTextAC(textAC);
                        }
                    }
                    break;
                case (ushort)SCIEditControlKeyCode.Up:
                    if(validateWithSelector)
                    {
                        Accessor textAC = new Accessor(editControl.textAC_Optional, interpreter.ClassHelper);
                        short textCursorAC = -1;
                        textAC.cursor = (ushort)textCursorAC;
                        _RedrawTextAC(textAC);
                    }
                    break;
                case (ushort)SCIEditControlKeyCode.Tab:
                    // Handled by the interceptor chain
                    if(validateWithSelector)
                    {
                    }
                    break;
                case (ushort)SCIEditControlKeyCode.F5:
                    break;
                default:
                    // Ctrl+C clears the whole text and moves the cursor home.
                    if((modifier & EventModifiers.Ctrl) != 0 && pressedKey == 'c')
                    {
                        textCursor = 0;
                        s = String.Empty;
                        updateNeeded = true;
                    }
                    // standard characters [0x20 (32), 0xFF (255)]
                    else if(pressedKey > 31 && pressedKey < 256 && textLength < maxChars)
                    {
                        // Printable keys are not inserted here. Insertion waits for the width
                        // check below, and keys arriving when the text is already at its max
                        // length are ignored.
                        updateNeeded = true;
                        inserting = true;
                    }
                    break;
                }
            }

            if(updateNeeded)
            {
                SCIFont font = ((SCIFont)interpreter.LoadResource(ResourceType.Font, editControl.font));
                Rectangle textEditRect = editControl.nsRect;
                // Example: a key 6 pixels wide added to text 90 pixels wide in a 100-wide rect
                // gives 96 < 100 and is inserted at the cursor. Had the sum reached 100, the key
                // would be dropped and nothing redrawn.
                if(inserting)
                {
                    int width = font.GetCharWidth((char)pressedKey);
                    foreach(char c in s)
                        width += font.GetCharWidth(c);
                    if(width < textEditRect.Width)
                    {
                        string str = ((char)pressedKey).ToString();
                        s = s.Insert(textCursor, str);
                        textCursor++;
                    }
                    else
                    {
                        updateNeeded = false;
                    }
                }
                else if(finalIndex != -1)
                {
                    string newText = PushACChoiceToEdit(editControl, s, finalIndex);
                    updateNeeded = s != newText;
                    if(updateNeeded)
                    {
                        s = newText;
                        textCursor = editControl.cursor;
                    }
                }
                if(updateNeeded)
                    CommitNewTextToEdit(editControl, s, wordTable, textCursor);
            }
            else if(DateTime.Now.Ticks >= textEditBlinkTime)
            {
                // DateTime ticks are 100 ns, so the 5,000,000-tick period set by
                // TextEditSetBlinkTime is half a second. Each toggle inverts the cursor rect
                // again.
                InvertRect(textEditCursorRect);
                BitsShow(textEditCursorRect, true);
                textEditCursorVisible = !textEditCursorVisible;
                TextEditSetBlinkTime();
            }

            // Written back even when nothing changed. Home, End and the arrow keys change only
            // this value and the redrawn cursor.
            editControl.cursor = textCursor;
        }

        /// <summary>
        /// Inverts the visual bits of rect by switching the pen to invert mode for one FillRect.
        /// That call flips every bit of each pixel and ignores the colors passed, so doing it twice
        /// restores the pixels.
        /// </summary>
        public void InvertRect(Rectangle rect)
        {
            PenMode oldPenMode = Port.PenMode;
            Port.PenMode = PenMode.Invert;
            FillRect(rect, DrawEnable.Visual, (byte)Port.Foreground, (byte)Port.Background, 0);
            Port.PenMode = oldPenMode;
        }

        void TextEditSetBlinkTime()
        {
            textEditBlinkTime = DateTime.Now.Ticks + 10000000 / 2;
        }

        /// <summary>
        /// Hides the cursor if it is shown, and restarts the blink timer either way.
        /// </summary>
        void TextEditCursorErase()
        {
            if(textEditCursorVisible)
            {
                InvertRect(textEditCursorRect);
                BitsShow(textEditCursorRect, true);
                textEditCursorVisible = false;
            }
            TextEditSetBlinkTime();
        }
        /// <summary>
        /// Draws the cursor as an inverted box over the character at currentPosition, or one pixel
        /// wide past the end of the text. The position is clamped to 0..text length. Nothing
        /// happens if the cursor is already shown, which keeps a second inversion from undoing the
        /// first. Example: with glyphs 5 wide, position 2 gives a box from rect.Left+10, 5 wide and
        /// one line tall.
        /// </summary>
        void TextEditCursorDraw(SCIFont font, Rectangle rect, string text, int currentPosition)
        {
            currentPosition = Math.Max(0, currentPosition);
            currentPosition = Math.Min(currentPosition, text.Length);
            if(!textEditCursorVisible)
            {
                int sum = 0;
                for(int i = 0; i < currentPosition; i++)
                {
                    sum += font.GetCharWidth(text[i]);
                }
                textEditCursorRect.x = rect.Left + sum;
                textEditCursorRect.y = rect.y;
                textEditCursorRect.Bottom = textEditCursorRect.y + font.LineHeight;
                int extraAmount = 1;
                if(currentPosition < text.Length)
                    extraAmount = font.GetCharWidth(text[currentPosition]);
                textEditCursorRect.Right = textEditCursorRect.x + extraAmount;

                InvertRect(textEditCursorRect);
                BitsShow(textEditCursorRect, true);
                textEditCursorVisible = true;
                TextEditSetBlinkTime();
            }
        }


        /// <summary>
        /// Draws an edit control: a frame one pixel outside rect, the text, and the cursor only
        /// when the control is selected. The visible flag is cleared before erasing, so the old
        /// cursor is not inverted again; the erase covers it anyway.
        /// </summary>
        public void RecordDrawEdit(DrawFontCommand dfc, Rectangle rect, bool picNotValid, int cursorPos)
        {
            rect.Inflate(1, 1);
            textEditCursorVisible = false;
            TextEditCursorErase();

            EraseRect(rect);
            dfc.Font.Draw(fontAntiAlias, -1, VisualScreen, Port, dfc.String, dfc.x, dfc.y, dfc.Width,
                dfc.TextColor, dfc.BgColor, dfc.Align, (0 != (dfc.State & ControlState.Disabled)), false, false);

            FrameRect(rect, DrawEnable.Visual);

            if((dfc.State & ControlState.Selected) != 0)
            {
                rect.Inflate(-1, -1);
                TextEditCursorDraw(dfc.Font, rect, dfc.String, cursorPos);
                rect.Inflate(1, 1);
            }

            BitsShow(rect, true);
        }

        /// <summary>
        /// Draws a button as a frame one pixel outside rect, around text centered one pixel inside
        /// rect. A selected button gets a second frame on rect itself. The final inflate returns to
        /// the outer frame, so the whole button is shown.
        /// </summary>
        public void DrawButton(string text, Rectangle rect, SCIFont font, ControlState state, bool picNotValid)
        {
            rect.Inflate(1, 1);
            EraseRect(rect);
            FrameRect(rect);
            rect.Inflate(-2, -2);

            bool disabled = (0 != (state & ControlState.Disabled));
            font.Draw(fontAntiAlias, -1, GetScreen(DrawEnable.Visual), Port, text, rect.Left, rect.Top, rect.Width, Port.Foreground, Port.Background, TextAlignment.Center, disabled, false, false);

            rect.Inflate(1, 1);
            if((state & ControlState.Selected) != 0)
                FrameRect(rect, DrawEnable.Visual);

            rect.Inflate(1, 1);
            BitsShow(rect, true);
        }

        /// <summary>
        /// Draws a text command into the visual screen, or into the display buffer when direct is
        /// set. When PriColor is set, the same glyphs also go into the priority screen. The text
        /// box is used to save or restore pixels, fill the background, frame a selected control and
        /// show the result.
        /// </summary>
        public void RecordDrawFont(DrawFontCommand dfc, bool picNotValid, bool redraw = true, bool direct = false)
        {
            // CharactersToPrint limits how many characters are drawn; -1 draws them all.
            int charCount = dfc.CharactersToPrint.HasValue ? dfc.CharactersToPrint.Value : -1;
            Rectangle rectText = dfc.Font.TextSize(dfc.String, dfc.Width, dfc.MaxLines);
            // The box is the measured text widened to dfc.Width and at least one line tall.
            // Example: text measuring 40x8, dfc.Width 60 and a 12-pixel line give a 60x12 box at
            // (dfc.x, dfc.y).
            Rectangle rect = new Rectangle(dfc.x, dfc.y, Math.Max(rectText.Width, dfc.Width), rectText.Height);
            rect.Height = Mathf.Max(rect.Height, dfc.Font.LineHeight);
            DrawEnable de = DrawEnable.Visual;
            if(dfc.PriColor != -1)
                de |= DrawEnable.Priority;
            // Direct replaces the flags, so no priority is written even when PriColor is set.
            if(direct)
                de = DrawEnable.Direct;

            // Only one of the two runs: a command with both SavePixels and RestorePixels only
            // saves.
            if(dfc.SavePixels != null)
            {
                dfc.SavePixels.Save(this, rect, de);
            }
            else if(dfc.RestorePixels != null)
            {
                dfc.RestorePixels.Restore(this);
                BitsShowGlobal(dfc.RestorePixels.PortAdjustedRect, true);
            }

            // Controls (Type not 0) get a one-pixel background margin around the text box; plain
            // text does not.
            int whiteMargins = (dfc.Type != 0) ? 1 : 0;

            if(dfc.BgColor != -1)
            {
                rect.Inflate(whiteMargins, whiteMargins);
                FillRect(rect, de, (byte)dfc.BgColor, (byte)dfc.PriColor, 0);
                rect.Inflate(-whiteMargins, -whiteMargins);
            }

            dfc.Font.Draw(fontAntiAlias, charCount, direct ? buffers.Display : VisualScreen, Port, dfc.String, dfc.x, dfc.y, dfc.Width,
                dfc.TextColor, dfc.BgColor, dfc.Align, (0 != (dfc.State & ControlState.Disabled)), false, dfc.Width == -1, dfc.ColorRanges, dfc.MaxLines);

            if(dfc.PriColor != -1 && !direct)
            {
                dfc.Font.Draw(fontAntiAlias, charCount, PriScreen, Port, dfc.String, dfc.x, dfc.y, dfc.Width,
                    dfc.PriColor, dfc.BgColor, dfc.Align, (0 != (dfc.State & ControlState.Disabled)), false, dfc.Width == -1, dfc.ColorRanges, dfc.MaxLines, false);
            }

            if((dfc.State & ControlState.Selected) != 0)
                FrameRect(rect, DrawEnable.Visual);

            if(!picNotValid && redraw)
                BitsShow(rect, true);
        }

        /// <summary>
        /// Draws a cel through DrawCel and returns the screen rect it covers. With dontCenter,
        /// dvc.x and dvc.y give the cel's top-left corner instead of its anchor point.
        /// </summary>
        public Rectangle RecordDrawCel(DrawViewCommand dvc, bool dontCenter = false)
        {
            return DrawCel(dvc, Port, 1, dontCenter);
        }

        /// <summary>
        /// Draws a list selector with an up-arrow header row and a down-arrow footer row. Between
        /// them come dsc.y lines of text read from script memory, starting at TopTextAddress and
        /// dsc.x bytes apart, with line dsc.Mark inverted. Outlines go around the list and both
        /// arrow rows, and the whole area is shown.
        /// </summary>
        public void RecordDrawSelector(DrawSelectorCommand dsc)
        {
            EraseRect(dsc.nsRect);
            Rectangle rect = dsc.nsRect;
            rect.Inflate(1, 1);
            Rectangle upArrowRect = rect;
            upArrowRect.Height = SelectorHeaderHeight + 1;
            Rectangle downArrowRect = rect;
            downArrowRect.Height = SelectorHeaderHeight + 1;
            // Both arrow rows are SelectorHeaderHeight+1 tall so each shares a border line with
            // the list. The footer starts that far above the bottom of the inflated rect.
            downArrowRect.y = rect.y + rect.Height - SelectorHeaderHeight - 1;
            dsc.ArrowFont.Draw(fontAntiAlias, -1, VisualScreen, Port, UpArrow, upArrowRect.x, upArrowRect.y, rect.Width, Port.Foreground, Port.Background, TextAlignment.Center, false, false, false);
            dsc.ArrowFont.Draw(fontAntiAlias, -1, VisualScreen, Port, DownArrow, downArrowRect.x, downArrowRect.y + 1, rect.Width, Port.Foreground, Port.Background, TextAlignment.Center, false, false, false);
            int yStart = upArrowRect.Bottom;

            Reg stringWalker = dsc.TopTextAddress;
            for(int i = 0; i < dsc.y; ++i)
            {
                string text = interpreter.ReadString(stringWalker);
                int textColor = Port.Foreground;
                Rectangle textRect = new Rectangle(upArrowRect.x, yStart, upArrowRect.Width, dsc.Font.LineHeight);
                EraseRect(textRect);
                dsc.Font.Draw(fontAntiAlias, -1, VisualScreen, Port, text, upArrowRect.x + 1, yStart, -1, textColor, -1, TextAlignment.Left, false, false, false);
                if(i == dsc.Mark)
                    InvertRect(textRect);
                stringWalker += (ushort)dsc.x;
                yStart += dsc.Font.LineHeight;
            }

            DrawRectOutline(rect);
            DrawRectOutline(upArrowRect);
            DrawRectOutline(downArrowRect);

            BitsShow(rect, true);
        }

        public void RecordAnimateCel(DrawViewCommand drawViewCommand)
        {
            DrawCel(drawViewCommand, Port, 1, false);
        }

        /// <summary>
        /// Draws a one-pixel outline in the current foreground as four FillRect strips along rect's
        /// edges.
        /// </summary>
        public void DrawRectOutline(Rectangle rect)
        {
            FillRect(new Rectangle(rect.x, rect.y, rect.Width, 1), DrawEnable.Visual, (byte)Port.Foreground, 0, 0);
            FillRect(new Rectangle(rect.x, rect.y + rect.Height - 1, rect.Width, 1), DrawEnable.Visual, (byte)Port.Foreground, 0, 0);
            FillRect(new Rectangle(rect.x, rect.y, 1, rect.Height), DrawEnable.Visual, (byte)Port.Foreground, 0, 0);
            FillRect(new Rectangle(rect.x + rect.Width - 1, rect.y, 1, rect.Height), DrawEnable.Visual, (byte)Port.Foreground, 0, 0);
        }

        public DrawEnable Map { get; set; }

        /// <summary>
        /// A cel counts as stopped only when all bits of this mask are set in its signal.
        /// </summary>
        const ushort StopUpdatedSignal = 65;

        static bool IsStopUpdated(DrawViewCommand dvc)
        {
            return StopUpdatedSignal == ((ushort)dvc.Signal & StopUpdatedSignal);
        }
        /// <summary>
        /// Comparison for sorting cels by ascending priority. On equal priority, stopped cels come
        /// first; between two stopped or two moving cels, the smaller y comes first. Example: equal
        /// priorities with only the second cel stopped give 1, so the stopped cel sorts first.
        /// </summary>
        public static int PriorityIncreasing(DrawViewCommand one, DrawViewCommand two)
        {
            int result = one.Priority - two.Priority;
            if(result == 0)
            {
                bool oneStopped = IsStopUpdated(one);
                bool twoStopped = IsStopUpdated(two);
                if(oneStopped == twoStopped)
                {
                    result = one.y - two.y;
                }
                else
                {
                    result = oneStopped ? -1 : 1;
                }
            }
            return result;
        }
        public void FrameRect(Rectangle rect, byte color, DrawEnable drawEnable = DrawEnable.Visual)
        {
            FrameRect(rect, color, drawEnable, GetScreen(drawEnable));
        }
        /// <summary>
        /// Draws a one-pixel frame on the inside edges of rect as four fills: the left and right
        /// columns over the full height, then the top and bottom rows over the full width. With
        /// Direct, the fills go into screen's bytes and leave the remap screen alone. With other
        /// flags, FillRect ignores the byte array and writes the screens the flags select.
        /// </summary>
        public void FrameRect(Rectangle rect, byte color, DrawEnable drawEnable, Screen screen)
        {
            Rectangle drawRect;
            drawRect = rect;

            drawRect.Right = rect.Left + 1;
            FillRect(drawRect, drawEnable, color, 0, 0, screen.GetBytes());
            drawRect.x = rect.Right - 1;
            drawRect.Right = rect.Right;
            FillRect(drawRect, drawEnable, color, 0, 0, screen.GetBytes());

            drawRect = rect;
            drawRect.Bottom = rect.Top + 1;
            FillRect(drawRect, drawEnable, color, 0, 0, screen.GetBytes());
            drawRect.y = rect.Bottom - 1;
            drawRect.Bottom = rect.Bottom;
            FillRect(drawRect, drawEnable, color, 0, 0, screen.GetBytes());
        }
        public void FrameRect(Rectangle rect, DrawEnable drawEnable = DrawEnable.Visual)
        {
            FrameRect(rect, (byte)Port.Foreground, drawEnable);
        }
        public void PaintRect(Rectangle rect, byte color, DrawEnable drawEnable = DrawEnable.Visual)
        {
            FillRect(rect, drawEnable, color, 0, 0);
        }
        public void PaintRect(Rectangle rect, DrawEnable drawEnable = DrawEnable.Visual)
        {
            PaintRect(rect, (byte)Port.Foreground, drawEnable);
        }
        /// <summary>
        /// Fills with the current Port's background; FillRect applies the port offset and clip.
        /// </summary>
        public void EraseRect(Rectangle rect, DrawEnable drawEnable = DrawEnable.Visual)
        {
            FillRect(rect, drawEnable, (byte)Port.Background, 0, 0);
        }

        /// <summary>
        /// Takes its arguments in top, left, bottom, right order. Straight lines are written into
        /// the array directly, using VisualScreen's width as the stride for every screen. Other
        /// lines use Bresenham stepping.
        /// </summary>
        void DrawLineHelper(int top, int left, int bottom, int right, Screen screen, byte value)
        {
            byte[] bytes = screen.GetBytes();
            int bufferWidth = VisualScreen.Width;
            if(top == bottom)
            {
                // End points are swapped into order, so the loop runs left to right whatever
                // direction the line was given in.
                int xTemp = left;
                left = Mathf.Min(left, right);
                right = Mathf.Max(xTemp, right);
                // Horizontal and vertical lines are clipped. Diagonals use Bresenham with doubled
                // deltas; every point goes through SafeSet, so the lines may run off the screen.
                if(top >= 0 && bottom < VisualScreen.Height)
                {
                    int yOffset = bufferWidth * top;
                    left = Math.Max(0, left);
                    right = Math.Min(VisualScreen.Width - 1, right);
                    for(int x = left; x <= right; ++x)
                        bytes[yOffset + x] = value;
                }
            }
            else if(left == right)
            {
                int yTemp = top;
                top = Mathf.Min(top, bottom);
                bottom = Mathf.Max(yTemp, bottom);
                if(left >= 0 && right < VisualScreen.Width)
                {
                    top = Math.Max(0, top);
                    bottom = Math.Min(VisualScreen.Height - 1, bottom);
                    for(int y = top; y <= bottom; ++y)
                        bytes[bufferWidth * y + left] = value;
                }
            }
            else
            {
                int yDiff = bottom - top;
                int xDiff = right - left;
                int yStep = (yDiff < 0) ? -1 : 1;
                int xStep = (xDiff < 0) ? -1 : 1;
                yDiff = Math.Abs(yDiff) << 1;
                xDiff = Math.Abs(xDiff) << 1;

                // Both end points are set first, then the loop sets each point from the start up
                // to the end.
                screen.SafeSet(left, top, value);
                screen.SafeSet(right, bottom, value);

                // Example from (0,0) to (4,2): the doubled deltas are 8 and 4 and step starts at
                // 0, so the points set are (0,0), (1,1), (2,1), (3,2) and (4,2).
                if(xDiff > yDiff)
                {
                    int step = yDiff - (xDiff >> 1);
                    while(left != right)
                    {
                        if(step >= 0)
                        {
                            top += yStep;
                            step -= xDiff;
                        }
                        left += xStep;
                        step += yDiff;
                        screen.SafeSet(left, top, value);
                    }
                }
                else
                {
                    int step = xDiff - (yDiff >> 1);
                    while(top != bottom)
                    {
                        if(step >= 0)
                        {
                            left += xStep;
                            step -= yDiff;
                        }
                        top += yStep;
                        step += xDiff;
                        screen.SafeSet(left, top, value);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the same line, given in port-local coordinates, into each screen whose value is
        /// not -1. Only the visual color is widened with ExpandColorFor256.
        /// </summary>
        public void DrawLine(int x1, int y1, int x2, int y2, int visual, int pri, int control, int direct = -1)
        {
            Port.OffsetPoint(ref x1, ref y1);
            Port.OffsetPoint(ref x2, ref y2);

            if(visual != -1)
                DrawLineHelper(y1, x1, y2, x2, VisualScreen, ExpandColorFor256((byte)visual));
            if(pri != -1)
                DrawLineHelper(y1, x1, y2, x2, PriScreen, (byte)pri);
            if(control != -1)
                DrawLineHelper(y1, x1, y2, x2, ControlScreen, (byte)control);
            if(direct != -1)
                DrawLineHelper(y1, x1, y2, x2, buffers.Display, (byte)direct);
        }

        /// <summary>
        /// Copies a 16-color value into both nibbles, so the dither in BitsShowGlobalWorker shows
        /// it solid; 3 becomes 0x33 (51). Values of 16 and up already carry two nibbles and pass
        /// through unchanged.
        /// </summary>
        public static byte ExpandColorFor256(byte color)
        {
            if(color < 16)
                return (byte)(color | (color << 4));
            return color;
        }

        /// <summary>
        /// Fills rect, in current port coordinates offset and clipped to the port, on the screens
        /// screenFlags selects. Direct writes into directBytes when given, leaving the remap screen
        /// untouched, or else into the display buffer, and then counts as Visual. Visual pixels get
        /// the expanded color and the port's color map as remap index. In invert pen mode, every
        /// bit of each visual pixel is flipped instead. Priority and control use only their low 4
        /// bits.
        /// </summary>
        public void FillRect(Rectangle rect, DrawEnable screenFlags, byte color, byte priorityOrInvertColor, byte control, byte[] directBytes = null)
        {
            color = ExpandColorFor256(color);

            Port.OffsetRectAndClip(ref rect);
            // An empty rect after clipping writes nothing.
            if(rect.IsEmpty())
                return;

            int width = VisualScreen.Width;
            byte[] visualBytes = VisualScreen.GetBytes();
            byte[] remapBytes = RemapScreen.GetBytes();
            byte colorMap = Port.ColorMap;

            if(screenFlags == DrawEnable.Direct)
            {
                if(directBytes != null)
                {
                    visualBytes = directBytes;
                    remapBytes = null;
                }
                else
                    visualBytes = buffers.Display.GetBytes();
                screenFlags |= DrawEnable.Visual;
            }

            if((screenFlags & DrawEnable.Visual) == DrawEnable.Visual)
            {
                if(Port.PenMode == PenMode.Invert)
                {
                    for(int y = rect.Top; y < rect.Bottom; ++y)
                    {
                        for(int x = rect.Left; x < rect.Right; ++x)
                        {
                            byte sample = visualBytes[x + y * width];
                            sample = (byte)~sample; // invert color values
                            visualBytes[x + y * width] = sample;
                            if(remapBytes != null)
                                remapBytes[x + y * width] = colorMap;
                        }
                    }
                }
                else
                {
                    for(int y = rect.Top; y < rect.Bottom; ++y)
                    {
                        for(int x = rect.Left; x < rect.Right; ++x)
                        {
                            visualBytes[x + y * width] = color;
                            if(remapBytes != null)
                                remapBytes[x + y * width] = colorMap;
                        }
                    }
                }
            }

            if((screenFlags & (DrawEnable.Priority | DrawEnable.Control)) != 0)
            {
                // Invert mode turns 0 into 1 and any other value into 0. Example:
                // priorityOrInvertColor 0x25 writes priority 5, or 0 under invert.
                byte priority = (byte)(priorityOrInvertColor & 0xF);
                control &= 0xF;
                if((screenFlags & DrawEnable.Priority) != 0)
                {
                    byte[] priBytes = PriScreen.GetBytes();
                    if(Port.PenMode == PenMode.Invert)
                    {
                        priority = priority == 0 ? (byte)1 : (byte)0;
                    }
                    for(int y = rect.Top; y < rect.Bottom; ++y)
                    {
                        for(int x = rect.Left; x < rect.Right; ++x)
                        {
                            priBytes[x + y * width] = priority;
                        }
                    }
                }
                if((screenFlags & DrawEnable.Control) != 0)
                {
                    byte[] controlBytes = ControlScreen.GetBytes();
                    if(Port.PenMode == PenMode.Invert)
                    {
                        control = control == 0 ? (byte)1 : (byte)0;
                    }
                    for(int y = rect.Top; y < rect.Bottom; ++y)
                    {
                        for(int x = rect.Left; x < rect.Right; ++x)
                        {
                            controlBytes[x + y * width] = control;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Shows a rect given in current port coordinates, after offsetting and clipping it to the
        /// port.
        /// </summary>
        public void BitsShow(Rectangle showRect, bool setDirty)
        {
            Port.OffsetRectAndClip(ref showRect);

            BitsShowGlobal(showRect, setDirty);
        }

        /// <summary>
        /// Matches a single flag exactly. Combined flags such as Visual|Priority return null, which
        /// BitsShowGlobal checks for.
        /// </summary>
        Screen GetScreen(DrawEnable de)
        {
            Screen screen = null;
            if(de == DrawEnable.Visual)
                screen = VisualScreen;
            else if(de == DrawEnable.Control)
                screen = ControlScreen;
            else if(de == DrawEnable.Priority)
                screen = PriScreen;
            else if(de == DrawEnable.Aux)
                screen = this.buffers.AuxScreen;
            else if(de == DrawEnable.Direct)
                screen = buffers.Display;
            else if(de == DrawEnable.Remap)
                screen = buffers.RemapScreen;
            return screen;
        }
        public Screen GetActiveScreen()
        {
            return GetScreen(this.ActiveScreen);
        }

        /// <summary>
        /// Copies a global rect of sourceBytes into the display buffer in one of three ways. CGA
        /// emulation maps one nibble per pixel through the two CGA tables. UnditherTo256 copies
        /// rows unchanged together with their remap indexes, then applies displacement maps when
        /// PicWindow is the current Port. Otherwise each byte's two nibbles are spread in a
        /// checkerboard: the high nibble goes where x ^ y is even and the low nibble where it is
        /// odd.
        /// </summary>
        private void BitsShowGlobalWorker(Rectangle showRect, bool setDirty, byte[] sourceBytes, byte[] remapBytes)
        {
            // The rect is clipped to the SCI screen rect first, and nothing is copied before an
            // interpreter is set.
            showRect.Clip(SCIHelper.SCIRect);
            if(showRect.IsEmpty())
                return;
            if(interpreter == null)
                return;
            int backBufferWidth = MainPort.Width;

                if(settings.CGAEmulation)
            {
                // Dither
                byte[] destBytes = PresentationData;
                for(int y = showRect.Top; y < showRect.Bottom; y++)
                {
                    for(int x = showRect.Left; x < showRect.Right; x++)
                    {
                        int i = x + y * backBufferWidth;
                        byte mixedColor = sourceBytes[x + y * backBufferWidth];
                        // On odd-parity pixels the high nibble goes through cgaMappingOdd; on
                        // even-parity pixels the low nibble goes through cgaMappingEven.
                        bool even = ((((x) ^ (y)) & 1) != 0);
                        byte toUse = (byte)(even ? (mixedColor >> 4) & 0xF : mixedColor & 0xF);
                        destBytes[x + y * backBufferWidth] = even ? cgaMappingOdd[toUse] : cgaMappingEven[toUse];
                    }
                }
            }
            else
            {
                if(settings.UnditherTo256)
                {
                    // Copy to both target bitmap and to the remap data holder
                    byte[] destBytes = PresentationData;
                    byte[] remapData = RemapPresentationData;
                    for(int y = showRect.Top; y < showRect.Bottom; y++)
                    {
                        Buffer.BlockCopy(sourceBytes, showRect.Left + y * backBufferWidth, destBytes, showRect.Left + y * backBufferWidth, showRect.Width);
                        Buffer.BlockCopy(remapBytes, showRect.Left + y * backBufferWidth, remapData, showRect.Left + y * backBufferWidth, showRect.Width);
                    }

                    // only apply if showing the pictureport
                    if(Port == PicWindow)
                    {
                        byte[] priBytes = PriScreen.GetBytes();
                        byte[] controlBytes = ControlScreen.GetBytes();

                        // A screen pixel under a displacement cel is bent when its priority is at
                        // most MinPriColor and its control value's bit is in ControlMask. It then
                        // takes its color from a neighbor chosen by the cel's vector map, provided
                        // that neighbor passes the same test. Example: vector 9 gives x offset
                        // (9/4)%4-1 = 1 and y offset 9%4-1 = 0, so the pixel shows the color one
                        // column to its right.
                        foreach(DisplacementMapInfo di in displacementMapInfos)
                        {
                            Rectangle celRect = new Rectangle(di.X, di.Y, di.Cel.Width, di.Cel.Height);
                            celRect.Clip(Port.GlobalClientRect);

                            int iCel = 0; // row 0 of the cel
                            Cel cel = di.Cel;

                            // Called before vectorMap is read, for every shown region.
                            cel.ProcessAsBumpMap();

                            for(int y = celRect.Top; y < celRect.Bottom; y++)
                            {
                                int iCelX = 0;
                                for(int x = celRect.Left; x < celRect.Right; x++)
                                {
                                    // Check pri and control masks
                                    if(priBytes[x + y * backBufferWidth] <= di.MinPriColor &&
                                       ((1 << controlBytes[x + y * backBufferWidth]) & di.ControlMask) != 0)
                                    {
                                        byte vector = cel.vectorMap[iCelX + iCel * cel.Width];
                                        int xOffset = (vector / 4) % 4 - 1;
                                        int yOffset = (vector / 1) % 4 - 1;

                                        int newX = x + xOffset;
                                        int newY = y + yOffset;

                                        // check masks here too
                                        if(priBytes[newX + newY * backBufferWidth] <= di.MinPriColor &&
                                           ((1 << controlBytes[newX + newY * backBufferWidth]) & di.ControlMask) != 0)
                                        {
                                            // Okay! We can use these coordinates
                                        }
                                        else
                                        {
                                            newX = x;
                                            newY = y;
                                        }
                                        // Switch colors
                                        byte c = sourceBytes[newX + newY * backBufferWidth];
                                        PresentationData[x + y * backBufferWidth] = c;
                                    }
                                    ++iCelX;
                                }
                                ++iCel;
                            }
                        }
                    }
                }
                else
                {
                    byte[] destBytes = PresentationData;
                    for(int y = showRect.Top; y < showRect.Bottom; y++)
                    {
                        for(int x = showRect.Left; x < showRect.Right; x++)
                        {
                            byte mixedColor = sourceBytes[x + y * backBufferWidth];
                            // Example: byte 0x1E shows 1 at (0,0) and E at (1,0), while colors
                            // from ExpandColorFor256 come out solid.
                            byte toUse = (byte)(((((x) ^ (y)) & 1) != 0) ? mixedColor & 0xF : (mixedColor >> 4) & 0xF);
                            destBytes[x + y * backBufferWidth] = toUse;
                        }
                    }
                }
            }
            if(setDirty)
                DisplayDirty = true;
        }

        /// <summary>
        /// Shows a global rect from the active screen, using the remap screen's indexes. With
        /// SCIHelper.ShowAllBits, the whole main port is shown whatever rect was passed.
        /// </summary>
        public void BitsShowGlobal(Rectangle showRect, bool setDirty)
        {
            if(SCIHelper.ShowAllBits)
                showRect = WindowManagerPort.GlobalRect;
            Screen visualToUse = GetActiveScreen();

            if(visualToUse != null && !showRect.IsEmpty())
            {
                BitsShowGlobalWorker(showRect, setDirty, visualToUse.GetBytes(), RemapScreen.GetBytes());
            }
        }

        /// <summary>
        /// Returns the first listed window with the handle, or null.
        /// </summary>
        public Port GetPortByHandle(ushort handle)
        {
            foreach(Port port in windows)
            {
                if(handle == port.Handle)
                {
                    return port;
                }
            }
            return null;
        }

        /// <summary>
        /// Rotates (x, y) around (xOrigSource, yOrigSource) with the standard rotation matrix for
        /// the given sine and cosine, then moves the result so the pivot lands on (xOrigDest,
        /// yOrigDest). Passing -sinTheta gives the inverse rotation. Example: sin 1 and cos 0
        /// around the origin take (1, 0) to (0, 1).
        /// </summary>
        private void TransformRotate(float xOrigSource, float yOrigSource, float xOrigDest, float yOrigDest, float sinTheta, float cosTheta, ref float x, ref float y)
        {
            float xComponent = x - xOrigSource;
            float yComponent = y - yOrigSource;

            float xPrime = xComponent * cosTheta - yComponent * sinTheta;
            float yPrime = xComponent * sinTheta + yComponent * cosTheta;

            x = xPrime + xOrigDest;
            y = yPrime + yOrigDest;
        }

        /// <summary>
        /// Rotates the point around (0, 0), not around the given origins, and widens the running
        /// bounding box to include it.
        /// </summary>
        private void TransformRotateMinMax(float xOrigSource, float yOrigSource, float xOrigDest, float yOrigDest, float sinTheta, float cosTheta, float x, float y, ref float xMin, ref float yMin, ref float xMax, ref float yMax)
        {
            TransformRotate(0, 0, 0, 0, sinTheta, cosTheta, ref x, ref y);
            xMin = Math.Min(xMin, x);
            yMin = Math.Min(yMin, y);
            xMax = Math.Max(xMax, x);
            yMax = Math.Max(yMax, y);
        }

        // This rotates the given cel by the given angle in degrees around the cel's placement point.
        // Rotation is counterclockwise.
        // This gives a rotated copy of the input cel.
        private Cel RotateCel(int degrees, Cel celOld)
        {
            // The corners are rotated about (0, 0) to get the bounding box, and floor and ceiling
            // give the new cel whole pixels. A 10 by 20 cel turned 90 degrees gets a box about 20
            // wide and 10 tall. A pixel may be added where floating error in sin or cos crosses a
            // whole number.
            float sin_theta = Mathf.Sin((float)degrees * (float)Math.PI * 2 / 360.0f);
            float cos_theta = Mathf.Cos((float)degrees * (float)Math.PI * 2 / 360.0f);

            // Theta defines the angle, in radians, to rotate the cel counterclockwise around its
            // placement point. First, we determine the bounds of the rotated cel.
            float newXMin = float.MaxValue;
            float newYMin = float.MaxValue;
            float newXMax = float.MinValue;
            float newYMax = float.MinValue;

            // Upper left corner
            float xOriginOriginalCel = 0;
            float yOriginOriginalCel = 0;
            float xOriginNewCel = 0;
            float yOriginNewCel = 0;
            float xTest = 0;
            float yTest = 0;
            TransformRotateMinMax(xOriginOriginalCel, yOriginOriginalCel, xOriginNewCel, yOriginNewCel, sin_theta, cos_theta, xTest, yTest, ref newXMin, ref newYMin, ref newXMax, ref newYMax);
            // Upper right corner
            xTest = celOld.Width;
            yTest = 0;
            TransformRotateMinMax(xOriginOriginalCel, yOriginOriginalCel, xOriginNewCel, yOriginNewCel, sin_theta, cos_theta, xTest, yTest, ref newXMin, ref newYMin, ref newXMax, ref newYMax);
            // Lower right corner
            xTest = celOld.Width;
            yTest = celOld.Height;
            TransformRotateMinMax(xOriginOriginalCel, yOriginOriginalCel, xOriginNewCel, yOriginNewCel, sin_theta, cos_theta, xTest, yTest, ref newXMin, ref newYMin, ref newXMax, ref newYMax);
            // Lower left corner
            xTest = 0;
            yTest = celOld.Height;
            TransformRotateMinMax(xOriginOriginalCel, yOriginOriginalCel, xOriginNewCel, yOriginNewCel, sin_theta, cos_theta, xTest, yTest, ref newXMin, ref newYMin, ref newXMax, ref newYMax);

            int xPixelMin = (int)Math.Floor(newXMin);
            int xPixelMax = (int)Math.Ceiling(newXMax);
            int yPixelMin = (int)Math.Floor(newYMin);
            int yPixelMax = (int)Math.Ceiling(newYMax);

            int width = xPixelMax - xPixelMin;
            int height = yPixelMax - yPixelMin;
            Cel celNew = new Cel(celOld, width, height);

            // Next, we want to fit the rotated cel so that its placement point is the same as it was for the original cel.
            float xOrigOriginalCel = (celOld.Width / 2) - celOld.XPlacement;
            float yOrigOriginalCel = celOld.Height - 1 - celOld.YPlacement;
            // Move this by PixelCenter to get center within the cel itself
            xOrigOriginalCel += PixelCenter;
            yOrigOriginalCel += PixelCenter;

            // Rotate the placement test point to find out where it lies within the original source cel
            // We can use this result to calculate the offset to get the desired rotation result
            xTest = newXMin;
            // The new box's min corner is rotated back into the source frame around the placement
            // point. The offset from there to the placement point, rotated forward again and
            // rounded, is where the placement point falls in the new cel.
            yTest = newYMin;
            TransformRotate(xOriginOriginalCel, yOriginOriginalCel, xOriginNewCel, yOriginNewCel, -sin_theta, cos_theta, ref xTest, ref yTest);
            float offsetTestX = xOrigOriginalCel - xTest;
            float offsetTestY = yOrigOriginalCel - yTest;
            // Rotate this offset counter clockwise
            TransformRotate(0, 0, 0, 0, sin_theta, cos_theta, ref offsetTestX, ref offsetTestY);
            // Alright, so now we have offset times sin/cos, now we need to add that to the rotated test point.

            int testX = Mathf.RoundToInt(offsetTestX);
            int testY = Mathf.RoundToInt(offsetTestY);
            // More assurance it's at the true center of the pixel by flooring and re-offsetting by half the pixel width
            float xNewStart = testX + PixelCenter;
            float yNewStart = testY + PixelCenter;

            // Placements use the inverse of the relation above, so the placement point's pixel in
            // the new cel is (testX, testY).
            celNew.XPlacement = (short)(celNew.Width / 2 - testX);
            celNew.YPlacement = (short)(celNew.Height - 1 - testY);

            // Each new pixel center is rotated the other way, with the pivot mapped from the new
            // start to the source placement point, and takes the nearest source pixel. Pixels that
            // land outside the source get the transparent color.
            sin_theta = -sin_theta;
            byte[] data = celNew.data;
            byte[] dataOld = celOld.data;
            for(int y = 0; y < height; y++)
            {
                for(int x = 0; x < width; x++)
                {
                    float xSample = x + PixelCenter;
                    float ySample = y + PixelCenter;

                    TransformRotate(xNewStart, yNewStart, xOrigOriginalCel, yOrigOriginalCel, sin_theta, cos_theta, ref xSample, ref ySample);

                    byte sample = celOld.TransparentColor;

                    int xFloor = Mathf.RoundToInt(xSample - PixelCenter);
                    int yFloor = Mathf.RoundToInt(ySample - PixelCenter);

                    if(xFloor >= 0 && xFloor < celOld.Width && yFloor >= 0 && yFloor < celOld.Height)
                    {
                        sample = dataOld[yFloor * celOld.Width + xFloor];
                    }

                    data[y * celNew.Width + x] = sample;
                }
            }
            return celNew;
        }

        /// <summary>
        /// Samples from a scaled down cel. This uses floating point values because the sample
        /// will land between pixels because it's going to the lower mip maps.
        /// </summary>
        /// <returns>Color and percent of color return, made to be multiplied together in a single step!</returns>
        private Color SampleFromMip(float u, float v, Cel cel, out float opacity)
        {
            // u and v are clamped to 0..1 and scaled to Width-0.5 and Height-0.5. The floor and
            // ceiling pixels are then blended by distance, leaving out transparent ones, and the
            // sum is divided by the weight that remained, which is returned as opacity. Example:
            // on a 4-wide cel, u = 0.5 maps to 1.75, giving column 1 a weight of 0.25 and column 2
            // a weight of 0.75.
            u = Mathf.Clamp01(u);
            v = Mathf.Clamp01(v);
            Color returnColor = Color.black;

            opacity = 0;

            float divisor = PixelCenter;
            u *= ((float)cel.Width - divisor);
            v *= ((float)cel.Height - divisor);

            // bilinear
            int xFloor = Mathf.FloorToInt(u);
            int xCeil = Mathf.CeilToInt(u);
            int yFloor = Mathf.FloorToInt(v);
            int yCeil = Mathf.CeilToInt(v);

            // When u lands on a whole number, floor and ceiling are equal and xPercent is 0, so
            // all the weight goes to that one column.
            float xPercent = xCeil - u;
            float yPercent = yCeil - v;

            xFloor = Math.Max(0, xFloor);
            xCeil = Math.Min(xCeil, cel.Width - 1);
            yFloor = Math.Max(0, yFloor);
            yCeil = Math.Min(yCeil, cel.Height - 1);

            // TopLeft
            int index0 = xFloor + yFloor * cel.Width;
            float topLeftPercent = xPercent * yPercent;
            byte c0 = cel.data[index0];
            if(c0 != cel.TransparentColor)
            {
                returnColor += PaletteHelper.g_egaColorsUnditheredGamma[c0] * topLeftPercent;
                opacity += topLeftPercent;
            }

            // TopRight
            int index1 = xCeil + yFloor * cel.Width;
            float topRightPercent = (1 - xPercent) * yPercent;
            byte c1 = cel.data[index1];
            if(c1 != cel.TransparentColor)
            {
                returnColor += PaletteHelper.g_egaColorsUnditheredGamma[c1] * topRightPercent;
                opacity += topRightPercent;
            }

            // BottomLeft
            int index2 = xFloor + yCeil * cel.Width;
            float botLeftPercent = xPercent * (1 - yPercent);
            byte c2 = cel.data[index2];
            if(c2 != cel.TransparentColor)
            {
                returnColor += PaletteHelper.g_egaColorsUnditheredGamma[c2] * botLeftPercent;
                opacity += botLeftPercent;
            }

            // BottomRight
            int index3 = xCeil + yCeil * cel.Width;
            float botRightPercent = (1 - xPercent) * (1 - yPercent);
            byte c3 = cel.data[index3];
            if(c3 != cel.TransparentColor)
            {
                returnColor += PaletteHelper.g_egaColorsUnditheredGamma[c3] * botRightPercent;
                opacity += botRightPercent;
            }

            if(opacity > 0)
            {
                returnColor /= opacity;
            }
            return returnColor;
        }

        private Cel CalcScaledCelSize(Cel[] mipChain, int iScale, out float width, out float height, out float xPlacement, out float yPlacement)
        {
            float scale = (float)iScale / 100.0F;

            // It's okay to use a mip cel because those will fit EXACTLY
            float mip = Mathf.Log(scale, 0.5f);
            int iMip = Mathf.FloorToInt(mip); // Get next smallest
            iMip = Mathf.Min(iMip, mipChain.Length - 1);
            iMip = Mathf.Max(0, iMip);

            Cel returnCel = mipChain[iMip];

            width = mipChain[0].Width * scale;
            height = mipChain[0].Height * scale;
            float scaledHeightRatio = height / mipChain[0].Height;

            // Calculate placements as floats
            float xPl = mipChain[0].Width / 2 - mipChain[0].XPlacement;
            float yPl = mipChain[0].Height - 1 - mipChain[0].YPlacement;
            xPl += PixelCenter;
            yPl += PixelCenter;
            xPl *= width / mipChain[0].Width;
            yPl *= scaledHeightRatio;

            xPlacement = (width / 2.0f) - xPl;
            yPlacement = height - 1.0f * scaledHeightRatio - yPl;

            return returnCel;
        }

        /// <summary>
        /// Builds a chain of halving power-of-two copies once per cel and serves it from mipMaps
        /// after that. Level 0 is the cel padded with transparency up to the next power of two in
        /// each direction, and each later level averages 2x2 blocks of the level before. Example: a
        /// 10 by 20 cel gives sizes 16x32, 8x16, 4x8, 2x4 and 1x2, five levels because the width
        /// needs fewer doublings.
        /// </summary>
        private Cel[] GetMipChain(Cel celOrig)
        {
            Cel[] chain;
            if(!mipMaps.TryGetValue(celOrig, out chain))
            {
                int widthCurrent = 1;
                int widthLog2 = 1;
                while(widthCurrent < celOrig.Width)
                {
                    widthCurrent *= 2;
                    widthLog2++;
                }

                int heightCurrent = 1;
                int heightLog2 = 1;
                while(heightCurrent < celOrig.Height)
                {
                    heightCurrent *= 2;
                    heightLog2++;
                }
                byte transparentColor = celOrig.TransparentColor;

                chain = new Cel[Math.Min(widthLog2, heightLog2)];

                for(int i = 0; i < chain.Length; ++i)
                {
                    Cel mip = new Cel(celOrig, widthCurrent, heightCurrent);
                    chain[i] = mip;
                    byte[] data = mip.data;
                    for(int j = 0; j < data.Length; ++j)
                        data[j] = mip.TransparentColor;
                    if(i == 0)
                    {
                        byte[] dataSource = celOrig.data;
                        for(int y = 0; y < celOrig.Height; ++y)
                        {
                            // Rows are copied into the top-left of the padded canvas, and the
                            // placement is recomputed so the placement point stays on the same
                            // pixel.
                            Buffer.BlockCopy(dataSource, y * celOrig.Width, data, y * mip.Width, celOrig.Width);
                        }
                        int leftX = celOrig.Width / 2 - celOrig.XPlacement;
                        int bottomY = celOrig.Height - 1 - celOrig.YPlacement;
                        mip.XPlacement = (short)(mip.Width / 2 - leftX);
                        mip.YPlacement = (short)(mip.Height - 1 - bottomY);
                    }
                    else
                    {
                        Color[] colors = PaletteHelper.g_egaColorsUnditheredGamma;
                        byte[] prevData = chain[i - 1].data;
                        sampleOffsetWorker[0] = 0;
                        sampleOffsetWorker[1] = 1;
                        int widthTimesTwo = mip.Width * 2;
                        sampleOffsetWorker[2] = widthTimesTwo;
                        sampleOffsetWorker[3] = widthTimesTwo + 1;
                        // Block row 2y of the previous level starts at y*2*widthTimesTwo, and the
                        // four samples sit at offsets 0, 1, widthTimesTwo and widthTimesTwo+1. A
                        // pixel stays transparent unless at least 3 of the 4 samples are opaque.
                        // It then gets the palette color nearest the average of those samples in
                        // the gamma palette.
                        for(int y = 0; y < mip.Height; ++y)
                        {
                            int offsetLocal = y * mip.Width;
                            int offsetSource = y * 2 * widthTimesTwo;
                            for(int x = 0; x < mip.Width; ++x)
                            {
                                float ra = 0, g = 0, b = 0;
                                int totaled = 0;
                                for(int i2 = 0; i2 < 4; i2++)
                                {
                                    byte c = prevData[x * 2 + offsetSource + sampleOffsetWorker[i2]];
                                    if(transparentColor != c)
                                    {
                                        Color co = colors[c];
                                        ra += co.r;
                                        g += co.g;
                                        b += co.b;
                                        totaled++;
                                    }
                                }
                                if(totaled > 2)
                                {
                                    data[x + offsetLocal] = PaletteHelper.QuickLookup(new Color(ra / totaled, g / totaled, b / totaled));
                                }
                            }
                        }
                        mip.XPlacement = 77;
                        mip.YPlacement = 77;
                    }

                    widthCurrent /= 2;
                    heightCurrent /= 2;
                }

                mipMaps[celOrig] = chain;
            }
            return chain;
        }

        /// <summary>
        /// Caches keyed by cel object: the mip chains, and rotated copies per normalized angle.
        /// </summary>
        Dictionary<Cel, Cel[]> mipMaps = new Dictionary<Cel, Cel[]>();
        Dictionary<Cel, Dictionary<int, Cel>> rotatedCels = new Dictionary<Cel, Dictionary<int, Cel>>();

        /// <summary>
        /// Returns 0..modulo-1 for a positive modulo: -90 becomes 270 and 450 becomes 90.
        /// </summary>
        int Modulo(int number, int modulo)
        {
            number -= modulo * (number / modulo);
            if(number < 0)
                number += modulo;
            return number;
        }

        /// <summary>
        /// Picks mip level floor(log base 0.5 of scale/100), clamped to the chain. Scale 30 gives
        /// 1.74, so level 1 (half size), and scales above 100 give level 0. Scale 100 returns the
        /// cel itself rather than its padded level 0.
        /// </summary>
        internal Cel GetMipCel(int scale, Cel celMain)
        {
            if(scale == 100)
                return celMain;

            float scalef = (float)scale / 100.0F;
            Cel[] mipChain = GetMipChain(celMain);

            float mip = Mathf.Log(scalef, 0.5f);
            int iMip = Mathf.FloorToInt(mip); // Get next smallest
            iMip = Mathf.Min(iMip, mipChain.Length - 1);
            iMip = Mathf.Max(0, iMip);

            Cel mipMapCel = mipChain[iMip];
            return mipMapCel;
        }
        /// <summary>
        /// Returns the cel itself for multiples of 360. Otherwise it returns a rotated copy cached
        /// per cel and per angle in 0..359, so -90 and 270 share one copy.
        /// </summary>
        internal Cel GetRotatedCel(int degrees, Cel celMain)
        {
            degrees = Modulo(degrees, 360);

            Cel rotatedCel = celMain;
            if(degrees != 0)
            {
                Dictionary<int, Cel> rotations;
                if(!rotatedCels.TryGetValue(celMain, out rotations))
                {
                    rotations = new Dictionary<int, Cel>();
                    rotatedCels[celMain] = rotations;
                }

                if(!rotations.TryGetValue(degrees, out rotatedCel))
                {
                    rotatedCel = RotateCel(degrees, celMain);
                    rotations[degrees] = rotatedCel;
                }
            }
            return rotatedCel;
        }

        /// <summary>
        /// Factor for one side of a blend; any mode other than these four throws.
        /// </summary>
        private float GetColorMultiplier(BlendMode mode, float sourceAlpha)
        {
            switch(mode)
            {
            case BlendMode.Zero: return 0;
            case BlendMode.One: return 1;
            case BlendMode.SrcAlpha: return sourceAlpha;
            case BlendMode.InvSrcAlpha: return (1 - sourceAlpha);
            }
            throw new InvalidOperationException("Invalid blend mode");
        }

        /// <summary>
        /// Count of blended draws and their total Stopwatch ticks, summed across all instances.
        /// </summary>
        public static int g_alphaDraws = 0;
        public static long g_alphaTicks = 0;

        /// <summary>
        /// Draws a cel by blending each opaque pixel that passes the priority test with the pixel
        /// under it. The two gamma-palette colors are mixed as source*sMul + dest*dMul, clamped,
        /// and mapped back to the nearest palette index. Example: alpha 128 with SrcAlpha and
        /// InvSrcAlpha gives about 0.502 source and 0.498 destination. Clipping is at column and
        /// row 0 and at the port's right and bottom edges.
        /// </summary>
        private void DrawBlended(Cel cel, Port screen, byte priorityCompare, byte priorityWrite, bool writePri, byte[] colorMap, Rectangle rect, BlendInfo blendInfo, byte colorMapIndex, bool writeColorMap)
        {
            sw.Reset();
            sw.Start();
            float sourceAlpha = blendInfo.Alpha / 255.0f;
            float sMul = GetColorMultiplier(blendInfo.SourceBlend, sourceAlpha);
            float dMul = GetColorMultiplier(blendInfo.DestBlend, sourceAlpha);
            int celWidth = cel.Width;
            int celHeight = cel.Height;
            byte celTp = cel.TransparentColor;

            byte[] priBytes = PriScreen.GetBytes();
            byte[] visBytes = VisualScreen.GetBytes();
            byte[] remapBytes = RemapScreen.GetBytes();

            // Locations
            int xLeft = rect.Left;
            int yTop = rect.Top;
            int xRight = xLeft + celWidth;
            int yBottom = yTop + celHeight;

            // Offset locations within original buffer
            int origOffset = cel.Width;

            // Clipping
            int backBufferWidth = VisualScreen.Width;
            int clipXRight = screen.GlobalClientRect.Right;
            int clipYBottom = screen.GlobalClientRect.Bottom;

            int yOrig = 0;
            for(int y = yTop; y < yBottom; y++, ++yOrig)
            {
                if(y < clipYBottom && y >= 0)
                {
                    int xOrig = 0;
                    // A cel that starts left of column 0 skips its first -xLeft columns. One
                    // running past the right clip edge stops that many columns early.
                    if(xLeft < 0)
                    {
                        xOrig = -xLeft;
                    }
                    int xLimit = celWidth;
                    if(xRight >= clipXRight)
                    {
                        xLimit -= xRight - clipXRight;
                    }
                    int xLocal = Math.Max(0, xLeft);
                    for(; xOrig < xLimit; xOrig++, xLocal++)
                    {
                        int localIndex = xLocal + y * backBufferWidth;
                        int origIndex = xOrig + origOffset * yOrig;
                        byte origC = cel.data[origIndex];

                        // Transparent
                        if(origC != celTp)
                        {
                            bool passesPriorityTest = priBytes[localIndex] <= priorityCompare;
                            if(passesPriorityTest)
                            {
                                Color destColor = PaletteHelper.g_egaColorsUnditheredGamma[visBytes[localIndex]];
                                Color srcColor = PaletteHelper.g_egaColorsUnditheredGamma[origC];

                                Color combined = srcColor * sMul + destColor * dMul;
                                combined.r = Mathf.Clamp01(combined.r);
                                combined.g = Mathf.Clamp01(combined.g);
                                combined.b = Mathf.Clamp01(combined.b);
                                byte finalColor = PaletteHelper.QuickLookup(combined);
                                visBytes[localIndex] = finalColor;
                                if(writeColorMap)
                                    remapBytes[localIndex] = colorMapIndex;
                                if(writePri)
                                    priBytes[localIndex] = priorityWrite;
                            }
                        }
                    }
                }
            }
            sw.Stop();
            g_alphaDraws++;
            g_alphaTicks += sw.ElapsedTicks;
        }

        /// <summary>
        /// Draws a mip cel scaled into the float rect rectF. Each screen pixel the rect covers
        /// samples the cel bilinearly at its center mapped to 0..1. The pixel is written only when
        /// at least half the sample is opaque and the priority test passes. The color is the
        /// nearest palette index, merged with the old pixel through the channel masks and then
        /// looked up in the color map.
        /// </summary>
        private void DrawFromMipMap(Cel cel, Port screen, byte priorityCompare, byte priorityWrite, bool writePri, byte[] colorMap, byte sourceMask, byte destMask,
            Rect rectF, bool writeVis, byte colorMapIndex, bool writeColorMap)
        {
            // Locations
            float x1 = rectF.xMin;
            float y1 = rectF.yMin;
            float y2 = rectF.yMax;
            float x2 = rectF.xMax;

            float xSize = x2 - x1;
            float ySize = y2 - y1;

            int xFloor = Mathf.FloorToInt(x1);
            // xOffset and yOffset are the rect's sub-pixel start as a fraction of its size;
            // subtracting them shifts the samples toward the fractional edge. Example: x from
            // 10.25 to 14.25 covers columns 10-14, with samples at u = 0.0625, 0.3125 and so on,
            // the last one clamped to 1.
            float xOffset = (x1 - xFloor) / xSize;
            int xCeil = Mathf.CeilToInt(x2);
            int yFloor = Mathf.FloorToInt(y1);
            float yOffset = (y1 - yFloor) / ySize;
            int yCeil = Mathf.CeilToInt(y2);

            byte[] priBytes = PriScreen.GetBytes();
            byte[] visBytes = VisualScreen.GetBytes();
            byte[] remapBytes = RemapScreen.GetBytes();

            // Offset locations within original buffer
            int xRight = xCeil - xFloor;
            int origOffset = VisualScreen.Width;

            // Clipping
            int backBufferWidth = VisualScreen.Width;
            int clipXRight = screen.GlobalClientRect.Right;
            int clipYBottom = screen.GlobalClientRect.Bottom;

            float ySampleDivisor = 1.0f / ySize;

            int xOrig = 0;
            if(xFloor < 0)
            {
                xOrig = -xFloor;
            }
            int xLimit = xRight;
            if(xCeil >= clipXRight)
            {
                xLimit -= xCeil - clipXRight;
            }

            float xSampleDivisor = 1.0f / xSize;
            float xBase = xSampleDivisor * (0.5f);
            float yBase = ySampleDivisor * 0.5f - yOffset; // - yOffset intentional to account for subpixels (think: Laura Bow title)

            for(int y = yFloor; y < yCeil; y++)
            {
                if(y < clipYBottom && y >= 0)
                {
                    int xLocal = Math.Max(0, xFloor);

                    float xOffsetSample = xBase + xSampleDivisor * (xOrig) - xOffset;
                    for(int xOrigSelf = xOrig; xOrigSelf < xLimit; xOrigSelf++, xLocal++, xOffsetSample += xSampleDivisor)
                    {
                        int localIndex = xLocal + y * backBufferWidth;
                        float a;
                        Color color = SampleFromMip(xOffsetSample, yBase, cel, out a);

                        // Transparent
                        if(a >= PixelCenter)
                        {
                            bool passesPriorityTest = priBytes[localIndex] <= priorityCompare;
                            if(passesPriorityTest)
                            {
                                if(writeVis)
                                {
                                    byte origC = PaletteHelper.QuickLookup(color);
                                    visBytes[localIndex] = colorMap[(visBytes[localIndex] & destMask) | (origC & sourceMask)];
                                }
                                if(writeColorMap)
                                    remapBytes[localIndex] = colorMapIndex;
                                if(writePri)
                                    priBytes[localIndex] = priorityWrite;
                            }
                        }
                    }
                }
                yBase += ySampleDivisor;
            }
        }

        /// <summary>
        /// Smallest whole-pixel rect covering rectF. Example: x 10.25-14.25 and y 5.5-9 give x 10,
        /// width 5, y 5, height 4.
        /// </summary>
        internal static Rectangle RectFToSeenRect(Rect rectF)
        {
            int xMin = Mathf.FloorToInt(rectF.xMin);
            int xMax = Mathf.CeilToInt(rectF.xMax);
            int yMax = Mathf.CeilToInt(rectF.yMax);
            int yMin = Mathf.FloorToInt(rectF.yMin);

            return new Rectangle(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        /// <summary>
        /// Draws one cel of a view into the visual, priority and remap screens and returns the
        /// screen rect it covers. The cel is rotated and mip-scaled first. Then, by the first case
        /// that matches, it is recorded as a displacement map, drawn scaled from the mip, blended,
        /// or copied pixel by pixel. Each drawn pixel goes through the priority test and lands only
        /// where the existing priority is at most priorityCompare.
        /// </summary>
        private Rectangle DrawCel(DrawViewCommand dvc, Port screen, int magnifier, bool dontCenter)
        {
            if(dvc.View == null)
            {
                throw new InvalidOperationException("Unable to find view " + dvc.Number);
            }

            byte[] colorMap = Port.StandardRemap;

            if(dvc.AdjustExisting != null)
                colorMap = dvc.AdjustExisting;

            // Priority -1 means priority is not written. Its byte cast is 255, so the test below
            // then passes everywhere. Color map indexes are written whenever the visual is, and
            // also without it when SetColorMap is set.
            bool writePri = (dvc.Priority != -1);
            bool writeVisual = ((((ushort)dvc.AltSignalBits) & (ushort)AltSignalBits.DontWriteVis) != (ushort)AltSignalBits.DontWriteVis);
            bool writeColorMap = writeVisual || (((ushort)dvc.AltSignalBits & (ushort)AltSignalBits.SetColorMap) == (ushort)AltSignalBits.SetColorMap);

            Cel primaryCel = dvc.View.Loops[dvc.Loop].Cels[dvc.Cel];
            primaryCel = GetRotatedCel(dvc.Rotation, primaryCel);
            Cel scaledCel = GetMipCel(dvc.Scale, primaryCel);

            Cel celToSample = null;
            byte maskedByte = 0;
            int maskedX = 0;
            int maskedY = 0;
            // A mask view hides cel pixels. maskedX and maskedY map a cel pixel to a mask pixel
            // from each cel's center and placement, less MaskX and MaskY. A cel pixel is kept only
            // where the matching mask pixel exists and is not the mask's transparent color.
            if(dvc.MaskView != null)
            {
                celToSample = dvc.MaskView.Loops[dvc.MaskLoop].Cels[dvc.MaskCel];
                maskedByte = celToSample.TransparentColor;

                int halfWidthO = scaledCel.Width / 2;
                int yO = scaledCel.Height - 1;

                halfWidthO += scaledCel.XPlacement;
                yO -= scaledCel.YPlacement;

                int halfWidthC = celToSample.Width / 2;
                int yC = celToSample.Height - 1;

                halfWidthC += celToSample.XPlacement;
                yC -= celToSample.YPlacement;

                maskedX = halfWidthC - halfWidthO - dvc.MaskX;
                maskedY = yC - yO - dvc.MaskY;
            }

            byte tp = scaledCel.TransparentColor;

            Rectangle globalClientRect = Port.GlobalClientRect;
            Rectangle returnRect;
            int effX, effY;
            Rect celRectF;
            // With dontCenter, the cel's top-left is at (dvc.x, dvc.y) and the command's own float
            // rect is used. Otherwise the cel is anchored by its bottom center plus placement.
            // Example: a 20 by 30 cel with zero placement at (100, 120), in a port whose client
            // origin is (0, 10), has its top-left at (90, 101).
            if(dontCenter)
            {
                effX = dvc.x;
                effY = dvc.y;
                effX += globalClientRect.x;
                effY += globalClientRect.y;
                returnRect = new Rectangle(effX, effY, scaledCel.Width, scaledCel.Height);
                celRectF = dvc.celRectF;
                celRectF.x += globalClientRect.x;
                celRectF.y += globalClientRect.y;
            }
            else
            {
                // See where it gets placed
                Vector2 fullPrecisionPosition;
                GetScaledDimensions(dvc.Scale, primaryCel, dvc.x, dvc.y, out celRectF, out fullPrecisionPosition);

                effX = dvc.x - Mathf.RoundToInt(scaledCel.Width) / 2;
                effY = dvc.y - scaledCel.Height + 1;
                effX += Mathf.RoundToInt(scaledCel.XPlacement);
                effY += Mathf.RoundToInt(scaledCel.YPlacement);
                effX += globalClientRect.x;
                effY += globalClientRect.y;
                celRectF.x += globalClientRect.x;
                celRectF.y += globalClientRect.y;

                fullPrecisionPosition.x += globalClientRect.x;
                fullPrecisionPosition.y += globalClientRect.y;

                // The returned rect comes from the float rect, so a scaled cel reports the pixels
                // DrawFromMipMap covers.
                returnRect = RectFToSeenRect(celRectF);
            }

            // Remap -1 uses the port's color map. The index is queued for ApplyPostProcess either
            // way.
            byte remap = (byte)((dvc.Remap == -1) ? Port.ColorMap : dvc.Remap);
            AddColorMapToRender(remap);

            byte[] priBytes = PriScreen.GetBytes();
            byte[] visBytes = VisualScreen.GetBytes();
            byte[] remapBytes = RemapScreen.GetBytes();

            byte priority = (byte)dvc.Priority;

            byte priorityCompare = priority;

            // WriteAlways compares against 14, so the cel draws over any pixel of priority 14 or
            // less, whatever its own priority.
            if((((ushort)dvc.AltSignalBits) & (ushort)AltSignalBits.WriteAlways) == (ushort)AltSignalBits.WriteAlways)
            {
                priorityCompare = 14;
            }


            // Channel masks merge bits: the source bits come from the cel and the other bits stay
            // from the screen. Example: mask 0xF0 over screen 0x3A with cel 0x5C gives 0x5A, which
            // is then looked up in the color map.
            byte sourceMask = dvc.ChannelMask;
            byte destMask = (byte)~dvc.ChannelMask;
            if(sourceMask != 255 && interpreter.GetDebugSettings().EnabledDebug)
            {
                scaledCel.ValidateOnlyPure();
            }
            // A displacement mask only records the cel for BitsShowGlobalWorker, and nothing is
            // drawn now. The remaining cases are checked in order, so scaling is chosen before
            // blending.
            if(dvc.DisplacementControlMask != 0)
            {
                SetDisplacementMap(scaledCel, effX, effY, priority, dvc.DisplacementControlMask);
            }
            else if(dvc.Scale != 100)
            {
                DrawFromMipMap(scaledCel, screen, priorityCompare, priority, writePri, colorMap, sourceMask, destMask, celRectF, writeVisual, remap, writeColorMap);
            }
            else if(dvc.BlendInfo != null)
            {
                // Use the rendering target when doing this
                DrawBlended(scaledCel, screen, priorityCompare, priority, writePri, colorMap, returnRect, dvc.BlendInfo.Value, remap, writeColorMap);
            }
            else
            {
                // Unscaled, unblended copy, clipped like DrawBlended, with the optional mask view
                // applied before the transparency check.
                int xRight = effX + scaledCel.Width;
                int yBottom = effY + scaledCel.Height;

                // Offset locations within original buffer
                int xRight2 = scaledCel.Width;
                int origOffset = scaledCel.Width;

                // Clipping
                int backBufferWidth = VisualScreen.Width;
                int clipXRight = screen.GlobalClientRect.Right;
                int clipYBottom = screen.GlobalClientRect.Bottom;

                int yOrig = 0;
                for(int y = effY; y < yBottom; y++, ++yOrig)
                {
                    if(y < clipYBottom && y >= 0)
                    {
                        int xOrig = 0;
                        if(effX < 0)
                        {
                            xOrig = -effX;
                        }
                        int xLimit = xRight2;
                        if(xRight >= clipXRight)
                        {
                            xLimit -= xRight - clipXRight;
                        }
                        int xLocal = Math.Max(0, effX);
                        for(; xOrig < xLimit; xOrig++, xLocal++)
                        {
                            int localIndex = xLocal + y * backBufferWidth;
                            int origIndex = xOrig + origOffset * yOrig;
                            byte origC = scaledCel.data[origIndex];

                            if(celToSample != null)
                            {
                                int nx = xOrig + maskedX;
                                int ny = yOrig + maskedY;
                                if(nx >= 0 && ny >= 0 && nx < celToSample.Width && ny < celToSample.Height)
                                {
                                    if(celToSample.data[celToSample.Width * ny + nx] == maskedByte)
                                        origC = tp;
                                }
                                else
                                    origC = tp;
                            }

                            // Transparent
                            if(origC != tp)
                            {
                                // set pixel
                                bool passesPriorityTest = priBytes[localIndex] <= priorityCompare;

                                if(passesPriorityTest)
                                {
                                    if(writeVisual)
                                        visBytes[localIndex] = colorMap[(visBytes[localIndex] & destMask) | (origC & sourceMask)];
                                    if(writeColorMap)
                                        remapBytes[localIndex] = remap;
                                    if(writePri)
                                        priBytes[localIndex] = priority;
                                }
                            }
                        }
                    }
                }
            }

            return returnRect;
        }
    }
}
