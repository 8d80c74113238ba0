/*
 * Snapshots an accessor's signal, view, loop, cel and priority under an index. Reset refills an
 * existing entry the same way the constructor does: it clears the cel rectangle and both flags,
 * and leaves celRectF as it is.
 */
using System;
using UnityEngine;

namespace Jalsanix
{
	internal class AnimateEntry
	{
		//extra stuff
		public int Index;
		public bool MarkForRemoval;
		

		public Accessor accessor;
		public Rectangle celRect;
		public UnityEngine.Rect celRectF;
		public bool showBitsFlag;

		public SignalBits signal;
		public ushort view, loop, cel;
		public short priority;

		public AnimateEntry(Accessor accessor, int index)
		{
			this.Reset(accessor, index);
		}

		public void Reset(Accessor accessor, int index)
		{
			this.Index = index;
			this.accessor = accessor;
			this.showBitsFlag = false;
			this.celRect = default(Rectangle);
			this.signal = accessor.signal;
			this.view = accessor.view;
			this.cel = accessor.cel;
			this.priority = accessor.priority;
			this.loop = accessor.loop;
			this.MarkForRemoval = false;
		}
	}
}
