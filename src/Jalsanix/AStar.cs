/*
 * Finds a shortest path with A* over a graph of PolyNode vertices, from the node at index 0 to the
 * last node in the list. Straight-line distance serves as both the edge cost and the heuristic.
 * FindPath resets every node's search state, then repeatedly expands the open node with the lowest
 * FScore. ConsiderDirection relaxes each linked neighbor and keeps the open set ordered. All
 * search state lives on the nodes themselves, so each FindPath call overwrites the state left by
 * an earlier search over the same list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsanix
{
  public class AStar
  {
    private List<PolyNode> polyNodes;
    /// <summary>
    /// Open set of node indices sorted by descending FScore, so the best node sits in the last used
    /// slot. It is sized to the node count because a node enters it at most once: it is added only
    /// while not open and is closed when removed.
    /// </summary>
    private int[] openSetWorker;
    private int openSetWorkerCount;

    public AStar(List<PolyNode> polyNodes)
    {
      this.polyNodes = polyNodes;
      openSetWorker = new int[polyNodes.Count];
    }

    private void ConsiderDirection(
      int current,
      float costForDirection,
      int neighbor,
      int end)
    {
      // Closed nodes are final, and indices outside the list are ignored.
      if (neighbor < 0 || neighbor >= polyNodes.Count ||
        polyNodes[neighbor].InClosedSet)
      {
        return;
      }

      // A node that is already open only improves if the new path is strictly cheaper, so an equal
      // cost keeps the earlier CameFrom.
      var new_g_score = polyNodes[current].GScore + costForDirection;
      var newlyAdded = false;
      if (!polyNodes[neighbor].InOpenSet)
      {
        polyNodes[neighbor].InOpenSet = true;
        newlyAdded = true;
      }
      else if (new_g_score >= polyNodes[neighbor].GScore)
      {
        return;
      }

      polyNodes[neighbor].CameFrom = current;
      polyNodes[neighbor].GScore = new_g_score;
      polyNodes[neighbor].FScore = polyNodes[neighbor].GScore + polyNodes[neighbor].HScore;
      if (newlyAdded)
      {
        AddToOpenSet(neighbor);
      }
      else
      {
        // Only this neighbor's FScore changed, and it only went down, so a single pass of
        // UpdatePositionInOpenSet is enough to restore the order.
        UpdatePositionInOpenSet();
      }
    }

    private void AddToOpenSet(int index)
    {
      var score = polyNodes[index].FScore;
      var added = false;
      // Insertion walks from the end, shifting entries whose FScore is at or below the new score
      // one slot up. Among equal scores the new node lands nearer the front, so older nodes are
      // taken first. Example: FScores [9,5,2] plus a new 5 gives [9,new 5,old 5,2].
      for (var i = openSetWorkerCount; i > 0; i--)
      {
        if (score < polyNodes[openSetWorker[i - 1]].FScore)
        {
          openSetWorker[i] = index;
          added = true;
          break;
        }
        else
        {
          openSetWorker[i] = openSetWorker[i - 1];
        }
      }
      if (!added)
      {
        openSetWorker[0] = index;
      }
      openSetWorkerCount++;
    }

    private void UpdatePositionInOpenSet()
    {
      // One forward pass of swaps carries a node whose FScore dropped toward the end of the array.
      // It restores the order only when that single node is out of place.
      for (var i = 1; i < openSetWorkerCount; i++)
      {
        if (polyNodes[openSetWorker[i]].FScore >
          polyNodes[openSetWorker[i - 1]].FScore)
        {
          var temp = openSetWorker[i];
          openSetWorker[i] = openSetWorker[i - 1];
          openSetWorker[i - 1] = temp;
        }
      }
    }

    private void ClearOpenSet()
    {
      openSetWorkerCount = 0;
    }

    private void RemoveBestFromOpenSet()
    {
      openSetWorkerCount--;
    }

    private int GetBestFromOpenSet()
    {
      return openSetWorker[openSetWorkerCount - 1];
    }

    private float CalculateCost(PolyNode a, PolyNode b)
    {
      return (a.Point - b.Point).magnitude;
    }

    public List<PolyNode> FindPath()
    {
      int end = polyNodes.Count - 1;
      for (var i = 0; i < polyNodes.Count; i++)
      {
        polyNodes[i].FScore = 0;
        polyNodes[i].GScore = 0;
        // The heuristic is the straight-line distance to the end node, which matches the edge cost
        // in CalculateCost.
        polyNodes[i].HScore = CalculateCost(polyNodes[i], polyNodes[end]);
        polyNodes[i].CameFrom = -1;
        polyNodes[i].InClosedSet = false;
        polyNodes[i].InOpenSet = false;
        // MyIndex lets ConsiderDirection turn a linked PolyNode back into its list index.
        polyNodes[i].MyIndex = i;
      }
      ClearOpenSet();
      var start = 0;
      AddToOpenSet(start);
      polyNodes[start].InOpenSet = true;

      while (openSetWorkerCount > 0)
      {
        var shortestEst = GetBestFromOpenSet();
        // The end node is never closed; popping it as the best candidate ends the search.
        if (shortestEst == end)
        {
          break;
        }
        polyNodes[shortestEst].InClosedSet = true;
        RemoveBestFromOpenSet();
        polyNodes[shortestEst].InOpenSet = false;
        foreach (var link in polyNodes[shortestEst].Links)
        {
          ConsiderDirection(
            shortestEst,
            CalculateCost(polyNodes[shortestEst], link),
            link.MyIndex,
            end);
        }
      }
      var result = new List<PolyNode>();
      // Follows CameFrom back from the end, so the list runs from end to start. If the end was
      // never reached, its CameFrom is still -1 and the result holds only the end node.
      for (int i = end; i != -1; )
      {
        int next = polyNodes[i].CameFrom;
        result.Add(polyNodes[i]);
        i = next;
      }
      return result;
    }
  }
}
