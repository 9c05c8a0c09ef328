namespace WelneLia.Core.State;

/// <summary>Which part of the house a fixed piece belongs to.</summary>
public enum DecorLayer
{
    Floor,
    Wall,
    WallSurface,
    WallAttachment,
    Curtains,
    Furniture,
}

/// <summary>A fixed piece of the house on the home grid, by column and row; RotationTurns counts
/// quarter turns.</summary>
public sealed record DecorInstance(string Key, int Col, int Row, int RotationTurns, DecorLayer Layer);

/// <summary>A yard piece outside the house (tree:N, bush:N, rock:N or a model key), at a world
/// position in cells.</summary>
public sealed record ExteriorDecorInstance(string Key, float WorldX, float WorldY);

/// <summary>The starter house: its fixed walls, floors, doors and fittings, and its yard.</summary>
public static class PlayerHomeLayout
{
    /// <summary>
    /// A 10 x 10 house on cells (0, 0) to (9, 9): a carpeted bedroom (columns 0-5, rows 0-4), a
    /// tiled bathroom (columns 6-9, rows 0-4) and a wooden kitchen and living area (rows 5-9). A
    /// wall at an even turn stands on the north edge of its cell, at an odd turn on the west edge.
    /// The front door (5, 10) opens south onto the path to the street.
    /// </summary>
    public static readonly IReadOnlyList<DecorInstance> FixedDecor = BuildStarterHouse();

    /// <summary>Trees and bushes round the house, rocks at the sides and roses by the front path;
    /// the path itself (column 5, below the front door) stays clear.</summary>
    public static readonly IReadOnlyList<ExteriorDecorInstance> ExteriorDecor = new List<ExteriorDecorInstance>
    {
        new("tree:0", -3f, -3f),
        new("tree:1", 13f, -2f),
        new("tree:3", -3f, 13f),
        new("tree:5", 14f, 13f),
        new("OakTree", 14f, 5f),
        new("bush:0", -2f, 4f),
        new("bush:1", 12f, 9f),
        new("rock:0", 12f, 2f),
        new("rock:1", -3f, 9f),
        new("RoseBush", 3f, 12f),
        new("RoseBush", 7f, 12f),
    };

    private static List<DecorInstance> BuildStarterHouse()
    {
        var decor = new List<DecorInstance>();
        void Floor(string key, int left, int top, int right, int bottom)
        {
            for (int row = top; row <= bottom; row++)
                for (int col = left; col <= right; col++)
                    decor.Add(new(key, col, row, 0, DecorLayer.Floor));
        }
        // Walls along the north edges of row `row`, or the west edges of column `col`.
        void WallsAlongRow(int row, int left, int right)
        {
            for (int col = left; col <= right; col++) decor.Add(new("wallpainted", col, row, 0, DecorLayer.Wall));
        }
        void WallsAlongColumn(int col, int top, int bottom)
        {
            for (int row = top; row <= bottom; row++) decor.Add(new("wallpainted", col, row, 1, DecorLayer.Wall));
        }
        void Attach(string key, int col, int row, int turns) => decor.Add(new(key, col, row, turns, DecorLayer.WallAttachment));
        void Furnish(string key, int col, int row, int turns) => decor.Add(new(key, col, row, turns, DecorLayer.Furniture));

        Floor("carpet_floor", 0, 0, 5, 4);
        Floor("tiled_floor", 6, 0, 9, 4);
        Floor("Wood_Floor2", 0, 5, 9, 9);

        WallsAlongRow(0, 0, 9);
        WallsAlongRow(10, 0, 9);
        WallsAlongColumn(0, 0, 9);
        WallsAlongColumn(10, 0, 9);
        // Inside: bedroom and bathroom above the living area, and between each other.
        WallsAlongRow(5, 0, 9);
        WallsAlongColumn(6, 0, 4);

        Attach("FrontDoor", 5, 10, 0);
        Attach("InternalDoor", 4, 5, 0);
        Attach("InternalDoor", 8, 5, 0);
        Attach("Window", 2, 0, 0);
        Attach("Window", 0, 2, 1);
        Attach("Window", 0, 7, 1);
        Attach("Window", 2, 10, 0);
        Attach("Window", 8, 10, 0);

        // A quarter turn count faces the front: 0 south, 2 north, 3 west.
        Furnish("single_bed", 0, 0, 0);
        Furnish("study_desk", 5, 0, 0);
        Furnish("Toilet", 6, 0, 0);
        Furnish("BathroomSink", 7, 0, 0);
        Furnish("Shower", 9, 0, 0);
        Furnish("Tv_wood", 1, 5, 0);
        Furnish("sofa_plush_double", 1, 8, 2);
        Furnish("Fridge_classic", 9, 6, 3);
        Furnish("oven_old", 9, 7, 3);
        Furnish("counter_basic", 9, 8, 3);
        return decor;
    }
}
