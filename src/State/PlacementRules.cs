using Microsoft.Xna.Framework;

namespace WelneLia.Core.State;

/// <summary>
/// Where a furniture or bathroom piece may stand on the home grid. Pure: the caller says what is
/// inside the lot, which cells have a floor and which edges a wall or wall attachment blocks.
/// </summary>
public static class PlacementRules
{
    /// <summary>
    /// The edge between two side-by-side cells, named the way walls are stored: an edge between
    /// two columns belongs to the eastern cell with FlipX set, an edge between two rows to the
    /// southern cell with FlipX clear. Both orders of the two cells give the same edge.
    /// </summary>
    public static (int Col, int Row, bool FlipX) EdgeBetween(Point a, Point b)
    {
        if (a.X != b.X)
        {
            Point east = a.X > b.X ? a : b;
            return (east.X, east.Y, true);
        }
        Point south = a.Y > b.Y ? a : b;
        return (south.X, south.Y, false);
    }

    /// <summary>
    /// Null when a piece covering <paramref name="cells"/> fits: every cell is inside the lot and
    /// has a floor, and no wall or wall attachment stands between two of its cells. Otherwise the
    /// reason, for the first rule broken in that order.
    /// </summary>
    public static string? CheckFurniture(
        IReadOnlyList<Point> cells,
        Func<Point, bool> inLot,
        Func<Point, bool> hasFloor,
        Func<Point, Point, bool> edgeBlocked)
    {
        foreach (Point cell in cells)
            if (!inLot(cell)) return "That's outside your lot!";
        foreach (Point cell in cells)
            if (!hasFloor(cell)) return "That needs to stand on a floor!";
        // Each pair of neighbouring cells is tested once, from its western or northern cell.
        foreach (Point cell in cells)
        {
            var east = new Point(cell.X + 1, cell.Y);
            var south = new Point(cell.X, cell.Y + 1);
            if ((cells.Contains(east) && edgeBlocked(cell, east)) || (cells.Contains(south) && edgeBlocked(cell, south)))
                return "Can't fit through a wall!";
        }
        return null;
    }
}
