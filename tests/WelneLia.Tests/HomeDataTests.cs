/*
 * Checks the home data without a running game: the placement rules, with the lot, floor and wall
 * tests built from PlayerHomeLayout's fixed decor, and the starter house and yard migrations that
 * fold that layout into a save's placed furniture. A second class, on the shared game fixture,
 * opens the 3D home screen, draws one frame into an off-screen target and counts its grey pixels.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Scenes;
using WelneLia.Core.State;
using WelneLia.Core.World;
using Xunit;

namespace WelneLia.Tests;

// The placement rules and the migrations that hand the house and the yard to a save.
public class HomeDataTests
{
    // PlayerHomeScreen's LotCells.
    static readonly Rectangle Lot = new(-5, -5, 22, 21);

    /// <summary>
    /// A model with a footprint covers every cell that footprint reaches at the piece's rotation; a
    /// model without one covers only its own cell.
    /// </summary>
    static IReadOnlyList<Point> Cells(DecorInstance d) =>
        ModelCatalog.Footprints.TryGetValue(d.Key, out var f)
            ? FootprintObstacleMap.GetOccupiedCells(d.Col, d.Row, f.Width, f.Depth, d.RotationTurns).ToList()
            : new[] { new Point(d.Col, d.Row) };

    /// <summary>
    /// A cell has a floor only when a fixed Floor-layer piece sits on exactly that column and row.
    /// </summary>
    static bool HasFloor(Point c) =>
        PlayerHomeLayout.FixedDecor.Any(d => d.Layer == DecorLayer.Floor && d.Col == c.X && d.Row == c.Y);

    static bool EdgeBlocked(Point a, Point b)
    {
        // EdgeBetween names the wall slot between two neighbouring cells and the axis it runs
        // along: (3,5)→(3,4) gives (3,5,false), and (4,2)→(5,2) gives (5,2,true).
        var (col, row, flipX) = PlacementRules.EdgeBetween(a, b);
        // A wall blocks only when its rotation matches that axis: an odd number of quarter turns
        // for flipX true, an even number for false.
        return PlayerHomeLayout.FixedDecor.Any(d => d.Layer is DecorLayer.Wall or DecorLayer.WallAttachment
            && d.Col == col && d.Row == row && (d.RotationTurns % 2 == 1) == flipX);
    }

    [Fact]
    public void MigrationKeepsThePlayersPiecesAndDoesNotDoubleOnes()
    {
        var save = new SaveModel();
        DecorInstance fridge = PlayerHomeLayout.FixedDecor.First(d => d.Key == "Fridge_classic");
        var own = new PlacedItem { Kind = "TrashCan", Col = 3, Row = 7 };
        // The fridge is placed exactly as the fixed layout has it, so the migration must treat it
        // as already present.
        save.PlacedFurniture.Add(new PlacedItem { Kind = fridge.Key, Col = fridge.Col, Row = fridge.Row, RotationTurns = fridge.RotationTurns });
        save.PlacedFurniture.Add(own);

        StarterHomeMigration.Apply(save, HouseStages.Starter);

        Assert.Single(save.PlacedFurniture, p => p.Kind == "Fridge_classic");
        Assert.Same(own, save.PlacedFurniture[^1]);
        // Every fixed piece plus the trash can, with the fridge counted only once.
        Assert.Equal(PlayerHomeLayout.FixedDecor.Count + 1, save.PlacedFurniture.Count);
    }

    [Fact]
    public void FurnitureIsRefusedOutsideTheLotOffTheFloorAndAcrossAWall()
    {
        // A bed at column 0, row 4, unrotated; its footprint reaches across a fixed bedroom wall.
        var bedAcrossTheBedroomWall = new DecorInstance("single_bed", 0, 4, 0, DecorLayer.Furniture);
        Assert.Equal("Can't fit through a wall!",
            PlacementRules.CheckFurniture(Cells(bedAcrossTheBedroomWall), Lot.Contains, HasFloor, EdgeBlocked));
        Assert.Equal("That's outside your lot!",
            PlacementRules.CheckFurniture(new[] { new Point(17, 2) }, Lot.Contains, HasFloor, EdgeBlocked));
        Assert.Equal("That needs to stand on a floor!",
            PlacementRules.CheckFurniture(new[] { new Point(12, 12) }, Lot.Contains, HasFloor, EdgeBlocked));

        Assert.Equal((3, 5, false), PlacementRules.EdgeBetween(new Point(3, 5), new Point(3, 4)));
        Assert.Equal((5, 2, true), PlacementRules.EdgeBetween(new Point(4, 2), new Point(5, 2)));
    }

    [Fact]
    public void YardMigrationTakesUpPlantsUnderTheYardDecorOnce()
    {
        var save = new SaveModel();
        ExteriorDecorInstance tree = PlayerHomeLayout.ExteriorDecor[0];
        // The bush sits on the cell nearest the tree's world position.
        var underTree = new PlacedItem { Kind = "RoseBush", Col = (int)MathF.Round(tree.WorldX), Row = (int)MathF.Round(tree.WorldY) };
        var free = new PlacedItem { Kind = "RoseBush", Col = 12, Row = 12 };
        save.PlacedFurniture.AddRange(new[] { underTree, free });
        double wallet = save.Wallet;

        YardMigration.Apply(save);

        Assert.Equal(new[] { free }, save.PlacedFurniture);
        // The plant that is taken up is refunded at its catalog price.
        Assert.Equal(wallet + BuildCatalog.Get("RoseBush").Price, save.Wallet);
        save.PlacedFurniture.Add(underTree);
        // Once it has run on a save, the migration leaves a plant under the tree in place.
        YardMigration.Apply(save);
        Assert.Equal(2, save.PlacedFurniture.Count);
    }
}

[Collection(GameFixture.Collection)]
public class HomeDataScreenTests
{
    readonly GameFixture _game;

    public HomeDataScreenTests(GameFixture game) => _game = game;

    [Fact]
    public void PlayerHome3DOpensAndDrawsThePlacedModels() => _game.Run(() =>
    {
        GraphicsDevice device = _game.GraphicsDevice;
        _game.Screens.Register("PlayerHome3D", () => new PlayerHome3DScreen());
        _game.Screens.NavigateTo("PlayerHome3D");
        var frame = new GameTime(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1 / 60.0));
        using var target = new RenderTarget2D(device, 1280, 720, false, SurfaceFormat.Color, DepthFormat.Depth24);
        device.SetRenderTarget(target);
        _game.Screens.Update(frame);
        _game.Screens.Draw(frame, new SpriteBatch(device));
        // Unbinds the target so its pixels can be read back.
        device.SetRenderTarget(null);

        Assert.IsType<PlayerHome3DScreen>(_game.Screens.Current);
        // The placeholder models are white, lit grey; the ground and the sky are green.
        var pixels = new Color[1280 * 720];
        target.GetData(pixels);
        // Below the top 80 rows, a grey pixel has equal channels strictly between 40 and 250,
        // which excludes the green ground and sky and pure black or white.
        int grey = pixels.Skip(1280 * 80).Count(c => c.R == c.G && c.G == c.B && c.R is > 40 and < 250);
        Assert.True(grey > 2000, $"{grey} grey pixels");
    });
}
