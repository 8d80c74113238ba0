/*
 * Answers interpreter path queries over polygons read from interpreter memory: point-in-area tests
 * and avoid paths. Each polygon's PolygonType picks its role. Contained-access polygons become
 * Clipper subjects, while barred polygons and some total-access ones become clips, and their
 * difference is the walkable area. _GetPolygonSolution builds that difference and skips Clipper
 * when a PolygonSignature shows the inputs match the previous call. _PreparePolygon then turns the
 * solution into myPolyWorker's outers and holes, which IsPointInAllowedArea2 and GetAvoidPath
 * query. Borrowed point lists go back to the pool before _GetPolygonSolution returns or throws.
 */
using System.Collections.Generic;
using UnityEngine;
using ClipperLib;
using System;
using System.Diagnostics;

namespace Jalsanix
{
  // Points worker for allocations

  class PointList : List<IntPoint>, IPooledObject
  {
    private IPool pool;

    public PointList() : base()
    {

    }

    public void SetPool(IPool pool)
    {
      this.pool = pool;
    }

    public void Return()
    {
      pool.Return(this);
    }
  }

  /// <summary>
  /// Compares a sequence of ints fed between Start and Finish with the sequence stored from the
  /// previous round, overwriting the stored one in place. IsSame is true only when both match in
  /// length and values. Example: stored [3,10,20] and new [3,10] means Finish drops 20 and IsSame
  /// is false.
  /// </summary>
  class PolygonSignature
  {
    private int checkIndex;
    private bool isSame;
    private bool started;
    List<int> values = new List<int>();

    public PolygonSignature() { }

    public void Start()
    {
      checkIndex = 0;
      // The first sequence, even an empty one, counts as a change.
      isSame = started;
      started = true;
    }

    public void Finish()
    {
      if (checkIndex < values.Count)
      {
        isSame = false;
        values.RemoveRange(checkIndex, values.Count - checkIndex);
      }
    }

    public void AddValue(int value)
    {
      // We can either append or change existing values
      if (checkIndex >= values.Count)
      {
        values.Add(value);
        isSame = false;
      }
      else if (value != values[checkIndex])
      {
        values[checkIndex] = value;
        isSame = false;
      }
      checkIndex++;
    }

    public void AddPoints(List<IntPoint> points)
    {
      foreach (IntPoint p in points)
      {
        AddValue((int)p.X);
        AddValue((int)p.Y);
      }
    }

    public bool IsSame() { return isSame; }
  }

  public class PathKernels
  {
    private Interpreter interpreter;
    private Pool<PointList> pointListPool = new Pool<PointList>();
    List<Vector2> pointsWorker2 = new List<Vector2>();
    List<Vector2> pointsWorker1 = new List<Vector2>();
    List<PointList> pointListsToReturn = new List<PointList>();
    PolygonSignature lastPolygonSignature = new PolygonSignature();
    private Stopwatch sw = new Stopwatch();
    private List<IntPoint> aStarResultWorker = new List<IntPoint>();
    /// <summary>
    /// Values of an accessor's PolygonType that decide how each polygon is treated below.
    /// </summary>
    const ushort PTotalAccess = 0;
    const ushort PNearestAccess = 1;
    const ushort PBarredAccess = 2;
    const ushort PContainedAccess = 3;
    List<Accessor> polygonsWorker = new List<Accessor>();
    Polygon myPolyWorker = new Polygon();
    internal static List<List<IntPoint>> lastSolutionDebug; // Used as last solution when debugging, null at start
    /// <summary>
    /// Clipper output kept across calls and reused unchanged while the polygon signature matches.
    /// </summary>
    List<List<IntPoint>> lastSolution = new List<List<IntPoint>>();
    public PathKernels(Interpreter interpreter)
    {
      this.interpreter = interpreter;
    }

    /// <summary>
    /// Reads size points from interpreter memory, x then y, as signed immediates, advancing the reg
    /// by 2 per coordinate. The target list is cleared first so it can be reused.
    /// </summary>
    private void CreatePolygon(Accessor sciPolygon, List<Vector2> points)
    {
      points.Clear();
      ushort numPoints = sciPolygon.size;
      Reg currentPoint = sciPolygon.points;

      for (ushort i = 0; i < numPoints; i++)
      {
        var context = interpreter.ExecutionContext;
        var x = context.Get(currentPoint).GetSImmediate(interpreter);
        currentPoint += 2;
        var y = context.Get(currentPoint).GetSImmediate(interpreter);
        currentPoint += 2;
        points.Add(new Vector2(x, y));
      }
    }

    // This is used for Clipper and returns pooled objects. This must always be returned
    // before the function exits.
    private PointList IntPointsFromPolygon(Accessor sciPolygon)
    {
      ushort numPoints = sciPolygon.size;
      Reg currentPoint = sciPolygon.points;
      // A borrowed list may still hold points from its last use, hence the Clear.
      var points = (PointList)pointListPool.Borrow();
      points.Clear();

      for (ushort i = 0; i < numPoints; i++)
      {
        var context = interpreter.ExecutionContext;
        var x = context.Get(currentPoint).GetSImmediate(interpreter);
        currentPoint += 2;
        var y = context.Get(currentPoint).GetSImmediate(interpreter);
        currentPoint += 2;
        points.Add(new IntPoint(x, y));
      }
      return points;
    }

    // Points can only be inside one polygon
    internal bool IsPointInAllowedArea2(short x, short y, SCILinkedList polygons, ushort polyCount)
    {
      // With no polygons, every point is allowed.
      if (polyCount == 0) { return true; }
      // The point serves as both start and end, and total access polygons are left out. The
      // signature then differs from a GetAvoidPath call that added total access polygons, so
      // alternating the two makes Clipper run again.
      _PreparePolygon(polygons, polyCount, x, y, x, y, false);
      return myPolyWorker.Inside(new Vector2(x, y), 0.5f);
    }

    internal bool IsPointInAllowedArea(short x, short y, SCILinkedList polygons, ushort polyCount)
    {

      bool free = true;
      var polygonCursor = polygons.First;
      Vector2 point = new Vector2(x, y);
      // Stops at the first polygon that rules the point out, after polyCount polygons, or at the
      // end of the list.
      for (; free && polyCount > 0 && polygonCursor != null; polygonCursor = polygonCursor.Next, polyCount--)
      {
        var sciPolygon = new Accessor(polygonCursor.Value.Value, interpreter.ClassHelper);

        CreatePolygon(sciPolygon, pointsWorker2);
        // Total access polygons (0) match no case and never restrict the point; nearest access
        // polygons are skipped as well.
        var type = sciPolygon.PolygonType;
        switch (type)
        // If we are inside an area we are NOT allowed to be in, we are in a
        // bad place. Return false.
        {
          case PContainedAccess:
            if (!Polygons.Inside(pointsWorker2, point, true, 0.5f))
            {
              free = false;
            }
            break;
          case PNearestAccess:
            break;
          case PBarredAccess:
            if (Polygons.Inside(pointsWorker2, point, true, 0.5f))
            {
              free = false;
            }
            break;
        }
      }
      return free;
    }

    internal bool IsPointInPolygon(short x, short y, Accessor sciPolygon)
    {
      CreatePolygon(sciPolygon, pointsWorker1);
      return Polygons.Inside(pointsWorker1, new Vector2(x, y), true, 0.5f);
    }

    private bool _GetPolygonSolution(
      SCILinkedList polygons, 
      ushort polyCount, 
      short xStart, 
      short yStart, 
      short xEnd,
      short yEnd,
      bool includeTotalAccess,
      List<List<IntPoint>> lastSolution
      )
    {

      polygonsWorker.Clear();
      pointListsToReturn.Clear();
      // The signature records each polygon's type and the points of every path handed to Clipper,
      // in order. Start and end affect it only through which total access polygons are included.
      lastPolygonSignature.Start();
      var polyCursor = polygons.First;

      for (; polyCount > 0 && polyCursor != null; polyCursor = polyCursor.Next, polyCount--)
      {
        polygonsWorker.Add(new Accessor(polyCursor.Value.Value, interpreter.ClassHelper));
      }

      var clipper = new Clipper();
      bool foundSubject = false;
      foreach (var poly in polygonsWorker)
      {
        var polyType = poly.PolygonType;
        lastPolygonSignature.AddValue(polyType);
        var points = IntPointsFromPolygon(poly);
        // Every borrowed list is tracked so that all of them return to the pool, including on the
        // throw below.
        pointListsToReturn.Add(points);
        switch (polyType)
        {
          case PContainedAccess:
            foundSubject = true;
            clipper.AddPath(points, PolyType.ptSubject, true);
            lastPolygonSignature.AddPoints(points);
            break;
          case PNearestAccess:
            foreach (var borrowed in pointListsToReturn)
            {
              borrowed.Return();
            }
            throw new NotImplementedException("Nearest polygons not implemented");
          case PBarredAccess:
            clipper.AddPath(points, PolyType.ptClip, true);
            lastPolygonSignature.AddPoints(points);
            break;
          case PTotalAccess:
            var totalAccessPolygon = Polygons.ConvertToPoints(points);
            // A total access polygon becomes a barrier only when includeTotalAccess is set and
            // neither the end nor the start lies inside it. Otherwise only its type enters the
            // signature.
            bool outsideEnd = includeTotalAccess && !Polygons.Inside(totalAccessPolygon, new Vector2(xEnd, yEnd), false, 0.5f);
            if (
              outsideEnd &&
              !Polygons.Inside(totalAccessPolygon, new Vector2(xStart, yStart), false, 0.5f)
              )
            {
              clipper.AddPath(points, PolyType.ptClip, true);
              lastPolygonSignature.AddPoints(points);
            }
            break;
        }
      }
      lastPolygonSignature.Finish();

      // Clipper runs only when the inputs changed; otherwise lastSolution keeps the previous
      // result.
      if (!lastPolygonSignature.IsSame())
      {
        lastSolution.Clear();
        // If we don't have a contained subject add bounding box as subject
        if (!foundSubject)
        {
          // The fallback subject is the rectangle spanning (0,0) to (PicWidth,190).
          var points = new List<IntPoint>();
          points.Add(new IntPoint(SCIHelper.PicWidth, 190));
          points.Add(new IntPoint(SCIHelper.PicWidth, 0));
          points.Add(new IntPoint(0, 0));
          points.Add(new IntPoint(0, 190));
          clipper.AddPath(points, PolyType.ptSubject, true);
        }

        sw.Reset();
        sw.Start();
        // Subtracts the clips from the subjects. Subject regions count as filled where the winding
        // number is negative and clip regions where it is positive, so ring orientation decides
        // which paths take effect.
        clipper.Execute(
          ClipType.ctDifference, 
          lastSolution, 
          PolyFillType.pftNegative,
          PolyFillType.pftPositive);
        sw.Stop();
      }
      foreach (var points in pointListsToReturn)
      {
        points.Return();
      }
      pointListsToReturn.Clear();
      // True when the solution was recomputed.
      return !lastPolygonSignature.IsSame();
    }

    internal void _PreparePolygon(
      SCILinkedList polygons,
      ushort polyCount,
      short xStart,
      short yStart,
      short xEnd,
      short yEnd,
      bool includeTotalAccess
    )
    {

      bool recomputed = _GetPolygonSolution(polygons, polyCount, xStart, yStart, xEnd, yEnd, includeTotalAccess, lastSolution);
      if (recomputed)
      {
        // The debug field refers to the same list object, not a copy.
        lastSolutionDebug = lastSolution;
        myPolyWorker.Holes.Clear();
        myPolyWorker.Outers.Clear();
        for (var i = 0; i < lastSolution.Count; i++)
        {
          // Clockwise rings are flipped in place inside lastSolution and become outers; every
          // other ring becomes a hole.
          if (Polygons.DetermineWindingOrder(lastSolution[i]) == WindingOrder.CW)
          {
            Polygons.FlipWindingOrder(lastSolution[i]);
            myPolyWorker.AddOuter(lastSolution[i]);
          }
          else
          {
            myPolyWorker.AddHole(lastSolution[i]);
          }
        }
      }
    }

    // This takes a polygon list of points and returns either an array of points
    // or a single point. It must return be on the heap, and it returns with a x
    // or y == 0x7777.
    internal Reg GetAvoidPath(
      short xStart, 
      short yStart, 
      short xEnd,
      short yEnd,
      SCILinkedList polygons,
      ushort polyCount,
      ushort optimization)
    {
      _PreparePolygon(polygons, polyCount, xStart, yStart, xEnd, yEnd, true);
      aStarResultWorker.Clear();

      // Optimization 0 uses RayIntersectPoly; any other value runs A* over myPolyWorker.
      if (optimization == 0)
      {
        Polygons.RayIntersectPoly(
          myPolyWorker,
          new Vector2(xStart, yStart),
          new Vector2(xEnd, yEnd), aStarResultWorker);
      }
      else
      {
        Polygons.RunAStar(
        myPolyWorker,
        new Vector2(xStart, yStart),
        new Vector2(xEnd, yEnd), aStarResultWorker);
      }

      // When no path is found, the result is the start point written twice.
      if (aStarResultWorker.Count == 0)
      {
        aStarResultWorker.Add(new IntPoint(xStart, yStart));
        aStarResultWorker.Add(new IntPoint(xStart, yStart));
      }
      // Each point takes 2 bytes for x and 2 bytes for y, plus 2 bytes for the end marker.
      ushort size = (ushort)(aStarResultWorker.Count * 4 + 2);
      // Example: 3 points need 3*4+2 = 14 bytes.
      DynamicHeap heap = interpreter.GetMemoryHeap();
      Reg result = new Reg(heap.SegmentId, heap.AllocateMemory(size));
      Reg cursor = result;
      var context = interpreter.ExecutionContext;
      foreach (IntPoint p in aStarResultWorker)
      {
        // Casting through short keeps the low 16 bits, so negative coordinates are stored in two's
        // complement.
        context.Set(cursor, Reg.MakeImmediate((ushort)(short)p.X));
        cursor += 2;
        context.Set(cursor, Reg.MakeImmediate((ushort)(short)p.Y));
        cursor += 2;
      }
      // Terminator written after the last point.
      context.Set(cursor, Reg.MakeImmediate(0x7777));
      return result;
    }
  }
}
