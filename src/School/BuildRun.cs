using System;
using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.School;

/// <summary>One Build generator instance. The pool is the exact
/// pieces (shuffled) plus this round's distractors; tap to pick, tap a pick
/// to unpick, Check contributes once (1 → 0.6 → 0.3 across attempts).</summary>
public sealed class BuildRun : ActivityRun
{
    public const int MaxAttempts = 3;
    private readonly Random _rng;
    private readonly double[] _scores;

    public List<string> Pool { get; private set; } = [];
    public List<int> Selected { get; } = [];

    public BuildRun(ActivityDef def, Random rng) : base(def)
    {
        _rng = rng;
        _scores = new double[def.Rounds.Count];
        Shuffle();
    }

    public override int Count => Def.Rounds.Count;
    public BuildRoundDef? Current => Finished ? null : Def.Rounds[Index];
    public int Attempts { get; private set; }
    public bool LastWrong { get; private set; }
    public bool GaveUp { get; private set; }

    public override double Percent =>
        Count == 0 ? 100 : 100.0 * _scores.Sum() / Count;

    public string Answer => Current is null ? "" : string.Join(" ", Current.Pieces);
    public string Built => string.Join(" ", Selected.Select(i => Pool[i]));

    private void Shuffle()
    {
        Selected.Clear();
        Attempts = 0;
        LastWrong = GaveUp = false;
        if (Current is null) { Pool = []; return; }
        List<string> items = Current.Pieces.Concat(Current.Extra).ToList();
        Pool = items.OrderBy(_ => _rng.Next()).ToList();
        // A shuffle that lands back on the exact answer order teaches nothing
        // (and makes the first Check trivially lucky) — swap the first and last.
        if (Current.Extra.Count == 0 && Pool.SequenceEqual(Current.Pieces) && Pool.Count > 1)
            (Pool[0], Pool[^1]) = (Pool[^1], Pool[0]);
    }

    protected override void OnAdvance() => Shuffle();

    /// <summary>
    /// Index checks guard taps on a pool replaced by Shuffle after advancing.
    /// </summary>
    public bool CanPick(int poolIndex) =>
        !Resolved && !Finished && poolIndex >= 0 && poolIndex < Pool.Count
        && !Selected.Contains(poolIndex);

    public void Pick(int poolIndex)
    {
        if (!CanPick(poolIndex)) return;
        Selected.Add(poolIndex);
        LastWrong = false;
    }

    public void Unpick(int position)
    {
        if (Resolved || position < 0 || position >= Selected.Count) return;
        Selected.RemoveAt(position);
        LastWrong = false;
    }

    public void Clear()
    {
        if (Resolved) return;
        Selected.Clear();
        LastWrong = false;
    }

    /// <summary>Returns true when the sentence is settled (right, or the third
    /// try failed). A wrong try keeps it open with LastWrong set.</summary>
    public bool Check()
    {
        if (Resolved || Finished || Selected.Count == 0) return false;
        Attempts++;
        List<string> got = Selected.Select(i => Pool[i]).ToList();
        // Comparison is by text, so duplicate words in the answer may be picked from either pool
        // slot; distractors identical to a piece count as that piece.
        if (got.Count == Current!.Pieces.Count && got.SequenceEqual(Current.Pieces))
        {
            // Scores are written once per round, since Resolved blocks further checks; three
            // rounds scored 1, 0.6 and 0.1 give a percent of about 56.7.
            _scores[Index] = Attempts == 1 ? 1 : Attempts == 2 ? 0.6 : 0.3;
            Resolved = true;
            LastWrong = false;
            return true;
        }
        LastWrong = true;
        if (Attempts >= MaxAttempts)
        {
            // Giving up still earns 0.1, so a round is never worth zero once checked, though an
            // unchecked round stays 0.
            _scores[Index] = 0.1;
            GaveUp = Resolved = true;
            return true;
        }
        return false;
    }
}
