/*
 * Draws the home screen's build previews in the 3D world and its screen-space overlays: the time
 * dock, the needs HUD, the build panel and the text for the money, XP and grade info panels. Each
 * ghost method picks a cell from a pending placement, the pointer, a drag run or the carry hover
 * cell. It checks that cell with ValidatePlacement, tints the result and hands it to DrawFloorTile
 * or DrawItem3D. DrawGhostPreview3D stores its failure text in _ghostReason, and DrawBuildModeUi
 * shows whatever value the last ghost draw left there. HUD chip positions come from HudChips and
 * are painted by DrawStatChip.
 */
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Net;
using WelneLia.Core.School;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.Time;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace WelneLia.Core.Scenes;

public partial class PlayerHomeScreen : GameScreen
{
    /// <summary>
    /// Draws the single-item ghost for the selected catalog item and records why it can't be
    /// placed, or null when it can.
    /// </summary>
    private void DrawGhostPreview3D()
    {
        BuildItem item = BuildCatalog.Get(_selectedObject);
        int cellX, cellY;
        // A pending placement cell takes priority over the pointer, so the ghost stays where the
        // player dropped it while Place is pending.
        if (_pendingPlacementCell is { } pending)
        {
            cellX = pending.X;
            cellY = pending.Y;
        }
        else
        {
            // Without a pending cell, the cell comes from the pointer position resolved for this
            // item's key.
            Point c = PendingCellAt(item.Key, PointerInput.GetState().Position);
            cellX = c.X;
            cellY = c.Y;
        }

        // Invalid spots show red; a pending placement shows blue and a plain hover preview white.
        // Without a pending cell nothing is shown in touch mode, over build chrome, or when the pointer is outside the game.
        Point pointer = PointerInput.GetState().Position;
        if (_pendingPlacementCell is null && (PointerInput.IsTouchMode || IsBuildChrome(pointer) || !WindowFocus.IsPointerInGame(pointer, GraphicsDevice.Viewport)))
        {
            // Clearing the reason here keeps an old failure message from lingering in the build
            // panel's hint chip while no ghost is drawn.
            _ghostReason = null;
            return;
        }

        // Placement rules are checked before money, so a blocked spot reports its own reason even
        // when the item is also unaffordable.
        string? invalid = ValidatePlacement(item.Category, item.Key, cellX, cellY, _rotationTurns);
        if (invalid is null && !Payments.CanAfford(GameState.Instance.Save, item.Price))
            invalid = $"Not enough money - you need ${item.Price}.";
        _ghostReason = invalid;
        bool valid = invalid is null;
        Color tint = valid
            ? (_pendingPlacementCell is not null ? new Color(120, 200, 255) : Color.White)
            : new Color(255, 90, 90);
        // Pending ghosts are more opaque (210/255, about 0.82) than hover or invalid ghosts
        // (150/255, about 0.59).
        float alpha = valid ? (_pendingPlacementCell is not null ? 210 / 255f : 150 / 255f) : 150 / 255f;

        // A floor draws as a flat tile when its texture resolves; if ResolveFloorTexture returns
        // null it falls through to the 3D item draw instead.
        if (item.Category == BuildCategory.Floors)
        {
            Texture2D? floor = ResolveFloorTexture(item.Key);
            if (floor is not null)
            {
                DrawFloorTile(floor, cellX, cellY, tint, alpha);
                return;
            }
        }
        DrawItem3D(item.Key, cellX, cellY, _rotationTurns, alpha, tint);
    }

    // While dragging a wall it shapes the whole run into the preview, not just the cell under the pointer.
    private void DrawWallDragGhost3D()
    {
        BuildItem item = BuildCatalog.Get(_selectedObject);
        // Each cell of the run carries its own rotation t, so corners and turns are validated and
        // drawn with their own facing. Only placement rules decide the tint here; the price is not
        // checked per cell.
        foreach ((Point c, int t) in ComputeWallRun())
        {
            bool invalid = ValidatePlacement(item.Category, item.Key, c.X, c.Y, t) is not null;
            Color tint = invalid ? new Color(255, 90, 90) : new Color(120, 200, 255);
            float alpha = invalid ? 150 / 255f : 190 / 255f;
            DrawItem3D(item.Key, c.X, c.Y, t, alpha, tint);
        }
    }

    // Previews every cell of the floor area being dragged.
    private void DrawFloorDragGhost3D()
    {
        BuildItem item = BuildCatalog.Get(_selectedObject);
        Texture2D? floor = ResolveFloorTexture(item.Key);
        // With no floor texture, nothing is drawn for the drag at all.
        if (floor is null)
            return;
        foreach (Point cell in ComputeFloorDragRect())
        {
            // Every cell gets the same blue tint, because no per-cell validation happens for floor
            // drags.
            DrawFloorTile(floor, cell.X, cell.Y, new Color(120, 200, 255), 190 / 255f);
        }
    }

    // A carried item follows the pointer (or the hovered cell while it is dragged), tinted valid/invalid.
    private void DrawCarriedItemGhost3D()
    {
        PlacedItem carried = _carriedItem;
        Point p;
        // While the item is being dragged, the hover cell tracked by the drag code is used instead
        // of the live pointer.
        if (_dragCarry)
        {
            p = _carryHoverCell;
        }
        else
        {
            // The pointer goes screen to world to grid and is rounded to the nearest cell, e.g.
            // grid (3.6, 2.4) becomes (4, 2). MathF.Round sends midpoints to the even value, so
            // 2.5 becomes 2. SnapCell then adjusts the cell for the item's kind.
            Vector2 grid = WorldToGrid(ScreenToWorld(PointerInput.GetState().Position));
            p = SnapCell(carried.Kind, new Point((int)MathF.Round(grid.X), (int)MathF.Round(grid.Y)));
        }
        int cx = p.X, cy = p.Y;
        BuildCategory category = BuildCatalog.Get(carried.Kind).Category;
        bool valid = ValidatePlacement(category, carried.Kind, cx, cy, carried.RotationTurns) is null;
        Color tint = valid ? new Color(120, 200, 255) : new Color(255, 90, 90);
        float alpha = valid ? 210 / 255f : 150 / 255f;
        // Unlike the selection ghost, a carried floor with no resolvable texture is simply not
        // drawn; there is no 3D fallback.
        if (category == BuildCategory.Floors)
        {
            Texture2D? floor = ResolveFloorTexture(carried.Kind);
            if (floor is not null)
                DrawFloorTile(floor, cx, cy, tint, alpha);
        }
        else
        {
            DrawItem3D(carried.Kind, cx, cy, carried.RotationTurns, alpha, tint);
        }
    }

    /// <summary>
    /// Draws the dock's background, the speed buttons styled from the current TimeControl speed,
    /// the close button, and a PAUSED badge near the top centre.
    /// </summary>
    private void DrawTimeDock(SpriteBatch spriteBatch)
    {
        UiSkin.DrawSliced(spriteBatch, "panel_soft", TimeDockBounds, Theme.WithAlpha(Theme.Surface, 0.9f));
        // Pause is highlighted with the Danger style; play and fast use Primary only when they
        // match the current speed.
        _pauseButton.Style = TimeControl.Speed == TimeSpeed.Paused ? ButtonStyle.Danger : ButtonStyle.Secondary;
        _playButton.Style = TimeControl.Speed == TimeSpeed.Normal ? ButtonStyle.Primary : ButtonStyle.Secondary;
        _fastButton.Style = TimeControl.Speed == TimeSpeed.Fast ? ButtonStyle.Primary : ButtonStyle.Secondary;
        _pauseButton.Draw(spriteBatch, _font);
        _playButton.Draw(spriteBatch, _font);
        _fastButton.Draw(spriteBatch, _font);
        _closeButton.Draw(spriteBatch, _font);
        if (TimeControl.IsPaused)
        {
            Vector2 paused = _font.MeasureString("PAUSED");
            // The badge is centred on Layout.CenterX with 16 px padding on each side. For text 80
            // px wide it is 112 px wide, starting 56 px left of centre, at y 12 and 32 px high.
            Rectangle badge = new((int)(Layout.CenterX - paused.X / 2f) - 16, 12, (int)paused.X + 32, 32);
            UiSkin.DrawSliced(spriteBatch, "btn_small", badge, Theme.SurfaceRaised);
            spriteBatch.DrawString(_font, "PAUSED", new Vector2(badge.X + 16, badge.Y + (badge.Height - paused.Y) / 2f), Theme.Danger);
        }
    }

    /// <summary>
    /// Paints the HUD card: clock and day line, then the three stat chips, the four need bars, and
    /// below the card a stack of need warnings plus an optional reconnect warning.
    /// </summary>
    private void DrawHud(SpriteBatch spriteBatch)
    {
        SaveModel save = GameState.Instance.Save;
        GameClock clock = GameState.Instance.Clock;
        Rectangle card = HudCardBounds;
        UiSkin.DrawSliced(spriteBatch, "panel_soft", card, Theme.WithAlpha(Theme.Surface, 0.9f));
        string timeText = $"{clock.Weekday}  {clock.Hour:00}:{clock.Minute:00}";
        spriteBatch.DrawString(_font, timeText, new Vector2(HudInset, 20), Theme.Text);
        // The time-of-day icon sits 20 px after the measured end of the time text.
        DrawTimeOfDayIcon(spriteBatch, new Vector2(HudInset + _font.MeasureString(timeText).X + 20, 31), Theme.Surface);
        string dayText = $"Day {save.Days}";
        // The day text is right-aligned near the card's right edge. MathF.Max pushes it right
        // whenever that would bring it within 44 px of the time text's start offset, so the two
        // never overlap.
        float dayX = MathF.Max(HudInset + _font.MeasureString(timeText).X + 44, card.Right - HudInset + 10 - _font.MeasureString(dayText).X);
        spriteBatch.DrawString(_font, dayText, new Vector2(dayX, 20), Theme.TextMuted);

        (Rectangle money, Rectangle xp, Rectangle grade) = HudChips();
        DrawStatChip(spriteBatch, money.X, money.Y, HudMoneyText(save), Theme.Success, money.Width);
        // XP at or below 40 shows in the danger colour.
        DrawStatChip(spriteBatch, xp.X, xp.Y, $"XP {save.UsersXp}", save.UsersXp <= 40 ? Theme.Danger : Theme.Text, xp.Width);
        DrawStatChip(spriteBatch, grade.X, grade.Y, "Grade " + HomeworkQuizBank.LetterFor(save.HomeworkGrade), Theme.Text, grade.Width);

        // The bars stack 24 px apart, from y 88 to y 160.
        DrawBar(spriteBatch, _hungerBar, "Hunger", save.Hunger, Theme.Warning, HudInset, 88);
        DrawBar(spriteBatch, _sleepBar, "Sleep", save.Sleep, Theme.Accent, HudInset, 112);
        DrawBar(spriteBatch, _hygieneBar, "Hygiene", save.Hygiene, Theme.Success, HudInset, 136);
        DrawBar(spriteBatch, _moodBar, "Mood", save.Mood, Theme.AccentFor(UiArea.Jobs), HudInset, 160);

        // Warnings start 8 px below the card and stack 32 px apart. The reconnect chip takes the
        // next free slot after the last warning.
        int warningY = card.Bottom + 8;
        foreach (NeedWarning warning in NeedsSystem.Warnings(save))
        {
            Color warnColor = warning.Level == NeedLevel.Empty ? Theme.Danger : Theme.Warning;
            DrawStatChip(spriteBatch, 12, warningY, warning.Text, warnColor);
            warningY += 32;
        }
        if (XpMeter.Instance.NeedsConnection)
            DrawStatChip(spriteBatch, 12, warningY, "Reconnect to keep playing", Theme.Danger);
    }

    /// <summary>
    /// The wallet is cast to long first, so cents are dropped. At a magnitude of 10,000,000 or more
    /// it shows millions with at most one decimal (12,345,678 gives "$12.3M"). Below that it uses
    /// grouped digits (9,999,999 gives "$9,999,999"). Invariant culture keeps the comma grouping
    /// and dot decimal fixed.
    /// </summary>
    private static string HudMoneyText(SaveModel save)
    {
        long wallet = (long)save.Wallet;
        return (Math.Abs(wallet) >= 10_000_000
            ? "$" + (wallet / 1_000_000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M"
            : "$" + wallet.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Lays out the money, XP and grade chips as one centred row at y 48, shrinking the inner
    /// padding until the row fits the card.
    /// </summary>
    private (Rectangle money, Rectangle xp, Rectangle grade) HudChips()
    {
        SaveModel save = GameState.Instance.Save;
        // These strings must stay identical to the ones DrawHud draws, or the chips will be sized
        // for different text.
        string[] texts = { HudMoneyText(save), $"XP {save.UsersXp}", "Grade " + HomeworkQuizBank.LetterFor(save.HomeworkGrade) };
        Rectangle card = HudCardBounds;

        // Row width is each text's width plus the padding, plus a 6 px gap between neighbours: two
        // gaps for three chips.
        int RowWidth(int padding)
        {
            int total = 0;
            for (int i = 0; i < texts.Length; i++)
                total += (int)_font.MeasureString(texts[i]).X + padding;
            return total + 6 * (texts.Length - 1);
        }

        // Shrink the padding (20 down to 8) until the chips fit the card.
        int avail = card.Width - 52;
        int pad = 20;
        // Padding steps 20, 18, …, 8 and stops at 8 even if the row is still wider than the
        // available space.
        while (pad > 8 && RowWidth(pad) > avail)
            pad -= 2;

        var rects = new Rectangle[3];
        // The row is centred in the card. If it is wider than the card, the starting x lands left
        // of card.X.
        int wx = card.X + (card.Width - RowWidth(pad)) / 2;
        for (int i = 0; i < 3; i++)
        {
            int wdt = (int)_font.MeasureString(texts[i]).X + pad;
            rects[i] = new Rectangle(wx, 48, wdt, 28);
            wx += wdt + 6;
        }
        return (rects[0], rects[1], rects[2]);
    }

    /// <summary>
    /// Builds the info text for the money chip: current cash, bank balance or a prompt to open an
    /// account, then fixed advice on earning.
    /// </summary>
    private static string MoneyInfo()
    {
        SaveModel save = GameState.Instance.Save;
        FinanceState finance = save.Finance;
        string wallet = Money.FormatDouble(save.Wallet);
        // The bank sentence depends only on whether any account exists, not on the balance.
        string bank = finance.Accounts.Count > 0
            ? $" Your bank accounts hold {Money.Format(finance.TotalBalance)}."
            : " You have no bank account yet: open one at the bank in town.";
        return $"This is the cash you are carrying: {wallet}.{bank}\n\n" +
               "How to earn more: you get an allowance every Friday, and you can do odd jobs at the Job Centre. " +
               "Apply for a part-time job in Jobs on your phone, then book shifts and get paid each Friday. " +
               "Keep an eye on the Budget app on your phone so your bills and spending stay under what you earn.";
    }

    // 4 XP buys one minute of play; the panel gives both the rate and the time the player's XP adds up to.
    internal static string XpInfo()
    {
        SaveModel save = GameState.Instance.Save;
        int minutes = save.UsersXp / 4;
        return $"XP pays for your time in the game: 4 XP buys 1 minute of play (240 XP an hour). You have {save.UsersXp} XP, about {minutes / 60} h {minutes % 60} min.\n\n" +
               "How to earn more: earn XP in the other Brightleaf learning apps and the Brightleaf maths game, get a monthly XP top-up with a game subscription, or buy an XP pack. XP is only used for play time. It cannot skip a test or improve a grade.";
    }

    /// <summary>
    /// Enrolled players get the letter, percentage and GPA plus a pointer to the School app; others
    /// get the letter and percentage and are told to enrol. Both share the closing advice.
    /// </summary>
    private static string GradeInfo()
    {
        SaveModel save = GameState.Instance.Save;
        // The GPA is nullable and is passed to Grading.GpaText as is.
        double? gpa = Grading.CurrentGpa(save.School);
        return (save.School.Enrolled
                ? $"This is your overall grade across all your classes: {HomeworkQuizBank.LetterFor(save.HomeworkGrade)} ({save.HomeworkGrade:0}%), GPA {Grading.GpaText(gpa)}. Open the School app on your phone to see every class.\n\n"
                : $"This is your grade: {HomeworkQuizBank.LetterFor(save.HomeworkGrade)} ({save.HomeworkGrade:0}%). Enrol for classes at the High School to start a real report card.\n\n") +
               "How to raise it: go to school, do your homework and study for tests. Missed homework and skipped days lower it. Good grades help you get jobs and graduate.";
    }

    /// <summary>
    /// Draws a 28 px high pill with centred text and returns its right edge for placing a following
    /// element. A width of 0 or less sizes the pill to the text plus 20 px.
    /// </summary>
    private int DrawStatChip(SpriteBatch spriteBatch, int x, int y, string text, Color textColor, int width = 0)
    {
        Vector2 size = _font.MeasureString(text);
        Rectangle pill = new(x, y, width > 0 ? width : (int)size.X + 20, 28);
        // When the skinned slice isn't drawn, a flat pixel fill keeps the chip visible.
        if (!UiSkin.DrawSliced(spriteBatch, "btn_small", pill, Theme.SurfaceRaised))
            spriteBatch.Draw(Pixel.Get(GraphicsDevice), pill, Theme.SurfaceRaised);
        spriteBatch.DrawString(_font, text, new Vector2(pill.X + (pill.Width - size.X) / 2f, pill.Y + (pill.Height - size.Y) / 2f), textColor);
        return pill.Right;
    }

    /// <summary>
    /// The label goes at x, and the bar starts 76 px to the right and is 160×14. The bar's bounds
    /// are reset on every draw, so the layout here overrides any set elsewhere.
    /// </summary>
    private void DrawBar(SpriteBatch spriteBatch, ProgressBar bar, string label, double value, Color normalColor, int x, int y)
    {
        spriteBatch.DrawString(_font, label, new Vector2(x, y - 3), Theme.TextMuted);
        bar.Bounds = new Rectangle(x + 76, y, 160, 14);
        bar.Value = (float)value;
        // Values under 25 turn the fill red whatever the normal colour is.
        bar.FillColor = value < 25 ? Theme.Danger : normalColor;
        bar.Draw(spriteBatch);
    }

 /// <summary>
 /// Draws the bottom build panel, the category tabs and tool buttons, the wallet, and the catalog
 /// tiles or the delete prompt. It then shows exactly one contextual hint, chosen in priority
 /// order, with each branch returning so that later hints don't stack.
 /// </summary>
 private void DrawBuildModeUi(SpriteBatch spriteBatch)
 {
 Viewport vp = GraphicsDevice.Viewport;
 SaveModel save = GameState.Instance.Save;

 // The panel spans the full viewport width from y 556, 164 px tall.
 Rectangle panel = new(0, 556, vp.Width, 164);
 UiSkin.DrawSliced(spriteBatch, "panel_soft", panel, Theme.WithAlpha(Theme.Surface, 0.94f));
 spriteBatch.Draw(Pixel.Get(GraphicsDevice), new Rectangle(panel.X + 14, panel.Y + 6, panel.Width - 28, 2), Theme.WithAlpha(Theme.Accent, 0.9f));

 _closeBuildButton.Style = ButtonStyle.Danger;
 _closeBuildButton.Draw(spriteBatch, _font);

 // Only the tab matching the current category is shown with the Primary style.
 _tabWallsButton.Style = _buildCategory == BuildCategory.Walls ? ButtonStyle.Primary : ButtonStyle.Secondary;
 _tabFloorsButton.Style = _buildCategory == BuildCategory.Floors ? ButtonStyle.Primary : ButtonStyle.Secondary;
 _tabFurnitureButton.Style = _buildCategory == BuildCategory.Furniture ? ButtonStyle.Primary : ButtonStyle.Secondary;
 _tabDoorsButton.Style = _buildCategory == BuildCategory.WallAttachments ? ButtonStyle.Primary : ButtonStyle.Secondary;
 _tabBathroomButton.Style = _buildCategory == BuildCategory.Bathroom ? ButtonStyle.Primary : ButtonStyle.Secondary;
 _tabGardenButton.Style = _buildCategory == BuildCategory.Garden ? ButtonStyle.Primary : ButtonStyle.Secondary;
 // The floating build UI list is emptied at the start of every build-mode draw.
 _floatingBuildUi.Clear();
 _rotateButton.Style = ButtonStyle.Secondary;
 _tabWallsButton.Draw(spriteBatch, _font);
 _tabFloorsButton.Draw(spriteBatch, _font);
 _tabFurnitureButton.Draw(spriteBatch, _font);
 _tabDoorsButton.Draw(spriteBatch, _font);
 _tabBathroomButton.Draw(spriteBatch, _font);
 _tabGardenButton.Draw(spriteBatch, _font);
 _rotateButton.Draw(spriteBatch, _font);
 _buildHelpButton.Draw(spriteBatch, _font);
 // The edit-mode button appears only while a catalog item is selected.
 if (_selectedObject != null)
 _editModeButton.Draw(spriteBatch, _font);
 _undoButton.Style = ButtonStyle.Secondary;
 _redoButton.Style = ButtonStyle.Secondary;
 _undoButton.Draw(spriteBatch, _font);
 _redoButton.Draw(spriteBatch, _font);
 _searchInput.Draw(spriteBatch, _font);

 // The panel's wallet chip always shows grouped digits, without the millions shorthand the HUD
 // uses.
 DrawStatChip(spriteBatch, 702, 565, "$" + ((long)save.Wallet).ToString("N0", System.Globalization.CultureInfo.InvariantCulture), Theme.Success, 0);

 if (!_deleteMode)
 {
 IReadOnlyList<BuildItem> catalog = VisibleCatalogItems();
 // An empty filtered list shows the trimmed search text in the panel. The loop below then draws
 // nothing.
 if (catalog.Count == 0)
 DrawCenteredInPanel(spriteBatch, panel, $"No items match \"{_searchInput.Text.Trim()}\".");
 for (int i = 0; i < catalog.Count; i++)
 {
 // Tiles outside the currently visible page are skipped; BuildTileRect positions only those that
 // are drawn.
 if (!IsTileVisible(i, catalog.Count))
 continue;
 BuildItem item = catalog[i];
 Texture2D icon = CatalogIcon(item.Key);
 Rectangle tile = BuildTileRect(i, catalog.Count);
 bool isSelected = _selectedObject == item.Key;
 bool affordable = Payments.CanAfford(save, item.Price);
 Texture2D pixel = Pixel.Get(GraphicsDevice);
 Color tileBase = isSelected ? Theme.Accent : Theme.SurfaceRaised;
 Rectangle wash = new(tile.X + 4, tile.Y + 4, tile.Width - 8, tile.Height - 8);
 spriteBatch.Draw(pixel, wash, isSelected ? Theme.WithAlpha(Theme.Accent, 0.55f) : Theme.WithAlpha(Theme.SurfaceRaised, 0.55f));
 // Unaffordable tiles are darkened to 60%, with a grey icon and a red price.
 if (!UiSkin.DrawSliced(spriteBatch, "cell", tile, affordable ? tileBase : Theme.Multiply(tileBase, 0.6f)))
 spriteBatch.Draw(pixel, tile, tileBase);
 // The selected tile gets a 2 px accent border drawn as four strips.
 if (isSelected)
 {
 Color a = Theme.Accent;
 spriteBatch.Draw(pixel, new Rectangle(tile.X, tile.Y, tile.Width, 2), a);
 spriteBatch.Draw(pixel, new Rectangle(tile.X, tile.Bottom - 2, tile.Width, 2), a);
 spriteBatch.Draw(pixel, new Rectangle(tile.X, tile.Y, 2, tile.Height), a);
 spriteBatch.Draw(pixel, new Rectangle(tile.Right - 2, tile.Y, 2, tile.Height), a);
 }
 // The icon area leaves 34 px at the bottom of the tile for the price.
 Rectangle iconArea = new(tile.X + 6, tile.Y + 6, tile.Width - 12, tile.Height - 34);
 // The icon is scaled uniformly to fit. A 64×32 icon in a 100×60 area uses min(1.5625, 1.875) =
 // 1.5625 and is drawn 100×50, centred.
 float scale = MathF.Min((float)iconArea.Width / icon.Width, (float)iconArea.Height / icon.Height);
 int iw = (int)(icon.Width * scale), ih = (int)(icon.Height * scale);
 spriteBatch.Draw(icon, new Rectangle(iconArea.Center.X - iw / 2, iconArea.Center.Y - ih / 2, iw, ih), affordable ? Color.White : new Color(120, 120, 120));
 string priceText = $"${item.Price}";
 Vector2 priceSize = _font.MeasureString(priceText);
 spriteBatch.DrawString(_font, priceText, new Vector2(tile.Center.X - priceSize.X / 2f, tile.Bottom - 26), affordable ? Theme.Text : Theme.Danger);
 }
 // The swipe hint appears only when there are more items than tiles; the left arrow is added once
 // the catalog has been scrolled.
 if (catalog.Count > TileCapacity(catalog.Count))
 {
 string swipeHint = _catalogScroll > 0 ? "< swipe >" : "swipe >";
 spriteBatch.DrawString(_font, swipeHint, new Vector2(Layout.Width - 100, 540), Theme.TextMuted);
 }

 if (_selectedObject != null)
 DrawItemPreview(spriteBatch, BuildCatalog.Get(_selectedObject));

 // Placement failures are shown here only for item categories. Walls and floors use drag ghosts,
 // which don't set _ghostReason.
 if (_ghostReason != null && _selectedObject != null && _buildCategory is not (BuildCategory.Walls or BuildCategory.Floors))
 DrawHintChip(spriteBatch, _ghostReason, vp.Width / 2, 476, Theme.Danger);

 // A pending placement with a selected item has top priority: its Place buttons and hint replace
 // every later hint.
 if (_pendingPlacementCell is Point pendingCell)
 {
 if (_selectedObject != null)
 {
 DrawPendingPlacementButtons(spriteBatch, pendingCell);
 DrawHintChip(spriteBatch, "Drag the item to adjust it, then tap Place.", vp.Width / 2, 516);
 return;
 }
 }

 if (DrawingTool)
 {
 // a wall drags to a line; anything else drags a rectangle
 bool wallTool = _buildCategory == BuildCategory.Walls;
 // Before the first tap of a drawing tool only a hint is shown. After it, the end handle and the
 // Build prompt appear, worded for a wall, a room or a floor area.
 if (DrawStart is null)
 {
 DrawHintChip(spriteBatch, wallTool ? "Tap where the wall starts. Drag the world to look around." : "Tap one corner of the floor area. Drag the world to look around.", vp.Width / 2, 516);
 return;
 }
 DrawEndHandleUi(spriteBatch, wallTool);
 DrawHintChip(spriteBatch, wallTool ? (_wallRoomMode ? "Tap the opposite corner of the room, then Build." : "Tap where the wall ends, then Build.") : "Tap the opposite corner, then Build.", vp.Width / 2, 516);
 return;
 }

 if (_selectedObject != null)
 {
 DrawHintChip(spriteBatch, "Tap where it should go. Drag the world to look around.", vp.Width / 2, 516);
 return;
 }

 // With no catalog item selected, a placed item chosen for editing gets its own buttons and a move
 // hint.
 if (_selectedPlaced is PlacedItem sel)
 {
 DrawSelectedPlacedUi(spriteBatch, sel);
 DrawHintChip(spriteBatch, "Drag it to move it, or use the buttons.", vp.Width / 2, 516);
 return;
 }

 DrawHintChip(spriteBatch, "Tap something you've placed to edit it, or pick an item below.", vp.Width / 2, 516);
 }
 else if (_deleteMode)
 {
 // The confirm prompt shows the refund that BuildCatalog.SellRefund gives for the item's catalog
 // price, with the confirm and cancel buttons below it.
 if (_pendingDelete != null)
 {
 DrawHintChip(spriteBatch, $"Sell {_pendingDelete.Kind} for ${BuildCatalog.SellRefund(BuildCatalog.Get(_pendingDelete.Kind).Price)}?", vp.Width / 2, 436);
 _confirmDeleteButton.Style = ButtonStyle.Danger;
 _cancelDeleteButton.Style = ButtonStyle.Secondary;
 _confirmDeleteButton.Draw(spriteBatch, _font);
 _cancelDeleteButton.Draw(spriteBatch, _font);
 }
 else
 {
 DrawCenteredInPanel(spriteBatch, panel, "Click a placed item to delete it.");
 }
 }
 }

 /// <summary>
 /// Draws the detail card at a fixed spot on the left: the icon in a 96 px square with a 4 px
 /// margin, and beside it name, optional tier, price, wrapped description and effect lines.
 /// </summary>
 private void DrawItemPreview(SpriteBatch spriteBatch, BuildItem item)
 {
 Rectangle card = new(12, 330, 350, 210);
 UiSkin.DrawSliced(spriteBatch, "panel_soft", card, Theme.WithAlpha(Theme.Surface, 0.94f));
 Rectangle tile = new(card.X + 14, card.Y + 16, 96, 96);
 spriteBatch.Draw(Pixel.Get(GraphicsDevice), tile, Theme.WithAlpha(Theme.SurfaceRaised, 0.7f));
 Texture2D icon = CatalogIcon(item.Key);
 float scale = MathF.Min((float)(tile.Width - 8) / icon.Width, (float)(tile.Height - 8) / icon.Height);
 int iw = (int)(icon.Width * scale), ih = (int)(icon.Height * scale);
 spriteBatch.Draw(icon, new Rectangle(tile.Center.X - iw / 2, tile.Center.Y - ih / 2, iw, ih), Color.White);

 int textX = card.X + 124;
 // The text column starts 124 px into the card and leaves a 14 px right margin, giving 212 px of
 // width.
 int textWidth = card.Width - 124 - 14;
 int y = card.Y + 14;
 spriteBatch.DrawString(_font, item.DisplayName, new Vector2(textX, y), Theme.Text);
 y += _font.LineSpacing + 2;
 // The tier line is drawn only for a non-empty tier label, and the lines below move up when it is
 // absent.
 if (item.TierLabel.Length > 0)
 {
 spriteBatch.DrawString(_font, item.TierLabel + " quality", new Vector2(textX, y), Theme.Accent);
 y += _font.LineSpacing + 2;
 }
 bool affordable = Payments.CanAfford(GameState.Instance.Save, item.Price);
 spriteBatch.DrawString(_font, $"${item.Price}", new Vector2(textX, y), affordable ? Theme.Success : Theme.Danger);
 y += _font.LineSpacing + 6;
 // TextWrap.Draw returns the y after the wrapped text, so the effect lines follow the description
 // directly.
 y = TextWrap.Draw(spriteBatch, _font, item.Description, textX, y, textWidth, Theme.TextMuted, 2);
 foreach (string line in item.EffectLines)
 {
 spriteBatch.DrawString(_font, line, new Vector2(textX, y + 2), Theme.Warning);
 y += _font.LineSpacing + 2;
 }
 }
}
