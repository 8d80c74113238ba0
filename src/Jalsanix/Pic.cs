using System;
using System.Diagnostics;

namespace Jalsanix {
	/// <summary>
	/// An SCI0 picture resource: a stream of vector opcodes (F0-FF) with their operand bytes.
	/// Draw replays it through the PicState primitives; the pen, palettes and pattern settings
	/// live in the PicState, so a picture drawn over another one continues from its state.
	/// </summary>
	class Pic {
		byte[] data;
		int position;
		static long lastRenderPicTime;

		const byte FirstOpcode = 0xF0;

		public Pic(byte[] data) {
			this.data = data;
		}

		/// <summary>
		/// Stopwatch ticks the last Draw took, the same unit as the interpreter's update counter.
		/// </summary>
		public static long GetLastRenderPicTime() {
			return lastRenderPicTime;
		}

		/// <summary>
		/// Rewinds the opcode reader to the start of the resource.
		/// </summary>
		public void Rewind() {
			position = 0;
		}

		public void Draw(ref PicState state) {
			Stopwatch sw = Stopwatch.StartNew();
			state.SetPicDimensions(320, 200);

			int x, y, x2, y2;
			bool done = false;
			while (!done && position < data.Length) {
				byte opcode = data[position++];
				switch (opcode) {
				case 0xF0: // set visual colour
					state.SetPaletteIndexOffset(data[position++]);
					state.dwDrawEnable |= DrawEnable.Visual;
					break;
				case 0xF1: // visual off
					state.dwDrawEnable &= ~DrawEnable.Visual;
					break;
				case 0xF2: // set priority
					state.bPriorityValue = (byte)(data[position++] & 0x0F);
					state.dwDrawEnable |= DrawEnable.Priority;
					break;
				case 0xF3: // priority off
					state.dwDrawEnable &= ~DrawEnable.Priority;
					break;
				case 0xF4: // relative short patterns
				case 0xFD: // relative medium patterns
					ReadTexture(ref state);
					ReadAbsolute(out x, out y);
					state.DrawPattern((ushort)x, (ushort)y);
					while (IsOperand()) {
						ReadTexture(ref state);
						ReadRelative(opcode == 0xFD, ref x, ref y);
						state.DrawPattern((ushort)x, (ushort)y);
					}
					break;
				case 0xF5: // relative medium lines
				case 0xF7: // relative short lines
					ReadAbsolute(out x, out y);
					while (IsOperand()) {
						x2 = x;
						y2 = y;
						ReadRelative(opcode == 0xF5, ref x2, ref y2);
						state.PlotLine((ushort)x, (ushort)y, (ushort)x2, (ushort)y2);
						x = x2;
						y = y2;
					}
					break;
				case 0xF6: // absolute lines
					ReadAbsolute(out x, out y);
					while (IsOperand()) {
						ReadAbsolute(out x2, out y2);
						state.PlotLine((ushort)x, (ushort)y, (ushort)x2, (ushort)y2);
						x = x2;
						y = y2;
					}
					break;
				case 0xF8: // fill
					while (IsOperand()) {
						ReadAbsolute(out x, out y);
						state.DitherFill((ushort)x, (ushort)y);
					}
					break;
				case 0xF9: // set pattern: size in bits 0-2, 0x10 rectangle, 0x20 textured
					state.bPatternCode = data[position++];
					state.bPatternSize = (byte)(state.bPatternCode & 0x07);
					break;
				case 0xFA: // absolute patterns
					while (IsOperand()) {
						ReadTexture(ref state);
						ReadAbsolute(out x, out y);
						state.DrawPattern((ushort)x, (ushort)y);
					}
					break;
				case 0xFB: // set control
					state.bControlValue = (byte)(data[position++] & 0x0F);
					state.dwDrawEnable |= DrawEnable.Control;
					break;
				case 0xFC: // control off
					state.dwDrawEnable &= ~DrawEnable.Control;
					break;
				case 0xFE:
					DrawExtended(ref state);
					break;
				case 0xFF: // end
					done = true;
					break;
				default:
					throw new InvalidOperationException(string.Format("Pic: 0x{0:x2} at offset {1} is not an opcode", opcode, position - 1));
				}
			}

			state.Commit();
			sw.Stop();
			lastRenderPicTime = sw.ElapsedTicks;
		}

		void DrawExtended(ref PicState state) {
			byte subOpcode = data[position++];
			switch (subOpcode) {
			case 0x00: // set palette entries: pairs of (palette * 40 + entry, colour)
				while (IsOperand()) {
					byte index = data[position++];
					state.SetPaletteEntry((byte)(index / 40), (byte)(index % 40), data[position++]);
				}
				break;
			case 0x01: // set a whole palette: palette number, then 40 colours
				byte palette = data[position++];
				for (byte i = 0; i < 40; i++) {
					state.SetPaletteEntry(palette, i, data[position++]);
				}
				break;
			case 0x02: // mono palette: 41 bytes
				position += 41;
				break;
			case 0x03: // mono visual: 1 byte
			case 0x05: // mono priority: 1 byte
				position += 1;
				break;
			case 0x04: // mono visual off
			case 0x06: // mono priority off
				break;
			case 0x07: // embedded view: absolute point, word size, then the cel; not drawn here
				int x, y;
				ReadAbsolute(out x, out y);
				int size = data[position] | (data[position + 1] << 8);
				position += 2 + size;
				break;
			case 0x08: // priority bands: 14 bytes of band tops, which PicState has no place for
				position += 14;
				break;
			default:
				throw new InvalidOperationException(string.Format("Pic: unknown extended opcode 0x{0:x2} at offset {1}", subOpcode, position - 1));
			}
		}

		bool IsOperand() {
			return position < data.Length && data[position] < FirstOpcode;
		}

		void ReadTexture(ref PicState state) {
			if ((state.bPatternCode & 0x20) != 0) {
				state.bPatternNR = (byte)(data[position++] >> 1);
			}
		}

		/// <summary>
		/// Three bytes: the high nibble of the first holds x bits 8-11 and the low nibble y bits
		/// 8-11; then the low bytes of x and y.
		/// </summary>
		void ReadAbsolute(out int x, out int y) {
			byte high = data[position++];
			x = ((high & 0xF0) << 4) | data[position++];
			y = ((high & 0x0F) << 8) | data[position++];
		}

		void ReadRelative(bool medium, ref int x, ref int y) {
			if (medium)
				ReadRelativeMedium(ref x, ref y);
			else
				ReadRelativeShort(ref x, ref y);
		}

		/// <summary>
		/// One byte: bits 4-6 are the x delta (0x80 makes it negative), bits 0-2 the y delta (0x08
		/// makes it negative).
		/// </summary>
		void ReadRelativeShort(ref int x, ref int y) {
			byte delta = data[position++];
			if ((delta & 0x80) != 0)
				x -= (delta >> 4) & 0x07;
			else
				x += delta >> 4;
			if ((delta & 0x08) != 0)
				y -= delta & 0x07;
			else
				y += delta & 0x07;
		}

		/// <summary>
		/// Two bytes: the y delta (0x80 makes the low 7 bits negative), then the x delta as a
		/// signed byte.
		/// </summary>
		void ReadRelativeMedium(ref int x, ref int y) {
			byte deltaY = data[position++];
			if ((deltaY & 0x80) != 0)
				y -= deltaY & 0x7F;
			else
				y += deltaY;
			x += (sbyte)data[position++];
		}
	}
}
