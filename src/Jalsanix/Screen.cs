namespace Jalsanix {
	/// <summary>
	/// One palette-indexed byte plane of SCIHelper.PicWidth x SCIHelper.PicHeight, stored row by
	/// row: the byte for (x, y) is at y * Width + x.
	/// </summary>
	class Screen {
		byte[] bytes;

		public Screen() : this(0) {
		}

		public Screen(byte fill) {
			Width = SCIHelper.PicWidth;
			Height = SCIHelper.PicHeight;
			bytes = new byte[Width * Height];
			Fill(fill);
		}

		public int Width { get; }
		public int Height { get; }

		/// <summary>
		/// The backing array itself, not a copy.
		/// </summary>
		public byte[] GetBytes() {
			return bytes;
		}

		public void CopyFrom(Screen other) {
			System.Buffer.BlockCopy(other.bytes, 0, bytes, 0, bytes.Length);
		}

		public void Fill(byte value) {
			for (int i = 0; i < bytes.Length; i++) {
				bytes[i] = value;
			}
		}

		public byte Get(int x, int y) {
			return bytes[y * Width + x];
		}

		/// <summary>
		/// Writes only when (x, y) lies on the screen.
		/// </summary>
		public void SafeSet(int x, int y, byte value) {
			if (x >= 0 && x < Width && y >= 0 && y < Height) {
				bytes[y * Width + x] = value;
			}
		}
	}
}
