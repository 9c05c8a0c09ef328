using WelneLia.Core.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.UI;

// Global phone button: a bottom-left tab (over the city, clear of the level map at the bottom-right and
// the save/quit cluster at the top-right); tap to open a tile menu with the minigames. Drawn over
// everything so it is the single way to reach any phone minigame.
public sealed class PhoneMenu
{
    // The scene decides where to draw the phone — in front of the stage normally, but in front of
    // its own dim while a post-walk prompt has the game paused, so the prompt never sits on top of it.
    public bool Visible { get; set; } = true;

    /// <summary>
    /// The icon is 50x80; a change here moves Covered and the open/close hit tests along with the
    /// drawing.
    /// </summary>
    private const int IconWidth = 50;   // portrait silhouette width — a phone held upright, not a badge
    private const int IconHeight = 80;  // taller than it is wide: reads as a handset at a glance
    /// <summary>
    /// 3 tiles of 64 plus two gaps of 10 is 212, which leaves 12 px each side once TileBounds
    /// centres the row.
    /// </summary>
    private const int BodyWidth = 236;  // 3 tiles of 64 + gaps: a fixed size so the popup cannot overflow
    /// <summary>
    /// The popup grows upward from the icon, so at Y 596 - 10 - 386 = 200 its top edge depends on
    /// this height.
    /// </summary>
    private const int BodyHeight = 386; // clock row + 3 tile rows, no longer fits a short viewport height
    /// <summary>
    /// Tiles are indexed 0..AppCount-1 and cast straight to PhoneApp, so this count and the enum
    /// order must agree.
    /// </summary>
    private const int AppCount = 8;     // the menu must be able to reach every shipped minigame

    private const int Tile = 64;
    private readonly System.Action<PhoneApp> _launch;
    // A work/school prompt declines the press from the frame it appears, so a tap already in
    // flight must not fire on a dialog that was not there when the press started. Engaging the
    // button under an existing prompt is pointless anyway.
    private bool _wasDown;
    /// <summary>
    /// Set on each press and only read on release, so a drag that starts elsewhere and ends on the
    /// phone does nothing.
    /// </summary>
    private bool _pressStartedOnPhone;

    public PhoneMenu(System.Action<PhoneApp> launch) => _launch = launch;

    // The whole clickable extent of the control, for the same reason FloatingChat publishes one:
    // closed it is the icon alone, open it is the popup — the icon included, since tapping the
    // icon again is the way to close it.
    public Rectangle Bounds => IsOpen ? Rectangle.Union(BodyBounds, IconBounds) : IconBounds;

    public bool IsOpen { get; private set; }
    /// <summary>
    /// Zero or below hides both badges; values above 9 show as "9+".
    /// </summary>
    public int Unread { get; set; } // refreshed by the scene each frame from Inbox.UnreadCount

    public Rectangle IconBounds => new Rectangle(20, 596, IconWidth, IconHeight);

    // Anchored to the icon so the two move together; growing the popup upward now that it is
    // taller than the icon keeps its bottom edge exactly where it always was.
    public Rectangle BodyBounds => new Rectangle(20, IconBounds.Y - 10 - BodyHeight, BodyWidth, BodyHeight);

    /// <summary>
    /// Empty while hidden, so callers testing against it see no phone at all.
    /// </summary>
    public Rectangle Covered =>
        Visible ? (IsOpen ? Rectangle.Union(BodyBounds, IconBounds) : IconBounds) : Rectangle.Empty;

    // The popup is three columns wide and lays its rows out by index, so adding a game is one more
    // index rather than another hand-placed rectangle that could drift out of the popup.
    private Rectangle TileBounds(int index)
    {
        const int Cols = 3, Gap = 10;
        Rectangle body = BodyBounds;
        int rowWidth = Cols * Tile + (Cols - 1) * Gap;
        int rowX = body.X + (body.Width - rowWidth) / 2;
        // Tile rows start 68 px below the popup top; with rows of 86 + 10 the third row ends at 68
        // + 2*96 + 86 = 346 of the 386.
        int topY = body.Y + 68; // clears the notch, clock row and battery
        // Index 4 is column 1, row 1: x = rowX + 74, y = topY + 96.
        return new Rectangle(rowX + index % Cols * (Tile + Gap), topY + index / Cols * (86 + Gap), Tile, 86);
    }

    public void Open() => IsOpen = true;

    public void Close() => IsOpen = false;

    public void Update()
    {
        MouseState m = PointerInput.GetState();
        bool down = m.LeftButton == ButtonState.Pressed;
        bool pressed = down && !_wasDown;
        bool released = !down && _wasDown;
        // The edge state is updated before the Visible check, so a press held while hidden cannot
        // register as a fresh press once shown.
        _wasDown = down;

        if (!Visible)
        {
            // Hiding always folds the popup, so it never reappears already open.
            IsOpen = false;
            return;
        }

        if (pressed)
        {
            _pressStartedOnPhone = Covered.Contains(m.Position);
        }
        if (!released)
        {
            return;
        }

        // Sampled at release, so the release has to land on the phone as well as the press.
        bool overPhone = Covered.Contains(m.Position);
        if (!_pressStartedOnPhone)
        {
            if (!overPhone)
            {
                IsOpen = false;
            }
            return;
        }

        if (IsOpen)
        {
            // Tiles are tested before the icon and body, so a tap on a tile always launches and
            // never just closes.
            for (int i = 0; i < AppCount; i++)
            {
                if (TileBounds(i).Contains(m.Position))
                {
                    // The popup is closed before the launch callback runs, so whatever that
                    // callback opens starts with the phone folded.
                    IsOpen = false;
                    _launch((PhoneApp)i);
                    return;
                }
            }
            // Tapping the icon again folds the popup away rather than leaving it wedged open.
            // Any other release outside the popup — empty map, a sprite, the level dock — closes
            // it too, so the phone never sits in the way of what was being tapped behind it.
            if (IconBounds.Contains(m.Position) || !BodyBounds.Contains(m.Position))
            {
                IsOpen = false;
            }
        }
        else if (overPhone)
        {
            // A closed phone opens only when both press and release were on the icon.
            IsOpen = true;
        }
    }

    public void Draw(SpriteBatch sb, SpriteFont font, string clock)
    {
        if (!Visible)
        {
            return;
        }
        Texture2D px = Pixel.Get(sb.GraphicsDevice);
        DrawIcon(sb, px);

        if (!IsOpen)
        {
            return;
        }

        Rectangle body = BodyBounds;
        Fill(sb, px, Inflate(body, 4), new Color(10, 12, 18));      // bezel
        Fill(sb, px, body, new Color(24, 32, 50));                  // screen
        Fill(sb, px, new Rectangle(body.X + body.Width / 2 - 28, body.Y + 8, 56, 8),
            new Color(10, 12, 18));                                 // notch
        sb.DrawString(font, clock, new Vector2(body.X + 14, body.Y + 22), Theme.TextMuted);
        Fill(sb, px, new Rectangle(body.Right - 38, body.Y + 28, 22, 10), Theme.Success);
        Fill(sb, px, new Rectangle(body.Right - 16, body.Y + 31, 3, 4), Theme.Success);
        sb.DrawString(font, "Phone", new Vector2(body.X + 14, body.Y + 48), Theme.Text);

        // Hover is read from the current pointer, not the Update sample; touch mode skips it
        // because a finger has no hover.
        Point m = PointerInput.GetState().Position;
        for (int i = 0; i < AppCount; i++)
        {
            Rectangle tile = TileBounds(i);
            Color fill = tile.Contains(m) && !PointerInput.IsTouchMode
                ? Theme.Multiply(Theme.SurfaceRaised, 1.35f)
                : Theme.SurfaceRaised;
            // The art carries the highlight: a brighter bevel per state, instead of repainting a
            // leftover flat rect inside a rectangle that no longer has one of the same outline.
            Rectangle glyphArea = new Rectangle(tile.X, tile.Y, tile.Width, Tile);
            // DrawSliced returns false when the skin is unavailable, and a flat fill stands in.
            if (!UiSkin.DrawSliced(sb, "btn_small", glyphArea, fill))
            {
                Fill(sb, px, glyphArea, fill);
            }
            DrawGlyph(sb, px, (PhoneApp)i, glyphArea);
            // The default arm covers Budget and any index past Drive, matching DrawGlyph's
            // default.
            string label = (PhoneApp)i switch
            {
                PhoneApp.Inbox => "Inbox",
                PhoneApp.Banking => "Banking",
                PhoneApp.Map => "Map",
                PhoneApp.Jobs => "Jobs",
                PhoneApp.School => "School",
                PhoneApp.Health => "Health",
                PhoneApp.Drive => "Drive",
                _ => "Budget",
            };
            Vector2 labelSize = font.MeasureString(label);
            sb.DrawString(font, label,
                new Vector2(tile.X + (tile.Width - labelSize.X) / 2f, glyphArea.Bottom + 2), Theme.Text);

            // Only tile 0, Inbox, carries the unread count.
            if (i == 0 && Unread > 0)
            {
                Badge(sb, font, px, new Point(glyphArea.Right - 6, glyphArea.Y + 6), Unread);
            }
        }

        // Bottom bezel, a home-bar pill (vertical now the phone is held upright).
        Fill(sb, px, new Rectangle(body.X + body.Width / 2 - 30, body.Bottom - 12, 60, 4), Theme.TextMuted);
    }

    // The closed tab: a portrait handset silhouette, so the phone's link to the world is obvious
    // from across the city.
    private void DrawIcon(SpriteBatch sb, Texture2D px)
    {
        Rectangle icon = IconBounds;
        bool on = IsOpen;
        // The casing is inflated by 3 px, so it reaches outside IconBounds and the hit area.
        Fill(sb, px, Inflate(icon, 3), new Color(8, 10, 16));   // casing
        Fill(sb, px, icon, on ? Theme.Accent : new Color(34, 44, 66));
        Rectangle screen = new Rectangle(icon.X + 5, icon.Y + 11, icon.Width - 10, icon.Height - 24);
        Fill(sb, px, screen, new Color(18, 26, 42));
        // Earpiece up top, charging pill down at the bottom — it is one now, not a badge on a tile.
        Fill(sb, px, new Rectangle(icon.X + icon.Width / 2 - 8, icon.Y + 4, 16, 3), new Color(8, 10, 16));
        Fill(sb, px, new Rectangle(icon.X + icon.Width / 2 - 7, icon.Bottom - 9, 14, 3), Theme.TextMuted);
        // A 2x2 of tiny tiles so it still reads as "phone" rather than a bare slab.
        for (int i = 0; i < 4; i++)
        {
            // A 2x2 grid of 13 px tiles on an 18 px pitch; tile 0 is top-left and turns Warning
            // while anything is unread.
            int x = screen.X + 5 + i % 2 * 18, y = screen.Y + 6 + i / 2 * 18;
            Fill(sb, px, new Rectangle(x, y, 13, 13), i == 0 && Unread > 0 ? Theme.Warning : Theme.AccentFor(UiArea.Home) * 0.8f);
        }
        // Once open, the badge moves to the Inbox tile, so the icon drops its own.
        if (Unread > 0 && !on)
        {
            // A null font draws the dot with no number, as the icon is too small for the text.
            Badge(sb, null, px, new Point(icon.Right - 2, icon.Y + 2), Unread);
        }
    }

    // Unread Msgs count, on the icon and on its tile, so it is visible without opening anything.
    private static void Badge(SpriteBatch sb, SpriteFont font, Texture2D px, Point at, int count)
    {
        // The badge is a 20x20 square centred on the given point.
        Rectangle dot = new Rectangle(at.X - 10, at.Y - 10, 20, 20);
        Fill(sb, px, dot, Theme.Danger);
        if (font is null)
        {
            return;
        }
        string n = count > 9 ? "9+" : count.ToString();
        // Text is scaled to 0.7, so the measured size is scaled too in order to centre it inside
        // the dot.
        Vector2 nSize = font.MeasureString(n) * 0.7f;
        sb.DrawString(font, n, new Vector2(dot.X + (dot.Width - nSize.X) / 2f, dot.Y + (dot.Height - nSize.Y) / 2f),
            Color.White, 0f, Vector2.Zero, 0.7f, SpriteEffects.None, 0f);
    }

    // Wireframe glyphs in place of letters, so each tile reads at a glance (matches the level map's
    // art direction: recognisable blocks, not decoded letters). A short vertical holds a handset like
    // any other portrait phone, so the glyphs are the portrait shapes the old badges used, and
    // every stroke stays inside tiles wide enough not to clip the label beneath the tile.
    private static void DrawGlyph(SpriteBatch sb, Texture2D px, PhoneApp app, Rectangle r)
    {
        // Each glyph is drawn around the centre of the 64x64 glyph area, and its strokes are kept
        // within about ±28 px.
        Point c = r.Center;
        Color ink = Theme.Text;
        switch (app)
        {
            case PhoneApp.Inbox:
                // Flap mail: box with a crossing flap (two diagonals) under a little button.
                Outline(sb, px, new Rectangle(c.X - 24, c.Y - 16, 48, 32), ink, 3);
                Line(sb, px, new Vector2(c.X - 24, c.Y - 16), new Vector2(c.X, c.Y + 2), ink, 3f);
                Line(sb, px, new Vector2(c.X + 24, c.Y - 16), new Vector2(c.X, c.Y + 2), ink, 3f);
                break;
            case PhoneApp.Banking:
                // Pediment, three columns, plinth: a little bank, not a hand-wobbled "$".
                Line(sb, px, new Vector2(c.X - 26, c.Y - 8), new Vector2(c.X, c.Y - 24), ink, 3f);
                Line(sb, px, new Vector2(c.X + 26, c.Y - 8), new Vector2(c.X, c.Y - 24), ink, 3f);
                Fill(sb, px, new Rectangle(c.X - 26, c.Y - 9, 52, 3), ink);
                for (int i = -1; i <= 1; i++)
                {
                    Fill(sb, px, new Rectangle(c.X + i * 16 - 3, c.Y - 4, 6, 20), ink);
                }
                Fill(sb, px, new Rectangle(c.X - 28, c.Y + 18, 56, 4), ink);
                break;
            case PhoneApp.Map:
                // A folded street map with two pleats and a pin, in the palette's road amber.
                Line(sb, px, new Vector2(c.X - 26, c.Y - 14), new Vector2(c.X - 9, c.Y - 22), ink, 3f);
                Line(sb, px, new Vector2(c.X - 9, c.Y - 22), new Vector2(c.X + 9, c.Y - 14), ink, 3f);
                Line(sb, px, new Vector2(c.X + 9, c.Y - 14), new Vector2(c.X + 26, c.Y - 22), ink, 3f);
                Line(sb, px, new Vector2(c.X - 26, c.Y + 14), new Vector2(c.X - 9, c.Y + 6), ink, 3f);
                Line(sb, px, new Vector2(c.X - 9, c.Y + 6), new Vector2(c.X + 9, c.Y + 14), ink, 3f);
                Line(sb, px, new Vector2(c.X + 9, c.Y + 14), new Vector2(c.X + 26, c.Y + 6), ink, 3f);
                Line(sb, px, new Vector2(c.X - 26, c.Y - 14), new Vector2(c.X - 26, c.Y + 14), ink, 3f);
                Line(sb, px, new Vector2(c.X + 26, c.Y - 22), new Vector2(c.X + 26, c.Y + 6), ink, 3f);
                Fill(sb, px, new Rectangle(c.X - 5, c.Y - 9, 10, 10), Theme.Danger);
                break;
            case PhoneApp.School:
                // An open book: two leaves with little text lines.
                Outline(sb, px, new Rectangle(c.X - 26, c.Y - 18, 24, 36), ink, 3);
                Outline(sb, px, new Rectangle(c.X + 2, c.Y - 18, 24, 36), ink, 3);
                Fill(sb, px, new Rectangle(c.X - 20, c.Y - 8, 12, 3), Theme.Warning);
                Fill(sb, px, new Rectangle(c.X + 8, c.Y - 8, 12, 3), Theme.Warning);
                Fill(sb, px, new Rectangle(c.X - 20, c.Y, 12, 3), ink);
                Fill(sb, px, new Rectangle(c.X + 8, c.Y, 12, 3), ink);
                break;
            case PhoneApp.Health:
                // A heavy Red Cross: arms to the tile edges, so every stroke reads at this size.
                Fill(sb, px, new Rectangle(c.X - 6, c.Y - 22, 12, 44), Theme.Danger);
                Fill(sb, px, new Rectangle(c.X - 22, c.Y - 6, 44, 12), Theme.Danger);
                break;
            case PhoneApp.Drive:
                // Low body, cab, and two dark wheel arches.
                Fill(sb, px, new Rectangle(c.X - 28, c.Y - 2, 56, 14), ink);
                Fill(sb, px, new Rectangle(c.X - 16, c.Y - 14, 30, 13), ink);
                Fill(sb, px, new Rectangle(c.X - 12, c.Y - 11, 10, 8), new Color(24, 32, 50)); // windscreen
                Fill(sb, px, new Rectangle(c.X + 1, c.Y - 11, 10, 8), new Color(24, 32, 50));  // rear window
                Fill(sb, px, new Rectangle(c.X - 22, c.Y + 8, 14, 14), Theme.Warning);
                Fill(sb, px, new Rectangle(c.X + 8, c.Y + 8, 14, 14), Theme.Warning);
                break;
            case PhoneApp.Jobs:
                // Briefcase: case, grip, latch. Wood tone, like the furniture texture set.
                Outline(sb, px, new Rectangle(c.X - 26, c.Y - 12, 52, 34), ink, 3);
                Outline(sb, px, new Rectangle(c.X - 10, c.Y - 22, 20, 12), ink, 3);
                Fill(sb, px, new Rectangle(c.X - 26, c.Y + 2, 52, 3), ink);
                Fill(sb, px, new Rectangle(c.X - 4, c.Y - 1, 8, 8), Theme.Warning);
                break;
            default: // Budget: rising columns on a baseline.
                Fill(sb, px, new Rectangle(c.X - 24, c.Y + 2, 12, 18), Theme.Success);
                Fill(sb, px, new Rectangle(c.X - 6, c.Y - 10, 12, 30), Theme.Warning);
                Fill(sb, px, new Rectangle(c.X + 12, c.Y - 22, 12, 42), ink);
                Fill(sb, px, new Rectangle(c.X - 28, c.Y + 22, 56, 3), ink);
                break;
        }
    }

    /// <summary>
    /// Rectangle is a struct, so this inflates a copy and leaves the caller's value untouched.
    /// </summary>
    private static Rectangle Inflate(Rectangle r, int by) { r.Inflate(by, by); return r; }

    private static void Fill(SpriteBatch sb, Texture2D px, Rectangle r, Color c) =>
        sb.Draw(px, r, c);

    private static void Outline(SpriteBatch sb, Texture2D px, Rectangle r, Color c, int t)
    {
        // The four strips overlap at the corners; the overdraw is invisible with opaque colours.
        Fill(sb, px, new Rectangle(r.X, r.Y, r.Width, t), c);
        Fill(sb, px, new Rectangle(r.X, r.Bottom - t, r.Width, t), c);
        Fill(sb, px, new Rectangle(r.X, r.Y, t, r.Height), c);
        Fill(sb, px, new Rectangle(r.Right - t, r.Y, t, r.Height), c);
    }

    private static void Line(SpriteBatch sb, Texture2D px, Vector2 a, Vector2 b, Color c, float thickness)
    {
        Vector2 d = b - a;
        // The 1x1 texture is stretched to the segment length and the thickness; origin (0, 0.5)
        // centres the stroke on the a-b line.
        sb.Draw(px, a, null, c, System.MathF.Atan2(d.Y, d.X),
            new Vector2(0f, 0.5f), new Vector2(d.Length(), thickness), SpriteEffects.None, 0f);
    }
}
