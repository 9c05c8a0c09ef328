using System;
using System.Linq;

namespace WelneLia.Core.School;

/// <summary>A Scenario/Choices straight pass: step choices
/// accumulate toward a fixed best, so there is no failing. The percent is
/// the share of that best.</summary>
public sealed class ScenarioRun : ActivityRun
{
    private readonly int _best;

    public ScenarioRun(ActivityDef def) : base(def) =>
        _best = def.Steps.Sum(s => s.Options.Max(o => o.Points));

    public override int Count => Def.Steps.Count;
    public ScenarioStepDef? Current => Finished ? null : Def.Steps[Index];
    public int Points { get; private set; }
    public int BestPoints => _best;
    public int Chosen { get; private set; } = -1;

    /// <summary>
    /// Clamped because option points are added as authored and may be negative or exceed a step's
    /// maximum only through the total.
    /// </summary>
    public override double Percent =>
        _best > 0 ? Math.Clamp(100.0 * Points / _best, 0, 100) : 100;

    public void Choose(int option)
    {
        if (Resolved || Finished || option < 0 || option >= Current!.Options.Count) return;
        Chosen = option;
        Points += Current.Options[option].Points;
        Resolved = true;
    }

    protected override void OnAdvance() => Chosen = -1;
}
