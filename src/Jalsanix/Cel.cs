/*
 * Decodes one view cel into a row-major Width×Height array of color indices, using the VGA or EGA
 * run-length scheme, and flips it horizontally for mirrored loops. ProcessAsBumpMap and
 * ValidateOnlyPure each do their work once per cel, guarded by vectorMap and a flag.
 * DitherFloodFill works on static scratch buffers sized to SCIHelper.SCIRect.
 */
using System;
using System.IO;
using UnityEngine;

namespace Jalsanix {
	class Cel {
		public ushort Width;			// Pixel
		public ushort Height;			// Pixel
		public short XPlacement;			// Pixel
		public short YPlacement;			// Pixel
		public byte TransparentColor;
		public byte[] data;
		public byte[] vectorMap;


		private bool validatedOnlyPure = false;
		/// <summary>
		/// Loop uses this 1×1 cel, whose one pixel is 0, for loops that list no cels.
		/// </summary>
		public Cel() {
			Width = 1;
			Height = 1;
			XPlacement = 0;
			YPlacement = 0;
			TransparentColor = 0;
			data = new byte[1];
		}

		/// <summary>
		/// Copies placement and transparency but not pixels: data is a zeroed buffer of the new
		/// size.
		/// </summary>
		public Cel(Cel celBase, int newWidth, int newHeight) {
			Width = (ushort)newWidth;
			Height = (ushort)newHeight;
			XPlacement = celBase.XPlacement;
			YPlacement = celBase.YPlacement;
			TransparentColor = celBase.TransparentColor;
			data = new byte[Width * Height];
		}

		public Cel(Stream stream, bool mirror, bool isVGA = false) {
			Width = SCIHelper.ReadWord(stream);
			Height = SCIHelper.ReadWord(stream);
			// Placement bytes are signed, so 0xFE gives -2.
			XPlacement = (sbyte)stream.ReadByte();
			if (mirror) {
				XPlacement = (sbyte)(-XPlacement);
			}
			YPlacement = (sbyte)stream.ReadByte();
			TransparentColor = (byte)stream.ReadByte();
			if (isVGA) {
				stream.ReadByte();
			} else {
				// Each byte only has the color index for one pixel, while
				// some places in the code expect it both in the upper and
				// in the lower nibble.
				TransparentColor |= (byte)(TransparentColor << 4);
			}

			data = new byte[Width * Height];
			int remainingRawDataLength = data.Length;
			int dataIndex = 0;
			if (isVGA) {
				while (remainingRawDataLength > 0) {
					byte code = (byte)stream.ReadByte();
					// The top two bits pick the action and the low six bits give the count. Action
					// 0 copies count literal bytes, 1 copies count+64, 2 repeats the next byte and
					// 3 writes TransparentColor. For example, 0x85 is action 2 with count 5, so
					// one color byte fills five pixels.
					int repeatCount = code & 0x3F;
					byte repeatCode = (byte)(code >> 6);
					if (repeatCode == 1) {
						repeatCount += 64;
					}
					if (repeatCode == 1 || repeatCode == 0) {
						// Runs are cut to the pixels left, so no run writes past the end of data.
						int length = Math.Min(remainingRawDataLength, repeatCount);
						remainingRawDataLength -= length;
						while (length > 0) {
							data[dataIndex] = (byte)stream.ReadByte();
							--length;
							dataIndex += 1;
						}
					}

					if (repeatCode == 2) {
						byte fillColor = (byte)stream.ReadByte();
						repeatCount = Math.Min(remainingRawDataLength, repeatCount);
						remainingRawDataLength -= repeatCount;
						while (repeatCount > 0) {
							data[dataIndex] = fillColor;
							dataIndex += 1;
							--repeatCount;
						}
					}

					if (repeatCode == 3) {
						repeatCount = Math.Min(remainingRawDataLength, repeatCount);
						remainingRawDataLength -= repeatCount;
						while (repeatCount > 0) {
							data[dataIndex] = TransparentColor;
							dataIndex += 1;
							--repeatCount;
						}
					}
				}
			} else {
				while (remainingRawDataLength > 0) {
					byte code = (byte)stream.ReadByte();
					// The high nibble is the count and the low nibble the color, so 0x37 writes
					// three pixels of color 7.
					byte fillColor = (byte)(code & 0x0F);
					int colorCount = (byte)((code & 0xF0) >> 4);
					int length = Math.Min(remainingRawDataLength, colorCount);
					remainingRawDataLength -= length;
					while (length > 0) {
						data[dataIndex] = fillColor;
						--length;
						dataIndex += 1;
					}
				}
			}

			if (mirror) {
				// For Width 5, halfWidth is 2: x0↔x4 and x1↔x3 swap, and the middle column stays.
				int halfWidth = Width / 2;
				for (int y = 0; y < Height; ++y) {
					int rowOffset = y * Width;
					for (int x = 0; x < halfWidth; ++x) {
						 // swap left with right
						byte t = data[x + rowOffset];
						data[x + rowOffset] = data[Width - 1 - x + rowOffset];
						data[Width - 1 - x + rowOffset] = t;
					}
				}
			}
		}

		static bool[] floodFilled = new bool[SCIHelper.SCIRect.Width * SCIHelper.SCIRect.Height];
		static int[] fillStack = new int[SCIHelper.SCIRect.Width * SCIHelper.SCIRect.Height];
		/// <summary>
		/// Spreads the start pixel's unditherColors byte over the 4-connected area that matches its
		/// checkerboard: the low nibble is expected where x^y is even, the high nibble where it is
		/// odd. The floodFilled check skips repeated pushes, and this method does not reset it.
		/// width*height must fit the static buffers.
		/// </summary>
		static void DitherFloodFill(byte[] data, byte[] unditherColors, int xStart, int yStart, int width, int height) {
			int start = xStart + yStart * width;
			byte startUndither = unditherColors[start];
			byte undither1 = (byte)(startUndither & 15);
			byte undither2 = (byte)(startUndither >> 4);
			int fillStackIndex = 0;
			fillStack[fillStackIndex++] = start;
			while (fillStackIndex > 0) {
				int index = fillStack[--fillStackIndex];
				if (!floodFilled[index]) {
					int x = index % width;
					int y = index / width;
					byte dither = (((x ^ y) & 0x01) == 0) ? undither1 : undither2;
					if (dither == data[index]) {
						unditherColors[index] = startUndither;
						floodFilled[index] = true;

						if (x > 0) {
							fillStack[fillStackIndex++] = index - 1;
						}

						if (x < width - 1) {
							fillStack[fillStackIndex++] = index + 1;
						}

						if (y > 0) {
							fillStack[fillStackIndex++] = index - width;
						}

						if (y < height - 1) {
							fillStack[fillStackIndex++] = index + width;
						}
					}
				}
			}
		}

		public void ProcessAsBumpMap() {
			if (vectorMap != null) {
				return;
			}

			int xMax = Width - 1;
			int yMax = Height - 1;

			vectorMap = new byte[data.Length];

			// perform some ils algorithm (intensity level shading) on data and set a hopefully correct value here
			for (int y = 0; y < Height; ++y) {
				for (int x = 0; x < Width; ++x) {
					// calculate height map for vector map
					int left = data[x - (x > 0 ? 1 : 0) + y * Width];
					int right = data[x + (x < xMax ? 1 : 0) + y * Width];
					int up = data[x + (y - (y > 0 ? 1 : 0)) * Width];
					int down = data[x + (y + (y < yMax ? 1 : 0)) * Width];
					int horizontalSlope = right - left + 1;
					if (horizontalSlope < 0) {
						horizontalSlope = 0;
					}
					if (horizontalSlope > 2) {
						horizontalSlope = 2;
					}
					int verticalSlope = down - up + 1;
					if (verticalSlope < 0) {
						verticalSlope = 0;
					}
					if (verticalSlope > 2) {
						verticalSlope = 2;
					}
					// Each slope is the neighbor difference plus one, clamped to 0..2, and the
					// pair is packed as h*4+v. With left 3, right 4, up 5 and down 5 this gives
					// 2*4+1 = 9.
					vectorMap[x + y * Width] = (byte)(horizontalSlope * 4 + verticalSlope);
				}
			}
		}

		public void ValidateOnlyPure() {
			if (validatedOnlyPure) {
				// only validate once
				return;
			}

			for (int i = 0; i < data.Length; ++i) {
				// A pixel is pure when its high and low nibbles are equal; the first mismatch logs
				// one warning and ends the scan.
				if ((data[i] & 0x0F) != ((data[i] & 0xF0) >> 4)) {
					UnityEngine.Debug.Log("WARNING: using masking on a view that has non-pure colors.");
					break;
				}
			}
			validatedOnlyPure = true;
		}
	}
}
