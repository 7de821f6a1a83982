using System.Collections.Generic;
using System.Linq;

namespace ZentaTia.Engine;

/// <summary>
/// Distances on the undirected local-map graph (inferred from exits). Pure.
/// </summary>
public static class MapRouteDistances
{
    /// <summary>Distance from every reachable node to its nearest goal; unreachable nodes stay absent.</summary>
    public static Dictionary<int, int> ToNearestGoal(
        IEnumerable<(int Id, IReadOnlyList<int> ExitIds)> nodes, IEnumerable<int> goals)
    {
        var exits = nodes.ToDictionary(node => node.Id, node => node.ExitIds);
        var neighbors = exits.Keys.ToDictionary(id => id, _ => new HashSet<int>());
        // Exits to unknown ids are dropped. Edges are added in both directions, so a one-sided
        // exit still links both nodes.
        foreach (var (id, exitIds) in exits)
            foreach (var exit in exitIds.Where(neighbors.ContainsKey))
            {
                neighbors[id].Add(exit);
                neighbors[exit].Add(id);
            }
        var distances = new Dictionary<int, int>();
        var frontier = new Queue<int>();
        // This is a breadth-first search from several goals at once. Goals absent from the graph
        // are skipped, and a duplicate goal is started only once. The path 1-2-3 with goal 3 gives
        // {3:0, 2:1, 1:2}.
        foreach (var goal in goals)
            if (neighbors.ContainsKey(goal) && distances.TryAdd(goal, 0)) frontier.Enqueue(goal);
        while (frontier.TryDequeue(out var id))
            foreach (var neighbor in neighbors[id])
                if (distances.TryAdd(neighbor, distances[id] + 1)) frontier.Enqueue(neighbor);
        return distances;
    }
}
