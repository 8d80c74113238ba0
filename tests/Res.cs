using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalsanix.Tests
{
    /// <summary>
    /// Tiny resources for TinyGame.Add: fonts, pictures, views, cursors, sounds and texts in the
    /// layouts src reads. Colours are EGA colours 0..15; on the visual screen colour c is the byte
    /// c * 0x11 (pics through the default palette, views as written).
    /// </summary>
    internal static class Res
    {
        /// <summary>
        /// An SCI0 font of 128 characters with line height h: 0x21..0x7E are solid w x h blocks,
        /// every other character (space included) is an empty w x h glyph.
        /// </summary>
        public static byte[] Font(int width, int height)
        {
            int rows = height * ((width + 7) / 8);
            int empty = 6 + 128 * 2, solid = empty + 2 + rows;
            var b = new List<byte> { 0, 0, 128, 0, (byte)height, 0 };
            for (int c = 0; c < 128; c++)
            {
                b.AddRange(BitConverter.GetBytes((ushort)(c > 0x20 && c < 0x7F ? solid : empty)));
            }
            b.AddRange(new byte[] { (byte)width, (byte)height }.Concat(new byte[rows]));
            b.AddRange(new byte[] { (byte)width, (byte)height });
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x += 8)
                {
                    b.Add((byte)(0xFF00 >> Math.Min(8, width - x)));
                }
            }
            return b.ToArray();
        }

        /// <summary>A picture: the parts one after another, then FF (end).</summary>
        public static byte[] Pic(params byte[][] parts) => parts.SelectMany(p => p).Append((byte)0xFF).ToArray();

        /// <summary>F0: draw visual with palette entry c (colour c for c &lt; 15 in the default palette).</summary>
        public static byte[] Visual(int c) => new byte[] { 0xF0, (byte)c };

        /// <summary>F2: draw priority p.</summary>
        public static byte[] Priority(int p) => new byte[] { 0xF2, (byte)p };

        /// <summary>FB: draw control c.</summary>
        public static byte[] Control(int c) => new byte[] { 0xFB, (byte)c };

        /// <summary>F6: a line between two absolute points.</summary>
        public static byte[] AbsLine(int x0, int y0, int x1, int y1) => new byte[] { 0xF6 }.Concat(Point(x0, y0)).Concat(Point(x1, y1)).ToArray();

        /// <summary>F8: a flood fill from an absolute point.</summary>
        public static byte[] Fill(int x, int y) => new byte[] { 0xF8 }.Concat(Point(x, y)).ToArray();

        public static byte[] Point(int x, int y) => new[] { (byte)(((x >> 4) & 0xF0) | ((y >> 8) & 0x0F)), (byte)x, (byte)y };

        /// <summary>
        /// A view (read as VGA cels) with one entry per loop, each a list of cels: solid w x h
        /// blocks of EGA colour c (pixel byte c * 0x11), placement 0, no mirroring. The transparent
        /// byte is 0xFF, or 0x00 for colour 15.
        /// </summary>
        public static byte[] View(params (int w, int h, int color)[][] loops)
        {
            var b = new List<byte>();
            void Word(int at, int v)
            {
                b[at] = (byte)v;
                b[at + 1] = (byte)(v >> 8);
            }
            b.AddRange(BitConverter.GetBytes((ushort)loops.Length));
            b.AddRange(new byte[6 + 2 * loops.Length]);
            for (int l = 0; l < loops.Length; l++)
            {
                Word(8 + 2 * l, b.Count);
                int table = b.Count + 4;
                b.AddRange(BitConverter.GetBytes((ushort)loops[l].Length));
                b.AddRange(new byte[2 + 2 * loops[l].Length]);
                for (int c = 0; c < loops[l].Length; c++)
                {
                    var (w, h, color) = loops[l][c];
                    Word(table + 2 * c, b.Count);
                    b.AddRange(BitConverter.GetBytes((ushort)w));
                    b.AddRange(BitConverter.GetBytes((ushort)h));
                    b.AddRange(new byte[] { 0, 0, (byte)(color == 15 ? 0x00 : 0xFF), 0 });
                    for (int left = w * h; left > 0; left -= 63)
                    {
                        b.AddRange(new byte[] { (byte)(0x80 | Math.Min(63, left)), (byte)(color * 0x11) });
                    }
                }
            }
            return b.ToArray();
        }

        /// <summary>
        /// An SCI0 cursor with its hotspot at (hotX, hotY) (0..14): a white (EGA 15) 2x2 block whose
        /// top-left pixel is the hotspot; every other pixel is clear.
        /// </summary>
        public static byte[] Cursor(int hotX, int hotY)
        {
            var b = new List<byte>();
            b.AddRange(BitConverter.GetBytes((ushort)hotX));
            b.AddRange(BitConverter.GetBytes((ushort)hotY));
            int block = 0xC000 >> hotX;
            for (int y = 0; y < 16; y++)
            {
                b.AddRange(BitConverter.GetBytes((ushort)(y == hotY || y == hotY + 1 ? ~block : 0xFFFF)));
            }
            for (int y = 0; y < 16; y++)
            {
                b.AddRange(BitConverter.GetBytes((ushort)(y == hotY || y == hotY + 1 ? block : 0)));
            }
            return b.ToArray();
        }

        /// <summary>
        /// An SCI0 sound on channel 0 (the PC speaker channel): event i comes deltas[i] ticks after
        /// the one before and is note-on 60 (even i) or note-off 60 (odd i); the end marker FC
        /// follows at once, so it sits at tick deltas.Sum().
        /// </summary>
        public static byte[] Sound(params int[] deltas)
        {
            var b = new List<byte> { 0, 0, 0x20 };
            b.AddRange(new byte[30]);
            for (int i = 0; i < deltas.Length; i++)
            {
                b.AddRange(Enumerable.Repeat((byte)0xF8, deltas[i] / 240));
                b.AddRange(i % 2 == 0 ? new byte[] { (byte)(deltas[i] % 240), 0x90, 60, 127 } : new byte[] { (byte)(deltas[i] % 240), 0x80, 60, 0 });
            }
            b.AddRange(new byte[] { 0, 0xFC });
            return b.ToArray();
        }

        /// <summary>A text resource: the strings NUL-terminated, index = order.</summary>
        public static byte[] Text(params string[] strings) => strings.SelectMany(s => Encoding.ASCII.GetBytes(s + "\0")).ToArray();
    }
}
