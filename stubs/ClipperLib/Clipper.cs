// A small replacement for the ClipperLib library's Clipper: only the members src calls, handing the
// work to Clipper2 (Clipper2Lib).
using System.Collections.Generic;
using Clipper2Lib;

namespace ClipperLib
{
    public class Clipper
    {
        private readonly Paths64 subject = new Paths64();
        private readonly Paths64 clip = new Paths64();

        /// <summary>
        /// src adds closed paths only, so closed is not looked at.
        /// </summary>
        public void AddPath(List<IntPoint> path, PolyType polyType, bool closed)
        {
            var path64 = new Path64(path.Count);
            foreach (var p in path)
            {
                path64.Add(new Point64(p.X, p.Y));
            }
            (polyType == PolyType.ptSubject ? subject : clip).Add(path64);
        }

        /// <summary>
        /// Clipper2 takes one fill rule for both sides, so each side is first unioned under its own
        /// rule; the unions come out with outer rings positive and holes negative, so NonZero then
        /// clips them. Outer rings of the solution are positive (clockwise with y down).
        /// </summary>
        public void Execute(ClipType clipType, List<List<IntPoint>> solution, PolyFillType subjFillType, PolyFillType clipFillType)
        {
            // PolyFillType has FillRule's order; ClipType lacks Clipper2's NoClip at 0.
            var result = Clipper2Lib.Clipper.BooleanOp(
                (Clipper2Lib.ClipType)(clipType + 1),
                Clipper2Lib.Clipper.Union(subject, (FillRule)subjFillType),
                Clipper2Lib.Clipper.Union(clip, (FillRule)clipFillType),
                FillRule.NonZero);
            solution.Clear();
            foreach (var path64 in result)
            {
                var path = new List<IntPoint>(path64.Count);
                foreach (var p in path64)
                {
                    path.Add(new IntPoint(p.X, p.Y));
                }
                solution.Add(path);
            }
        }
    }
}
