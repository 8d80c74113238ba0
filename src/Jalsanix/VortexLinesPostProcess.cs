using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix
{
	/// <summary>
	/// Draws lines that spiral out from the centre of the current port and turn around it, over
	/// a copy of the presented frame.
	/// </summary>
	internal class VortexLinesPostProcess : PostProcess
	{
		private Interpreter interpreter;
		private ushort lineCount;
		private byte color;
		private float angle;

		// How far (in radians) a line turns between the centre and its outer end.
		const float Twist = Mathf.PI;
		// Radians per second.
		const float Speed = 1.5f;

		public VortexLinesPostProcess( ushort id, Interpreter interpreter )
			: base( id )
		{
			this.interpreter = interpreter;
		}

		public override byte[] Process( byte[] presentationBuffer, DisplayBuffer display, int width, int height )
		{
			Rectangle clientRect = interpreter.Kernel.Graphics.Port.GlobalClientRect;
			float xCenter = ( clientRect.Left + clientRect.Right ) / 2f;
			float yCenter = ( clientRect.Top + clientRect.Bottom ) / 2f;
			int radius = Mathf.Min( clientRect.Width, clientRect.Height ) / 2;

			byte[] buffer = RequestBuffer( display );

			// Works on a copy so the presentation buffer stays unmodified.
			System.Buffer.BlockCopy( presentationBuffer, 0, buffer, 0, buffer.Length );

			for ( int i = 0; i < lineCount; ++i )
			{
				float lineAngle = angle + i * 2 * Mathf.PI / lineCount;
				for ( int r = 0; r < radius; ++r )
				{
					float a = lineAngle + Twist * r / radius;
					int x = (int)( xCenter + Mathf.Cos( a ) * r );
					int y = (int)( yCenter + Mathf.Sin( a ) * r );
					if ( clientRect.Contains( x, y ) )
					{
						int di = x + y * width;
						// Replaces the low colour nibble only, as the rain does.
						buffer[di] = (byte)( ( buffer[di] & 240 ) | ( color & 15 ) );
					}
				}
			}

			angle += Speed * Time.deltaTime;

			return buffer;
		}

		public override void Initialize( List<Reg> args )
		{
			lineCount = args[2].GetImmediate( null );
			color = (byte)args[3].GetImmediate( null );
			angle = 0;
		}
	}
}
