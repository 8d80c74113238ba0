/*
 * Represents an area as outer rings minus hole rings, each a pooled SimplePolygon copied from
 * Clipper integer points. It answers containment and nearest-edge queries over those rings.
 */
using UnityEngine;
using ClipperLib;
using System.Collections.Generic;

namespace Jalsanix
{
  public class Polygon
  {
    public List<SimplePolygon> Outers = new List<SimplePolygon>();
    public List<SimplePolygon> Holes = new List<SimplePolygon>();
    private Pool<SimplePolygon> simplePolygonPool = new Pool<SimplePolygon>();

    public Polygon() { }

    /// <summary>
    /// Carries the closest projection across all rings through shared ref values; with no edges at
    /// all it returns Vector2.zero.
    /// </summary>
    public Vector2 GetClosestPointOnPolygon(Vector2 point)
    {
      var minDistance = float.MaxValue;
      var projection = Vector2.zero;
      foreach (var p in Outers)
      {
        p.GetClosestPointOnPolygon(point, ref minDistance, ref projection);
      }
      foreach (var p in Holes)
      {
        p.GetClosestPointOnPolygon(point, ref minDistance, ref projection);
      }
      return projection;
    }

    public void AddOuter(List<IntPoint> points)
    {
      SimplePolygon polygon = (SimplePolygon)simplePolygonPool.Borrow();
      polygon.SetPoints(points);
      Outers.Add(polygon);
    }

    public void AddHole(List<IntPoint> points)
    {
      SimplePolygon polygon = (SimplePolygon)simplePolygonPool.Borrow();
      polygon.SetPoints(points);
      Holes.Add(polygon);
    }

    public bool Inside(Vector2 point, float tolerance = 0.5f)
    {
      // A point inside any hole is outside the area even if an outer also holds it. Holes are
      // tested with the third Inside argument false and outers with true.
      foreach (var h in Holes)
      {
        if (Polygons.Inside(h.Points, point, false, tolerance))
        {
          return false;
        }
      }

      bool c = false;
      foreach (var o in Outers)
      {
        if (Polygons.Inside(o.Points, point, true, tolerance))
        {
          c = true;
          break;
        }
      }
      return c;
    }
  }
}
