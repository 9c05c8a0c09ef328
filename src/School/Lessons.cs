using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.School;

/// <summary>What a course step is: a lesson, a unit test or final, or a review once all is done.</summary>
public enum StepKind { Lesson, Test, Review }

public sealed record CourseStep(
    StepKind Kind, int LessonIndex, string TestKey, string Label, int[] Units, int QuestionCount);

// The app-wide app promos: TELNELIN app features
// that are always available and worth remembering.
public static class AppPromos
{
    /// <summary>
    /// Minimum days between two showings of the same card key.
    /// </summary>
    public const int CardEveryDays = 7;

    public const int StrugglingClassesForBeliefs = 3;
    public const int HomeworkPileUp = 4;

    public static readonly IReadOnlyList<Promo> All = new[]
    {
        new Promo("maths_game", PromoApp.MathsGame,
            "Practise your times tables and multiplication in the TELNELIN " +
            "Maths Game: a space race where every right answer fuels your ship.",
            "TELNELIN Maths Game"),
        new Promo("understanding", PromoApp.TelnelinApp,
            "Stuck on a word or term? The Understanding Strategy in the TELNELIN " +
            "app is an 8-step method for any confusing word, and the Vocab " +
            "Builder keeps the words you learn.",
            "Understanding Strategy"),
        new Promo("revise", PromoApp.TelnelinApp,
            "How to Revise and Revision Master in the TELNELIN app help you find " +
            "what you do not know yet and learn only that (T-A-T-E: Test, " +
            "Apply, Test, Exit).",
            "How to Revise"),
        new Promo("reading", PromoApp.TelnelinApp,
            "Phonics, Reading, and Reading and Conceptualizing in the TELNELIN app " +
            "help you read, spell and picture what you read.",
            "Reading and Phonics"),
        new Promo("virtual_reading", PromoApp.TelnelinApp,
            "Virtual Reading in the TELNELIN app is a 4-step way to read something " +
            "once and remember it.",
            "Virtual Reading"),
        new Promo("learn_any", PromoApp.TelnelinApp,
            "How to Learn Anything in the TELNELIN app is a 7-step method that " +
            "works for any subject.",
            "Learn Anything"),
        new Promo("brain", PromoApp.TelnelinApp,
            "Brain and Mind in the TELNELIN app shows how your brain and mind " +
            "work together so learning is faster and sticks.",
            "Brain and Mind"),
        new Promo("beliefs", PromoApp.TelnelinApp,
            "The Beliefs lesson and the Beliefs Journal in the TELNELIN app help " +
            "you build helpful beliefs about yourself and your goals.",
            "Beliefs Journal"),
        new Promo("homework_diary", PromoApp.TelnelinApp,
            "The Homework Diary in the TELNELIN app keeps all your homework in " +
            "one place.",
            "Homework Diary"),
    };

    /// <summary>
    /// Throws when the id is not in All, so every id used by ForClass, ForTelnelinLesson and NextCard
    /// must match an entry above.
    /// </summary>
    public static Promo Get(string id) => All.First(p => p.Id == id);

    // Which app promos a class should recommend.
    public static IReadOnlyList<Promo> ForClass(string classId)
    {
        // Unknown class ids fall back to the general method rather than failing.
        string[] ids = classId switch
        {
            "math" => new[] { "maths_game", "understanding" },
            "english" => new[] { "reading", "understanding" },
            "spanish" => new[] { "understanding", "reading" },
            "science" or "social" or "health" => new[] { "virtual_reading", "revise" },
            "cs" or "business" => new[] { "learn_any", "understanding" },
            _ => new[] { "learn_any" },
        };
        return ids.Select(Get).ToList();
    }

    // The freedom lessons map to the method they teach.
    public static Promo ForTelnelinLesson(int lesson) => Get(lesson switch
    {
        StrategyBoosts.Beliefs => "beliefs",
        StrategyBoosts.BrainAndMind => "brain",
        StrategyBoosts.Reading => "reading",
        StrategyBoosts.Understanding => "understanding",
        StrategyBoosts.VirtualReading => "virtual_reading",
        StrategyBoosts.Revising => "revise",
        _ => "learn_any",
    });

    /// <summary>
    /// A series failure always gets the revision promo, with no per-class choice.
    /// </summary>
    public static IReadOnlyList<Promo> ForFailedSeries() => [Get("revise")];

    // The most relevant result-screen card nobody has seen recently: the
    // struggling series, then a hard class, then a homework pile-up; the
    // TELNELIN app teaches all of them. Returns the promos to show and a base
    // key for MarkShown.
    public static PromoCardInfo? NextCard(Core.State.SaveModel save)
    {
        SchoolState school = save.School;
        // A key never shown is due at once; otherwise it waits CardEveryDays, e.g. shown on day
        // 10, due again from day 17.
        bool Due(string key) =>
            !school.PromoShownDay.TryGetValue(key, out int day) ||
            save.Days - day >= CardEveryDays;
        if (!school.ShowAppTips || !school.Active || !school.Enrolled)
            return null;
        // Weakest first: a class with no percent sorts as 100, so it comes after every graded one.
        List<ClassRecord> struggling = school.Classes
            .Where(StrategyReferral.IsStruggling)
            .OrderBy(c => Grading.Percent(c) ?? 100)
            .ToList();
        // Three or more struggling classes take precedence over any single class card, if the
        // beliefs card is due.
        if (struggling.Count >= StrugglingClassesForBeliefs && Due("beliefs"))
            return new PromoCardInfo("beliefs", "Having a rough patch?",
                [Get("beliefs")]);
        foreach (ClassRecord c in struggling)
        {
            // Each class has its own key, so one hard class being shown does not hold back
            // another.
            string key = "class:" + c.ClassId;
            if (Due(key))
                return new PromoCardInfo(key,
                    "Finding " + SchoolService.ClassName(c.ClassId) + " hard?",
                    ForClass(c.ClassId));
        }
        // Pending homework only counts once no struggling class card is due.
        if (Coursework.Pending(save).Count >= HomeworkPileUp && Due("homework"))
            return new PromoCardInfo("homework", "Lots of homework?",
                [Get("homework_diary")]);
        return null;
    }

    /// <summary>
    /// Records the day under the key NextCard returned; without this call the same card is due
    /// again on the next result screen.
    /// </summary>
    public static void MarkShown(Core.State.SaveModel save, string key) =>
        save.School.PromoShownDay[key] = save.Days;
}
