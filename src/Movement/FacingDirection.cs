namespace WelneLia.Core.Movement;

/// <summary>Eight-way facing, in the order of its sectors' angles: 0° East, 90° South (screen Y down).</summary>
public enum FacingDirection
{
    East,
    SouthEast,
    South,
    SouthWest,
    West,
    NorthWest,
    North,
    NorthEast,
}
