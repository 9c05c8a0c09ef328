using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.World;

/// <summary>The roads as a network: corners, crossings and ends as nodes,
/// every stretch between them as an edge. Cars choose their way at each node by
/// weighted chance rather than by a global search.</summary>
public sealed class RoadGraph
{
    public List<Vector2> Nodes { get; } = new();
    /// <summary>
    /// Indexed like Nodes; each list holds distinct neighbour indices, since links are added both
    /// ways without repeats.
    /// </summary>
    public List<List<int>> Neighbours { get; } = new();

    readonly Dictionary<(int, int), int> _index = new();

    public RoadGraph(IEnumerable<IReadOnlyList<Vector2>> roads)
    {
        foreach (var points in roads)
            for (int i = 1; i < points.Count; i++)
            {
                // Points that round to the same twentieth of a metre share one node, which is how
                // roads meeting at a crossing join up.
                int a = NodeFor(points[i - 1]), b = NodeFor(points[i]);
                // A segment shorter than the rounding collapses to one node and adds no self-loop.
                if (a == b) continue;
                if (!Neighbours[a].Contains(b)) Neighbours[a].Add(b);
                if (!Neighbours[b].Contains(a)) Neighbours[b].Add(a);
            }
    }

    int NodeFor(Vector2 p)
    {
        var key = ((int)MathF.Round(p.X * 20), (int)MathF.Round(p.Y * 20));
        if (_index.TryGetValue(key, out var n)) return n;
        Nodes.Add(p);
        Neighbours.Add(new List<int>());
        _index[key] = Nodes.Count - 1;
        return Nodes.Count - 1;
    }

    public bool IsJunction(int node) => Neighbours[node].Count >= 3;

    /// <summary>
    /// Returns -1 unless some node lies closer than half a metre.
    /// </summary>
    public int NodeAt(Vector2 p)
    {
        int best = -1; float bestD = 0.5f;
        for (int i = 0; i < Nodes.Count; i++)
        {
            float d = Vector2.Distance(Nodes[i], p);
            if (d < bestD) { best = i; bestD = d; }
        }
        return best;
    }

    public float EdgeLength(int a, int b) => Vector2.Distance(Nodes[a], Nodes[b]);

    /// <summary>The shortest way between two nodes, or null when there is
    /// none. <paramref name="avoid"/> is a neighbour of
    /// <paramref name="from"/> that the first step may not take.</summary>
    public List<int> ShortestPath(int from, int to, int avoid = -1)
    {
        var (dist, prev) = Distances(from, avoid);
        if (float.IsInfinity(dist[to])) return null;
        var path = new List<int>();
        // Walks the predecessor chain back from the target; from has no predecessor, so the loop
        // ends there.
        for (int n = to; n != -1; n = prev[n]) path.Add(n);
        path.Reverse();
        return path;
    }

    /// <summary>Dijkstra from one node: the distance to every node and the
    /// node before it on the shortest way. The edge from
    /// <paramref name="from"/> to <paramref name="avoid"/> is left out.</summary>
    public (float[] dist, int[] first) Distances(int from, int avoid = -1)
    {
        int n = Nodes.Count;
        var dist = Enumerable.Repeat(float.PositiveInfinity, n).ToArray();
        var prev = Enumerable.Repeat(-1, n).ToArray();
        var seen = new bool[n];
        dist[from] = 0;
        // Simple O(n²) selection with no heap; it stops early once every remaining node is
        // unreachable.
        for (int step = 0; step < n; step++)
        {
            int u = -1;
            for (int i = 0; i < n; i++)
                if (!seen[i] && (u < 0 || dist[i] < dist[u])) u = i;
            if (u < 0 || float.IsInfinity(dist[u])) break;
            seen[u] = true;
            foreach (int v in Neighbours[u])
            {
                // Only the first step's edge is left out; the same edge can still be used later in
                // the other direction.
                if (u == from && v == avoid) continue;
                float alt = dist[u] + EdgeLength(u, v);
                if (alt < dist[v]) { dist[v] = alt; prev[v] = u; }
            }
        }
        return (dist, prev);
    }

    /// <summary>For map clicks: the nearest point on any edge, as the edge it
    /// lies on, how far from that edge's start, and where that is.</summary>
    public (int from, int to, float offset, Vector2 point) NearestOnRoad(Vector2 p)
    {
        int bestA = -1, bestB = -1; float bestOff = 0;
        Vector2 bestP = p; float bestD = float.MaxValue;
        for (int a = 0; a < Nodes.Count; a++)
            foreach (int b in Neighbours[a])
            {
                // Each undirected edge is visited once, from its lower-index end. With no edges
                // the result is -1, -1.
                if (b < a) continue;
                Vector2 d = Nodes[b] - Nodes[a];
                float len = d.Length();
                if (len < 0.001f) continue;
                float t = Math.Clamp(Vector2.Dot(p - Nodes[a], d) / (len * len), 0, 1);
                Vector2 on = Nodes[a] + d * t;
                float dist = Vector2.Distance(on, p);
                if (dist < bestD) { bestD = dist; bestA = a; bestB = b; bestOff = t * len; bestP = on; }
            }
        return (bestA, bestB, bestOff, bestP);
    }

    /// <summary>Where to go at a junction coming from <paramref name="from"/>:
    /// random, but weighted towards heading on, so traffic streams
    /// rather than turning at every corner.</summary>
    public int ChooseNext(int from, int at, Random rng)
    {
        var options = Neighbours[at].Where(n => n != from).ToList();
        // A dead end turns the car back the way it came.
        if (options.Count == 0) return from;
        if (options.Count == 1) return options[0];
        var heading = Vector2.Normalize(Nodes[at] - Nodes[from]);
        var weight = options.Select(n =>
        {
            var to = Vector2.Normalize(Nodes[n] - Nodes[at]);
            // Straight ahead weighs 1.75, a right angle or sharper 0.35, so going on is five times
            // as likely as a side turn.
            return 0.35f + Math.Max(0, Vector2.Dot(heading, to)) * 1.4f;
        }).ToList();
        float pick = (float)rng.NextDouble() * weight.Sum();
        for (int i = 0; i < options.Count; i++)
        {
            pick -= weight[i];
            if (pick <= 0) return options[i];
        }
        // Catches rounding left in pick after the last subtraction.
        return options[^1];
    }
}
