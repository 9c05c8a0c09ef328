namespace WelneLia.Core.World;

using Microsoft.Xna.Framework;

/// <summary>
/// A placed, walk-up-to-able world object with an authoritative
/// row/col footprint (multi-cell buildings).
/// </summary>
public record Interactable(string Key, Point AnchorCell,
    System.Collections.Generic.IReadOnlyList<Point> Footprint, int RotationTurns = 0);
