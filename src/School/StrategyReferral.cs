using System;
using System.Linq;
using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>A class the player is struggling in, with a learning lesson.</summary>
public sealed record Referral(string ClassId, int Lesson, string Message,
    System.Collections.Generic.IReadOnlyList<Promo> Promos);

/// <summary>
/// Finds subjects the player is struggling in and points them at the learning
/// lessons that help, and at the apps where they earn XP.
/// </summary>
public static class StrategyReferral
{
    /// <summary>An average percent below this counts as struggling.</summary>
    public const double StrugglingBelow = 70;

    /// <summary>A failing last mark counts even if the average is OK.</summary>
    public const double LastMarkBelow = 60;

    /// <summary>Re-notify at most this often.</summary>
    public const int NotifyEveryDays = 7;

    /// <summary>Marks needed before the player can be judged struggling.</summary>
    public const int MinScores = 3;

    public static bool IsStruggling(ClassRecord rec)
    {
        // Fewer than three marks never counts as struggling, even if each one is very low.
        if (rec.Scores.Count < MinScores) return false;
        // A null percent leaves only the last-mark check able to flag the class.
        double? pct = Grading.Percent(rec);
        // For example, an average of 68 flags the class, and so does an average of 75 whose last
        // mark was 55.
        if (pct is < StrugglingBelow) return true;
        return rec.Scores[^1].Percent < LastMarkBelow;
    }

    /// <summary>The first not-yet-learned strategy lesson that helps a class, if any.</summary>
    public static int? LessonFor(SaveModel save, string classId)
    {
        // Reading-and-mapping and understanding help English/Social; understanding
        // and virtual reading help Spanish/Science/Health; learn-anything and
        // revising help Math/CS/Business; the rest follow as general help.
        int[] good = classId switch
        {
            ClassIds.English or ClassIds.Social => new[]
                { StrategyBoosts.Reading, StrategyBoosts.Understanding },
            ClassIds.Spanish or ClassIds.Science or ClassIds.Health => new[]
                { StrategyBoosts.Understanding, StrategyBoosts.VirtualReading },
            ClassIds.Math or ClassIds.CS or ClassIds.Business => new[]
                { StrategyBoosts.LearnAnything, StrategyBoosts.Revising },
            _ => Array.Empty<int>(),
        };
        // Subject-specific lessons come first and the general list follows. Distinct drops the
        // repeats, so Revising in Math is offered once, and Reading is never suggested outside
        // English and Social.
        foreach (int lesson in good.Concat(new[]
        {
            StrategyBoosts.Revising, StrategyBoosts.Understanding,
            StrategyBoosts.VirtualReading, StrategyBoosts.LearnAnything,
            StrategyBoosts.BrainAndMind, StrategyBoosts.Beliefs,
        }).Distinct())
        {
            // The first lesson not yet learned wins, and null means every candidate is already
            // known.
            if (!save.School.StrategyLessons.Contains(lesson)) return lesson;
        }
        return null;
    }

    /// <summary>The referral for one struggling class, or <c>null</c>.</summary>
    public static Referral? For(SaveModel save, string classId)
    {
        // This returns null for a class with no record, for one that is not struggling, and for
        // one with no lesson left.
        var rec = SchoolService.Record(save, classId);
        if (rec is null || !IsStruggling(rec)) return null;
        // A lesson index outside the catalog yields no referral, so that the Lessons indexer below
        // stays in range.
        if (LessonFor(save, classId) is not { } lesson || lesson >= TelnelinCatalog.Lessons.Count)
            return null;
        string strategyTitle = TelnelinCatalog.Lessons[lesson].Title;
        return new Referral(classId, lesson,
            $"Finding {SchoolService.ClassName(classId)} hard? The Learning " +
            $"Anything Strategies lesson \"{strategyTitle}\" can help: {StrategyBoosts.EffectOf(lesson).ToLowerInvariant()}. " +
            $"{string.Join(" ", AppPromos.ForClass(classId).Select(p => p.Body))} You can earn XP in the TELNELIN apps too.",
            AppPromos.ForClass(classId));
    }

    /// <summary>The single strongest referral right now, if any.</summary>
    public static Referral? Any(SaveModel save) =>
        save.School.Classes
            .OrderBy(c => Grading.Percent(c) ?? 100)
            .Select(c => For(save, c.ClassId))
            .FirstOrDefault(r => r is not null);

    /// <summary>
    /// Notifies about a struggling class, at most once a week per class.
    /// </summary>
    public static void MaybeNotify(SaveModel save, string classId)
    {
        var rec = SchoolService.Record(save, classId);
        // With tips turned off, nothing is posted and LastReferralDay is left as it was.
        if (!save.School.ShowAppTips || rec is null) return;
        Referral? referral = For(save, classId);
        if (referral is null) return;
        // A negative LastReferralDay means never notified. Otherwise, a referral on day 10 blocks
        // new ones until day 17.
        if (rec.LastReferralDay >= 0 && save.Days - rec.LastReferralDay < NotifyEveryDays) return;
        // The day is stamped before posting, so the week's wait starts even though only one post
        // is made.
        rec.LastReferralDay = save.Days;
        NotificationCenter.Post(save, NotificationKind.School,
            "Struggling in " + SchoolService.ClassName(classId) + "?", referral.Message +
            " You can also find these lessons in the School app, under Learning Anything Strategies.");
    }
}
