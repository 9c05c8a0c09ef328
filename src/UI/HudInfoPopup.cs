/*
 * Shows a panel anchored at a point, with a title, wrapped body text, a "Got it" button and an
 * optional action button. It closes on either button, on Escape, or on a click that starts and
 * ends outside the panel. Bounds is recomputed from the font on every call, so Update, Draw and
 * Covered all agree on the same layout. Show opens the panel and arms a guard so that the click
 * which opened it does not immediately close it.
 */
using WelneLia.Core.UI;
using WelneLia.Core.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;

namespace WelneLia.Core.UI;

public sealed class HudInfoPopup
{
    private readonly Button _close = new Button(new Rectangle(0, 0, 110, 38), "Got it");
    private string _title = "";
    private Point _anchor;
    private string _body = "";
    private readonly Button _action = new Button(new Rectangle(0, 0, 170, 38), "", ButtonStyle.Primary);

    private bool _wasDown;
    private bool _pressInside;
    private bool _justOpened;
    private Action _onAction;
    public bool IsOpen { get; private set; }

    public void Show(string title, string body, Point anchor, string actionText = null, Action onAction = null)
    {
        // The callback is kept only when action text is given, so passing onAction without
        // actionText leaves no action button.
        _action.Text = actionText ?? ""; _onAction = actionText == null ? null : onAction; _title = title; _body = body; _anchor = anchor; IsOpen = true; _justOpened = true;
    }

    public void Close() => IsOpen = false;

    private Rectangle Bounds(SpriteFont font)
    {
        int w = Math.Min(430, WelneLia.Core.UI.Layout.Width - _anchor.X - 12);
        int lines = TextWrap.Lines(font, _body, w - 36).Count;
        // The height stacks the padding, the title line, the wrapped lines and the button row.
        // With LineSpacing 20 and 3 body lines: 20+20+12+3*24+16+38+16 = 194.
        int h = 20 + font.LineSpacing + 12 + lines * (font.LineSpacing + 4) + 16 + 38 + 16;
        return new Rectangle(_anchor.X, _anchor.Y, w, h);
    }

    public Rectangle Covered(SpriteFont font)
    {
        if (!IsOpen) return Rectangle.Empty;
        return Bounds(font);
    }

    public void Update(SpriteFont font)
    {
        if (!IsOpen) return;
        var mouse = PointerInput.GetState();
        bool down = mouse.LeftButton == ButtonState.Pressed;
        var b = Bounds(font);
        _close.Bounds = new Rectangle(b.Right - 16 - 110, b.Bottom - 16 - 38, 110, 38);
        if (_onAction != null)
        {
            // Placed 12px left of the close button and 190 wide, which replaces the initial 170
            // width.
            _action.Bounds = new Rectangle(_close.Bounds.X - 12 - 190, _close.Bounds.Y, 190, 38);
            // The callback is cleared before it runs, so a callback that calls Show again keeps
            // its own new action.
            if (_action.UpdateAndCheckClicked()) { IsOpen = false; _wasDown = down; Action a = _onAction; _onAction = null; a(); return; }
        }
        if (_close.UpdateAndCheckClicked()) { IsOpen = false; _wasDown = down; return; }
        if (Keyboard.GetState().IsKeyDown(Keys.Escape)) IsOpen = false;
        // Click outside the panel closes it (ignore the press that opened it).
        if (down && !_wasDown) _pressInside = b.Contains(mouse.Position);
        // The release check runs before _justOpened is cleared below, so the release of the
        // opening press is ignored. Later outside clicks close the panel.
        if (!down && _wasDown && !_pressInside && !_justOpened) IsOpen = false;
        if (!down) _justOpened = false;
        _wasDown = down;
    }

    public void Draw(SpriteBatch sb, SpriteFont font)
    {
        if (!IsOpen) return;
        var b = Bounds(font);
        UiSkin.DrawPanel(sb, b, "panel_soft", Theme.WithAlpha(Theme.Surface, 0.98f));
        sb.DrawString(font, _title, new Vector2(b.X + 18, b.Y + 18), Theme.Text);
        TextWrap.Draw(sb, font, _body, b.X + 18, b.Y + 18 + font.LineSpacing + 12, b.Width - 36, Theme.TextMuted, 4);
        _close.Draw(sb, font);
        if (_onAction != null) _action.Draw(sb, font);
    }
}
