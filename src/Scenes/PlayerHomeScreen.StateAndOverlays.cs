/*
 * Holds the home screen's state fields and fixed data tables, and draws its build-mode and quiz
 * overlays. The tables cover zoom steps, pick heights, interactable items, floor texture paths,
 * neighbour houses and street trees. The overlay helpers turn grid positions into screen points by
 * chaining GridToWorld, ToWorld3D and WorldToScreen3D. This keeps outlines and floating buttons
 * tied to the 3D scene as the camera moves. The floating button rows are shared between the
 * pending-placement, line-drawing and selected-item overlays. Each of those sets the text and
 * style it needs every time it draws, then lays the row out through PlaceFloatingRow, which adds
 * each button's padded hit area to _floatingBuildUi.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Movement;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using WelneLia.Core.UI.Tour;
using WelneLia.Core.World;
using Model = Microsoft.Xna.Framework.Graphics.Model;

namespace WelneLia.Core.Scenes;

public partial class PlayerHomeScreen : GameScreen
{
    private readonly Dictionary<string, Texture2D> _decorTextures = new();
    private readonly Dictionary<string, Model> _decorModels = new();
    private readonly Dictionary<string, Texture2D> _modelTextureOverrides = new();
    private readonly Dictionary<string, Texture2D> _modelIconTextures = new();
    private readonly ClickToMoveActor _player = new();
    private float _characterFacingYawDegrees = 45f;
    /// <summary>
    /// All three zoom fields start at ZoomLevels[2], which is 3, matching _zoomIndex 2; keep them
    /// in step if the starting index changes.
    /// </summary>
    private int _zoomIndex = 2;
    private float _cameraZoom = ZoomLevels[2];
    private float _cameraZoomFrom = ZoomLevels[2];
    private float _cameraZoomTo = ZoomLevels[2];
    private WallDisplayMode _wallDisplayMode = WallDisplayMode.Cutaway;
    private float _cameraYawDegrees = 45f;
    private readonly AutoSaveTimer _autoSave = new();
    private readonly ProgressBar _hungerBar = new() { FillColor = new Color(220, 150, 40) };
    private readonly ProgressBar _sleepBar = new() { FillColor = new Color(90, 120, 220) };
    private readonly ProgressBar _hygieneBar = new() { FillColor = new Color(90, 200, 140) };
    private readonly ProgressBar _moodBar = new();
    private readonly ProgressBar _useBar = new();
    private readonly NeedsSystem _needs = new();
    private readonly PointerTap _toastTap = new();
    private readonly ReminderPopup _reminder = new();
    private readonly PromoCard _promo = new();
    private readonly HudInfoPopup _hudInfo = new();
    private readonly PointerTap _hudTap = new();
    private string _feedbackMessage = "";
    private string _insufficientFundsMessage = "";
    private readonly List<Rectangle> _floatingBuildUi = new();
    private string _quizFeedback = "";
    private readonly Random _random = new();
    private GameTime _lastGameTime = new();
    private string _interactionKey = "";
    private readonly HashSet<Point> _litCells = new();
    private int _litSignature = int.MinValue;
    private Vector3 _baseSurfaceTint = Vector3.One;
    private readonly Dictionary<Point, float> _doorOpenAngleRadians = new();
    private readonly Dictionary<Point, float> _fridgeDoorOpenAngleRadians = new();
    /// <summary>
    /// The day-night state starts as the result of evaluating the cycle at 12, before any update
    /// has run.
    /// </summary>
    private DayNightState _dayNight = DayNightCycle.Evaluate(12d);

    private static readonly Vector2 PlayerStart = GridToWorld(2, 2f);
    /// <summary>
    /// Covers columns -5 to 16 and rows -5 to 15; LotWorld shifts this by half a cell so integer
    /// cell centres sit inside it, giving world X from -5.5 to 16.5.
    /// </summary>
    private static readonly Rectangle LotCells = new(-5, -5, 22, 21);
    private static readonly RectangleF LotWorld = new(LotCells.Left - 0.5f, LotCells.Top - 0.5f, LotCells.Width, LotCells.Height);
    private static readonly Rectangle GrassArea = Grow(LotCells, 40);
    private static readonly float[] ZoomLevels = { 1, 2, 3, 4 };

    /// <summary>
    /// Keys use the dictionary's default ordinal comparer, so they must match item keys exactly,
    /// including case.
    /// </summary>
    private static readonly Dictionary<string, float> PickHeights = new()
    {
        ["Fridge_classic"] = 1.9f, ["Shower"] = 2f, ["single_bed"] = 1.25f, ["queen_bed"] = 1.25f,
        ["oven_old"] = 1.2f, ["study_desk"] = 0.85f, ["Tv_wood"] = 1f, ["sofa_plush_single"] = 0.95f,
        ["sofa_plush_double"] = 0.95f, ["Mirror"] = 1.8f, ["dresser_pine"] = 1.9f,
    };

    /// <summary>
    /// Both bed keys map to Sleep; items not listed here get no interaction from this table.
    /// </summary>
    private static readonly (string Key, InteractionKind Kind)[] Interactables =
    {
        ("Shower", InteractionKind.Bathe),
        ("single_bed", InteractionKind.Sleep),
        ("queen_bed", InteractionKind.Sleep),
        ("Fridge_classic", InteractionKind.Eat),
    };

    /// <summary>
    /// About 4.49 radians per second, so a quarter-turn door swing (PI/2) takes 0.35 seconds and a
    /// half-turn takes 0.7 seconds.
    /// </summary>
    private static readonly float DoorSwingRadiansPerSecond = MathF.PI / 0.70f;

    /// <summary>
    /// Each exterior decor position is rounded to its nearest cell; MathF.Round rounds halves to
    /// even, so 2.5 gives 2 and 3.5 gives 4, and decor sharing a cell collapses into one entry.
    /// </summary>
    private static readonly HashSet<Point> ExteriorBlockedCells = PlayerHomeLayout.ExteriorDecor
        .Select(d => new Point((int)MathF.Round(d.WorldX), (int)MathF.Round(d.WorldY))).ToHashSet();

    private static readonly IReadOnlyDictionary<string, string> FloorMaterialTexturePaths =
        new Dictionary<string, string>
        {
            ["Wood_Floor2"] = "Textures/Wood",
            ["tiled_floor"] = "Textures/BathroomTile",
            ["carpet_floor"] = "Textures/Cloth",
            ["rug"] = "Textures/WeaveRug",
            ["cobblestone_floor"] = "Textures/Tile",
            ["floor_beigecarpet"] = "Textures/BeigeCarpet",
            ["floor_concrete"] = "Textures/PolishedConcrete",
            ["floor_whitetile"] = "Textures/WhiteTileFloor",
            ["floor_hardwood"] = "Textures/Hardwood",
            ["floor_parquet"] = "Textures/ParquetFloor",
        };

    /// <summary>
    /// Each entry is a house variant, a world X and Y, and a mirrored flag; variants 6 and 9 each
    /// appear twice, so variant numbers need not be unique.
    /// </summary>
    private static readonly (int Variant, float X, float Y, bool Mirrored)[] Neighbours =
    {
        (3, -14f, 33f, true), (6, 1f, 33f, false), (9, 16f, 33f, true), (1, 50f, 33f, false),
        (7, 36f, -20f, false), (0, 36f, -6f, true), (10, 36f, 8f, false), (5, 36f, 22f, true),
        (2, 4f, -17f, false), (8, 18f, -17f, true), (4, 32f, -17f, false), (11, -10f, -17f, true),
        (6, -17f, -4f, true), (9, -17f, 9f, false),
    };

    public PlayerHomeScreen() { }

    /// <summary>
    /// Converts the two cells into the edge they share, and treats that edge as blocked when it
    /// holds either a wall or an attachment.
    /// </summary>
    private bool IsEdgeBlocked(Point a, Point b)
    {
        var (col, row, horizontalEdge) = PlacementRules.EdgeBetween(a, b);
        return HasWallAt(col, row, horizontalEdge) || HasAttachmentAt(col, row, horizontalEdge);
    }

    /// <summary>
    /// Width is the text width plus 32, giving 16 pixels each side to match the text offset. While
    /// build mode has a selection and y lies between 330 and 546, a chip whose left edge would fall
    /// left of 372 is moved so its left edge sits exactly at 372. For example, width 200 at centerX
    /// 300 starts at 200, so centerX becomes 472. When the tour is showing, the method returns
    /// before drawing anything.
    /// </summary>
    private void DrawHintChip(SpriteBatch spriteBatch, string text, int centerX, int y, Color? textColor = null)
    {
        Vector2 size = _font.MeasureString(text);
        int width = (int)size.X + 32;
        if (_buildModeOpen && _selectedObject != null && y > 330 && y < 546 && centerX - width / 2 < 372)
            centerX = 372 + width / 2;

        var chip = new Rectangle(centerX - width / 2, y - 6, width, (int)size.Y + 12);
        if (_tour.IsShowing)
            return;

        // Falls back to a flat translucent fill when the sliced skin draw reports failure.
        if (!UiSkin.DrawSliced(spriteBatch, "btn_small", chip, Theme.WithAlpha(Theme.Multiply(Theme.Surface, 0.9f), 0.92f)))
            spriteBatch.Draw(Pixel.Get(GraphicsDevice), chip, Theme.WithAlpha(Theme.Surface, 0.9f));

        spriteBatch.DrawString(_font, text, new Vector2(chip.X + 16, chip.Y + 6), textColor ?? Theme.Text);
    }

    /// <summary>
    /// Centres horizontally on the panel only; the vertical position is fixed at 622 whatever the
    /// panel's bounds.
    /// </summary>
    private void DrawCenteredInPanel(SpriteBatch spriteBatch, Rectangle panel, string text)
    {
        Vector2 size = _font.MeasureString(text);
        spriteBatch.DrawString(_font, text, new Vector2(panel.Center.X - size.X / 2f, 622f), Theme.TextMuted);
    }

    private void DrawPendingPlacementButtons(SpriteBatch spriteBatch, Point cell)
    {
        // The anchor sits 1.3 world units above the cell centre, so the row floats above the item
        // being placed.
        Vector3 anchorWorld = ToWorld3D(GridToWorld(cell.X, cell.Y)) + Vector3.Up * 1.3f;
        Vector2 anchor = WorldToScreen3D(anchorWorld);
        _cancelPlaceButton.Text = "X";
        _confirmPlaceButton.Text = "Place";
        // Laid out left to right as cancel, rotate, confirm.
        PlaceFloatingRow(anchor, _cancelPlaceButton, _floatRotateButton, _confirmPlaceButton);
        _confirmPlaceButton.Style = ButtonStyle.Primary;
        _cancelPlaceButton.Style = ButtonStyle.Secondary;
        _floatRotateButton.Style = ButtonStyle.Secondary;
        _confirmPlaceButton.Draw(spriteBatch, _font);
        _floatRotateButton.Draw(spriteBatch, _font);
        _cancelPlaceButton.Draw(spriteBatch, _font);
    }

    /// <summary>
    /// Each button is its text width plus 28, but at least 76; buttons are 48 high with 12-pixel
    /// gaps, and the row is centred on the anchor. For widths 76 and 100 the total is 188, so an
    /// anchor at x 50 gives -44, which is clamped to 8.
    /// </summary>
    private void PlaceFloatingRow(Vector2 anchor, params Button[] buttons)
    {
        int[] widths = buttons.Select(b => Math.Max(76, (int)_font.MeasureString(b.Text).X + 28)).ToArray();
        int totalWidth = widths.Sum() + 12 * (buttons.Length - 1);
        Viewport viewport = GraphicsDevice.Viewport;
        // The Math.Max keeps the upper bound at least 8 on a narrow viewport, since Math.Clamp
        // throws when min exceeds max.
        int x = Math.Clamp((int)anchor.X - totalWidth / 2, 8, Math.Max(8, viewport.Width - totalWidth - 8));
        // The row's top sits 62 pixels above the anchor, kept between 8 and 500.
        int y = Math.Clamp((int)anchor.Y - 48 - 14, 8, 500);
        for (int i = 0; i < buttons.Length; i++)
        {
            buttons[i].Bounds = new Rectangle(x, y, widths[i], 48);
            Rectangle hitArea = buttons[i].Bounds;
            // Hit areas are 6 pixels larger on every side than the drawn button.
            hitArea.Inflate(6, 6);
            _floatingBuildUi.Add(hitArea);
            x += widths[i] + 12;
        }
    }

    private void DrawEndHandleUi(SpriteBatch spriteBatch, bool walls)
    {
        // Draws nothing unless both the start and end of the drag are set.
        if (DrawStart is not Point start || _drawEnd is not Point end)
            return;

        Texture2D pixel = Pixel.Get(GraphicsDevice);
        // The start cell is outlined in yellow and the end cell in the accent colour; the buttons
        // follow the end cell.
        DrawCellOutline(spriteBatch, pixel, start, new Color(255, 220, 100));
        DrawCellOutline(spriteBatch, pixel, end, Theme.Accent);

        _cancelPlaceButton.Text = "X";
        _confirmPlaceButton.Text = "Build";
        _confirmPlaceButton.Style = ButtonStyle.Primary;
        _cancelPlaceButton.Style = ButtonStyle.Secondary;
        // The mode button reads Room or Line from _wallRoomMode, but it is only laid out and drawn
        // when drawing walls.
        _drawModeButton.Text = _wallRoomMode ? "Room" : "Line";
        _drawModeButton.Style = ButtonStyle.Secondary;

        Vector2 anchor = WorldToScreen3D(ToWorld3D(GridToWorld(end.X, end.Y)) + Vector3.Up * 0.4f);
        if (walls)
            PlaceFloatingRow(anchor, _cancelPlaceButton, _drawModeButton, _confirmPlaceButton);
        else
            PlaceFloatingRow(anchor, _cancelPlaceButton, _confirmPlaceButton);

        _cancelPlaceButton.Draw(spriteBatch, _font);
        if (walls)
            _drawModeButton.Draw(spriteBatch, _font);
        _confirmPlaceButton.Draw(spriteBatch, _font);
    }

    /// <summary>
    /// Projects all four cell corners (centre ±0.5) separately, so the outline follows the camera's
    /// perspective instead of being an axis-aligned box.
    /// </summary>
    private void DrawCellOutline(SpriteBatch spriteBatch, Texture2D pixel, Point cell, Color color)
    {
        Vector2 topLeft = WorldToScreen3D(ToWorld3D(GridToWorld(cell.X - 0.5f, cell.Y - 0.5f)));
        Vector2 topRight = WorldToScreen3D(ToWorld3D(GridToWorld(cell.X + 0.5f, cell.Y - 0.5f)));
        Vector2 bottomRight = WorldToScreen3D(ToWorld3D(GridToWorld(cell.X + 0.5f, cell.Y + 0.5f)));
        Vector2 bottomLeft = WorldToScreen3D(ToWorld3D(GridToWorld(cell.X - 0.5f, cell.Y + 0.5f)));
        DrawScreenLine(spriteBatch, pixel, topLeft, topRight, color);
        DrawScreenLine(spriteBatch, pixel, topRight, bottomRight, color);
        DrawScreenLine(spriteBatch, pixel, bottomRight, bottomLeft, color);
        DrawScreenLine(spriteBatch, pixel, bottomLeft, topLeft, color);
    }

    private void DrawSelectedPlacedUi(SpriteBatch spriteBatch, PlacedItem placed)
    {
        Texture2D pixel = Pixel.Get(GraphicsDevice);
        // Multi-cell items are outlined one cell at a time, using their current rotation.
        List<Point> cells = GetOccupiedCells(placed.Kind, placed.Col, placed.Row, placed.RotationTurns).ToList();
        // Alpha swings between 0.3 and 1.0; with ticks in milliseconds divided by 180, one full
        // pulse takes about 1.13 seconds.
        float pulse = 0.65f + 0.35f * MathF.Sin(Environment.TickCount64 / 180f);
        Color outline = Theme.WithAlpha(Theme.Accent, pulse);

        foreach (Point cell in cells)
        {
            Vector2 topLeft = WorldToScreen3D(ToWorld3D(GridToWorld(cell.X - 0.5f, cell.Y - 0.5f)));
            Vector2 topRight = WorldToScreen3D(ToWorld3D(GridToWorld(cell.X + 0.5f, cell.Y - 0.5f)));
            Vector2 bottomRight = WorldToScreen3D(ToWorld3D(GridToWorld(cell.X + 0.5f, cell.Y + 0.5f)));
            Vector2 bottomLeft = WorldToScreen3D(ToWorld3D(GridToWorld(cell.X - 0.5f, cell.Y + 0.5f)));
            DrawScreenLine(spriteBatch, pixel, topLeft, topRight, outline);
            DrawScreenLine(spriteBatch, pixel, topRight, bottomRight, outline);
            DrawScreenLine(spriteBatch, pixel, bottomRight, bottomLeft, outline);
            DrawScreenLine(spriteBatch, pixel, bottomLeft, topLeft, outline);
        }

        // While an item is being carried, only the outline is drawn and no buttons appear.
        if (_carriedItem != null)
            return;

        Vector2 anchor = WorldToScreen3D(ToWorld3D(GridToWorld(placed.Col, placed.Row)) + Vector3.Up * 1.4f);
        _floatRotateButton.Style = ButtonStyle.Secondary;
        _floatDoneButton.Style = ButtonStyle.Primary;

        BuildCategory category = BuildCatalog.Get(placed.Kind).Category;
        // Walls and floors get no Duplicate button, so their row has three buttons instead of
        // four.
        bool canDuplicate = category is not (BuildCategory.Walls or BuildCategory.Floors);
        if (canDuplicate)
            PlaceFloatingRow(anchor, _floatRotateButton, _floatDuplicateButton, _floatSellButton, _floatDoneButton);
        else
            PlaceFloatingRow(anchor, _floatRotateButton, _floatSellButton, _floatDoneButton);

        _floatRotateButton.Draw(spriteBatch, _font);
        if (canDuplicate)
            _floatDuplicateButton.Draw(spriteBatch, _font);
        _floatSellButton.Draw(spriteBatch, _font);
        _floatDoneButton.Draw(spriteBatch, _font);
    }

    /// <summary>
    /// Rotates a pixel texture to the segment's angle and scales it to the segment length along X
    /// and 3 along Y. With a zero origin, the thickness extends to one side of the line instead of
    /// being centred on it.
    /// </summary>
    private static void DrawScreenLine(SpriteBatch spriteBatch, Texture2D pixel, Vector2 a, Vector2 b, Color color)
    {
        Vector2 delta = b - a;
        spriteBatch.Draw(pixel, a, null, color, MathF.Atan2(delta.Y, delta.X), Vector2.Zero,
            new Vector2(delta.Length(), 3f), SpriteEffects.None, 0f);
    }

    private void DrawQuiz(SpriteBatch spriteBatch)
    {
        if (_quiz == null)
            return;

        Viewport viewport = GraphicsDevice.Viewport;
        Rectangle panel = QuizPanelBounds;
        spriteBatch.Draw(Pixel.Get(GraphicsDevice), panel, new Color(20, 20, 30, 235));

        // The question count is shown out of a fixed 3.
        string header = $"Question {_currentQuestion}/3  |  Score: {_scoreToday}";
        spriteBatch.DrawString(_font, header, new Vector2(panel.X + 16, panel.Y + 12), Color.White);

        string question = WrapText(_quiz.Text, 440f);
        spriteBatch.DrawString(_font, question, new Vector2(panel.X + 16, panel.Y + 40), Color.White);

        _quizBtnA.Text = _quiz.A;
        _quizBtnB.Text = _quiz.B;
        _quizBtnC.Text = _quiz.C;
        _quizBtnD.Text = _quiz.D;
        _quizBtnA.Draw(spriteBatch, _font);
        _quizBtnB.Draw(spriteBatch, _font);
        _quizBtnC.Draw(spriteBatch, _font);
        _quizBtnD.Draw(spriteBatch, _font);

        // Feedback shows only while its timer is positive, and it is centred on the viewport width
        // rather than on the panel.
        if (_feedbackTimer > 0d)
        {
            Vector2 size = _font.MeasureString(_quizFeedback);
            spriteBatch.DrawString(_font, _quizFeedback,
                new Vector2(viewport.Width / 2f - size.X / 2f, panel.Bottom - 30), Color.Yellow);
        }
    }

    /// <summary>
    /// Greedy wrap on single spaces: a word joins the current line unless that would exceed
    /// maxWidth and the line already has text. A single word wider than maxWidth is therefore kept
    /// whole on its own line. Repeated spaces yield empty words, which join lines as extra spaces.
    /// </summary>
    private string WrapText(string text, float maxWidth)
    {
        string[] words = text.Split(' ');
        string line = "";
        string result = "";
        foreach (string word in words)
        {
            string candidate = line.Length == 0 ? word : line + " " + word;
            if (_font.MeasureString(candidate).X > maxWidth && line.Length > 0)
            {
                result = result + line + "\n";
                line = word;
            }
            else
            {
                line = candidate;
            }
        }
        return result + line;
    }

    private readonly List<Renderable> _renderablesScratch = new();
    private readonly List<Renderable> _occludingScratch = new();
    private readonly HashSet<(int Col, int Row, bool H)> _attachmentCells = new();
    /// <summary>
    /// Four vertices, enough for one billboard quad.
    /// </summary>
    private readonly VertexPositionColorTexture[] _billboardVerts = new VertexPositionColorTexture[4];
    private readonly List<VertexPositionColorTexture> _streetVerts = new();
    private readonly Dictionary<string, TownSprite> _townSprites = new();
    private float _townSheetScale = 0.75f;
    private readonly Dictionary<string, Model> _yardModels = new();

    private partial record Renderable(string Key, int Col, int Row, int RotationYTurns, bool FadesWhenOccluding);

    /// <summary>
    /// Each entry is a tree name and a world X and Y; every name used here appears in
    /// TownTreeNames.
    /// </summary>
    private static readonly (string, float, float)[] StreetTrees =
    {
        ("tree2", -24, 29), ("pine1", 9, 29.5f), ("tree4", 28, 29.5f),
        ("pine2", 29.5f, 14), ("tree1", 29.5f, -12), ("pine3", 29.5f, -27),
        ("tree3", -13, -10), ("tree5", 12, -10.5f), ("tree1", 26, -10),
        ("pine2", -10.5f, 4), ("tree2", -10.5f, 16), ("tree5", -2, 29),
    };

    private static readonly string[] TownTreeNames =
        { "tree1", "tree2", "tree3", "tree4", "tree5", "pine1", "pine2", "pine3" };
}
