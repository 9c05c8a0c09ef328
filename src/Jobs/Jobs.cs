/*
 * Describes jobs and a player's progress through them. JobCatalog is a fixed, read-only list of
 * five job definitions, each with four levels. The mutable classes track one player's
 * applications, jobs held, booked shifts, cover requests and references. These records link back
 * to the catalog only through a JobId string, and JobCatalog.Get turns that string back into its
 * definition. JobState gathers all of these lists together with the player's permits, counters and
 * default values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace WelneLia.Core.Jobs;

public sealed record JobDef(
    string Id, string Name, string Employer, string Lot, int MinAge, int MinGrade, string Requirement, string Minigame, string Blurb, JobLevel[] Levels)
{
    /// <summary>
    /// Clamps the requested level into 1..Levels.Length before converting it to a zero-based index.
    /// With four levels, 0 or -3 returns the first level and 9 returns the fourth. An empty Levels
    /// array makes Math.Clamp throw, because its minimum would be larger than its maximum.
    /// </summary>
    public JobLevel Level(int level) => Levels[Math.Clamp(level, 1, Levels.Length) - 1];
}

/// <summary>One rung of a job: its title, hourly pay, the hours at the level below needed to reach it, and the task it teaches.</summary>
public sealed record JobLevel(string Title, decimal HourlyPay, int HoursRequired, string Task);

/// <summary>Where an application stands. Submitted, InterviewInvited and Offered are the open stages.</summary>
public enum ApplicationStage { Submitted, InterviewInvited, Offered, Hired, Rejected, Expired }

/// <summary>A booked shift, then how it went.</summary>
public enum ShiftStatus { Booked, Done, Late, Missed, Cancelled }

public static class JobCatalog
{
    /// <summary>
    /// Each catalog entry below defines exactly four levels, which matches this value.
    /// </summary>
    public const int MaxLevel = 4;
    /// <summary>
    /// In every entry the first level needs 0 hours, and later levels need 40, 100 and 200 hours.
    /// Pay rises at each step, for example grocery goes 13, 15, 17, 20. Each entry's Minigame value
    /// is the same as its Id.
    /// </summary>
    public static readonly IReadOnlyList<JobDef> All = new List<JobDef>
    {
        new("grocery", "Grocery clerk", "Ezi's Grocery", "Ezi's Grocery Store", 15, 55, "Friendly, reliable, comfortable on your feet", "grocery",
            "Bag groceries, run the till, stock shelves and eventually lead a shift.",
            [
                new("Bagger", 13m, 0, "Pack bags safely: heavy items first, eggs and bread on top, cold items together."),
                new("Cashier", 15m, 40, "Scan items, take payment and count change back correctly."),
                new("Department lead", 17m, 100, "Rotate stock so the oldest goods sell first and keep shelves full."),
                new("Shift supervisor", 20m, 200, "Solve till problems and count the till at the end of the shift.")
            ]),
        new("fastfood", "Fast-food crew", "Big Bun Burgers", "Cafe / Hangout", 16, 55, "Fast learner who stays calm under pressure", "fastfood",
            "Build orders, run the grill and fryer, then lead the crew.",
            [
                new("Crew member", 14m, 0, "Assemble each order exactly as the ticket says."),
                new("Grill and fry station", 15m, 40, "Cook to the right time and temperature so food is safe."),
                new("Shift lead", 16.50m, 100, "Prioritise the order queue and keep the line moving."),
                new("Assistant manager", 20m, 200, "Cash up, schedule the crew and handle the rush.")
            ]),
        new("retail", "Retail associate", "Harbour & Main Department Store", "Mall", 16, 60, "Good with people and tidy", "retail",
            "Help shoppers, fold and restock, build displays and supervise a department.",
            [
                new("Floor associate", 14m, 0, "Fold clothes and return each item to the right size and rack."),
                new("Sales specialist", 16m, 40, "Match what the customer needs to the right product."),
                new("Visual merchandiser", 17.50m, 100, "Arrange displays to the layout plan."),
                new("Department supervisor", 21m, 200, "Decide markdowns and count the stock.")
            ]),
        new("barista", "Cafe barista", "Corner Bean Cafe", "Cafe", 16, 55, "Neat, quick and good with customers", "barista",
            "Make coffee, train the new hires and manage the shift.",
            [
                new("Barista", 14m, 0, "Make each drink in the right order of steps."),
                new("Senior barista", 15.50m, 40, "Keep several orders going at once."),
                new("Trainer", 17m, 100, "Spot and fix a trainee's mistakes."),
                new("Shift manager", 20m, 200, "Order supplies and fix the rota.")
            ]),
        new("library", "Library assistant", "Willow Creek Library", "Library", 16, 65, "Organised, quiet and careful with details", "library",
            "Shelve books, help visitors, book rooms and run the front desk.",
            [
                new("Library aide", 14.50m, 0, "Shelve books in call-number order."),
                new("Library assistant", 16.50m, 40, "Check items in and out and file records without mistakes."),
                new("Coordinator", 18.50m, 100, "Fit room bookings together without clashes."),
                new("Office lead", 21m, 200, "Sort out which request is most urgent.")
            ])
    };

    /// <summary>
    /// Compares ids with ordinal, case-sensitive string equality. It returns null when no job
    /// matches, so callers have to handle a missing definition.
    /// </summary>
    public static JobDef Get(string id) => All.FirstOrDefault(j => j.Id == id);
}

/// <summary>
/// Holds its day values as whole-day integers. String properties default to empty strings, so a new
/// instance never holds null text.
/// </summary>
public sealed class JobApplication
{
    public string Id { get; set; } = "";
    public string JobId { get; set; } = "";
    public int AppliedDay { get; set; }
    public int ReplyDay { get; set; }
    public int ExpiresDay { get; set; }
    public ApplicationStage Stage { get; set; }
    public int InterviewScore { get; set; }
    public string Feedback { get; set; } = "";
}

public sealed class Employment
{
    public string JobId { get; set; } = "";
    /// <summary>
    /// Starts at 1, the lowest level that JobDef.Level maps to directly without clamping.
    /// </summary>
    public int Level { get; set; } = 1;
    public int HireDay { get; set; }
    /// <summary>
    /// HoursWorked is a running total. HoursAtLevel is kept separately, so the two can differ.
    /// </summary>
    public double HoursWorked { get; set; }
    public double HoursAtLevel { get; set; }
    public int Shifts { get; set; }
    public bool Onboarded { get; set; }
    /// <summary>
    /// Starts at 70, not zero, so a new hire does not begin with the lowest possible average.
    /// </summary>
    public double PerformanceAverage { get; set; } = 70;
    /// <summary>
    /// -1 is the default and means no notice day has been recorded.
    /// </summary>
    public int NoticeDay { get; set; } = -1;
    public decimal UnpaidGross { get; set; }
    public int Strikes { get; set; }
    public int ShiftsAtLastReview { get; set; }
    public int GoodTasksAtLevel { get; set; }
    public int Warnings { get; set; }
    public int ShiftsAtLastWarningCheck { get; set; }
    /// <summary>
    /// -1 is the default and means no day has been auto-filled yet.
    /// </summary>
    public int AutoFilledThroughDay { get; set; } = -1;
}

public sealed class CoverRequest
{
    public string Id { get; set; } = "";
    public string JobId { get; set; } = "";
    /// <summary>
    /// A minute count stored as a long. It is kept separately from the whole-day ExpiresDay.
    /// </summary>
    public long StartMinute { get; set; }
    public int Hours { get; set; }
    public int ExpiresDay { get; set; }
}

public sealed class ShiftSlot
{
    public string Id { get; set; } = "";
    public string JobId { get; set; } = "";
    public long StartMinute { get; set; }
    public int Hours { get; set; }
    /// <summary>
    /// Defaults to Booked, the first enum value, until the shift's outcome is set.
    /// </summary>
    public ShiftStatus Status { get; set; }
    public int Score { get; set; }
    public decimal Pay { get; set; }

    /// <summary>
    /// Stored apart from Pay, so the two amounts stay distinct.
    /// </summary>
    public decimal Premium { get; set; }

}

public sealed class JobReference
{
    public string Employer { get; set; } = "";
    public string Title { get; set; } = "";
    public int Day { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>
/// Every collection starts empty rather than null, so a new instance can be added to or iterated
/// right away.
/// </summary>
public sealed class JobState
{
    public bool WorkPermit { get; set; }

    public int InterviewsAttended { get; set; }

    public bool FoodHandlerCard { get; set; }

    public bool WorkplaceBasics { get; set; }

    public int BestTenureDays { get; set; }

    public List<JobApplication> Applications { get; set; } = [];
    public List<Employment> Jobs { get; set; } = [];
    /// <summary>
    /// Maps a string key to a day number.
    /// </summary>
    public Dictionary<string, int> RetryDay { get; set; } = [];
    /// <summary>
    /// Starts at 1.
    /// </summary>
    public int NextId { get; set; } = 1;
    /// <summary>
    /// -1 means no day has been processed yet.
    /// </summary>
    public int LastProcessedDay { get; set; } = -1;
    public List<ShiftSlot> Shifts { get; set; } = [];
    public Dictionary<string, int> ExamRetryDay { get; set; } = [];
    public List<JobReference> References { get; set; } = [];
    /// <summary>
    /// A set, so adding a certificate that is already held does nothing.
    /// </summary>
    public HashSet<string> Certificates { get; set; } = [];
    public List<CoverRequest> CoverRequests { get; set; } = [];
    /// <summary>
    /// A list, so unlike Certificates it can hold the same string more than once.
    /// </summary>
    public List<string> Reminded { get; set; } = [];
    /// <summary>
    /// Defaults to on for a new state.
    /// </summary>
    public bool AutoSchedule { get; set; } = true;
}
