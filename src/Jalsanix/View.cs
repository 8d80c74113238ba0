/*
 * Parses a view resource: a loop count, a mirror bitmask, a skipped field, then absolute loop
 * offsets, decoding each Loop with its mirror flag.
 */
using System.IO;
using System.Collections.Generic;

namespace Jalsanix {
	class View {
		List<Loop> loops = new List<Loop>();

		public View(byte[] data, bool isVGA) : this(new MemoryStream(data), isVGA) { }
		public View(Stream stream, bool isVGA) {
			int loopCount = SCIHelper.ReadWord(stream);
			ushort mirror = SCIHelper.ReadWord(stream);
			stream.Seek(4, SeekOrigin.Current);	// skip palette offset

			long[] loopOffset = new long[loopCount];
			for (int i = 0; i < loopCount; i++) {
				loopOffset[i] = SCIHelper.ReadWord(stream);
			}

			for (int i = 0; i < loopCount; i++) {
				stream.Seek(loopOffset[i], SeekOrigin.Begin);
				// Bit i of mirror flags loop i, so 0x0005 mirrors loops 0 and 2; loops from 16
				// upward are never mirrored.
				bool mirrored = ((mirror & (1 << i)) != 0);
				loops.Add(new Loop(stream, mirrored, isVGA));
			}
		}

		public List<Loop> Loops {
			get {
				return loops;
			}
		}

	}
}
