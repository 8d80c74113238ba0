/*
 * Closed ring of float points copied from Clipper integer points, with a search for the nearest
 * point on its edges.
 */
using UnityEngine;
using ClipperLib;
using System.Collections.Generic;

namespace Jalsanix
{
  public class SimplePolygon : PooledObject
  {
    public List<Vector2> Points = new List<Vector2>();

    public SimplePolygon() { }

    public void SetPoints(
      List<IntPoint> points
    )
    {
      Points.Clear();
      foreach (IntPoint p in points)
      {
        Points.Add(new Vector2(p.X, p.Y));
      }
    }

    public void GetClosestPointOnPolygon(
      Vector2 point,
      ref float minDistance,
      ref Vector2 projection
    )
    {
      for (var i = 0; i < Points.Count; i++)
      {
        var a = Points[i];
        // The modulo closes the ring with an edge from the last point back to the first. The
        // strict < keeps the earlier edge on ties.
        var b = Points[(i + 1) % Points.Count];
        Vector2 perpendicular;
        var pointTolineAB = GetDistanceToLineSegment(a, b, point, out perpendicular);
        if (pointTolineAB < minDistance)
        {
          minDistance = pointTolineAB;
          projection = perpendicular;
        }
      }
    }

    private static float GetDistanceToLineSegment(
      Vector2 p1,
      Vector2 p2,
      Vector2 p,
      out Vector2 projection
    )
    {
      var lengthSquared = Vector2.SqrMagnitude(p1 - p2);
      // A zero-length edge has no direction, so the distance is measured to p1 itself.
      if (lengthSquared == 0.0)
      {
        projection = p1;
        return Vector2.Distance(p, p1);
      }

      // Clamping t keeps the projection on the segment. Example: p1=(0,0), p2=(10,0), p=(15,3)
      // gives t=150/100=1.5, clamped to 1, so the projection is (10,0) at a distance of about
      // 5.83.
      var t = Mathf.Max(0,
        Mathf.Min(1, Vector2.Dot(p - p1, p2 - p1) / lengthSquared));
      projection = p1 + t * (p2 - p1);
      return Vector2.Distance(p, projection);
    }
  }
}
