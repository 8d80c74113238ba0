/*
 * Loads suffix rules from a vocab resource. Each record is a string, a big-endian class word, a
 * second string and a big-endian mask word, and records are read until the byte after the current
 * position is 0xFF.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix {
	class Suffix {
		public string AltSuffix;
		public WordClass ResultClass;
		public String WordSuffix;
		public WordClass ClassMask;
	}

	class SuffixTable {
		public List<Suffix> Suffixes = new List<Suffix>();
		public SuffixTable(ResourceLoader loader, bool use900Vocab) {
			var resource = loader.GetResource(ResourceType.Vocab, use900Vocab ? 901 : 901);
			var stream = new MemoryStream(resource.DecompressedData);
			while (stream.Position < resource.DecompressedData.Length + 1) {
				if (resource.DecompressedData[(int)stream.Position + 1] == 0xff) {
					break;
				}
				var rec = new Suffix();
				rec.AltSuffix = SCIHelper.ReadString(stream);
				rec.ResultClass = (WordClass)SCIHelper.ReadWordBE(stream);
				rec.WordSuffix = SCIHelper.ReadString(stream);
				rec.ClassMask = (WordClass)SCIHelper.ReadWordBE(stream);
				// The first character of each stored string is dropped.
				rec.AltSuffix = rec.AltSuffix.Substring(1);
				rec.WordSuffix = rec.WordSuffix.Substring(1);

				Suffixes.Add(rec);
			}
		}
	}
}
