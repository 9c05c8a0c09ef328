using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Input;
using WelneLia.Core.Jobs;
using WelneLia.Core.UI;

namespace WelneLia.Core.Scenes.Jobs;

/// <summary>
/// One unit of on-the-job work: a small timed interaction drawn inside the
/// screen's existing panel. Views own their own state and publish a score in
/// [0,1] when done.
/// </summary>
public abstract class WorkView
{
    protected readonly SpriteFont Font;
    protected Texture2D Px;
    protected MouseState Mouse;
    /// <summary>
    /// Edge flags for the current frame, worked out from WasDown, which holds the button state of
    /// the frame before.
    /// </summary>
    protected bool WasDown, Pressed, Released;
    protected double Elapsed;

    /// <summary>The interactive strip (below the timer): each concrete view
    /// draws inside this rectangle so views stack in one coordinate space.</summary>
    public Rectangle Area;
    public double Duration, TimeLeft;
    public bool Done { get; protected set; }
    public double Score { get; protected set; }
    public string Note { get; protected set; } = "";
    protected float Flash;

    protected WorkView(SpriteFont font, WorkTask task)
    {
        Font = font;
        Duration = TimeLeft = task.TimeLimit;
    }

    protected Point Pointer => Mouse.Position;
    /// <summary>
    /// The interactive region under the 40 px timer row at the top of Area.
    /// </summary>
    protected Rectangle Play => new(Area.X, Area.Y + 40, Area.Width, Area.Height - 40);

    public void Update(GameTime gameTime)
    {
        double dt = gameTime.ElapsedGameTime.TotalSeconds;
        // Input edges are updated before the Done check, so Pressed and Released stay correct on
        // the first frame after a view finishes.
        Mouse = PointerInput.GetState();
        bool down = Mouse.LeftButton == ButtonState.Pressed;
        Pressed = down && !WasDown;
        Released = !down && WasDown;
        WasDown = down;

        // Flash keeps fading after Done, so a last highlight still runs out.
        if (Flash > 0)
        {
            Flash -= (float)dt;
        }
        if (Done)
        {
            return;
        }

        Elapsed += dt;
        // Once FinishSoon has started the delay, the clock stops and Tick is no longer called. The
        // view only waits, then calls Finish.
        if (_finishDelay >= 0)
        {
            _finishDelay -= dt;
            if (_finishDelay <= 0)
            {
                Finish();
            }
            return;
        }
        TimeLeft -= dt;
        Tick(dt);
        // Tick may already have called Complete. Checking Done keeps TimeUp from scoring a view a
        // second time.
        if (TimeLeft <= 0 && !Done)
        {
            TimeLeft = 0;
            TimeUp();
        }
    }

    protected bool Down => WasDown;

    /// <summary>Returns a copy of r grown by x,y on each side.</summary> 
    protected static Rectangle Grow(Rectangle r, int x, int y)
    {
        // Rectangle is a struct, so this changes the copy passed in, never the caller's value.
        r.Inflate(x, y);
        return r;
    }

    protected abstract void Tick(double dt);
    protected virtual void Finish() { }
    private double _finishDelay = -1;
    /// <summary>
    /// Only the first call sets the delay. Later calls cannot push the finish further back.
    /// </summary>
    protected void FinishSoon(double seconds = 0.6) { if (_finishDelay < 0) _finishDelay = seconds; }
    protected abstract void TimeUp();

    protected void Complete(double score, string note)
    {
        Done = true;
        // Scores outside [0,1] are clamped, e.g. 1.3 becomes 1 and -0.2 becomes 0.
        Score = Math.Clamp(score, 0, 1);
        Note = note;
    }

    /// <summary>
    /// The pointer path that completes this view, for the automated self-test.
    /// Each item is (pointer position, left button down this frame).
    ///
    /// The default does nothing: a view that hasn't been scripted cannot
    /// complete from the harness.
    /// </summary>
    public virtual IEnumerable<(Point position, bool isDown)> DebugScript(bool mistakes = false) { yield break; }

    /// Press-drag-release from one point to another across a few frames, so the
    /// view's drag/move/release transitions are all observed by Update.
    protected static IEnumerable<(Point, bool)> DragStates(Point from, Point to)
    {
        yield return (from, false);
        yield return (from, true);
        // The midpoint frame gives the view one move with the button held between press and
        // release.
        yield return (new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2), true);
        yield return (to, true);
        yield return (to, false);
        yield return (to, false); // let the release be processed
    }

    /// A single press-and-release at one point.
    protected static IEnumerable<(Point, bool)> TapStates(Point at)
    {
        yield return (at, false);
        yield return (at, true);
        yield return (at, false);
        // An extra idle frame so the release edge is seen before the script ends.
        yield return (at, false);
    }

    // ---- drawing helpers -------------------------------------------------

    protected void Fill(SpriteBatch sb, Rectangle r, Color c)
    {
        Px ??= Pixel.Get(sb.GraphicsDevice);
        sb.Draw(Px, r, c);
    }

    protected void Outline(SpriteBatch sb, Rectangle r, Color c, int t = 2)
    {
        Fill(sb, new Rectangle(r.X, r.Y, r.Width, t), c);
        Fill(sb, new Rectangle(r.X, r.Bottom - t, r.Width, t), c);
        Fill(sb, new Rectangle(r.X, r.Y, t, r.Height), c);
        Fill(sb, new Rectangle(r.Right - t, r.Y, t, r.Height), c);
    }

    /// <summary>Largest aspect-preserving rect for the texture inside box.</summary>
    protected static Rectangle FitRect(Texture2D tex, Rectangle box)
    {
        // Scale so the limiting side fits. A 200x100 texture in a 100x100 box gives s = 0.5, so
        // 100x50 centred with 25 px above and below.
        float s = Math.Min((float)box.Width / tex.Width, (float)box.Height / tex.Height);
        int w = (int)(tex.Width * s), h = (int)(tex.Height * s);
        return new Rectangle(box.Center.X - w / 2, box.Center.Y - h / 2, w, h);
    }

    protected void Sprite(SpriteBatch sb, string key, Rectangle box,
        Color? tint = null, bool fit = true)
    {
        Texture2D tex = JobSprites.Get(key);
        if (tex == null)
        {
            // With no art the box is filled flat, so the view still shows a target.
            Fill(sb, box, Theme.SurfaceRaised);
            return;
        }
        sb.Draw(tex, fit ? FitRect(tex, box) : box, tint ?? Color.White);
    }

    /// <summary>Where Sprite would draw this key into box, without drawing.
    /// Lets a view publish a touch target that matches the shown art exactly.</summary>
    protected Rectangle SpriteBounds(string key, Rectangle box)
    {
        Texture2D tex = JobSprites.Get(key);
        return tex == null ? box : FitRect(tex, box);
    }

    protected void Shadow(SpriteBatch sb, Rectangle r, int offset = 6)
    {
        Fill(sb, new Rectangle(r.X + offset, r.Y + offset, r.Width, r.Height), Color.Black * 0.25f);
    }

    /// <summary>Small-scale text wrapped to the width of box, centred by
    /// default.</summary>
    protected void SmallText(SpriteBatch sb, string text, Rectangle box,
        Color color, float scale = 0.8f, bool center = true)
    {
        string[] words = text.Split(' ');
        List<string> lines = new();
        string cur = "";
        foreach (string w in words)
        {
            string test = cur.Length == 0 ? w : cur + " " + w;
            // A word is only moved down when the line already has text. One word wider than the
            // box still gets its own line and overflows.
            if (Font.MeasureString(test).X * scale > box.Width && cur.Length > 0)
            {
                lines.Add(cur);
                cur = w;
            }
            else
            {
                cur = test;
            }
        }
        if (cur.Length > 0)
        {
            lines.Add(cur);
        }

        float lh = Font.LineSpacing * scale;
        for (int i = 0; i < lines.Count; i++)
        {
            Vector2 sz = Font.MeasureString(lines[i]) * scale;
            float x = center ? box.Center.X - sz.X / 2f : box.X;
            sb.DrawString(Font, lines[i], new Vector2(x, box.Y + i * lh), color, 0f,
                Vector2.Zero, scale, SpriteEffects.None, 0f);
        }
    }

    /// <summary>Draws the shared timer bar + remaining seconds.</summary>
    protected void DrawTimer(SpriteBatch sb)
    {
        // A zero or negative Duration shows an empty bar instead of dividing by zero.
        float frac = Duration <= 0 ? 0f : (float)Math.Clamp(TimeLeft / Duration, 0, 1);
        Rectangle clockIcon = new(Area.X, Area.Y + 2, 30, 30);
        Sprite(sb, "clock", clockIcon);
        Rectangle bar = new(Area.X + 40, Area.Y + 8, Area.Width - 130, 18);
        Fill(sb, bar, Theme.Background);
        Color tone = frac > 0.5f ? Theme.Success : frac > 0.2f ? Theme.Warning : Theme.Danger;
        // Below 20% the bar blinks. (int)(Elapsed*4) changes every 0.25 s, so it is lighter for a
        // quarter second, then normal for a quarter second.
        if (frac < 0.2f && (int)(Elapsed * 4) % 2 == 0)
        {
            tone = Color.Lerp(tone, Color.White, 0.35f);
        }
        // At least 2 px is drawn, so an empty bar still shows its colour.
        Fill(sb, new Rectangle(bar.X, bar.Y, Math.Max(2, (int)(bar.Width * frac)), bar.Height), tone);
        Outline(sb, bar, Theme.TextMuted * 0.6f, 1);
        // Rounded up, so 0.3 s left reads "1s" until time runs out.
        string left = $"{Math.Ceiling(TimeLeft):0}s";
        sb.DrawString(Font, left, new Vector2(bar.Right + 12, Area.Y + 4),
            frac > 0.2f ? Theme.Text : Theme.Danger);
    }

    /// <summary>Timer bar first, then the view: parents call this, not Draw.</summary>
    public void DrawAll(SpriteBatch sb)
    {
        DrawTimer(sb);
        Draw(sb);
    }

    public abstract void Draw(SpriteBatch sb);

    /// <summary>
    /// Invariant culture keeps a '.' separator in every locale. 1250 cents gives "$12.50".
    /// </summary>
    protected static string Money(int cents)
        => "$" + (cents / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
}
