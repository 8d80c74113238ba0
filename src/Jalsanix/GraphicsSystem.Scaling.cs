using UnityEngine;

namespace Jalsanix
{
    partial class GraphicsSystem
    {
        /// <summary>
        /// Where a cel drawn at scale percent (100 = actual size) lands when its placement point
        /// is put at (x, y). The anchor is the centre of that pixel, and rectF covers the whole
        /// padded mip cel (what DrawFromMipMap samples over) scaled about the anchor, so the cel's
        /// placement point keeps the anchor whatever the scale. At 100 the rect starts where an
        /// unscaled draw starts: left = x + XPlacement - Width / 2, top = y + YPlacement + 1 - Height.
        /// </summary>
        public void GetScaledDimensions(int scale, Cel cel, int x, int y, out Rect rectF, out Vector2 anchorF)
        {
            float width, height, xPlacement, yPlacement;
            CalcScaledCelSize(GetMipChain(cel), scale, out width, out height, out xPlacement, out yPlacement);

            anchorF = new Vector2(x + PixelCenter, y + PixelCenter);

            // The placements count from the bottom centre like a cel's, with the one-pixel step
            // from the anchor row to the bottom edge scaled as well.
            float left = anchorF.x + xPlacement - width / 2.0f;
            float top = anchorF.y + yPlacement + scale / 100.0f - height;
            rectF = new Rect(left, top, width, height);
        }
    }
}
