/*
 * Holds one text resource as strings read back to back until the stream ends. GetString throws,
 * naming the resource number and index, when the index is past the end.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Jalsanix {
	class Text {
		ushort number;
		List<string> strings = new List<string>();

		public Text(ushort number, byte[] data) : this(number, new MemoryStream(data)) { }
		public Text(ushort number, Stream stream) {
			this.number = number;
			while (stream.Position < stream.Length) {
				strings.Add(SCIHelper.ReadString(stream));
			}
		}

		public string GetString(int i) {
			if (i < strings.Count) {
				return strings[i];
			} else {
				throw new InvalidOperationException("Can't find text resource ("+number+","+i+")");
			}
		}


	}
}
