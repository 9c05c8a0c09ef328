using WelneLia.Core.Driving;
using WelneLia.Core.Finance;
using WelneLia.Core.Health;
using WelneLia.Core.Jobs;
using WelneLia.Core.Quests;
using WelneLia.Core.School;

namespace WelneLia.Core.State;

/// <summary>
/// Upgrades an older save to the current model when the game loads one. Pure;
/// it only touches what the save itself holds. Every version's backfill lives
/// in its own block below.
///
/// Save versions:
///   1 - quests
///   2 - finance
///   3 - jobs
///   4 - school
///   5 - health
///   6 - driving
///   7 - school days: Present recorded directly
///   8 - school classes: pinned to series 3, level 3
///   9 - the guided tour
/// </summary>
public static class SaveMigrator
{
    /// <summary>True when the save was written by a newer build than this one.</summary>
    public static bool IsFromNewerBuild(SaveModel save)
    {
        // Migrate only counts versions upward, so a newer save has to be caught here before it is
        // loaded.
        return save.SchemaVersion > SaveModel.CurrentSchemaVersion;
    }

    /// <summary>
    /// Each block runs only while the version is below its number and then raises it, so blocks
    /// apply in order and a save already at 9 passes through unchanged.
    /// </summary>
    public static void Migrate(SaveModel save)
    {
        if (save.SchemaVersion < 1)
        {
            save.Quests ??= new QuestState();
            save.SchemaVersion = 1;
        }

        if (save.SchemaVersion < 2)
        {
            save.Finance ??= new FinanceState();
            // Stamping today as the last finance day keeps an old save from being charged for
            // every day it has existed.
            save.Finance.LastFinanceDay = save.Days;
            save.SchemaVersion = 2;
        }

        if (save.SchemaVersion < 3)
        {
            save.Jobs ??= new JobState();
            // Set to today for the same reason, so past days are not processed as missed work.
            save.Jobs.LastProcessedDay = save.Days;
            // SavedLayouts already defaults to an empty list; nothing to backfill.
            save.SchemaVersion = 3;
        }

        if (save.SchemaVersion < 4)
        {
            save.School ??= new SchoolState();
            save.SchemaVersion = 4;
        }

        if (save.SchemaVersion < 5)
        {
            // Backfilling LastRollDay as today means the save simply begins
            // counting at the next daily check.
            save.Health ??= new HealthState();
            save.Health.LastRollDay = save.Days;
            save.SchemaVersion = 5;
        }

        if (save.SchemaVersion < 6)
        {
            save.Driving ??= new DrivingState();
            save.SchemaVersion = 6;
        }

        if (save.SchemaVersion < 7)
        {
            // Before this, Present had to be worked out from whether Attended
            // named anything.
            foreach (SchoolDayLog day in save.School.Days)
                day.Present = day.Present || day.Attended.Count > 0;
            // Uses the School backfilled at version 4, so this block has to stay after that one.
            save.SchemaVersion = 7;
        }

        if (save.SchemaVersion < 8)
        {
            foreach (ClassRecord record in save.School.Classes)
            {
                record.ActiveSeries = 3;
                record.Level = 3;
                // Progress is clamped to 8 lessons, which is the most that carries over into the
                // pinned level 3 series.
                record.LessonsDone = Math.Min(record.LessonsDone, 8);
                // This is read before TestsDone is replaced on the next line; swapping the two
                // lines would lose the final.
                bool hadFinal = record.TestsDone.Contains("mid") || record.TestsDone.Contains("final");
                record.TestsDone = record.TestsDone.Contains("u1") ? new List<string> { "u1" } : new List<string>();
                if (hadFinal)
                {
                    record.TestsDone.Add("final");
                    record.Results.Add(new SeriesResult
                    {
                        Level = 3,
                        Percent = Grading.Percent(record) ?? 0,
                    });
                }
            }
            save.SchemaVersion = 8;
        }

        if (save.SchemaVersion < 9)
        {
            // A save that already finished the old tutorial is not offered the
            // tour; anything else is offered it from the start.
            if (save.StartTutorialCompleted)
            {
                // -1 marks both tour parts as finished, which matches the home tour step's own
                // rule.
                save.TourHomeStep = -1;
                save.TourTownStep = -1;
                save.TourOffered = false;
            }
            else
            {
                save.TourHomeStep = 0;
                save.TourTownStep = 0;
                save.TourOffered = true;
            }
            save.SchemaVersion = 9;
        }
    }
}
