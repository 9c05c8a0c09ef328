using WelneLia.Core.World;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Driving;

public enum TurnKind
{
    Straight,
    Left,
    Right,
    /// <summary>No turn to make: the road goes straight on.</summary>
    None = Straight,
}

/// <summary>
/// Names the turn from the edge a→b onto b→c, with the same side test and threshold the traffic
/// uses to pick the road an indicator asks for.
/// </summary>
public static class TurnClassifier
{
    public static TurnKind Classify(RoadGraph graph, int a, int b, int c)
    {
        Vector2 heading = Vector2.Normalize(graph.Nodes[b] - graph.Nodes[a]);
        Vector2 way = Vector2.Normalize(graph.Nodes[c] - graph.Nodes[b]);
        float side = heading.X * way.Y - heading.Y * way.X;
        return side > 0.35f ? TurnKind.Right : side < -0.35f ? TurnKind.Left : TurnKind.Straight;
    }
}
