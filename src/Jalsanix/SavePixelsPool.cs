namespace Jalsanix
{
    /// <summary>
    /// Lends SavePixels for the cast's under-bits and takes them back, so Animate does not
    /// allocate a new one per cel per cycle. The borrower fills it with Save.
    /// </summary>
    class SavePixelsPool
    {
        Pool<SavePixels> pool = new Pool<SavePixels>();

        public SavePixels Borrow(GraphicsSystem graphics, Rectangle rect, DrawEnable screenFlags)
        {
            return pool.BorrowTyped();
        }

        public void Return(SavePixels savePixels)
        {
            pool.Return(savePixels);
        }
    }
}
