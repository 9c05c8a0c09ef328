using Microsoft.Xna.Framework;

namespace WelneLia.Core.Movement;

public static class GridPathfinder
{
    // Octile distance between two free cells, in the units the A* step costs
    // below use: a straight step costs 1, a diagonal step costs sqrt(2). It
    // never overestimates the true remaining cost, so the search stays optimal.
    private static float Heuristic(Point a, Point b)
    {
        float dx = MathF.Abs(a.X - b.X);
        float dy = MathF.Abs(a.Y - b.Y);
        return MathF.Max(dx, dy) + (MathF.Sqrt(2f) - 1f) * MathF.Min(dx, dy);
    }

    private static readonly Point[] Directions = new[]
    {
        new Point(1, 0),
        new Point(-1, 0),
        new Point(0, 1),
        new Point(0, -1),
        new Point(1, 1),
        new Point(1, -1),
        new Point(-1, 1),
        new Point(-1, -1)
    };

    /// <summary>
    /// Eight-way A* search. It returns an empty list when start equals goal, and otherwise the
    /// cells after start up to the goal, or up to the nearest reachable cell if the goal cannot be
    /// reached. It returns null only if no cell at all could be reached. The start cell itself is
    /// never checked for blocking.
    /// </summary>
    public static List<Point>? FindPath(Point start, Point goal, Rectangle bounds, Func<Point, bool> isCellBlocked,
        Func<Point, Point, bool> canCrossEdge)
    {
        if (start == goal)
            return new List<Point>();

        var openSet = new PriorityQueue<Point, float>();
        openSet.Enqueue(start, 0);

        var cameFrom = new Dictionary<Point, Point>();
        var costSoFar = new Dictionary<Point, float>
        {
            [start] = 0
        };

        // Closest cell reached so far, by the heuristic distance to the goal. Lets a
        // blocked-off destination settle for the nearest reachable cell instead of
        // returning nothing at all.
        var bestCell = start;
        var bestHeuristic = Heuristic(start, goal);

        while (openSet.Count > 0)
        {
            Point current = openSet.Dequeue();
            if (current == goal)
                return BuildPath(cameFrom, start, goal);

            // A diagonal step is only a real move if the edges towards both of the
            // orthogonal neighbours it passes between, and from them into the
            // neighbour, are crossable too, so it cannot cut a corner.
            foreach (Point dir in Directions)
            {
                Point neighbour = new Point(current.X + dir.X, current.Y + dir.Y);
                if (!bounds.Contains(neighbour) || isCellBlocked(neighbour))
                    continue;

                bool isDiagonal = dir.X != 0 && dir.Y != 0;
                if (isDiagonal)
                {
                    Point corner1 = new Point(neighbour.X, current.Y);
                    Point corner2 = new Point(current.X, neighbour.Y);
                    if (!canCrossEdge(current, corner1))
                        continue;
                    if (!canCrossEdge(current, corner2))
                        continue;
                    if (!canCrossEdge(corner1, neighbour) || !canCrossEdge(corner2, neighbour))
                        continue;
                }
                else if (!canCrossEdge(current, neighbour))
                {
                    continue;
                }

                float stepCost = isDiagonal ? MathF.Sqrt(2f) : 1f;
                float newCost = costSoFar[current] + stepCost;
                // Skips the neighbour unless this route is strictly cheaper. Stale queue entries
                // are not removed, so a cell may be dequeued more than once.
                if (costSoFar.TryGetValue(neighbour, out float existing) && newCost >= existing)
                    continue;

                costSoFar[neighbour] = newCost;
                cameFrom[neighbour] = current;
                openSet.Enqueue(neighbour, newCost + Heuristic(neighbour, goal));

                float neighbourHeuristic = Heuristic(neighbour, goal);
                if (neighbourHeuristic < bestHeuristic)
                {
                    bestHeuristic = neighbourHeuristic;
                    bestCell = neighbour;
                }
            }
        }

        // The goal itself is unreachable: settle for the closest cell the search
        // did reach rather than refusing to move at all. Standing still is only
        // right when nothing in the right direction is reachable.
        if (bestCell != start)
            return BuildPath(cameFrom, start, bestCell);

        return null;
    }

    /// <summary>
    /// Removes waypoints where the step direction does not change between the
    /// previous and next step, so each straight run becomes a single segment.
    /// The first and last waypoints of the path are always kept.
    /// </summary>
    public static List<Point> RemoveCollinearWaypoints(List<Point> path)
    {
        // With two points or fewer there is nothing in between to drop, so the same list instance
        // is returned.
        if (path.Count <= 2)
            return path;

        var result = new List<Point> { path[0] };
        for (int i = 1; i < path.Count - 1; i++)
        {
            // Compares against the last kept point, not path[i-1], so the direction is measured
            // from where the current segment starts.
            Point prev = result[result.Count - 1];
            Point current = path[i];
            Point next = path[i + 1];
            Point dirIn = new Point(Math.Sign(current.X - prev.X), Math.Sign(current.Y - prev.Y));
            Point dirOut = new Point(Math.Sign(next.X - current.X), Math.Sign(next.Y - current.Y));
            if (dirIn != dirOut)
                result.Add(current);
        }
        result.Add(path[path.Count - 1]);
        return result;
    }

    /// <summary>
    /// Walks the cameFrom links back from goal. The goal must have been reached from start, or the
    /// lookup throws. The start cell is left out of the result.
    /// </summary>
    private static List<Point> BuildPath(Dictionary<Point, Point> cameFrom, Point start, Point goal)
    {
        var path = new List<Point>();
        Point current = goal;
        while (current != start)
        {
            path.Add(current);
            current = cameFrom[current];
        }
        path.Reverse();
        return path;
    }
}
