/*
 * Exercises the packaged town on the shared test game. One test checks that every catalogued place
 * has a lot in one of the two districts and that both districts have lots. Another runs each
 * action of each place from a fresh game at the first hour the place is open and the action
 * allowed, clicks its menu row, then checks the clock and wallet or the marker screen reached. The
 * last clicks the Home building in the 3D town through a camera set like the town's own and
 * expects the home screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Scenes;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.World;
using Xunit;

namespace WelneLia.Tests;

/// <summary>The packaged town and what runs on it: the places' lots, their menus and the 3D town.</summary>
[Collection(GameFixture.Collection)]
public class TownDataTests
{
    readonly GameFixture _game;
    /// <summary>
    /// Each update sees 0.1 s elapsed, so the loop counts below are tenths of a second.
    /// </summary>
    static readonly GameTime Frame = new(TimeSpan.Zero, TimeSpan.FromSeconds(0.1));
    static readonly (string Id, string Name)[] Areas = { ("upper", "Maple Heights"), ("central", "Willow Creek") };

    public TownDataTests(GameFixture game) => _game = game;

    /// <summary>A screen that only marks where a place sent the player.</summary>
    sealed class Mark(string name) : GameScreen
    {
        public string Name { get; } = name;
        public override void Update(GameTime gameTime) { }
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch) { }
    }

    /// <summary>
    /// Each run starts from a new game with no save file on disk and no journey in progress, then
    /// sets the wallet.
    /// </summary>
    static void NewGame(double wallet)
    {
        GameState.Instance.ResetToNewGame();
        File.Delete(GameState.GetSaveFilePath());
        TownTravel.Journey.Clear();
        GameState.Instance.Save.Wallet = wallet;
    }

    /// <summary>
    /// Up, down, up at one point with an update after each, so the screens see a full press and
    /// release.
    /// </summary>
    void Click(Point at)
    {
        PointerInput.SetStateForTests(at.X, at.Y, leftDown: false);
        _game.Screens.Update(Frame);
        PointerInput.SetStateForTests(at.X, at.Y, leftDown: true);
        _game.Screens.Update(Frame);
        PointerInput.SetStateForTests(at.X, at.Y, leftDown: false);
        _game.Screens.Update(Frame);
    }

    [Fact]
    public void EveryPlaceIsALotOfOneOfTheTwoDistricts() => _game.Run(() =>
    {
        var map = new TownMapOverlay(_game.GraphicsDevice, _game.Content.Load<SpriteFont>("Fonts/DebugFont"), TownFiles.Packaged, Areas);
        foreach (LocationDef place in LocationCatalog.Locations)
        {
            TownMapOverlay.MapLot? lot = map.FindLot(place.Key);
            Assert.NotNull(lot);
            Assert.Contains(lot.Area, Areas.Select(a => a.Id));
        }
        Assert.All(Areas, a => Assert.NotEmpty(map.LotsOf(a.Id)));
        map.Dispose();
    });

    [Fact]
    public void EveryActionOfEveryPlaceRunsOrOpensItsScreen() => _game.Run(() =>
    {
        // Every screen a place action may lead to is a marker that records its name, so the test
        // can tell where the action went.
        foreach (string name in new[] { "Purchase", "Credit", "Tax", "Shift", "Workout", "ReportCard", "Enrol", "Health", "Clinic",
                                        "Grocery", "Dmv", "SchoolDay", "Telnelin", "Jobs", "Scam", "Banking", "PlayerHome", "Town2D" })
            _game.Screens.Register(name, () => new Mark(name));
        _game.Screens.Register("Location", () => new LocationMenuScreen());
        // The clock stands still but for what the actions themselves take.
        TimeControl.Set(TimeSpeed.Paused);
        try
        {
            foreach (LocationDef place in LocationCatalog.Locations)
                for (int row = 0; row < place.Actions.Count; row++)
                {
                    NewGame(500);
                    SaveModel save = GameState.Instance.Save;
                    save.Finance.Cars.Add(new OwnedCar { Name = "Used sedan", Fuel = 1 });
                    PlaceAction action = place.Actions[row];
                    // The first hour of the week the place is open and the action allowed.
                    double at = Enumerable.Range(0, 7 * 24).Select(h => h + 0.5)
                        .First(h => place.Hours.IsOpen((int)(h / 24), h % 24) && action.Blocker(save, h % 24) == null);
                    // For example, a first open hour of 9 gives at 9.5 and 34200 seconds.
                    save.GameTimeSeconds = at * 3600;
                    LocationMenuScreen.Open(place.Key, place.Key, "upper");
                    _game.Screens.NavigateTo("Location");
                    _game.Screens.Update(Frame);
                    // Row buttons are 96 pixels apart: row 0 is clicked at y 250, row 2 at y 442.
                    Click(new Point(60, 20 + 210 + 96 * row + 20));
                    // Up to 60 updates, 6 seconds, for the action to finish or leave the menu.
                    for (int i = 0; i < 60 && _game.Screens.Current is LocationMenuScreen; i++)
                        _game.Screens.Update(Frame);

                    // Car and Tuition open Purchase, any Workout: target opens Workout, and other
                    // targets open the screen of that name.
                    string? next = action.GoToScreen;
                    // Actions with no screen, or Fuel, must advance the clock by exactly their
                    // minutes: 30 minutes from 34200 ends at 36000.
                    if (next is null || next == "Fuel")
                        Assert.Equal(at * 3600 + action.Minutes * 60, GameState.Instance.Save.GameTimeSeconds, 3);
                    else
                        Assert.Equal(next is "Car" or "Tuition" ? "Purchase" : next.StartsWith("Workout:", StringComparison.Ordinal) ? "Workout" : next,
                            Assert.IsType<Mark>(_game.Screens.Current).Name);
                    // Only actions that stay in place and pay nothing must take their effective
                    // cost from the $500.
                    if (next is null && action.PayGross == 0)
                        Assert.Equal(500 - action.EffectiveCost(save), GameState.Instance.Save.Wallet, 2);
                }
        }
        finally { TimeControl.Set(TimeSpeed.Normal); }
    });

    [Fact]
    public void Town3DOpensAndWalksIntoHome() => _game.Run(() =>
    {
        NewGame(20);
        _game.Screens.Register("Town3D", () => new TownScreen());
        _game.Screens.Register("PlayerHome", () => new Mark("PlayerHome"));
        _game.Screens.NavigateTo("Town3D");
        _game.Screens.Update(Frame);
        using (var spriteBatch = new SpriteBatch(_game.GraphicsDevice))
            _game.Screens.Draw(Frame, spriteBatch);

        // The same camera TownScreen starts with, over the player's start: the Home lot's building
        // (8 wide, its front at (-23.5, -5.5) facing east) stands just west of it.
        var camera = new IsoCameraController(_game.GraphicsDevice, new[] { 0.5f, 0.75f, 1.2f, 1.8f, 2.8f }, 2)
        { Center = TownMap.PlayerStart, CameraDistance = 140f, BaseOrthoHeight = 36f };
        camera.RefreshViewProjection();
        // The front is at x -23.5 and the building is 8 wide, so x -27.5 is its middle, 4 units
        // behind the front.
        Vector2 home = camera.WorldToScreen(new Vector2(-27.5f, -5.5f));
        Click(new Point((int)home.X, (int)home.Y));
        // Up to 100 updates, 10 seconds, for the player to walk to the door and go in.
        for (int i = 0; i < 100 && _game.Screens.Current is TownScreen; i++)
            _game.Screens.Update(Frame);
        Assert.Equal("PlayerHome", Assert.IsType<Mark>(_game.Screens.Current).Name);
    });
}
