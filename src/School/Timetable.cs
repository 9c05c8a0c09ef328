using System.Linq;

namespace WelneLia.Core.School;

/// <summary>What one stretch of the school day is.</summary>
public enum PeriodKind
{
    Class,
    Lunch,
}

/// <summary>
/// One stretch of the school day — a subject, or lunch.
/// </summary>
public sealed record Period(int Index, PeriodKind Kind, int StartMinute, int EndMinute,
    string ClassId, string Label)
{
    public int Length => EndMinute - StartMinute;
}

/// <summary>
/// The school day's shape, so "what class is it now?" has an answer and so
/// there are times in the day that are neither class nor study.
/// </summary>
public static class Timetable
{
    /// <summary>School day 8:00.</summary>
    public const int SchoolStart = 8 * 60;
    /// <summary>School day 12:00.</summary>
    public const int SchoolEnd = 12 * 60;
    public const int ClassMinutes = 50;
    public const int LastStartBeforeEnd = 10;
    public const int LunchIndex = 1;
    public const int LunchStart = 10 * 60;
    public const int LunchEnd = 10 * 60 + 35;

    /// Heavy classes; one of them is rotated in on Fridays.
    private static readonly string[] HeavyClasses =
        { ClassIds.English, ClassIds.Math, ClassIds.Science, ClassIds.Social };

    public static bool IsHeavy(string classId)
        => System.Array.Exists(HeavyClasses, c => c == classId);

    /// The day, in order: the weekday's classes, with lunch after the first.
    /// <paramref name="week"/> rotates the single heavy class on Friday.
    public static System.Collections.Generic.IReadOnlyList<Period> Day(
        SchoolState state, int weekday, int week = 0)
    {
        // Missing electives become empty strings, and the loop below filters those out.
        string e0 = state.Electives.Count >= 1 ? state.Electives[0] : "";
        string e1 = state.Electives.Count >= 2 ? state.Electives[1] : "";

        string[] required = weekday switch
        {
            1 => new[] { ClassIds.Math, ClassIds.PE },
            2 => new[] { ClassIds.English, e0 },
            3 => new[] { ClassIds.Science, ClassIds.Health },
            4 => new[] { ClassIds.Social, e1 },
            5 => new[] { HeavyClasses[((week % HeavyClasses.Length) + HeavyClasses.Length)
                                      % HeavyClasses.Length] },
            _ => System.Array.Empty<string>(),
        };

        var periods = new System.Collections.Generic.List<Period>();
        int n = 0;
        // An elective slot left blank, because too few electives were chosen, is dropped, so a
        // weekday can end up with a single class.
        foreach (string id in required.Where(c => c.Length > 0))
        {
            // Lunch is inserted after the first real class and before the second, so its list
            // position is 1.
            if (n == LunchIndex)
                periods.Add(new Period(LunchIndex, PeriodKind.Lunch,
                    LunchStart, LunchEnd, "", "Lunch"));
            var def = ClassCatalog.Get(id);
            // Every class spans the whole school day, with index 0 for the first class and 2 for
            // the rest. Only lunch gets its own minutes.
            periods.Add(new Period(n == 0 ? 0 : 2, PeriodKind.Class,
                SchoolStart, SchoolEnd, id, def?.Name ?? id));
            n++;
        }
        // On a day with one class, such as Friday or a day with a blank elective, lunch is still
        // added after that class.
        if (periods.Count == 1)
            periods.Add(new Period(LunchIndex, PeriodKind.Lunch, LunchStart, LunchEnd, "", "Lunch"));
        return periods;
    }

    public static bool IsSchoolDay(int weekday) => weekday is >= 1 and <= 5;
}
