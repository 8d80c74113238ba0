/*
 * Plain data holder pairing a Pic with a clear flag and animation, palette and number values.
 */
namespace Jalsanix
{
	internal class DrawPicCommand
	{
		public Pic Pic;
		public bool ClearScreen;
		public int Animation;
		public int DefaultPalette;
		public ushort Number;
	};
}
