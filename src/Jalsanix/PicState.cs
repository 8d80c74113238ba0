/*
 * Draws into a packed 32-bit pixel buffer where each pixel holds four layers: visual in the top
 * byte, then priority, then control, then the aux byte at the bottom, as CopyToDisplay unpacks
 * them. Reset must run first. It binds the layered screen and display buffers, sets a 320x200
 * picture, clears every pixel to 0xff000000 and seeds four 40-entry palettes. DrawPattern,
 * DitherFill and PlotLine each shift their coordinates by the clip offset, rebuild the pen and
 * masks through CalcPenMask, and merge the pen into the pixels. Commit then splits the packed
 * buffer into the display's four byte screens.
 */
#region

using System;
using UnityEngine;


#endregion

namespace Jalsanix {
    struct PicState {
        /// <summary>
        /// Packed pen pixel rebuilt by CalcPenMask from the palette color, priority, control and
        /// the draw-enable byte, in the same byte order as the pixels.
        /// </summary>
        uint penValue;
        /// <summary>
        /// writeMask selects the pen bytes that replace pixel bytes, and readMask keeps the rest of
        /// the old pixel. auxMask is the low byte of dwDrawEnable and also drives the fill tests.
        /// </summary>
        uint readMask, writeMask, auxMask;
        /// <summary>
        /// Clip rectangle origin, added to every incoming drawing coordinate.
        /// </summary>
        ushort xOffset, yOffset;
        uint[] pixelsM; // 32-bit, native rendering format. See LayeredScreen.cs
        LayeredScreen layeredScreen; // target for drawing
        DisplayBuffer displayBuffers; // target for screen resolution rendering
        /// <summary>
        /// Size of the display's visual screen; bufferWidth is the row stride in every pixel index.
        /// </summary>
        int bufferWidth, bufferHeight;
        public int picWidth, picHeight; // How large the pic to draw is, usually 320x200
        /// <summary>
        /// Rightmost picture column (width - 1); it limits brush placement and rightward fill
        /// growth.
        /// </summary>
        int picMaxX;

        public DrawEnable dwDrawEnable;

        public byte bPriorityValue;
        public byte bControlValue;
        public byte bPaletteIndexOffset;
        /// <summary>
        /// Active palette, 0 to 3 after Reset.
        /// </summary>
        byte paletteNumber;

        public byte bPatternCode, bPatternNR, bPatternSize;
        /// <summary>
        /// Four palettes of 40 color entries each; an entry lives at palette * 40 + index.
        /// </summary>
        byte[] pPalettes;

        /// <summary>
        /// Bits of bPatternCode: one selects a rectangle brush instead of a circle, the other turns
        /// on texture thinning.
        /// </summary>
        const byte PATTERN_FLAG_RECTANGLE = 0x10, PATTERN_FLAG_USE_PATTERN = 0x20;
        const int sPIC_SIZE = 64000;
        /// <summary>
        /// Capacity of the fill stack; a fill that needs more pending points stops early.
        /// </summary>
        const int MAX_BUFF = 96000;
        const int EMPTY = -1;

        /// <summary>
        /// Forty default colors; Reset copies them into each of the four palettes.
        /// </summary>
        static byte[] g_defaultPaletteInit = new byte[] {
            0x00,0x11,0x22,0x33,0x44,0x55,0x66,0x77, 0x88,0x99,0xaa,0xbb,0xcc,0xdd,0xee,0x88,
            0x88,0x01,0x02,0x03,0x04,0x05,0x06,0x88, 0x88,0xf9,0xfa,0xfb,0xfc,0xfd,0xfe,0xff,
            0x08,0x91,0x2a,0x3b,0x4c,0x5d,0x6e,0x88
        };

        /// <summary>
        /// Reset sets both coordinates to -1, and DitherFill depends on that value, so Reset must
        /// run before any fill.
        /// </summary>
        sPOINT emptyPoint;

        /// <summary>
        /// Circle masks indexed by bPatternSize. Each mask is read most significant bit first, one
        /// bit per cell of the brush's bounding box, in row order.
        /// </summary>
        static byte[][] circles = new[] {
            new byte[] { 0x80 }, // 1x1
            new byte[] { 0x4E, 0x40 }, // 2x2
            new byte[] { 0x73, 0xEF, 0xBE, 0x70 }, // 3x3
            new byte[] { 0x38, 0x7C, 0xFE, 0xFE, 0xFE, 0x7C, 0x38, 0x00 }, // 4x4
            new byte[] { 0x1C, 0x1F, 0xCF, 0xFB, 0xFE, 0xFF, 0xBF, 0xEF, 0xF9, 0xFC, 0x1C }, // 5x5
            new byte[] { 0x0E, 0x03, 0xF8, 0x7F, 0xC7, 0xFC, 0xFF, 0xEF, 0xFE, 0xFF, 0xE7, 0xFC, 0x7F, 0xC3, 0xF8, 0x1F, 0x00 }, // 6x6
            new byte[] { 0x0F, 0x80, 0xFF, 0x87, 0xFF, 0x1F, 0xFC, 0xFF, 0xFB, 0xFF, 0xEF, 0xFF, 0xBF, 0xFE, 0xFF, 0xF9, 0xFF, 0xC7, 0xFF, 0x0F, 0xF8, 0x0F, 0x80 }, // 7x7
            new byte[] { 0x07, 0xC0, 0x1F, 0xF0, 0x3F, 0xF8, 0x7F, 0xFC, 0x7F, 0xFC, 0xFF, 0xFE, 0xFF, 0xFE, 0xFF, 0xFE, 0xFF, 0xFE, 0xFF, 0xFE, 0x7F, 0xFC, 0x7F, 0xFC, 0x3F, 0xF8, 0x1F, 0xF0, 0x07, 0xC0 } // 8x8
        };

        /// <summary>
        /// Texture bit stream read most significant bit first: bit n is bit 7 - (n &amp; 7) of byte
        /// n &gt;&gt; 3.
        /// </summary>
        static byte[] textureBits = new byte[] {
            0x20, 0x94, 0x02, 0x24, 0x90, 0x82, 0xA4, 0xA2, 0x82, 0x09, 0x0A, 0x22,
            0x12, 0x10, 0x42, 0x14, 0x91, 0x4A, 0x91, 0x11, 0x08, 0x12, 0x25, 0x10, 0x22, 0xA8, 0x14,
            0x24, 0x00, 0x50, 0x24, 0x04
        };

        /// <summary>
        /// Starting bit position in textureBits for each bPatternNR.
        /// </summary>
        static byte[] textureBitStart = new byte[] {
            0x00, 0x18, 0x30, 0xC4, 0xDC, 0x65, 0xEB, 0x48, 0x60, 0xBD, 0x89, 0x05, 0x0A, 0xF4, 0x7D, 0x7D,
            0x85, 0xB0, 0x8E, 0x95, 0x1F, 0x22, 0x0D, 0xDF, 0x2A, 0x78, 0xD5, 0x73, 0x1C, 0xB4, 0x40, 0xA1,
            0xB9, 0x3C, 0xCA, 0x58, 0x92, 0x34, 0xCC, 0xCE, 0xD7, 0x42, 0x90, 0x0F, 0x8B, 0x7F, 0x32, 0xED,
            0x5C, 0x9D, 0xC8, 0x99, 0xAD, 0x4E, 0x56, 0xA6, 0xF7, 0x68, 0xB7, 0x25, 0x82, 0x37, 0x3A, 0x51,
            0x69, 0x26, 0x38, 0x52, 0x9E, 0x9A, 0x4F, 0xA7, 0x43, 0x10, 0x80, 0xEE, 0x3D, 0x59, 0x35, 0xCF,
            0x79, 0x74, 0xB5, 0xA2, 0xB1, 0x96, 0x23, 0xE0, 0xBE, 0x05, 0xF5, 0x6E, 0x19, 0xC5, 0x66, 0x49,
            0xF0, 0xD1, 0x54, 0xA9, 0x70, 0x4B, 0xA4, 0xE2, 0xE6, 0xE5, 0xAB, 0xE4, 0xD2, 0xAA, 0x4C, 0xE3,
            0x06, 0x6F, 0xC6, 0x4A, 0xA4, 0x75, 0x97, 0xE1
        };


        /// <summary>
        /// Static, so every PicState instance shares this one stack of pending fill points.
        /// </summary>
        static sPOINT[] sg_buf = new sPOINT[MAX_BUFF + 1];

        /// <summary>
        /// Splits each packed pixel into the four display screens: 0x0F0A0B03 gives visual 0x0F,
        /// priority 0x0A, control 0x0B and aux 0x03. The loop runs over the layered screen's
        /// length, so each display array must be at least that long.
        /// </summary>
        public void CopyToDisplay(LayeredScreen screen, DisplayBuffer display) {
            byte[] aux = display.AuxScreen.GetBytes();
            byte[] visual = display.VisualScreen.GetBytes();
            byte[] pri = display.PriScreen.GetBytes();
            byte[] control = display.ControlScreen.GetBytes();

            for (int i = 0; i < screen.pixels.Length; i++) {
                uint value = screen.pixels[i];
                aux[i] = (byte)(value & 0xFF);
                visual[i] = (byte)(((value & 0xFF000000) >> 24));
                pri[i] = (byte)(((value & 0x00FF0000) >> 16));
                control[i] = (byte)(((value & 0x0000FF00) >> 8));
            }
        }

        /// <summary>
        /// Fill stack entry; the coordinates are signed so that -1 can mark the empty case.
        /// </summary>
        struct sPOINT {
            public short X, Y;
        }

        /// <summary>
        /// The aux byte is always written and its old bits kept, so it becomes old aux OR auxMask.
        /// Each enabled layer moves its byte from readMask into writeMask. With only the visual
        /// layer enabled, writeMask is 0xff0000ff and readMask is 0x00ffffff, so the color byte is
        /// replaced while priority and control stay.
        /// </summary>
        void CalcPenMask() {
            auxMask = (byte)dwDrawEnable;

            // The palette lookup uses bPaletteIndexOffset, which SetPaletteIndexOffset has already
            // shifted into the active palette.
            penValue = (uint)(pPalettes[bPaletteIndexOffset] << 24 | bPriorityValue << 16 | bControlValue << 8 | (byte)(auxMask));
            writeMask = 0xff;
            readMask = 0xffffffff;
            if ((dwDrawEnable & DrawEnable.Visual) == DrawEnable.Visual) {
                writeMask |= 0xff000000;
                readMask &= 0xffffff;
            }
            if ((dwDrawEnable & DrawEnable.Priority) == DrawEnable.Priority) {
                writeMask |= 0xff0000;
                readMask &= 0xff00ffff;
            }
            if ((dwDrawEnable & DrawEnable.Control) == DrawEnable.Control) {
                writeMask |= 0xff00;
                readMask &= 0xffff00ff;
            }
        }

        /// <summary>
        /// Only the top-left corner is kept; the rectangle's size plays no part in drawing here.
        /// </summary>
        public void SetClipRect(Rectangle clipRect) {
            xOffset = (ushort)(clipRect.Left);
            yOffset = (ushort)(clipRect.Top);
        }

        public void SetPicDimensions(int width, int height) {
            this.picWidth = width;
            this.picHeight = height;
            this.picMaxX = width - 1;
        }

        public void Commit() {
            CopyToDisplay(layeredScreen, displayBuffers);
        }

        /// <summary>
        /// Must run before any drawing. It binds the buffers, resets the size to 320x200 and limits
        /// drawing to the visual layer. defaultPalette is reduced mod 4, so 6 selects palette 2.
        /// </summary>
        public void Reset(DisplayBuffer displayBuffers, int defaultPalette, LayeredScreen layeredScreen) {
            this.layeredScreen = layeredScreen;
            this.displayBuffers = displayBuffers;
            bufferWidth = displayBuffers.VisualScreen.Width;
            bufferHeight = displayBuffers.VisualScreen.Height;
            SetPicDimensions(320, 200);

            paletteNumber = (byte)defaultPalette;
            paletteNumber %= 4;
            // 160 bytes is four palettes of 40; the second loop repeats the 40 defaults into each
            // one.
            pPalettes = new byte[160];
            pixelsM = layeredScreen.pixels;
            for (int i = 0; i < pixelsM.Length; i++) {
                // Visual byte 0xff; priority, control and aux all zero.
                pixelsM[i] = 0xff000000;
            }
            for (int i = 0; i < pPalettes.Length; i++) {
                pPalettes[i] = g_defaultPaletteInit[i % g_defaultPaletteInit.Length];
            }
            emptyPoint = new sPOINT {
                X = EMPTY,
                Y = EMPTY
            };
            dwDrawEnable = DrawEnable.Visual;
        }

        /// <summary>
        /// Palette 2, entry 5 writes index 85. There is no range check, so entry 45 in palette 0
        /// lands on palette 1 entry 5, and palette 4 throws.
        /// </summary>
        public void SetPaletteEntry(byte palette, byte entry, byte color) {
            pPalettes[((palette * 40) + entry)] = color;
        }

        /// <summary>
        /// The offset is relative to the active palette: with palette 3, color 7 gives 127. The sum
        /// is cast to a byte.
        /// </summary>
        public void SetPaletteIndexOffset(byte colorIndex) {
            bPaletteIndexOffset = (byte)(colorIndex + (paletteNumber * 40));
        }

        /// <summary>
        /// Stamps the current brush at (x, y) plus the clip offset. The brush is a rectangle or a
        /// circle mask, optionally thinned by the bit pattern in textureBits.
        /// </summary>
        public void DrawPattern(ushort x, ushort y) {
            uint[] pixels = pixelsM;
            x += xOffset;
            y += yOffset;

            ushort i, j; // counter

            bool bUsesTexture = ((bPatternCode & PATTERN_FLAG_USE_PATTERN) != 0);
            bool bIsRect = ((bPatternCode & PATTERN_FLAG_RECTANGLE) != 0);

            // s is the brush radius; the box spans 2s+1 rows and 2s+2 columns around (x, y).
            ushort s = bPatternSize;

            // Clamps the center so the box starts at row and column 0 or later and ends by picMaxX
            // and row 199. With s = 3 and picMaxX = 319, x = 1 becomes 3 and x = 318 becomes 316.
            if (x < s)
                x = s;
            if (x + s > picMaxX)
                x = (ushort)(picMaxX - s);
            if (y < s)
                y = s;
            if (y + s > 199)
                y = (ushort)(199 - s);

            // Rebuilt on every stamp, because dwDrawEnable, the palette index, priority or control
            // may have changed since the last draw.
            CalcPenMask();
            // bPatternNR selects the starting bit in textureBits. Values at or above the table length
            // throw rather than index out of range.
            if (bPatternNR >= textureBitStart.Length) {
                throw new InvalidOperationException();
            }

            // index is a bit position in textureBits. It advances once for each cell that reaches
            // the texture test and restarts at 0 when it hits 0xff.
            byte index = textureBitStart[bPatternNR];
            if (bIsRect) {
                for (j = (ushort)(y - s); j <= (ushort)(y + s); j++) {
                    // Runs to x + s + 1; when that column lies past the picture, the bounds check
                    // below drops it.
                    for (i = (ushort)(x - s); i <= (ushort)(x + s + 1); i++) {
                        if (bUsesTexture) {
                            if ((textureBits[index >> 3] >> (7 - (index & 7)) & 1) != 0) {
                                if (i < picWidth && j < picHeight) {
                                    // Rows step by bufferWidth, the display stride, not by
                                    // picWidth.
                                    int ind = i + j * bufferWidth;
                                    uint pix = pixels[ind];
                                    pixels[ind] = (pix & readMask) | (penValue & writeMask);
                                }
                            }
                            index++;
                            if (index == 0xff)
                                index = 0;
                        } else if (i < picWidth && j < picHeight) {
                            int ind = i + j * bufferWidth;
                            uint pix = pixels[ind];
                            pixels[ind] = (pix & readMask) | (penValue & writeMask);
                        }
                    }
                }
            } else {
                // coor counts every cell of the box in row order, so it selects bit coor of the
                // circle mask whether or not the cell is drawn.
                int coor = 0;
                for (j = (ushort)(y - s); j <= (ushort)(y + s); j++) {
                    for (i = (ushort)(x - s); i <= (ushort)(x + s + 1); i++) {
                        // Cells past the end of the mask count as outside the circle; the texture
                        // index advances only for cells inside it.
                        if (circles[bPatternSize].Length > coor >> 3 && (circles[bPatternSize][coor >> 3] >> (7 - (coor & 7)) & 1) != 0) {
                            if (bUsesTexture) {
                                if ((textureBits[index >> 3] >> (7 - (index & 7)) & 1) != 0) {
                                    if (i < picWidth && j < picHeight) {
                                        int ind = i + j * bufferWidth;
                                        uint pix = pixels[ind];
                                        pixels[ind] = (pix & readMask) | (penValue & writeMask);
                                    }
                                }
                                index++;
                                if (index == 0xff)
                                    index = 0;
                            } else if (i < picWidth && j < picHeight) {
                                int ind = i + j * bufferWidth;
                                uint pix = pixels[ind];
                                pixels[ind] = (pix & readMask) | (penValue & writeMask);
                            }
                        }
                        coor += 1;
                    }
                }
            }
        }

        /// <summary>
        /// True when the pixel blocks a fill: it already has an enabled aux bit, and either aux bit
        /// 0 is off or the checkerboard nibble of its visual byte is not all ones. Odd x ^ y tests
        /// nibble 0x0F and even tests 0xF0, so (3, 4) uses 0x0F000000.
        /// </summary>
        bool FillBounds(ushort fx, ushort fy) {
            uint[] pixels = pixelsM;
            uint buf = pixels[fx + fy * bufferWidth];
            uint pi = (((fx ^ fy) & 1) != 0) ? 0x0F000000u : 0xF0000000u;
            return ((auxMask & buf) != 0) && (((auxMask & 1) == 0) || (pi != (pi & buf)));
        }

        /// <summary>
        /// The coordinates are unsigned, so only the upper bounds need testing.
        /// </summary>
        bool IsInBounds(ushort x, ushort y) {
            return x < picWidth && y < picHeight;
        }

        /// <summary>
        /// Exact negation of FillBounds for signed coordinates; DitherFill inlines this same test
        /// for each neighbor.
        /// </summary>
        bool IsOkToFill(short x, short y) {
            uint[] pixels = pixelsM;
            uint buf = pixels[x + y * bufferWidth];
            uint pi = (((x ^ y) & 1) != 0) ? 0x0F000000u : 0xF0000000u;
            return ((auxMask & buf) == 0) || (((auxMask & 1) != 0) && (pi == (pi & buf)));
        }


        /// <summary>
        /// Depth-first flood fill on a stack. Each popped point is painted, then its up, left,
        /// right and down neighbors are pushed if they pass the fill test. With a nonzero auxMask,
        /// painting sets those bits in the aux byte, so a painted pixel passes again only when aux
        /// bit 0 is set and its nibble is all ones. A point can sit on the stack twice and is
        /// simply painted again.
        /// </summary>
        public void DitherFill(ushort x, ushort y) {
            sPOINT[] buf = sg_buf;
            uint[] pixels = pixelsM;

            CalcPenMask();
            // Returns only when the visual layer is enabled and the palette color is 0xff; with
            // visual off, the top byte of writeMask is zero and the fill goes on.
            if ((penValue & writeMask & 0xff000000) == 0xff000000) // white
            {
                return;
            }


            x += xOffset;
            y += yOffset;
            // If the seed is outside the picture or already blocked, nothing is drawn.
            if (!IsInBounds(x, y)) return;

            if (FillBounds(x, y))
                return;

            // pt is the stack size; the seed is pushed first.
            int pt = 0;
            buf[pt].X = (short)x;
            buf[pt].Y = (short)y;
            pt++;


            // An empty stack pops emptyPoint (-1, -1), which ends the fill. Its coordinates must
            // stay -1 for the loop to terminate.
            while (true) {
                sPOINT p;
                if (pt == 0) {
                    p = emptyPoint;
                } else {
                    pt--;
                    p = buf[pt];
                }
                short cx = p.X, cy = p.Y;
                if (cx == -1 || cy == -1) // overflow
                {
                    return;
                }

                if (cx < picWidth && cy < picHeight) {
                    int pos = cx + cy * bufferWidth;
                    uint buf2 = pixels[pos];
                    pixels[pos] = (buf2 & readMask) | (penValue & writeMask);
                }

                {
                    // Neighbors are examined only inside these edges: row yOffset above, column 0
                    // on the left, picMaxX on the right and row 199 below.
                    short x1 = cx, y1 = (short)(cy - 1);
                    if (cy != yOffset) {
                        uint buff = pixels[x1 + (y1 * bufferWidth)];
                        uint pix = (((x1 ^ y1) & 1) != 0) ? 0x0F000000u : 0xF0000000u;
                        if (((auxMask & buff) == 0) || (((auxMask & 1) != 0)) && (pix == (pix & buff))) {
                            if (pt < MAX_BUFF) {
                                buf[pt].X = x1;
                                buf[pt].Y = y1;
                                pt++;
                            } else {
                                // A full stack ends the whole fill at once, and points still on
                                // the stack stay unpainted.
                                break;
                            }
                        }
                    }
                }

                {
                    short x1 = (short)(cx - 1), y1 = cy;
                    if (cx != 0) {
                        uint buff = pixels[x1 + (y1 * bufferWidth)];
                        uint pix = (((x1 ^ y1) & 1) != 0) ? 0x0F000000u : 0xF0000000u;
                        if (((auxMask & buff) == 0) || (((auxMask & 1) != 0)) && (pix == (pix & buff))) {
                            if (pt < MAX_BUFF) {
                                buf[pt].X = x1;
                                buf[pt].Y = y1;
                                pt++;
                            } else {
                                break;
                            }
                        }
                    }
                }

                {
                    short x1 = (short)(cx + 1), y1 = cy;
                    if (cx != picMaxX) {
                        uint buff = pixels[x1 + (y1 * bufferWidth)];
                        uint pix = (((x1 ^ y1) & 1) != 0) ? 0x0F000000u : 0xF0000000u;
                        if (((auxMask & buff) == 0) || (((auxMask & 1) != 0)) && (pix == (pix & buff))) {
                            if (pt < MAX_BUFF) {
                                buf[pt].X = x1;
                                buf[pt].Y = y1;
                                pt++;
                            } else {
                                break;
                            }
                        }
                    }
                }

                {
                    short x1 = cx, y1 = (short)(cy + 1);
                    if (cy != 199) {
                        uint buff = pixels[x1 + (y1 * bufferWidth)];
                        uint pix = (((x1 ^ y1) & 1) != 0) ? 0x0F000000u : 0xF0000000u;
                        if (((auxMask & buff) == 0) || (((auxMask & 1) != 0)) && (pix == (pix & buff))) {
                            if (pt < MAX_BUFF) {
                                buf[pt].X = x1;
                                buf[pt].Y = y1;
                                pt++;
                            } else {
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Current pixel plus the midpoint terms: incrE is added on every step, incrNE when the
        /// minor axis also steps, and Decision holds the running error.
        /// </summary>
        struct LineState {
            public int X, Y;
            public int incrNE, incrE;
            public int Decision;
        }

        /// <summary>
        /// Midpoint line that works on either axis. linearvar and nonlinearvar are refs to
        /// lineState.X or Y, so stepping them moves the plotted point. Decision starts at major
        /// delta - 1, drops by 2 * minor delta each step, and when it goes negative gains 2 * major
        /// delta as the minor axis steps. From (0,0) to (4,2), Decision runs 3, -1→7, 3, -1→7, 3,
        /// plotting (0,0), (1,1), (2,1), (3,2), then (4,2) after the loop. deltanonlinear is
        /// doubled in place.
        /// </summary>
        void DrawLine(ref LineState lineState, int startx, int starty, ref int deltalinear, 
                      ref int deltanonlinear, ref int linearvar,
                      ref int nonlinearvar, int linearend, int nonlinearstart,
                      int linearmod, int nonlinearmod) {
            uint[] pixels = pixelsM;
            lineState.X = startx;
            lineState.Y = starty;
            lineState.incrNE = deltalinear > 0 ? deltalinear : -deltalinear;
            lineState.incrNE <<= 1;
            deltanonlinear = deltanonlinear << 1;
            lineState.incrE = deltanonlinear > 0 ? -deltanonlinear : deltanonlinear;
            lineState.Decision = nonlinearstart - 1;

            // Each step of ±1 must land exactly on linearend; the end point itself is plotted
            // after the loop.
            while (linearvar != linearend) {
                int x = lineState.X, y = lineState.Y;
                if (x < picWidth && y < picHeight) {
                    int pos = x + y * bufferWidth;
                    uint buf = pixels[pos];
                    pixels[pos] = (buf & readMask) | (penValue & writeMask);
                }
                linearvar += linearmod;
                if ((lineState.Decision += lineState.incrE) < 0) {
                    lineState.Decision += lineState.incrNE;
                    nonlinearvar += nonlinearmod;
                }
            }

            {
                int x = lineState.X, y = lineState.Y;
                if (x < picWidth && y < picHeight) {
                    int pos = x + y * bufferWidth;
                    uint buf = pixels[pos];
                    pixels[pos] = (buf & readMask) | (penValue & writeMask);
                }
            }
        }

        /// <summary>
        /// Picks the major axis and the step signs, then passes DrawLine the deltas and refs to the
        /// coordinates. x is major only when |dx| &gt; |dy|, so ties take the y branch. A line
        /// whose start equals its end plots one pixel.
        /// </summary>
        public void PlotLine(ushort xStart, ushort yStart, ushort xEnd, ushort yEnd) {
            CalcPenMask();

            LineState lineState = new LineState();

            xStart += xOffset;
            xEnd += xOffset;
            yStart += yOffset;
            yEnd += yOffset;

            lineState.X = xStart;
            lineState.Y = yStart;

            int diffx = xEnd - lineState.X;
            int diffy = yEnd - lineState.Y;
            int newx = xEnd;
            int newy = yEnd;

            diffx = Math.Abs(diffx);
            diffy = Math.Abs(diffy);

            // The last two arguments are the major and minor step signs; in the y-major branch the
            // first sign is y's.
            if (diffx > diffy) {
                if (newx < lineState.X) {
                    if (newy < lineState.Y)
                        DrawLine(ref lineState, lineState.X, lineState.Y, ref diffx, ref diffy, ref lineState.X, ref lineState.Y, newx, diffx, -1, -1);
                    else
                        DrawLine(ref lineState, lineState.X, lineState.Y, ref diffx, ref diffy, ref lineState.X, ref lineState.Y, newx, diffx, -1, 1);
                } else {
                    if (newy < lineState.Y)
                        DrawLine(ref lineState, lineState.X, lineState.Y, ref diffx, ref diffy, ref lineState.X, ref lineState.Y, newx, diffx, 1, -1);
                    else
                        DrawLine(ref lineState, lineState.X, lineState.Y, ref diffx, ref diffy, ref lineState.X, ref lineState.Y, newx, diffx, 1, 1);
                }
            } else {
                if (newy < lineState.Y) {
                    if (newx < lineState.X)
                        DrawLine(ref lineState, lineState.X, lineState.Y, ref diffy, ref diffx, ref lineState.Y, ref lineState.X, newy, diffy, -1, -1);
                    else
                        DrawLine(ref lineState, lineState.X, lineState.Y, ref diffy, ref diffx, ref lineState.Y, ref lineState.X, newy, diffy, -1, 1);
                } else {
                    if (newx < lineState.X)
                        DrawLine(ref lineState, lineState.X, lineState.Y, ref diffy, ref diffx, ref lineState.Y, ref lineState.X, newy, diffy, 1, -1);
                    else
                        DrawLine(ref lineState, lineState.X, lineState.Y, ref diffy, ref diffx, ref lineState.Y, ref lineState.X, newy, diffy, 1, 1);
                }
            }
        }
    }
}
