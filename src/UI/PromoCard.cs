using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.School;
using WelneLia.Core.State;

namespace WelneLia.Core.UI;

// Cross-promo: one gentle card, dead centre, only between tasks (the caller decides - it must never
// cover a bed, a home actions panel, a phone app or a job). Title/body plus a row of button-only
// links: never a direct download, store install or mixed promo+game ad.
// Once per key, ever; the caller rate-limits how often it may appear at all.
public sealed class PromoCard
{
    private WelneLia.Core.School.PromoCardInfo _info;
    private readonly Button[] _open = { new Button(Rectangle.Empty, "", ButtonStyle.Primary), new Button(Rectangle.Empty, "", ButtonStyle.Primary) };
    private readonly Button _later = new Button(Rectangle.Empty, "Not now", ButtonStyle.Secondary);
    private double _check;
    private bool _suppressed;

    public PromoCard()
    {
        // A non-empty TELNELIN_PROMO makes the first card come up almost at once, for testing.
        string fast = System.Environment.GetEnvironmentVariable("TELNELIN_PROMO");
        // The first check is 4 s after construction, or 0.2 s when TELNELIN_PROMO is set.
        _check = !string.IsNullOrEmpty(fast) ? 0.2 : 4;
    }

    public bool IsOpen => _info is not null && !_suppressed;

    private static Rectangle Bounds => new Rectangle(Layout.CenterX - 310, 66, 620, 250);

    public Rectangle Covered => IsOpen ? Bounds : Rectangle.Empty;

    public void Update(SaveModel save, double dt, bool suppress)
    {
        // Stored each frame so IsOpen hides a loaded card while suppressed without dropping it.
        _suppressed = suppress;
        if (_info is null)
        {
            _check -= dt;
            // The timer keeps counting during suppression, so a card can be fetched as soon as
            // suppression lifts.
            if (_check > 0 || suppress)
            {
                return;
            }
            // Set before the fetch, so an empty result waits 2 s before asking again.
            _check = 2; // small retry while none is due
            _info = AppPromos.NextCard(save);
            if (_info is null)
            {
                return;
            }
        }
        if (suppress)
        {
            return;
        }

        Rectangle b = Bounds;
        // The width left after the margins, the Later button and gaps is split between the links;
        // Max(1, …) guards against zero promos.
        int linkWidth = (b.Width - 48 - 110 - 10 * _info.Promos.Count) / System.Math.Max(1, _info.Promos.Count);
        // At most two links get buttons; any further promos are ignored.
        for (int i = 0; i < _info.Promos.Count && i < _open.Length; i++)
        {
            _open[i].Text = _info.Promos[i].Button;
            _open[i].Bounds = new Rectangle(b.X + 24 + i * (linkWidth + 10), b.Bottom - 62, linkWidth, 46);
            // The button is the ONLY route out of the payload - no link, no click.
            if (_open[i].UpdateAndCheckClicked())
            {
                Promo link = _info.Promos[i];
                // The card is closed and marked shown before the URL opens, so it cannot reappear
                // if the app loses focus.
                Close(save);
                PlatformBridge.OpenUrl(link.Url);
                return;
            }
        }
        _later.Bounds = new Rectangle(b.Right - 24 - 110, b.Bottom - 62, 110, 46);
        if (_later.UpdateAndCheckClicked())
        {
            Close(save);
        }
    }

    private void Close(SaveModel save)
    {
        if (_info is not null)
        {
            AppPromos.MarkShown(save, _info.Key);
        }
        _info = null;
        // 30 s before the next lookup, whether the card closed through a link or "Not now".
        _check = 30; // a pause before even looking again, on top of the shown-once rule
    }

    public void Draw(SpriteBatch sb, SpriteFont font)
    {
        if (!IsOpen)
        {
            return;
        }
        Rectangle b = Bounds;
        Texture2D px = Pixel.Get(sb.GraphicsDevice);
        // A drop shadow offset by 6 px, which lies outside Covered.
        sb.Draw(px, new Rectangle(b.X + 6, b.Y + 6, b.Width, b.Height), Color.Black * 0.35f);
        if (!UiSkin.DrawSliced(sb, "btn_small", b, Theme.Multiply(Theme.Surface, 1.15f)))
        {
            sb.Draw(px, b, Theme.Surface);
        }
        sb.Draw(px, new Rectangle(b.X, b.Y, 6, b.Height), Theme.Accent);
        sb.DrawString(font, _info.Title, new Vector2(b.X + 24, b.Y + 14), Theme.Text);
        TextWrap.Draw(sb, font, _info.Body, b.X + 24, b.Y + 14 + font.LineSpacing + 6, b.Width - 48, Theme.TextMuted, 6);
        for (int i = 0; i < _info.Promos.Count && i < _open.Length; i++)
        {
            _open[i].Draw(sb, font);
        }
        _later.Draw(sb, font);
    }
}
