using WelneLia.Core.Audio;
using WelneLia.Core.School;
using WelneLia.Core.Scenes.Jobs;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.Scenes.School;

/// <summary>
/// Turn the rope once a cycle; jump while it is at your feet to clear it. The turning
/// speed gently increases.
/// </summary>
public sealed class JumpRopeView : WorkView
{
    private const int Passes = 12;
    private double _cycle;
    private double _airborne;
    private int _passed;
    private int _cleared;
    private double _prevPhase;
    private double _flashTime;
    private string _flash = "";
    private Button _jump = null!;
    private bool _laidOut;
    private const double Air = 0.42;

    public JumpRopeView(SpriteFont font, ActivityTask task) : base(font, task) { }

    /// <summary>One turn of the rope, in seconds.</summary>
    private double Period => System.Math.Max(0.75, 1.25 - 0.04 * _passed);

    private void Layout()
    {
        _laidOut = true;
        Rectangle f = Play;
        _jump = new Button(new Rectangle(f.Center.X - 130, f.Bottom - 80, 260, 64), "Jump!", ButtonStyle.Primary);
    }

    protected override void Tick(double dt)
    {
        if (!_laidOut) Layout();
        if (_flashTime > 0) _flashTime -= dt;
        if (_airborne > 0) _airborne -= dt;
        // A jump only starts from the ground, so clicks while airborne are ignored and cannot
        // extend the air time.
        if (_jump.UpdateAndCheckClicked() && _airborne <= 0) { _airborne = Air; AudioService.PlaySfx("ui_click", 0.3f); }

        // The phase is sampled before advancing the clock so that a crossing of 0.5 within this
        // tick is caught once; _prevPhase is set but not read here.
        double before = _prevPhase = Phase;
        _cycle += dt;
        if (before < 0.5 && Phase >= 0.5)
        {
            _passed++;
            // A pass counts as cleared only if the jump is still running at the instant the rope
            // reaches the feet; with Air at 0.42 s the jump must begin less than 0.42 s before.
            bool cleared = _airborne > 0;
            if (cleared) _cleared++;
            _flash = cleared ? "Clear!" : "Tripped";
            _flashTime = 0.5;
            AudioService.PlaySfx(cleared ? "success" : "fail", 0.4f);
        }
        // Wrapping by subtracting one period rather than resetting to zero keeps the overshoot, so
        // turns do not drift. Period shrinks as _passed grows, so the wrap uses the already faster
        // turn.
        if (Phase >= 1) _cycle -= Period;
        if (_passed >= Passes) FinishSoon(0.5);
    }

    /// <summary>0..1 position of the rope over a turn. 0.5 is when it passes under your feet.</summary>
    private double Phase => _cycle / Period;

    public override IEnumerable<(Point, bool)> DebugScript(bool mistakes = false)
    {
        yield return (Point.Zero, false);
        while (!Done)
        {
            // The rope passes your feet half way through each turn. Jump just before it gets there.
            double untilFeet = (0.5 - Phase) * Period;
            // Tapping 0.05 to 0.2 s before the rope arrives lands well inside the 0.42 s air
            // window.
            if (!mistakes && untilFeet is > 0.05 and < 0.2)
                foreach (var s in TapStates(_jump.Bounds.Center)) yield return s;
            else yield return (Point.Zero, false);
        }
    }

    protected override void Finish() => Complete(_cleared / (double)Passes, $"You cleared the rope {_cleared} of {Passes} times.");
    /// <summary>
    /// Dividing by the larger of Passes and _passed keeps the fraction at most 1 even if more
    /// passes were counted than planned.
    /// </summary>
    protected override void TimeUp() => Complete(_cleared / (double)System.Math.Max(Passes, _passed), $"Time ran out. You cleared the rope {_cleared} times.");

    public override void Draw(SpriteBatch sb)
    {
        if (!_laidOut) return;
        Rectangle a = Play;
        int groundY = a.Y + 200;
        Fill(sb, new Rectangle(a.X + 60, groundY + 40, a.Width - 120, 6), Theme.TextMuted);

        int cx = a.Center.X;
        // The lift follows half a sine over the jump, rising to 70 pixels at mid-air and back to
        // zero on landing.
        int lift = _airborne > 0 ? (int)(System.Math.Sin((1 - _airborne / Air) * System.Math.PI) * 70) : 0;
        Rectangle body = new Rectangle(cx - 18, groundY - 40 - lift, 36, 80);
        Fill(sb, body, Theme.Accent);
        Fill(sb, new Rectangle(body.X + 6, body.Y - 24, 24, 24), Color.White);

        // The rope sweeps in an arc. At the bottom of the arc it is at ground level.
        double swing = System.Math.Cos(Phase * System.Math.PI * 2);
        const int segments = 28;
        for (int i = 0; i <= segments; i++)
        {
            double u = i / (double)segments * 2 - 1;
            int x = cx + (int)(u * 150);
            // The 1 - u*u factor pins both rope ends at the hands while the middle swings 110
            // pixels; swing of -1 at phase 0.5 puts the middle below the ground line.
            int y = groundY + 10 - (int)(swing * 110 * (1 - u * u));
            Fill(sb, new Rectangle(x - 3, y - 3, 6, 6), new Color(230, 190, 90));
        }

        SmallText(sb, $"Passes {_passed} of {Passes}     Cleared {_cleared}", new Rectangle(a.X, a.Y + 6, a.Width, 24), Theme.Text, 1f, true);
        if (_flashTime > 0) SmallText(sb, _flash, new Rectangle(a.X, a.Y + 40, a.Width, 28), _flash == "Clear!" ? Theme.Success : Theme.Danger, 1.1f, true);
        _jump.Draw(sb, Font);
    }
}
