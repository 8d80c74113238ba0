/*
 * Base for screen effects that turn a presentation buffer into a processed one, configured from
 * Reg arguments through Initialize.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix
{
	internal abstract class PostProcess
	{
		public abstract byte[] Process( byte[] presentationBuffer, DisplayBuffer display, int width, int height );

		public abstract void Initialize( List<Reg> args );

		public PostProcess( ushort id )
		{
			Id = id;
		}

		public ushort Id { get; private set; }
		public bool Enabled;

		private byte[] buffer;

		/// <summary>
		/// Reuses one array per instance and reallocates only when the visual screen's pixel count
		/// changes.
		/// </summary>
		protected byte[] RequestBuffer( DisplayBuffer display )
		{
			int count = display.VisualScreen.Width * display.VisualScreen.Height;
			if ( buffer == null || buffer.Length != count )
			{
				buffer = new byte[count];
			}
			return buffer;
		}
	}

}
