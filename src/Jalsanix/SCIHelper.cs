/*
 * Shared static helpers and values for the interpreter. It reads little- and big-endian words from
 * streams and reads and writes words and bytes in raw byte arrays and in Reg arrays that pack two
 * bytes per Reg. It also copies memory through an ExecutionContext and scales rectangles. It holds
 * key codes, file-mode flags, resource ids, a sixteen-colour table and mutable global state:
 * SCIRect, Version, picture size and debug flags. The Reg-array helpers map a byte address to
 * element location / 2, with even addresses the low byte and odd addresses the high byte.
 */
using System.IO;
using System;
using System.Text;
using UnityEngine;

namespace Jalsanix
{
	class SCIHelper
	{
#region Constants
		public static Rectangle SCIRect;
		public static SCIVersion Version = SCIVersion.Zero;

		#region System constants

		/// <summary>
		/// Extended keys keep a scan code in the high byte and zero in the low byte, so 0x53
		/// &lt;&lt; 8 is 0x5300; plain keys such as Escape (27) keep their code in the low byte.
		/// </summary>
		public const ushort KeyDelete = 0x53 << 8;
		public const ushort KeyInsert = 0x52 << 8;
		public const ushort KeyEscape = 27;
		public const ushort KeyBackspace = 8;
		public const ushort KeyReturn = 13;
		public const ushort KeyHome = 0x47 << 8;
		public const ushort KeyUp = 0x48 << 8;
		public const ushort KeyPageUp = 0x49 << 8;
		public const ushort KeyLeft = 0x4b << 8;
		public const ushort KeyCenter = 0x4c << 8;
		public const ushort KeyRight = 0x4d << 8;
		public const ushort KeyEnd = 0x4f << 8;
		public const ushort KeyDown = 0x50 << 8;
		public const ushort KeyPageDown = 0x51 << 8;
		public const ushort KeyTab = 9;
		public const ushort KeyShiftTab = 0x0f << 8;

		/// <summary>
		/// Number pad keys share values with the navigation keys, e.g. KeyNumPad0 and KeyInsert are
		/// both 0x5200, so a switch cannot use both as case labels.
		/// </summary>
		public const ushort KeyNumPad0 = 0x52 << 8;
		public const ushort KeyNumPad1 = 0x4f << 8;
		public const ushort KeyNumPad2 = 0x50 << 8;
		public const ushort KeyNumPad3 = 0x51 << 8;
		public const ushort KeyNumPad4 = 0x4b << 8;
		public const ushort KeyNumPad5 = 0x4c << 8;
		public const ushort KeyNumPad6 = 0x4d << 8;
		public const ushort KeyNumPad7 = 0x47 << 8;
		public const ushort KeyNumPad8 = 0x48 << 8;
		public const ushort KeyNumPad9 = 0x49 << 8;

		public const ushort FileOpenFail = 0x0001;
		public const ushort FileOpenCreate = 0x0000;
		public const ushort FileCreate = 0x0002;
		public const int MainVocabResourceId = 0;
		public const int ParseTreeBranchesResourceId = 900;
		public const int SuffixVocabResourceId = 901;
		/// <summary>
		/// The alternate ids are the same numbers as the primary ones: 900 for vocab and parse tree
		/// branches, 901 for suffixes.
		/// </summary>
		public const int AltVocabResourceId = 900;
		public const int AltParseTreeBranchesResourceId = 900;
		public const int AltSuffixVocabResourceId = 901;
		#endregion

		#region Debug Vars
		public static bool GoSlow = false;
		public static bool ShowAllBits = false;
		/// <summary>
		/// Scale factor used by MagnifyRect on every coordinate and size; with the default 3, a
		/// rect at (10,5) of size 20x8 becomes (30,15) of size 60x24.
		/// </summary>
		public static int Magnifier = 3;
		#endregion
		#endregion
		#region Static Vars
		/// <summary>
		/// Sixteen-entry table of channel values on a 0-255 scale, divided down to Color's 0-1
		/// float channels.
		/// </summary>
		public static Color[] ColorRefs =
		{
			new Color(0, 0, 0, 255) / 255f,
			new Color(0, 0, 160, 255) / 255f,
			new Color(0, 160, 0, 255) / 255f,
			new Color(0, 160, 160, 255) / 255f,
			new Color(160, 0, 0, 255) / 255f,
			new Color(160, 0, 160, 255) / 255f,
			new Color(160, 80, 0, 255) / 255f,
			new Color(160, 160, 160, 255) / 255f,
			new Color(80, 80, 80, 255) / 255f,
			new Color(80, 80, 255, 255) / 255f,
			new Color(80, 255, 0, 255) / 255f,
			new Color(80, 255, 255, 255) / 255f,
			new Color(255, 80, 80, 255) / 255f,
			new Color(255, 80, 255, 255) / 255f,
			new Color(255, 255, 80, 255) / 255f,
			new Color(255, 255, 255, 255) / 255f
		};

		public static int PicWidth = 0;
		public static int PicHeight = 0;
		#endregion

		/// <summary>
		/// Little-endian: the first byte is the low byte, so bytes 0x34 0x12 give 0x1234. At end of
		/// stream ReadByte returns -1, which the casts turn into 0xFFFF rather than an error.
		/// </summary>
		public static ushort ReadWord(Stream stream)
		{
			ushort b0 = (ushort)stream.ReadByte();
			ushort b1 = (ushort)stream.ReadByte();
			return (ushort)(b0 | (b1 << 8));
		}

		// This function uses a Big Endian format, so the bytes are swapped.
		public static ushort ReadWordBE(Stream stream)
		{
			ushort b0 = (ushort)stream.ReadByte();
			ushort b1 = (ushort)stream.ReadByte();
			// Bytes 0x12 0x34 read here give 0x1234, the reverse order of ReadWord.
			return (ushort)(b1 | (b0 << 8));
		}

		/// <summary>
		/// Copies count bytes one at a time in ascending order through the context, so when the
		/// ranges overlap the destination can pick up bytes this same loop has already written.
		/// </summary>
		public static void CopyMemory(ExecutionContext context, Reg from, Reg to, ushort count)
		{
			for (int i = 0; i < count; i++)
			{
				context.SetSingle(to + i, (byte)context.GetSingle(from + i, false));
			}
		}

		/// <summary>
		/// Wraps the little-endian value as an immediate Reg; location + 1 must also lie inside the
		/// array or indexing throws.
		/// </summary>
		public static Reg ReadWord(byte[] memory, ushort location)
		{
			ushort b0 = (ushort)memory[location];
			ushort b1 = (ushort)memory[location + 1];
			return Reg.MakeImmediate((ushort)(b0 | (b1 << 8)));
		}

		/// <summary>
		/// Segment-bearing Regs are rejected because two raw bytes can hold only the 16-bit value.
		/// The low byte goes to location and the high byte to location + 1.
		/// </summary>
		public static void WriteWord(byte[] memory, ushort location, Reg value)
		{
			if (value.GetSegment() != (int)Reg.RegSegment.SegmentImmediate) throw new InvalidOperationException("Can't write non-immediate values to raw memory.");
			memory[location] = (byte)(value.Value & 0xff);
			memory[location + 1] = (byte)((value.Value & 0xff00) >> 8 );
		}

		/// <summary>
		/// Each Reg covers two bytes, so byte address 6 is element 3. Odd addresses throw rather
		/// than joining halves of two Regs.
		/// </summary>
		public static Reg ReadWord(Reg[] memory, ushort location)
		{
			if ((location % 2) != 0)
			{
				throw new System.NotImplementedException("Need to support reading words accross boundaries");
			}
			int offset = location / 2;
			return memory[offset];
		}

		/// <summary>
		/// Stores the Reg itself, segment included, at element location / 2, under the same
		/// even-address rule as reading.
		/// </summary>
		public static void WriteWord(Reg[] memory, ushort location, Reg value)
		{
			if ((location % 2) != 0)
			{
				throw new System.NotImplementedException("Need to support writing words accross boundaries");
			}
			int offset = location / 2;
			memory[offset] = value;
		}

		/// <summary>
		/// With element 3 holding 0xABCD, address 6 reads 0xCD and address 7 reads 0xAB. Only
		/// immediate Regs can be split into bytes.
		/// </summary>
		public static byte ReadByte(Reg[] memory, ushort location)
		{
			int offset = location / 2;
			if (memory[offset].GetSegment() != (int)Reg.RegSegment.SegmentImmediate) throw new InvalidOperationException("Reading byte from non-immediate values.");
			if ((location % 2) == 0)
			{
				return (byte)(memory[offset].Value & 0xff);
			}
			return (byte)((memory[offset].Value >> 8) & 0xff);
		}

		/// <summary>
		/// Builds a new immediate Reg with one byte replaced, so any segment the element had is
		/// dropped. With 0xABCD at element 3, writing 0x11 to address 7 gives 0x11CD.
		/// </summary>
		public static void WriteByte(Reg[] memory, ushort location, byte value)
		{
			int offset = location / 2;
			// Copy value.
			Reg v = Reg.MakeImmediate(memory[offset].Value);
			if ((location % 2) == 0)
			{
				v.Value = (ushort)((v.Value & 0xff00) | value);
			}
			else
			{
				v.Value = (ushort)((v.Value & 0xff) | (value << 8));
			}
			memory[offset] = v;
		}

		/// <summary>
		/// Even opcodes give 2 (word operand) and odd opcodes give 1 (byte operand), e.g. 0x36
		/// gives 2 and 0x37 gives 1.
		/// </summary>
		public static int OperandSizeFromOpcode(byte opcode)
		{
			return ((opcode & 1) == 0) ? 2 : 1;
		}

		/// <summary>
		/// Changes the caller's Rectangle in place through ref.
		/// </summary>
		public static void MagnifyRect(ref Rectangle rect)
		{
			rect.x *= Magnifier;
			rect.y *= Magnifier;
			rect.Width *= Magnifier;
			rect.Height *= Magnifier;
		}

		/// <summary>
		/// Reads the word at an absolute offset and then restores the old position, so a caller
		/// partway through parsing keeps its place. The stream must be seekable.
		/// </summary>
		public static ushort PeekWordAt(Stream stream, ushort offset)
		{
			long oldPos = stream.Position;
			stream.Position = offset;
			ushort read = ReadWord(stream);
			stream.Position = oldPos;
			return read;
		}

		/// <summary>
		/// Reads a zero-terminated string, mapping each byte straight to a char. The end of the
		/// stream (ReadByte gives -1) also ends the string.
		/// </summary>
		public static string ReadString(Stream stream)
		{
			StringBuilder builder = new StringBuilder(200);
			// A zero byte ends the loop and is consumed but not appended.
			for (int i = stream.ReadByte(); i > 0; i = stream.ReadByte())
			{
				builder.Append((char)i);
			}
			return builder.ToString();
		}
	}
}
