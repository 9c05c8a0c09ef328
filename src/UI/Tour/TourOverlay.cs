/*
 * Shows either the first-run tour offer or the current tour step as a speech bubble beside a Bolt
 * card, with an optional pulsing spotlight around the step's target. Update runs each frame: it
 * chooses the mode, lays out the bubble, Bolt card and button rectangles, and handles the clicks
 * that drive the engine. Draw and BlocksWorld both read the rectangles from the most recent
 * Update, so Update must come first in a frame for drawing and input blocking to match. Step text
 * appears typewriter-style and restarts whenever the engine reports a step change.
 */
using System;
using WelneLia.Core.Diagnostics;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using WelneLia.Core.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.UI.Tour;

/// <summary>
/// Draws the tour's dim spotlight + Bolt dialog and owns its buttons.
/// The first-run offer is this overlay in a smaller mode.
/// </summary>
public sealed class TourOverlay
{
    /// <summary>
    /// At 60 frames per second this reveals 1.25 characters per frame.
    /// </summary>
    private const float CharactersPerSecond = 75f;

    private readonly TourEngine _engine;
    private readonly SaveModel _save;
    private readonly Button _next     = new(Rectangle.Empty, "Next");
    private readonly Button _skipStep = new(Rectangle.Empty, "Skip step", ButtonStyle.Secondary);
    private readonly Button _skipTour = new(Rectangle.Empty, "Skip tour", ButtonStyle.Secondary);
    private readonly Button _yes      = new(Rectangle.Empty, "Yes please");
    private readonly Button _no       = new(Rectangle.Empty, "No thanks", ButtonStyle.Secondary);

    /// <summary>
    /// _time only advances while visible and drives Bolt's animation and the spotlight pulse.
    /// _revealed is a fractional count of characters shown.
    /// </summary>
    private float _time, _revealed;          // typewriter count
    /// <summary>
    /// Set by LayoutStep or LayoutOffer and read by BlocksWorld and Draw.
    /// </summary>
    private Rectangle _bubble, _bolt;        // bubble + Bolt card
    private Rectangle? _hole;                // spotlight around the target, if any
    private bool _visible, _offering;

    /// <summary>False hides the first-run offer entirely.</summary>
    public bool OfferEnabled { get; set; } = true;

    public TourOverlay(TourEngine engine, SaveModel save)
    {
        _engine = engine;
        _save = save;
        // Without this reset a new step would appear already partly typed.
        _engine.StepChanged += () => _revealed = 0;   // type the new step from the start
    }

    public TourEngine Engine => _engine;

    /// <summary>True while the overlay is up (the offer or an active step).</summary>
    public bool IsShowing => _visible && (_offering || _engine.IsActive);

    /// <summary>
    /// Selects the touch variant of each step's text.
    /// </summary>
    private static bool Touch => PointerInput.Instance.IsMobile;

    /// <summary>True when the pointer must be swallowed by the overlay instead of reaching the sim.</summary>
    public bool BlocksWorld(Point p)
    {
        if (!IsShowing)
            return false;
        if (_offering)
            return true;                                 // the offer blocks everything
        if (_bubble.Contains(p) || _bolt.Contains(p))
            return true;                                 // clicks on Bolt / bubble are swallowed
        var step = _engine.Current;
        if (step is null)
            return false;
        // CloseScreen steps swallow every pointer outside the bubble. Other steps block only
        // outside the spotlight, so the player can still use the highlighted target. With no
        // spotlight, nothing is blocked.
        return step.Advance == TourAdvance.CloseScreen || (_hole is { } h && !h.Contains(p));
    }

    public void Update(GameTime gameTime, SpriteFont font, bool visible)
    {
        _visible = visible;
        // Computed before the early return, so IsShowing turns false as soon as the overlay is
        // hidden.
        _offering = visible && OfferEnabled && !_engine.IsActive && TourEngine.ShouldOffer(_save);
        if (!visible)
            return;

        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _time += dt;

        if (_offering)
        {
            LayoutOffer(font);
            if (_yes.UpdateAndCheckClicked())
            {
                TourEngine.AcceptOffer(_save);
                // Returning here keeps the same frame from also checking the No button.
                return;
            }
            if (_no.UpdateAndCheckClicked())
                TourEngine.DeclineOffer(_save);
            return;
        }

        var step = _engine.Current;
        if (step is null)
        {
            _hole = null;
            return;
        }

        var text = step.Text(Touch);
        // For example, a frame of 0.02 s adds 1.5 characters. The count is clamped to the text
        // length.
        _revealed = Math.Min(text.Length, _revealed + CharactersPerSecond * dt);
        // Layout runs before the button checks so hit-testing uses this frame's bounds.
        LayoutStep(font, step, text);

        if (_skipTour.UpdateAndCheckClicked())
        {
            _engine.Skip();
            return;
        }
        if (step.Advance == TourAdvance.CloseScreen)
        {
            if (_next.UpdateAndCheckClicked())
            {
                // A click while text is still typing only reveals the rest of it; a second click
                // advances the step.
                if (_revealed < text.Length) { _revealed = text.Length; return; }
                _engine.Next();
            }
        }
        else if (_skipStep.UpdateAndCheckClicked())
            _engine.Next();
    }

    /// <summary>Bubble in the bottom band (the top band when the spotlight overlaps it),
    /// spotlight hole inflated around the target, Next / Skip buttons in the bubble.</summary>
    private void LayoutStep(SpriteFont font, TourStep step, string text)
    {
        int vw = Layout.Width;
        var target = step.Target?.Invoke();
        // A missing or zero-width target means no spotlight. Otherwise the hole gets an 8 px
        // margin.
        _hole = target is { Width: > 0 } t ? Inflated(t, 8) : null;

        // Prefer the bottom band; move to the top band when the spotlight overlaps it.
        var below = new Rectangle(96, 452, Math.Max(380, vw - 96 - 290), 184);
        // Both bands are at least 380 px wide. With vw 1280 the bottom band is 894 px wide and the
        // top band 750 px.
        var above = new Rectangle(320, 56, Math.Max(380, vw - 320 - 210), 184);
        Rectangle space = below;
        // The spotlight plus a 14 px gap is tested against the bottom band.
        if (_hole is { } h && Inflated(h, 14).Intersects(below))
            space = above;

        // 124 px to the left is reserved for the Bolt card. For example, an 894 px band gives
        // min(770, 640) = 640.
        int w = Math.Min(space.Width - 124, 640);                     // leave room for Bolt
        int lines = TextWrap.Lines(font, text, w - 32).Count;
        // This is 14 px top padding, LineSpacing + 4 per line, a 10 px gap, a 40 px button row and
        // 12 px bottom padding. Three lines at LineSpacing 20 give 148. The wrap width of w - 32
        // matches the 16 px side padding in DrawBubble.
        int height = 14 + lines * (font.LineSpacing + 4) + 10 + 40 + 12;
        // In the bottom band the bubble sits against the band's bottom edge; in the top band,
        // against its top edge.
        int y = space == below ? space.Bottom - height : space.Y;
        // The bubble is centred in the space right of Bolt: with an 894 px band at X 96 and w 640,
        // x = 96 + 124 + 65 = 285.
        int x = space.X + 124 + Math.Max(0, (space.Width - 124 - w) / 2);
        _bubble = new Rectangle(x, y, w, height);
        // Bolt's card is bottom-aligned with the bubble, leaving a 6 px gap between the card and
        // the bubble.
        _bolt = new Rectangle(_bubble.X - 124, _bubble.Bottom - 150, 118, 150);

        int by = _bubble.Bottom - 12 - 34;
        _skipTour.Bounds = new Rectangle(_bubble.X + 14, by, 118, 34);
        int nextW = 112;
        var right = new Rectangle(_bubble.Right - 14 - nextW, by, nextW, 34);
        _next.Bounds = right;
        // Both buttons share one rectangle; only one of them is updated and drawn, depending on
        // the step's Advance mode.
        _skipStep.Bounds = right;
        // "Got it" appears only on the last step, and only once its text is fully revealed.
        _next.Text = _revealed < text.Length ? "Next" : _engine.IsLast ? "Got it" : "Next";
    }

    private void LayoutOffer(SpriteFont font)
    {
        int w = 560, h = 230;
        // The offer bubble is 520 px wide, shifted 40 px right of centre and vertically centred on
        // y 360.
        var bubble = new Rectangle(Layout.CenterX - w / 2 + 40, 360 - h / 2, w - 40, h);
        _bubble = bubble;
        _bolt = new Rectangle(bubble.X - 130, bubble.Bottom - 150, 124, 150);
        _yes.Bounds = new Rectangle(bubble.X + 20, bubble.Bottom - 62, 170, 44);
        _no.Bounds = new Rectangle(bubble.Right - 20 - 170, bubble.Bottom - 62, 170, 44);
    }

    /// <summary>
    /// Rectangle is a struct, so inflating the parameter leaves the caller's rectangle unchanged.
    /// </summary>
    private static Rectangle Inflated(Rectangle r, int by)
    {
        r.Inflate(by, by);
        return r;
    }

    public void Draw(SpriteBatch sb, GraphicsDevice device, SpriteFont font)
    {
        if (!IsShowing)
            return;
        var px = Pixel.Get(device);

        if (_offering)
        {
            // The offer dims the whole screen, matching BlocksWorld blocking all input.
            sb.Draw(px, new Rectangle(0, 0, Layout.Width, Layout.Height), Color.Black * 0.55f);
            DrawBubble(sb, font, "Want a quick tour?",
                "Hi, I'm Bolt! I can show you around: how to walk, move the camera and use your phone. It only takes a couple of minutes, and you can skip it any time.",
                null);
            _yes.Draw(sb, font);
            _no.Draw(sb, font);
            BoltRenderer.Draw(sb, device, new Vector2(_bolt.Center.X, _bolt.Center.Y - 6), 0.9f, BoltPose.Talk, _time);
            return;
        }

        var step = _engine.Current;
        if (step is null)
            return;
        var text = step.Text(Touch);

        if (_hole is { } hole)
        {
            // Dim everything around the spotlight.
            var dim = Color.Black * 0.55f;
            // Four strips around the hole dim the screen. Math.Max keeps the sizes at zero or more
            // when the hole reaches past a screen edge.
            sb.Draw(px, new Rectangle(0, 0, Layout.Width, Math.Max(0, hole.Top)), dim);
            sb.Draw(px, new Rectangle(0, hole.Bottom, Layout.Width, Math.Max(0, Layout.Height - hole.Bottom)), dim);
            sb.Draw(px, new Rectangle(0, hole.Top, Math.Max(0, hole.Left), hole.Height), dim);
            sb.Draw(px, new Rectangle(hole.Right, hole.Top, Math.Max(0, Layout.Width - hole.Right), hole.Height), dim);
            // The pulse swings between 0.1 and 1.0 brightness, 1.5 times a second.
            float pulse = 0.55f + 0.45f * MathF.Sin(_time * MathF.Tau * 1.5f);
            DrawOutline(sb, px, hole, 3, new Color(255, 220, 100) * pulse);
            DrawOutline(sb, px, Inflated(hole, 3), 2, new Color(255, 230, 140) * (pulse * 0.6f));
        }

        DrawBubble(sb, font, text, null, step);
        _skipTour.Draw(sb, font);
        if (step.Advance == TourAdvance.CloseScreen)
            _next.Draw(sb, font);
        else
            _skipStep.Draw(sb, font);

        // Bolt is given the spotlight centre to point at.
        var targetCenter = _hole is { } ho ? new Vector2(ho.Center.X, ho.Center.Y) : (Vector2?)null;
        bool excited = _revealed < text.Length;
        // Point is used only when there is a target, and Cheer always wins next. Otherwise Bolt
        // talks while text is typing and idles afterwards.
        var pose = step.Pose == BoltPose.Point && targetCenter.HasValue ? BoltPose.Point
            : step.Pose == BoltPose.Cheer ? BoltPose.Cheer
            : excited ? BoltPose.Talk : BoltPose.Idle;
        BoltRenderer.Draw(sb, device, new Vector2(_bolt.Center.X, _bolt.Center.Y - 6), 0.9f, pose, _time, targetCenter);
    }

    private void DrawBubble(SpriteBatch sb, SpriteFont font, string text, string? offerBody, TourStep? step)
    {
        UiSkin.DrawSliced(sb, "panel_soft", _bubble, Theme.WithAlpha(Theme.Surface, 0.97f));
        // The 16 px side padding matches the w - 32 wrap width used in LayoutStep.
        int x = _bubble.X + 16, y = _bubble.Y + 14, w = _bubble.Width - 32;

        if (offerBody is not null)
        {
            sb.DrawString(font, text, new Vector2(x, y), Theme.Accent);
            TextWrap.Draw(sb, font, offerBody, x, y + font.LineSpacing + 10, w, Theme.Text, maxLines: 4);
            return;
        }

        var progress = _engine.Progress;
        if (progress.Length > 0)
        {
            var ps = font.MeasureString(progress);
            sb.DrawString(font, progress, new Vector2(_bubble.Right - 14 - ps.X, _bubble.Y + 4), Theme.TextMuted);
        }

        // Each wrapped line costs its length plus one from the budget. For example, with a budget
        // of 30 and a 20-character first line, that line is drawn whole and the next line shows 9
        // characters.
        int budget = (int)_revealed;
        foreach (var line in TextWrap.Lines(font, text, w))
        {
            if (budget <= 0) break;
            var shown = line.Length <= budget ? line : line[..budget];
            sb.DrawString(font, shown, new Vector2(x, y + 8), Theme.Text);
            // Each drawn fragment is passed with its position to the diagnostics layout audit.
            LayoutAudit(font, shown, x, y + 8);
            budget -= line.Length + 1;
            y += font.LineSpacing + 4;
        }
    }

    private static void LayoutAudit(SpriteFont font, string text, float x, float y)
        => WelneLia.Core.Diagnostics.LayoutAudit.Text(font, text, x, y);

    /// <summary>
    /// The edges are drawn inside r, so the outline never extends past the rectangle.
    /// </summary>
    private static void DrawOutline(SpriteBatch sb, Texture2D px, Rectangle r, int thickness, Color color)
    {
        sb.Draw(px, new Rectangle(r.X, r.Y, r.Width, thickness), color);
        sb.Draw(px, new Rectangle(r.X, r.Bottom - thickness, r.Width, thickness), color);
        sb.Draw(px, new Rectangle(r.X, r.Y, thickness, r.Height), color);
        sb.Draw(px, new Rectangle(r.Right - thickness, r.Y, thickness, r.Height), color);
    }
}
