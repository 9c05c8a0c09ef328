namespace WelneLia.Core.State;

/// <summary>
/// Brings a save's garden up to the current yard (<see cref="PlayerHomeLayout.ExteriorDecor"/>):
/// a garden piece the player planted on a cell that a yard tree, bush or rock now stands on is
/// taken up and its full price paid back. Runs once per yard version. Pure; it only touches the
/// save.
/// </summary>
public static class YardMigration
{
    /// <summary>Raise this when the yard's decor changes.</summary>
    public const int CurrentVersion = 1;

    public static void Apply(SaveModel save)
    {
        if (save.YardGardenVersion >= CurrentVersion) return;
        // Yard pieces block the cell their position rounds to.
        var blocked = PlayerHomeLayout.ExteriorDecor
            .Select(d => (Col: (int)MathF.Round(d.WorldX), Row: (int)MathF.Round(d.WorldY)))
            .ToHashSet();
        foreach (PlacedItem piece in save.PlacedFurniture.ToList())
        {
            BuildItem item = BuildCatalog.Get(piece.Kind);
            if (item.Category != BuildCategory.Garden || !blocked.Contains((piece.Col, piece.Row))) continue;
            save.PlacedFurniture.Remove(piece);
            save.Wallet += item.Price;
        }
        save.YardGardenVersion = CurrentVersion;
    }
}
