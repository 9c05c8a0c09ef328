using System.IO.Compression;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Driving;
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Rendering;
using WelneLia.Core.Scenes;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.UI;
using WelneLia.Core.World;
using Xunit;

namespace WelneLia.Tests;

/// <summary>The packaged town and what runs on it: the map's trips, the places' menus, the traffic
/// and the 3D town.</summary>
[Collection(GameFixture.Collection)]
public class TownDataTests
{
    readonly GameFixture _game;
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

    static void NewGame(double wallet)
    {
        GameState.Instance.ResetToNewGame();
        File.Delete(GameState.GetSaveFilePath());
        TownTravel.Journey.Clear();
        GameState.Instance.Save.Wallet = wallet;
    }

    void Click(Point at)
    {
        PointerInput.SetStateForTests(at.X, at.Y, leftDown: false);
        _game.Screens.Update(Frame);
        PointerInput.SetStateForTests(at.X, at.Y, leftDown: true);
        _game.Screens.Update(Frame);
        PointerInput.SetStateForTests(at.X, at.Y, leftDown: false);
        _game.Screens.Update(Frame);
    }

    // The map fits its picture into (24, 70, Layout.Width - 48, 626); a lot's middle is found from
    // maps.json the same way. The travel panel's buttons go Walk, Bus, Cycle, Drive from y 202, 84 apart.
    static Point LotOnMap(string mapId, string lot)
    {
        using var doc = JsonDocument.Parse(TownFiles.ReadAllText(TownFiles.Packaged, "maps.json"));
        JsonElement map = doc.RootElement.GetProperty(mapId);
        float w = map.GetProperty("size")[0].GetInt32(), h = map.GetProperty("size")[1].GetInt32();
        float k = MathF.Min((Layout.Width - 48) / w, 626 / h);
        float x0 = 24 + ((Layout.Width - 48) - (int)(w * k)) / 2, y0 = 70 + (626 - (int)(h * k)) / 2;
        JsonElement r = map.GetProperty("lots").EnumerateArray().First(l => l.GetProperty("name").GetString() == lot).GetProperty("rect");
        return new Point((int)(x0 + (r[0].GetInt32() + r[2].GetInt32()) / 2f * k), (int)(y0 + (r[1].GetInt32() + r[3].GetInt32()) / 2f * k));
    }

    static Point ModeButton(TravelMode mode) => new(Layout.Width - 24 - 310 + 100, 70 + 132 + 20 + 84 * (int)mode);

    /// <summary>Opens the town on a fresh game with its map open, picks a lot and a way there, and
    /// runs the town until it leaves for another screen.</summary>
    GameScreen TravelFromTheMap(string lot, TravelMode mode)
    {
        _game.Screens.Register("Town2D", () => new Town2DScreen());
        _game.Screens.Register("Location", () => new LocationMenuScreen());
        Town2DScreen.OpenMapOnEntry = true;
        _game.Screens.NavigateTo("Town2D");
        _game.Screens.Update(Frame);
        // The map opens on the district the player is in; the other district is the third tab
        // (after "Whole town" 130 wide and the first district 150 wide, 8 apart, from x 24).
        string area = LotsArea(lot);
        if (area != "upper") Click(new Point(24 + 138 + 158 + 75, 16 + 19));
        Click(LotOnMap(area, lot));
        Click(ModeButton(mode));
        for (int i = 0; i < 6000 && _game.Screens.Current is Town2DScreen; i++)
            _game.Screens.Update(Frame);
        return _game.Screens.Current;
    }

    static string LotsArea(string lot)
    {
        using var doc = JsonDocument.Parse(TownFiles.ReadAllText(TownFiles.Packaged, "maps.json"));
        return doc.RootElement.GetProperty("town").GetProperty("lots").EnumerateArray()
            .First(l => l.GetProperty("name").GetString() == lot).GetProperty("area").GetString()!;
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
    public void WalkingFromTheMapEndsInThePlacesMenu() => _game.Run(() =>
    {
        NewGame(20);
        GameScreen end = TravelFromTheMap("Ezi's Grocery Store", TravelMode.Walk);
        Assert.IsType<LocationMenuScreen>(end);
        Assert.Equal("upper", LocationMenuScreen.ReturnArea);
        Assert.Equal(20, GameState.Instance.Save.Wallet);
    });

    [Fact]
    public void TheBusPaysItsFareAndCrossesIntoTheNextDistrict() => _game.Run(() =>
    {
        NewGame(20);
        GameScreen end = TravelFromTheMap("Bank", TravelMode.Bus);
        Assert.IsType<LocationMenuScreen>(end);
        Assert.Equal("central", LocationMenuScreen.ReturnArea);
        Assert.Equal(20 - TownTravel.FareNextDistrict, GameState.Instance.Save.Wallet, 2);
    });

    [Fact]
    public void TheMapOffersOnlyTheWaysThePlayerCanTake() => _game.Run(() =>
    {
        NewGame(1);
        SaveModel save = GameState.Instance.Save;
        var map = new TownMapOverlay(_game.GraphicsDevice, _game.Content.Load<SpriteFont>("Fonts/DebugFont"), TownFiles.Packaged, Areas);
        map.Open("upper");
        map.Select("Bank");
        (TownMapOverlay.MapLot Lot, TravelMode Mode)? Choose(TravelMode mode)
        {
            Point at = ModeButton(mode);
            PointerInput.SetStateForTests(at.X, at.Y, leftDown: false);
            map.Update(Vector2.Zero, save.Wallet, "upper");
            PointerInput.SetStateForTests(at.X, at.Y, leftDown: true);
            map.Update(Vector2.Zero, save.Wallet, "upper");
            PointerInput.SetStateForTests(at.X, at.Y, leftDown: false);
            return map.Update(Vector2.Zero, save.Wallet, "upper");
        }

        // A $2.50 fare with $1, a bike that isn't there yet, and a car without a licence.
        Assert.Null(Choose(TravelMode.Bus));
        Assert.Null(Choose(TravelMode.Cycle));
        Assert.Null(Choose(TravelMode.Drive));
        Assert.True(map.IsOpen);

        save.Wallet = 500;
        var bus = Choose(TravelMode.Bus);
        Assert.Equal(("Bank", TravelMode.Bus), (bus?.Lot.Name, bus?.Mode));
        Assert.False(map.IsOpen);

        save.Driving.HasLicence = true;
        save.Finance.Cars.Add(new OwnedCar { Name = "Used sedan" });
        Assert.True(InsuranceService.Buy(save, InsuranceService.PlanOf("auto_liability")!).Ok);
        map.Open("upper");
        map.Select("Bank");
        var drive = Choose(TravelMode.Drive);
        Assert.Equal(("Bank", TravelMode.Drive), (drive?.Lot.Name, drive?.Mode));
        Assert.False(map.IsOpen);
        map.Dispose();
    });

    [Fact]
    public void EveryActionOfEveryPlaceRunsOrOpensItsScreen() => _game.Run(() =>
    {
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
                    save.GameTimeSeconds = at * 3600;
                    LocationMenuScreen.Open(place.Key, place.Key, "upper");
                    _game.Screens.NavigateTo("Location");
                    _game.Screens.Update(Frame);
                    Click(new Point(60, 20 + 210 + 96 * row + 20));
                    for (int i = 0; i < 60 && _game.Screens.Current is LocationMenuScreen; i++)
                        _game.Screens.Update(Frame);

                    string? next = action.GoToScreen;
                    if (next is null || next == "Fuel")
                        Assert.Equal(at * 3600 + action.Minutes * 60, GameState.Instance.Save.GameTimeSeconds, 3);
                    else
                        Assert.Equal(next is "Car" or "Tuition" ? "Purchase" : next.StartsWith("Workout:", StringComparison.Ordinal) ? "Workout" : next,
                            Assert.IsType<Mark>(_game.Screens.Current).Name);
                }
        }
        finally { TimeControl.Set(TimeSpeed.Normal); }
    });

    [Fact]
    public void LeavingAPlaceComesOutOfItsDoorInItsDistrict() => _game.Run(() =>
    {
        NewGame(20);
        _game.Screens.Register("Town2D", () => new Mark("Town2D"));
        _game.Screens.Register("Location", () => new LocationMenuScreen());
        LocationMenuScreen.Open("Bank", "Bank", "central");
        _game.Screens.NavigateTo("Location");
        _game.Screens.Update(Frame);
        Click(new Point(20 + 20 + 75, 20 + 680 - 64 + 22));
        Assert.IsType<Mark>(_game.Screens.Current);
        Assert.Equal(("central", "Bank"), (Town2DScreen.NextArea, Town2DScreen.NextDoorLot));
        Town2DScreen.NextArea = Town2DScreen.NextDoorLot = null;
    });

    [Fact]
    public void TrafficOnTheTownsRoadsMovesAndKeepsCrossingLightsApart()
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Content/Town2D/town.json")));
        var roads = doc.RootElement.GetProperty("roads").EnumerateArray()
            .Select(r => (IReadOnlyList<Vector2>)r.EnumerateArray().Select(p => new Vector2(p[0].GetSingle(), p[1].GetSingle())).ToList()).ToList();
        var traffic = new TownTraffic(new RoadGraph(roads), 11);
        Assert.Equal(4, traffic.Junctions.Count(j => j.Control == JunctionControl.Signal));
        Assert.Single(traffic.Junctions, j => j.Control == Junction.Unsignalised);
        for (int i = 0; i < 8; i++) traffic.AddCar(null!, 4f);
        var start = traffic.Cars.Select(c => c.Position).ToList();

        var seen = new HashSet<LightState>();
        bool someoneWaited = false;
        for (int step = 0; step < 40 * 30; step++)
        {
            traffic.Update(1 / 30f, 12);
            foreach (Junction j in traffic.Junctions.Where(j => j.Control == JunctionControl.Signal))
            {
                var lights = j.Approaches.Select(a => (a.Group, Light: j.ArrowState(a))).ToList();
                seen.UnionWith(lights.Select(l => l.Light));
                // Crossing roads are never both let go.
                Assert.False(lights.Any(l => l.Group == 0 && l.Light != LightState.Red) && lights.Any(l => l.Group == 1 && l.Light != LightState.Red));
            }
            someoneWaited |= traffic.Cars.Take(traffic.ActiveCars).Any(c => c.Waiting);
        }
        Assert.Equal(3, seen.Count);
        Assert.True(someoneWaited);
        Assert.All(traffic.Cars.Take(traffic.ActiveCars), c => Assert.NotEqual(start[traffic.Cars.IndexOf(c)], c.Position));
    }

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
        Vector2 home = camera.WorldToScreen(new Vector2(-27.5f, -5.5f));
        Click(new Point((int)home.X, (int)home.Y));
        for (int i = 0; i < 100 && _game.Screens.Current is TownScreen; i++)
            _game.Screens.Update(Frame);
        Assert.Equal("PlayerHome", Assert.IsType<Mark>(_game.Screens.Current).Name);
    });

    [Fact]
    public void PngDecoderUndoesEveryRowFilter()
    {
        // A 2 x 5 RGB picture, one row per filter: None, Sub, Up, Average, Paeth.
        byte[][] rows =
        {
            new byte[] { 10, 20, 30, 200, 100, 50 }, new byte[] { 5, 250, 7, 9, 1, 255 }, new byte[] { 0, 128, 64, 32, 16, 8 },
            new byte[] { 90, 80, 70, 60, 50, 40 }, new byte[] { 255, 0, 255, 1, 2, 3 },
        };
        var raw = new MemoryStream();
        for (int y = 0; y < rows.Length; y++)
        {
            raw.WriteByte((byte)y);
            for (int i = 0; i < 6; i++)
            {
                int left = i >= 3 ? rows[y][i - 3] : 0, up = y > 0 ? rows[y - 1][i] : 0, upLeft = y > 0 && i >= 3 ? rows[y - 1][i - 3] : 0;
                int p = left + up - upLeft;
                int paeth = Math.Abs(p - left) <= Math.Abs(p - up) && Math.Abs(p - left) <= Math.Abs(p - upLeft) ? left
                    : Math.Abs(p - up) <= Math.Abs(p - upLeft) ? up : upLeft;
                int predicted = y switch { 0 => 0, 1 => left, 2 => up, 3 => (left + up) / 2, _ => paeth };
                raw.WriteByte((byte)(rows[y][i] - predicted));
            }
        }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string type, byte[] data)
        {
            png.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length });
            png.Write(System.Text.Encoding.ASCII.GetBytes(type));
            png.Write(data);
            png.Write(new byte[4]);  // the CRC is not checked
        }
        Chunk("IHDR", new byte[] { 0, 0, 0, 2, 0, 0, 0, 5, 8, 2, 0, 0, 0 });
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw.ToArray());
        Chunk("IDAT", packed.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        png.Position = 0;

        var (width, height, pixels) = PngDecoder.Decode(png);
        Assert.Equal((2, 5), (width, height));
        for (int y = 0; y < 5; y++)
            for (int x = 0; x < 2; x++)
                Assert.Equal(new byte[] { rows[y][x * 3], rows[y][x * 3 + 1], rows[y][x * 3 + 2], 255 }, pixels[((y * 2 + x) * 4)..((y * 2 + x) * 4 + 4)]);
    }
}
