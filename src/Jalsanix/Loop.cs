/*
 * Reads one loop of a view: a cel count, a skipped word, then absolute cel offsets, seeking to
 * each one to decode a Cel.
 */
using System.IO;
using System.Collections.Generic;

namespace Jalsanix {
	class Loop {
		List<Cel> cels = new List<Cel>();
		public Loop(Stream stream, bool mirrored, bool isVGA) {
			int celCount = SCIHelper.ReadWord(stream);
			stream.Seek(2, SeekOrigin.Current);	// skip bypass

			// An empty loop gets one blank cel, so Cels is never empty.
			if (celCount == 0) {
				cels.Add(new Cel());
			} else {
				long[] celOffset = new long[celCount];
				for (int i = 0; i < celCount; ++i) {
					celOffset[i] = SCIHelper.ReadWord(stream);
				}

				for (int i = 0; i < celCount; ++i) {
					stream.Seek(celOffset[i], SeekOrigin.Begin);
					cels.Add(new Cel(stream, mirrored, isVGA));
				}
			}
		}

		public List<Cel> Cels {
			get {
				return cels;
			}
		}
	}
}
