/*
 * Keeps a numbered list of names with a reverse lookup from name to number. Load fills it from an
 * offset table, and SetStrings fills it from any sequence.
 */
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace Jalsanix {
	class VocabWithNames {
		List<string> strings = new List<string>();
		Dictionary<string, ushort> stringToNumber = new Dictionary<string, ushort>();

		public VocabWithNames() {
		}

		public void Load(Stream stream, bool countIsMaxIndex = false) {
			int size = SCIHelper.ReadWord(stream);
			if (countIsMaxIndex) { // vocab 999 has maximum index and not count
				++size;
			}

			for (int i = 0; i < size; ++i) {
				// Each entry is an absolute offset to a word-length-prefixed string stored one
				// byte per char. The table position is restored afterwards so the next offset can
				// be read.
				long offset = SCIHelper.ReadWord(stream);
				long filePosBackup = stream.Position;
				stream.Seek(offset, SeekOrigin.Begin);
				int stringLength = SCIHelper.ReadWord(stream);
				StringBuilder sb = new StringBuilder(100);
				while (stringLength > 0) {
					sb.Append((char)stream.ReadByte());
					--stringLength;
				}

				string selectorStr = sb.ToString();
				// Numbers continue from strings.Count. A repeated name keeps its last number in
				// the lookup, while the list holds every copy.
				stringToNumber[selectorStr] = (ushort)strings.Count;
				strings.Add(selectorStr);
				stream.Position = filePosBackup;
			}
		}

		protected void SetStrings(IEnumerable<string> source) {
			ushort i = 0;
			foreach (var item in source) {
				strings.Add(item);
				stringToNumber[item] = i;
				++i;
			}
		}

		public List<string> Strings {
			get {
				return strings;
			}
		}

		public bool GetNumber(string lookup, out ushort number) {
			return stringToNumber.TryGetValue(lookup, out number);
		}
	}
}
