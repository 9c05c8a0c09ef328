using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.Health;
using WelneLia.Core.Jobs;
using WelneLia.Core.State;

namespace WelneLia.Core.School;

/// <summary>
/// School life: enrolment, attendance, lunch, and the grading and
/// truancy rules that can hold back the weekly allowance.
/// </summary>
public static class SchoolService
{
    public const int ElectivesToPick = 2;
    /// <summary>Short questions at the end of each lesson.</summary>
    public const int QuickCheckQuestions = 3;
    /// <summary>Unexcused absences before a parent note.</summary>
    public const int UnexcusedForParentNote = 3;
    /// <summary>Unexcused absences before the truancy letter.</summary>
    public const int UnexcusedForTruancyLetter = 5;
    /// <summary>Days the allowance stops after truancy.</summary>
    public const int AllowanceSuspensionDays = 14;
    /// <summary>Clean school days in a row that clear truancy warnings.</summary>
    public const int StreakToClearTruancy = 10;
    /// <summary>How much past attendance is kept per save.</summary>
    public const int MaxDayLogs = 90;

    public static SchoolState State(SaveModel save) => save.School;

    public static ClassRecord? Record(SaveModel save, string classId)
    {
        var record = save.School.Classes.FirstOrDefault(c => c.ClassId == classId);
        // Difficulty is synced on every lookup, so callers always see the current level.
        if (record != null) Difficulty.Sync(save, record);
        return record;
    }

    /// <summary>
    /// 1440 minutes make one day. The modulo gives the minute within today.
    /// </summary>
    public static int MinuteOfDay(SaveModel save) => (int)(ShiftService.NowMinute(save) % ShiftService.MinutesPerDay);
    public static int GameDay(SaveModel save) => ShiftService.DayOf(ShiftService.NowMinute(save));
    public static int Weekday(SaveModel save) => GameDay(save) % 7;

    public static IReadOnlyList<Period> Today(SaveModel save) =>
        Timetable.Day(save.School, Weekday(save), GameDay(save) / 7);

    /// <summary>The notice shown while adult options stay locked until graduation.</summary>
    public const string AdultLockedMessage =
        "Finish high school first: graduating unlocks renting and mortgages.";

    public static HireResult Enroll(SaveModel save, IEnumerable<string> electives)
    {
        var school = save.School;
        if (school.Enrolled) return new(false, "You are already enrolled.");
        // Duplicates are dropped before counting, so choosing the same elective twice fails the
        // two-elective rule.
        var chosen = electives.Distinct().ToList();
        if (chosen.Count != ElectivesToPick) return new(false, "Pick " + ElectivesToPick + " electives.");
        // Ids that are unknown or belong to core classes both fail here.
        if (chosen.Any(id => ClassCatalog.Get(id) is not { Core: false })) return new(false, "Those are not electives.");
        school.Electives = chosen;
        school.Classes = ClassCatalog.Core
            .Select(c => c.Id)
            .Concat(chosen)
            .Select(id => new ClassRecord { ClassId = id })
            .ToList();
        // EnsureStarted runs before Enrolled is set, so that StartDay exists and an unset one
        // becomes the first school day. If StartDay was already set earlier, EnrolledDay copies
        // that earlier value instead.
        EnsureStarted(save);
        school.Enrolled = true;
        school.EnrolledDay = school.StartDay;
        FinanceEvents.Raise("school_enrolled");
        return new(true, "Your classes are chosen. See you in class!");
    }

    /// <summary>First day lessons actually run: the next Monday if enrolment
    /// happened too late (or on a school day after the bell) today.</summary>
    public static int FirstSchoolDay(SaveModel save)
    {
        int day = GameDay(save);
        // Weekday 1 is the first school day of the week. Enrolling then before 8:00 starts school
        // the same day. Otherwise it starts on the next day whose number mod 7 is 1, e.g. day 15
        // gives day 22.
        if (day % 7 == 1 && MinuteOfDay(save) < Timetable.SchoolStart) return day;
        int d = day + 1;
        while (d % 7 != 1) d++;
        return d;
    }

    /// <summary>Sets the day school starts for a student, once.</summary>
    public static void EnsureStarted(SaveModel save)
    {
        var school = save.School;
        // StartDay below zero means not set yet. This runs only once, and only for students.
        if (school.StartDay >= 0 || !school.Student) return;
        // An enrolled student starts on EnrolledDay, clamped to zero. Otherwise it is the next
        // first school day.
        school.StartDay = school.Enrolled ? System.Math.Max(0, school.EnrolledDay) : FirstSchoolDay(save);
    }

    public static void AddScore(SaveModel save, string classId, ScoreKind kind, string label, double percent)
    {
        var record = Record(save, classId);
        if (record == null) return;
        record.Scores.Add(new ScoreEntry { Kind = kind, Label = label, Percent = System.Math.Clamp(percent, 0, 100), Day = save.Days });
        SyncGrade(save);
        StrategyReferral.MaybeNotify(save, classId);
    }

    public static void AddParticipation(SaveModel save, string classId, double points, double max = 1.0)
    {
        var record = Record(save, classId);
        if (record == null) return;
        record.ParticipationPoints += points;
        record.ParticipationMax += max;
        SyncGrade(save);
    }

    /// <summary>Mirror the overall mark into the save's homework grade.</summary>
    public static void SyncGrade(SaveModel save)
    {
        if (Grading.Overall(save.School) is { } overall)
            save.HomeworkGrade = System.Math.Round(overall, 1);
    }

    public static string ClassName(string classId) => ClassCatalog.Get(classId)?.Name ?? classId;

    /// <summary>Returns today's attendance record, creating it and pruning
    /// long-finished days so save files stay small.</summary>
    public static SchoolDayLog Log(SaveModel save, int day)
    {
        var school = save.School;
        var log = school.Days.FirstOrDefault(d => d.Day == day);
        if (log == null)
        {
            log = new SchoolDayLog { Day = day };
            school.Days.Add(log);
            while (school.Days.Count > MaxDayLogs) school.Days.RemoveAt(0);
        }
        return log;
    }

    // ----- Attending class -----

    /// <summary>Why the student cannot currently be marked present for a
    /// timetable period, or null if they can.</summary>
    public static string? CannotAttend(SaveModel save, int periodIndex)
    {
        var school = save.School;
        if (!school.Enrolled) return "You are not enrolled yet.";
        if (school.Graduated) return "You have graduated.";
        if (!Timetable.IsSchoolDay(Weekday(save))) return "There is no school today.";
        var period = Today(save).ElementAtOrDefault(periodIndex);
        if (period is not { Kind: PeriodKind.Class }) return "That is not a class.";
        var log = Log(save, GameDay(save));
        if (log.Skipped) return "You skipped school today.";
        if (log.Excused) return "You are at home sick today.";
        if (log.Attended.Contains(periodIndex)) return "You already attended this class today.";
        int minute = MinuteOfDay(save);
        // Classes run from 480 (8:00) up to 710, which is 11:50. Attendance itself still counts
        // until 12:00.
        if (minute < Timetable.SchoolStart) return "School has not started yet.";
        if (minute >= 710) return "School is over for today.";
        return null;
    }

    /// <summary>Present when they come in during the school day, even late.</summary>
    public static void MarkPresent(SaveModel save)
    {
        if (!save.School.Active || !Timetable.IsSchoolDay(Weekday(save))) return;
        int minute = MinuteOfDay(save);
        if (minute < Timetable.SchoolStart || minute >= Timetable.SchoolEnd) return;
        var log = Log(save, GameDay(save));
        if (log.Skipped || log.Closed) return;
        log.Present = true;
        if (log.ArrivedMinute < 0) log.ArrivedMinute = minute;
    }

    // ----- Lessons and checks -----

    /// <summary>
    /// Build the session for a class period. The questions come from the
    /// student's current skill level in that class, and the check format
    /// is picked for variety.
    /// </summary>
    public static PeriodSession? BeginPeriod(SaveModel save, int periodIndex, System.Random? rng = null)
    {
        if (CannotAttend(save, periodIndex) != null) return null;
        var period = Today(save)[periodIndex];
        var record = Record(save, period.ClassId);
        var def = ClassCatalog.Get(period.ClassId);
        if (record == null || def == null) return null;
        // An active series overrides the level worked out from the student's skill.
        int level = record.ActiveSeries > 0
            ? record.ActiveSeries
            : Difficulty.LevelFor(save, period.ClassId);
        var step = Coursework.NextStep(record, def);
        // With no rng given, the seed comes from the day and the period, so reopening the same
        // period that day picks the same questions.
        var rng2 = rng ?? new System.Random(save.Days * 97 + periodIndex);

        if (step.Kind == StepKind.Test)
        {
            // Tests have no lesson: only questions from the units they cover.
            return new PeriodSession(periodIndex, period.ClassId, -1, null!,
                Coursework.PickFromUnits(period.ClassId, step.Units!, step.QuestionCount, rng2, level),
                StepKind.Test, step, CheckFormat.Quiz, level);
        }
        int index = step.LessonIndex;
        return new PeriodSession(periodIndex, period.ClassId, index, def.Lesson(level, index),
            PickQuestions(period.ClassId, level, index, QuickCheckQuestions, rng2), step.Kind, step,
            CheckFormats.For(period.ClassId, level, index, GameDay(save), periodIndex), level);
    }

    public static List<SchoolQuestion> PickQuestions(string classId, int level, int lesson, int count, System.Random rng) =>
        Difficulty.Pick(classId, level, lesson, count, rng);

    /// <summary>Finish a period the student attended; percent is 0-100.</summary>
    public static void CompletePeriod(SaveModel save, PeriodSession session, double percent)
    {
        var record = Record(save, session.ClassId);
        var def = ClassCatalog.Get(session.ClassId);
        if (record == null || def == null) return;
        var log = Log(save, GameDay(save));
        // The Contains check stops a repeat finish from counting the same period twice.
        if (!log.Attended.Contains(session.PeriodIndex)) log.Attended.Add(session.PeriodIndex);
        MarkPresent(save);
        // Participation is added directly rather than through AddParticipation, because AddScore
        // below syncs the grade for non-test periods.
        record.ParticipationPoints += 1.0;
        record.ParticipationMax += 1.0;

        if (session.Kind == StepKind.Test && session.Step is { } step)
        {
            Coursework.FinishTest(save, record, step, percent);
        }
        else
        {
            double score = Coursework.Effective(save, percent, ScoreKind.Quiz, session.ClassId);
            AddScore(save, session.ClassId, ScoreKind.Quiz,
                session.Kind == StepKind.Review ? "Review check" : $"Lesson {session.LessonIndex + 1} check", score);
            // Capped at the level's lesson count, so repeating a finished lesson never goes past
            // it.
            if (session.Kind == StepKind.Lesson && record.LessonsDone < def.LessonCount(session.Level))
                record.LessonsDone++; // counts completed units; reviews do not add new ground
            if (session.Kind == StepKind.Lesson) Coursework.AssignHomework(save, session.ClassId, session.LessonIndex);
        }
        FinanceEvents.Raise("class_attended");
    }

    // ----- Lunch -----

    public sealed record LunchOption(string Id, string Name, string Blurb, double Cost, double Hunger, double Mood);

    /// <summary>A choice of a hot school lunch, a packed lunch, or skipping it.</summary>
    public static readonly IReadOnlyList<LunchOption> LunchOptions =
    [
        new("school", "School lunch", "A hot tray from the cafeteria.", 3.50, 38, 2),
        new("packed", "Packed lunch", "A sandwich from home. Free, but smaller.", 0, 22, 0),
        new("skip", "Skip lunch", "Spend the break with friends instead.", 0, 0, 1),
    ];

    public static HireResult TakeLunch(SaveModel save, LunchOption option)
    {
        var log = Log(save, GameDay(save));
        // Only one lunch per day, and this applies even to skipping. The check happens before
        // payment, so a second attempt is never charged.
        if (log.Lunch) return new(false, "You already had lunch today.");
        if (option.Cost > 0)
        {
            var pay = Payments.Charge(save, option.Cost, "School lunch", "Food");
            if (!pay.Approved) return new(false, "You cannot pay for that: " + pay.Message);
        }
        log.Lunch = true;
        save.Hunger = System.Math.Min(100, save.Hunger + option.Hunger);
        // The health effect gets 35% of the hunger value, e.g. 38 × 0.35 = 13.3 for a school
        // lunch.
        HealthService.Eat(save, option.Hunger * 0.35);
        NeedsSystem.AdjustMood(save, option.Mood);
        return new(true, option.Id == "skip" ? "You skipped lunch." : "You had the " + option.Name.ToLowerInvariant() + ".");
    }

    // ----- Days off -----

    /// <summary>Skip the rest of today's school and close the day at once.</summary>
    public static void SkipToday(SaveModel save)
    {
        if (!save.School.Active || !Timetable.IsSchoolDay(Weekday(save))) return;
        var log = Log(save, GameDay(save));
        // A day that is already closed cannot be turned into a skip, so its attendance outcome is
        // never changed.
        if (log.Closed) return;
        log.Skipped = true;
        CloseDay(save, log);
    }

    /// <summary>Close every school day that has ended since the last check.</summary>
    public static void CatchUp(SaveModel save)
    {
        var school = save.School;
        if (!school.Active) return;
        EnsureStarted(save);
        int today = GameDay(save);
        int minute = MinuteOfDay(save);
        // The loop starts after the last closed day but never before StartDay, so days before
        // school began are never closed. The 400-day limit keeps a long gap between checks from
        // running thousands of loops. Past that limit the remaining days are left for a later
        // call.
        int first = System.Math.Max(school.LastClosedDay + 1, school.StartDay);
        for (int day = first; day <= today && day - first < 400; day++)
        {
            // Today closes only once the clock reaches noon, the same minute MarkPresent stops
            // counting arrivals. Closing a morning still in progress would record the day as
            // absent before the student could arrive.
            if (day == today && minute < Timetable.SchoolEnd) break;
            if (Timetable.IsSchoolDay(day % 7))
            {
                var log = Log(save, day);
                if (!log.Closed) CloseDay(save, log);
            }
            // LastClosedDay advances on weekends too, so later calls skip them instead of walking
            // them again.
            school.LastClosedDay = day;
        }
        Coursework.ExpireHomework(save);
    }

    private static void CloseDay(SaveModel save, SchoolDayLog log)
    {
        var school = save.School;
        log.Closed = true;
        // Read before the excused return, but only used for unexcused days. A skipped day counts
        // as absent even if Present was set earlier that morning.
        bool attended = log.Present && !log.Skipped;
        // An excused day is closed without any participation loss, streak change or absence count,
        // and it also skips the Friday progress note.
        if (log.Excused) return;
        // Weekday 5 sends the weekly progress note. LastParentNoteWeek makes sure it goes out only
        // once per week index, even if CatchUp closes the same Friday again.
        if (log.Day % 7 == 5 && school.LastParentNoteWeek != log.Day / 7)
        {
            school.LastParentNoteWeek = log.Day / 7;
            Graduation.ProgressNote(save);
        }
        // Every class period missed today adds to the possible participation points without adding
        // earned points. For example, 4 of 5 periods attended lowers participation to 4/5 for that
        // day.
        foreach (var period in Timetable.Day(school, log.Day % 7, log.Day / 7)
                     .Where(p => p.Kind == PeriodKind.Class && !log.Attended.Contains(p.Index)))
        {
            var record = Record(save, period.ClassId);
            if (record != null) record.ParticipationMax += 1.0;
        }
        SyncGrade(save);
        if (attended)
        {
            save.SchoolDaysAttended++;
            school.AttendanceStreak++;
            // The streak is not reset here, so every further attended day at or past 10 clears
            // again if absences have built up meanwhile.
            if (school.AttendanceStreak >= StreakToClearTruancy && school.UnexcusedAbsences > 0)
            {
                school.UnexcusedAbsences = 0;
                NotificationCenter.Post(save, NotificationKind.School, "Attendance back on track",
                    "Ten school days in a row with good attendance. The school has cleared your absence warnings.");
            }
        }
        else
        {
            save.SchoolDaysSkipped++;
            school.AttendanceStreak = 0;
            school.UnexcusedAbsences++;
            SyncGrade(save);
            NotificationCenter.Post(save, NotificationKind.School, "Unexcused absence", school.Enrolled
                ? $"You were marked absent today. Attendance is {ProgressionService.AttendanceRate(save):P0}. Missed classes lower your participation grade and you fall behind in your lessons."
                : "You were marked absent. You still have to choose your classes: go to the High School and enrol.");
            // Equality checks mean each warning fires exactly once, as the count passes 3 and then
            // 5. When a clean streak resets the count to zero, both warnings can fire again.
            if (school.UnexcusedAbsences == UnexcusedForParentNote)
            {
                NeedsSystem.AdjustMood(save, -5);
                NotificationCenter.Post(save, NotificationKind.School, "A note from your parent",
                    "The school called home about your absences. Your parent wants to talk: please go to school every weekday. If something is wrong, tell them.");
            }
            else if (school.UnexcusedAbsences == UnexcusedForTruancyLetter)
            {
                // The suspension runs from save.Days, not from the log's day. A day closed late by
                // CatchUp therefore suspends the allowance for 14 days from now.
                school.AllowanceSuspendedUntil = save.Days + AllowanceSuspensionDays;
                NotificationCenter.Post(save, NotificationKind.School, "Truancy letter",
                    $"The school has sent a truancy letter. Your parent is holding back your weekly allowance for {AllowanceSuspensionDays} days. Ten school days in a row will clear the warnings.");
            }
        }
    }

    public static bool AdultContentUnlocked(SaveModel save) => save.School.Graduated;

    /// <summary>True while the weekly allowance is being held back.</summary>
    public static bool AllowanceSuspended(SaveModel save) => save.School.AllowanceSuspendedUntil > save.Days;
}
