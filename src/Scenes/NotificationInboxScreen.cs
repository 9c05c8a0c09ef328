/*
 * Shows the save's notifications in reverse of their stored order as a scrollable list beside a
 * reading pane for one selected message. Update and Draw each rebuild the reversed list from
 * GameState, so rows follow changes to the save without any cached copy. _scroll is the index of
 * the top visible row, and _selected keeps the chosen notification by reference across those
 * rebuilds. Opening the screen or tapping a row marks that message read through
 * NotificationCenter. Every rectangle is derived from the one panel rectangle, so buttons, rows
 * and panes move together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Audio;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Console = System.Console;

namespace WelneLia.Core.Scenes;

/// Full-screen inbox: every notification, newest first, with a reading pane.
public class NotificationInboxScreen : GameScreen
{
    private const int HeaderHeight = 70;
    private const int FooterHeight = 76;
    /// <summary>
    /// Each list slot takes RowHeight plus a 4px gap, so 62px.
    /// </summary>
    private const int RowHeight = 58;

    private SpriteFont _font;
    private Button _backButton;
    private Button _markAllButton;
    private GameNotification _selected;
    /// <summary>
    /// Index into the reversed list of the row drawn in the first slot; it is clamped every Update.
    /// </summary>
    private int _scroll;
    /// <summary>
    /// Only the direction of change against this value is used, not the size of the wheel delta.
    /// </summary>
    private int _previousWheel;
    private readonly PointerTap _tap = new PointerTap();

    /// <summary>The framed reading panel.</summary>
    private static Rectangle PanelBounds => Layout.Panel(1160, 640, 40, 40);

    /// <summary>The message list. Each row carries two lines (subject + preview), so the column never gets narrower than 300px.</summary>
    private static Rectangle ListColumn => new Rectangle(
        PanelBounds.X + 24, PanelBounds.Y + HeaderHeight,
        System.Math.Max(300, (PanelBounds.Width - 48) * 36 / 100),
        PanelBounds.Height - HeaderHeight - FooterHeight);

    /// <summary>
    /// Starts 20px right of the list and runs to 24px inside the panel's right edge; it is taller
    /// than the list because it reaches down into the footer band.
    /// </summary>
    private static Rectangle DetailColumn => new Rectangle(
        ListColumn.Right + 20, ListColumn.Y,
        PanelBounds.Right - 24 - (ListColumn.Right + 20), PanelBounds.Height - HeaderHeight - 24);

    /// <summary>
    /// With a list height of 494 (a 640-high panel minus 70 and 76), 494 / 62 gives 7 rows by
    /// integer division; the floor of 1 keeps the loops and scroll clamp working on a tiny panel.
    /// </summary>
    private static int VisibleRows => System.Math.Max(1, ListColumn.Height / (RowHeight + 4));

    public override void LoadContent()
    {
        _font = Content.Load<SpriteFont>("Fonts/DebugFont");
        // Positions assigned every frame in Update (panel-relative).
        _backButton = new Button(new Rectangle(1080, 52, 120, 40), "Back", ButtonStyle.Secondary);
        // These starting rectangles are replaced on the first Update.
        _markAllButton = new Button(new Rectangle(84, 618, 200, 36), "Mark all read", ButtonStyle.Secondary);
        // Preselects the first entry of the reversed list; with no notifications it stays null and
        // the reading pane shows its prompt instead.
        _selected = Newest().FirstOrDefault();
        if (_selected != null) NotificationCenter.MarkRead(_selected);
        // Takes the current wheel value as the baseline, so wheel movement from before the screen
        // opened does not scroll it on the first frame.
        _previousWheel = Mouse.GetState().ScrollWheelValue;
    }

    private static List<GameNotification> Newest()
    {
        var notifications = GameState.Instance.Save.Notifications;
        // AsEnumerable makes this bind to LINQ's Reverse, which yields a new sequence; if the save
        // holds a List, its own Reverse would reorder the saved data in place.
        return notifications.AsEnumerable().Reverse().ToList();
    }

    public override void Update(GameTime gameTime)
    {
        // The tap tracker must update before any WasTapped check in this frame.
        _tap.Update();
        var newest = Newest();
        // Bounds are set before the click checks so hit testing matches where Draw puts the
        // buttons.
        _backButton.Bounds = new Rectangle(PanelBounds.Right - 140, PanelBounds.Y + 12, 120, 40);
        _markAllButton.Bounds = new Rectangle(PanelBounds.X + 24, PanelBounds.Bottom - 62, 200, 36);
        // Returning after Pop keeps this screen from handling any more input once it has left the
        // stack.
        if (_backButton.UpdateAndCheckClicked()) { Screens.Pop(); return; }
        if (_markAllButton.UpdateAndCheckClicked()) NotificationCenter.MarkAllRead(GameState.Instance.Save);

        var wheel = Mouse.GetState().ScrollWheelValue;
        if (wheel != _previousWheel)
        {
            // Each frame with a wheel change moves exactly one row; a rising wheel value scrolls
            // toward the top.
            _scroll += wheel > _previousWheel ? -1 : 1;
            _previousWheel = wheel;
        }
        // With 10 messages and 7 rows the range is 0 to 3; with fewer messages than rows it
        // collapses to 0.
        _scroll = System.Math.Clamp(_scroll, 0, System.Math.Max(0, newest.Count - VisibleRows));

        for (int i = 0; i < VisibleRows && _scroll + i < newest.Count; i++)
        {
            if (_tap.WasTapped(RowRect(i)))
            {
                // Slot i maps to list index _scroll + i, the same mapping Draw uses for the rows.
                _selected = newest[_scroll + i];
                NotificationCenter.MarkRead(_selected);
            }
        }
    }

    private static Rectangle RowRect(int slot)
    {
        var column = ListColumn;
        // Slot 2, for example, starts at column.Y + 6 + 2 * 62 = column.Y + 130.
        return new Rectangle(column.X + 6, column.Y + 6 + slot * (RowHeight + 4), column.Width - 12, RowHeight);
    }

    // --------------------------- drawing -----------------------------

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        var newest = Newest();
        GraphicsDevice.Clear(Theme.Background);
        spriteBatch.Begin();

        UiSkin.DrawPanel(spriteBatch, PanelBounds, "panel_soft", Theme.Surface);
        spriteBatch.DrawString(_font, "Inbox", new Vector2(PanelBounds.X + 28, PanelBounds.Y + 24), Theme.Text);
        _backButton.Draw(spriteBatch, _font);
        _markAllButton.Draw(spriteBatch, _font);

        DrawInset(spriteBatch, ListColumn);
        if (newest.Count == 0)
            TextWrap.Draw(spriteBatch, _font, "No messages yet. Pay stubs, statements and school notices will arrive here.",
                ListColumn.X + 16, ListColumn.Y + 16, ListColumn.Width - 32, Theme.TextMuted, 4);
        for (int i = 0; i < VisibleRows && _scroll + i < newest.Count; i++)
            DrawRow(spriteBatch, RowRect(i), newest[_scroll + i]);
        // The hint appears only when some rows cannot fit, right-aligned to the list column in the
        // footer band.
        if (newest.Count > VisibleRows)
        {
            var hint = $"Scroll for more";
            spriteBatch.DrawString(_font, hint, new Vector2(ListColumn.Right - _font.MeasureString(hint).X, PanelBounds.Bottom - 56), Theme.TextMuted);
        }

        DrawDetail(spriteBatch);
        spriteBatch.End();
    }

    /// <summary>Recessed box (lighter fill + bright edge) so the list and reading
    /// pane read as raised sections instead of dissolving into one flat panel.</summary>
    private static void DrawInset(SpriteBatch sb, Rectangle bounds)
    {
        var px = Pixel.Get(sb.GraphicsDevice);
        sb.Draw(px, bounds, Theme.WithAlpha(Theme.Background, 0.55f));
        var edge = Theme.WithAlpha(Theme.Accent, 0.45f);
        // The four 2px edge strips are drawn inside the bounds, not around them.
        sb.Draw(px, new Rectangle(bounds.X, bounds.Y, bounds.Width, 2), edge);
        sb.Draw(px, new Rectangle(bounds.X, bounds.Bottom - 2, bounds.Width, 2), edge);
        sb.Draw(px, new Rectangle(bounds.X, bounds.Y, 2, bounds.Height), edge);
        sb.Draw(px, new Rectangle(bounds.Right - 2, bounds.Y, 2, bounds.Height), edge);
    }

    private void DrawRow(SpriteBatch sb, Rectangle bounds, GameNotification n)
    {
        // The highlight is by reference, so only the exact instance held in _selected is filled
        // with the accent colour.
        var fill = ReferenceEquals(n, _selected) ? Theme.Accent : Theme.SurfaceRaised;
        // When the sliced skin reports false, a flat pixel fill stands in for it.
        if (!UiSkin.DrawSliced(sb, "btn_small", bounds, fill)) sb.Draw(Pixel.Get(sb.GraphicsDevice), bounds, fill);
        // A small dot marks unread messages.
        if (!n.Read)
            sb.Draw(Pixel.Get(sb.GraphicsDevice), new Rectangle(bounds.X + 10, bounds.Y + 12, 8, 8), Theme.Warning);
        sb.DrawString(_font, n.Title, new Vector2(bounds.X + 28, bounds.Y + 6), Theme.Text);
        sb.DrawString(_font, $"{KindLabel(n.Kind)}  -  Day {n.Day}", new Vector2(bounds.X + 28, bounds.Y + 6 + _font.LineSpacing), KindColor(n.Kind));
    }

    private void DrawDetail(SpriteBatch sb)
    {
        DrawInset(sb, DetailColumn);
        if (_selected == null)
        {
            sb.DrawString(_font, "Select a message to read it.", new Vector2(DetailColumn.X + 24, DetailColumn.Y + 24), Theme.TextMuted);
            return;
        }
        int x = DetailColumn.X + 28;
        int width = DetailColumn.Width - 56;
        int y = DetailColumn.Y + 24;
        // TextWrap.Draw returns the y below the wrapped title, so the kind line sits under however
        // many lines the title took.
        y = TextWrap.Draw(sb, _font, _selected.Title, x, y, width, Theme.Text, 4) + 2;
        sb.DrawString(_font, $"{KindLabel(_selected.Kind)}  -  Day {_selected.Day}", new Vector2(x, y), KindColor(_selected.Kind));
        y += _font.LineSpacing + 18;
        TextWrap.Draw(sb, _font, _selected.Body, x, y, width, Theme.Text, 6);
    }

    /// <summary>
    /// Kinds not listed here fall back to "Notice".
    /// </summary>
    public static string KindLabel(NotificationKind kind) => kind switch
    {
        NotificationKind.PayStub => "Pay stub",
        NotificationKind.Statement => "Statement",
        NotificationKind.Bill => "Bill",
        NotificationKind.School => "School",
        NotificationKind.Job => "Jobs",
        _ => "Notice"
    };

    /// <summary>
    /// Kinds not listed here use the muted text colour.
    /// </summary>
    public static Color KindColor(NotificationKind kind) => kind switch
    {
        NotificationKind.PayStub => Theme.Success,
        NotificationKind.Bill => Theme.Danger,
        NotificationKind.Statement => Theme.Accent,
        NotificationKind.School => Theme.Warning,
        NotificationKind.Job => Theme.AccentFor(UiArea.Jobs),
        _ => Theme.TextMuted
    };
}
