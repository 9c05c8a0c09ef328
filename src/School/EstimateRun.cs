using System;
using System.Linq;

namespace WelneLia.Core.School;

/// <summary>Estimate — an approximate-answer activity. Each round a
/// target value appears; the player sets an estimate on the round's own scale
/// (fraction → value, snapped to the round's step) and locks it in. Scored by
/// closeness — within tolerance 1.0, within 2× 0.7, within 3× 0.4, beyond
/// 0.15 — so estimating is rewarded, never punished beyond that floor; the
/// activity percentage is the mean score.</summary>
public sealed class EstimateRun : ActivityRun
{
    private readonly double[] _scores;

    public EstimateRun(ActivityDef def) : base(def)
    {
        _scores = new double[def.Estimates.Count];
        ResetFraction();
    }

    public override int Count => Def.Estimates.Count;
    public EstimateDef? Current => Finished ? null : Def.Estimates[Index];

    /// <summary>The slider's 0..1 position; Value is this round's snap.</summary>
    public double Fraction { get; set; }

    public override double Percent =>
        Count == 0 ? 100 : 100.0 * _scores.Sum() / Count;

    /// <summary>A round's snap step: its authored step, else 1 on wide
    /// scales (span of 10 or more) and 0.1 on narrow ones.</summary>
    public double StepOf(EstimateDef e) =>
        e.Step > 0 ? e.Step : e.Max - e.Min >= 10 ? 1 : 0.1;

    /// <summary>The player's current figure: the fraction on the round's
    /// scale, rounded to its step.</summary>
    public double Value
    {
        get
        {
            EstimateDef? c = Current;
            if (c is null) return 0;
            // Fraction is public and settable, so it is clamped here rather than on assignment;
            // e.g. Min 0, Max 200, Fraction 0.37 gives 74.
            double raw = c.Min + Math.Clamp(Fraction, 0, 1) * (c.Max - c.Min);
            double step = StepOf(c);
            // Snapping happens after scaling, so the figure can sit a step beyond Max when the
            // span is not a multiple of the step.
            return Math.Round(raw / step, MidpointRounding.AwayFromZero) * step;
        }
    }

    public double Score(EstimateDef e, double value)
    {
        double d = Math.Abs(value - e.Answer);
        // A zero tolerance is floored so only an exact hit scores 1; e.g. answer 50, tolerance 5:
        // 58 is within 2× and scores 0.7, 66 scores 0.15.
        double t = Math.Max(e.Tolerance, 1e-9);
        if (d <= t) return 1;
        if (d <= 2 * t) return 0.7;
        if (d <= 3 * t) return 0.4;
        return 0.15;
    }

    /// <summary>Locks the current estimate in; returns the score it earned.</summary>
    public double Lock()
    {
        if (Resolved || Finished) return 0;
        _scores[Index] = Score(Current!, Value);
        Resolved = true;
        return _scores[Index];
    }

    /// <summary>The just-locked round's score, for the reveal screen.</summary>
    public double LastScore => Index < _scores.Length ? _scores[Index] : 0;

    private void ResetFraction() => Fraction = 0;

    protected override void OnAdvance() => ResetFraction();
}
