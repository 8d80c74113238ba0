using UnityEngine;

namespace Jalsanix {
	/// <summary>
	/// An SCI0 cursor resource: LE16 hotspot x, LE16 hotspot y, then 16 LE16 rows of the
	/// transparency mask and 16 LE16 rows of the colour mask, the high bit leftmost. A pixel with
	/// transparency 0 is black (colour 0) or white (colour 1); with transparency 1 it is clear
	/// (colour 0) or grey (colour 1).
	/// </summary>
	class Cursor {
		const int Size = 16;
		const byte Clear = 0xFF;
		static readonly byte[] Colors = { 0, 15, Clear, 7 };

		public Cursor(byte[] data) {
			Cel = new Cel();
			// The hotspot as the host wants it: pixels from the top-left.
			Cel.XPlacement = (short)(data[0] | (data[1] << 8));
			Cel.YPlacement = (short)(data[2] | (data[3] << 8));

			// Texture rows go bottom to top.
			Color[] pixels = new Color[Size * Size];
			for (int y = 0; y < Size; y++) {
				int mask = data[4 + y * 2] | (data[5 + y * 2] << 8);
				int color = data[4 + Size * 2 + y * 2] | (data[5 + Size * 2 + y * 2] << 8);
				for (int x = 0; x < Size; x++) {
					int bit = 0x8000 >> x;
					byte c = Colors[((mask & bit) != 0 ? 2 : 0) | ((color & bit) != 0 ? 1 : 0)];
					pixels[(Size - 1 - y) * Size + x] = c == Clear ? new Color(0, 0, 0, 0) : PaletteHelper.g_egaColors[c];
				}
			}
			Texture = new Texture2D(Size, Size, TextureFormat.ARGB32, false, false);
			Texture.SetPixels(pixels);
			Texture.Apply();
		}

		public Texture2D Texture { get; }

		/// <summary>
		/// The hotspot, in XPlacement and YPlacement.
		/// </summary>
		public Cel Cel { get; }
	}
}
