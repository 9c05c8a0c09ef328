namespace WelneLia.Core.State;

/// <summary>Which way a building's entrance (or a lamp) faces.</summary>
public enum Facing
{
    South,
    East,
    North,
    West,
}
