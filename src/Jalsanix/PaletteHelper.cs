/*
 * Builds color tables for a 16-color EGA palette and a fast nearest-color lookup into them.
 * SetupColors blends every ordered pair of the 16 base colors half and half in linear space. This
 * gives a 256-entry table in linear and gamma form, plus a 136-entry table of unordered pairs.
 * PrepareColorLookups then splits each channel into buckets and precomputes, for every red, green
 * and blue bucket combination, the nearest entry of the 256-entry gamma table. Initialize must run
 * before GetLinearColor or QuickLookup, which only read these static arrays.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix
{
	public static class PaletteHelper
	{
		public static Color[] g_egaColors =
		{
			new Color( 0.00f, 0.00f, 0.00f, 1.0f ),	new Color( 0.00f, 0.00f, 0.63f, 1.0f ),
			new Color( 0.00f, 0.63f, 0.00f, 1.0f ), new Color( 0.00f, 0.63f, 0.63f, 1.0f ),
			new Color( 0.63f, 0.00f, 0.00f, 1.0f ), new Color( 0.63f, 0.00f, 0.63f, 1.0f ),
			new Color( 0.63f, 0.31f, 0.00f, 1.0f ), new Color( 0.63f, 0.63f, 0.63f, 1.0f ),
			new Color( 0.31f, 0.31f, 0.31f, 1.0f ), new Color( 0.31f, 0.31f, 1.00f, 1.0f ),
			new Color( 0.00f, 1.00f, 0.31f, 1.0f ), new Color( 0.31f, 1.00f, 1.00f, 1.0f ),
			new Color( 1.00f, 0.31f, 0.31f, 1.0f ), new Color( 1.00f, 0.31f, 1.00f, 1.0f ),
			new Color( 1.00f, 1.00f, 0.31f, 1.0f ), new Color( 1.00f, 1.00f, 1.00f, 1.0f ),
		};

		public static Color[] g_egaColorsUnditheredGamma = new Color[256];
		public static Color[] g_egaColorsUnditheredLinear = new Color[256];
		private static Color[] g_egaColorsUnditheredCompact = new Color[136];
		private static byte[] g_egaColorsUnditheredCompactRemap = new byte[136];
		public static Color[] g_egaColorsUnditheredCompactGamma = new Color[136];

		/// <summary>
		/// Linear search by squared RGB distance that ignores alpha. On ties the earliest index
		/// wins, and an empty array returns 0. The result is cast to byte, so it suits tables of at
		/// most 256 entries.
		/// </summary>
		public static byte FindNearestColorIndex( Color[] colors, Color color )
		{
			int nearestIndex = 0;
			float nearestDistance = float.MaxValue;
			for ( int i = 0; i < colors.Length; ++i )
			{
				Color diff = colors[i] - color;
				float distance = ( diff.r * diff.r ) + ( diff.b * diff.b ) + ( diff.g * diff.g );
				if ( distance < nearestDistance )
				{
					nearestIndex = i;
					nearestDistance = distance;
				}
			}
			return (byte)nearestIndex;
		}

		/// <summary>
		/// Reads the table filled by SetupColors, and any byte is a valid index into its 256
		/// entries.
		/// </summary>
		public static Color GetLinearColor( byte b )
		{
			return g_egaColorsUnditheredLinear[b];
		}

		/// <summary>
		/// Entry i blends fore color i &gt;&gt; 4 with back color i &amp; 0xF, so 0x1E mixes base
		/// colors 1 and 14. The 50/50 Lerp is done on linear values before converting back to
		/// gamma.
		/// </summary>
		private static void SetupColors()
		{
			for ( int i = 0; i < 256; ++i )
			{
				int backColor = i & 0xF;
				int foreColor = ( i & 0xF0 ) >> 4;

				Color fgUC = g_egaColors[foreColor];
				Color bgUC = g_egaColors[backColor];

				var blendedColor = Color.Lerp( fgUC.linear, bgUC.linear, 0.5f );
				g_egaColorsUnditheredLinear[i] = blendedColor;

				g_egaColorsUnditheredGamma[i] = blendedColor.gamma;
			}

			// The compact table keeps only pairs with fi >= bi, giving 16+15+...+1 = 136 entries.
			// The remap array records the matching 256-table index bi*16+fi, so bi=1, fi=14 gives
			// 30.
			byte colorIndex = 0;
			for ( int bi = 0; bi < 16; ++bi )
			{
				for ( int fi = bi; fi < 16; ++fi )
				{
					var fgUC = g_egaColors[bi];
					var bgUC = g_egaColors[fi];

					var blended = Color.Lerp( fgUC.linear, bgUC.linear, 0.5f );
					g_egaColorsUnditheredCompact[colorIndex] = blended;					

					g_egaColorsUnditheredCompactGamma[colorIndex] = blended.gamma;
					g_egaColorsUnditheredCompactRemap[colorIndex] = (byte)( bi * 16 + fi );

					colorIndex++;
				}
			}
		}

		/// <summary>
		/// Maps a 0-255 channel value to its bucket and is filled by PrepareColorLookups.
		/// </summary>
		static byte[] componentToBucket = new byte[256];

		/// <summary>
		/// Offsets added to the evenly spaced boundaries i/15. Entries 0 and 15 are zero, so the
		/// boundaries still run from 0 to 1.
		/// </summary>
		static float[] evenAdjustments = new float[]
		{
			0f, 
			0.02352941f,
			0.01568628f,
			0.0f,
			-0.01176471f,
			-0.007843138f,
			0.003921569f,
			0.01176471f,
			0.007843138f,
			0.01568628f,
			0.02352941f,
			0.01176471f,
			-0.01176471f,
			0.03921569f,
			0f,
			0
		};

		const int BucketCount = 16;

		static int bucketCount;
		static byte[] bucketsToIndex;

		private static void PrepareColorLookups( int evenSlots, float[] adjustments )
		{
			Color[] table = g_egaColorsUnditheredGamma;

			var subset = new HashSet<float>();
			for ( int i = 0; i < table.Length; ++i )
			{
				subset.Add( table[i].r );
			}
			var sorted = new float[subset.Count];
			subset.CopyTo( sorted );
			System.Array.Sort( sorted );

			// With 16 slots, boundary i is i/15 plus its adjustment. Boundary 1 is 0.0667 + 0.0235
			// ≈ 0.090 and boundary 2 is 0.133 + 0.0157 ≈ 0.149.
			float[] boundaries = new float[evenSlots];
			for ( int i = 0; i < boundaries.Length; ++i )
			{
				boundaries[i] = (float)i / (float)( boundaries.Length - 1 );
				boundaries[i] = boundaries[i] + adjustments[i];
			}

			int bucket = 0;

			// The boundaries rise, so one forward-moving bucket counter is enough: value 20
			// (0.078) stays in bucket 0, while value 30 (0.118) passes 0.090 and lands in bucket
			// 1. The last boundary is exactly 1, so value 255 stops at bucket 14 and never reads
			// past the array.
			for ( int i = 0; i < 256; ++i )
			{
				float componentFraction = i / 255f;
				while ( componentFraction > boundaries[bucket + 1] )
				{
					bucket++;
				}
				componentToBucket[i] = (byte)bucket;
			}

			// 16 boundaries give 15 buckets per channel, so the cube holds 15^3 = 3375 entries.
			bucketCount = boundaries.Length - 1;

			bucketsToIndex = new byte[bucketCount * bucketCount * bucketCount];

			for ( int ri = 0; ri < bucketCount; ++ri )
			{
				// Each cell is represented by the midpoint of its bucket on every channel and
				// matched against the gamma table. In the layout, red varies fastest, then green,
				// then blue.
				float r = ( boundaries[ri] + boundaries[ri + 1] ) * 0.5f;
				for ( int gi = 0; gi < bucketCount; ++gi )
				{
					float g = ( boundaries[gi] + boundaries[gi + 1] ) * 0.5f;
					for ( int bi = 0; bi < bucketCount; ++bi )
					{
						float b = ( boundaries[bi] + boundaries[bi + 1] ) * 0.5f;
						Color c = new Color( r, g, b );
						int colorIndex = FindNearestColorIndex( table, c );

						bucketsToIndex[ri + gi * bucketCount + bi * bucketCount * bucketCount] = (byte)colorIndex;
					}
				}
			}
		}

		public static void Initialize()
		{
			// SetupColors must run first because the lookup build reads the gamma table it fills.
			SetupColors();
			PrepareColorLookups( BucketCount, evenAdjustments );
		}

		/// <summary>
		/// Channels must lie in 0..1, since RoundToInt(c*255) indexes a 256-entry array. The result
		/// indexes the 256-entry blended tables, not the 16 base colors.
		/// </summary>
		public static byte QuickLookup( Color color )
		{
			int r = componentToBucket[Mathf.RoundToInt( color.r * 255f )];
			int g = componentToBucket[Mathf.RoundToInt( color.g * 255f )];
			int b = componentToBucket[Mathf.RoundToInt( color.b * 255f )];

			return bucketsToIndex[r + g * bucketCount + b * bucketCount * bucketCount];
		}
	}
}
