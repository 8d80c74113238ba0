/*
 * Plain value holding a start and end pair tagged with a single color byte.
 */
using UnityEngine;

namespace Jalsanix
{
	internal struct ColorRange
	{
		public int start;
		public int end;
		public byte color;

		public ColorRange( int start, int end, byte color )
		{
			this.start = start;
			this.end = end;
			this.color = color;
		}
	}
}
