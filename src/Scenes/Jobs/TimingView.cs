/*
 * A timing minigame view in which a marker sweeps along a bar and the player tries to stop it
 * inside the task's zone. On its first Tick the view lays out the bar and the stop button from
 * Play. Each Tick then works out the marker position from elapsed time, so the marker runs 0 to 1
 * and back again. Clicking the button or pressing Space scores that position through the task and
 * completes the view, and timing out completes it with zero. Draw shows nothing until that first
 * layout has happened.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Jobs;

namespace WelneLia.Core.Scenes.Jobs;

// ------------------------------------------------------------- timing ---

/// <summary>A marker sweeps back and forth; the player stops it inside the
/// green zone.</summary>
public sealed class TimingView : WorkView
{
    private readonly TimingTask _t;
    /// <summary>
    /// Written every Tick and read by StopNow, Draw and DebugScript, so all three see the same
    /// frame's position.
    /// </summary>
    private double _pos;                  // 0..1 along the bar
    private UI.Button _stop;
    private bool _laidOut;
    private Rectangle _bar;

    public TimingView(SpriteFont font, TimingTask task) : base(font, task) { _t = task; }

    private void Layout()
    {
        _laidOut = true;
        Rectangle p = Play;
        _bar = new Rectangle(p.X + 40, p.Y + 120, p.Width - 80, 54);
        _stop = new UI.Button(new Rectangle(p.Center.X - 130, p.Y + 230, 260, 60), "Stop!", UI.ButtonStyle.Primary);
    }

    protected override void Tick(double dt)
    {
        if (!_laidOut) Layout();
        // Elapsed 0.75 at CyclesPerSecond 2 gives 1.5 mod 2 = 1.5, so _pos is 0.5 on the return
        // sweep; one cycle is one pass across the bar.
        double t = Elapsed * _t.CyclesPerSecond % 2.0;
        _pos = t < 1 ? t : 2 - t;        // ping-pong
        bool keyStop = Keyboard.GetState().IsKeyDown(Keys.Space);
        // Space is read as held state, so it stops the marker on the first Tick it is down.
        if (_stop.UpdateAndCheckClicked() || keyStop) StopNow();
    }

    // Stop just inside the golden zone; for the mistakes route, stop at the
    // raw end of the bar instead.
    public override System.Collections.Generic.IEnumerable<(Point position, bool isDown)>
        DebugScript(bool mistakes = false)
    {
        yield return (Point.Zero, false);
        while (!Done)
        {
            // The 0.02 margin makes the scripted tap land just inside the zone edges rather than
            // on them.
            bool inGold = !mistakes
                && _pos >= _t.ZoneStart + 0.02 && _pos <= _t.ZoneEnd - 0.02;
            if (mistakes ? _pos < 0.05 : inGold)
                foreach (var s in TapStates(_stop.Bounds.Center)) yield return s;
            else yield return (Point.Zero, false);
        }
    }

    private void StopNow()
    {
        double score = _t.Score(_pos);
        // The score is passed on unchanged; 0.99 only chooses the message.
        Complete(score, score >= 0.99 ? "Perfect timing." : "Off the mark. Watch the green zone and stop as the marker enters it.");
    }

    protected override void TimeUp() => Complete(0, "You waited too long and it burnt.");

    public override void Draw(SpriteBatch sb)
    {
        if (!_laidOut) return;
        Rectangle track = new(_bar.X - 10, _bar.Y - 6, _bar.Width + 20, _bar.Height + 12);
        Fill(sb, track, new Color(214, 160, 40));                 // burnt frame
        Fill(sb, _bar, new Color(236, 190, 70));                  // raw
        // With a 400 px bar, ZoneStart 0.4 and ZoneEnd 0.6, the zone starts 160 px in and is 80 px
        // wide.
        Rectangle zone = new(_bar.X + (int)(_bar.Width * _t.ZoneStart), _bar.Y,
                             (int)(_bar.Width * (_t.ZoneEnd - _t.ZoneStart)), _bar.Height);
        Fill(sb, zone, UI.Theme.Success * 0.85f);
        Outline(sb, zone, Color.White * 0.8f, 2);
        SmallText(sb, "Golden", new Rectangle(zone.X - 20, _bar.Bottom + 10, zone.Width + 40, 22), UI.Theme.Success, 0.9f, center: true);
        SmallText(sb, "Raw", new Rectangle(_bar.X, _bar.Bottom + 10, 80, 22), UI.Theme.TextMuted, 0.9f);
        SmallText(sb, "Burnt", new Rectangle(_bar.Right - 80, _bar.Bottom + 10, 80, 22), UI.Theme.Danger, 0.9f);
        // slider/basket
        int mx = _bar.X + (int)(_bar.Width * _pos);
        Sprite(sb, "fry_basket", new Rectangle(mx - 40, _bar.Y - 90, 80, 80), null, fit: true);
        Fill(sb, new Rectangle(mx - 2, _bar.Y - 10, 4, _bar.Height + 20), Color.White);
        _stop.Draw(sb, Font);
        SmallText(sb, "Space also stops it", new Rectangle(Play.Center.X - 100, Play.Y + 296, 200, 20), UI.Theme.TextMuted, 0.75f, center: true);
    }
}
