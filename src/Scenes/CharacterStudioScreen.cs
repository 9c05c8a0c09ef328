/*
 * Runs the character appearance editor. LoadContent clones the saved appearance and player name
 * into a draft, builds preview icons and the widgets. Each Update polls the widgets, writes every
 * change into the draft and pushes the whole draft to CharacterRenderer, so the 3D model updates
 * at once. The active tab decides which swatch grids exist and which colour targets the A/B/C
 * region buttons and colour wheel edit, and RebuildActiveTabWidgets must run whenever the tab or a
 * layout-changing draft choice changes. Mouse drags and the wheel over the viewport drive orbit
 * and zoom state, which becomes view and orthographic matrices for Draw's 3D pass, followed by a
 * 2D SpriteBatch pass for the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Audio;
using WelneLia.Core.Input;
using WelneLia.Core.Rendering;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace WelneLia.Core.Scenes;

/// <summary>
/// Full-screen appearance editor. Left side: tabbed editor panel (Body / Face /
/// Hair / Clothing / Shoes / Accessories). Right side: pinned 3D viewport showing the
/// player character live-updating as the draft changes.
/// </summary>
public class CharacterStudioScreen : GameScreen
{
    /// <summary>
    /// The labels are also the keys matched by the string switches in RebuildActiveTabWidgets,
    /// UpdateActiveTabWidgets and RegionTargetsForActiveTab, and the active tab index is turned
    /// back into a label through this array, so renaming or reordering one here must be mirrored
    /// there.
    /// </summary>
    private static readonly string[] TabLabels = { "Body", "Face", "Hair", "Clothing", "Shoes", "Accessories" };
    /// <summary>
    /// The left panel spans x 20..340 and y 20..700. Every widget Y below is derived from its top,
    /// so the stack ends at RandomizeRowY + 32 = 676, inside the panel's bottom edge of 700.
    /// </summary>
    private static readonly Rectangle PanelBounds = new(20, 20, 320, 680);
    private const int TabStripHeight = 64;
    private static readonly int GridTopMargin = 10;
    /// <summary>
    /// With the panel at Y = 20 this gives 20 + 64 + 10 = 94.
    /// </summary>
    private static readonly int GridBoundsY = PanelBounds.Y + TabStripHeight + GridTopMargin;

    // Swatch grid region height. The fixed widgets below (region selectors, wheel, name,
    // randomize) all sit under it.
    private static readonly int GridHeight = 280;

    // Widget stack layout (all widgets stacked vertically within the left panel).
    private static readonly int SectionGap = 14;
    /// <summary>
    /// Worked through: 94 + 280 = 374, and the region buttons start 20 px lower at 394.
    /// </summary>
    private static readonly int GridBoundsBottom = GridBoundsY + GridHeight;
    private static readonly int RegionButtonsY = GridBoundsBottom + 20;
    private static readonly int RegionButtonsHeight = 28;
    /// <summary>
    /// 394 + 28 + 14 = 436 for the colour wheel, which occupies 128 px down to 564.
    /// </summary>
    private static readonly int ColorWheelY = RegionButtonsY + RegionButtonsHeight + SectionGap;
    private static readonly int ColorWheelHeight = 128;
    /// <summary>
    /// 564 + 14 = 578 for the "Name:" label, with the input at 598 (32 high) and the randomize row
    /// at 598 + 32 + 14 = 644.
    /// </summary>
    private static readonly int NameLabelY = ColorWheelY + ColorWheelHeight + SectionGap;
    private static readonly int NameInputY = NameLabelY + 20;
    private static readonly int NameInputHeight = 32;
    private static readonly int RandomizeRowY = NameInputY + NameInputHeight + SectionGap;

    // Which color target a given region-button/wheel pair addresses. The active tab determines
    // the mapping (e.g. Body tab: skin tone; Clothing tab: current top or outfit slots).
    private enum ColorTarget
    {
        /// <summary>
        /// The A/B/C members map to RegionA/RegionB/RegionC of the matching ColorTriple on the
        /// draft, as GetColorTargetHex and ApplyColorTarget spell out, so a new member needs an arm
        /// in both.
        /// </summary>
        SkinTone,
        HairColor,
        TopA, TopB, TopC,
        BottomA, BottomB, BottomC,
        OutfitA, OutfitB, OutfitC,
        ShoesA, ShoesB, ShoesC,
        HatA, HatB, HatC,
        ScarfA, ScarfB, ScarfC,
    }

    /// <summary>
    /// Recomputed from Layout on every access, so the viewport tracks the current layout size; for
    /// a 1280×720 layout it is 900×680 at (360, 20), with right edge 1260 and bottom 700.
    /// </summary>
    private static Rectangle ViewportBounds =>
        new(360, 20, Layout.Width - 360 - 20, Layout.Height - 40);

    /// <summary>
    /// Working copy edited by every widget; the save is only overwritten with it when Done is
    /// clicked.
    /// </summary>
    private CharacterAppearance _draft;
    /// <summary>
    /// Mirrors the name text box each frame and is committed together with _draft.
    /// </summary>
    private string _draftPlayerName = "";
    private CharacterRenderer? _renderer;
    private Effect? _partRecolorEffect;
    private SpriteFont? _font;
    /// <summary>
    /// Rendered part thumbnails keyed by catalog key, shared by hair, tops, bottoms and outfits;
    /// owned by this screen and disposed in UnloadContent.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _previewIcons = new();

    // Widgets.
    private TabStrip? _tabStrip;
    private SwatchGrid? _activeSwatchGrid;         // e.g. hair/body/shoes/hat/outfit grid for the current tab
    private SwatchGrid? _clothingModeSwatchGrid;  // Separates/Outfit toggle (Clothing) or No Scarf/Scarf (Accessories)
    private SwatchGrid? _secondarySwatchGrid;     // e.g. bottom picker in Clothing tab (only in "Separates" mode)
    private ColorWheel? _colorWheel;
    /// <summary>
    /// Names the draft field the colour wheel writes; set per tab in RebuildActiveTabWidgets and
    /// changed by region-button clicks.
    /// </summary>
    private ColorTarget _colorTarget = ColorTarget.SkinTone;
    /// <summary>
    /// Null on tabs with no region targets (Body, Face, Hair); otherwise one button per entry of
    /// RegionTargetsForActiveTab, in the same order.
    /// </summary>
    private Button[]? _regionButtons;
    private TextInput? _nameInput;
    private Button? _randomizeButton;
    private Button? _resetButton;
    private Button? _doneButton;
    private Button? _cancelButton;

    // Orbit camera state for the 3D viewport.
    private float _orbitYawDegrees = 90f;           // front-facing-ish start; yaw around Y axis
    private float _orbitPitchDegrees = 12f;          // slightly above eye level
    private float _orthoHeight = 2.2f;                // orthographic vertical extent in world units; small = zoomed in

    /// <summary>
    /// Eye distance from the focus point. With an orthographic projection it only affects clipping
    /// against the near/far planes, not apparent size, which _orthoHeight controls.
    /// </summary>
    private const float OrbitDistance = 3.2f;
    private const float MinPitchDegrees = -10f;
    private const float MaxPitchDegrees = 60f;
    /// <summary>
    /// A 10-pixel drag turns the camera by 3 degrees.
    /// </summary>
    private const float OrbitDegreesPerPixel = 0.3f;
    private const float MinOrthoHeight = 1.0f;   // most zoomed in
    private const float MaxOrthoHeight = 5.0f;   // most zoomed out
    /// <summary>
    /// One wheel notch changes the visible height by 0.15 world units, so going from the 2.2 start
    /// to the 1.0 limit takes exactly 8 notches.
    /// </summary>
    private const float ZoomPerScrollClick = 0.15f;

    /// <summary>
    /// Rebuilt every Update from the orbit and zoom state, and read by Draw.
    /// </summary>
    private Matrix _view;
    private Matrix _projection;
    /// <summary>
    /// Mouse state from the end of the previous Update; drag and wheel deltas are measured against
    /// it.
    /// </summary>
    private MouseState _previousMouse;

    private static bool Diag(string flag) => false;

    // Auto-save guard, like every other screen.
    private readonly AutoSaveTimer _autoSave = new();

    /// <summary>
    /// Order matters here: the renderer needs the recolor effect, the draft must exist before
    /// ApplyAppearance and before RebuildActiveTabWidgets reads it, and the tab strip must exist
    /// before the rebuild reads its ActiveIndex.
    /// </summary>
    public override void LoadContent()
    {
        _font = Content.Load<SpriteFont>("Fonts/DebugFont");
        _partRecolorEffect = Content.Load<Effect>("Effects/PartRecolorLit");
        _renderer = new CharacterRenderer(Content, _partRecolorEffect);
        // Cloned so edits stay off the saved appearance until Done assigns the draft back.
        _draft = GameState.Instance.Save.Appearance.Clone();
        _draftPlayerName = GameState.Instance.Save.PlayerName;
        _renderer.ApplyAppearance(_draft);

        // Icons are rendered before the tab widgets are built, because the grids take their icons
        // from _previewIcons at build time.
        if (!Diag("noicons")) BuildPreviewIcons();

        _tabStrip = new TabStrip(new Rectangle(PanelBounds.X, PanelBounds.Y, PanelBounds.Width, TabStripHeight), TabLabels, 0, 3);
        RebuildActiveTabWidgets();

        // Starts on the skin tone, matching the initial SkinTone colour target.
        _colorWheel = new ColorWheel(GraphicsDevice, new Point(PanelBounds.X, ColorWheelY), HexColor.Parse(_draft.SkinToneHex));
        _nameInput = new TextInput(Window,
            new Rectangle(PanelBounds.X, NameInputY, PanelBounds.Width, NameInputHeight),
            isPassword: false) { Text = _draftPlayerName };

        // Randomize spans x 20..170 and Reset 180..330, both inside the panel's 340 px right edge.
        const int ButtonWidth = 150;
        _randomizeButton = new Button(new Rectangle(PanelBounds.X, RandomizeRowY, ButtonWidth, NameInputHeight), "Randomize");
        _resetButton = new Button(new Rectangle(PanelBounds.X + ButtonWidth + 10, RandomizeRowY, ButtonWidth, NameInputHeight), "Reset");
        // Placed relative to ViewportBounds; Update re-applies the same rectangles each frame so
        // the buttons follow layout changes.
        _doneButton = new Button(new Rectangle(ViewportBounds.Right - 220, ViewportBounds.Bottom - 46, 100, 36), "Done");
        _cancelButton = new Button(new Rectangle(ViewportBounds.Right - 110, ViewportBounds.Bottom - 46, 100, 36), "Cancel");
    }

    /// <summary>
    /// Renders one thumbnail per hairstyle, top, bottom and outfit, with three independent random
    /// tints per call. Shoes, hats and glasses get no entry, so LookupPreviewIcon returns null for
    /// their keys. A key that appears in more than one catalog keeps the icon rendered last.
    /// </summary>
    private void BuildPreviewIcons()
    {
        var rng = new Random();
        // Each channel falls in 60..239, keeping tints away from pure black and white.
        Color RandomTint() => new(60 + rng.Next(180), 60 + rng.Next(180), 60 + rng.Next(180));

        foreach (var (key, entry) in CharacterCatalog.Hairstyles)
            _previewIcons[key] = _renderer!.RenderPartIcon(GraphicsDevice, entry.ModelPath, entry.RgbMapTexturePath,
                RandomTint(), RandomTint(), RandomTint());

        // Tops, bottoms and outfits use their type-A model for the thumbnail.
        foreach (var (key, entry) in CharacterCatalog.Tops)
            _previewIcons[key] = _renderer!.RenderPartIcon(GraphicsDevice, entry.ModelPathTypeA, entry.RgbMapTexturePath,
                RandomTint(), RandomTint(), RandomTint());

        foreach (var (key, entry) in CharacterCatalog.Bottoms)
            _previewIcons[key] = _renderer!.RenderPartIcon(GraphicsDevice, entry.ModelPathTypeA, entry.RgbMapTexturePath,
                RandomTint(), RandomTint(), RandomTint());

        foreach (var (key, entry) in CharacterCatalog.Outfits)
            _previewIcons[key] = _renderer!.RenderPartIcon(GraphicsDevice, entry.ModelPathTypeA, entry.RgbMapTexturePath,
                RandomTint(), RandomTint(), RandomTint());
    }

    /// <summary>
    /// Releases the text input and the preview icon textures created in LoadContent.
    /// </summary>
    public override void UnloadContent()
    {
        _nameInput!.Dispose();
        foreach (var icon in _previewIcons.Values) icon.Dispose();
    }

    /// <summary>
    /// Per-frame order: name and renderer, then camera, then tab change, grids, colour wheel,
    /// region buttons and action buttons. _previousMouse is stored last, so the next frame's deltas
    /// are measured from this one.
    /// </summary>
    public override void Update(GameTime gameTime)
    {
        // Menu ambiance — character creation is a menu overlay, not the day simulation.
        AudioService.SetLocation("menu", 0f);

        // Reapplied every frame because ViewportBounds follows Layout.
        _doneButton!.Bounds = new Rectangle(ViewportBounds.Right - 220, ViewportBounds.Bottom - 46, 100, 36);
        _cancelButton!.Bounds = new Rectangle(ViewportBounds.Right - 110, ViewportBounds.Bottom - 46, 100, 36);

        _autoSave.Update(gameTime);

        _nameInput!.Update();
        // Read every frame so that Done always commits the latest text.
        _draftPlayerName = _nameInput.Text;

        if (!Diag("bind")) _renderer!.Update(gameTime);

        var mouse = PointerInput.GetState();
        UpdateOrbitAndZoom(mouse);
        UpdateViewProjection();

        // A tab switch rebuilds the grids, the colour target and the region buttons before
        // UpdateActiveTabWidgets polls them in this same frame.
        if (_tabStrip!.Update()) RebuildActiveTabWidgets();
        UpdateActiveTabWidgets();

        if (_colorWheel!.Update())
        {
            // A wheel change is written into whichever draft field _colorTarget names, then the
            // whole draft is re-applied to the renderer.
            ApplyColorTarget(HexColor.ToHex(_colorWheel.SelectedColor));
            _renderer!.ApplyAppearance(_draft);
        }

        if (_regionButtons != null)
        {
            for (int i = 0; i < _regionButtons.Length; i++)
            {
                if (_regionButtons[i].UpdateAndCheckClicked())
                {
                    // Button index i selects the same entry of RegionTargetsForActiveTab that
                    // BuildRegionButtons used for it. The wheel is recreated, seeded from the new
                    // target's current hex, so it shows that region's colour instead of the
                    // previous one.
                    _colorTarget = RegionTargetsForActiveTab()[i];
                    _colorWheel = new ColorWheel(GraphicsDevice, new Point(PanelBounds.X, ColorWheelY), HexColor.Parse(GetColorTargetHex(_colorTarget)));
                }
            }
        }

        if (_randomizeButton!.UpdateAndCheckClicked())
        {
            // The rebuild follows Randomize so the grids show the new selections, and the Clothing
            // tab switches between outfit and separates layouts if the mode changed.
            Randomize();
            RebuildActiveTabWidgets();
            _renderer!.ApplyAppearance(_draft);
        }

        if (_resetButton!.UpdateAndCheckClicked())
        {
            // Only the appearance is reset; the typed name is kept.
            _draft = CharacterAppearance.Default;
            RebuildActiveTabWidgets();
            _renderer!.ApplyAppearance(_draft);
        }

        if (_doneButton!.UpdateAndCheckClicked())
        {
            // The save receives the draft object itself and the name, and is written to disk
            // before leaving.
            GameState.Instance.Save.Appearance = _draft;
            GameState.Instance.Save.PlayerName = _draftPlayerName;
            GameState.Instance.SaveToDisk();
            Screens.NavigateTo("PlayerHome");
        }

        if (_cancelButton!.UpdateAndCheckClicked())
        {
            // Leaves without writing _draft or the name back to the save.
            Screens.NavigateTo("PlayerHome");
        }

        _previousMouse = mouse;
    }

    /// <summary>
    /// Both the current and the previous frame must show the left button held, so the frame a press
    /// starts only records the position and the camera does not jump.
    /// </summary>
    private void UpdateOrbitAndZoom(MouseState mouse)
    {
        // Drag to orbit, only while the pointer is inside the viewport.
        if (mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Pressed &&
            ViewportBounds.Contains(mouse.Position))
        {
            int dx = mouse.Position.X - _previousMouse.Position.X;
            int dy = mouse.Position.Y - _previousMouse.Position.Y;
            // Dragging right by 20 px lowers yaw by 6 degrees. Dragging down raises pitch, clamped
            // to -10..60 so the camera never goes far under or over the model.
            _orbitYawDegrees -= dx * OrbitDegreesPerPixel;
            _orbitPitchDegrees = MathHelper.Clamp(
                _orbitPitchDegrees + dy * OrbitDegreesPerPixel, MinPitchDegrees, MaxPitchDegrees);
        }

        // Zoom by mouse wheel, only when the pointer is over the viewport. Wheel-up zooms
        // in (shrinks the orthographic extent).
        int scrollDelta = mouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;
        if (scrollDelta != 0 && ViewportBounds.Contains(mouse.Position))
        {
            // A delta of +240 is two notches: 2.2 - 2 × 0.15 = 1.9, then clamped to 1.0..5.0.
            float clicks = scrollDelta / 120f;   // one wheel notch is 120 WheelDelta units
            _orthoHeight = MathHelper.Clamp(_orthoHeight - clicks * ZoomPerScrollClick,
                MinOrthoHeight, MaxOrthoHeight);
        }
    }

    /// <summary>
    /// Builds a spherical offset from yaw and pitch around the focus point. At the start values
    /// (yaw 90, pitch 12) the offset is about (0, 0.21, 0.98), putting the eye near (0, 1.62,
    /// 3.13), in front of the model on +Z.
    /// </summary>
    private void UpdateViewProjection()
    {
        float yawRad = MathHelper.ToRadians(_orbitYawDegrees);
        float pitchRad = MathHelper.ToRadians(_orbitPitchDegrees);

        // Camera orbits a focus point at the player's chest height (~0.95 world
        // units), not the origin, so the model stays framed.
        var focus = new Vector3(0f, 0.95f, 0f);
        // Yaw rotates in the XZ plane and pitch lifts toward +Y. The vector has unit length, so
        // the eye always sits OrbitDistance from the focus.
        var offsetDir = new Vector3(
            MathF.Cos(pitchRad) * MathF.Cos(yawRad),
            MathF.Sin(pitchRad),
            MathF.Cos(pitchRad) * MathF.Sin(yawRad));
        var eye = focus + offsetDir * OrbitDistance;
        _view = Matrix.CreateLookAt(eye, focus, Vector3.Up);

        // Orthographic projection: aspect matches the viewport; vertical world extent is set
        // by _orthoHeight (mouse-wheel zoom target). Near/far planes are wide enough to
        // always contain the character mesh regardless of orbit or zoom.
        float aspect = (float)ViewportBounds.Width / ViewportBounds.Height;
        // For a 900×680 viewport the aspect is about 1.32, so at the starting height of 2.2 the
        // visible width is about 2.91 world units.
        float orthoWidth = _orthoHeight * aspect;
        const float NearPlane = 0.05f;
        const float FarPlane = 9.6f;   // 3x OrbitDistance: comfortably spans zoom-in to zoom-out
        _projection = Matrix.CreateOrthographic(orthoWidth, _orthoHeight, NearPlane, FarPlane);
        if (Diag("tightz")) _projection = Matrix.CreateOrthographic(orthoWidth, _orthoHeight, 1.7f, 4.7f);
        if (Diag("persp")) _projection = Matrix.CreatePerspectiveFieldOfView(0.5f, aspect, 0.5f, FarPlane);
    }

    /// <summary>
    /// Drops the optional grids and recreates the current tab's grids from the draft's present
    /// selections, sets the tab's default colour target, then rebuilds the region buttons. The
    /// region buttons come last because BuildRegionButtons may overwrite _colorTarget with the
    /// tab's first region.
    /// </summary>
    private void RebuildActiveTabWidgets()
    {
        // Each tab gets its grids stacked in the left panel (up to three for Clothing's
        // Separates mode: toggle + top + bottom, or Accessories: hat + glasses + scarf).
        _secondarySwatchGrid = null;
        _clothingModeSwatchGrid = null;

        // Content area below the tab strip: a band of GridHeight pixels. The widgets below it
        // (region buttons, colour wheel, name input, randomize) are laid out from its bottom edge.
        var contentBounds = new Rectangle(PanelBounds.X, GridBoundsY, PanelBounds.Width, GridHeight);

        // A tab label not listed here leaves _activeSwatchGrid as it was.
        switch (TabLabels[_tabStrip!.ActiveIndex])
        {
            case "Body":
            {
                const int cellSize = 56;
                const int cellSpacing = 6;
                const int columns = 2;   // 2 per row leaves comfortable room for the block+text cell.
                var bodyKeys = CharacterCatalog.BodyTypes.Keys;
                _activeSwatchGrid = BuildGrid(contentBounds, bodyKeys, _draft.BodyType, columns, cellSize, cellSpacing);
                _colorTarget = ColorTarget.SkinTone;
                break;
            }

            case "Face":
            {
                const int cellSizeFace = 52;
                const int cellSpacingFace = 6;
                const int columnsFace = 4;
                // Face options depend on _draft.BodyType, which must be a key of
                // FaceShapesByBodyType.
                var faceKeys = CharacterCatalog.FaceShapesByBodyType[_draft.BodyType].Keys;
                _activeSwatchGrid = BuildGrid(contentBounds, faceKeys, _draft.FaceShape, columnsFace, cellSizeFace, cellSpacingFace);
                _colorTarget = ColorTarget.SkinTone;
                break;
            }

            case "Hair":
            {
                var hairKeys = CharacterCatalog.Hairstyles.Keys;
                // Hair and the item grids below use the default 56 px cells and 6 px spacing.
                _activeSwatchGrid = BuildGrid(contentBounds, hairKeys, _draft.HairStyle, columns: 5, iconLookup: LookupPreviewIcon);
                _colorTarget = ColorTarget.HairColor;
                break;
            }

            case "Clothing":
            {
                // Clothing puts a 40 px mode toggle on top and the item grids 46 px further down,
                // leaving 234 px of the 280 px band.
                var modeGridBounds = new Rectangle(contentBounds.X, contentBounds.Y, contentBounds.Width, 40);
                // The toggle's selection is derived from the draft: a null OutfitKey means
                // separates.
                _clothingModeSwatchGrid = BuildGrid(modeGridBounds, new[] { "Separates", "Outfit" },
                    _draft.OutfitKey == null ? "Separates" : "Outfit",
                    columns: 2, cellSize: 150, spacing: 8, cellHeight: 36);

                var lowerBounds = new Rectangle(contentBounds.X, contentBounds.Y + 46, contentBounds.Width, contentBounds.Height - 46);
                if (_draft.OutfitKey != null)
                {
                    _activeSwatchGrid = BuildGrid(lowerBounds, CharacterCatalog.Outfits.Keys, _draft.OutfitKey, columns: 4, iconLookup: LookupPreviewIcon);
                    _colorTarget = ColorTarget.OutfitA;
                }
                else
                {
                    // Two stacked half-height grids across the remaining region.
                    int halfHeight = (lowerBounds.Height - 12) / 2;
                    // halfHeight is (234 - 12) / 2 = 111, so tops sit at y 140 and bottoms at 263,
                    // with a 12 px gap, ending at 374.
                    _activeSwatchGrid = BuildGrid(new Rectangle(lowerBounds.X, lowerBounds.Y, lowerBounds.Width, halfHeight),
                        CharacterCatalog.Tops.Keys, _draft.TopKey, columns: 5, iconLookup: LookupPreviewIcon);
                    _secondarySwatchGrid = BuildGrid(new Rectangle(lowerBounds.X, lowerBounds.Y + halfHeight + 12, lowerBounds.Width, halfHeight),
                        CharacterCatalog.Bottoms.Keys, _draft.BottomKey, columns: 5, iconLookup: LookupPreviewIcon);
                    _colorTarget = ColorTarget.TopA;
                }
                break;
            }

            case "Shoes":
            {
                var shoesKeys = CharacterCatalog.Shoes.Keys;
                _activeSwatchGrid = BuildGrid(contentBounds, shoesKeys, _draft.ShoesKey, columns: 5, iconLookup: LookupPreviewIcon);
                _colorTarget = ColorTarget.ShoesA;
                break;
            }

            case "Accessories":
            {
                // Three thirds of the content area hold the three categories' grids; "None" is
                // a labelled swatch in the hat and glasses grids so each item can be removed.
                var hatKeys = new[] { "None" }.Concat(CharacterCatalog.Hats.Keys);
                var glassesKeys = new[] { "None" }.Concat(CharacterCatalog.Glasses.Keys);
                // (280 - 24) / 3 = 85 with integer division, giving rows at y 94, 191 and 288,
                // separated by 12 px gaps.
                int thirdHeight = (contentBounds.Height - 24) / 3;

                _activeSwatchGrid = BuildGrid(new Rectangle(contentBounds.X, contentBounds.Y, contentBounds.Width, thirdHeight),
                    hatKeys, _draft.HatKey ?? "None", columns: 5, iconLookup: LookupPreviewIcon);
                _secondarySwatchGrid = BuildGrid(new Rectangle(contentBounds.X, contentBounds.Y + thirdHeight + 12, contentBounds.Width, thirdHeight),
                    glassesKeys, _draft.GlassesKey ?? "None", columns: 5, iconLookup: LookupPreviewIcon);
                // The scarf toggle reuses the mode-grid slot, so UpdateActiveTabWidgets treats its
                // taps as the scarf switch on this tab.
                _clothingModeSwatchGrid = BuildGrid(new Rectangle(contentBounds.X, contentBounds.Y + 2 * (thirdHeight + 12), contentBounds.Width, thirdHeight),
                    new[] { "No Scarf", "Scarf" }, _draft.ScarfEquipped ? "Scarf" : "No Scarf",
                    columns: 2, cellSize: 150, spacing: 8, cellHeight: thirdHeight - 4);
                // On this tab the region buttons and the wheel address the hat's colours.
                _colorTarget = ColorTarget.HatA;
                break;
            }
        }

        _regionButtons = BuildRegionButtons();
    }

    /// <summary>
    /// Returns null for keys with no rendered icon, such as the "None" entries.
    /// </summary>
    private Texture2D? LookupPreviewIcon(string key) => _previewIcons.GetValueOrDefault(key);

    /// <summary>
    /// Each key becomes an item whose id and label are both the key. The icon is looked up only
    /// when a lookup is supplied, and selected is passed through as given, including "None"
    /// placeholders.
    /// </summary>
    private static SwatchGrid BuildGrid(Rectangle bounds, IEnumerable<string> keys, string selected, int columns,
        int cellSize = 56, int spacing = 6, int? cellHeight = null, Func<string, Texture2D?>? iconLookup = null)
    {
        var items = keys.Select(k => new SwatchGrid.Item(k, k, iconLookup?.Invoke(k))).ToList();
        return new SwatchGrid(bounds, items, selected, columns, cellSize, spacing, cellHeight);
    }

    /// <summary>
    /// Polls the three optional grids in order: mode or scarf toggle, then primary, then secondary.
    /// Each tap updates _draft according to the active tab and re-applies it to the renderer. A
    /// mode switch rebuilds first, so the primary and secondary grids polled afterwards in the same
    /// frame are the new ones.
    /// </summary>
    private void UpdateActiveTabWidgets()
    {
        var tabLabel = TabLabels[_tabStrip!.ActiveIndex];

        string? modeTapped = _clothingModeSwatchGrid?.UpdateAndCheckClicked();
        if (modeTapped != null)
        {
            if (tabLabel == "Clothing")
            {
                // Switching to Outfit selects the first catalog outfit so OutfitKey becomes
                // non-null, which needs at least one outfit. Tapping the mode already in force
                // changes nothing but still re-applies the draft.
                if (modeTapped == "Outfit" && _draft.OutfitKey == null)
                {
                    _draft.OutfitKey = CharacterCatalog.Outfits.Keys.First();
                    RebuildActiveTabWidgets();
                }
                else if (modeTapped == "Separates" && _draft.OutfitKey != null)
                {
                    _draft.OutfitKey = null;
                    RebuildActiveTabWidgets();
                }
            }
            else if (tabLabel == "Accessories")
            {
                _draft.ScarfEquipped = modeTapped == "Scarf";
            }
            _renderer!.ApplyAppearance(_draft);
        }

        string? primaryTapped = _activeSwatchGrid?.UpdateAndCheckClicked();
        if (primaryTapped != null)
        {
            switch (tabLabel)
            {
                // Body rebuilds so the body grid is recreated with the new selection. The face
                // options, looked up by body type, are built fresh on the next visit to the Face
                // tab.
                case "Body": _draft.BodyType = primaryTapped; RebuildActiveTabWidgets(); break;
                case "Face": _draft.FaceShape = primaryTapped; break;
                case "Hair": _draft.HairStyle = primaryTapped; break;
                case "Clothing":
                    // In outfit mode the primary grid lists outfits, otherwise tops.
                    if (_draft.OutfitKey != null) _draft.OutfitKey = primaryTapped;
                    else _draft.TopKey = primaryTapped;
                    break;
                case "Shoes": _draft.ShoesKey = primaryTapped; break;
                // The "None" swatch maps to a null key, which the rebuild maps back to "None" for
                // the selection.
                case "Accessories": _draft.HatKey = primaryTapped == "None" ? null : primaryTapped; break;
            }
            _renderer!.ApplyAppearance(_draft);
        }

        string? secondaryTapped = _secondarySwatchGrid?.UpdateAndCheckClicked();
        if (secondaryTapped != null)
        {
            switch (tabLabel)
            {
                // The secondary grid exists only for Clothing separates and for Accessories
                // glasses.
                case "Clothing": _draft.BottomKey = secondaryTapped; break;
                case "Accessories": _draft.GlassesKey = secondaryTapped == "None" ? null : secondaryTapped; break;
            }
            _renderer!.ApplyAppearance(_draft);
        }
    }

    /// <summary>
    /// Rewrites most of the draft with random choices. Every catalog used must be non-empty, since
    /// Pick on an empty set asks ElementAt for index 0 and throws. Hat, glasses and scarf colours,
    /// and the top and bottom in outfit mode, keep their previous values.
    /// </summary>
    private void Randomize()
    {
        var rng = new Random();
        // Picks a uniform index in 0..Count-1, enumerating the keys twice.
        string Pick(IEnumerable<string> keys) => keys.ElementAt(rng.Next(keys.Count()));
        // Uses the full 0..255 range per channel, unlike the preset palettes used for skin and
        // hair.
        string RandomHex() => HexColor.ToHex(new Color(rng.Next(256), rng.Next(256), rng.Next(256)));

        // Body + matching face shape.
        _draft.BodyType = Pick(CharacterCatalog.BodyTypes.Keys);
        // The face shape is picked from the chosen body type's table so the pair stays consistent.
        _draft.FaceShape = Pick(CharacterCatalog.FaceShapesByBodyType[_draft.BodyType].Keys);

        // Skin + hair from the preset palettes so randomized results are attractive, not
        // garish noise the way raw per-region RGB would be.
        _draft.SkinToneHex = HexColor.ToHex(CharacterCatalog.SkinTonePresets[rng.Next(CharacterCatalog.SkinTonePresets.Count)]);
        _draft.HairStyle = Pick(CharacterCatalog.Hairstyles.Keys);
        _draft.HairColorHex = HexColor.ToHex(CharacterCatalog.HairColorPresets[rng.Next(CharacterCatalog.HairColorPresets.Count)]);

        // Even chance of an outfit versus separates; the separates branch clears OutfitKey so the
        // Clothing tab shows separates.
        if (rng.Next(2) == 0)
        {
            _draft.OutfitKey = Pick(CharacterCatalog.Outfits.Keys);
            _draft.OutfitColors = new ColorTriple { RegionA = RandomHex(), RegionB = RandomHex(), RegionC = RandomHex() };
        }
        else
        {
            _draft.OutfitKey = null;
            _draft.TopKey = Pick(CharacterCatalog.Tops.Keys);
            _draft.TopColors = new ColorTriple { RegionA = RandomHex(), RegionB = RandomHex(), RegionC = RandomHex() };
            _draft.BottomKey = Pick(CharacterCatalog.Bottoms.Keys);
            _draft.BottomColors = new ColorTriple { RegionA = RandomHex(), RegionB = RandomHex(), RegionC = RandomHex() };
        }

        _draft.ShoesKey = Pick(CharacterCatalog.Shoes.Keys);
        _draft.ShoesColors = new ColorTriple { RegionA = RandomHex(), RegionB = RandomHex(), RegionC = RandomHex() };

        // Accessories: hat and glasses absent ~1/3 of the time, scarf worn ~1/3 of the time.
        _draft.HatKey = rng.Next(3) == 0 ? null : Pick(CharacterCatalog.Hats.Keys);
        _draft.GlassesKey = rng.Next(3) == 0 ? null : Pick(CharacterCatalog.Glasses.Keys);
        _draft.ScarfEquipped = rng.Next(3) == 0;
    }

    // Which colour targets the per-region selector buttons address, by active tab.
    private ColorTarget[] RegionTargetsForActiveTab() => TabLabels[_tabStrip!.ActiveIndex] switch
    {
        "Clothing" => _draft.OutfitKey == null
            ? new[] { ColorTarget.TopA, ColorTarget.TopB, ColorTarget.TopC }
            : new[] { ColorTarget.OutfitA, ColorTarget.OutfitB, ColorTarget.OutfitC },
        "Shoes" => new[] { ColorTarget.ShoesA, ColorTarget.ShoesB, ColorTarget.ShoesC },
        "Accessories" => new[] { ColorTarget.HatA, ColorTarget.HatB, ColorTarget.HatC },
        _ => Array.Empty<ColorTarget>(),
    };

    /// <summary>
    /// Returns null for tabs with no region targets, leaving _colorTarget as the rebuild set it
    /// (SkinTone or HairColor). Otherwise it selects the first region and lays out 52 px buttons
    /// every 60 px, at x 20, 80 and 140. The three labels cover every non-empty array
    /// RegionTargetsForActiveTab returns.
    /// </summary>
    private Button[]? BuildRegionButtons()
    {
        var targets = RegionTargetsForActiveTab();
        if (targets.Length == 0)
        {
            return null;
        }

        _colorTarget = targets[0];
        string[] labels = { "A", "B", "C" };
        var buttons = new Button[targets.Length];
        for (int i = 0; i < targets.Length; i++)
        {
            buttons[i] = new Button(new Rectangle(PanelBounds.X + i * 60, RegionButtonsY, 52, RegionButtonsHeight), labels[i]);
        }
        return buttons;
    }

    /// <summary>
    /// Reads the draft field a target names; used to seed the colour wheel when a region button is
    /// clicked. The discard arm returns white for any value outside the listed ones.
    /// </summary>
    private string GetColorTargetHex(ColorTarget target) => target switch
    {
        ColorTarget.SkinTone => _draft.SkinToneHex,
        ColorTarget.HairColor => _draft.HairColorHex,
        ColorTarget.TopA => _draft.TopColors.RegionA,
        ColorTarget.TopB => _draft.TopColors.RegionB,
        ColorTarget.TopC => _draft.TopColors.RegionC,
        ColorTarget.BottomA => _draft.BottomColors.RegionA,
        ColorTarget.BottomB => _draft.BottomColors.RegionB,
        ColorTarget.BottomC => _draft.BottomColors.RegionC,
        ColorTarget.OutfitA => _draft.OutfitColors.RegionA,
        ColorTarget.OutfitB => _draft.OutfitColors.RegionB,
        ColorTarget.OutfitC => _draft.OutfitColors.RegionC,
        ColorTarget.ShoesA => _draft.ShoesColors.RegionA,
        ColorTarget.ShoesB => _draft.ShoesColors.RegionB,
        ColorTarget.ShoesC => _draft.ShoesColors.RegionC,
        ColorTarget.HatA => _draft.HatColors.RegionA,
        ColorTarget.HatB => _draft.HatColors.RegionB,
        ColorTarget.HatC => _draft.HatColors.RegionC,
        ColorTarget.ScarfA => _draft.ScarfColors.RegionA,
        ColorTarget.ScarfB => _draft.ScarfColors.RegionB,
        ColorTarget.ScarfC => _draft.ScarfColors.RegionC,
        _ => "FFFFFF",
    };

    /// <summary>
    /// Writes the wheel's hex into the field named by _colorTarget; the caller then re-applies the
    /// draft to the renderer.
    /// </summary>
    private void ApplyColorTarget(string hex)
    {
        switch (_colorTarget)
        {
            case ColorTarget.SkinTone: _draft.SkinToneHex = hex; break;
            case ColorTarget.HairColor: _draft.HairColorHex = hex; break;
            case ColorTarget.TopA: _draft.TopColors.RegionA = hex; break;
            case ColorTarget.TopB: _draft.TopColors.RegionB = hex; break;
            case ColorTarget.TopC: _draft.TopColors.RegionC = hex; break;
            case ColorTarget.BottomA: _draft.BottomColors.RegionA = hex; break;
            case ColorTarget.BottomB: _draft.BottomColors.RegionB = hex; break;
            case ColorTarget.BottomC: _draft.BottomColors.RegionC = hex; break;
            case ColorTarget.OutfitA: _draft.OutfitColors.RegionA = hex; break;
            case ColorTarget.OutfitB: _draft.OutfitColors.RegionB = hex; break;
            case ColorTarget.OutfitC: _draft.OutfitColors.RegionC = hex; break;
            case ColorTarget.ShoesA: _draft.ShoesColors.RegionA = hex; break;
            case ColorTarget.ShoesB: _draft.ShoesColors.RegionB = hex; break;
            case ColorTarget.ShoesC: _draft.ShoesColors.RegionC = hex; break;
            case ColorTarget.HatA: _draft.HatColors.RegionA = hex; break;
            case ColorTarget.HatB: _draft.HatColors.RegionB = hex; break;
            case ColorTarget.HatC: _draft.HatColors.RegionC = hex; break;
            case ColorTarget.ScarfA: _draft.ScarfColors.RegionA = hex; break;
            case ColorTarget.ScarfB: _draft.ScarfColors.RegionB = hex; break;
            case ColorTarget.ScarfC: _draft.ScarfColors.RegionC = hex; break;
        }
    }

    /// <summary>
    /// Draws the model into the viewport rectangle first, then restores a full-screen viewport for
    /// the 2D panel. Because SpriteBatch draws after the model, the panel and overlay text sit on
    /// top.
    /// </summary>
    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        GraphicsDevice.Clear(new Color(24, 26, 34));

        // --- 3D pass: clip to the viewport region, draw the player mesh with the 3D camera.
        GraphicsDevice.Viewport = new Viewport(ViewportBounds);
        // Diagnostic flag "nodepth" disables depth testing for the mesh pass.
        GraphicsDevice.DepthStencilState = Diag("nodepth") ? DepthStencilState.None : DepthStencilState.Default;
        // Uses opaque blending and no culling for the mesh pass. SpriteBatch.Begin with defaults
        // sets its own blend, depth and rasterizer states for the 2D pass.
        GraphicsDevice.BlendState = BlendState.Opaque;
        GraphicsDevice.RasterizerState = RasterizerState.CullNone;
        // With an identity world matrix the model stays at the origin, and only the camera moves.
        _renderer!.Draw(Matrix.Identity, _view, _projection);

        // --- 2D pass: tabs, swatches, widgets, overlaid on the left panel.
        GraphicsDevice.Viewport = new Viewport(0, 0, Layout.Width, Layout.Height);
        spriteBatch.Begin();

        spriteBatch.Draw(Pixel.Get(GraphicsDevice), PanelBounds, new Color(32, 34, 44));

        _tabStrip!.Draw(spriteBatch, _font!);
        _clothingModeSwatchGrid?.Draw(spriteBatch, _font!);
        _activeSwatchGrid?.Draw(spriteBatch, _font!);
        _secondarySwatchGrid?.Draw(spriteBatch, _font!);

        if (_regionButtons != null)
        {
            // targets[i] relies on _regionButtons having been built from the same
            // RegionTargetsForActiveTab result, which holds because tab and outfit-mode changes in
            // this class rebuild the buttons.
            var targets = RegionTargetsForActiveTab();
            for (int i = 0; i < _regionButtons.Length; i++)
            {
                // The button for the current colour target is drawn blue and the others grey.
                bool isActive = targets[i] == _colorTarget;
                spriteBatch.Draw(Pixel.Get(GraphicsDevice), _regionButtons[i].Bounds,
                    isActive ? new Color(90, 150, 220) : new Color(60, 65, 80));
                spriteBatch.DrawString(_font!, _regionButtons[i].Text,
                    new Vector2(_regionButtons[i].Bounds.X + 18, _regionButtons[i].Bounds.Y + 6), Color.White);
            }
        }

        _colorWheel!.Draw(spriteBatch);

        spriteBatch.DrawString(_font!, "Name:", new Vector2(PanelBounds.X, NameLabelY), Color.White);
        _nameInput!.Draw(spriteBatch, _font!);

        _randomizeButton!.Draw(spriteBatch, _font!);
        _resetButton!.Draw(spriteBatch, _font!);
        _doneButton!.Draw(spriteBatch, _font!);
        _cancelButton!.Draw(spriteBatch, _font!);

        spriteBatch.DrawString(_font!, "Drag to rotate. Pinch to zoom.",
            new Vector2(ViewportBounds.X + 8, ViewportBounds.Y + 8), Color.White);

        spriteBatch.End();
    }
}
