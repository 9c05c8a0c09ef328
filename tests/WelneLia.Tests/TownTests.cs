using System.Reflection;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Driving;
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Scenes;
using WelneLia.Core.Scenes.Driving;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.World;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The town (Town2DScreen) on the test game's screen manager, stepped frame by frame and clicked
/// through the pointer as a player would: opening, walking into a place and out, the map's ways of getting
/// there, traffic and lights, a practice drive from the phone's driving app, and day and night.
/// </summary>
[Collection(GameFixture.Collection)]
public sealed class TownTests : IDisposable
{
    // The map's travel panel (TownMapOverlay.PanelBounds at the 1280-wide layout): Walk, Bus, Cycle, Drive.
    static readonly Point[] ModeButtons = { new(1101, 222), new(1101, 306), new(1101, 390), new(1101, 474) };
    // The gas and brake pedals of the drive HUD.
    static readonly Point Gas = new(976, 654), Brake = new(860, 654);

    readonly GameFixture _game;
    TimeSpan _time;
    SpriteBatch? _batch;

    static SaveModel Save => GameState.Instance.Save;
    /// <summary>Where the town last put the player (it writes the save every frame).</summary>
    static Vector2 Where => new(Save.TownX, Save.TownY);
    GameScreen Current => _game.Screens.Current;

    public TownTests(GameFixture game)
    {
        _game = game;
        GameState.Instance.ResetToNewGame();
        TownTravel.Journey.Clear();
        TimeControl.Set(TimeSpeed.Normal);
        PointerInput.SetStateForTests(640, 360, false);
        _game.Run(() =>
        {
            _game.Screens.Register("Town2D", () => new Town2DScreen());
            _game.Screens.Register("Location", () => new LocationMenuScreen());
            _game.Screens.Register("GameStart", () => new GameStartScreen());
            _game.Screens.Register("DriveApp", () => new DriveAppScreen());
        });
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TELNELIN_OPENMAP", null);
        Environment.SetEnvironmentVariable("TELNELIN_MAPSELECT", null);
        TownTravel.Journey.Clear();
        PointerInput.SetStateForTests(640, 360, false);
        _game.Run(() => { while (_game.Screens.Depth > 0) _game.Screens.Pop(); });
    }

    void Step(double seconds, bool draw = false)
    {
        _time += TimeSpan.FromSeconds(seconds);
        var time = new GameTime(_time, TimeSpan.FromSeconds(seconds));
        _game.Screens.Update(time);
        if (!draw) return;
        _batch ??= new SpriteBatch(_game.GraphicsDevice);
        _game.Screens.Draw(time, _batch);
    }

    void Frames(int count, bool draw = false) => _game.Run(() => { for (int i = 0; i < count; i++) Step(0.05, draw); });

    /// <summary>Steps 1/20 s frames until <paramref name="done"/> holds; false if it never does.</summary>
    bool Until(Func<bool> done, int frames = 6000)
    {
        bool ok = false;
        _game.Run(() => { for (int i = 0; i < frames && !(ok = done()); i++) Step(0.05); });
        return ok;
    }

    void Click(Point p)
    {
        PointerInput.SetStateForTests(p.X, p.Y, true);
        Frames(1);
        PointerInput.SetStateForTests(p.X, p.Y, false);
        Frames(1);
    }

    void Open(string screen) => _game.Run(() => _game.Screens.NavigateToNow(screen));

    /// <summary>The town opened with the map showing <paramref name="lot"/>'s travel panel.</summary>
    void OpenMapOn(string lot)
    {
        Environment.SetEnvironmentVariable("TELNELIN_OPENMAP", "1");
        Environment.SetEnvironmentVariable("TELNELIN_MAPSELECT", lot);
        Open("Town2D");
        Environment.SetEnvironmentVariable("TELNELIN_OPENMAP", null);
        Environment.SetEnvironmentVariable("TELNELIN_MAPSELECT", null);
        Frames(2);
    }

    /// <summary>A lot's world rectangle (x0, y0, x1, y1) from the town's map data.</summary>
    static Vector4 Lot(string name)
    {
        using var doc = JsonDocument.Parse(TownFiles.ReadAllText(TownFiles.FindDirectory(), "maps.json"));
        JsonElement w = doc.RootElement.GetProperty("town").GetProperty("lots").EnumerateArray()
            .First(l => l.GetProperty("name").GetString() == name).GetProperty("world");
        return new Vector4(w[0].GetSingle(), w[1].GetSingle(), w[2].GetSingle(), w[3].GetSingle());
    }

    static Vector2 Centre(Vector4 lot) => new((lot.X + lot.Z) / 2, (lot.Y + lot.W) / 2);

    /// <summary>A world point on screen, the camera being on the player at the desktop zoom (0.55 screen
    /// pixels per art pixel; world (1,0) is 32 art pixels across and 16 down).</summary>
    static Point OnScreen(Vector2 world)
    {
        Vector2 d = world - Where;
        return new Point(640 + (int)(32f * (d.X - d.Y) * 0.55f), 360 + (int)(16f * (d.X + d.Y) * 0.55f));
    }

    [Fact]
    public void OpensByTheHomeDoorAndTheNextStartResumesWhereThePlayerWas()
    {
        Open("Town2D");
        Frames(2, draw: true);
        Assert.IsType<Town2DScreen>(Current);
        Assert.Equal(("Town2D", "upper"), (Save.LastPlace, Save.TownArea));
        Assert.InRange(Vector2.Distance(Where, Centre(Lot("Home"))), 0f, 9f);

        // Left in the other district: a guest's next start loads the save from disk and resumes there.
        Save.TownArea = "central";
        (Save.TownX, Save.TownY) = (150f, 68f);
        GameState.Instance.SaveToDisk();
        GameState.Instance.ResetToNewGame();
        Open("GameStart");
        Frames(3, draw: true);
        Assert.IsType<Town2DScreen>(Current);
        Assert.Equal("central", Save.TownArea);
        Assert.InRange(Vector2.Distance(Where, new Vector2(150f, 68f)), 0f, 2f);
    }

    [Fact]
    public void ClickingAPlaceWalksInAndLeavingComesOutOfItsDoor()
    {
        Open("Town2D");
        Frames(2);
        Vector2 cafe = Centre(Lot("Cafe / Hangout"));
        Click(OnScreen(cafe));
        Assert.Equal(("Cafe / Hangout", TravelMode.Walk), (TownTravel.Journey.TargetLot, TownTravel.Journey.Mode));
        Assert.True(Until(() => Current is LocationMenuScreen));

        // Leave: back out of its own door.
        Click(new Point(115, 658));
        Frames(2);
        Assert.IsType<Town2DScreen>(Current);
        Assert.InRange(Vector2.Distance(Where, cafe), 0f, 9f);
    }

    [Fact]
    public void TheMapWalksToAPlaceInTheNextDistrict()
    {
        OpenMapOn("Bank");
        Click(ModeButtons[0]);
        Assert.Equal(("Bank", TravelMode.Walk), (TownTravel.Journey.TargetLot, TownTravel.Journey.Mode));
        Assert.True(Until(() => Current is LocationMenuScreen));
        Assert.Equal("central", LocationMenuScreen.ReturnArea);
        Assert.Equal(500, Save.Wallet);
    }

    [Fact]
    public void TheMapTakesTheBusToAPlaceInTheNextDistrictAndChargesTheFare()
    {
        OpenMapOn("Cafe");
        Click(ModeButtons[1]);
        Assert.Equal(("Cafe", TravelMode.Bus), (TownTravel.Journey.TargetLot, TownTravel.Journey.Mode));
        Assert.True(Until(() => TownTravel.Journey.Riding));
        Assert.Equal(500 - TownTravel.FareNextDistrict, Save.Wallet, 2);
        Assert.True(Until(() => Current is LocationMenuScreen));
        Assert.Equal("central", LocationMenuScreen.ReturnArea);
        Assert.False(TownTravel.Journey.Active);
    }

    [Fact]
    public void TheMapDrivesThePlayersOwnCarToAPlaceAndBurnsFuel()
    {
        Save.Driving.HasLicence = true;
        var car = new OwnedCar { Name = "Used hatchback" };
        Save.Finance.Cars.Add(car);
        Assert.True(InsuranceService.Buy(Save, InsuranceService.PlanOf("auto_liability")!).Ok);
        OpenMapOn("Gym");
        Click(ModeButtons[3]);
        Assert.False(TownTravel.Journey.Active);

        // Gas until close to the gym's door, then brake to a stop there.
        Vector2 gym = Centre(Lot("Gym"));
        PointerInput.SetStateForTests(Gas.X, Gas.Y, true);
        Assert.True(Until(() => Vector2.Distance(Where, gym) < 16f || Current is LocationMenuScreen));
        PointerInput.SetStateForTests(Brake.X, Brake.Y, true);
        Assert.True(Until(() => Current is LocationMenuScreen, 600));
        PointerInput.SetStateForTests(Brake.X, Brake.Y, false);
        Assert.True(FuelService.Level(car) < FuelService.SpecFor(car).TankGallons);
    }

    [Fact]
    public void TheMapTakesNoTripItCannotPayForNorABikeRideYet()
    {
        Save.Wallet = 0;
        OpenMapOn("Cafe");
        Click(ModeButtons[1]);   // the bus: "Needs $2.50"
        Click(ModeButtons[2]);   // cycling: "Unlocks later"
        Click(ModeButtons[3]);   // no car
        Frames(20);
        var map = (TownMapOverlay)typeof(Town2DScreen).GetField("_map", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Current)!;
        Assert.True(map.IsOpen);
        Assert.False(TownTravel.Journey.Active);
        Assert.Equal(0, Save.Wallet);
        Assert.InRange(Vector2.Distance(Where, Centre(Lot("Home"))), 0f, 9f);
    }

    [Fact]
    public void TrafficMovesAndTheLightsChangeAsTheTownRuns()
    {
        Open("Town2D");
        Frames(1);
        var traffic = (TownTraffic)typeof(Town2DScreen).GetField("_traffic", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Current)!;
        Junction lights = traffic.Junctions.First(j => j.Control == JunctionControl.Signal);
        var seen = new HashSet<LightState>();
        var before = traffic.Cars.Take(traffic.ActiveCars).Select(c => c.Position).ToList();
        for (int i = 0; i < 700; i++)
        {
            Frames(1);
            seen.Add(lights.ArrowState(lights.Approaches[0]));
            // Crossing roads are never both let go.
            foreach (Junction j in traffic.Junctions.Where(j => j.Control == JunctionControl.Signal))
                Assert.False(j.Approaches.Any(a => a.Group == 0 && j.ArrowState(a) != LightState.Red)
                          && j.Approaches.Any(a => a.Group == 1 && j.ArrowState(a) != LightState.Red));
        }
        Assert.Equal(3, seen.Count);
        Assert.Contains(traffic.Cars.Take(before.Count), c => !before.Contains(c.Position));
    }

    [Fact]
    public void APracticeDriveFromTheDrivingAppIsLogged()
    {
        Save.Driving.HasPermit = true;
        Save.Driving.PermitExpiresDay = 90;
        Open("Town2D");
        Frames(1);
        DriveAppScreen.InTown = true;
        _game.Run(() => _game.Screens.Push("DriveApp"));
        Frames(1);
        Click(new Point(720, 398));   // "Practice drive (with an adult)"
        Assert.IsType<Town2DScreen>(Current);
        Frames(1);
        Assert.Null(Town2DScreen.StartDriveNow);

        // An hour of game time with the gas held, then the session ends and logs the practice.
        PointerInput.SetStateForTests(Gas.X, Gas.Y, true);
        Assert.True(Until(() => Save.Driving.PracticeHours >= 0.99));
        PointerInput.SetStateForTests(Gas.X, Gas.Y, false);
        Assert.True(Save.Driving.PracticeHours < 1.1);
    }

    [Fact]
    public void ARoadTestBookedAtTheDmvStartsAtItsDoorAndEndingItEarlyIsScoredThere()
    {
        Save.Driving.HasPermit = true;
        Save.Driving.PermitExpiresDay = 90;
        _game.Run(() => _game.Screens.Register("Dmv", () => new DmvScreen()));
        // What the DMV's "Book the road test" hands the town.
        Town2DScreen.NextDrive = new DriveRequest(DriveMode.RoadTest, 0, "DMV");
        Town2DScreen.NextArea = "central";
        Town2DScreen.NextDoorLot = "DMV";
        Open("Town2D");
        Frames(1);
        Assert.Equal("central", Save.TownArea);
        Vector2 start = Where;
        Assert.InRange(Vector2.Distance(start, Centre(Lot("DMV"))), 0f, 12f);
        PointerInput.SetStateForTests(Gas.X, Gas.Y, true);
        Frames(60);
        PointerInput.SetStateForTests(Gas.X, Gas.Y, false);
        Frames(1);
        Assert.True(Vector2.Distance(Where, start) > 5f);

        // "End drive" (the Home button while driving): the examiner marks it abandoned, at the DMV.
        Click(new Point(72, 231));
        Assert.IsType<DmvScreen>(Current);
        Assert.False(Save.Driving.RoadTestPassed);
        Assert.NotEmpty(Save.Driving.LastRoadTestReport);
        Assert.Equal("central", LocationMenuScreen.ReturnArea);
    }

    [Fact]
    public void WalkingThroughAGateIntoTheHomeDistrictArrivesAtThatGateNotTheHomeDoor()
    {
        Town2DScreen.NextArea = "central";
        Town2DScreen.NextResume = new Vector2(123f, 70f);   // by the gate to Maple Heights
        Open("Town2D");
        Frames(2);
        Click(new Point(530, 392));                         // "Go" on "Head on to Maple Heights?"
        Assert.True(Until(() => Save.TownArea == "upper", 200));
        Frames(2);
        Assert.InRange(Vector2.Distance(Where, new Vector2(116f, 70f)), 0f, 2f);
    }

    [Fact]
    public void ADriveToADoorFurtherAlongTheCarsOwnRoadStarts()
    {
        Save.Driving.HasLicence = true;
        Save.Finance.Cars.Add(new OwnedCar { Name = "Used hatchback" });
        Assert.True(InsuranceService.Buy(Save, InsuranceService.PlanOf("auto_liability")!).Ok);
        // Just in from the gate, on the road the bank stands on, heading away from the gate.
        Town2DScreen.NextArea = "central";
        Town2DScreen.NextResume = new Vector2(124f, 70f);
        OpenMapOn("Bank");
        Vector2 start = Where;
        Click(ModeButtons[3]);
        PointerInput.SetStateForTests(Gas.X, Gas.Y, true);
        Frames(60);
        PointerInput.SetStateForTests(Gas.X, Gas.Y, false);
        Assert.True(Vector2.Distance(Where, start) > 3f);
    }

    [Fact]
    public void TheTownIsLitByDayAndDarkAtNight()
    {
        Open("Town2D");
        Frames(1);
        float Brightness()
        {
            float sum = 0;
            Frames(20);   // past the fade-in
            _game.Run(() =>
            {
                using var target = new RenderTarget2D(_game.GraphicsDevice, 1280, 720, false, SurfaceFormat.Color, DepthFormat.Depth24);
                _game.GraphicsDevice.SetRenderTarget(target);
                Step(0.05, draw: true);
                _game.GraphicsDevice.SetRenderTarget(null);
                var pixels = new Color[1280 * 720];
                target.GetData(pixels);
                foreach (Color c in pixels) sum += c.R + c.G + c.B;
                sum /= pixels.Length;
            });
            return sum;
        }
        float noon = Brightness();                                   // the game starts at 13:00
        GameState.Instance.Clock.AdvanceGameMinutes(10 * 60);        // 23:00
        float night = Brightness();
        Assert.True(night < noon * 0.7f, $"noon {noon}, night {night}");
        GameState.Instance.Clock.AdvanceGameMinutes(10 * 60);        // 09:00 the next day
        Assert.True(Brightness() > night * 1.3f);
    }
}
