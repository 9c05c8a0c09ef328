namespace WelneLia.Core.Driving;

/// <summary>
/// The examiner's score sheet: 100 points less each mistake's deduction. An automatic-fail mistake
/// or a test not finished fails whatever the score.
/// </summary>
public sealed class RoadTestSheet
{
    readonly DrivingRules _rules;
    readonly List<ViolationDef> _marks = new();

    public RoadTestSheet(DrivingRules rules) => _rules = rules;

    public int Score { get; private set; } = 100;
    public bool AutoFailed { get; private set; }
    public bool Abandoned { get; private set; }
    public bool Passed => !AutoFailed && !Abandoned && Score >= _rules.RoadTestPassScore;

    /// <summary>Marks a mistake down by its violation code; unknown codes are ignored.</summary>
    public void Mark(string code)
    {
        var def = _rules.Violation(code);
        if (def == null) return;
        _marks.Add(def);
        Score = Math.Max(0, Score - def.Deduction);
        if (def.AutoFail) AutoFailed = true;
    }

    /// <summary>The test ended before the examiner finished it.</summary>
    public void Abandon() => Abandoned = true;

    /// <summary>The examiner's notes, one line per mistake.</summary>
    public IEnumerable<string> Report()
    {
        if (_marks.Count == 0 && !Abandoned)
            yield return "No mistakes marked.";
        foreach (var m in _marks)
            yield return (m.AutoFail ? $"{m.Label}: automatic fail. " : $"{m.Label}: -{m.Deduction}. ") + m.Rule;
        if (Abandoned)
            yield return "The test was not finished.";
    }
}
