/*
 * Builds the parser's dictionary from vocab 0, or from vocab 900 when vocab 0 is missing, which is
 * reported through use900Vocab. Each word record yields a string plus a 24-bit value split into a
 * 12-bit group and a 12-bit class. Each group's class is the OR of its words' classes, and lookups
 * go from word to group, and from group to class or to its first word.
 */
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace Jalsanix {
	class WordTable {
		List<string>[] groups = new List<string>[0x1000];
		WordClass[] classes = new WordClass[0x1000];
		Dictionary<string, int> wordToGroup = new Dictionary<string, int>();

		public WordTable(ResourceLoader loader, out bool use900Vocab) {
			use900Vocab = false;
			var resource = loader.GetResource(ResourceType.Vocab, 0);
			if (resource == null) {
				use900Vocab = true;
				resource = loader.GetResource(ResourceType.Vocab, 900);
			}
			var stream = new MemoryStream(resource.DecompressedData);
			// Word records start 52 bytes in; the bytes before them are not read here.
			stream.Seek(52, SeekOrigin.Current);

			var sb = new StringBuilder(1000);
			var words = new List<string>();

			while (stream.Position < stream.Length) {
				words.Add(ReadWord(stream, sb));
			}
			AllWords = words.ToArray();
		}

		public string[] AllWords { get; private set; }

		private string ReadWord(Stream stream, StringBuilder sb) {
			int byteCount = stream.ReadByte();
			// Words are prefix-compressed: the first byte says how many characters to keep from
			// the previous word still in sb, and the last new character has bit 0x80 set. After
			// "look", a count of 2 followed by c and k|0x80 gives "lock".
			int i = byteCount;
			char c = (char)stream.ReadByte();

			while (true) {
				if (i < sb.Length) {
					sb[i] = (char)(c & 0x7f);
				} else {
					sb.Append((char)(c & 0x7f));
				}
				++i;
				if ((c & 0x80) != 0) {
					break;
				}
				c = (char)stream.ReadByte();
			}

			string word = sb.ToString(0, i);

			uint classAndGroup = 0;
			byte high = (byte)stream.ReadByte();
			classAndGroup |= (uint)high << 16;
			byte mid = (byte)stream.ReadByte();
			classAndGroup |= (uint)mid << 8;
			byte low = (byte)stream.ReadByte();
			classAndGroup |= low;
			// Bytes 0x01 0x23 0x45 form 0x012345, giving group 0x345 and class 0x012.
			uint wordGroup = classAndGroup & 0x0fff;
			uint wordClass = (classAndGroup & 0xfff000) >> 12;
			AddToGroup((int)wordGroup, word, (WordClass)wordClass);
			return word;
		}

		void AddToGroup(int group, string s, WordClass wordClass) {
			if (groups[group] == null) {
				groups[group] = new List<string>();
				classes[group] = wordClass;
			} else {
				classes[group] |= wordClass;
			}

			wordToGroup[s] = group;
			groups[group].Add(s);
		}

		public WordClass GetWordClass(string word) {
			var result = WordClass.None;
			int wordGroup;
			if (wordToGroup.TryGetValue(word, out wordGroup)) {
				result = GetWordClass(wordGroup);
			}
			return result;
		}

		public WordClass GetWordClass(int wordGroup) {
			return classes[wordGroup];
		}

		public int GetWordGroup(string s) {
			// Empty strings and strings starting with a digit are never looked up.
			if (s.Length == 0 || char.IsDigit(s[0])) {
				return -1;
			}

			int wordGroup;
			if (wordToGroup.TryGetValue(s, out wordGroup)) {
				return wordGroup;
			} else {
				return -1;
			}
		}

		public string GetStringForGroup(int group) {
			if (group >= groups.Length) {
				return "--OOB--";
			}
			if (groups[group] == null) {
				return "-invalid word-";
			}
			return groups[group][0];
		}

		public bool IsClassOfType(int group, WordClass wordClass) {
			bool result = false;
			if (group < groups.Length) {
				result = ((int)wordClass & (int)classes[group]) != 0;
			}
			return result;
		}

		public bool ShouldSemanticReferenceComeFirst(int group) {
			return !IsClassOfType(group, WordClass.IndicativeVerb | WordClass.ImperativeVerb);
		}
	}
}
