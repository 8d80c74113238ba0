namespace Jalsanix {
	/// <summary>
	/// The packed plane PicState draws a picture into, one uint per pixel of the screen: visual
	/// in bits 24-31, priority in 16-23, control in 8-15 and aux (the draw-enable flags of the
	/// last write) in 0-7. PicState.CopyToDisplay splits it into the four byte screens.
	/// </summary>
	class LayeredScreen {
		public uint[] pixels = new uint[SCIHelper.PicWidth * SCIHelper.PicHeight];
	}
}
