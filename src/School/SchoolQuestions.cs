using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>One test question, placed by unit (and optionally lesson; -1
/// = unit-wide) and level. Graded types: choice, short, number, order, match.</summary>
public sealed class SchoolQuestion
{
    public string Id { get; set; } = "";
    public int Unit { get; set; }
    /// <summary>
    /// Lesson -1 places the question on the whole unit.
    /// </summary>
    public int Lesson { get; set; } = -1;
    public int Level { get; set; }
    public int Correct { get; set; }          // choice: index to Options
    public string Type { get; set; } = "choice";
    public string Prompt { get; set; } = "";
    public List<string> Options { get; set; } = new();     // choice
    public double Answer { get; set; }                     // number
    public double Tolerance { get; set; }
    public double? AnswerMetric { get; set; }
    public double? ToleranceMetric { get; set; }
    public List<string> Accepted { get; set; } = new();    // short: any one is right
    public List<string> Items { get; set; } = new();       // order: the right sequence
    public List<List<string>> Pairs { get; set; } = new(); // match: [term, definition]
    public string Explain { get; set; } = "";
}

/// <summary>The student's working state on one question: shuffled options,
/// the order being arranged, the match targets and the answer given.</summary>
public sealed class QuestionSession
{
    public SchoolQuestion Q { get; }
    /// <summary>
    /// Holds one slot per pair, each an index into Targets or -1 for none; CanSubmit needs every
    /// slot filled.
    /// </summary>
    public int[] Assign { get; }                 // match: target index per pair, -1 = none
    public bool Submitted { get; private set; }
    public bool Correct { get; private set; }
    public int CorrectIndex { get; private set; }
    public int Choice { get; set; } = -1;
    public string Text { get; set; } = "";
    public List<string> Order { get; } = new();
    public List<string> Targets { get; } = new();
    public List<string> Options { get; } = new();

    public QuestionSession(SchoolQuestion q, Random rng)
    {
        Q = q;
        // Built for every question type, so non-match questions get an empty array.
        Assign = Enumerable.Repeat(-1, q.Pairs.Count).ToArray();
        if (q.Type == "choice")
        {
            var order = Enumerable.Range(0, q.Options.Count).ToList();
            if (CanShuffle(q.Options))
                order = order.OrderBy(_ => rng.Next()).ToList();
            Options.AddRange(order.Select(i => q.Options[i]));
            // Finds where the authored answer landed after the shuffle; a Correct outside the
            // options falls back to 0.
            CorrectIndex = Math.Max(0, order.IndexOf(q.Correct));
        }
        else if (q.Type == "order")
        {
            // Never hand out the sequence already solved.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                Order.Clear();
                Order.AddRange(q.Items.OrderBy(_ => rng.Next()));
                if (!Order.SequenceEqual(q.Items)) break;
            }
        }
        else if (q.Type == "match")
        {
            // Targets are the definitions only, shuffled; grading compares by text, so duplicate
            // definitions are interchangeable.
            Targets.AddRange(q.Pairs.Select(p => p[1]).OrderBy(_ => rng.Next()));
        }
    }

    /// <summary>Options that refer to each other ("all of the above", "a and b")
    /// or are all plain numbers keep their authored order.</summary>
    public static bool CanShuffle(IReadOnlyList<string> options, bool allowNumbers = false)
    {
        // Fewer than two options leaves nothing to reorder.
        if (options.Count < 2) return false;
        foreach (var option in options)
        {
            var lower = option.ToLowerInvariant();
            if (lower.Contains("above") || lower.Contains("below") || lower.Contains("none of")
                || lower.Contains("all of the") || lower.Contains("both ") || lower.Contains("option ")
                || lower.Contains("choice ") || Regex.IsMatch(lower, @"^\(?[a-d]\)?(,| and | or |\s*&)"))
                return false;
        }
        // Options such as "$5", "12%" or "3.5" keep their order unless the caller allows numbers.
        if (!allowNumbers)
            return !options.All(o => double.TryParse(o.Trim().TrimStart('$').TrimEnd('%'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out _));
        return true;
    }

    public bool CanSubmit => Q.Type switch
    {
        "choice" => Choice >= 0,
        "number" or "short" => Text.Trim().Length > 0,
        "match" => Assign.All(a => a >= 0),
        _ => true,
    };

    /// <summary>Order: swap an item with its neighbour `delta` places away.</summary>
    public void Move(int index, int delta)
    {
        int target = index + delta;
        if (Submitted || index < 0 || target < 0 || index >= Order.Count || target >= Order.Count) return;
        (Order[index], Order[target]) = (Order[target], Order[index]);
    }

    /// <summary>Match: step a pair to the next target, wrapping back to none.</summary>
    public void CycleMatch(int item)
    {
        if (Submitted || item < 0 || item >= Assign.Length) return;
        // With 3 targets a slot steps -1, 0, 1, 2, then back to -1.
        Assign[item] = Assign[item] + 1 >= Targets.Count ? -1 : Assign[item] + 1;
    }

    public bool Submit()
    {
        // A second submit returns the first grade without grading again.
        if (Submitted) return Correct;
        Submitted = true;
        Correct = QuestionGrader.IsCorrect(this);
        return Correct;
    }

    /// <summary>The right answer, as shown after submitting.</summary>
    public string AnswerText() => Q.Type switch
    {
        "choice" => Q.Options.ElementAtOrDefault(Q.Correct) ?? "",
        "number" => Q.Answer.ToString("0.##", CultureInfo.InvariantCulture),
        "short" => Q.Accepted.FirstOrDefault() ?? "",
        "order" => string.Join(" > ", Q.Items),
        "match" => string.Join(";  ", Q.Pairs.Select(p => p[0] + " = " + p[1])),
        _ => "",
    };
}

public static class QuestionGrader
{
    public static bool IsCorrect(QuestionSession s)
    {
        var q = s.Q;
        switch (q.Type)
        {
            case "choice":
                return s.Choice == s.CorrectIndex;
            case "number":
                return TryNumber(s.Text, out var value)
                    && Math.Abs(value - q.Answer) <= q.Tolerance + 1e-9;
            case "short":
                return ShortMatches(q, s.Text);
            case "order":
                return s.Order.SequenceEqual(q.Items);
            case "match":
                for (int i = 0; i < q.Pairs.Count; i++)
                    if (s.Assign[i] < 0 || s.Targets[s.Assign[i]] != q.Pairs[i][1]) return false;
                return true;
            default:
                return false;
        }
    }

    public static bool TryNumber(string text, out double value)
        => double.TryParse(text.Trim().Replace("$", "").Replace("%", "").Replace(",", "").Replace(" ", ""),
            NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>Lower case, punctuation to spaces, single-spaced and padded so
    /// matches land on whole words.</summary>
    private static string Normalise(string s)
    {
        var chars = s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray();
        // "Paris, France!" becomes " paris france ", so the padding lets whole words match.
        return " " + string.Join(" ", new string(chars).Split(' ', StringSplitOptions.RemoveEmptyEntries)) + " ";
    }

    public static bool ShortMatches(SchoolQuestion q, string answer)
    {
        var given = Normalise(answer);
        // The accepted answer may appear anywhere within the given text: "it is Paris" matches
        // "paris".
        return q.Accepted.Any(a => given.Contains(Normalise(a)));
    }
}

/// <summary>A run through a set of questions, one at a time.</summary>
public sealed class QuizRun
{
    public IReadOnlyList<QuestionSession> Questions { get; }
    public int Index { get; private set; }

    public QuizRun(IEnumerable<SchoolQuestion> questions, Random rng)
    {
        Questions = questions.Select(q => new QuestionSession(q, rng)).ToList();
    }

    public QuestionSession? Current => Index < Questions.Count ? Questions[Index] : null;
    public bool Finished => Index >= Questions.Count;

    /// <summary>Correct answers in a row, counting back from the current question.</summary>
    public int Streak
    {
        get
        {
            int streak = 0;
            // Starts at the current question, or the last one once the run is finished, and stops
            // at the first miss or unsubmitted question.
            for (int i = Math.Min(Index, Questions.Count - 1); i >= 0; i--)
            {
                if (!Questions[i].Submitted || !Questions[i].Correct) break;
                streak++;
            }
            return streak;
        }
    }

    public int CorrectCount => Questions.Count(q => q.Submitted && q.Correct);
    /// <summary>
    /// An empty run scores 100.
    /// </summary>
    public double Percent => Questions.Count == 0 ? 100.0 : 100.0 * CorrectCount / Questions.Count;

    public void Next()
    {
        var current = Current;
        // Only moves on after the current question has been submitted.
        if (current != null && current.Submitted) Index++;
    }
}

/// <summary>The gradebook category a score counts toward.</summary>
public enum ScoreKind { Homework, Quiz, Test }

public sealed class ScoreEntry
{
    public ScoreKind Kind { get; set; }
    public double Percent { get; set; }
    public int Day { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>A class's progress in one level series, kept while another level
/// is being taught.</summary>
public sealed class SeriesProgress
{
    public int Level { get; set; }
    public int LessonsDone { get; set; }
    public List<ScoreEntry> Scores { get; set; } = new();
    public List<string> TestsDone { get; set; } = new();
    public double ParticipationPoints { get; set; }
    public double ParticipationMax { get; set; }
    public double StudyBoost { get; set; }
}

/// <summary>Filed when a level is completed.</summary>
public sealed class SeriesResult
{
    public int Level { get; set; }
    public double Percent { get; set; }
    public int Day { get; set; }
}

/// <summary>One class's gradebook.</summary>
public sealed class ClassRecord
{
    public string ClassId { get; set; } = "";
    public int LessonsDone { get; set; }
    public List<ScoreEntry> Scores { get; set; } = new();
    public List<string> TestsDone { get; set; } = new();
    public double ParticipationPoints { get; set; }
    public double ParticipationMax { get; set; }
    /// <summary>
    /// -1 means no referral yet.
    /// </summary>
    public int LastReferralDay { get; set; } = -1;
    public double StudyBoost { get; set; }
    public int Level { get; set; } = 1;              // difficulty
    /// <summary>
    /// Progress in other levels, held while this record teaches the current one.
    /// </summary>
    public List<SeriesProgress> Parked { get; set; } = new();
    public List<SeriesResult> Results { get; set; } = new();
    public int ActiveSeries { get; set; }
}

/// <summary>Where a homework assignment stands; new ones are pending.</summary>
public enum AssignmentStatus { Pending, Done, Missed }

/// <summary>One homework assignment for a lesson of a class.</summary>
public sealed class Assignment
{
    public string Id { get; set; } = "";
    public string ClassId { get; set; } = "";
    public int LessonIndex { get; set; }
    public int Level { get; set; }
    public int AssignedDay { get; set; }
    public int DueDay { get; set; }
    public AssignmentStatus Status { get; set; }
    public double Percent { get; set; }
    public bool Late { get; set; }
}

/// <summary>One class's result for a finished term.</summary>
public sealed class TermResult
{
    public int Term { get; set; }
    public string ClassId { get; set; } = "";
    public string Letter { get; set; } = "";
    public int Series { get; set; }
    public double Percent { get; set; }
    public double Points { get; set; }
}
