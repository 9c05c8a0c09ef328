/*
 * Loads and tears down the 2D town screen and holds the state its other methods share. LoadContent
 * loads effects and small textures, then the town data, then places the player from a chain of
 * hand-offs and TELNELIN_* environment overrides. It then builds traffic, walkers, gatherers,
 * overlays and audio, and finally resumes or starts any journey, trip or drive. The static Next*
 * fields carry requests between loads: each is read once and then cleared, so a later reload does
 * not repeat it. The bus-pickup methods at the end run a small state machine over _pickups,
 * _pickupIndex and _boardPause while a ride is under way.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using WelneLia.Core.Audio;
using WelneLia.Core.Driving;
using WelneLia.Core.Rendering;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.Screens;
using WelneLia.Core.UI;
using WelneLia.Core.UI.Tour;
using WelneLia.Core.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace WelneLia.Core.Scenes
    {
        public partial class Town2DScreen : GameScreen
        {
            /// <summary>
            /// Order matters here: _dir is configured before LoadTown, and the start point, gates,
            /// roads and traffic below are all read only after LoadTown has run.
            /// </summary>
            public override void LoadContent()
            {
                // Forces a full collection and waits for finalizers so that objects left
                // unreachable by the previous screen are reclaimed before the new content is
                // loaded.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                _font = Content.Load<SpriteFont>("Fonts/DebugFont");
                _litSprite = Content.Load<Effect>("Effects/LitSprite");
                _litModel = Content.Load<Effect>("Effects/DoubleSidedLit");
                // Alpha is set once to 1, so meshes drawn with this effect are opaque unless a
                // later caller changes it.
                _litModel.Parameters["Alpha"].SetValue(1f);
                _flat = new BasicEffect(GraphicsDevice) { VertexColorEnabled = true, LightingEnabled = false, TextureEnabled = false };
                _white = new Texture2D(GraphicsDevice, 1, 1);
                _white.SetData(new[] { Color.White });
                // 1x1 default normal texture. UnloadContent compares _spriteNormal to it by
                // reference, so when the two are the same it is disposed once rather than also
                // being released to the pool.
                _flatNormal = new Texture2D(GraphicsDevice, 1, 1);
                _flatNormal.SetData(new[] { new Color(150, 150, 220) });
                _blackEmissive = new Texture2D(GraphicsDevice, 1, 1);
                _blackEmissive.SetData(new[] { Color.Black });
            // Both overrides are parsed with the invariant culture, so "7.5" reads the same under
            // any locale. A missing or unparsable variable makes TryParse fail and leaves the
            // field unchanged.
            if (double.TryParse(Environment.GetEnvironmentVariable("TELNELIN_HOUR"), NumberStyles.Float, CultureInfo.InvariantCulture, out var h)) _debugHour = h;
            if (float.TryParse(Environment.GetEnvironmentVariable("TELNELIN_ZOOM"), NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) _zoomOverride = z;
                // Only the button sizes are set here; every button is created at location (0,0).
                const int speedW = 52, controlH = 38;
                _pauseButton = new Button(new Rectangle(0, 0, speedW, controlH), "II", ButtonStyle.Secondary);
                _playButton = new Button(new Rectangle(0, 0, speedW, controlH), "1x", ButtonStyle.Secondary);
                _fastButton = new Button(new Rectangle(0, 0, speedW, controlH), "3x", ButtonStyle.Secondary);
                const int rowW = 120, rowH = 38;
               _backButton = new Button(new Rectangle(0, 0, rowW, rowH), "Home", ButtonStyle.Secondary);
                _driveButton = new Button(new Rectangle(0, 0, rowW, rowH), "Drive", ButtonStyle.Secondary);
                _followButton = new Button(new Rectangle(0, 0, 84, 44), "Follow", ButtonStyle.Secondary);
                _settingsButton = new Button(new Rectangle(0, 0, rowW, rowH), "Settings", ButtonStyle.Secondary);
                _closeButton = new Button(new Rectangle(0, 0, speedW, controlH), "X", ButtonStyle.Danger);
                _storeButton = new Button(new Rectangle(0, 0, rowW, rowH), "XP", ButtonStyle.Secondary);
                _waterEffect = new BasicEffect(GraphicsDevice) { VertexColorEnabled = true, TextureEnabled = true, LightingEnabled = false };

            // The data directory must be known before LoadTown, TownFiles.Exists and LoadTexture
            // use it.
            _dir = FindDataDirectory();
                WelneLia.Core.World.TownFiles.Configure(_dir);
                LoadTown();
                _partRecolor = Content.Load<Effect>("Effects/PartRecolorLit");
                // TELNELIN_START is "x,y". It is used only when both parts parse and the point
                // lies inside the current area; for example "120.5,40" gives (120.5, 40), while
                // "1,2,3" or an outside point leaves Area.Start.
                var gotStart = Environment.GetEnvironmentVariable("TELNELIN_START")?.Split(',');
                var start = Area.Start;
                if (gotStart != null && gotStart.Length == 2 &&
                    float.TryParse(gotStart[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var gx) &&
                    float.TryParse(gotStart[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var gy) &&
                    Area.Contains(new Vector2(gx, gy)))
                    start = new Vector2(gx, gy);
                // On arrival through a gate, the player starts 4.2 units inside the gate whose
                // road and segment match NextArrival. For example, Point (10,0) with Inward (0,1)
                // gives (10,4.2). That gate is also stored in _gateCooldown.
                var arrived = false; if (NextArrival is var arr && arr.HasValue) { Gate entry = _gates.FirstOrDefault(g => (g.Road, g.Segment) == arr.Value); if (entry != null) { start = entry.Point + entry.Inward * 4.2f; _gateCooldown = entry; } }
                
                // arrived is true whenever an arrival was handed over, even if no gate matched it.
                arrived = NextArrival.HasValue;
                // A resume point inside this area wins over both the arrival gate and
                // TELNELIN_START.
                if (NextResume is { } resume && Area.Contains(resume)) { start = resume; arrived = true; }
                // The hand-offs are cleared now so that a later reload of the screen does not
                // reuse them.
                NextResume = null;
                NextArea = null;
                NextArrival = null;
                // A message carried across the reload is shown for 4 seconds and then dropped from
                // the static field.
                if (_busToast != null) { _toast = _busToast; _toastTime = 4f; _busToast = null; }
            
                // Every start point is snapped to a walkable spot before the player is made.
                var playerStart = NearestWalkable(start);
                _player = MakePerson(_partRecolor,GameState.Instance.Save.Appearance, playerStart);
                _traffic = new TownTraffic(new RoadGraph(_roads), 11);
                // Each gate whose point lies on a road node becomes a traffic portal; NodeAt
                // returns a negative value when no node is found, and such gates are skipped.
                foreach (var g in _gates)
                {
                    int node = _traffic.Graph.NodeAt(g.Point);
                    if (node >= 0) _traffic.Portals.Add(node);
                }
            
                // The total road length sets the crowd sizes. With 1000 units there are 10 cars
                // and 20 walkers. With 3000 units the values are 31 cars, clamped to 22, and 62
                // walkers, clamped to 60 on desktop or 40 on mobile.
                var length = _roads.Sum(PathLength);
                var carCount = Math.Clamp((int)(length / 95f), 6, 22);
                var walkerCount = Math.Clamp((int)(length / 48f), 14, IsMobile ? 40 : 60);
                string[] cars =
                {
                    "Classic Car_9", "Hatchback Car_15",
                    "Pick Up_11", "Police Car N_4", "Sport Car_39", "N Van_10", "N_Muscle Car_10"
                };
            
                // Models are cycled through the list. (i % 3) * 0.3 binds first, so lengths run
                // 4.0, 4.3, 4.6 times CarScale 0.7, giving 2.8, 3.01 and 3.22 world units.
                for (int i = 0; i < carCount; i++)
                {
                    var car = new CarModel { Mesh = LoadCarMesh(cars[i % cars.Length]), Length = (4.0f + i % 3*0.3f) * CarScale };
                    _traffic.AddCar(car, car.Length);
                }
            
                string[] shirts = { "D04040", "3A7BD5", "2E8B57", "E0A030", "8E5BC9", "444444", "D87093", "20B2AA" };
                for (int i = 0; i < walkerCount; i++)
                {
                    // Walkers are created at the origin and then moved to the position their
                    // traffic walker was given. Their speed of 60 overrides the 2.6 that
                    // MakePerson sets.
                    var actor = MakePerson(_partRecolor ,new CharacterAppearance { TopColors = ColorTriple.Single(shirts[i % shirts.Length]) }, Vector2.Zero);
                    actor.Movement.SpeedPixelsPerSecond = 60f;
                    var walker = _traffic.AddWalker(actor);
                    actor.SetPosition(walker.Position);
                    _people.Add(actor);
                }
            
                // The camera starts centred on the player's projected art position, and it is
                // recentred below if a door lot moves the player.
                _cameraArt = ProjectArt(_player.Position, 0f);
                LoadAreaImages();
            
                _phone = new PhoneMenu(LaunchPhoneApp);
                // The tour targets are lambdas, so bounds are read when the tour needs them. Zoom
                // is null off mobile and Close is null when the platform has no exit.
                _tourEngine = new TourEngine(GameState.Instance.Save, TourPart.Town, TourContent.TownSteps(new TownTourTargets
                {
                    Zoom = () => IsMobile ? Rectangle.Union(ZoomColumn, FollowButtonBounds) : null,
                    Phone = () => _phone.Bounds,
                    Home = () => _backButton.Bounds,
                    Close = () => PlatformFlags.HasExitGame ? _closeButton.Bounds : null,
                }));
                _tour = new TourOverlay(_tourEngine, GameState.Instance.Save) { OfferEnabled = false };
                _cancelTripButton = new Button(new Rectangle(0, 0, 110, 34), "Cancel", ButtonStyle.Danger);
                // The map overlay exists only when maps.json is present, so every later use of
                // _map goes through ?. and a missing map quietly skips door, trip and map-open
                // requests.
                if (TownFiles.Exists(_dir, "maps.json"))
                    _map = new TownMapOverlay(GraphicsDevice, _font, _dir, _areas.Select(a => (a.Id, a.Name)).ToList());
                // The Home lot is used only for a fresh start in the upper area with no resume,
                // door, arrival or TELNELIN_START override.
                if (!arrived && NextDoorLot == null && NextArrival is null && Area.Id == "upper" && Environment.GetEnvironmentVariable("TELNELIN_START") == null)
                    NextDoorLot = "Home";   // the save's starting spot
                // A door lot moves the player to the walkable point nearest that lot's door and
                // recentres the camera. It is cleared even when the lot is not found.
                if (NextDoorLot != null)
                {
                    var lot = _map?.FindLot(NextDoorLot);
                    if (lot != null) { _player.SetPosition(NearestWalkable(DoorFor(lot.World))); _cameraArt = ProjectArt(_player.Position, 0f); }
                    NextDoorLot = null;
                }
                // The lot to enter is only kept in _pendingEnter here; the static field is cleared
                // at once.
                _pendingEnter = NextEnterLot; NextEnterLot = null;
            
                BuildTownAudio();
                SpawnGatherers(_partRecolor);
                _goButton = new Button(new Rectangle(0, 0, 150, 44), "Go", ButtonStyle.Primary);
               _stayButton = new Button(new Rectangle(0, 0, 150, 44), "Stay here", ButtonStyle.Secondary);

                // A bus ride that was under way is resumed from the start point; otherwise
                // ContinueJourney takes up any journey on foot.
                if (TownTravel.Journey.Active && TownTravel.Journey.Mode == TravelMode.Bus && TownTravel.Journey.Riding)
                    ResumeRide(start);
                else
                    ContinueJourney();
                // TELNELIN_SPEED "0" pauses, "3" runs fast, and any other non-empty value gives
                // normal speed.
                if (Environment.GetEnvironmentVariable("TELNELIN_SPEED") is { Length: >0 } spd)
                    TimeControl.Set(spd == "0" ? TimeSpeed.Paused : spd == "3" ? TimeSpeed.Fast : TimeSpeed.Normal);
                // TELNELIN_OPENMAP "town" opens the whole-town map; any other value opens the
                // current area's map. TELNELIN_MAPSELECT then selects an item if it is set.
                if (Environment.GetEnvironmentVariable("TELNELIN_OPENMAP") is { Length: >0 } gotMap && _map != null)
                {
                    _map.Open(gotMap == "town" ? "town" : Area.Id);
                    var showId = Environment.GetEnvironmentVariable("TELNELIN_MAPSELECT");
                    if (showId != null && showId.Length > 0)
                        _map.Select(showId);
                }
                // A handed-over trip starts only if its lot is on the map, with the mode
                // WorkTripMode chooses; the request is cleared either way.
                if (NextTripLot is { } tripLot) { NextTripLot = null; if (_map?.FindLot(tripLot) is { } gotTrip) StartTrip(gotTrip, WorkTripMode(gotTrip)); }
                // An explicit drive request takes priority over the TELNELIN_DRIVE override; a trip
                // drive takes its destination from TELNELIN_DRIVETO.
                if (NextDrive is null && Environment.GetEnvironmentVariable("TELNELIN_DRIVE") is { Length: > 0 } dr)
                    NextDrive = new DriveRequest(dr == "test" ? DriveMode.KartTest : dr == "trip" ? DriveMode.Trip : DriveMode.ClassA,
                        60, dr == "trip" ? "" : "DMV", dr == "trip" ? Environment.GetEnvironmentVariable("TELNELIN_DRIVETO") : null, 0f);
                // The request is cleared before StartDrive, so a reload triggered from inside it
                // does not start the same drive again.
                if (NextDrive is { } drive) { NextDrive = null; StartDrive(drive, LoadCarMesh); }
                // TELNELIN_TRIP, given as lot:mode, is ignored while a journey is already active,
                // including one started just above.
                if (!TownTravel.Journey.Active)
                    if (Environment.GetEnvironmentVariable("TELNELIN_TRIP")?.Split(':') is { Length: 2 } gotArgs &&
                        _map?.FindLot(gotArgs[0]) is { } gotLot &&
                        Enum.TryParse(gotArgs[1], out TravelMode mode))
                        StartTrip(gotLot, mode);
            }

            /// <summary>
            /// Clears the bus-trip flag and releases textures before _townContent is disposed.
            /// Release skips textures that the content manager owns, so those are freed by its
            /// Dispose rather than returned to the pool.
            /// </summary>
            public override void UnloadContent()
            {
                TimeControl.OnBusTrip = false;
                _townAudio?.Dispose(); _townAudio = null;
                foreach (var tile in _tiles) Release(tile);
                foreach (var region in _regions)
                    foreach (var tex in region.Albedo.Concat(region.Normal).Concat(region.Emissive))
                        Release(tex);
                Release(_spriteAtlas);
                // When the sprite normal is the shared 1x1 default, it is not released; it is
                // disposed below with the other owned textures.
                if (!ReferenceEquals(_spriteNormal, _flatNormal)) Release(_spriteNormal);
                Release(_waterTexture);
                Release(_grassTexture);
                _flatNormal?.Dispose();
                _blackEmissive?.Dispose();
                _white?.Dispose();
                _flat?.Dispose();
                _waterEffect?.Dispose();
                _map?.Dispose();
                _townContent?.Dispose(); _townContent = null;
                // Collects again after disposal so that the released town data is reclaimed before
                // the next screen loads.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

        /// <summary>
        /// Places people around each gathering spot from a seeded generator, so the same area
        /// produces the same crowd. For example, area 2 gives seed 2*7919+13 = 15851.
        /// </summary>
        void SpawnGatherers(Effect partRecolor)
            {
                if (_gatherSpots.Count == 0) return;
                
                var rng = new Random(_areaIndex * 7919 + 13);  // deterministic per area, independent of traffic
                string[] shirts = { "D04040", "3A7BD5", "2E8B57", "E0A030", "8E5BC9", "D87093", "20B2AA", "F08030" };
                string[] bodies = { "TypeA", "TypeB" };
                // The budget is shared across all spots in order. On mobile, two spots asking for
                // 20 each get 18 people and 0 people.
                int budget = IsMobile ? 18 : 36;
                foreach ((Vector2 centre, float radius, int count) spot in _gatherSpots)
                {
                    for (int i = 0; i < spot.count && budget > 0; i++, budget--)
                    {
                        var appearance = new CharacterAppearance
                        {
                            BodyType = bodies[rng.Next(bodies.Length)],
                            TopColors = ColorTriple.Single(shirts[rng.Next(shirts.Length)]),
                        };
                        // The offset is uniform over a square with half-side radius around the
                        // centre, then snapped to the nearest walkable point.
                        var start = NearestWalkable(spot.centre + new Vector2((float)(rng.NextDouble() * 2 - 1), (float)(rng.NextDouble() * 2 - 1)) * spot.radius);
                        var actor = MakePerson(partRecolor ,appearance, start);
                        _gatherers.Add(new Gatherer { Actor = actor, Centre = spot.centre, Radius = spot.radius, Wait = (float)rng.NextDouble() * 5 });
                    }
                }
            }

            /// <summary>
            /// Runs only for gatherers on screen. A moving gatherer keeps walking, while one that
            /// has stopped counts its wait down in simulated seconds and then picks a new point in
            /// its gathering.
            /// </summary>
            void UpdateGatherers(float simSeconds, GameTime simTime)
            {
                if (_gatherers.Count == 0) return;
                foreach (var g in _gatherers)
                {
                    if (!OnScreen(g.Actor.Position)) continue;   // off-camera people stay where they stopped
                    g.Actor.Update(simTime);
                    // While simSeconds is zero or less, waits do not count down and no new walks
                    // start, although walks already under way still advance through Update.
                    if (g.Actor.IsMoving || simSeconds <= 0) continue;  // paused: no new destinations
                    g.Wait -= simSeconds;
                    if (g.Wait > 0) continue;
                    // Milling: a short walk to a point in the gathering, then an unhurried pause.
                    double angle = System.Random.Shared.NextDouble() * Math.PI * 2;
                    // Taking the square root of a uniform value spreads destinations evenly over
                    // the disc's area instead of bunching them at the centre.
                    double dist = Math.Sqrt(System.Random.Shared.NextDouble()) * g.Radius;
                    var dest = NearestWalkable(g.Centre + new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * (float)dist);
                    g.Actor.WalkTo(dest, _obstacles, _searchBounds);
                    // The next pause lasts from 2 to 9 simulated seconds.
                    g.Wait = 2 + (float)System.Random.Shared.NextDouble() * 7;
                }
            }

            /// <summary>
            /// Every person starts at walking speed 2.6; callers that need another pace overwrite
            /// it afterwards.
            /// </summary>
            SceneActor MakePerson(Effect partRecolor, CharacterAppearance appearance, Vector2 start)
            {
                var actor = new SceneActor(Content, partRecolor, appearance);
        
                actor.SetPosition(start);
                actor.Movement.SpeedPixelsPerSecond = 2.6f;
                return actor;
            }

            internal static string FindDataDirectory() => WelneLia.Core.World.TownFiles.FindDirectory();

            /// <summary>
            /// Names are matched by prefix only; only these texture families can come from the
            /// content pipeline.
            /// </summary>
            static bool IsContentTexture(string name)
                => name.StartsWith("ground_") || name.StartsWith("objects_") || name.StartsWith("sprite_atlas");

            /// <summary>
            /// Textures loaded through _townContent belong to that content manager and are skipped
            /// here; all other textures go back to TexturePool, and null is ignored.
            /// </summary>
            void Release(Texture2D texture)
            {
                if (texture is null || _contentOwned.Contains(texture)) return;
                TexturePool.Return(texture);
            }

            /// <summary>
            /// Loads a town texture either through a screen-local ContentManager, when the build
            /// packs these textures as content, or by decoding a PNG from the town files through
            /// the pool.
            /// </summary>
            Texture2D LoadTexture(string name)
            {
                Stopwatch total = Stopwatch.StartNew();
                if (TownFiles.TexturesAreContent && IsContentTexture(name))
                {
                    // The separate manager is created on first use, so disposing it in
                    // UnloadContent unloads only town textures and leaves the screen's own Content
                    // untouched.
                    _townContent ??= new ContentManager(Content.ServiceProvider, Content.RootDirectory);
                    // Directory and extension are both stripped, so "ground_a.png" loads the asset
                    // "Town2D/ground_a".
                    var staged = _townContent.Load<Texture2D>("Town2D/" + Path.GetFileNameWithoutExtension(name));
                    _contentOwned.Add(staged);  // never pooled on Release
                    return staged;
                }
                // The PNG stream is disposed when the method returns, after the pool has decoded
                // it.
                using var png = TownFiles.Open(_dir, name);
                return TexturePool.LoadPng(GraphicsDevice, png);
            }

            // ---- what the partial files share ------------------------------------------------

            /// <summary>Hand-offs from other screens, and from this one across a reload: LoadContent reads
            /// each once and clears it.</summary>
            public static string? NextArea;
            public static Vector2? NextResume;
            public static string? NextDoorLot;
            public static DriveRequest? NextDrive;
            /// <summary>The unclipped road and segment of the gate crossed on the way in.</summary>
            public static (int Road, int Segment)? NextArrival;
            public static string? NextEnterLot;
            public static string? NextTripLot;
            public static bool OpenMapOnEntry;
            /// <summary>A drive asked for while the town is open (the phone's Drive app), started by Update
            /// once no drive, ride or journey is under way.</summary>
            public static DriveRequest? StartDriveNow;
            /// <summary>A message carried into the next load of the town.</summary>
            private static string? _busToast;

            /// <summary>Vehicles and the sprites that are not trees are drawn at this share of their nominal
            /// size.</summary>
            private const float CarScale = 0.7f;
            /// <summary>Art pixels across per world unit (and 16 down): the 2:1 projection of the art.</summary>
            private const float ArtPerUnitX = 32f;
            /// <summary>Cell size, in world units, of the grid that buckets the painter order.</summary>
            private const float GridCell = 16f;
            /// <summary>How deep the fading band of forest runs along an edge a neighbour shares.</summary>
            private const float ForestDepth = 18f;
            /// <summary>Bounds of _zoom, screen pixels per baked art pixel.</summary>
            private const float MinZoom = 0.25f, MaxZoom = 2f;

            private static bool IsMobile => WelneLia.Core.Input.PointerInput.Instance.IsMobile;

            /// <summary>
            /// Fixed HUD rectangles in layout pixels; the right-hand ones follow Layout.Width.
            /// </summary>
            private static Rectangle HudCardBounds => new(12, 8, 290, 196);
            private static Rectangle TimeDockBounds => new(Layout.Width - 264, 536, 252, 58);
            private static Rectangle ZoomColumn => new(Layout.Width - 84, 170, 64, 300);
            /// <summary>
            /// The track is 12 wide at an inset of 26, so it is centred in the 64-wide column
            /// (26+12+26). It is 300-72 = 228 tall.
            /// </summary>
            private static Rectangle ZoomTrack => new(ZoomColumn.X + 26, ZoomColumn.Y + 36, 12, ZoomColumn.Height - 72);
            /// <summary>
            /// 84 wide and starting 10 to the left, the Follow button is centred under the 64-wide
            /// zoom column, 10 pixels below it.
            /// </summary>
            private static Rectangle FollowButtonBounds => new(ZoomColumn.X - 10, ZoomColumn.Bottom + 10, 84, 44);

            private SpriteFont _font;
            private Effect _litSprite, _litModel, _partRecolor;
            private BasicEffect _flat, _waterEffect;
            private Texture2D _white, _flatNormal, _blackEmissive, _spriteAtlas, _spriteNormal, _waterTexture, _grassTexture;
            private ContentManager _townContent;
            private float? _zoomOverride;
            private Button _pauseButton, _playButton, _fastButton, _backButton, _driveButton, _followButton,
                           _settingsButton, _closeButton, _storeButton, _cancelTripButton, _goButton, _stayButton;
            private TownMapOverlay _map;
            private PhoneMenu _phone;
            private TourEngine _tourEngine;
            private TourOverlay _tour;
            private TownAudio _townAudio;
            private SceneActor _player;
            private TownTraffic _traffic;

            // The town data, and the area shown.
            private float _bakeScale = 1f;
            private int _tileSize, _cols, _rows;
            private Vector2 _tileOrigin, _townSize;
            private int _areaIndex;
            /// <summary>
            /// Every use of Area depends on _areaIndex indexing a valid entry of _areas.
            /// </summary>
            private AreaDef Area => _areas[_areaIndex];
            private RectangleF _areaBounds;
            private float _walkCell = 1f, _walkOffset;
            private int _walkW, _walkH;
            private FootprintObstacleMap _obstacles;
            private Rectangle _searchBounds;

            // Camera, pointer, messages and the ways out.
            private Vector2 _cameraArt;
            private KeyboardState _previousKeys;
            private MouseState _previousMouse;
            private int _previousWheel;
            private bool _dragging, _zoomDrag;
            private Point _dragLast;
            private float _dragDistance;
            private TownMapOverlay.MapLot _hoverLot;
            private float _toastTime, _waterTime, _stepTimer;
            private Gate _gatePrompt, _gateCooldown, _leavingThrough;
            private Action _fadeAction;
            private string _pendingEnter;

            // Journeys on foot and by bus.
            private Leg _leg;
            private Gate _legGate;
            private Vector2 _legTarget;
            private Traveller _bus;
            private CarModel _busModel;
            private BusPhase _busPhase;
            private Gate _busGate;
            private float _busWaitTime, _dbg, _boardPause;
            private Vector2 _stopSpot, _alightSpot;
            private bool _riding, _busWasAtStop;
            private int _pickupIndex;

            // Driving.
            private DriveSession _drive;
            private Scenes.Driving.DriveHud _driveHud;
            /// <summary>
            /// Driving is simply whether a drive session exists.
            /// </summary>
            private bool _driving => _drive != null;

            // Drawing.
            private SpriteBatch _sb;
            private BatchKind _batch;
            private RectangleF _viewArt;
            private List<int>[] _orderGrid;
            private int[] _gridFor;
            private float _gridX0, _gridY0;
            private int _gridW = 1, _gridH = 1;
            /// <summary>The draw list BuildActorList is filling, which <see cref="Visible"/> adds people to.</summary>
            private List<ActorDraw> _drawList = new();

            /// <summary>Where a student waits for the bus: the road edge and how far along it the bus pulls in.</summary>
            private readonly record struct BusPickup(int From, int To, float Distance);

            /// <summary>
            /// Passed to StartDrive as the mesh loader, so drives load vehicles the same way
            /// traffic does.
            /// </summary>
            private StaticMesh LoadCarMesh(string name) => VehicleMesh(name);

            /// <summary>A gate's road sign, drawn flat; it glows a little at night.</summary>
            private void DrawSign(Vector2 foot, Vector2 outward, string text, Matrix world)
                => DrawGateSign(foot, text, outward, DayNightCycle.Evaluate(CurrentHour()).Night);

            /// <summary>A vehicle: a dark shell a little larger than the body, then the lit body in its paint.
            /// The mesh is stood on its base and centred first, so the transform places its middle.</summary>
            private void DrawOutlineMesh(StaticMesh mesh, Matrix transform, Vector3 body, Vector3 travel)
            {
                // The lighting is evaluated for the current hour on every call, so a vehicle's
                // colours follow the day as it is drawn.
                var day = DayNightCycle.Evaluate(CurrentHour());
                Vector3 centre = (mesh.Bounds.Min + mesh.Bounds.Max) / 2f;
                // plant moves the mesh so its base centre sits at the origin. For bounds Min
                // (-1,0.2,-2) and Max (1,1.6,2), the centre is (0,0.9,0) and the translation is
                // (0,-0.2,0).
                Matrix plant = Matrix.CreateTranslation(-centre.X, -mesh.Bounds.Min.Y, -centre.Z);
                // The transform already ends in clip space.
                _litModel.Parameters["View"].SetValue(Matrix.Identity);
                _litModel.Parameters["Projection"].SetValue(Matrix.Identity);
                _litModel.Parameters["LightDirection"].SetValue(travel);
                _litModel.Parameters["AmbientColor"].SetValue(day.Ambient);
                _litModel.Parameters["DiffuseLightColor"].SetValue(day.LightColor);
                // The shell is black (a zero tint) and writes no depth, so the body covers all but its rim.
                GraphicsDevice.DepthStencilState = DepthStencilState.None;
                // The shell is scaled about that base centre, so it stands 6% beyond the body on
                // every side while still resting on the ground.
                mesh.Draw(GraphicsDevice, _litModel, plant * Matrix.CreateScale(1.06f) * transform, _white, Vector3.Zero);
                GraphicsDevice.DepthStencilState = DepthStencilState.Default;
                mesh.Draw(GraphicsDevice, _litModel, plant * transform, _white, body);
            }

            /// <summary>Adds a person to this frame's draw list, facing the way they go, lit for the hour.</summary>
            private void Visible(SceneActor actor)
            {
                // The draw closure reads the hour when it runs rather than when it is queued, so
                // the light matches the moment of drawing.
                _drawList.Add(new ActorDraw
                {
                    Position = actor.Position,
                    Draw = world =>
                    {
                        double hour = CurrentHour();
                        DayNightState day = DayNightCycle.Evaluate(hour);
                        Vector3 sun = LightDirection(hour, day.Night);
                        // The sun vector's Y and Z are swapped and the result is negated to give
                        // the renderer's light direction, so a sun at (1,2,3) becomes (-1,-3,-2).
                        actor.Renderer.LightDirection = -new Vector3(sun.X, sun.Z, sun.Y);
                        actor.Renderer.AmbientColor = day.Ambient;
                        actor.Renderer.DiffuseLightColor = day.LightColor;
                        // A facing of 90 degrees gives no rotation; each degree away from it turns
                        // the model the opposite way about Y. The actor's 2D position maps to X
                        // and Z on the ground plane.
                        actor.Renderer.Draw(Matrix.CreateRotationY(MathHelper.ToRadians(90f - actor.FacingYawDegrees))
                            * Matrix.CreateTranslation(actor.Position.X, 0f, actor.Position.Y), Matrix.Identity, world);
                    },
                });
            }

            /// <summary>Aboard: the bus takes its way on, and pulls in for up to two students waiting at the
            /// kerb of longer streets along it in this district.</summary>
            private void StartRide(int startNode, int avoid)
            {
                ClearPickups();
                RouteBusToDestination(startNode, avoid);
                // SkipRide may have turned the ride into time already.
                if (_bus == null || _busPhase != BusPhase.Riding || _fadeAction != null || _bus.Route == null) return;
                var g = _traffic.Graph;
                var nodes = new List<int> { _bus.To };
                nodes.AddRange(_bus.Route);
                var rng = new Random(_areaIndex * 31 + startNode);
                for (int i = 1; i < nodes.Count && _pickups.Count < 2; i++)
                {
                    int from = nodes[i - 1], to = nodes[i];
                    float length = g.EdgeLength(from, to);
                    // Too short to pull in on, or the rider's own stop.
                    if (length < 14f || (from == _bus.StopFrom && to == _bus.StopTo)) continue;
                    Vector2 along = Vector2.Normalize(g.Nodes[to] - g.Nodes[from]);
                    // kerb is along turned a quarter turn; for along (1,0) it is (0,1). The
                    // waiting spot is the edge's midpoint, pushed 2.9 units toward the kerb.
                    Vector2 kerb = new Vector2(-along.Y, along.X);
                    var spot = NearestWalkable(g.Nodes[from] + along * (length / 2f) + kerb * 2.9f);
                    var student = MakePerson(_partRecolor, new CharacterAppearance
                    {
                        BodyType = rng.Next(2) == 0 ? "TypeA" : "TypeB",
                        TopColors = ColorTriple.Single(rng.Next(2) == 0 ? "3A7BD5" : "2E8B57"),
                    }, NearestWalkable(spot + kerb * 5f));
                    // Each student appears 5 units further out than the spot and walks in, so they
                    // are still moving when the bus may arrive.
                    student.WalkTo(spot, _obstacles, _searchBounds);
                    _pickups.Add(new Pickup { Plan = new BusPickup(from, to, length / 2f), Spot = spot, Student = student, Walking = true });
                }
                // Only the first pickup is set now; UpdatePickups sets each later one in turn
                // after the previous boarding.
                if (_pickups.Count > 0) PullInFor(_pickups[0]);
            }

            private void PullInFor(Pickup pickup)
            {
                // The bus stops halfway along the pickup edge, matching the spot chosen in
                // StartRide, and HoldAtStop keeps it there until the board pause ends.
                TownTraffic.SetStop(_bus, pickup.Plan.From, pickup.Plan.To, pickup.Plan.Distance, 1f);
                _bus.HoldAtStop = true;
            }

            /// <summary>The bus waits at each pickup until its student has got on (or waited long enough),
            /// keeps the doors open a moment, then heads on: to the next pickup, then where the rider is going.</summary>
            private void UpdatePickups(float seconds)
            {
                // While doors are open, nothing else is checked. When the pause runs out, the bus
                // either pulls in for the next pickup or clears its stop and reroutes from its
                // current target node, avoiding the node it came from.
                if (_boardPause > 0)
                {
                    _boardPause -= seconds;
                    if (_boardPause > 0) return;
                    _bus.HoldAtStop = false;
                    if (_pickupIndex < _pickups.Count) PullInFor(_pickups[_pickupIndex]);
                    else { _bus.StopTo = -1; _bus.AtStop = false; RouteBusToDestination(_bus.To, _bus.From); }
                    return;
                }
                // Indexes the current pickup directly, so this may only be called while a pickup
                // remains or a board pause is running.
                var pickup = _pickups[_pickupIndex];
                pickup.Waited += seconds;
                pickup.Walking = pickup.Student.IsMoving;
                // Past the stop without pulling in: that student is left for the next bus.
                bool missed = _bus.StopTo < 0 && !_bus.AtStop;
                // Boarding happens once the bus is at the stop and the student has stopped
                // walking, or after more than 20 seconds. A missed stop also counts as done.
                if (!missed && !(_bus.AtStop && (!pickup.Walking || pickup.Waited > 20f))) return;
                pickup.Boarded = true;
                _pickupIndex++;
                if (!missed) AudioService.PlaySfx("door", 0.5f, 0f, 0f);
                // A pickup that is served keeps the doors open for 1.2 seconds with a door sound.
                // A missed pickup gets a 0.01 second pause, so the next pickup is set up on the
                // following update.
                _boardPause = missed ? 0.01f : 1.2f;
            }

            /// <summary>
            /// Resets the pickup list and its index, and cancels any board pause, so a new ride
            /// starts with none.
            /// </summary>
            private void ClearPickups()
            {
                _pickups.Clear();
                _pickupIndex = 0;
                _boardPause = 0;
            }
        }
    }
