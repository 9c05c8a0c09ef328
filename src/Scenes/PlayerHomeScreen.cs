/*
 * Runs the player's home scene: it loads the home's models, textures and tours, then each frame
 * advances the clock and needs, moves an orbit camera, and routes input either to build mode or to
 * walking and fixture use. The camera state (_cameraCenter, _cameraZoom, _cameraYawDegrees,
 * _viewBlend) is turned into _view and _projection by UpdateViewProjection, and ScreenToWorld and
 * WorldToScreen read those matrices. Update therefore runs every camera input first, rebuilds the
 * matrices, and only then handles clicks, so picking uses this frame's view. Whether build mode
 * was open at the start of a frame decides whether needs tick and which camera pan runs. Several
 * branches navigate away and return early, so later steps in Update are skipped on that frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using WelneLia.Core.Audio;
using WelneLia.Core.Input;
using WelneLia.Core.Jobs;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.UI;
using WelneLia.Core.UI.Tour;
using WelneLia.Core.World;
using CoreRectangle = Microsoft.Xna.Framework.Rectangle;

namespace WelneLia.Core.Scenes;

public partial class PlayerHomeScreen : GameScreen
{
    // ----- fixed tuning -------------------------------------------------------

    /// <summary>Screen-edge band that scrolls the free camera.</summary>
    private const int FreeCameraEdgePanMarginPx = 32;
    /// <summary>Screen-edge band that scrolls the build camera.</summary>
    private const int BuildCameraPanMarginPx = 48;
    /// <summary>Left inset of the HUD text and bars.</summary>
    private const int HudInset = 38;
    /// <summary>A press must move this far before it becomes a camera drag.</summary>
    private const float CameraDragThresholdPx = 10f;
    /// <summary>A press this close to the pending ghost grabs it.</summary>
    private const float GhostGrabRadiusPx = 90f;
    /// <summary>On touch, the build cell is taken this far above the fingertip.</summary>
    private const int TouchLiftPx = 64;
    /// <summary>
    /// One full wheel notch (120 units of wheel delta) changes zoom by 0.25.
    /// </summary>
    private const float ScrollZoomPerNotch = 0.25f;
    /// <summary>
    /// Each pixel the two fingers spread apart adds 0.01 zoom; pinching in by 50 px takes away 0.5.
    /// </summary>
    private const float PinchZoomPerPixel = 0.01f;
    /// <summary>
    /// A right-button drag of 40 px turns the yaw by 10 degrees.
    /// </summary>
    private const float MouseRotateDegreesPerPixel = 0.25f;
    /// <summary>
    /// World units per second, used by the build-mode edge pan and as the normal keyboard pan
    /// speed.
    /// </summary>
    private const float BuildCameraPanWorldSpeed = 6f;
    /// <summary>
    /// Keyboard pan speed in world units per second while either Shift key is held.
    /// </summary>
    private const float KeyboardPanSpeedFast = 14f;
    /// <summary>Alpha of walls and wall pieces drawn in front of the player.</summary>
    private const float OccludedWallAlpha = 0.35f;
    /// <summary>Yard trees' scale.</summary>
    private const float YardScale = 0.6f;
    /// <summary>In the top-down view the eye leans this far sideways per unit of height, so the
    /// yaw still turns the view.</summary>
    private const float TopDownElevationRatio = 0.1f;
    private const int CatalogIconSize = 128;
    private const double FridgeDoorSwingDuration = 0.4;
    private const double FridgeEatHoldDuration = 0.6;
    private const double BathePixelatedHoldDuration = 1.6;
    /// <summary>World units from the camera's target to its eye.</summary>
    private const float CameraDistance = 60f;

    // ----- content ----------------------------------------------------------

    private SpriteFont _font = null!;
    private Effect _litEffect = null!;
    private BasicEffect _billboardEffect = null!;
    private WelneLia.Core.Rendering.CharacterRenderer _characterRenderer = null!;
    private Texture2D _grass = null!;
    private Texture2D? _yardTexture;
    private Texture2D? _townSheet;
    private AlphaTestEffect? _spriteEffect;
    private bool _townSheetTried;
    private TextInput _searchInput = null!;
    private PhoneMenu _phone = null!;
    private TourEngine _tourEngine = null!;
    private TourOverlay _tour = null!;
    private TourEngine _buildTourEngine = null!;
    private TourOverlay _buildTour = null!;
    /// <summary>
    /// Undo and redo both go through this history, which is handed the current save on each call.
    /// </summary>
    private readonly BuildHistory _history = BuildHistory.Session;

    // ----- buttons ----------------------------------------------------------

    private readonly Button _townButton = new(Rectangle.Empty, "Town", ButtonStyle.Primary);
    private readonly Button _buildModeButton = new(Rectangle.Empty, "Build", ButtonStyle.Secondary);
    private readonly Button _zoomInButton = new(Rectangle.Empty, "Zoom +", ButtonStyle.Secondary);
    private readonly Button _zoomOutButton = new(Rectangle.Empty, "Zoom -", ButtonStyle.Secondary);
    private readonly Button _wallDisplayButton = new(Rectangle.Empty, "Walls: Cutaway", ButtonStyle.Secondary);
    private readonly Button _viewButton = new(Rectangle.Empty, "View: Normal", ButtonStyle.Secondary);
    private readonly Button _journalButton = new(Rectangle.Empty, "Journal", ButtonStyle.Secondary);
    private readonly Button _settingsButton = new(Rectangle.Empty, "Settings", ButtonStyle.Secondary);
    private readonly Button _pauseButton = new(Rectangle.Empty, "II", ButtonStyle.Secondary);
    private readonly Button _playButton = new(Rectangle.Empty, "1x", ButtonStyle.Secondary);
    private readonly Button _fastButton = new(Rectangle.Empty, "3x", ButtonStyle.Secondary);
    private readonly Button _closeButton = new(Rectangle.Empty, "X", ButtonStyle.Danger);
    /// <summary>
    /// Unlike most buttons, this one has fixed bounds and is only updated while
    /// _homeworkButtonVisible is set and build mode is closed.
    /// </summary>
    private readonly Button _homeworkButton = new(new Rectangle(0, 340, 140, 60), "Homework!", ButtonStyle.Primary);
    private readonly Button _closeBuildButton = new(Rectangle.Empty, "Close Build Mode", ButtonStyle.Danger);
    private readonly Button _editModeButton = new(Rectangle.Empty, "Edit placed items", ButtonStyle.Secondary);
    private readonly Button _layoutsButton = new(Rectangle.Empty, "Layouts", ButtonStyle.Secondary);
    private readonly Button _rotateButton = new(Rectangle.Empty, "Rotate", ButtonStyle.Secondary);
    private readonly Button _undoButton = new(Rectangle.Empty, "Undo", ButtonStyle.Secondary);
    private readonly Button _redoButton = new(Rectangle.Empty, "Redo", ButtonStyle.Secondary);
    private readonly Button _buildHelpButton = new(Rectangle.Empty, "How to build", ButtonStyle.Secondary);
    /// <summary>
    /// The six category tabs sit in one row at y 562, each 104 px wide and 108 px apart.
    /// </summary>
    private readonly Button _tabWallsButton = new(new Rectangle(20, 562, 104, 34), "Walls");
    private readonly Button _tabFloorsButton = new(new Rectangle(128, 562, 104, 34), "Floors");
    private readonly Button _tabFurnitureButton = new(new Rectangle(236, 562, 104, 34), "Furniture");
    private readonly Button _tabDoorsButton = new(new Rectangle(344, 562, 104, 34), "Doors");
    private readonly Button _tabBathroomButton = new(new Rectangle(452, 562, 104, 34), "Bathroom");
    private readonly Button _tabGardenButton = new(new Rectangle(560, 562, 104, 34), "Garden");
    private readonly Button _floatRotateButton = new(Rectangle.Empty, "Rotate", ButtonStyle.Secondary);
    private readonly Button _floatDuplicateButton = new(Rectangle.Empty, "Copy", ButtonStyle.Secondary);
    private readonly Button _floatSellButton = new(Rectangle.Empty, "Sell", ButtonStyle.Danger);
    private readonly Button _floatDoneButton = new(Rectangle.Empty, "Done", ButtonStyle.Primary);
    private readonly Button _confirmPlaceButton = new(Rectangle.Empty, "Place", ButtonStyle.Primary);
    private readonly Button _cancelPlaceButton = new(Rectangle.Empty, "X", ButtonStyle.Secondary);
    private readonly Button _drawModeButton = new(Rectangle.Empty, "Line", ButtonStyle.Secondary);
    private readonly Button _confirmDeleteButton = new(Rectangle.Empty, "Sell", ButtonStyle.Danger);
    private readonly Button _cancelDeleteButton = new(Rectangle.Empty, "Cancel", ButtonStyle.Secondary);
    private readonly Button _quizBtnA = new(Rectangle.Empty, "");
    private readonly Button _quizBtnB = new(Rectangle.Empty, "");
    private readonly Button _quizBtnC = new(Rectangle.Empty, "");
    private readonly Button _quizBtnD = new(Rectangle.Empty, "");

    // ----- camera -----------------------------------------------------------

    private Matrix _view;
    private Matrix _projection;
    private Vector2 _cameraCenter;
    private Vector3 _cameraPosition;
    /// <summary>Unit vector from the camera's target toward its eye.</summary>
    private Vector3 CameraDirection { get; set; } = Vector3.Up;
    /// <summary>
    /// Seconds into the current zoom ease, capped at 1, so the ease always lasts at most one
    /// second.
    /// </summary>
    private double _cameraZoomElapsed;
    /// <summary>
    /// Set by any manual pan (drag, edge, keyboard); while set, Update skips UpdateCameraFollow, so
    /// the camera stops tracking the player.
    /// </summary>
    private bool _cameraDetached;
    private bool _topDownView;
    /// <summary>0 for the normal view, 1 for top down; eased between the two.</summary>
    private float _viewBlend;
    /// <summary>
    /// The zoom when the scene loaded; the home tour only reports "zoomed" once the zoom has moved
    /// more than 0.05 away from it.
    /// </summary>
    private float _tourZoomBaseline;
    /// <summary>
    /// Screen point where the current left press began; null while the button is up.
    /// </summary>
    private Vector2? _panPressScreen;
    /// <summary>
    /// Ground point under the cursor at the moment a press became a drag; the pan keeps it under
    /// the cursor.
    /// </summary>
    private Vector2? _panAnchorWorld;
    /// <summary>
    /// Once true for a press, that press keeps moving the camera until the button is released.
    /// </summary>
    private bool _cameraDraggedThisPress;
    /// <summary>
    /// Where the right-button press began; rotation is measured from here, not from frame to frame.
    /// </summary>
    private Point? _rotatePressScreen;
    private float _rotateStartYawDegrees;
    /// <summary>
    /// Wheel reading from the last frame; the scroll zoom works on the difference.
    /// </summary>
    private int _previousScrollWheelValue;
    private bool _multiTouch;
    /// <summary>
    /// Previous frame's two-finger midpoint, last distance and last angle; each is null until two
    /// fingers have been down for a frame, so the first frame only records a baseline.
    /// </summary>
    private Vector2? _twoTouchPreviousMid;
    private float? _twoTouchPreviousDistance;
    private float? _twoTouchPreviousAngleRadians;

    // ----- the player, needs and interactions -------------------------------

    private Rectangle _playableBounds;
    private List<Vector2>? _pendingPath;
    private int _pathWaypointIndex;
    private MouseState _previousMouse;
    private KeyboardState _previousTimeKeys;
    private double _footstepTimer;
    /// <summary>
    /// Set when a phone app, reminder or the map sends the player to town; Update then returns
    /// before the phone and later controls run.
    /// </summary>
    private bool _leftForTown;
    /// <summary>
    /// Guards the walk-off-the-lot exit so it navigates only once.
    /// </summary>
    private bool _leavingForTown;
    private InteractionKind? _interactionKind;
    private InteractionPhase _interactionPhase;
    private Point _interactionCell;
    private int _interactionRotationTurns;
    private double _interactionTimer;
    private bool _interactionEffectApplied;
    private float _sleepLieAmount;
    private float _screenFadeAlpha;
    private float _bathePixelateAmount;
    private float _batheWaterLevel;
    /// <summary>
    /// Both message timers count down in real seconds, so they still expire while time is paused.
    /// </summary>
    private double _feedbackSecondsRemaining;
    private double _insufficientFundsSecondsRemaining;
    private GameNotification? _toast;
    private double _toastSecondsLeft;
    private bool _homeworkButtonVisible;
    private bool _quizActive;
    private QuizQuestion? _quiz;
    private int _currentQuestion;
    private int _scoreToday;
    private double _feedbackTimer;
    private int _qTemplate;
    private int _qSet;

    // ----- lighting ---------------------------------------------------------

    private Vector3 _litAmbient;
    private Vector3 _litSurfaceTint = Vector3.One;
    private bool? _roomLightApplied;

    // ----- build mode -------------------------------------------------------

    private bool _buildModeOpen;
    private BuildCategory _buildCategory = BuildCategory.Walls;
    private string? _selectedObject;
    private PlacedItem? _selectedPlaced;
    private PlacedItem? _carriedItem;
    private (int Col, int Row, int RotationTurns) _carriedOrigin;
    private Point _carryHoverCell;
    private bool _dragCarry;
    private int _rotationTurns;
    private bool _deleteMode;
    private PlacedItem? _pendingDelete;
    private Point? _pendingPlacementCell;
    private Point? _wallDragStartCell;
    private Point? _floorDragStartCell;
    private Point? _drawEnd;
    private bool _wallRoomMode;
    private string? _ghostReason;
    private BuildGrab _grab;
    private Point _gesturePress;
    private bool _gestureMoved;
    private Vector2? _gesturePanAnchor;
    /// <summary>
    /// Undo and redo detect a new key press by comparing against this previous keyboard reading.
    /// </summary>
    private MouseState _buildPreviousMouse;
    private KeyboardState _previousKeys;
    private float _catalogScroll;
    private IReadOnlyList<BuildItem>? _visibleCatalog;
    private string? _visibleCatalogKey;
    private int _previousWheel;
    private Point? _trayPress;
    private bool _trayDragged;
    private float _trayScrollAtPress;
    private float _trayVelocity;
    private int _trayLastX;

    // ----- layout -----------------------------------------------------------

    private static Rectangle HudCardBounds => new(20, 10, 300, 176);
    /// <summary>
    /// The time dock is 252 by 58 px, centred horizontally, with its bottom 12 px above the
    /// screen's bottom edge.
    /// </summary>
    private static Rectangle TimeDockBounds => new(Layout.CenterX - 126, Layout.Height - 70, 252, 58);
    private static Rectangle ToastBounds => Layout.CenterH(480, 120, 56);
    private static Rectangle QuizPanelBounds => new(Layout.CenterX - 240, 200, 480, 390);

    /// <summary>The home tour shows outside build mode; build mode has its own.</summary>
    private bool TourVisible => !_buildModeOpen;

    /// <summary>Cutaway makes no sense looking straight down, so the top-down view shows walls up.</summary>
    private WallDisplayMode EffectiveWallMode =>
        _topDownView && _wallDisplayMode == WallDisplayMode.Cutaway ? WallDisplayMode.Up : _wallDisplayMode;

    // ----- grid and world ---------------------------------------------------

    /// <summary>Cell centres sit on whole world units, so a grid position is its world position.</summary>
    private static Vector2 GridToWorld(float col, float row) => new(col, row);

    /// <summary>
    /// Identity, like GridToWorld, because cell centres sit on whole world units.
    /// </summary>
    private static Vector2 WorldToGrid(Vector2 world) => world;

    /// <summary>The flat (X, Z) ground position as a point on the ground plane.</summary>
    private static Vector3 ToWorld3D(Vector2 flat) => new(flat.X, 0f, flat.Y);

    /// <summary>The rectangle grown by <paramref name="cells"/> on every side.</summary>
    private static Rectangle Grow(Rectangle r, int cells) =>
        new(r.X - cells, r.Y - cells, r.Width + 2 * cells, r.Height + 2 * cells);

    /// <summary>True once the position has left the lot's edge (its cells' outer half-cell).</summary>
    private static bool IsOffTheLot(Vector2 position) =>
        position.X < LotCells.Left - 0.5f || position.X > LotCells.Right - 0.5f
        || position.Y < LotCells.Top - 0.5f || position.Y > LotCells.Bottom - 0.5f;

    /// <summary>Orbit camera: the eye sits CameraDistance from the centre at the current yaw, at
    /// the isometric elevation (tan 35.26° = 0.7071) in the normal view and nearly overhead in the
    /// top-down view. The orthographic view is 14 cells tall at zoom 1.</summary>
    private void UpdateViewProjection()
    {
        // At yaw 0 the ground direction is (1, 0, 0); adding 0.7071 up and normalizing gives
        // (0.816, 0.577, 0), an eye raised about 35.26 degrees.
        Viewport viewport = GraphicsDevice.Viewport;
        float yaw = MathHelper.ToRadians(_cameraYawDegrees);
        var ground = new Vector3(MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        Vector3 normal = Vector3.Normalize(ground + Vector3.Up * 0.70710677f);
        // At the same yaw the top-down direction normalizes to about (0.0995, 0.995, 0), almost
        // straight up but still leaning toward the yaw so rotating turns the view.
        Vector3 topDown = Vector3.Normalize(ground * TopDownElevationRatio + Vector3.Up);
        // Both ends have a positive up component, so the blended direction is never flat and the
        // ground-plane maths in ScreenToWorld never divides by zero.
        CameraDirection = Vector3.Normalize(Vector3.Lerp(normal, topDown, _viewBlend));
        Vector3 target = ToWorld3D(_cameraCenter);
        _cameraPosition = target + CameraDirection * CameraDistance;
        _view = Matrix.CreateLookAt(_cameraPosition, target, Vector3.Up);
        // The view is 14 / zoom world units tall: zoom 2 gives 7 units, and on a 1280 by 720
        // viewport it is about 12.4 units wide.
        float height = 14f / _cameraZoom;
        // Max with 1 keeps a zero-height viewport from dividing by zero.
        float aspect = (float)viewport.Width / Math.Max(viewport.Height, 1);
        // The far plane at three times the eye distance leaves room for the lot behind the target
        // as well as in front of it.
        _projection = Matrix.CreateOrthographic(height * aspect, height, 0.1f, CameraDistance * 3f);
    }

    /// <summary>Undo and Redo, by button or Ctrl+Z / Ctrl+Y (not while typing a search).</summary>
    private void UpdateUndoRedo()
    {
        KeyboardState keys = Keyboard.GetState();
        // Ctrl is treated as up while the search box has focus, so Ctrl+Z and Ctrl+Y type nothing
        // into the history.
        bool ctrl = !_searchInput.IsFocused && (keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl));
        bool Pressed(Keys key) => ctrl && keys.IsKeyDown(key) && _previousKeys.IsKeyUp(key);
        // The buttons' enabled state follows the history on every frame before they are updated.
        _undoButton.Enabled = _history.CanUndo;
        _redoButton.Enabled = _history.CanRedo;
        bool undo = _undoButton.UpdateAndCheckClicked() | Pressed(Keys.Z);
        bool redo = _redoButton.UpdateAndCheckClicked() | Pressed(Keys.Y);
        // The keyboard reading is stored before the early return so a held key counts as one press
        // only.
        _previousKeys = keys;
        if (!undo && !redo)
        {
            return;
        }
        // A half-done carry or ghost belongs to the layout before the undo, so it is dropped.
        CancelGesture();
        LeavePlacing();
        _selectedPlaced = null;
        SaveModel save = GameState.Instance.Save;
        // Whichever of undo or redo was triggered runs against the save, and its returned message
        // is shown; if both fire in one frame, undo runs.
        ShowFeedback(undo ? _history.Undo(save) : _history.Redo(save));
    }

    public override void LoadContent()
    {
        SaveModel save = GameState.Instance.Save;
        _font = Content.Load<SpriteFont>("Fonts/DebugFont");
        _litEffect = Content.Load<Effect>("Effects/DoubleSidedLit");
        _litEffect.Parameters["Alpha"].SetValue(1f);
        _billboardEffect = new BasicEffect(GraphicsDevice) { TextureEnabled = true, VertexColorEnabled = true, LightingEnabled = false };
        _characterRenderer = new WelneLia.Core.Rendering.CharacterRenderer(Content, Content.Load<Effect>("Effects/PartRecolorLit"));
        _characterRenderer.ApplyAppearance(save.Appearance);
        _grass = Content.Load<Texture2D>("Textures/Grass");

        // Models and their textures by path; catalogue sprites by key (SpriteFrom shares one).
        foreach (ModelCatalog.Entry entry in ModelCatalog.ByKey.Values)
        {
            // An entry with parts loads each part's model; an entry without parts falls back to
            // its single ModelPath.
            foreach (string path in entry.Parts?.Select(p => p.ModelPath) ?? new[] { entry.ModelPath })
            {
                // Keyed by path and skipped when already present, so models shared by several
                // entries load once; null paths are skipped.
                if (path != null && !_decorModels.ContainsKey(path)) _decorModels[path] = Content.Load<Model>("Models/" + path);
            }
            if (entry.TexturePath != null && !_modelTextureOverrides.ContainsKey(entry.TexturePath))
                _modelTextureOverrides[entry.TexturePath] = Content.Load<Texture2D>("Models/" + entry.TexturePath);
        }
        // Material and floor textures share the override dictionary with model textures, again
        // loaded once per path.
        foreach (string path in ModelCatalog.MaterialTexturePaths.Values.Concat(FloorMaterialTexturePaths.Values))
        {
            if (!_modelTextureOverrides.ContainsKey(path)) _modelTextureOverrides[path] = Content.Load<Texture2D>("Models/" + path);
        }
        foreach (BuildItem item in BuildCatalog.Items)
        {
            // A catalogue item with SpriteFrom reuses that sprite's texture file under its own
            // key.
            _decorTextures[item.Key] = Content.Load<Texture2D>("Textures/" + (item.SpriteFrom ?? item.Key));
        }

        // The player starts at PlayerStart with the camera centred on them, and the save records
        // the home as the last place visited.
        _player.SpeedPixelsPerSecond = 3f;
        _player.Position = PlayerStart;
        save.LastPlace = "PlayerHome";
        EnsureHomeworkWeekInitialized();
        _cameraCenter = PlayerStart;
        _playableBounds = ComputePlayableBounds();
        // Taken after any zoom set-up so the tour measures zoom changes from the starting view.
        _tourZoomBaseline = _cameraZoom;
        _searchInput = new TextInput(Window, new Rectangle(Layout.Width - 340, 562, 320, 34)) { Placeholder = "Search items" };
        // The right column below the camera buttons (ApplyButtonLayout places those).
        _journalButton.Bounds = new Rectangle(Layout.Width - 200, 200, 180, 36);
        _settingsButton.Bounds = new Rectangle(Layout.Width - 200, 244, 180, 36);
        _phone = new PhoneMenu(LaunchPhoneApp);
        // The tour targets are lambdas, so each step reads its bounds when shown and follows later
        // layout or camera changes.
        _tourEngine = new TourEngine(save, TourPart.Home, TourContent.HomeSteps(new HomeTourTargets
        {
            Needs = () => HudCardBounds,
            Zoom = () => Rectangle.Union(_zoomInButton.Bounds, _zoomOutButton.Bounds),
            Fridge = () => FixtureTarget(k => k == "Fridge_classic", 110, 230, 240),
            Bed = () => FixtureTarget(k => k is "single_bed" or "queen_bed", 200, 150, 150),
            Phone = () => _phone.Bounds,
            Journal = () => _journalButton.Bounds,
            Build = () => _buildModeButton.Bounds,
            Xp = () => HudChips().xp,
            Dock = () => TimeDockBounds,
            Close = () => _closeButton.Bounds,
            Town = () => _townButton.Bounds,
        }));
        _tour = new TourOverlay(_tourEngine, save);
        _buildTourEngine = new TourEngine(save, TourPart.Build, TourContent.BuildSteps(new BuildTourTargets
        {
            Tray = () => new Rectangle(0, 598, Layout.Width, 122),
            Tabs = () => Rectangle.Union(_tabWallsButton.Bounds, _tabGardenButton.Bounds),
            Undo = () => Rectangle.Union(_undoButton.Bounds, _redoButton.Bounds),
            Help = () => _buildHelpButton.Bounds,
        }));
        // The build tour does not offer itself; it only runs once started.
        _buildTour = new TourOverlay(_buildTourEngine, save) { OfferEnabled = false };

        // Lighting is set up before the catalogue icons are rendered.
        ApplyDayNightLighting();
        foreach (BuildItem item in BuildCatalog.Items)
        {
            // Only catalogue items that also have a model entry get a rendered icon.
            if (ModelCatalog.TryGet(item.Key, out ModelCatalog.Entry entry)) RenderCatalogIcon(item.Key, entry);
        }
        // The newest unread message greets the player as a toast.
        _toast = save.Notifications.LastOrDefault(n => !n.Read);
        _toastSecondsLeft = 6;
        // The previous mouse, wheel and keyboard readings are seeded here so the first Update sees
        // no phantom click, wheel delta or Space press.
        _previousMouse = PointerInput.GetState();
        _previousScrollWheelValue = _previousMouse.ScrollWheelValue;
        _previousTimeKeys = Keyboard.GetState();
        // Buttons are laid out and the matrices built now, before the first Update reads them.
        ApplyButtonLayout();
        UpdateViewProjection();
    }

    public override void UnloadContent()
    {
        // Only objects this screen created itself are disposed here: the text input, rendered
        // icons and the two effects; the town sheet goes back to its pool instead.
        _searchInput?.Dispose();
        foreach (Texture2D icon in _modelIconTextures.Values) icon.Dispose();
        _billboardEffect?.Dispose();
        _spriteEffect?.Dispose();
        if (_townSheet != null) WelneLia.Core.Rendering.TexturePool.Return(_townSheet);
    }

    private Rectangle? FixtureTarget(Func<string, bool> match, int width, int height, int up)
    {
        // Box sizes are given for zoom 3: at zoom 1.5 the scale is 0.5, so the fridge box becomes
        // 55 by 115 px with its top 120 px above the cell's screen point.
        float zoom = _cameraZoom / 3f;
        foreach (PlacedItem placed in GameState.Instance.Save.PlacedFurniture)
        {
            if (!match(placed.Kind))
            {
                continue;
            }
            // The first placed item whose kind matches is used; the rest are ignored.
            Vector2 cell = WorldToScreen(GridToWorld(placed.Col, placed.Row));
            return new Rectangle((int)(cell.X - width * zoom / 2f), (int)(cell.Y - up * zoom), (int)(width * zoom), (int)(height * zoom));
        }
        return null;
    }

    private void UpdateTour(GameTime gameTime)
    {
        if (TourEngine.RestartRequested)
        {
            TourEngine.RestartRequested = false;
        }
        // Progress is reported only while the home tour is running and build mode is closed; a
        // detached camera counts as "panned".
        if (_tourEngine.IsActive && TourVisible)
        {
            if (_phone.IsOpen)
            {
                _tourEngine.Report("phoneOpened");
            }
            if (_cameraDetached)
            {
                _tourEngine.Report("panned");
            }
            if (MathF.Abs(_cameraZoom - _tourZoomBaseline) > 0.05f)
            {
                _tourEngine.Report("zoomed");
            }
        }
        // The overlay is updated every frame and told whether it may show, so it hides while build
        // mode is open.
        _tour.Update(gameTime, _font, TourVisible);
    }

    private void UpdateFootsteps(double elapsedSeconds)
    {
        // Resetting the timer to zero while standing or building makes the first step after moving
        // again play at once.
        if (!_player.IsMoving || _buildModeOpen)
        {
            _footstepTimer = 0;
            return;
        }
        // Uses scaled game seconds, so steps come every 0.38 game seconds and stop advancing while
        // time is paused.
        _footstepTimer -= elapsedSeconds;
        if (_footstepTimer <= 0d)
        {
            _footstepTimer = 0.38d;
            AudioService.PlaySfx("footstep", 0.5f, 0.25f, 0f);
        }
    }

    private void UpdateToast(double elapsedSeconds)
    {
        // The tap tracker is updated even without a toast so its press state stays current.
        _toastTap.Update();
        if (_toast == null)
        {
            return;
        }
        _toastSecondsLeft -= elapsedSeconds;
        // The toast goes away after its seconds run out or when it is tapped.
        if (_toastSecondsLeft <= 0 || _toastTap.WasTapped(ToastBounds))
        {
            _toast = null;
        }
    }

    private void LaunchPhoneApp(PhoneApp app)
    {
        switch (app)
        {
            case PhoneApp.Inbox:
                Screens.Push("Inbox");
                break;
            case PhoneApp.Banking:
                // Static settings are set before pushing so the next screen opens in the requested
                // mode or tab.
                BankingScreen.NextMode = BankingMode.Online;
                Screens.Push("Banking");
                break;
            case PhoneApp.Jobs:
                JobsScreen.NextTab = 0;
                Screens.Push("Jobs");
                break;
            case PhoneApp.School:
                Screens.Push("SchoolHub");
                break;
            case PhoneApp.Health:
                Screens.Push("Health");
                break;
            case PhoneApp.Drive:
                Driving.DriveAppScreen.InTown = false;
                Screens.Push("DriveApp");
                break;
            case PhoneApp.Map:
                Town2DScreen.OpenMapOnEntry = true;
                // The map leaves the home rather than pushing over it, so _leftForTown makes
                // Update stop after the phone has updated.
                _leftForTown = true;
                Screens.NavigateTo("TownView");
                break;
            // Any app not listed opens the budget screen.
            default:
                Screens.Push("Budget");
                break;
        }
    }

    public override void Update(GameTime gameTime)
    {
        _lastGameTime = gameTime;
        // Buttons are laid out again each frame before any of them is updated.
        ApplyButtonLayout();
        MigrateStarterHomeIfNeeded();
        SaveModel save = GameState.Instance.Save;
        double realSeconds = gameTime.ElapsedGameTime.TotalSeconds;
        // Captured before anything can open or close build mode, so a toggle during this frame
        // changes the clock, needs and camera pan only from the next frame.
        bool buildModeWasOpen = _buildModeOpen;
        _autoSave.Update(gameTime);
        // The clock is told whether build mode was closed at the start of the frame.
        GameState.Instance.Clock.Update(gameTime, !buildModeWasOpen);

        // A copy of the frame time scaled by TimeControl.Scale: a 16.7 ms frame at scale 3 becomes
        // 50 ms. Animations, footsteps and interactions use it; camera and message timers use real
        // seconds.
        GameTime gameGameTime = new GameTime(
            gameTime.TotalGameTime,
            TimeSpan.FromTicks((long)(gameTime.ElapsedGameTime.Ticks * TimeControl.Scale)));
        double elapsedSeconds = gameGameTime.ElapsedGameTime.TotalSeconds;
        // With time paused the scaled elapsed is zero, so the character does not play a walk
        // cycle.
        _characterRenderer.IsWalking = _player.IsMoving && elapsedSeconds > 0;
        _characterRenderer.WalkDistanceThisFrame = _player.DistanceMovedLastUpdate;
        _characterRenderer.Update(gameGameTime);
        UpdateDoorAnimations(elapsedSeconds);

        if (!buildModeWasOpen)
        {
            // Needs only tick while build mode was closed, using real seconds times the time
            // scale.
            _needs.Tick(save, realSeconds * TimeControl.Scale);
            // On fast speed, any need at Empty drops time back to normal; the message only shows
            // when SlowToNormal reports that it did so.
            if (TimeControl.Speed == TimeSpeed.Fast && NeedsSystem.Warnings(save).Any(w => w.Level == NeedLevel.Empty) && TimeControl.SlowToNormal())
            {
                ShowFeedback("Back to normal speed: you need to look after yourself");
            }
            // A collapse waits until no interaction and no quiz is running.
            if (_needs.CollapseRequested && _interactionKind == null && !_quizActive)
            {
                Collapse();
            }
        }

        BudgetCalculator.Recalculate(save);

        // Camera input runs in this order: zoom ease, mouse rotation, keyboard pan, wheel zoom,
        // touch, then the edge or drag pan; the following camera only runs when nothing has
        // detached it.
        UpdateCameraZoom(realSeconds);
        UpdateCameraRotation();
        UpdateKeyboardPan(realSeconds);
        UpdateScrollZoom();
        UpdateTouchCameraControls();
        if (buildModeWasOpen)
        {
            UpdateBuildCameraPan(realSeconds);
        }
        else
        {
            UpdateFreeCameraPan(realSeconds);
            if (!_cameraDetached)
            {
                UpdateCameraFollow(realSeconds);
            }
        }
        // Eases _viewBlend toward 1 for top down or 0 for normal at 3 per second, so a full switch
        // takes about a third of a second.
        _viewBlend = MathHelper.Clamp(_viewBlend + ((_topDownView ? 1f : -1f) * (float)realSeconds * 3f), 0f, 1f);
        // The matrices are rebuilt after every camera change and before the click handling that
        // reads them.
        UpdateViewProjection();
        AudioService.SetLocation("home", _dayNight.Night);
        UpdateFootsteps(elapsedSeconds);
        UpdateHomeworkSchedule();
        if (_feedbackSecondsRemaining > 0)
        {
            _feedbackSecondsRemaining -= realSeconds;
        }
        if (_insufficientFundsSecondsRemaining > 0)
        {
            _insufficientFundsSecondsRemaining -= realSeconds;
        }

        if (_quizActive)
        {
            UpdateQuiz(realSeconds);
        }
        else if (_homeworkButtonVisible && !_buildModeOpen && _homeworkButton.UpdateAndCheckClicked())
        {
            if (GameState.Instance.Save.School.Enrolled)
            {
                Screens.Push("Homework");
            }
            else
            {
                StartQuiz();
            }
        }

        // Build mode and normal play are exclusive: only one of the two input paths runs each
        // frame.
        if (_buildModeOpen)
        {
            UpdateBuildMode();
        }
        else
        {
            UpdatePlayerAndWorldClicks();
            UpdatePlayerFacing(gameGameTime);
            UpdateInteraction(elapsedSeconds);
        }

        if (!_buildModeOpen && _townButton.UpdateAndCheckClicked())
        {
            _tourEngine.Report("townClicked");
            Screens.NavigateTo("TownView");
        }

        // Walk off the lot to leave for town.
        if (!_leavingForTown && !_buildModeOpen && _interactionKind == null && IsOffTheLot(_player.Position))
        {
            _leavingForTown = true;
            Screens.NavigateTo("TownView");
            return;
        }

        if (!_buildModeOpen && _journalButton.UpdateAndCheckClicked())
        {
            Screens.Push("QuestJournal");
        }
        if (!_buildModeOpen)
        {
            if (_pauseButton.UpdateAndCheckClicked())
            {
                TimeControl.Set(TimeSpeed.Paused);
            }
            if (_playButton.UpdateAndCheckClicked())
            {
                TimeControl.Set(TimeSpeed.Normal);
            }
            if (_fastButton.UpdateAndCheckClicked())
            {
                TimeControl.Set(TimeSpeed.Fast);
            }
            KeyboardState now = Keyboard.GetState();
            // Space toggles pause on its press edge only, and is ignored while a quiz is on
            // screen.
            if (now.IsKeyDown(Keys.Space) && _previousTimeKeys.IsKeyUp(Keys.Space) && !_quizActive)
            {
                TimeControl.TogglePause();
            }
            _previousTimeKeys = now;
        }

        _hudTap.Update();
        if (!_buildModeOpen)
        {
            // The HUD taps are checked in the order money, XP, grade, so at most one info panel
            // opens per frame.
            var (hc, hu, hg) = HudChips();
            Point origin = new Point(HudCardBounds.Right + 12, 12);
            if (_hudTap.WasTapped(hc))
            {
                _hudInfo.Show("Your money", MoneyInfo(), origin);
            }
            else if (_hudTap.WasTapped(hu))
            {
                _hudInfo.Show("XP", XpInfo(), origin, "Open the Store", () => Screens.Push("Store"));
            }
            else if (_hudTap.WasTapped(hg))
            {
                _hudInfo.Show("Your grade", GradeInfo(), origin);
            }
        }
        _hudInfo.Update(_font);

        if (!_buildModeOpen && _settingsButton.UpdateAndCheckClicked())
        {
            Screens.Push("Settings");
        }
        if (!_buildModeOpen && _closeButton.UpdateAndCheckClicked())
        {
            // Returns straight after asking the platform to close, so nothing else updates.
            PlatformBridge.CloseGame();
            return;
        }
        UpdateToast(realSeconds);
        UpdateTour(gameTime);

        if (!_buildModeOpen)
        {
            // A reminder's callback sends the player to town with the reminder's lot as the next
            // trip's lot.
            _reminder.Update(GameState.Instance.Save, gameTime.ElapsedGameTime.TotalSeconds, r =>
            {
                Town2DScreen.NextTripLot = r.Lot;
                _leftForTown = true;
                Screens.NavigateTo("TownView");
            }, _ => { });
        }

        // Promotions are held back while build mode, a reminder or either state of the home tour
        // is on screen.
        _promo.Update(GameState.Instance.Save, gameTime.ElapsedGameTime.TotalSeconds,
            _buildModeOpen || _reminder.IsOpen || _tour.IsShowing || _tourEngine.IsActive);

        // A reminder may have sent the player to town above; the rest of the frame is skipped
        // then.
        if (_leftForTown)
        {
            return;
        }

        // The phone belongs to the home, not to build mode.
        _phone.Visible = !_buildModeOpen;
        _phone.Unread = NotificationCenter.UnreadCount(GameState.Instance.Save);
        _phone.Update();
        // Checked again because the phone update may have launched the map.
        if (_leftForTown)
        {
            return;
        }
        if (!_buildModeOpen && _buildModeButton.UpdateAndCheckClicked())
        {
            OpenBuildMode();
        }

        if (_zoomInButton.UpdateAndCheckClicked())
        {
            // The zoom buttons step through ZoomLevels, clamped at both ends, and ease toward the
            // new level.
            _zoomIndex = Math.Min(_zoomIndex + 1, ZoomLevels.Length - 1);
            StartCameraZoom(ZoomLevels[_zoomIndex]);
        }
        if (_zoomOutButton.UpdateAndCheckClicked())
        {
            _zoomIndex = Math.Max(_zoomIndex - 1, 0);
            StartCameraZoom(ZoomLevels[_zoomIndex]);
        }

        // The normal/top-down switch is only offered in build mode.
        if (_buildModeOpen && _viewButton.UpdateAndCheckClicked())
        {
            _topDownView = !_topDownView;
            _viewButton.Text = _topDownView ? "View: Top down" : "View: Normal";
        }

        if (_wallDisplayButton.UpdateAndCheckClicked())
        {
            // The wall display cycles Up, Cutaway, None, then back to Up, and the button label
            // follows.
            _wallDisplayMode = _wallDisplayMode switch
            {
                WallDisplayMode.Up => WallDisplayMode.Cutaway,
                WallDisplayMode.Cutaway => WallDisplayMode.None,
                _ => WallDisplayMode.Up
            };
            _wallDisplayButton.Text = _wallDisplayMode switch
            {
                WallDisplayMode.Up => "Walls: Up",
                WallDisplayMode.Cutaway => "Walls: Cutaway",
                _ => "Walls: None"
            };
        }
    }

    private Renderable BuildRenderable(DecorInstance decor)
    {
        // Decor on a wall surface or curtain layer is drawn as wall mounted.
        return new Renderable(decor.Key, decor.Col, decor.Row, decor.RotationTurns,
            decor.Layer == DecorLayer.WallSurface || decor.Layer == DecorLayer.Curtains);
    }

    private Renderable BuildRenderable(PlacedItem placed)
    {
        BuildCategory category = BuildCatalog.Get(placed.Kind).Category;
        // Placed items count as wall mounted when their catalogue category is wall furniture or
        // wall attachments.
        bool wallMounted = category == BuildCategory.WallFurniture || category == BuildCategory.WallAttachments;
        return new Renderable(placed.Kind, placed.Col, placed.Row, placed.RotationTurns, wallMounted);
    }

    private static IReadOnlyList<DecorInstance> ActiveFixedDecor
    {
        get
        {
            SaveModel save = GameState.Instance.Save;
            // Returns no fixtures once the save's starter layout version has reached the current
            // house stage's version; before that, the stage's starting fixtures.
            return save.StarterHomeLayoutVersion >= HouseStages.Current(save).Version
                ? Array.Empty<DecorInstance>()
                : HouseStages.Current(save).StartingFixtures;
        }
    }
    private static void MigrateStarterHomeIfNeeded()
    {
        SaveModel save = GameState.Instance.Save;
        // Run from Update every frame, before the save is read for that frame.
        StarterHomeMigration.Apply(save, HouseStages.Current(save));
        YardMigration.Apply(save);
    }

    private Microsoft.Xna.Framework.Rectangle ComputePlayableBounds()
    {
        // Playable area: the lot plus the margin where you walk onto the grass.
        return Grow(LotCells, 2);
    }

    // Ease the zoom between the fixed steps - a snap reads as a pop, not a
    // camera move.
    private void StartCameraZoom(float target)
    {
        // Starts a new ease from the current zoom, so a second click mid-ease continues smoothly
        // from where the zoom is.
        _cameraZoomFrom = _cameraZoom;
        _cameraZoomTo = target;
        _cameraZoomElapsed = 0d;
    }

    private void UpdateCameraZoom(double elapsedSeconds)
    {
        // Stops once within 0.001 of the target; the scroll and pinch zoom set from and to equal
        // to end any ease.
        if (MathF.Abs(_cameraZoom - _cameraZoomTo) < 0.001)
        {
            return;
        }
        // The ease is linear over one second: from 1 to 2, after 0.25 s the zoom is 1.25.
        _cameraZoomElapsed = Math.Min(1d, _cameraZoomElapsed + elapsedSeconds);
        float t = (float)(_cameraZoomElapsed / 1d);
        _cameraZoom = MathHelper.Lerp(_cameraZoomFrom, _cameraZoomTo, t);
    }

    private void UpdateCameraFollow(double elapsedSeconds)
    {
        // Exponential smoothing that does not depend on frame rate: at 60 fps each frame closes
        // about 6.5% of the gap, and after one second about 1.8% of it remains.
        float blend = 1f - MathF.Exp(-4f * (float)elapsedSeconds);
        _cameraCenter = Vector2.Lerp(_cameraCenter, _player.Position, blend);
    }

    private void UpdateBuildCameraPan(double elapsedSeconds)
    {
        Microsoft.Xna.Framework.Input.MouseState mouse = PointerInput.GetState();
        Viewport viewport = GraphicsDevice.Viewport;
        Vector2 pan = Vector2.Zero;
        // Edge panning in build mode is mouse only, and not while the pointer is outside the game
        // window.
        if (PointerInput.IsTouchMode || !WindowFocus.IsPointerInGame(mouse.Position, viewport))
        {
            return;
        }
        if (mouse.Position.X <= BuildCameraPanMarginPx) pan.X -= 1;
        else if (mouse.Position.X >= viewport.Width - BuildCameraPanMarginPx) pan.X += 1;
        if (mouse.Position.Y <= BuildCameraPanMarginPx) pan.Y -= 1;
        else if (mouse.Position.Y >= viewport.Height - BuildCameraPanMarginPx) pan.Y += 1;
        if (pan == Vector2.Zero)
        {
            return;
        }
        // A corner moves along both axes at once; the ground offset then keeps the camera within
        // the grass area.
        _cameraCenter += EdgePanToGround(pan) * BuildCameraPanWorldSpeed * (float)elapsedSeconds;
        _cameraCenter = ClampToGrassArea(_cameraCenter);
    }

    /// <summary>Turns a screen edge direction into ground axes at the camera's yaw, as the keyboard pan does.</summary>
    private Vector2 EdgePanToGround(Vector2 pan)
    {
        float yaw = MathHelper.ToRadians(_cameraYawDegrees);
        // At yaw 0, screen right maps to (0, -1) and screen down to (1, 0), toward the eye,
        // matching the keyboard pan's axes.
        return new Vector2(MathF.Sin(yaw), -MathF.Cos(yaw)) * pan.X + new Vector2(MathF.Cos(yaw), MathF.Sin(yaw)) * pan.Y;
    }

    private static Vector2 ClampToGrassArea(Vector2 center)
    {
        // The camera may wander one cell further than the playable area, three cells beyond the
        // lot.
        CoreRectangle area = Grow(LotCells, 3);
        return new Vector2(
            MathHelper.Clamp(center.X, area.Left, area.Right),
            MathHelper.Clamp(center.Y, area.Top, area.Bottom));
    }

    /// <summary>
    /// Grab-the-ground camera: the press records where it
    /// lands in screen space; once the pointer has held the press past
    /// the drag threshold it is a camera drag, and from then on the
    /// point that was grabbed stays glued to the cursor. No grab
    /// starts over any UI. With no press, the cursor at a screen edge
    /// scrolls the view.
    /// </summary>
    private void UpdateFreeCameraPan(double elapsedSeconds)
    {
        Microsoft.Xna.Framework.Input.MouseState mouse = PointerInput.GetState();
        Viewport viewport = GraphicsDevice.Viewport;
        bool pointerOverUi = IsPointerOverUi(mouse.Position);

        if (mouse.LeftButton == ButtonState.Pressed)
        {
            Vector2 screen = mouse.Position.ToVector2();
            // A new press only records its start point; the camera does not move until it passes
            // the drag threshold.
            if (_panPressScreen == null)
            {
                _panPressScreen = screen;
                _cameraDraggedThisPress = false;
            }
            else if (!_cameraDraggedThisPress && !pointerOverUi
                && Vector2.Distance(screen, _panPressScreen.Value) > CameraDragThresholdPx)
            {
                _cameraDraggedThisPress = true;
                _panAnchorWorld = ScreenToWorld(mouse.Position);
                // a drag owns the view: it stops the player and detaches the
                // camera from them.
                _player.Stop();
                _pendingPath = null;
                _cameraDetached = true;
            }

            // The matrices still belong to last frame's centre, so shifting the centre by the
            // cursor's ground offset puts the grabbed point back under the cursor.
            if (_cameraDraggedThisPress && _panAnchorWorld.HasValue)
            {
                Vector2 anchorWorld = _panAnchorWorld.Value;
                Vector2 cursorWorld = ScreenToWorld(mouse.Position);
                _cameraCenter = ClampToGrassArea(_cameraCenter - (cursorWorld - anchorWorld));
            }
            // While the button is held, edge panning never runs.
            return;
        }

        // Releasing ends the drag; the camera stays detached until something reattaches it.
        _panPressScreen = null;
        _panAnchorWorld = null;
        if (PointerInput.IsTouchMode || !WindowFocus.IsPointerInGame(mouse.Position, viewport))
        {
            return;
        }
        Vector2 pan = Vector2.Zero;
        if (mouse.Position.X <= FreeCameraEdgePanMarginPx) pan.X -= 1;
        else if (mouse.Position.X >= viewport.Width - FreeCameraEdgePanMarginPx) pan.X += 1;
        if (mouse.Position.Y <= FreeCameraEdgePanMarginPx) pan.Y -= 1;
        else if (mouse.Position.Y >= viewport.Height - FreeCameraEdgePanMarginPx) pan.Y += 1;
        // The edge pan is also suppressed over UI so HUD elements near the edges do not scroll the
        // view.
        if (pan == Vector2.Zero || pointerOverUi)
        {
            return;
        }
        // Edge panning moves at 6 world units per second and detaches the camera from the player.
        _cameraCenter = ClampToGrassArea(_cameraCenter + EdgePanToGround(pan) * 6f * (float)elapsedSeconds);
        _cameraDetached = true;
    }

    private void UpdateCameraRotation()
    {
        Microsoft.Xna.Framework.Input.MouseState mouse = PointerInput.GetState();
        if (mouse.RightButton != ButtonState.Pressed)
        {
            _rotatePressScreen = null;
            return;
        }
        if (_rotatePressScreen == null)
        {
            _rotatePressScreen = mouse.Position;
            _rotateStartYawDegrees = _cameraYawDegrees;
            return;
        }
        int dragX = mouse.Position.X - _rotatePressScreen.Value.X;
        // Yaw is set from the press's start yaw, not accumulated: dragging 40 px right puts it 10
        // degrees below that start.
        _cameraYawDegrees = _rotateStartYawDegrees - dragX * MouseRotateDegreesPerPixel;
    }

    // WASD pans along the camera's ground axes (up = away from the
    // viewer along the rotated screen-up direction); holding Shift pans faster.
    // The arrow keys pan the same way. Typing in a search box keeps the keys
    // for itself.
    private void UpdateKeyboardPan(double elapsedSeconds)
    {
        // Only build mode's search box blocks the pan keys.
        if (_buildModeOpen && _searchInput.IsFocused)
        {
            return;
        }
        KeyboardState now = Keyboard.GetState();
        float forward = 0, strafe = 0;
        if (now.IsKeyDown(Keys.W) || now.IsKeyDown(Keys.Up)) forward += 1;
        if (now.IsKeyDown(Keys.S) || now.IsKeyDown(Keys.Down)) forward -= 1;
        if (now.IsKeyDown(Keys.D) || now.IsKeyDown(Keys.Right)) strafe += 1;
        if (now.IsKeyDown(Keys.A) || now.IsKeyDown(Keys.Left)) strafe -= 1;
        if (forward == 0 && strafe == 0)
        {
            return;
        }
        float yaw = MathHelper.ToRadians(_cameraYawDegrees);
        // At yaw 0, up is (-1, 0), away from the eye, and right is (0, -1), matching
        // EdgePanToGround.
        Vector2 up = new Vector2(-MathF.Cos(yaw), -MathF.Sin(yaw));
        Vector2 right = new Vector2(MathF.Sin(yaw), -MathF.Cos(yaw));
        Vector2 pan = up * forward + right * strafe;
        if (pan != Vector2.Zero)
        {
            // Normalized so a diagonal pans at the same speed as a single key.
            pan.Normalize();
        }
        float speed = now.IsKeyDown(Keys.LeftShift) || now.IsKeyDown(Keys.RightShift) ? KeyboardPanSpeedFast : BuildCameraPanWorldSpeed;
        _cameraCenter = ClampToGrassArea(_cameraCenter + pan * speed * (float)elapsedSeconds);
        _cameraDetached = true;
    }

    private void UpdateScrollZoom()
    {
        Microsoft.Xna.Framework.Input.MouseState mouse = PointerInput.GetState();
        int wheelDelta = mouse.ScrollWheelValue - _previousScrollWheelValue;
        // The reading is stored before the UI check, so scrolling over UI is dropped instead of
        // being saved up.
        _previousScrollWheelValue = mouse.ScrollWheelValue;
        if (wheelDelta == 0 || IsPointerOverUi(mouse.Position))
        {
            return;
        }
        // One scroll notch is a fixed step - 120 on Windows, a line or two on
        // a trackpad - so scale by how close this reading is to a full notch.
        float notches = wheelDelta / 120f;
        // A delta of 240 is two notches and adds 0.5 zoom, clamped to the first and last zoom
        // levels.
        _cameraZoom = MathHelper.Clamp(_cameraZoom + notches * ScrollZoomPerNotch, ZoomLevels[0], ZoomLevels[^1]);
        _cameraZoomFrom = _cameraZoom;
        _cameraZoomTo = _cameraZoom;
        // The step index snaps to the nearest level so the zoom buttons step on from the current
        // view.
        _zoomIndex = Array.IndexOf(ZoomLevels, ZoomLevels.MinBy(z => MathF.Abs(z - _cameraZoom)));
    }

    private void UpdateTouchCameraControls()
    {
        TouchCollection touches = TouchPanel.GetState();
        var held = new List<TouchLocation>();
        foreach (TouchLocation t in touches)
        {
            // Only fingers pressed or moving count; released touches are ignored.
            if (t.State == TouchLocationState.Pressed || t.State == TouchLocationState.Moved)
            {
                held.Add(t);
            }
        }
        // True whenever two fingers are down.
        _multiTouch = held.Count >= 2;
        if (!_multiTouch)
        {
            _twoTouchPreviousMid = null;
        }
        if (held.Count == 0)
        {
            _twoTouchPreviousDistance = null;
            _twoTouchPreviousAngleRadians = null;
            return;
        }
        if (held.Count == 1)
        {
            // A single finger pans the grass (UpdateFreeCameraPan).
            _twoTouchPreviousDistance = null;
            _twoTouchPreviousAngleRadians = null;
            return;
        }
        Vector2 a = held[0].Position;
        Vector2 b = held[1].Position;
        float distance = Vector2.Distance(a, b);
        float angle = MathF.Atan2(b.Y - a.Y, b.X - a.X);
        Vector2 mid = (a + b) / 2f;

        // Two-finger panning only moves the build view; outside build mode the midpoint is still
        // recorded.
        if (_buildModeOpen)
        {
            // Two-finger drag pans the build view (follows how the grid is projected).
            if (_twoTouchPreviousMid is Vector2 prevMid)
            {
                // Both midpoints go through the current matrices, and the centre moves opposite to
                // their ground difference so the ground follows the fingers.
                Vector2 world0 = ScreenToWorld(prevMid.ToPoint());
                Vector2 world1 = ScreenToWorld(mid.ToPoint());
                Vector2 worldDelta = world1 - world0;
                _cameraCenter = ClampToGrassArea(_cameraCenter - worldDelta);
            }
        }
        _twoTouchPreviousMid = mid;

        if (_twoTouchPreviousDistance is float prevDist && _twoTouchPreviousAngleRadians is float prevAngle)
        {
            // Pinch: zoom, clamped to the range of the zoom buttons.
            float distanceDelta = distance - prevDist;
            _cameraZoom = MathHelper.Clamp(
                _cameraZoom + distanceDelta * PinchZoomPerPixel,
                ZoomLevels[0],
                ZoomLevels[^1]);
            _cameraZoomFrom = _cameraZoom;
            _cameraZoomTo = _cameraZoom;
            _zoomIndex = Array.IndexOf(ZoomLevels, ZoomLevels.MinBy(z => MathF.Abs(z - _cameraZoom)));

            // Twist: rotate the view.
            float angleDelta = MathHelper.WrapAngle(angle - prevAngle);
            _cameraYawDegrees -= MathHelper.ToDegrees(angleDelta);
        }
        // Stored on every two-finger frame, so each frame's zoom and twist come from the change
        // since the last one.
        _twoTouchPreviousDistance = distance;
        _twoTouchPreviousAngleRadians = angle;
    }

    private Vector2 ScreenToWorld(Point screenPoint)
    {
        Viewport viewport = GraphicsDevice.Viewport;
        // The screen point is unprojected at depth 0 and depth 1 to get a ray through the
        // orthographic view.
        Vector3 near = viewport.Unproject(
            new Vector3(screenPoint.X, screenPoint.Y, 0f),
            _projection,
            _view,
            Matrix.Identity);
        Vector3 far = viewport.Unproject(
            new Vector3(screenPoint.X, screenPoint.Y, 1f),
            _projection,
            _view,
            Matrix.Identity);
        Vector3 rayDirection = far - near;
        // Solves for where the ray crosses the ground plane y = 0; the ray's Y is never zero
        // because the camera always looks down.
        float t = -near.Y / rayDirection.Y;
        Vector3 hit = near + rayDirection * t;
        return new Vector2(hit.X, hit.Z);
    }

    private Vector2 WorldToScreen(Vector2 flat)
    {
        return WorldToScreen3D(ToWorld3D(flat));
    }

    private Vector2 WorldToScreen3D(Vector3 world)
    {
        Viewport viewport = GraphicsDevice.Viewport;
        // The projected depth is dropped; only the screen X and Y are returned.
        Vector3 screen = viewport.Project(world, _projection, _view, Matrix.Identity);
        return new Vector2(screen.X, screen.Y);
    }

    private bool PressedInGame(Microsoft.Xna.Framework.Input.MouseState now, Microsoft.Xna.Framework.Input.MouseState before)
    {
        // True only on the frame the left button goes down, and only while the pointer is inside
        // the game window.
        return now.LeftButton == ButtonState.Pressed
            && before.LeftButton == ButtonState.Released
            && WindowFocus.IsPointerInGame(now.Position, GraphicsDevice.Viewport);
    }

    private void UpdatePlayerAndWorldClicks()
    {
        Microsoft.Xna.Framework.Input.MouseState mouse = PointerInput.GetState();
        // The edge state advances every frame whether or not the click counts.
        bool press = PressedInGame(mouse, _previousMouse);
        _previousMouse = mouse;
        // Clicks over UI or during an interaction are ignored.
        if (!press || IsPointerOverUi(mouse.Position) || _interactionKind != null)
        {
            return;
        }
        Vector2 tapWorld = ScreenToWorld(mouse.Position);

        // A fixture under the pointer is used instead of walking; only clicks that hit no fixture
        // move the player.
        if (TryPickFixture(mouse.Position, out string? kind, out Point cell, out int floor))
        {
            UseFixture(kind!, cell, floor);
            return;
        }
        WalkToClickedPoint(tapWorld);
    }
}
