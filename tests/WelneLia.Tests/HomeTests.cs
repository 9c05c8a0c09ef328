/*
 * Drives the player's home screen through the shared GameFixture: each test resets the GameState
 * singleton, opens PlayerHomeScreen on the fixture's own screen manager and plays 1/30 s frames
 * with simulated pointer presses. It asserts on the save and on the screen's private fields, read
 * through reflection. Clicks aim at cells through the screen's own WorldToScreen3D, so they follow
 * whatever camera and zoom the screen has at that moment. The places the home can leave for are
 * registered as Elsewhere screens that carry their name, so a test checks where it went by reading
 * Screens.Current. One test calls GridPathfinder directly, and one compares back-buffer pixels.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Input;
using WelneLia.Core.Scenes;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.UI;
using WelneLia.Core.UI.Tour;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The player's home, opened on the test game's screen manager and played through the pointer:
/// frames are Update then Draw, as the host runs them (the build mode's floating buttons are laid
/// out while drawing). The screen's camera and player are read through reflection only to find
/// where a cell shows on screen and where the player stands.
/// </summary>
[Collection(GameFixture.Collection)]
public class HomeTests
{
    private readonly GameFixture _game;

    public HomeTests(GameFixture game) => _game = game;

    /// <summary>A screen that stands in for a place the home leaves for, by the name it was opened under.</summary>
    private sealed class Elsewhere(string name) : GameScreen
    {
        public string Name { get; } = name;
        public override void Update(GameTime gameTime) { }
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch) { }
    }

    /// <summary>
    /// Resets the game first, so no save, clock speed or furniture from an earlier test carries
    /// over. setUp runs after the tour fields are written, so a test can still override them, and
    /// before the screen is made, so the screen's first frame already sees the test's values. The
    /// final cast throws if navigation left some other screen on top.
    /// </summary>
    private PlayerHomeScreen Open(Action<SaveModel>? setUp = null)
    {
        GameState.Instance.ResetToNewGame();
        TimeControl.Set(TimeSpeed.Normal);
        var save = GameState.Instance.Save;
        save.TourOffered = true;
        save.TourHomeStep = -1;
        save.TourBuildVersion = TourEngine.BuildTourVersion;
        setUp?.Invoke(save);
        // Releases the pointer at (0, 0) so a press left over from an earlier test is not read as
        // a click on the first frames.
        PointerInput.SetStateForTests(0, 0, false);
        _game.Run(() =>
        {
            // Each exit gets an Elsewhere carrying its own name, so a test can tell the town view
            // from the kitchen after the home leaves.
            foreach (var name in new[] { "TownView", "Kitchen", "CharactorRoom" })
                _game.Screens.Register(name, () => new Elsewhere(name));
            _game.Screens.Register("PlayerHome", () => new PlayerHomeScreen());
            _game.Screens.NavigateToNow("PlayerHome");
        });
        // Two frames give the new screen an Update and a Draw, so its buttons have bounds before a
        // test reads them.
        Frames(2);
        return (PlayerHomeScreen)_game.Screens.Current;
    }

    /// <summary>
    /// Each call is the fixture's Frame: 1/30 s of Update then Draw on the tests' own screen
    /// manager.
    /// </summary>
    private void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) _game.Frame();
    }

    /// <summary>
    /// GetField returns null for a name the screen does not have, so a renamed field fails here as
    /// a NullReferenceException. The cast also unboxes value fields such as bool and Point?.
    /// </summary>
    private static T Field<T>(object screen, string name) =>
        (T)screen.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(screen)!;

    /// <summary>
    /// Picks the overload from the arguments' runtime types, so no argument may be null; a Vector3
    /// argument selects WorldToScreen3D(Vector3).
    /// </summary>
    private static object Call(object screen, string name, params object[] args) =>
        screen.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance, args.Select(a => a.GetType()).ToArray())!
            .Invoke(screen, args)!;

    /// <summary>Where a point at this height above a cell's centre shows on screen.</summary>
    private static Point ScreenOf(PlayerHomeScreen home, float col, float row, float height = 0f) =>
        ((Vector2)Call(home, "WorldToScreen3D", new Vector3(col, height, row))).ToPoint();

    /// <summary>
    /// Returns the position in cell units: X is the column and Y the row, which is why a new game
    /// reads (2, 2).
    /// </summary>
    private static Vector2 PlayerPosition(PlayerHomeScreen home) => Field<WelneLia.Core.Movement.ClickToMoveActor>(home, "_player").Position;

    /// <summary>
    /// Bounds are read at click time, so they are those of the last frame's layout.
    /// </summary>
    private static Button ButtonOf(PlayerHomeScreen home, string name) => Field<Button>(home, name);

    /// <summary>
    /// The condition is checked before every frame and once more after the loop. With the default
    /// of 600 frames a test waits at most 20 s of game time, after which the assertion fails with
    /// the optional explanation.
    /// </summary>
    private void FramesUntil(Func<bool> done, int max = 600, Func<string>? why = null)
    {
        for (int i = 0; i < max && !done(); i++) Frames();
        Assert.True(done(), why?.Invoke());
    }

    /// <summary>Zoom out to the whole house with the Zoom - button.</summary>
    private void ZoomOut(PlayerHomeScreen home)
    {
        // Each press goes through the fixture's Click, which spends three frames. The 40 extra
        // frames pass before any cell is aimed at, so ScreenOf reads the camera as it stands after
        // them.
        _game.Click(ButtonOf(home, "_zoomOutButton").Bounds.Center);
        _game.Click(ButtonOf(home, "_zoomOutButton").Bounds.Center);
        Frames(40);
    }

    [Fact]
    public void TheHomeOpensWithTheStarterHouse()
    {
        var home = Open();
        var save = GameState.Instance.Save;
        // Every piece of fixed decor must be present with its exact kind, cell and rotation, and
        // the count check rules out anything extra.
        Assert.Equal(HouseStages.Starter.Version, save.StarterHomeLayoutVersion);
        foreach (var fixture in PlayerHomeLayout.FixedDecor)
            Assert.Contains(save.PlacedFurniture, p => (p.Kind, p.Col, p.Row, p.RotationTurns) == (fixture.Key, fixture.Col, fixture.Row, fixture.RotationTurns));
        Assert.Equal(PlayerHomeLayout.FixedDecor.Count, save.PlacedFurniture.Count);
        Assert.Equal(SaveModel.StartingWallet, save.Wallet);
        Assert.Equal(new Vector2(2, 2), PlayerPosition(home));
    }

    [Fact]
    public void ClickingTheFloorWalksThePlayerThereThroughADoor()
    {
        var home = Open();
        ZoomOut(home);
        // From the bedroom to the living room: the only way is the door at (4, 5).
        _game.Click(ScreenOf(home, 4, 7));
        // Collects the rounded cell of every frame's position. A door is passed through in a frame
        // or two, so only the cells actually visited appear here.
        var passed = new HashSet<Point>();
        FramesUntil(() =>
        {
            var at = PlayerPosition(home);
            passed.Add(new Point((int)MathF.Round(at.X), (int)MathF.Round(at.Y)));
            // Counts as arrived within 0.1 cell of the target; 300 frames allow 10 s of walking.
            return Vector2.Distance(at, new Vector2(4, 7)) < 0.1f;
        }, 300, () => $"at {PlayerPosition(home)} passed {string.Join(",", passed)}");
        Assert.Contains(new Point(4, 5), passed);
    }

    /// <summary>Opens build mode and chooses the trash can, the first item of the Furniture tab.</summary>
    private PlayerHomeScreen ChooseTrashCan(Action<SaveModel>? setUp = null)
    {
        var home = Open(setUp);
        _game.Click(ButtonOf(home, "_buildModeButton").Bounds.Center);
        Assert.True(Field<bool>(home, "_buildModeOpen"));
        _game.Click(ButtonOf(home, "_tabFurnitureButton").Bounds.Center);
        // (64, 650) is the first slot of the item strip in the bottom left.
        _game.Click(new Point(20 + 44, 650));
        Assert.Equal("TrashCan", Field<string>(home, "_selectedObject"));
        return home;
    }

    [Fact]
    public void BuildModeBuysPlacesMovesRotatesAndSellsWithUndoAndRedo()
    {
        var home = ChooseTrashCan();
        var save = GameState.Instance.Save;
        int house = save.PlacedFurniture.Count;
        // Tapping a free cell puts the ghost there; only the confirm button buys it, for 25,
        // leaving 475 of the starting 500.
        _game.Click(ScreenOf(home, 3, 2));
        _game.Click(ButtonOf(home, "_confirmPlaceButton").Bounds.Center);
        var can = save.PlacedFurniture[^1];
        Assert.Equal(("TrashCan", 3, 2, 0), (can.Kind, can.Col, can.Row, can.RotationTurns));
        Assert.Equal(500 - 25, save.Wallet);

        // Tap it to select it, drag it one cell over, turn it.
        _game.Click(ScreenOf(home, 3, 2));
        Assert.Same(can, Field<PlacedItem>(home, "_selectedPlaced"));
        var from = ScreenOf(home, 3, 2);
        var to = ScreenOf(home, 3, 3);
        // A drag: a press at the old cell, one frame, the held pointer moved to the new cell for
        // two frames, then the release and two more frames.
        PointerInput.SetStateForTests(from.X, from.Y, true);
        Frames();
        PointerInput.SetStateForTests(to.X, to.Y, true);
        Frames(2);
        PointerInput.SetStateForTests(to.X, to.Y, false);
        Frames(2);
        Assert.Equal((3, 3), (can.Col, can.Row));
        _game.Click(ButtonOf(home, "_floatRotateButton").Bounds.Center);
        Assert.Equal(1, can.RotationTurns);

        // Sell it for its refund, then undo the sale, the turn and the move, and redo the move.
        _game.Click(ButtonOf(home, "_floatSellButton").Bounds.Center);
        _game.Click(ButtonOf(home, "_confirmDeleteButton").Bounds.Center);
        Assert.DoesNotContain(can, save.PlacedFurniture);
        Assert.Equal(475 + BuildCatalog.SellRefund(25), save.Wallet);
        // Three undos revert the sale, the turn and the move in that order, leaving the same
        // object back at (3, 2) unturned with the refund taken back.
        for (int i = 0; i < 3; i++) _game.Click(ButtonOf(home, "_undoButton").Bounds.Center);
        Assert.Equal((3, 2, 0), (can.Col, can.Row, can.RotationTurns));
        Assert.Equal(475, save.Wallet);
        _game.Click(ButtonOf(home, "_redoButton").Bounds.Center);
        Assert.Equal((3, 3, 0), (can.Col, can.Row, can.RotationTurns));
        // The last two undos revert the move again and then the purchase, so the house is back to
        // its starting furniture and 500 in the wallet.
        _game.Click(ButtonOf(home, "_undoButton").Bounds.Center);
        _game.Click(ButtonOf(home, "_undoButton").Bounds.Center);
        Assert.Equal(house, save.PlacedFurniture.Count);
        Assert.Equal(500, save.Wallet);
    }

    [Fact]
    public void APurchaseIsRefusedWithoutTheMoney()
    {
        // Ten in the wallet is less than the trash can's 25, so the purchase must fail while the
        // choice stays selected.
        var home = ChooseTrashCan(save => save.Wallet = 10);
        var save = GameState.Instance.Save;
        int house = save.PlacedFurniture.Count;
        _game.Click(ScreenOf(home, 3, 2));
        _game.Click(ButtonOf(home, "_confirmPlaceButton").Bounds.Center);
        Assert.Equal(house, save.PlacedFurniture.Count);
        Assert.Equal(10, save.Wallet);
        Assert.Equal("Insufficient funds!", Field<string>(home, "_insufficientFundsMessage"));
        Assert.Equal("TrashCan", Field<string>(home, "_selectedObject"));
    }

    [Fact]
    public void APlaceTakenByFurnitureIsRefused()
    {
        var home = ChooseTrashCan();
        var save = GameState.Instance.Save;
        int house = save.PlacedFurniture.Count;
        // Tapping the bed would select it, so the ghost is put down free and dragged onto the bed.
        _game.Click(ScreenOf(home, 3, 2));
        var from = ScreenOf(home, 3, 2);
        var to = ScreenOf(home, 0, 1);
        PointerInput.SetStateForTests(from.X, from.Y, true);
        Frames();
        PointerInput.SetStateForTests(to.X, to.Y, true);
        Frames(2);
        PointerInput.SetStateForTests(to.X, to.Y, false);
        Frames(2);
        // The ghost follows the drag onto the bed's cell, and the reason is worked out before
        // confirming. On confirming, that same reason is shown in the message field that also
        // reports missing funds.
        Assert.Equal(new Point(0, 1), Field<Point?>(home, "_pendingPlacementCell"));
        Assert.Equal("Space taken by the Single Bed.", Field<string>(home, "_ghostReason"));
        _game.Click(ButtonOf(home, "_confirmPlaceButton").Bounds.Center);
        Assert.Equal(house, save.PlacedFurniture.Count);
        Assert.Equal(500, save.Wallet);
        Assert.Equal("Space taken by the Single Bed.", Field<string>(home, "_insufficientFundsMessage"));
    }

    [Fact]
    public void WallsGoUpAsARoomAndFloorsAsARectangle()
    {
        var home = Open();
        var save = GameState.Instance.Save;
        int house = save.PlacedFurniture.Count;
        _game.Click(ButtonOf(home, "_buildModeButton").Bounds.Center);
        _game.Click(ButtonOf(home, "_tabWallsButton").Bounds.Center);
        _game.Click(new Point(20 + 44, 650));
        Assert.Equal("wallpainted", Field<string>(home, "_selectedObject"));
        _game.Click(ScreenOf(home, 2, 2));
        _game.Click(ScreenOf(home, 3, 2));
        // Two taps mark the corners; the mode button switches from single pieces to the room
        // outline before confirming.
        _game.Click(ButtonOf(home, "_drawModeButton").Bounds.Center);
        _game.Click(ButtonOf(home, "_confirmPlaceButton").Bounds.Center);
        // Room mode outlines cells (2..3, 2): four walls along the rows and two across.
        Assert.Equal(house + 6, save.PlacedFurniture.Count);
        // 6 walls at 40 each cost 240, leaving 260.
        Assert.Equal(500 - 6 * 40, save.Wallet);

        _game.Click(ButtonOf(home, "_tabFloorsButton").Bounds.Center);
        _game.Click(new Point(20 + 44, 650));
        Assert.Equal("carpet_floor", Field<string>(home, "_selectedObject"));
        // The bedroom's carpet already covers (1..2, 3): a rectangle there buys nothing.
        _game.Click(ScreenOf(home, 1, 3));
        _game.Click(ScreenOf(home, 2, 3));
        _game.Click(ButtonOf(home, "_confirmPlaceButton").Bounds.Center);
        Assert.Equal(house + 6, save.PlacedFurniture.Count);
        Assert.Equal("Space occupied!", Field<string>(home, "_insufficientFundsMessage"));
        // Two new cells north of the house at 38 each take another 76, leaving 184.
        _game.Click(ScreenOf(home, 0, -1));
        _game.Click(ScreenOf(home, 1, -1));
        _game.Click(ButtonOf(home, "_confirmPlaceButton").Bounds.Center);
        Assert.Equal(house + 8, save.PlacedFurniture.Count);
        Assert.Equal(500 - 6 * 40 - 2 * 38, save.Wallet);

        // The top-down view draws too; closing build mode keeps what was bought.
        _game.Click(ButtonOf(home, "_viewButton").Bounds.Center);
        Frames(20);
        _game.Click(ButtonOf(home, "_closeBuildButton").Bounds.Center);
        Assert.False(Field<bool>(home, "_buildModeOpen"));
        Assert.Equal(house + 8, save.PlacedFurniture.Count);
    }

    /// <summary>Clicks a piece of the starter house and plays until the condition holds.</summary>
    private PlayerHomeScreen Use(float col, float row, float height, Action<SaveModel> needs, Func<SaveModel, bool> done)
    {
        // needs is applied before the screen is made; up to 900 frames, 30 s of game time, are
        // played for the use to finish.
        var home = Open(needs);
        ZoomOut(home);
        _game.Click(ScreenOf(home, col, row, height));
        FramesUntil(() => done(GameState.Instance.Save), 900);
        return home;
    }

    [Fact]
    public void SleepingInBedRestoresSleepAndWakesAtSix()
    {
        // The bed is clicked at a point 0.6 above the middle of (0, 0.5). Waking at six means
        // 21600 seconds into the day, and the last wait lets the interaction end before the test
        // closes.
        var home = Use(0, 0.5f, 0.6f, s => s.Sleep = 20, s => s.Sleep >= 85);
        Assert.Equal(6 * 3600, GameState.Instance.Save.GameTimeSeconds % 86400, 3);
        FramesUntil(() => Field<object?>(home, "_interactionKind") == null);
    }

    [Fact]
    public void TheShowerRestoresHygiene() => Use(9, 0, 1f, s => s.Hygiene = 10, s => s.Hygiene == 100);

    [Fact]
    public void AnAlmostEmptyBathDrawsNoWater()
    {
        // The same piece as the shower is used, so the bath's water level field is set afterwards
        // and the screen is drawn with each level.
        var home = Use(9, 0, 1f, s => s.Hygiene = 10, s => s.Hygiene == 100);
        FramesUntil(() => Field<object?>(home, "_interactionKind") == null);
        Color[] Drawn(float level)
        {
            // The field is written from the test thread, outside Run; only the drawing and the
            // back-buffer read go through the game's thread.
            home.GetType().GetField("_batheWaterLevel", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(home, level);
            Color[] pixels = null!;
            _game.Run(() =>
            {
                var device = _game.GraphicsDevice;
                using var batch = new SpriteBatch(device);
                _game.Screens.Draw(new GameTime(), batch);
                pixels = new Color[device.PresentationParameters.BackBufferWidth * device.PresentationParameters.BackBufferHeight];
                device.GetBackBufferData(pixels);
            });
            return pixels;
        }
        // Identical pixels at levels 0 and 0.001 mean a nearly empty bath adds nothing to the
        // picture.
        Assert.Equal(Drawn(0f), Drawn(0.001f));
    }

    [Fact]
    public void APathNeverCutsACornerIntoACellWalledOnTheSidesItComesFrom()
    {
        // (1, 1) is walled on its north and west edges, so from (0, 0) it is reached round the walls.
        var walls = new[] { (new Point(1, 0), new Point(1, 1)), (new Point(0, 1), new Point(1, 1)) };
        // The bounds cover cells -3 to 3 on each axis. No cell is blocked, and a step is refused
        // only when its edge is walled in either direction.
        var path = WelneLia.Core.Movement.GridPathfinder.FindPath(Point.Zero, new Point(1, 1), new Rectangle(-3, -3, 7, 7),
            _ => false, (a, b) => !walls.Contains((a, b)) && !walls.Contains((b, a)));
        Assert.Equal(new Point(1, 1), path![^1]);
        // A direct diagonal step from (0, 0) would give a path of at most two points, so a longer
        // one has gone round the walls.
        Assert.True(path.Count > 2, string.Join(" ", path));
    }

    [Fact]
    public void UsingTheTelevisionLiftsTheMood()
    {
        Use(1, 5, 0.5f, s => s.Mood = 40, s => s.Mood > 40);
        // Mood must rise by exactly 12, checked to one decimal place.
        Assert.Equal(40 + 12, GameState.Instance.Save.Mood, 1);
    }

    [Fact]
    public void TheFridgeOpensTheKitchen()
    {
        Use(9, 6, 1.5f, _ => { }, _ => _game.Screens.Current is not PlayerHomeScreen);
        Assert.Equal("Kitchen", Assert.IsType<Elsewhere>(_game.Screens.Current).Name);
        // A depth of 2 means the kitchen was pushed on top of the home rather than replacing it.
        Assert.Equal(2, _game.Screens.Depth);
    }

    [Fact]
    public void WeekdayHomeworkDoneInTheFirstWeekComesBackTheNextWeek()
    {
        // Monday (day 1) at 18:30 of a new game: the quiz is three answers, each shown for two seconds.
        var home = Open(s => s.GameTimeSeconds = (1 * 24 + 18.5) * 3600);
        _game.Click(ButtonOf(home, "_homeworkButton").Bounds.Center);
        for (int question = 0; question < 3; question++)
        {
            _game.Click(ButtonOf(home, "_quizBtnA").Bounds.Center);
            // 61 frames are about 2.03 s, just past the two seconds each answer is shown.
            Frames(61);
        }
        var save = GameState.Instance.Save;
        Assert.True(save.MondayDone);
        Assert.False(Field<bool>(home, "_homeworkButtonVisible"));

        // Day 8 at the same hour is the next Monday; one frame is enough for the done flag to
        // clear and the button to show again.
        save.GameTimeSeconds = (8 * 24 + 18.5) * 3600;
        Frames();
        Assert.False(save.MondayDone);
        Assert.True(Field<bool>(home, "_homeworkButtonVisible"));
    }

    [Fact]
    public void TheTownButtonAndTheLotsEdgeLeaveForTown()
    {
        var home = Open();
        _game.Click(ButtonOf(home, "_townButton").Bounds.Center);
        Assert.Equal("TownView", Assert.IsType<Elsewhere>(_game.Screens.Current).Name);

        // Opening again resets the game, so the second half starts from a fresh home.
        home = Open();
        Field<WelneLia.Core.Movement.ClickToMoveActor>(home, "_player").Position = new Vector2(16, 2);
        // The camera is centred on the player too, so cell (17, 2), one step past the player, is
        // on screen to be clicked.
        home.GetType().GetField("_cameraCenter", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(home, new Vector2(16, 2));
        Frames();
        _game.Click(ScreenOf(home, 17, 2));
        FramesUntil(() => _game.Screens.Current is not PlayerHomeScreen);
        Assert.Equal("TownView", Assert.IsType<Elsewhere>(_game.Screens.Current).Name);
    }
}
