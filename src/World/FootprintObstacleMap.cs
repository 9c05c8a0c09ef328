namespace WelneLia.Core.World;

using Microsoft.Xna.Framework;

/// <summary>
/// A multi-cell-aware obstacle test built on a caller-supplied single-cell
/// blocked predicate plus an optional per-edge walkability predicate.
/// </summary>
public class FootprintObstacleMap
{
    private readonly System.Func<Point, bool> _isCellBlocked;
    private readonly System.Func<Point, Point, bool> _canWalkBetween;

    public FootprintObstacleMap(System.Func<Point, bool> isCellBlocked,
                                System.Func<Point, Point, bool>? canWalkBetween = null)
    {
        _isCellBlocked = isCellBlocked;
        // With no edge predicate, every step between adjacent cells counts as walkable.
        _canWalkBetween = canWalkBetween ?? ((_, _) => true);
    }

    public bool IsCellBlocked(Point cell) => _isCellBlocked(cell);

    public bool CanWalkBetween(Point a, Point b) => _canWalkBetween(a, b);

    /// <summary>
    /// The nearest free orthogonal neighbour just outside the given building footprint --
    /// where an actor should stand to interact with it. Returns null when the footprint is
    /// fully enclosed.
    /// </summary>
    public Point? FindNearestApproachCell(System.Collections.Generic.IReadOnlyCollection<Point> footprint, Vector2 fromWorld)
    {
        // A HashSet passed in is used as is. Any other collection is copied so Contains stays
        // cheap.
        var footprintSet = footprint as System.Collections.Generic.HashSet<Point>
            ?? new System.Collections.Generic.HashSet<Point>(footprint);
        var neighbors = new[]
        {
            new Point(1, 0), new Point(-1, 0), new Point(0, 1), new Point(0, -1)
        };

        Point? best = null;
        float bestDistSq = float.MaxValue;

        // Ties keep the first candidate found, because the comparison below is strict. Which one
        // that is depends on the set's enumeration order.
        foreach (var cell in footprintSet)
        {
            foreach (var d in neighbors)
            {
                var candidate = new Point(cell.X + d.X, cell.Y + d.Y);
                // Neighbours inside the building itself are never approach cells.
                if (footprintSet.Contains(candidate)) continue;
                if (IsCellBlocked(candidate)) continue;
                // Distance is measured in world space, not in cell steps, so it follows the
                // isometric projection.
                float distSq = Vector2.DistanceSquared(IsoGrid.GridToWorld(candidate.X, candidate.Y), fromWorld);
                if (distSq < bestDistSq)
                {
                    bestDistSq = distSq;
                    best = candidate;
                }
            }
        }
        // Null when the footprint is empty or every outside neighbour is blocked.
        return best;
    }

    /// <summary>
    /// Rotates a footprint-local (col, row) offset by 90 degrees per quarter turn.
    /// </summary>
    public static Vector2 RotateLocalOffset(Vector2 local, int rotationTurns)
    {
        // Normalises any turn count to 0..3. For example, -1 becomes 3 and 5 becomes 1.
        switch (((rotationTurns % 4) + 4) % 4)
        {
            case 1: return new Vector2(local.Y, -local.X);
            case 2: return new Vector2(-local.X, -local.Y);
            case 3: return new Vector2(-local.Y, local.X);
            default: return local;
        }
    }

    /// <summary>
    /// Bounds (minCol, maxCol, minRow, maxRow) of a rotated width x depth footprint.
    /// </summary>
    public static (int minCol, int maxCol, int minRow, int maxRow) RotatedFootprintBounds(
        int width, int depth, int rotationTurns)
    {
        // Only the corner cells are needed, because a quarter-turn keeps the rectangle
        // axis-aligned.
        var corners = new[]
        {
            new Vector2(0, 0), new Vector2(width - 1, 0), new Vector2(0, depth - 1), new Vector2(width - 1, depth - 1)
        };
        float minCol = float.MaxValue, maxCol = float.MinValue;
        float minRow = float.MaxValue, maxRow = float.MinValue;
        foreach (var corner in corners)
        {
            var rotated = RotateLocalOffset(corner, rotationTurns);
            minCol = System.MathF.Min(minCol, rotated.X);
            maxCol = System.MathF.Max(maxCol, rotated.X);
            minRow = System.MathF.Min(minRow, rotated.Y);
            maxRow = System.MathF.Max(maxRow, rotated.Y);
        }
        // Rounding removes float noise. Example: 3x2 at one turn gives cols 0..1 and rows -2..0.
        return ((int)System.MathF.Round(minCol), (int)System.MathF.Round(maxCol),
                (int)System.MathF.Round(minRow), (int)System.MathF.Round(maxRow));
    }

    /// <summary>
    /// The (col, row) cells occupied by a width-by-depth footprint anchored at (col, row),
    /// rotated.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Point> GetOccupiedCells(
        int col, int row, int width, int depth, int rotationTurns)
    {
        var (minCol, maxCol, minRow, maxRow) = RotatedFootprintBounds(width, depth, rotationTurns);

        // Offsets can be negative after rotation, so cells can lie left of or above the anchor.
        for (int c = minCol; c <= maxCol; c++)
            for (int r = minRow; r <= maxRow; r++)
                yield return new Point(col + c, row + r);
    }
}
