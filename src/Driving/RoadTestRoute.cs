using WelneLia.Core.World;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Driving;

/// <summary>
/// The examiner's way round town for a road test: on from the car's edge through the junctions,
/// taking the asked-for number of turns among them, never back the way it came, never down a dead
/// end and never along the same stretch twice in the same direction.
/// </summary>
public static class RoadTestRoute
{
    /// <summary>
    /// The nodes to follow after <paramref name="to"/>, the car being on <paramref name="from"/>→<paramref name="to"/>.
    /// It ends on the road just after the last turn (where the examiner asks to pull over), or once it is
    /// <paramref name="maxLength"/> long, or where no way on is left. One seed always gives one route.
    /// </summary>
    public static List<int> Build(RoadGraph graph, int from, int to, int turns, int seed, float maxLength)
    {
        var rng = new Random(seed);
        var route = new List<int>();
        var driven = new HashSet<(int, int)> { (from, to) };
        int prev = from, at = to, made = 0;
        float length = 0f;
        while (length < maxLength && made < turns)
        {
            int behind = prev, here = at;
            var ways = graph.Neighbours[here]
                .Where(n => n != behind && graph.Neighbours[n].Count > 1 && !driven.Contains((here, n))).ToList();
            if (ways.Count == 0) break;
            var bends = ways.Where(n => TurnClassifier.Classify(graph, behind, here, n) != TurnKind.Straight).ToList();
            int next;
            if (graph.IsJunction(here) && bends.Count > 0)
                next = bends[rng.Next(bends.Count)];
            else
            {
                var heading = Vector2.Normalize(graph.Nodes[here] - graph.Nodes[behind]);
                next = ways.OrderByDescending(n => Vector2.Dot(heading, Vector2.Normalize(graph.Nodes[n] - graph.Nodes[here]))).First();
            }
            if (graph.IsJunction(here) && TurnClassifier.Classify(graph, behind, here, next) != TurnKind.Straight) made++;
            route.Add(next);
            driven.Add((here, next));
            length += graph.EdgeLength(here, next);
            prev = here;
            at = next;
        }
        return route;
    }
}
