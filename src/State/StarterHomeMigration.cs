namespace WelneLia.Core.State;

/// <summary>
/// Hands a house stage's starting fixtures to the save once: they become the player's own placed
/// pieces, to move, sell or keep, and the save's <see cref="SaveModel.StarterHomeLayoutVersion"/>
/// is raised to the stage's version, after which the stage's fixtures are no longer drawn on their
/// own. Pure; it only touches the save.
/// </summary>
public static class StarterHomeMigration
{
    public static void Apply(SaveModel save, HouseStage stage)
    {
        if (save.StarterHomeLayoutVersion >= stage.Version) return;
        // A piece already standing the same way on the same cell (from an earlier copy of the
        // layout) is not doubled.
        var fixtures = stage.StartingFixtures
            .Where(f => !save.PlacedFurniture.Any(p =>
                p.Kind == f.Key && p.Col == f.Col && p.Row == f.Row && p.RotationTurns == f.RotationTurns))
            .Select(f => new PlacedItem { Kind = f.Key, Col = f.Col, Row = f.Row, RotationTurns = f.RotationTurns });
        // The house goes first in the list, so the player's own pieces keep drawing over it.
        save.PlacedFurniture.InsertRange(0, fixtures.ToList());
        save.StarterHomeLayoutVersion = stage.Version;
    }
}
