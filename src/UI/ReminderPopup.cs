/*
 * Shows a work or school reminder as a centred card with Go and Skip buttons. While no reminder is
 * held, Update counts a timer down and asks ReminderService.Due for one when the timer runs out.
 * Once a reminder is held, each Update places both buttons and sets their labels from the
 * reminder's kind. A click hands the reminder to ReminderService.Go or Skip, then to the caller's
 * matching callback. Draw shows only the held reminder: a shadow, the panel, a strip coloured by
 * kind, the title, the wrapped body and the buttons.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Jobs;
using WelneLia.Core.State;

namespace WelneLia.Core.UI;

/// <summary>
/// The post-walk gentle prompt: "go to work?" / "go to school?". Toast-style, centered.
/// <b>Go</b> runs the reminder and hands it to the caller; <b>Skip</b> skips it and hands it on too.
/// </summary>
public sealed class ReminderPopup
{
    private readonly Button _go = new Button(Rectangle.Empty, "Go", ButtonStyle.Primary);
    private readonly Button _skip = new Button(Rectangle.Empty, "Skip", ButtonStyle.Danger);
    private Reminder _r;
    /// <summary>
    /// Seconds left until the next poll. It starts at 0, so the first Update polls at once, and it
    /// only counts down while no reminder is held.
    /// </summary>
    private double _check;

    public bool IsOpen => _r is not null;

    private static Rectangle Bounds => new Rectangle(Layout.CenterX - 300, 66, 600, 168);

    public Rectangle Covered => _r is null ? Rectangle.Empty : Bounds;

    public void Update(SaveModel save, double dt, Action<Reminder> go, Action<Reminder> skip)
    {
        if (_r is null)
        {
            _check -= dt;
            if (_check > 0)
            {
                return;
            }
            // Polls run every 0.5 s. The timer does not move while a reminder is open, so after Go
            // or Skip the next poll still waits those 0.5 s.
            _check = 0.5;
            _r = ReminderService.Due(save);
            if (_r is null)
            {
                return;
            }
        }

        Rectangle b = Bounds;
        _go.Bounds = new Rectangle(b.X + 24, b.Bottom - 64, 250, 46);
        _skip.Bounds = new Rectangle(b.Right - 24 - 250, b.Bottom - 64, 250, 46);
        _go.Text = _r.Kind == ReminderKind.Work ? "Go to work" : "Go to school";
        _skip.Text = _r.Kind == ReminderKind.Work ? "Skip work" : "Skip school";

        // Only one button can act per frame, and Go is checked first. The reminder is cleared
        // before the service and callback run, so the card is gone on the next Draw.
        if (_go.UpdateAndCheckClicked())
        {
            Reminder fired = _r;
            _r = null;
            ReminderService.Go(save, fired);
            go(fired);
        }
        else if (_skip.UpdateAndCheckClicked())
        {
            Reminder fired = _r;
            _r = null;
            ReminderService.Skip(save, fired);
            skip(fired);
        }
    }

    public void Draw(SpriteBatch sb, SpriteFont font)
    {
        if (_r is null)
        {
            return;
        }
        Rectangle b = Bounds;
        Texture2D px = Pixel.Get(sb.GraphicsDevice);
        sb.Draw(px, new Rectangle(b.X + 6, b.Y + 6, b.Width, b.Height), Color.Black * 0.35f);
        if (!UiSkin.DrawSliced(sb, "btn_small", b, Theme.Multiply(Theme.Surface, 1.15f)))
        {
            sb.Draw(px, b, Theme.Surface);
        }
        sb.Draw(px, new Rectangle(b.X, b.Y, 6, b.Height),
            _r.Kind == ReminderKind.Work ? Theme.AccentFor(UiArea.Jobs) : Theme.Warning);

        sb.DrawString(font, _r.Title, new Vector2(b.X + 24, b.Y + 14), Theme.Text);
        TextWrap.Draw(sb, font, _r.Body, b.X + 24, b.Y + 14 + font.LineSpacing + 6, b.Width - 48,
            Theme.TextMuted, 4);

        _go.Draw(sb, font);
        _skip.Draw(sb, font);
    }
}
