using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelneLia.Core.School;

/// <summary>What the student did on one school day.</summary>
public sealed class SchoolDayLog
{
    public int Day { get; set; }
    /// <summary>
    /// Indices into the periods of that day's timetable, not class ids.
    /// </summary>
    public List<int> Attended { get; set; } = new();   // indices into today's Period list
    public bool Present { get; set; }
    public bool Lunch { get; set; }
    /// <summary>
    /// -1 means the student has not arrived that day.
    /// </summary>
    public int ArrivedMinute { get; set; } = -1;
    public bool Closed { get; set; }
    public bool Skipped { get; set; }
    public bool Excused { get; set; }
}

/// <summary>How hard the school work is.</summary>
/// Auto (the default) follows each class's own level; the others fix it at 1, 2 or 3.
public enum DifficultySetting { Auto, Easy, Medium, Hard }

/// <summary>The student's enrolment, gradebooks and school history.</summary>
public sealed class SchoolState
{
    public bool Enrolled { get; set; }
    public int EnrolledDay { get; set; }
    public bool Student { get; set; } = true;
    /// <summary>
    /// -1 means not started.
    /// </summary>
    public int StartDay { get; set; } = -1;
    public int LastClosedDay { get; set; } = -1;
    public List<SchoolDayLog> Days { get; set; } = new();
    /// <summary>
    /// -1 means the allowance is not suspended.
    /// </summary>
    public int AllowanceSuspendedUntil { get; set; } = -1;
    public List<string> Electives { get; set; } = new();   // chosen class ids
    public List<ClassRecord> Classes { get; set; } = new();
    public List<TermResult> Transcript { get; set; } = new();
    public List<Assignment> Homework { get; set; } = new();
    public int UnexcusedAbsences { get; set; }
    public int AttendanceStreak { get; set; }
    public int TermsCompleted { get; set; }
    public bool Graduated { get; set; }
    public int GraduatedDay { get; set; }
    public bool CoreClassesPassed { get; set; }
    public bool GpaMet { get; set; }

    /// <summary>Career the student is working toward. Empty = not chosen yet.</summary>
    public string PlanChosen { get; set; } = "";
    /// <summary>
    /// Derived from PlanChosen and not written to the save.
    /// </summary>
    [JsonIgnore] public bool HasPlan => PlanChosen.Length > 0;

    /// <summary>Still a student and not yet graduated.</summary>
    [JsonIgnore] public bool Active => Student && !Graduated;

    public DifficultySetting Difficulty { get; set; }

    /// <summary>Whether the app-story promo cards are still shown. Default on.</summary>
    public bool ShowAppTips { get; set; } = true;

    public Dictionary<string, int> PromoShownDay { get; set; } = new();

    /// <summary>Scenario waiting to be answered ("" when none).</summary>
    public string PendingEventId { get; set; } = "";
    public string PendingEventClass { get; set; } = "";   // whose class it belongs to
    /// <summary>
    /// -1 lets a scenario be raised on any day, including day 0.
    /// </summary>
    public int LastEventDay { get; set; } = -1;
    /// <summary>
    /// Kept no longer than SchoolEvents.NoRepeat entries.
    /// </summary>
    public List<string> EventHistory { get; set; } = new();  // last few scenario ids

    public List<int> StrategyLessons { get; set; } = new();
    public int LastParentNoteWeek { get; set; } = -1;
}
