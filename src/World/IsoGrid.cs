/*
 * Converts between flat world positions, grid coordinates and 3D points. With CellSize 1, world
 * and grid values match, and flat Y becomes world Z.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.World;

public static class IsoGrid
{
    public const float CellSize = 1f;
    public static Vector2 GridToWorld(float col, float row)
    {
        return new Vector2(col * CellSize, row * CellSize);
    }

    public static Vector2 WorldToGrid(Vector2 world)
    {
        return new Vector2(world.X / CellSize, world.Y / CellSize);
    }

    public static Vector3 ToWorld3D(Vector2 flat)
    {
        return new Vector3(flat.X, 0f, flat.Y);
    }

    public static Point WorldToCell(Vector2 world)
    {
        var grid = WorldToGrid(world);
        // MathF.Round rounds halves to even, so 2.5 goes to cell 2 and 3.5 to cell 4.
        return new Point((int)MathF.Round(grid.X), (int)MathF.Round(grid.Y));
    }
}
