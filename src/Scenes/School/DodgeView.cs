/*
 * Runs a three-lane dodging game. A fixed set of balls appears on a timetable and falls at each
 * ball's own speed, and a ball counts as a hit when it reaches the player's row in the player's
 * lane. Tick lays out the field on first use, moves the player on a tap, advances and retires
 * balls, and finishes once every ball is gone. Draw reads the same state, and the score is the
 * share of balls that did not hit.
 */
using WelneLia.Core.Audio;
using WelneLia.Core.School;
using WelneLia.Core.Scenes.Jobs;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.School;

/// <summary>
/// Balls roll down the lanes in a steady lottery between the lanes. Stand clear of them.
/// </summary>
public sealed class DodgeView : WorkView
{
    /// <summary>
    /// Live turns on once Elapsed reaches SpawnAt. Gone is set on a hit or after the ball passes
    /// the bottom, and a gone ball is skipped from then on.
    /// </summary>
    private sealed class Ball { public int Lane; public double Y; public double Speed; public double SpawnAt; public bool Live; public bool Gone; }

    private readonly List<Ball> _balls = new();
    private int _lane = 1;
    private int _hits;
    private double _flashTime;
    private bool _laidOut;
    private Rectangle _field;

    public DodgeView(SpriteFont font, ActivityTask task) : base(font, task)
    {
        // The fixed seed gives every run the same lanes, speeds and spawn times. Ball i falls at
        // 230 to 309 plus 6i pixels per second and appears 1.5 s after the ball before it, plus up
        // to 0.5 s, so ball 0 appears between 0.8 and 1.3 s.
        var rng = new System.Random(11);
        for (int i = 0; i < 14; i++)
            _balls.Add(new Ball { Lane = rng.Next(3), Speed = 230 + rng.Next(80) + i * 6, SpawnAt = 0.8 + i * 1.5 + rng.NextDouble() * 0.5 });
    }

    private void Layout()
    {
        _laidOut = true;
        Rectangle p = Play;
        _field = new Rectangle(p.X + 140, p.Y + 4, p.Width - 280, p.Height - 8);
    }

    private int LaneW => _field.Width / 3;
    private int PlayerY => _field.Bottom - 50;

    protected override void Tick(double dt)
    {
        if (!_laidOut) Layout();
        if (_flashTime > 0) _flashTime -= dt;
        // The clamp covers the pixels left over by LaneW's integer division: a width of 301 gives
        // LaneW 100, and a tap 300 px in computes lane 3, which is clamped to 2.
        if (Pressed && _field.Contains(Pointer)) _lane = System.Math.Clamp((Pointer.X - _field.X) / LaneW, 0, 2);

        foreach (var b in _balls)
        {
            if (b.Gone) continue;
            if (!b.Live) { if (Elapsed < b.SpawnAt) continue; b.Live = true; b.Y = _field.Y; }
            b.Y += b.Speed * dt;
            // A hit needs the ball within 34 px of PlayerY in the current lane. This is checked
            // every frame, so stepping into a lane while a ball is in that band also counts as a
            // hit.
            if (b.Lane == _lane && System.Math.Abs(b.Y - PlayerY) < 34)
            {
                b.Gone = true; _hits++; _flashTime = 0.5;
                AudioService.PlaySfx("fail", 0.4f);
            }
            else if (b.Y > _field.Bottom) b.Gone = true;
        }
        if (_balls.All(b => b.Gone)) FinishSoon(0.4);
    }

    public override IEnumerable<(Point, bool)> DebugScript(bool mistakes = false)
    {
        yield return (Point.Zero, false);
        while (!Done)
        {
            // The first ball coming within reach, that is not already beside us.
            var incoming = _balls.Where(b => b.Live && !b.Gone && b.Y < PlayerY - 60).OrderByDescending(b => b.Y).FirstOrDefault();
            int want = mistakes ? (incoming?.Lane ?? _lane)
                              : (!Threatened(_lane) ? _lane : Enumerable.Range(0, 3).OrderBy(l => System.Math.Abs(l - _lane)).FirstOrDefault(l => !Threatened(l), _lane));
            if (want != _lane) foreach (var s in TapStates(new Point(_field.X + want * LaneW + LaneW / 2, _field.Center.Y))) yield return s;
            else yield return (Point.Zero, false);
        }
    }

    /// <summary>
    /// Every ball weighs the same, so 3 hits out of 14 give 1 - 3/14, about 0.79.
    /// </summary>
    private double Fraction() => 1 - _hits / (double)_balls.Count;

    protected override void Finish()
    {
        double f = Fraction();
        Complete(f, _hits == 0 ? "You dodged every ball." : $"You were hit {_hits} time{(_hits == 1 ? "" : "s")}.");
    }

    /// <summary>
    /// Balls that have not arrived yet count as dodged.
    /// </summary>
    protected override void TimeUp() => Finish();

    private bool Threatened(int lane) => _balls.Any(b => b.Live && !b.Gone && b.Lane == lane && b.Y > PlayerY - 330 && b.Y < PlayerY + 40);

    public override void Draw(SpriteBatch sb)
    {
        if (!_laidOut) return;
        Fill(sb, _field, Theme.Background);
        for (int i = 1; i < 3; i++) Fill(sb, new Rectangle(_field.X + i * LaneW - 1, _field.Y, 2, _field.Height), Theme.TextMuted * 0.4f);
        Outline(sb, new Rectangle(_field.X + _lane * LaneW, _field.Y, LaneW, _field.Height), Theme.Accent * 0.5f, 2);

        foreach (var b in _balls.Where(b => b.Live && !b.Gone))
            Fill(sb, new Rectangle(_field.X + b.Lane * LaneW + LaneW / 2 - 18, (int)b.Y - 18, 36, 36), new Color(220, 80, 70));

        int px = _field.X + _lane * LaneW + LaneW / 2;
        Fill(sb, new Rectangle(px - 18, PlayerY - 28, 36, 56), _flashTime > 0 ? Theme.Danger : Theme.Accent);
        Fill(sb, new Rectangle(px - 11, PlayerY - 50, 22, 22), Color.White);

        int left = _balls.Count(b => !b.Gone);
        SmallText(sb, $"Balls left {left}", new Rectangle(_field.X - 130, _field.Y + 8, 120, 24), Theme.TextMuted, 0.9f);
        SmallText(sb, $"Hits {_hits}", new Rectangle(_field.Right + 10, _field.Y + 8, 120, 24), _hits > 0 ? Theme.Danger : Theme.TextMuted, 0.9f);
    }
}
