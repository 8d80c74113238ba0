/*
 * Vertex of the pathfinding graph: a position, links to neighboring vertices, and the A*
 * bookkeeping that AStar.FindPath resets and fills on every search.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsanix
{
  public class PolyNode
  {
    public Vector2 Point;
    public List<PolyNode> Links = new List<PolyNode>();
    public int polyIndex;
    public int vertIndex;
    public float FScore;
    public float GScore;
    public float HScore;
    public int CameFrom;
    public bool InClosedSet;
    public bool InOpenSet;
    public int MyIndex;

    public PolyNode(Vector2 point, int polyIndex, int vertIndex)
    {
      this.polyIndex = polyIndex;
      this.vertIndex = vertIndex;
      Point = point;
    }
  }
}
