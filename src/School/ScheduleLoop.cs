using System;
using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.School;

/// <summary>How a class day's checkpoint is played.</summary>
public enum CheckFormat { Quiz, RapidFire, Memory, Battle, Practical, Activity }

/// <summary>Which generator format drives a class day's checkpoint.</summary>
public static class CheckFormats
{
    /// <summary>The format of a class day's checkpoint. PE is always an
    /// Activity; every fourth lesson (zero-based index 3, 7, 11, 15) is a
    /// Battle; a lesson with a playable authored activity is Practical.
    /// Otherwise lesson, day and period pick Quiz, RapidFire or Memory, and a
    /// RapidFire or Memory that cannot be built falls back to Quiz.</summary>
    public static CheckFormat For(string classId, int level, int lessonIndex,
        int day, int period)
    {
        if (classId == "pe") return CheckFormat.Activity;
        if (lessonIndex >= 0 && lessonIndex % 4 == 3) return CheckFormat.Battle;
        ActivityDef? act = ClassCatalog.Activity(classId, level, lessonIndex);
        // A fixed seed makes the check repeatable; only whether a run can be built matters here,
        // not its order.
        if (act is not null && ActivityRun.Create(act, new Random(1)) is not null)
            return CheckFormat.Practical;
        // A floor miss falls back to Quiz, never to a half-built card.
        CheckFormat c = ((((lessonIndex + day + period) % 4) + 4) % 4)
            switch { 3 => CheckFormat.Memory, 1 => CheckFormat.RapidFire, _ => CheckFormat.Quiz };
        if (c == CheckFormat.RapidFire
            && RapidFireRun.Build(classId, level, lessonIndex, RapidFireRun.Statements,
                new Random(1)) is null) return CheckFormat.Quiz;
        if (c == CheckFormat.Memory
            && MemoryGame.Build(classId, level, lessonIndex,
                new Random(1)) is null) return CheckFormat.Quiz;
        return c;
    }
}

/// <summary>One RapidFire run. Items are true/false claims
/// ("is the answer: 14?" — yes/no), at least 4 and at most the requested
/// count per run. There is no fail gate, every item resolves.
/// Percent = correct/total, each item's verdict shown after answering.</summary>
public sealed class RapidFireRun
{
    public const int Statements = 6;
    public const int MinStatements = 4;

    /// <summary>One statement: the claim shown on screen, whether it is
    /// the true answer, and the explanation shown after answering.</summary>
    public sealed record Item(string Text, bool IsTrue, string Explain);

    /// <summary>Builds a run from the lesson's covered choice questions:
    /// each question's prompt paired with either its correct option or a
    /// randomly chosen authored wrong option — true half the time at even
    /// indices, two-thirds of the time at odd ones. Null when fewer than
    /// MinStatements choice questions exist for the lesson.</summary>
    public static RapidFireRun? Build(string classId, int level, int lesson,
        int count, Random rng)
    {
        List<SchoolQuestion> picks = Difficulty.Covered(classId, level, lesson, rng, false)
            .Where(q => q.Type == "choice").Take(count).ToList();
        if (picks.Count < MinStatements) return null;
        var items = new List<Item>();
        for (int n = 0; n < picks.Count; n++)
        {
            SchoolQuestion q = picks[n];
            (string Text, int Idx) wrong = q.Options.Select((o, idx) => (Text: o, Idx: idx))
                .Where(t => t.Idx != q.Correct).OrderBy(_ => rng.Next()).First();
            // Alternating odds keep true claims slightly more common overall, so answering always
            // one way does not score a clean half.
            bool isTrue = n % 2 == 0 ? rng.Next(2) == 0 : rng.Next(3) != 0;
            items.Add(new Item(q.Prompt + "\nAnswer: "
                + (isTrue ? q.Options[q.Correct] : wrong.Text),
                isTrue, q.Options[q.Correct] + ". " + q.Explain));
        }
        return new RapidFireRun(items);
    }

    private RapidFireRun(IReadOnlyList<Item> items) => Items = items;
    public IReadOnlyList<Item> Items { get; }
    public int Index { get; private set; }
    public int CorrectCount { get; private set; }
    /// <summary>Null while unanswered; true/false for the shown item.</summary>
    public bool? LastCorrect { get; private set; }
    public bool Finished => Index >= Items.Count;
    public Item? Current => Finished ? null : Items[Index];
    /// <summary>correct/total (0..100 — the lesson's logged percent).</summary>
    public double Percent => Items.Count == 0 ? 100 : 100.0 * CorrectCount / Items.Count;

    /// <summary>Answers the shown item; ignored once it has been answered.</summary>
    public void Answer(bool saidTrue)
    {
        if (Finished || LastCorrect is not null) return;
        Resolve(saidTrue == Items[Index].IsTrue);
    }

    /// <summary>Records the outcome of the shown claim.</summary>
    private void Resolve(bool correct)
    {
        LastCorrect = correct;
        if (correct) CorrectCount++;
    }

    /// <summary>Advances past a verdict. A call while unanswered does
    /// nothing (Answer is the only path there).</summary>
    public void Next()
    {
        if (LastCorrect is null) return;
        Index++;
        LastCorrect = null;
    }
}

/// <summary>A Memory run: face-down pairs, at most two cards open
/// at a time. Pairs come from the lesson's covered match questions, shuffled.
/// A matched pair stays face up; a mismatch stays open until cleared. Turns
/// count each pair turned; a board finished in the fewest turns reports 100,
/// and every extra turn lowers it.</summary>
public sealed class MemoryGame
{
    /// <summary>The most pairs a board is built with.</summary>
    public const int PairCount = 6;
    public const int MinPairs = 4;

    public sealed record Card(string Text, int Pair);

    public IReadOnlyList<Card> Cards { get; }
    public IReadOnlyList<bool> Matched => _matched;
    public int Turns { get; private set; }
    public int First { get; private set; } = -1;
    public int Second { get; private set; } = -1;

    /// <summary>Builds the board from the lesson's covered match questions:
    /// the questions' own pairs, deduped by either side (first one wins),
    /// pairs with both sides equal dropped, at most PairCount taken and the
    /// cards shuffled. Null when fewer than MinPairs pairs exist.</summary>
    public static MemoryGame? Build(string classId, int level, int lesson,
        Random rng)
    {
        List<(string A, string B)> pairs = Difficulty.Covered(classId, level, lesson, rng, false)
            .Where(q => q.Type == "match")
            .SelectMany(q => q.Pairs)
            .GroupBy(p => p[0])
            .Select(g => g.First())
            .GroupBy(p => p[1])
            .Select(g => g.First())
            .Where(p => p[0] != p[1])
            .Take(PairCount)
            .Select(p => (A: p[0], B: p[1]))
            .ToList();
        if (pairs.Count < MinPairs) return null;
        var cards = new List<Card>();
        for (int i = 0; i < pairs.Count; i++)
        {
            cards.Add(new Card(pairs[i].A, i));
            cards.Add(new Card(pairs[i].B, i));
        }
        // Pair numbers come from the pre-shuffle order, so only matching pair values identify
        // partners.
        return new MemoryGame(cards.OrderBy(_ => rng.Next()).ToList());
    }

    private MemoryGame(IReadOnlyList<Card> cards)
    {
        Cards = cards;
        _matched = new bool[cards.Count];
    }

    public int Pairs => Cards.Count / 2;
    public bool Done => _matched.All(m => m);
    public bool Mismatch => Second >= 0 && Cards[First].Pair != Cards[Second].Pair;
    /// <summary>A perfect board is 100; each turn beyond the pair count costs
    /// 12, never below 30.</summary>
    public double Percent => Math.Max(30, 100 - 12 * Math.Max(0, Turns - Pairs));

    public bool IsFaceUp(int i) => _matched[i] || i == First || i == Second;

    /// <summary>Flips card i; false when matched, already up, or two are up.</summary>
    public bool Flip(int i)
    {
        // Flipping is blocked while a mismatch is open; the caller must ClearMismatch before the
        // next turn.
        if (i < 0 || i >= Cards.Count || _matched[i] || i == First || Second >= 0)
            return false;
        if (First < 0) { First = i; return true; }
        Second = i;
        Turns++;
        // A match is cleared at once, so only a mismatch leaves Second set.
        if (Cards[First].Pair == Cards[Second].Pair)
        {
            _matched[First] = _matched[Second] = true;
            First = -1;
            Second = -1;
        }
        return true;
    }

    /// <summary>Hides a mismatched pair; no-op otherwise.</summary>
    public void ClearMismatch()
    {
        if (Mismatch) { First = -1; Second = -1; }
    }

    private readonly bool[] _matched;
}

/// <summary>A Battle run: a right answer damages the boss, a
/// wrong one costs a life; the fight ends when the boss falls, the lives
/// run out or the questions do. The lesson's percent is correct over asked
/// (at least five), so a lesson is never failed outright.</summary>
public sealed class BattleRun
{
    public const int BossHp = 5;
    public const int Lives = 3;
    public const int Questions = 8;

    public BattleRun(IEnumerable<SchoolQuestion> questions, Random rng) =>
        Quiz = new QuizRun(questions, rng);

    public QuizRun Quiz { get; }
    public int Hp { get; private set; } = BossHp;
    public int LivesLeft { get; private set; } = Lives;
    public bool Won => Hp <= 0;
    public bool Over => Won || LivesLeft <= 0 || Quiz.Finished;
    public int Correct { get; private set; }
    public int Asked { get; private set; }

    /// <summary>
    /// Dividing by at least five keeps a fight won in few answers from scoring a full 100 on a tiny
    /// sample; 3 right of 3 asked gives 60.
    /// </summary>
    public double Percent => Asked == 0 ? 0
        : 100.0 * Correct / Math.Max(5, Asked);

    private int _counted;

    /// <summary>Resolves the session's verdict onto the fight once (called
    /// after each QuizRun.Settle); never outside a shown question.</summary>
    public void Settle()
    {
        QuestionSession? q = Quiz.Current;
        // _counted stores the next unsettled question index, so repeated Settle calls on the same
        // submitted question count it only once.
        if (q is null || !q.Submitted || _counted > Quiz.Index) return;
        _counted = Quiz.Index + 1;
        Asked++;
        if (q.Correct)
        {
            Correct++;
            Hp--;
        }
        else LivesLeft--;
    }
}
