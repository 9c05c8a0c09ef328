/*
 * Builds and runs the P.E. mini-games. ActivityViews.Create picks a WorkView subclass from the
 * task's kind, and any kind it does not match gets a DodgeView. Each view here creates its
 * controls on its first Tick, because they are placed relative to Play. Until then Draw shows
 * nothing. Tick moves the game state along by the frame time, and TimeUp or Finish turns that
 * state into a 0–1 score through Complete. DebugScript yields pointer states that press the view's
 * own button until Done.
 */
using WelneLia.Core.Scenes.Jobs;
using WelneLia.Core.School;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.School;

/// <summary>Creates the mini-game for a P.E. activity.</summary>
public static class ActivityViews
{
    public static WorkView Create(SpriteFont font, ActivityTask task)
    {
        return task.Kind switch
        {
            ActivityKind.PaceRun => new PaceRunView(font, task),
            ActivityKind.FreeThrows => new FreeThrowView(font, task),
            ActivityKind.JumpRope => new JumpRopeView(font, task),
            _ => new DodgeView(font, task)
        };
    }
}

/// <summary>Running: keep your pace in the green zone for the whole lap.</summary>
public sealed class PaceRunView : WorkView
{
    /// <summary>
    /// Pace runs from 0 to 1. It starts below the zone, so the player has to stride up into it.
    /// </summary>
    private double _pace = 0.2;
    private double _inZone;
    private double _time;
    private const double ZoneLow = 0.45;
    private const double ZoneHigh = 0.75;
    private WelneLia.Core.UI.Button _stride;
    private bool _laidOut;
    private Rectangle _bar;

    public PaceRunView(SpriteFont font, ActivityTask task) : base(font, task) { }

    private void Layout()
    {
        _laidOut = true;
        var play = Play;
        _bar = new Rectangle(play.X + 40, play.Y + 90, play.Width - 80, 56);
        _stride = new WelneLia.Core.UI.Button(new Rectangle(play.Center.X - 140, play.Y + 210, 280, 70), "Stride!", WelneLia.Core.UI.ButtonStyle.Primary);
    }

    /// <summary>
    /// Pace drops by 0.2 per second and each stride adds 0.075, clamped to 0–1. That takes about
    /// 2.7 taps a second (0.2 / 0.075) just to hold steady.
    /// </summary>
    protected override void Tick(double dt)
    {
        if (!_laidOut) Layout();
        _pace = System.Math.Max(0, _pace - 0.2 * dt);
        if (_stride.UpdateAndCheckClicked())
        {
            _pace = System.Math.Min(1, _pace + 0.075);
            WelneLia.Core.Audio.AudioService.PlaySfx("ui_click", 0.3f);
        }
        // _time counts every tick and _inZone counts only ticks with pace inside 0.45–0.75,
        // including the edges. Their ratio becomes the score.
        _time += dt;
        if (_pace >= ZoneLow && _pace <= ZoneHigh)
            _inZone += dt;
    }

    public override System.Collections.Generic.IEnumerable<(Point, bool)> DebugScript(bool mistakes = false)
    {
        // The first yield hands back a released pointer before _stride is read. _stride only
        // exists after Layout runs on the first Tick.
        yield return (Point.Zero, false);
        while (!Done)
        {
            // The script taps only while pace is below 0.58, so it hovers near the middle of the
            // zone. With mistakes it never taps, and pace decays to 0.
            if (!mistakes && _pace < 0.58)
                foreach (var s in TapStates(_stride.Bounds.Center)) yield return s;
            else
                yield return (Point.Zero, false);
        }
    }

    protected override void TimeUp()
    {
        // The score is the share of elapsed time spent in the zone, for example 30 of 40 seconds
        // gives 0.75. If no time has passed the score is 0, so it never divides by zero.
        var pct = _time <= 0 ? 0 : _inZone / _time;
        Complete(pct, $"You stayed in the zone for {_inZone:0} of {_time:0} seconds.");
    }

    public override void Draw(SpriteBatch sb)
    {
        if (!_laidOut) return;
        // The zone is drawn from 45% to 75% of the bar's width. On a 600 px bar that is x + 270,
        // 180 px wide.
        Fill(sb, _bar, WelneLia.Core.UI.Theme.Background);
        // Zone.
        var zone = new Rectangle(_bar.X + (int)(_bar.Width * ZoneLow), _bar.Y, (int)(_bar.Width * (ZoneHigh - ZoneLow)), _bar.Height);
        Fill(sb, zone, WelneLia.Core.UI.Theme.Success * 0.55f);
        Outline(sb, _bar, WelneLia.Core.UI.Theme.TextMuted * 0.7f, 2);
        // Pace marker.
        var onX = _bar.X + (int)(_bar.Width * _pace);
        var inZone = _pace >= ZoneLow && _pace <= ZoneHigh;
        Fill(sb, new Rectangle(onX - 4, _bar.Y - 10, 8, _bar.Height + 20), inZone ? WelneLia.Core.UI.Theme.Success : WelneLia.Core.UI.Theme.Warning);
        SmallText(sb, "Heart rate zone", new Rectangle(zone.X - 40, _bar.Bottom + 8, zone.Width + 80, 22), WelneLia.Core.UI.Theme.Success, center: true);
        SmallText(sb, "Too slow", new Rectangle(_bar.X, _bar.Bottom + 8, 120, 22), WelneLia.Core.UI.Theme.TextMuted);
        SmallText(sb, "Too fast", new Rectangle(_bar.Right - 120, _bar.Bottom + 8, 120, 22), WelneLia.Core.UI.Theme.Danger);

        _stride.Draw(sb, Font);

        // Runner token sliding over time.
        var prog = (int)((_bar.Width - 40) * System.Math.Min(1, _time / System.Math.Max(1, Duration)));
        Fill(sb, new Rectangle(_bar.X + prog, _bar.Y - 60, 24, 44), inZone ? WelneLia.Core.UI.Theme.Accent : WelneLia.Core.UI.Theme.TextMuted);
        Fill(sb, new Rectangle(_bar.X + prog + 4, _bar.Y - 78, 16, 16), Color.White);
    }
}

/// <summary>Free throws: five shots, each timed against a moving marker.</summary>
public sealed class FreeThrowView : WorkView
{
    /// <summary>
    /// The zone is 0.2 wide and centred, so a shot scores when the marker is between 0.4 and 0.6
    /// inclusive.
    /// </summary>
    private const int Shots = 5;
    private int _shot;
    private int _made;
    private double _t;
    private double ZoneStart => 0.5 - ZoneWidth / 2;
    private static double ZoneWidth => 0.2;
    private double _pos = 0.5;
    private WelneLia.Core.UI.Button _shoot;
    private bool _laidOut;
    private Rectangle _bar;
    private double _flashTime;
    private string _flash = "";

    public FreeThrowView(SpriteFont font, ActivityTask task) : base(font, task) { }

    private void Layout()
    {
        _laidOut = true;
        var play = Play;
        _bar = new Rectangle(play.X + 40, play.Y + 110, play.Width - 80, 50);
        _shoot = new WelneLia.Core.UI.Button(new Rectangle(play.Center.X - 130, play.Y + 230, 260, 64), "Shoot!", WelneLia.Core.UI.ButtonStyle.Primary);
    }

    protected override void Tick(double dt)
    {
        if (!_laidOut) Layout();
        if (_flashTime > 0) _flashTime -= dt;
        // The marker speeds up with each shot taken, from 0.9 on the first shot to 2.1 on the
        // fifth.
        _t += dt * (0.9 + 0.3 * _shot);
        // A triangle wave with period 2 makes the marker sweep 0→1→0. For example, _t 1.3 gives
        // phase 1.3 and position 0.7.
        var phase = _t % 2.0;
        _pos = phase < 1 ? phase : 2 - phase;

        // Clicks after the fifth shot are ignored. The fifth shot schedules Finish after 0.9 s, so
        // its flash can still show.
        if (_shoot.UpdateAndCheckClicked() && _shot < Shots)
        {
            var good = _pos >= ZoneStart && _pos <= ZoneStart + ZoneWidth;
            _shot++;
            if (good) _made++;
            _flash = good ? "Swish!" : "Missed";
            _flashTime = 0.8;
            WelneLia.Core.Audio.AudioService.PlaySfx(good ? "success" : "fail", 0.5f);
            if (_shot >= Shots)
                FinishSoon(0.9);
        }
    }

    public override System.Collections.Generic.IEnumerable<(Point, bool)> DebugScript(bool mistakes = false)
    {
        yield return (Point.Zero, false);
        while (!Done)
        {
            // The clean script shoots only 0.03 inside each edge of the zone, leaving room for the
            // marker to move before the tap lands. In mistakes mode it fires at positions below
            // 0.05, which is outside the zone, so every shot misses.
            var good = !mistakes && _pos >= ZoneStart + 0.03 && _pos <= ZoneStart + ZoneWidth - 0.03;
            if (_shot < Shots && (good || mistakes && _pos < 0.05))
                foreach (var s in TapStates(_shoot.Bounds.Center)) yield return s;
            else
                yield return (Point.Zero, false);
        }
    }

    protected override void Finish()
    {
        // The score is the fraction made, for example 3 of 5 gives 0.6. TimeUp gives the same
        // score with a different message.
        Complete((double)_made / Shots, $"{_made} of {Shots} shots went in.");
    }

    protected override void TimeUp()
    {
        Complete((double)_made / Shots, $"Time ran out. {_made} of {Shots} shots went in.");
    }

    public override void Draw(SpriteBatch sb)
    {
        if (!_laidOut) return;
        Fill(sb, _bar, WelneLia.Core.UI.Theme.Background);
        var zone = new Rectangle(_bar.X + (int)(_bar.Width * ZoneStart), _bar.Y, (int)(_bar.Width * ZoneWidth), _bar.Height);
        Fill(sb, zone, WelneLia.Core.UI.Theme.Success * 0.6f);
        Outline(sb, _bar, WelneLia.Core.UI.Theme.TextMuted * 0.7f, 2);
        var onX = _bar.X + (int)(_bar.Width * _pos);
        Fill(sb, new Rectangle(onX - 4, _bar.Y - 10, 8, _bar.Height + 20), Color.White);
        // The shot number is capped at Shots, so after the last shot the label reads "Shot 5 of 5"
        // instead of 6.
        SmallText(sb, $"Shot {System.Math.Min(_shot + 1, Shots)} of {Shots}     Made {_made}", new Rectangle(_bar.X, _bar.Y - 54, _bar.Width, 24), WelneLia.Core.UI.Theme.Text, 1f, center: true);
        if (_flashTime > 0)
            SmallText(sb, _flash, new Rectangle(_bar.X, _bar.Bottom + 14, _bar.Width, 28), _flash == "Swish!" ? WelneLia.Core.UI.Theme.Success : WelneLia.Core.UI.Theme.Danger, 1.1f, center: true);
        _shoot.Draw(sb, Font);
        // Shot tracker squares.
        for (var i = 0; i < Shots; i++)
        {
            // The first _made taken squares are green and the rest of the taken ones red, so the
            // squares show the tally, not the order of makes. Squares are laid out right to left,
            // 30 px apart.
            var col = i < _shot ? (i < _made ? WelneLia.Core.UI.Theme.Success : WelneLia.Core.UI.Theme.Danger) : WelneLia.Core.UI.Theme.SurfaceRaised;
            Fill(sb, new Rectangle(_bar.Right - 40 - i * 30, _bar.Y - 44, 20, 20), col);
        }
    }
}
