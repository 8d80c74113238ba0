/*
 * Overlays falling raindrops onto a copy of the presentation buffer. Initialize reads the drop
 * count and a view resource id and scatters the drops over the screen. Each Process call then
 * stamps the view's first cel at every drop, respecting the priority screen, and moves the drops
 * down, restarting each one at the top once it passes its end row.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix
{
	internal class RainPostProcess : PostProcess
	{
		private Interpreter interpreter;
		private View view;
		private ushort amount;

		private RainDrop[] drops = new RainDrop[MaxDrops];

		const int MaxDrops = 200;

		public RainPostProcess( ushort id, Interpreter interpreter )
			: base( id )
		{
			this.interpreter = interpreter;
		}

		public override byte[] Process( byte[] presentationBuffer, DisplayBuffer display, int width, int height )
		{
			var port = interpreter.Kernel.Graphics.Port;
			Rectangle clientRect = port.GlobalClientRect;
			int bottomLimit = clientRect.Bottom - 1;
			int topLimit = clientRect.Top;

			byte[] buffer = RequestBuffer( display );
			byte[] priority = display.PriScreen.GetBytes();

			// The copy leaves the caller's buffer unchanged, and the returned array is the shared
			// scratch buffer from RequestBuffer.
			System.Buffer.BlockCopy( presentationBuffer, 0, buffer, 0, buffer.Length );

			var cel = view.Loops[0].Cels[0];
			var pixels = cel.data;
			byte transparent = cel.TransparentColor;

			int w = cel.Width;
			int h = cel.Height;

			for ( ushort i = 0; i < amount; ++i )
			{
				int y = drops[i].y;
				int x = drops[i].x;
				byte priorityLocal = drops[i].priority;

				for ( int yi = 0; yi < h; yi++ )
				{
					int yh = yi + y;
					// Rows wrap with yh % height, but rows outside the port's client rectangle are
					// skipped before any write.
					int ya = width * ( yh % height );

					if ( yh < bottomLimit && yh >= topLimit )
					{
						for ( int xi = 0; xi < w; ++xi )
						{
							// Columns wrap around the right edge, so on a 320-wide buffer a drop
							// at x = 318 continues at columns 0, 1 and so on.
							int dx = ( xi + x ) % width;

							byte srcPixel = pixels[xi + yi * w];

							if ( srcPixel != transparent )
							{
								int di = ya + dx;

								// A pixel is drawn only where the priority screen value is at or
								// below the drop's priority, so higher-priority scenery hides the
								// rain.
								if ( priority[di] <= priorityLocal )
								{
									// Only the low nibble is replaced, taken from the cel pixel,
									// while the existing byte's high nibble is kept.
									buffer[di] = (byte)( ( buffer[di] & 240 ) | ( srcPixel & 15 ) );
								}
							}
						}
					}
				}

				// With yStep 3 and yFinal 35, a drop starting at y = 0 reaches 36 after 12 frames
				// and is then respawned at the top.
				drops[i].y += drops[i].yStep;

				if ( drops[i].y >= drops[i].yFinal )
				{
					InitDrop( i, true );
				}
			}

			return buffer;
		}

		private void InitDrop( int index, bool atTop )
		{
			// Integer Random.Range excludes its upper bound, so yFinal falls in 35..199. The
			// drop's priority comes from that end row and is capped at 14.
			drops[index].x = (short)Random.Range( 0, SCIHelper.PicWidth );
			drops[index].y = (short)( atTop ? 0 : Random.Range( 0, SCIHelper.PicHeight ) );
			drops[index].yFinal = (short)Random.Range( 35, MaxDrops );

			drops[index].priority = (byte)interpreter.Kernel.Graphics.PriorityFromYCoord( drops[index].yFinal );
			drops[index].priority = (byte)Mathf.Min( 14, drops[index].priority );
			drops[index].yStep = 3;
		}

		private struct RainDrop
		{
			public short x;
			public short y;
			public short yStep;
			public short yFinal;
			public byte priority;
		}

		public override void Initialize( List<Reg> args )
		{
			// args[2] is the drop count, capped at 200 so it fits the fixed drops array; a request
			// of 500 gives 200. args[3] is the view id, and Process reads that view, so Initialize
			// must run first.
			amount = args[2].GetImmediate( null );
			amount = (ushort)Mathf.Min( MaxDrops, amount );

			ushort resourceId = args[3].GetImmediate( null );
			view = (View)interpreter.LoadResource( ResourceType.View, resourceId );

			for ( ushort i = 0; i < amount; ++i )
			{
				InitDrop( i, false );
			}
		}
	}
}
