using WelneLia.Core.Health;
using WelneLia.Core.School;
using WelneLia.Core.State;

namespace WelneLia.Core.Jobs;

public enum ReminderKind { Work, School }

/// <summary>A due school or shift reminder, shown as a modal alert with Go and Skip.</summary>
public sealed record Reminder(ReminderKind Kind, string Id, string Title, string Body, string Lot, long StartMinute);

/// <summary>
/// Shift and school reminders sent an hour ahead, modelled on obligations that expire
/// unless you act: skipping a shift costs a no-show, skipping school costs schoolwork.
/// </summary>
public static class ReminderService
{
    public const int LeadMinutes = 60;
    public const int SchoolStartHour = 8;
    public const string SchoolLot = "High School";
    public const double SkippedSchoolGradePenalty = 3.0;

    /// <summary>The reminder to show right now, school first, or null.</summary>
    public static Reminder? Due(SaveModel save)
    {
        var now = ShiftService.NowMinute(save);
        SchoolService.EnsureStarted(save);

        Reminder? school = null;
        var day = ShiftService.DayOf(now);
        // StartDay below zero means school has no start day yet; a school reminder is sent at most
        // once per day.
        if (save.School.Active && day >= save.School.StartDay && save.School.StartDay >= 0
            && ShiftService.IsWeekday(day % 7) && save.SchoolRemindedDay != day)
        {
            // Timetable.SchoolStart is 8:00, matching SchoolStartHour.
            var lessonStart = day * ShiftService.MinutesPerDay + Timetable.SchoolStart;
            // The window runs from an hour before until two hours after the start.
            if (now >= lessonStart - LeadMinutes && now <= lessonStart + 120)
            {
                var minutes = lessonStart - now;
                var body = minutes > 0
                    ? $"School starts at {SchoolStartHour}am, in {minutes} minutes. " +
                      $"Take the bus now: you only need to be there between {SchoolStartHour}am and 12pm."
                    : $"School is on until 12pm. Go now: if you are there any time before 12pm you are marked present.";
                if (!save.School.Enrolled) body += " At school you will choose your classes.";
                if (save.Health.IsSick) body += " You are sick: you can stay home and it will be excused.";
                school = new Reminder(ReminderKind.School, "school" + day, "Time to get ready for school",
                    body, SchoolLot, lessonStart);
            }
        }

        Reminder? work = null;
        foreach (var slot in ShiftService.Active(save).OrderBy(s => s.StartMinute))
        {
            if (save.Jobs.Reminded.Contains(slot.Id)) continue;
            // A shift reminder shows from an hour before until 55 minutes after the shift starts.
            if (now < slot.StartMinute - LeadMinutes || now > slot.StartMinute + 60 - 5) continue;
            var job = JobCatalog.Get(slot.JobId);
            if (job == null) continue;
            // Shifts are sorted, so once a shift starts at or after school time, no later shift
            // can beat the school reminder.
            if (school != null && school.StartMinute <= slot.StartMinute) break; // school wins ties
            var minutesLate = slot.StartMinute - now;
            work = new Reminder(ReminderKind.Work, slot.Id, "Time to get ready for work",
                minutesLate > 0
                    ? $"Your shift at {job.Employer} is {ShiftService.Describe(slot.StartMinute, slot.Hours)}, in " +
                      $"{minutesLate} minutes. Take the bus now to arrive on time."
                    : $"Your shift at {job.Employer} has started. Go now, you are late.",
                job.Lot, slot.StartMinute);
            break;
        }
        // A work reminder is only set when its shift starts before school, so it then takes
        // priority.
        return work ?? school;
    }

    /// <summary>Records a reminder as seen so it is not repeated this day.</summary>
    static void MarkHandled(SaveModel save, Reminder r)
    {
        if (r.Kind == ReminderKind.School)
            save.SchoolRemindedDay = ShiftService.DayOf(ShiftService.NowMinute(save));
        else if (!save.Jobs.Reminded.Contains(r.Id))
            save.Jobs.Reminded.Add(r.Id);
        while (save.Jobs.Reminded.Count > 60) save.Jobs.Reminded.RemoveAt(0);
    }

    public static void Go(SaveModel save, Reminder r) => MarkHandled(save, r);

    /// <summary>Skipping a shift is a no-show; skipping school is recorded as an absence.</summary>
    public static string Skip(SaveModel save, Reminder r)
    {
        MarkHandled(save, r);
        // When sick, skipping either kind goes through calling in sick instead of the normal
        // absence or no-show.
        if (save.Health.IsSick) return HealthService.CallInSick(save);
        if (r.Kind == ReminderKind.School)
        {
            SchoolService.SkipToday(save);
            return $"You skipped school. It is recorded as an absence.";
        }
        var slot = ShiftService.Active(save).FirstOrDefault(s => s.Id == r.Id);
        return slot == null ? "Shift skipped." : ShiftService.Cancel(save, slot, false).Message;
    }
}
