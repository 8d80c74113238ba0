using System.Collections.Generic;
using UnityEngine;
using ClipperLib;

namespace Jalsanix
{
  /// <summary>
  /// Geometry for the path kernels: point in polygon, the winding order of Clipper's rings, and
  /// routes through the walkable Polygon (a straight walk, or A* over the ring corners).
  /// </summary>
  static class Polygons
  {
    /// <summary>
    /// The graph of the last RunAStar, for the path display; null before the first.
    /// </summary>
    public static List<PolyNode> lastGraphDebug;

    private static List<float> breaksWorker = new List<float>();

    /// <summary>
    /// Even-odd test; a point within tolerance of an edge gets includeEdges as its answer.
    /// </summary>
    public static bool Inside(List<Vector2> polygon, Vector2 point, bool includeEdges, float tolerance)
    {
      var inside = false;
      for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
      {
        var a = polygon[j];
        var b = polygon[i];
        var ab = b - a;
        var lengthSquared = Vector2.SqrMagnitude(ab);
        var t = lengthSquared == 0 ? 0 : Mathf.Max(0, Mathf.Min(1, Vector2.Dot(point - a, ab) / lengthSquared));
        if (Vector2.Distance(point, a + t * ab) <= tolerance)
        {
          return includeEdges;
        }
        if ((a.y > point.y) != (b.y > point.y) &&
          point.x < a.x + (point.y - a.y) * ab.x / ab.y)
        {
          inside = !inside;
        }
      }
      return inside;
    }

    public static List<Vector2> ConvertToPoints(List<IntPoint> points)
    {
      var result = new List<Vector2>(points.Count);
      foreach (var p in points)
      {
        result.Add(new Vector2(p.X, p.Y));
      }
      return result;
    }

    /// <summary>
    /// Screen y grows downward, so a positive shoelace sum (Clipper's outer rings) runs clockwise.
    /// </summary>
    public static WindingOrder DetermineWindingOrder(List<IntPoint> points)
    {
      long sum = 0;
      for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
      {
        sum += points[j].X * points[i].Y - points[i].X * points[j].Y;
      }
      return sum > 0 ? WindingOrder.CW : WindingOrder.CCW;
    }

    public static void FlipWindingOrder(List<IntPoint> points)
    {
      points.Reverse();
    }

    /// <summary>
    /// Walks straight from start toward end and stops where the walk would first leave the
    /// walkable area; result gets start and that stop.
    /// </summary>
    public static void RayIntersectPoly(Polygon polygon, Vector2 start, Vector2 end, List<IntPoint> result)
    {
      var t = WalkableFraction(polygon, start, end);
      result.Add(ToIntPoint(start));
      result.Add(ToIntPoint(start + t * (end - start)));
    }

    /// <summary>
    /// Fills result with the shortest route, start first, found by A* over the corners of every
    /// ring. An end outside the walkable area is moved to the closest point on a ring; a start
    /// outside it first steps to its own closest point. With no route, result stays empty.
    /// </summary>
    public static void RunAStar(Polygon polygon, Vector2 start, Vector2 end, List<IntPoint> result)
    {
      var startOutside = !polygon.Inside(start);
      var nodes = new List<PolyNode>();
      nodes.Add(new PolyNode(startOutside ? polygon.GetClosestPointOnPolygon(start) : start, -1, -1));
      AddCorners(polygon.Outers, 0, nodes);
      AddCorners(polygon.Holes, polygon.Outers.Count, nodes);
      nodes.Add(new PolyNode(polygon.Inside(end) ? end : polygon.GetClosestPointOnPolygon(end), -1, -1));
      for (var i = 0; i < nodes.Count; i++)
      {
        for (var j = i + 1; j < nodes.Count; j++)
        {
          if (WalkableFraction(polygon, nodes[i].Point, nodes[j].Point) == 1)
          {
            nodes[i].Links.Add(nodes[j]);
            nodes[j].Links.Add(nodes[i]);
          }
        }
      }
      lastGraphDebug = nodes;

      // The path comes goal first; it reaches back to the start node only if the goal was reached.
      var path = new AStar(nodes).FindPath();
      if (path[path.Count - 1] != nodes[0])
      {
        return;
      }
      if (startOutside)
      {
        result.Add(ToIntPoint(start));
      }
      for (var i = path.Count - 1; i >= 0; i--)
      {
        result.Add(ToIntPoint(path[i].Point));
      }
    }

    private static void AddCorners(List<SimplePolygon> rings, int firstPolyIndex, List<PolyNode> nodes)
    {
      for (var r = 0; r < rings.Count; r++)
      {
        for (var v = 0; v < rings[r].Points.Count; v++)
        {
          nodes.Add(new PolyNode(rings[r].Points[v], firstPolyIndex + r, v));
        }
      }
    }

    /// <summary>
    /// How far along a to b (0..1) one can walk before leaving the walkable area. The segment is
    /// cut wherever it meets a ring edge, so each piece lies wholly in or out (or along an edge)
    /// and its midpoint decides.
    /// </summary>
    private static float WalkableFraction(Polygon polygon, Vector2 a, Vector2 b)
    {
      breaksWorker.Clear();
      breaksWorker.Add(1);
      AddBreaks(polygon.Outers, a, b);
      AddBreaks(polygon.Holes, a, b);
      breaksWorker.Sort();
      float from = 0;
      foreach (var to in breaksWorker)
      {
        if (!polygon.Inside(a + ((from + to) / 2) * (b - a)))
        {
          return from;
        }
        from = to;
      }
      return 1;
    }

    /// <summary>
    /// Adds where a to b meets each ring edge. The edge test is slightly widened, so a corner hit
    /// is not lost to rounding; an extra cut only splits a piece.
    /// </summary>
    private static void AddBreaks(List<SimplePolygon> rings, Vector2 a, Vector2 b)
    {
      var d = b - a;
      foreach (var ring in rings)
      {
        var points = ring.Points;
        for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
        {
          var e = points[i] - points[j];
          var denominator = Cross(d, e);
          if (denominator == 0)
          {
            continue;
          }
          var ap = points[j] - a;
          var t = Cross(ap, e) / denominator;
          var u = Cross(ap, d) / denominator;
          if (t > 0 && t < 1 && u > -0.001f && u < 1.001f)
          {
            breaksWorker.Add(t);
          }
        }
      }
    }

    private static float Cross(Vector2 a, Vector2 b)
    {
      return a.x * b.y - a.y * b.x;
    }

    private static IntPoint ToIntPoint(Vector2 point)
    {
      return new IntPoint(Mathf.RoundToInt(point.x), Mathf.RoundToInt(point.y));
    }
  }
}
