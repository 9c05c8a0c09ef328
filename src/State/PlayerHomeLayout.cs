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
    public static readonly IReadOnlyList<DecorInstance> FixedDecor = new List<DecorInstance>();

    public static readonly IReadOnlyList<ExteriorDecorInstance> ExteriorDecor = new List<ExteriorDecorInstance>();
}
