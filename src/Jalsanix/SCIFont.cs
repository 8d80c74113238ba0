using System;
using System.Collections.Generic;

namespace Jalsanix {
	/// <summary>
	/// An SCI0 bitmap font: LE16 0, LE16 character count, LE16 line height, then one LE16 offset
	/// per character. Each glyph is a width byte, a height byte and height rows of ceil(width/8)
	/// bytes, the high bit leftmost.
	/// </summary>
	class SCIFont {
		byte[] data;
		int glyphCount;
		int lineHeight;

		// Wrap width used when a width of 0 is given.
		const int DefaultWidth = 192;

		struct Line {
			public int Start, Length, Width;
		}

		public SCIFont(byte[] data) {
			this.data = data;
			glyphCount = data[2] | (data[3] << 8);
			lineHeight = data[4] | (data[5] << 8);
		}

		public int LineHeight {
			get {
				return lineHeight;
			}
		}

		int GlyphOffset(char c) {
			int at = 6 + c * 2;
			return data[at] | (data[at + 1] << 8);
		}

		/// <summary>
		/// Characters the font does not hold are 0 wide and draw nothing.
		/// </summary>
		public int GetCharWidth(char c) {
			if (c >= glyphCount)
				return 0;
			return data[GlyphOffset(c)];
		}

		/// <summary>
		/// Measures text wrapped at maxWidth (0 means 192, a negative width means no wrap). The
		/// width is maxWidth when one is given, otherwise the longest line; the height is the line
		/// count times the line height.
		/// </summary>
		public Rectangle TextSize(string text, int maxWidth, int? maxLines = null) {
			List<Line> lines = BreakLines(text, maxWidth, maxWidth < 0, maxLines);
			int width = maxWidth > 0 ? maxWidth : LongestLine(lines);
			return new Rectangle(0, 0, width, lines.Count * lineHeight);
		}

		/// <summary>
		/// Draws text at port-local (x, y), wrapped at width unless noWrap is set or width is
		/// negative, and aligned in width (or in the longest line when width is negative). Only
		/// the glyph pixels are written, in the foreground colour (or the colour of a ColorRange
		/// whose [start, end) holds the character's index); the caller fills any background.
		/// Disabled text draws every other pixel. A charCount of 0 or more draws only that many
		/// characters of the text. Pixels are clipped to the port and the screen. Returns the
		/// port-local rectangle the lines cover; calcRectOnly only measures, and screen may then be
		/// null. SCI0 glyphs are 1-bit, so every drawn pixel has full coverage and antiAlias is
		/// not consulted.
		/// </summary>
		public Rectangle Draw(FontAntiAlias antiAlias, int charCount, Screen screen, Port port, string text, int x, int y, int width,
			int foreground, int background, TextAlignment align, bool disabled, bool calcRectOnly, bool noWrap,
			List<ColorRange> colorRanges = null, int? maxLines = null, bool expandColors = true) {
			List<Line> lines = BreakLines(text, width, noWrap || width < 0, maxLines);
			int boxWidth = width > 0 ? width : LongestLine(lines);

			int[] offsets = new int[lines.Count];
			int left = int.MaxValue, right = int.MinValue;
			for (int i = 0; i < lines.Count; i++) {
				if (align == TextAlignment.Right)
					offsets[i] = boxWidth - lines[i].Width;
				else if (align == TextAlignment.Center)
					offsets[i] = (boxWidth - lines[i].Width) / 2;
				left = Math.Min(left, offsets[i]);
				right = Math.Max(right, offsets[i] + lines[i].Width);
			}
			Rectangle covered = lines.Count == 0 ? new Rectangle(x, y, 0, 0) : new Rectangle(x + left, y, right - left, lines.Count * lineHeight);

			if (calcRectOnly)
				return covered;

			int globalX = x, globalY = y;
			port.OffsetPoint(ref globalX, ref globalY);
			Rectangle clip = port.GlobalClientRect;
			clip.Clip(new Rectangle(0, 0, screen.Width, screen.Height));
			byte[] bytes = screen.GetBytes();
			// Visual colours fill both nibbles; other screens (priority) take the plain value.
			byte foregroundColor = expandColors ? GraphicsSystem.ExpandColorFor256((byte)foreground) : (byte)foreground;

			for (int i = 0; i < lines.Count; i++) {
				int penX = globalX + offsets[i];
				int penY = globalY + i * lineHeight;
				for (int index = lines[i].Start; index < lines[i].Start + lines[i].Length; index++) {
					if (charCount >= 0 && index >= charCount)
						return covered;
					char c = text[index];
					byte color = foregroundColor;
					if (colorRanges != null) {
						foreach (ColorRange range in colorRanges) {
							if (index >= range.start && index < range.end)
								color = expandColors ? GraphicsSystem.ExpandColorFor256(range.color) : range.color;
						}
					}
					DrawChar(c, penX, penY, color, disabled, bytes, screen.Width, clip);
					penX += GetCharWidth(c);
				}
			}
			return covered;
		}

		void DrawChar(char c, int left, int top, byte color, bool disabled, byte[] bytes, int stride, Rectangle clip) {
			if (c >= glyphCount)
				return;
			int at = GlyphOffset(c);
			int width = data[at];
			int height = data[at + 1];
			int rowBytes = (width + 7) / 8;
			at += 2;
			for (int row = 0; row < height; row++) {
				int py = top + row;
				for (int col = 0; col < width; col++) {
					if ((data[at + row * rowBytes + (col >> 3)] & (0x80 >> (col & 7))) == 0)
						continue;
					int px = left + col;
					// Grey text keeps one pixel of each checkerboard pair.
					if (disabled && ((px ^ py) & 1) != 0)
						continue;
					if (clip.Contains(px, py))
						bytes[py * stride + px] = color;
				}
			}
		}

		static int LongestLine(List<Line> lines) {
			int longest = 0;
			foreach (Line line in lines)
				longest = Math.Max(longest, line.Width);
			return longest;
		}

		/// <summary>
		/// SCI0 wrapping: '\n' or "\r\n" ends a line; otherwise a line that would pass maxWidth
		/// ends at its last space (which is dropped), or, in a word with no space before it, at
		/// the last character that fits. Each line takes at least one character, even when it is
		/// wider than maxWidth.
		/// </summary>
		List<Line> BreakLines(string text, int maxWidth, bool noWrap, int? maxLines) {
			if (maxWidth == 0)
				maxWidth = DefaultWidth;
			List<Line> lines = new List<Line>();
			int pos = 0;
			while (pos < text.Length && (!maxLines.HasValue || lines.Count < maxLines.Value)) {
				int start = pos;
				int width = 0;
				int lastSpace = -1, widthAtSpace = 0;
				int end, next, lineWidth;
				while (true) {
					if (pos == text.Length) {
						end = next = pos;
						lineWidth = width;
						break;
					}
					char c = text[pos];
					if (c == '\n' || (c == '\r' && pos + 1 < text.Length && text[pos + 1] == '\n')) {
						end = pos;
						next = pos + (c == '\r' ? 2 : 1);
						lineWidth = width;
						break;
					}
					if (c == ' ') {
						lastSpace = pos;
						widthAtSpace = width;
					}
					int charWidth = GetCharWidth(c);
					if (!noWrap && pos > start && width + charWidth > maxWidth) {
						if (lastSpace >= 0) {
							end = lastSpace;
							next = lastSpace + 1;
							lineWidth = widthAtSpace;
						} else {
							end = next = pos;
							lineWidth = width;
						}
						break;
					}
					width += charWidth;
					pos++;
				}
				lines.Add(new Line { Start = start, Length = end - start, Width = lineWidth });
				pos = next;
			}
			return lines;
		}
	}
}
