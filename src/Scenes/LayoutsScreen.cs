/*
 * Lets the player keep named furniture arrangements: pick one from a list, save the current
 * arrangement, switch to the picked one or delete it. Each Update reads the shared save from
 * GameState and repositions the controls before handling input. Saving, applying and deleting go
 * through LayoutLibrary, and the save is written to disk after each change that succeeds. A switch
 * records the furniture before and after as a ReplaceLayoutCommand so it can be undone.
 * `_selected` ties together row taps, the enabled state of the Switch and Delete buttons, and the
 * row highlight in Draw.
 */
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes;

/// <summary>
/// Saved layouts — keep a few named arrangements of the home and swap between them.
///
/// Switching buys whatever the layout calls for and sells whatever spare furniture you own.
/// Rearranging pieces you already own costs nothing, and each row says which before you commit.
/// </summary>
public class LayoutsScreen : GameScreen
{
    private readonly PointerTap _tap = new();

    /// <summary>
    /// Rows are laid out 70 px apart in RowRect, so this height leaves an 8 px gap between rows.
    /// </summary>
    private const int RowHeight = 62;

    private SpriteFont? _font;
    private Button? _backButton, _saveButton, _loadButton, _deleteButton;
    private TextInput? _nameInput;

    private string _message = "";
    private SavedLayout? _selected;      // the layout a Switch or Delete would act on

    /// <summary>
    /// Recomputed on every access, so each use follows the current window size.
    /// </summary>
    private static Rectangle PanelBounds => Layout.Panel(960, 580);

    public override void LoadContent()
    {
        _font = Content.Load<SpriteFont>("Fonts/DebugFont");

        // These starting bounds only last until the first Update, because PlaceControls reassigns
        // all of them every frame.
        _backButton = new Button(new Rectangle(PanelBounds.Right - 150, PanelBounds.Y + 22, 120, 40), "Back", ButtonStyle.Secondary);
        _nameInput = new TextInput(Window, new Rectangle(PanelBounds.X + 40, PanelBounds.Bottom - 80, 340, 40)) { Placeholder = "Name this layout...", MaxLength = 24 };
        _saveButton = new Button(new Rectangle(PanelBounds.X + 392, PanelBounds.Bottom - 80, 200, 40), "Save current layout");
        _loadButton = new Button(new Rectangle(PanelBounds.Right - 360, PanelBounds.Bottom - 80, 150, 40), "Switch to it");
        _deleteButton = new Button(new Rectangle(PanelBounds.Right - 190, PanelBounds.Bottom - 80, 150, 40), "Delete", ButtonStyle.Danger);

        // Starts on the first saved layout, or null when there are none, which leaves Switch and
        // Delete disabled.
        _selected = GameState.Instance.Save.SavedLayouts.FirstOrDefault();
    }

    /// <summary>
    /// Assumes LoadContent has run, since it disposes the text box created there.
    /// </summary>
    public override void UnloadContent() => _nameInput!.Dispose();

    /// <summary>
    /// The panel, and every control on it, moves with the window's aspect. On a narrow window the panel
    /// shrinks, the name box shrinks with it rather than running under the Save button, and the two lower
    /// buttons sit in the gap between them.
    /// </summary>
    private void PlaceControls()
    {
        var panel = PanelBounds;
        _backButton!.Bounds = new Rectangle(panel.Right - 150, panel.Y + 22, 120, 40);
        // For example, a 600 px wide panel gives a name box min(340, 200) = 200 px wide, and the
        // Save button starts 12 px after it.
        _nameInput!.Bounds = new Rectangle(panel.X + 40, panel.Bottom - 80, Math.Min(340, panel.Width / 3), 40);
        _saveButton!.Bounds = new Rectangle(_nameInput.Bounds.Right + 12, panel.Bottom - 80, 200, 40);
        _deleteButton!.Bounds = new Rectangle(panel.Right - 190, panel.Bottom - 80, 150, 40);
        // Switch is placed relative to Delete, not to the panel: 150 px of width plus a 10 px gap,
        // so the pair stays together.
        _loadButton!.Bounds = new Rectangle(_deleteButton.Bounds.X - 160, panel.Bottom - 80, 150, 40);
    }

    /// <summary>
    /// Row i starts 110 px below the panel top and every 70 px after that, so row 2 sits at Y +
    /// 250.
    /// </summary>
    private static Rectangle RowRect(int i) => new(PanelBounds.X + 40, PanelBounds.Y + 110 + i * 70, PanelBounds.Width - 80, RowHeight);

    public override void Update(GameTime gameTime)
    {
        var save = GameState.Instance.Save;
        _tap.Update();
        // Controls are placed before they update, so clicks are tested against this frame's
        // bounds.
        PlaceControls();
        _nameInput!.Update();
        // Returning straight away keeps the rest of this frame from acting on a screen that has
        // already been popped.
        if (_backButton!.UpdateAndCheckClicked()) { Screens.Pop(); return; }

        // Tapping a row selects it and clears any earlier message.
        for (int i = 0; i < save.SavedLayouts.Count; i++)
            if (_tap.WasTapped(RowRect(i)))
            {
                _selected = save.SavedLayouts[i];
                _message = "";
            }

        if (_saveButton!.UpdateAndCheckClicked())
        {
            // Save returns null on success and error text otherwise; either way the result is
            // shown as the message.
            var error = LayoutLibrary.Save(save, _nameInput.Text);
            _message = error ?? $"Saved \"{_nameInput.Text.Trim()}\".";
            if (error == null)
            {
                // A brand-new slot is what you would switch to next.
                _selected = save.SavedLayouts.FirstOrDefault(l => string.Equals(l.Name, _nameInput.Text.Trim(), StringComparison.OrdinalIgnoreCase));
                // The box is cleared only after the lookup above, which reads its text to find the
                // new slot.
                _nameInput.Text = "";
                GameState.Instance.SaveToDisk();
            }
        }

        // Both enable flags are set before the click checks below, so a frame with no selection
        // cannot fire either button.
        _loadButton!.Enabled = _deleteButton!.Enabled = _selected != null;

        if (_selected != null && _loadButton.UpdateAndCheckClicked())
        {
            // CanApply returns null when the switch is allowed; otherwise its text explains why
            // not, and nothing changes.
            var blocked = LayoutLibrary.CanApply(save, _selected);
            if (blocked != null)
            {
                _message = blocked;
            }
            else
            {
                // Snapshot BEFORE applying, so undo can restore the layout you left.
                var before = LayoutLibrary.Clone(save.PlacedFurniture);
                var quote = LayoutLibrary.Apply(save, _selected);
                // The command gets the clone taken before Apply, the furniture after it, and the
                // net cost of the switch.
                BuildHistory.Session.Record(new ReplaceLayoutCommand(before, save.PlacedFurniture, quote.Net));
                _message = quote.Net == 0
                    ? $"Switched to \"{_selected.Name}\"."
                    : $"Switched to \"{_selected.Name}\" ({Describe(quote)}).";
                GameState.Instance.SaveToDisk();
            }
        }

        if (_selected != null && _deleteButton.UpdateAndCheckClicked())
        {
            LayoutLibrary.Delete(save, _selected);
            // The name is read before `_selected` moves on to the first remaining layout.
            _message = $"Deleted \"{_selected.Name}\".";
            _selected = save.SavedLayouts.FirstOrDefault();
            GameState.Instance.SaveToDisk();
        }
    }

    /// <summary>
    /// A positive net is money spent and a negative net is money back: Net 120 gives "-$120", and
    /// Net -45 gives "+$45".
    /// </summary>
    private static string Describe(LayoutQuote q) => q.Net > 0 ? $"-${q.Net}" : q.Net < 0 ? $"+${-q.Net}" : "free";

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        var save = GameState.Instance.Save;
        GraphicsDevice.Clear(Theme.Background);
        spriteBatch.Begin();

        UiSkin.DrawPanel(spriteBatch, PanelBounds, "panel_soft", Theme.Surface);

        spriteBatch.DrawString(_font!, "Saved layouts", new Vector2(PanelBounds.X + 40, PanelBounds.Y + 28), Theme.Text);
        spriteBatch.DrawString(_font!, $"{save.SavedLayouts.Count}/5 slots used. Rearranging what you own is free; extra items are bought, spare ones sold.",
            new Vector2(PanelBounds.X + 40, PanelBounds.Y + 62), Theme.TextMuted);
        _backButton!.Draw(spriteBatch, _font);

        if (save.SavedLayouts.Count == 0)
            spriteBatch.DrawString(_font!, "Nothing saved yet. Arrange your home, then name it below and save.",
                new Vector2(PanelBounds.X + 44, PanelBounds.Y + 126), Theme.TextMuted);

        // Uses the same RowRect as Update, so a tap lands on the row that is drawn there.
        for (int i = 0; i < save.SavedLayouts.Count; i++)
            DrawRow(spriteBatch, RowRect(i), save, save.SavedLayouts[i]);

        _nameInput!.Draw(spriteBatch, _font);
        _saveButton!.Draw(spriteBatch, _font);
        _loadButton!.Draw(spriteBatch, _font);
        _deleteButton!.Draw(spriteBatch, _font);
        // The message is wrapped into the band just above the bottom row of controls.
        if (_message.Length > 0)
            TextWrap.Draw(spriteBatch, _font!, _message, PanelBounds.X + 44, PanelBounds.Bottom - 124, PanelBounds.Width - 88, Theme.Warning);

        spriteBatch.End();
    }

    private void DrawRow(SpriteBatch sb, Rectangle bounds, SaveModel save, SavedLayout layout)
    {
        // Highlights the layout that Switch and Delete would act on.
        var bg = layout == _selected ? Theme.Accent : Theme.SurfaceRaised;
        // Falls back to a plain filled rectangle when the sliced skin is not drawn.
        if (!UiSkin.DrawSliced(sb, "btn_small", bounds, bg)) sb.Draw(Pixel.Get(sb.GraphicsDevice), bounds, bg);
        sb.DrawString(_font!, layout.Name, new Vector2(bounds.X + 20, bounds.Y + 8), Theme.Text);
        sb.DrawString(_font!, $"{layout.Items.Count} pieces  -  saved on day {layout.SavedOnDay}", new Vector2(bounds.X + 20, bounds.Y + 8 + _font!.LineSpacing), Theme.TextMuted);

        var q = LayoutLibrary.Quote(save, layout);
        // "Free to switch" needs nothing to buy or sell as well as a zero net, so a swap where
        // buying and selling cancel out still shows its breakdown.
        var cost = q.Net == 0 && q.ToBuy == 0 && q.ToSell == 0
            ? "Free to switch"
            : $"Switching: buy {q.ToBuy} (${q.Buy}), sell {q.ToSell} (+${q.SellRefund})  =  {Describe(q)}";
        var size = _font!.MeasureString(cost);
        var ok = LayoutLibrary.CanApply(save, layout) == null;
        // The text is right-aligned and vertically centred in the row. It is green when CanApply
        // allows the switch and red when it blocks it.
        sb.DrawString(_font!, cost, new Vector2(bounds.Right - 20 - size.X, bounds.Y + (bounds.Height - size.Y) / 2f), ok ? Theme.Success : Theme.Danger);
    }
}
