using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>
/// The <c>LearningAnythingStrategies</c> lessons and the School subjects they
/// affect.
/// </summary>
/// <remarks>
/// Everything here is derived from the learned-strategy set rather than a
/// separate owned flag, so loading an older save keeps these benefits.
/// </remarks>
public static class StrategyBoosts
{
    /// <summary>
    /// Lesson 1 (Keep your beliefs balanced): +2 points to every single test.
    /// </summary>
    public const int Beliefs = 0;

    /// <summary>
    /// Lesson 2 (Brain and Mind Studying): every study activity is worth 25%
    /// more stats.
    /// </summary>
    public const int BrainAndMind = 1;

    /// <summary>
    /// Learning Anything Strategies lesson 1 (Reading and Mapping): +4 points
    /// in English and Social Studies.
    /// </summary>
    public const int Reading = 2;

    /// <summary>
    /// Learning Anything Strategies lesson 2 (Understanding and Recognizing):
    /// +3 points on homework.
    /// </summary>
    public const int Understanding = 3;

    /// <summary>
    /// Learning Anything Strategies lesson 3 (Virtual Reading and Mapping):
    /// +3 points on quick checks.
    /// </summary>
    public const int VirtualReading = 4;

    /// <summary>
    /// Learning Anything Strategies lesson 4 (Understanding and Revising):
    /// study activities are worth 50% more than their usual stats.
    /// </summary>
    public const int Revising = 5;

    /// <summary>
    /// Learning Anything Strategies lesson 5 (How to learn anything!):
    /// +3 points on homework and tests.
    /// </summary>
    public const int LearnAnything = 6;

    /// <summary>
    /// Raw-point cap on total strategy boosts.
    /// </summary>
    public const double Cap = 15;

    /// <summary>
    /// Lessons are identified by their index, so membership in the learned set is the only test; a
    /// lesson index outside 0–6 never matches here.
    /// </summary>
    private static bool Has(SaveModel save, int lesson) =>
        save.School.StrategyLessons.Contains(lesson);

    /// <summary>
    /// Raw points the learned strategies add to a score of this kind in this
    /// class, capped at <see cref="Cap"/>.
    /// </summary>
    public static double Points(SaveModel save, ScoreKind kind, string classId)
    {
        // Bonuses stack before the cap. For example, a homework score with Understanding and
        // LearnAnything learned in English with Reading gives 3 + 3 + 4 = 10, and a test in Social
        // with Beliefs, Reading and LearnAnything gives 2 + 4 + 3 = 9.
        double bonus = 0;
        if (kind == ScoreKind.Test && Has(save, Beliefs))
            bonus += 2;
        // Reading applies to every score kind in English and Social, not just one kind.
        if (Has(save, Reading) && (classId == ClassIds.English || classId == ClassIds.Social))
            bonus += 4;
        if (kind == ScoreKind.Homework && Has(save, Understanding))
            bonus += 3;
        if (kind == ScoreKind.Quiz && Has(save, VirtualReading))
            bonus += 3;
        if ((kind == ScoreKind.Homework || kind == ScoreKind.Test) && Has(save, LearnAnything))
            bonus += 3;
        // The cap only bites once the sum exceeds 15, which the listed bonuses never reach, since
        // the most any one score can collect is 10.
        return System.Math.Min(Cap, bonus);
    }

    /// <summary>Factor applied to study-activity stat gains.</summary>
    public static double StudyMultiplier(SaveModel save) =>
        1.0 + (Has(save, BrainAndMind) ? 0.25 : 0) + (Has(save, Revising) ? 0.50 : 0);

    /// <summary>The lesson's headline effect, as shown once fully learned.</summary>
    public static string EffectOf(int lesson) =>
        Effects.FirstOrDefault(e => e.Lesson == lesson).Effect ?? "";

    /// <summary>Every official strategy lesson and its headline effect.</summary>
    public static IReadOnlyList<(int Lesson, string Effect)> Effects { get; } = new[]
    {
        (Beliefs, "+2 points on every test"),
        (BrainAndMind, "Study sessions are worth 25% more"),
        (Reading, "+4 points in English and Social Studies"),
        (Understanding, "+3 points on homework"),
        (VirtualReading, "+3 points on quick checks"),
        (Revising, "Study sessions are worth 50% more"),
        (LearnAnything, "+3 points on homework and tests"),
    };
}
