/*
 * Holds per-screen pixel buffers and a cache that maps a foreground and background color pair to
 * anti-aliased font shades.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix {
	class DisplayBuffer {
		public Screen VisualScreen;
		public Screen PriScreen;
		public Screen ControlScreen;
		public Screen RemapScreen;
		public Screen AuxScreen;
		public Screen Display;
		public Screen Cache;

		/// <summary>
		/// The visual screen starts filled with the background color; every other buffer starts at
		/// zero.
		/// </summary>
		public DisplayBuffer(UInt16 priority, UInt16 foreground, UInt16 background) {
			VisualScreen = new Screen((byte)background);
			PriScreen = new Screen((byte)0);
			ControlScreen = new Screen((byte)0);
			RemapScreen = new Screen((byte)0);
			AuxScreen = new Screen((byte)0);
			Display = new Screen((byte)0);
			Cache = new Screen((byte)0);
		}
	}

	public class FontAntiAlias {
		private Dictionary<UInt16, byte[]> antiAliasMapping = new Dictionary<ushort, byte[]>();

		/// <summary>
		/// A backgroundIn of -1 means the background is read from the screen pixel at (x, y).
		/// </summary>
		internal byte[] GetMappingFor(Screen screen, int x, int y, byte foreground, int backgroundIn) {
			byte background = (byte)backgroundIn;
			if (backgroundIn == -1) {
				background = screen.Get(x, y);
			}
			byte[] lookup;
			// The key packs the foreground into the low four bits and the background above it;
			// foreground 15 on background 1 gives 31.
			if (!antiAliasMapping.TryGetValue((UInt16)(foreground | (background << 4)), out lookup)) {
				lookup = new byte[256];
				Color foregroundColor = PaletteHelper.g_egaColorsUnditheredLinear[foreground];
				Color backgroundColor = PaletteHelper.g_egaColorsUnditheredLinear[background];
				// Each coverage value i blends linearly from background at 0 to foreground at 255,
				// converts to gamma, then picks the nearest palette entry.
				for (int i = 0; i < 256; i++) {
					// mix 'em
					Color mixed = Color.Lerp(backgroundColor, foregroundColor, i / 255f).gamma;
					lookup[i] = PaletteHelper.FindNearestColorIndex(PaletteHelper.g_egaColorsUnditheredGamma, mixed);
				}
				// Cached, so each color pair's table is built only once.
				antiAliasMapping[(UInt16)(foreground | (background << 4))] = lookup;
			}
			return lookup;
		}
	}
}
