namespace WelneLia.Core.State;

/// <summary>
/// Works out which floor cells belong to one enclosed room. Pure.
///
/// Flood-fills the floor cells from a starting cell, stepping only where the
/// caller says two neighbouring cells are not separated, and reports every
/// cell that was reachable in the order it was found.
/// </summary>
public static class RoomFinder
{
    /// <summary>The four ways a flood-fill may step, in a fixed order.</summary>
    private static readonly Microsoft.Xna.Framework.Point[] Steps =
    [
        new(1, 0), new(-1, 0), new(0, 1), new(0, -1),
    ];

    /// <summary>
    /// A room with more cells than this is treated as no room at all, so a
    /// floor that is not closed off cannot flood-fill the whole map.
    /// </summary>
    public const int MaxRoomCells = 160;

    /// <summary>
    /// All cells of the room containing <paramref name="start"/>, or empty when
    /// that cell holds no floor or the room grows past <see cref="MaxRoomCells"/>.
    /// </summary>
    public static IReadOnlyList<Microsoft.Xna.Framework.Point> FindRoom(
        Microsoft.Xna.Framework.Point start,
        Func<Microsoft.Xna.Framework.Point, bool> hasFloor,
        Func<Microsoft.Xna.Framework.Point, Microsoft.Xna.Framework.Point, bool> separated)
    {
        // A start cell without floor yields an empty room rather than a one-cell room, so callers
        // can treat empty as "no room here" in both cases.
        if (!hasFloor(start)) return Array.Empty<Microsoft.Xna.Framework.Point>();

        var seen = new HashSet<Microsoft.Xna.Framework.Point> { start };
        var queue = new Queue<Microsoft.Xna.Framework.Point>();
        queue.Enqueue(start);
        var cells = new List<Microsoft.Xna.Framework.Point> { start };

        while (queue.Count > 0)
        {
            Microsoft.Xna.Framework.Point cell = queue.Dequeue();
            foreach (Microsoft.Xna.Framework.Point step in Steps)
            {
                var next = new Microsoft.Xna.Framework.Point(cell.X + step.X, cell.Y + step.Y);
                // The start is marked seen before the loop, so it is never stepped back into; each
                // cell is added once, which keeps the cap check exact.
                if (seen.Contains(next) || !hasFloor(next) || separated(cell, next)) continue;
                seen.Add(next);
                cells.Add(next);
                // The cap is checked as each cell is added, so an open floor stops after 161 cells
                // instead of exploring everything reachable first.
                if (cells.Count > MaxRoomCells) return Array.Empty<Microsoft.Xna.Framework.Point>();
                queue.Enqueue(next);
            }
        }

        // Cells come out in breadth-first order from the start, so the start is always at index 0.
        return cells;
    }

    /// <summary>
    /// The cell whose centre is nearest the room's own centroid; on a tie the
    /// earlier cell is kept.
    /// </summary>
    public static Microsoft.Xna.Framework.Point Centre(IReadOnlyList<Microsoft.Xna.Framework.Point> room)
    {
        if (room.Count == 0)
            throw new ArgumentException("A room needs at least one cell.", nameof(room));
        float cx = 0, cy = 0;
        foreach (Microsoft.Xna.Framework.Point cell in room) { cx += cell.X; cy += cell.Y; }
        var centroid = new Microsoft.Xna.Framework.Vector2(cx / room.Count, cy / room.Count);
        Microsoft.Xna.Framework.Point best = room[0];
        float bestDistance = float.MaxValue;
        foreach (Microsoft.Xna.Framework.Point cell in room)
        {
            float distance = Microsoft.Xna.Framework.Vector2.DistanceSquared(
                new Microsoft.Xna.Framework.Vector2(cell.X, cell.Y), centroid);
            // The small margin means a later cell must be clearly nearer to win; for a 2x1 room
            // with both cells at 0.25 from the centroid, the first cell is kept.
            if (distance < bestDistance - 0.0001f) { best = cell; bestDistance = distance; }
        }
        return best;
    }
}
