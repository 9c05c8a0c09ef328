/*
 * Hosts the whole game on MonoGame: the constructor sets up the graphics device for desktop or
 * mobile, LoadContent registers every named screen and loads the shared catalogs, and the boot
 * screen is then opened. Each Update runs input, audio and the screen stack, then lets the
 * finance, job, shift, health and school services catch up on the save, ticks remote saving and
 * evaluates quests about once a second. Draw renders the screen stack onto an offscreen canvas
 * sized from Layout, then scales that canvas onto the backbuffer. Window resizing and the
 * fullscreen toggle share _windowedSize and the _applyingWindowChange guard. Losing focus and
 * exiting both write the local save and wait up to three seconds for pending remote saves.
 */
using System;
using WelneLia.Core.Analytics;
using WelneLia.Core.Audio;
using WelneLia.Core.Driving;
using WelneLia.Core.Finance;
using WelneLia.Core.Health;
using WelneLia.Core.Input;
using WelneLia.Core.Jobs;
using WelneLia.Core.Net;
using WelneLia.Core.Quests;
using WelneLia.Core.Scenes;
using WelneLia.Core.School;
using WelneLia.Core.Diagnostics;
using WelneLia.Core.State;
using WelneLia.Core.Screens;
using WelneLia.Core.Scenes.Driving;
using WelneLia.Core.Scenes.Health;
using WelneLia.Core.UI;
using WelneLia.Core.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core;

/// <summary>
/// Owns the game loop; all screens and services are reached through static or singleton entry
/// points rather than through this class.
/// </summary>
public class WelneLiaHost : Game
{
    private readonly GraphicsDeviceManager _graphics;
    /// <summary>
    /// Kept so later code can branch on IsMobile after construction, for example to ignore the
    /// fullscreen toggle and to read the hardware Back button.
    /// </summary>
    private readonly HostOptions _options;

    private SpriteBatch _spriteBatch = null!;
    private ScreenManager _screens = null!;
    // Scenes draw onto a virtual canvas at (0,0); PresentCanvas() scales it to fit.
    private RenderTarget2D? _canvas;
    /// <summary>
    /// Seconds since the last quest evaluation; it is reset to 0 rather than reduced, so any
    /// overshoot past one second is dropped.
    /// </summary>
    private double _questEvalTimer;

    // Guards our own resizes from re-entering the ClientSizeChanged handler.
    private bool _applyingWindowChange;

    /// <summary>
    /// A null BackBufferSize leaves the graphics manager's own preferred size in place.
    /// </summary>
    public sealed class HostOptions
    {
        public (int W, int H)? BackBufferSize { get; init; }
        public bool IsMobile { get; init; }
    }

    /// <summary>
    /// The static input and window-mode flags are set before the graphics manager exists, so
    /// screens created later see the right platform behaviour. Mobile runs fullscreen, landscape
    /// only, with a variable time step and half the town crowd; desktop gets a resizable window
    /// wired to OnClientSizeChanged.
    /// </summary>
    public WelneLiaHost(HostOptions options)
    {
        _options = options;
        PointerInput.Instance.IsMobile = options.IsMobile;
        WindowMode.CanToggle = !options.IsMobile;
        _graphics = new GraphicsDeviceManager(this);
        if (options.BackBufferSize is { } size)
        {
            _graphics.PreferredBackBufferWidth = size.W;
            _graphics.PreferredBackBufferHeight = size.H;
        }
        // Field initializers run before the constructor body, so the 1280x720 default below is
        // always replaced here by the actual preferred size.
        _windowedSize = (_graphics.PreferredBackBufferWidth, _graphics.PreferredBackBufferHeight);
        if (options.IsMobile)
        {
            _graphics.IsFullScreen = true;
            IsFixedTimeStep = false;
            TownTraffic.CrowdScale = 0.5f;
            _graphics.SupportedOrientations =
                DisplayOrientation.LandscapeLeft | DisplayOrientation.LandscapeRight;
        }
        else
        {
            Window.AllowUserResizing = true;
            Window.ClientSizeChanged += OnClientSizeChanged;
        }
        Content.RootDirectory = "Content";
        Window.Title = "TELNELIN Finance Game";
        IsMouseVisible = !options.IsMobile;
    }

    /// <summary>
    /// The size restored when leaving fullscreen; updated by user resizes and by each switch into
    /// fullscreen.
    /// </summary>
    private (int W, int H) _windowedSize = (1280, 720);

    // Track the client area — the scene draws on a virtual canvas scaled to fit,
    // so every window size is supported.
    private void OnClientSizeChanged(object? sender, EventArgs e)
    {
        // Ignores events raised by our own ApplyChanges and any size change while fullscreen, so
        // the display size is never stored as the windowed size.
        if (_applyingWindowChange || _graphics.IsFullScreen)
            return;

        var bounds = Window.ClientBounds;
        // Example: a window reporting 0x0 when minimised fails both thresholds and keeps the last
        // backbuffer.
        if (bounds.Width < 200 || bounds.Height < 150)
            return; // minimised / transient

        // Returning when the size already matches avoids a redundant ApplyChanges for the same
        // bounds.
        if (_graphics.PreferredBackBufferWidth == bounds.Width
            && _graphics.PreferredBackBufferHeight == bounds.Height)
            return;

        // The flag is set before ApplyChanges so a ClientSizeChanged raised while applying returns
        // at the first check instead of re-entering.
        _applyingWindowChange = true;
        _graphics.PreferredBackBufferWidth = bounds.Width;
        _graphics.PreferredBackBufferHeight = bounds.Height;
        _graphics.ApplyChanges();
        _windowedSize = (bounds.Width, bounds.Height);
        _applyingWindowChange = false;
    }

    /// <summary>
    /// Does nothing on mobile. Going fullscreen uses a borderless window at the desktop display
    /// mode; going back restores _windowedSize. WindowMode.IsFullscreen is published only after
    /// ApplyChanges, so it reflects the applied state.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (_options.IsMobile)
            return;

        _applyingWindowChange = true;
        if (!_graphics.IsFullScreen)
        {
            // Remember the windowed backbuffer before switching.
            var pp = GraphicsDevice.PresentationParameters;
            // Reads the presentation parameters rather than the preferred values, so the restored
            // size is the one actually shown.
            _windowedSize = (pp.BackBufferWidth, pp.BackBufferHeight);

            var mode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
            _graphics.HardwareModeSwitch = false; // borderless desktop window
            _graphics.PreferredBackBufferWidth = mode.Width;
            _graphics.PreferredBackBufferHeight = mode.Height;
            _graphics.IsFullScreen = true;
        }
        else
        {
            _graphics.IsFullScreen = false;
            _graphics.PreferredBackBufferWidth = _windowedSize.W;
            _graphics.PreferredBackBufferHeight = _windowedSize.H;
        }
        _graphics.ApplyChanges();
        WindowMode.IsFullscreen = _graphics.IsFullScreen;
        _applyingWindowChange = false;
    }

    /// <summary>
    /// The canvas carries a depth buffer for screens drawn into it; PresentCanvas turns depth
    /// testing off when copying it out.
    /// </summary>
    private static DepthFormat CanvasDepthFormat() => DepthFormat.Depth24;

    /// <summary>
    /// Reconfigures Layout from the current backbuffer on every call and rebuilds the render target
    /// only when Layout's size differs, disposing the old one first. It ends by binding the canvas,
    /// so anything drawn after it lands on the canvas, not the backbuffer.
    /// </summary>
    private void EnsureCanvas()
    {
        var pp = GraphicsDevice.PresentationParameters;
        Layout.Configure(pp.BackBufferWidth, pp.BackBufferHeight);
        if (_canvas == null || _canvas.Width != Layout.Width || _canvas.Height != Layout.Height)
        {
            _canvas?.Dispose();
            _canvas = new RenderTarget2D(GraphicsDevice, Layout.Width, Layout.Height,
                false, SurfaceFormat.Color, CanvasDepthFormat());
        }
        GraphicsDevice.SetRenderTarget(_canvas);
    }

    /// <summary>
    /// Clearing to black first fills whatever the Layout.Destination rectangle does not cover.
    /// Opaque blending ignores the canvas alpha, and linear clamp filtering smooths the scale
    /// without sampling past the edges.
    /// </summary>
    private void PresentCanvas()
    {
        GraphicsDevice.SetRenderTarget(null);
        GraphicsDevice.Clear(Color.Black);
        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque,
            SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
        _spriteBatch.Draw(_canvas!, Layout.Destination, Color.White);
        _spriteBatch.End();
    }

    protected override void LoadContent()
    {
        _spriteBatch = new SpriteBatch(GraphicsDevice);
        EnsureCanvas();
        // Leave any platform value a launcher already set.
        PlatformBridge.Platform ??= OperatingSystem.IsWindows() ? "windows" :
            OperatingSystem.IsMacOS() ? "macos" :
            OperatingSystem.IsAndroid() ? "android" :
            OperatingSystem.IsIOS() ? "ios" : "linux";
        FirstOpenTracker.Start();
        // Lets platform code end the game through the same Exit call the host uses.
        PlatformBridge.ExitGame = Exit;
        // Screens are registered as factories keyed by name, and NavigateTo and stored place names
        // must match these strings exactly. "TownView" and "Town2D" both create a Town2DScreen.
        _screens = new ScreenManager(GraphicsDevice, Content, Window);
        _screens.Register("DebugClock", () => new DebugClockScreen());
        _screens.Register("Login", () => new LoginScreen());
        _screens.Register("GameStart", () => new GameStartScreen());
        _screens.Register("CharactorRoom", () => new CharacterStudioScreen());
        _screens.Register("PlayerHome", () => new PlayerHomeScreen());
        _screens.Register("PlayerHome3D", () => new PlayerHome3DScreen());
        _screens.Register("TownView", () => new Town2DScreen()); // the town
        _screens.Register("Town3D", () => new TownScreen());
        _screens.Register("Town2D", () => new Town2DScreen());
        _screens.Register("Location", () => new LocationMenuScreen());
        _screens.Register("QuestJournal", () => new QuestJournalScreen());
        _screens.Register("Inbox", () => new NotificationInboxScreen());
        _screens.Register("Banking", () => new BankingScreen());
        _screens.Register("Budget", () => new BudgetScreen());
        _screens.Register("Credit", () => new CreditScreen());
        _screens.Register("Tax", () => new TaxScreen());
        _screens.Register("Loans", () => new LoansScreen());
        _screens.Register("Purchase", () => new PurchaseScreen());
        _screens.Register("Scam", () => new ScamScenarioScreen());
        _screens.Register("Jobs", () => new JobsScreen());
        _screens.Register("ReportCard", () => new ReportCardScreen());
        _screens.Register("Enrol", () => new EnrolScreen());
        _screens.Register("SchoolDay", () => new WelneLia.Core.Scenes.School.SchoolDayScreen());
        _screens.Register("Loading", () => new LoadingScreen());
        _screens.Register("Workout", () => new WorkoutScreen());
        _screens.Register("Kitchen", () => new KitchenScreen());
        _screens.Register("Grocery", () => new GroceryScreen());
        _screens.Register("Clinic", () => new ClinicScreen());
        _screens.Register("Dmv", () => new DmvScreen());
        _screens.Register("DriveApp", () => new DriveAppScreen());
        _screens.Register("Store", () => new StoreScreen());
        _screens.Register("OutOfXp", () => new OutOfXpScreen());
        _screens.Register("Health", () => new WelneLia.Core.Scenes.Health.HealthScreen());
        _screens.Register("SchoolHub", () => new WelneLia.Core.Scenes.School.SchoolHubScreen());
        _screens.Register("Plan", () => new WelneLia.Core.Scenes.School.PlanScreen());
        _screens.Register("Graduation", () => new WelneLia.Core.Scenes.School.GraduationScreen());
        _screens.Register("Telnelin", () => new WelneLia.Core.Scenes.School.TelnelinScreen());
        _screens.Register("Homework", () => new WelneLia.Core.Scenes.School.HomeworkScreen());
        _screens.Register("ClassSession", () => new WelneLia.Core.Scenes.School.ClassSessionScreen());
        _screens.Register("Shift", () => new ShiftScreen());
        _screens.Register("Layouts", () => new LayoutsScreen());
        _screens.Register("Settings", () => new SettingsScreen());
        _screens.Register("GroceryStoreInterior", () => new PlaceholderInteriorScreen("Ezi's Grocery Store"));
        _screens.Register("BankInterior", () => new PlaceholderInteriorScreen("Bank"));
        _screens.Register("GymInterior", () => new PlaceholderInteriorScreen("Gym"));
        _screens.Register("ClinicInterior", () => new PlaceholderInteriorScreen("Clinic"));
        _screens.Register("RestaurantInterior", () => new PlaceholderInteriorScreen("Restaurant"));
        _screens.Register("GasStationInterior", () => new PlaceholderInteriorScreen("Gas Station"));
        _screens.Register("DMVInterior", () => new PlaceholderInteriorScreen("DMV"));
        _screens.Register("CarDealerInterior", () => new PlaceholderInteriorScreen("Car Dealer"));
        _screens.Register("JobCentreInterior", () => new PlaceholderInteriorScreen("Job Centre"));
        _screens.Register("DepartmentStoreInterior", () => new PlaceholderInteriorScreen("Department Store"));
        _screens.Register("CommunityCollegeInterior", () => new PlaceholderInteriorScreen("Community College"));
        _screens.Register("TradeSchoolInterior", () => new PlaceholderInteriorScreen("Trade School"));
        _screens.Register("ParkInterior", () => new PlaceholderInteriorScreen("Park"));
        _screens.Register("BusStopInterior", () => new PlaceholderInteriorScreen("Bus Stop"));
        WelneLia.Core.UI.UiSkin.Initialize(Content); // after textures exist, before any Ui.* frame
        WelneLia.Core.UI.UiPreferences.ApplyToTheme(); // carried-over palette/scale/bg
        AudioService.Initialize(Content);
        QuestService.Instance.LoadFromContent();
        ClassCatalog.LoadFromContent();
        DrivingRules.LoadFromContent();
        DrivingContent.LoadFromContent();
        TelnelinCatalog.LoadFromContent();
        SchoolEvents.LoadFromContent();
        // Every finance event key is reported to quests as one unit of progress.
        FinanceEvents.Reporter = key => QuestService.Instance.Report(key, 1d);
        // With nothing left on the stack, park the player at home when that was the
        // last place; otherwise resume the town where they walked to.
        _screens.EmptyStackFallback = () =>
        {
            var save = GameState.Instance.Save;
            if (save.LastPlace == "PlayerHome")
                return "PlayerHome";
            // An empty TownArea leaves Town2DScreen's NextArea and NextResume untouched, so the
            // town opens at whatever they already hold.
            if (save.TownArea.Length > 0)
            {
                Town2DScreen.NextArea = save.TownArea; // re-enter exactly where they walked to
                Town2DScreen.NextResume = new Vector2(save.TownX, save.TownY);
            }
            return "Town2D";
        };
        _screens.NavigateTo(ResolveBootScreen());
    }

    /// <summary>
    /// Always starts at the login screen.
    /// </summary>
    private string ResolveBootScreen() => "Login";

    protected override void Update(GameTime gameTime)
    {
        // Returning before base.Update pauses every service and screen while the platform is
        // suspended.
        if (PlatformBridge.Suspended)
        {
            WindowFocus.IsActive = false; // don't carry the resume into the screen under "Back"
            _backWasDown = false; // and don't swallow a Back that was held across the gap
            return;
        }

        // When the tracker reports true, unit listeners are told through RaiseChanged before the
        // screens update this frame.
        if (FirstOpenTracker.TakeCountryLearned())
            WelneLia.Core.School.Units.RaiseChanged();

        // Layout is reconfigured here as well as in Draw, so it matches the current backbuffer
        // while screens update.
        EnsureCanvas();
        HandleWindowKeys();
        HandleBackButton();
        // Set after the key handlers, which read IsActive directly, and before screens update so
        // they see this frame's focus.
        WindowFocus.IsActive = IsActive;
        PointerInput.Tick(gameTime);
        AudioService.Update(gameTime); // before screen update, so same-frame swaps apply
        _screens.Update(gameTime);

        // Runs after the screen update with this frame's elapsed seconds and the screen manager.
        XpGate.Frame(gameTime.ElapsedGameTime.TotalSeconds, _screens);

        // Finance, jobs, health and school catch up as game-time passes.
        FinanceEngine.CatchUp(GameState.Instance.Save);
        HiringService.CatchUp(GameState.Instance.Save);   // applications resolve as game-time passes
        ShiftService.ProcessMissed(GameState.Instance.Save); // unclocked-in shifts update hours/pay
        ShiftService.AutoBook(GameState.Instance.Save);
        HealthService.CatchUp(GameState.Instance.Save);
        SchoolService.CatchUp(GameState.Instance.Save);
        SaveService.Tick(gameTime.ElapsedGameTime.TotalSeconds); // remote save, throttled

        _questEvalTimer += gameTime.ElapsedGameTime.TotalSeconds;
        // Example: at 60 frames per second each frame adds about 0.0167 s, so evaluation runs
        // roughly every 60 frames.
        if (_questEvalTimer >= 1.0)
        {
            _questEvalTimer = 0;
            QuestService.Instance.Evaluate();
        }

        base.Update(gameTime);
    }

    /// <summary>
    /// Back button state from the previous frame, used to act once per press rather than every
    /// frame it is held.
    /// </summary>
    private bool _backWasDown;

    /// <summary>Hardware Back → pop the top screen, once per press.</summary>
    private void HandleBackButton()
    {
        if (!_options.IsMobile)
            return;
        var down = GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed;
        // A depth of one is never popped, so Back cannot empty the stack.
        if (down && !_backWasDown && _screens.Depth > 1)
            _screens.Pop();
        _backWasDown = down;
    }

    /// <summary>
    /// Keyboard state from the previous Update, used to detect the frame a key goes down.
    /// </summary>
    private KeyboardState _previousKeys;

    /// <summary>
    /// F11 / Alt+Enter toggle fullscreen; Esc leaves fullscreen. Skipped while the
    /// window is inactive.
    /// </summary>
    private void HandleWindowKeys()
    {
        var keys = Keyboard.GetState();
        bool altDown = keys.IsKeyDown(Keys.LeftAlt) || keys.IsKeyDown(Keys.RightAlt);

        // Each trigger is true only on the frame its key goes from up to down, so holding F11
        // toggles once.
        bool f11 = keys.IsKeyDown(Keys.F11) && _previousKeys.IsKeyUp(Keys.F11);
        bool altEnter = altDown && keys.IsKeyDown(Keys.Enter) && _previousKeys.IsKeyUp(Keys.Enter);
        // Escape only counts while fullscreen, so in a window it is left entirely to the screens.
        bool escFS = _graphics.IsFullScreen && keys.IsKeyDown(Keys.Escape) && _previousKeys.IsKeyUp(Keys.Escape);

        // Stored before the IsActive check, so presses made while the window is inactive never
        // fire later.
        _previousKeys = keys;

        if (IsActive && (f11 || altEnter || escFS || WindowMode.ToggleRequested))
            ToggleFullscreen();
        // Cleared every frame, even when inactive, so a toggle requested while unfocused is
        // dropped rather than queued.
        WindowMode.ToggleRequested = false;
    }

    /// <summary>
    /// Runs on focus loss and on backgrounding: the local save is written first, then remote saves
    /// get up to three seconds to finish.
    /// </summary>
    protected override void OnDeactivated(object? sender, EventArgs args)
    {
        SaveLocalIfPlaying();
        SaveService.FlushBlocking(TimeSpan.FromSeconds(3)); // background / close hook
        base.OnDeactivated(sender, args);
    }

    // Writes the world to disk once the player has a place in it.
    private static void SaveLocalIfPlaying()
    {
        try
        {
            // An empty LastPlace means the player has not entered the world yet, so nothing is
            // written; any exception from saving is swallowed.
            if (GameState.Instance.Save.LastPlace.Length > 0)
                GameState.Instance.SaveToDisk();
        }
        catch { /* shutting down — nothing to save */ }
    }

    /// <summary>
    /// Repeats the deactivation save sequence, since exit may happen without a prior focus loss.
    /// </summary>
    protected override void OnExiting(object? sender, ExitingEventArgs args)
    {
        SaveLocalIfPlaying();
        SaveService.FlushBlocking(TimeSpan.FromSeconds(3));
        base.OnExiting(sender, args);
    }

    /// <summary>
    /// EnsureCanvas binds the canvas before the screens draw, and PresentCanvas then copies it
    /// scaled onto the backbuffer after base.Draw.
    /// </summary>
    protected override void Draw(GameTime gameTime)
    {
        EnsureCanvas();
        // The timing scope covers only the screen stack's draw.
        using (PerfCounters.Scope("d.screen")) _screens.Draw(gameTime, _spriteBatch);
        base.Draw(gameTime);
        GraphicsDevice.SetRenderTarget(null);
        PresentCanvas();
    }
}
