// A small replacement for the ClipperLib library's IntPoint: the integer point src hands to Clipper
// (which passes the work on to Clipper2).
namespace ClipperLib
{
    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(long X, long Y)
        {
            this.X = X;
            this.Y = Y;
        }
    }
}
