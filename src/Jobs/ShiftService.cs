/*
 * Runs work shifts on the game clock, where game-time seconds become whole minutes, days and
 * weekdays numbered 0 to 6. Manual Book and background AutoBook both add a slot only after
 * CannotBook checks the booking window, school hours, opening hours, under-18 limits and overlaps,
 * and both take ids from save.Jobs.NextId. A slot leaves Booked by Cancel, Complete or
 * ProcessMissed. Complete adds each shift's pay to the job's UnpaidGross, which PayAll hands to
 * Payroll and then zeroes. Missed shifts add strikes, and reaching StrikesToFire removes the job
 * and cancels its booked shifts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.State;

namespace WelneLia.Core.Jobs;

/// <summary>Booking, cancelling and settling shifts. Employers fill the week in the background.</summary>
public static class ShiftService
{
    /// <summary>In-game minutes per in-game day.</summary>
    public const int MinutesPerDay = 24 * 60;

    /// <summary>School hours, weekdays only.</summary>
    public const int SchoolStartHour = 8, SchoolEndHour = 12;

    /// <summary>Arriving more than this many in-game minutes after the start is lateness.</summary>
    public const int LateGraceMinutes = 10;
    /// <summary>Not turning up this long after a start time is a strike.</summary>
    public const int NoShowAfterMinutes = 60;

    /// <summary>A shift can be started this many minutes early.</summary>
    public const int EarlyArrivalMinutes = 15;

    /// <summary>Strikes before the employer sacks you.</summary>
    public const int StrikesToFire = 3;

    /// <summary>How far ahead employers fill the week.</summary>
    public const int BookAheadDays = 14;

    /// <summary>Legal work hours for under-18s, against the player's years.</summary>
    public const int MinorWeekdayMaxHours = 3;
    public const int MinorWeekendMaxHours = 8;
    /// <summary>
    /// WeekHours checks this weekly cap. Its weeks are fixed blocks of seven days counted from day
    /// 0.
    /// </summary>
    public const int MinorWeekMaxHours = 18;
    /// <summary>School nights end by this hour.</summary>
    public const int MinorLatestEndHour = 19;

    // --- Game time ----------------------------------------------------------

    /// <summary>Whole in-game minutes since Day 0, 00:00.</summary>
    public static long NowMinute(SaveModel save) => (long)Math.Floor(save.GameTimeSeconds / 60.0);

    /// <summary>
    /// Minute 0 is day 0 and weekday 0. For example, minute 3000 is day 2 (3000 / 1440), so it is
    /// weekday 2.
    /// </summary>
    public static int DayOf(long minute) => (int)(minute / MinutesPerDay);
    public static int WeekdayOf(long minute) => DayOf(minute) % 7;

    /// <summary>Hour of day as <c>8.5</c>.</summary>
    public static double HourOf(long minute) => minute % MinutesPerDay / 60.0;

    /// <summary>
    /// Weekdays 1 to 5 are school days, and 0 and 6 are the weekend.
    /// </summary>
    public static bool IsWeekday(int weekday) => weekday >= 1 && weekday <= 5;

    /// <summary>"Sat 9am-5pm".</summary>
    public static string Describe(long minute, int hours)
    {
        // The start is cut to a whole hour, so a 16:30 start reads as 4pm.
        var start = (int)HourOf(minute);
        return SaveModel.DaysOfWeek[WeekdayOf(minute)] + " " + Clock(start) + "-" + Clock(start + hours);
    }

    /// <summary>
    /// Both 0 and 12 show as 12, and hour24 % 24 lets an end past midnight wrap. For example, 22 +
    /// 4 = 26 gives "2am".
    /// </summary>
    private static string Clock(int hour24) => $"{(hour24 % 12 == 0 ? 12 : hour24 % 12)}{(hour24 % 24 < 12 ? "am" : "pm")}";

    // --- Validity -----------------------------------------------------------

    /// <summary>Null if a shift can be booked; otherwise the reason.</summary>
    public static string? CannotBook(SaveModel save, Employment job, long start, int hours)
    {
        var def = JobCatalog.Get(job.JobId);
        if (def == null) return "Unknown job.";
        if (!job.Onboarded) return "Finish your paperwork first.";
        // A start exactly 60 minutes from now is allowed.
        if (start < NowMinute(save) + 60) return "Book at least an hour ahead.";
        if (start > NowMinute(save) + BookAheadDays * MinutesPerDay) return $"You can book up to two weeks ahead.";

        int weekday = WeekdayOf(start);
        double hour = HourOf(start);
        // end is a fractional hour and is not wrapped at 24. Later checks therefore treat a shift
        // that runs past midnight as if it were all on the start day.
        double end = hour + hours;

        // School takes weekday mornings.
        if (IsWeekday(weekday) && hour < SchoolEndHour && end > SchoolStartHour)
            return $"That clashes with school (weekdays {SchoolStartHour}am-{SchoolEndHour}pm).";

        // Opening hours.
        if (LocationCatalog.TryGet(def.Lot, out var loc) && (!loc.Hours.IsOpen(weekday, hour) || !loc.Hours.IsOpen(weekday, end - 0.01)))
            return $"{def.Employer} is not open for that whole shift.";

        // Child labour law for under-18s.
        if (save.Finance.PlayerAge < HiringService.AdultAge)
        {
            // On school days an under-18 shift may last at most 3 hours and must end by 19:00, so
            // a 16:00 start can run 3 hours. On weekend days it may last at most 8 hours.
            if (IsWeekday(weekday))
            {
                if (hours > MinorWeekdayMaxHours) return $"Under 18 you can work at most {MinorWeekdayMaxHours} hours on a school day.";
                if (end > MinorLatestEndHour) return $"Under 18 you must finish by {Clock(MinorLatestEndHour)} on school nights.";
            }
            else if (hours > MinorWeekendMaxHours) return $"Under 18 you can work at most {MinorWeekendMaxHours} hours on a weekend day.";

            // The new shift counts toward the weekly total. With 16 hours already booked this
            // week, a 3-hour shift gives 19, which is over 18, so it is refused.
            if (WeekHours(save, start) + hours > MinorWeekMaxHours)
                return $"Under 18 you can work at most {MinorWeekMaxHours} hours in a school week.";
        }

        // No double booking.
        foreach (var other in Active(save))
        {
            // Ranges overlap only if each starts before the other ends, so a shift may start
            // exactly when another ends. Only Booked shifts count.
            if (start < other.StartMinute + other.Hours * 60 && other.StartMinute < start + hours * 60)
                return $"You already have a shift at that time.";
        }
        return null;
    }

    /// <summary>The usual week an employer fills: two weekday afternoons and one weekend morning.</summary>
    public static IReadOnlyList<(int Day, int StartHour, int Hours)> UsualWeek(SaveModel save, JobDef def)
    {
        // Jobs with id "grocery" or "fastfood" get 4-hour shifts, and all others get 3.
        int hours = def.Id is "grocery" or "fastfood" ? 4 : 3;
        // Under-18 weekday shifts are cut to 3 hours, so a grocery weekday shift becomes 3 hours
        // while its weekend shift stays at 4.
        int weekdayHours = save.Finance.PlayerAge < HiringService.AdultAge ? Math.Min(hours, MinorWeekdayMaxHours) : hours;
        // The shifts fall on weekdays 2 and 4 at 16:00 and weekday 6 at 10:00. A 3-hour weekday
        // shift then ends at 19:00, which is the latest an under-18 may finish.
        return
        [
            (2, 16, weekdayHours),
            (4, 16, weekdayHours),
            (6, 10, hours),
        ];
    }

    /// <summary>Keep every active job's week filled for the next <see cref="BookAheadDays"/> days.</summary>
    public static void AutoBook(SaveModel save)
    {
        if (!save.Jobs.AutoSchedule) return;
        int fromDay = DayOf(NowMinute(save));
        // The window covers 14 days, with today included.
        int toDay = fromDay + BookAheadDays - 1;

        foreach (var job in save.Jobs.Jobs)
        {
            // Jobs are skipped if they are not onboarded, under notice (NoticeDay 0 or more), or
            // already filled to the end of the window.
            if (!job.Onboarded || job.NoticeDay >= 0 || job.AutoFilledThroughDay >= toDay) continue;
            var def = JobCatalog.Get(job.JobId);
            if (def == null) continue;

            // Filling resumes after the last day already filled, so days already covered are never
            // refilled, even if their shifts were cancelled.
            int fillFrom = Math.Max(job.AutoFilledThroughDay + 1, fromDay);
            var usual = UsualWeek(save, def);

            for (int day = fillFrom; day <= toDay; day++)
            foreach (var (shiftDay, startHour, hours) in usual)
            {
                // The calendar day is matched to the usual weekday by day % 7.
                if (day % 7 != shiftDay) continue;
                // For example, day 9 at 16:00 gives 9 × 1440 + 960 = 13920. The long cast keeps
                // the product out of int range.
                long start = day * (long)MinutesPerDay + startHour * 60;
                // A usual slot that fails validation is dropped without notice, for example one
                // less than an hour away or one that clashes with another shift.
                if (CannotBook(save, job, start, hours) != null) continue;
                save.Jobs.Shifts.Add(new ShiftSlot { Id = "s" + save.Jobs.NextId++, JobId = job.JobId, StartMinute = start, Hours = hours });
            }
            // The job is marked filled through the window end even when some slots were dropped,
            // so those slots are not tried again.
            job.AutoFilledThroughDay = toDay;
        }
    }

    public static IEnumerable<ShiftSlot> Active(SaveModel save) => save.Jobs.Shifts.Where(s => s.Status == ShiftStatus.Booked);

    public static int WeekHours(SaveModel save, long minute)
    {
        int week = DayOf(minute) / 7;
        // Booked, Done and Late shifts in the same week count toward the total, while Cancelled
        // and Missed shifts do not.
        return save.Jobs.Shifts.Where(s => s.Status != ShiftStatus.Cancelled && s.Status != ShiftStatus.Missed && DayOf(s.StartMinute) / 7 == week)
            .Sum(s => s.Hours);
    }

    /// <summary>Book a shift, enforcing school, open hours and minor WTR. The returned <see cref="HireResult"/> is the failure reason, if any.</summary>
    public static HireResult Book(SaveModel save, Employment job, long start, int hours)
    {
        var reason = CannotBook(save, job, start, hours);
        if (reason != null) return new HireResult(false, reason);

        // NextId is read and then incremented, so each slot gets a new "s" number.
        save.Jobs.Shifts.Add(new ShiftSlot { Id = "s" + save.Jobs.NextId++, JobId = job.JobId, StartMinute = start, Hours = hours });
        FinanceEvents.Raise("shift_booked");
        return new HireResult(true, $"Shift booked: {Describe(start, hours)}.");
    }

    /// <summary>Cancelling with a day's notice is fine; less reflects badly.</summary>
    public static HireResult Cancel(SaveModel save, ShiftSlot slot, bool sick = false)
    {
        if (slot.Status != ShiftStatus.Booked) return new HireResult(false, "That shift cannot be cancelled.");
        // The value is in minutes until the start and is compared with MinutesPerDay below.
        long hoursAhead = slot.StartMinute - NowMinute(save);
        // The status changes before the sick check, so calling in sick still cancels the shift but
        // carries no penalty.
        slot.Status = ShiftStatus.Cancelled;

        if (sick) return new HireResult(true, "You called in sick. Your employer understands.");
        if (hoursAhead < MinutesPerDay)
        {
            var job = save.Jobs.Jobs.FirstOrDefault(j => j.JobId == slot.JobId);
            if (job != null)
            {
                // Less than 1440 minutes' notice takes 3 points off the performance average, never
                // below 0. The penalty applies only while the job is still held.
                job.PerformanceAverage = Math.Max(0, job.PerformanceAverage - 3);
                return new HireResult(true, "Shift cancelled. Less than a day's notice reflects badly on your reliability.");
            }
        }
        return new HireResult(true, "Shift cancelled with plenty of notice.");
    }

    /// <summary>The booked shift the player can start at this location right now, if any.</summary>
    public static ShiftSlot? Due(SaveModel save, string lot)
    {
        long now = NowMinute(save);
        // The window runs from 15 minutes before the start to 60 minutes after it. If more than
        // one shift is in the window, the earliest one is returned.
        return Active(save)
            .Where(s => JobCatalog.Get(s.JobId)?.Lot == lot && now >= s.StartMinute - EarlyArrivalMinutes && now <= s.StartMinute + NoShowAfterMinutes)
            .OrderBy(s => s.StartMinute).FirstOrDefault();
    }

    /// <summary>
    /// Arriving exactly 10 minutes after the start is still on time.
    /// </summary>
    public static bool IsLate(SaveModel save, ShiftSlot slot) => NowMinute(save) > slot.StartMinute + LateGraceMinutes;

    /// <summary>Settle a finished shift. <paramref name="taskScore"/> runs from 0 to 1.</summary>
    public static HireResult Complete(SaveModel save, ShiftSlot slot, double taskScore, bool wasLate, int goodTasks = 0)
    {
        var job = save.Jobs.Jobs.FirstOrDefault(j => j.JobId == slot.JobId);
        var def = JobCatalog.Get(slot.JobId);
        if (job == null || def == null || slot.Status != ShiftStatus.Booked) return new HireResult(false, "No shift to complete.");

        // For example, 10 per hour for 4 hours with a Premium of 0.5 gives 10 × 4 × 1.5 = 60.
        decimal pay = Money.Round(def.Level(job.Level).HourlyPay * slot.Hours * (1 + slot.Premium));
        // For example, a task score of 0.8 with a multiplier of 1 gives 80, or 70 if late. The
        // result is clamped to 0–100.
        double shiftScore = Math.Clamp(taskScore * 100 * NeedsSystem.PerformanceMultiplier(save) - (wasLate ? 10 : 0), 0, 100);

        slot.Status = wasLate ? ShiftStatus.Late : ShiftStatus.Done;
        slot.Score = (int)Math.Round(shiftScore);
        slot.Pay = pay;

        // Running average of shift scores.
        job.UnpaidGross += pay;
        job.HoursWorked += slot.Hours;
        job.HoursAtLevel += slot.Hours;
        // For example, an average of 70 over 2 shifts plus a new score of 85 gives (140 + 85) / 3
        // = 75. Penalties that Cancel and ProcessMissed applied directly are folded into this
        // mean.
        job.PerformanceAverage = job.Shifts == 0 ? shiftScore : (job.PerformanceAverage * job.Shifts + shiftScore) / (job.Shifts + 1);
        job.Shifts++;
        job.GoodTasksAtLevel += goodTasks;
        // A premium shift adds 2 points after the average is updated, capped at 100.
        if (slot.Premium > 0) job.PerformanceAverage = Math.Min(100, job.PerformanceAverage + 2);
        FinanceEvents.Raise("shift_done");
        return new HireResult(true, $"Shift done: score {slot.Score}/100, {Money.Format(pay)} earned (paid on Friday).");
    }

    // --- Background: missed shifts, Friday pay and recruiting ---------------

    public static void ProcessMissed(SaveModel save)
    {
        long now = NowMinute(save);
        // The query is copied to a list because the loop changes statuses and removes jobs while
        // it runs.
        foreach (var slot in save.Jobs.Shifts.Where(s => s.Status == ShiftStatus.Booked && now > s.StartMinute + NoShowAfterMinutes).ToList())
        {
            // The slot becomes Missed even when its job or definition is gone. In that case no
            // strike or notice follows.
            slot.Status = ShiftStatus.Missed;
            var job = save.Jobs.Jobs.FirstOrDefault(j => j.JobId == slot.JobId);
            var def = JobCatalog.Get(slot.JobId);
            if (job == null || def == null) continue;

            job.Strikes++;
            job.PerformanceAverage = Math.Max(0, job.PerformanceAverage - 10);

            if (job.Strikes >= StrikesToFire)
            {
                // On dismissal the job is removed, its other booked shifts are cancelled, and
                // RetryDay is set to 28 days after save.Days.
                save.Jobs.Jobs.Remove(job);
                foreach (var later in save.Jobs.Shifts.Where(s => s.JobId == def.Id && s.Status == ShiftStatus.Booked)) later.Status = ShiftStatus.Cancelled;
                save.Jobs.RetryDay[def.Id] = save.Days + 28;
                NotificationCenter.Post(save, NotificationKind.System, "Employment ended: " + def.Employer,
                    $"You missed {StrikesToFire} shifts without telling anyone, so {def.Employer} has let you go. Employers rely on their schedule. They will not rehire you for a while, and this may affect a reference.");
                FinanceEvents.Raise("job_fired");
            }
            else
            {
                NotificationCenter.Post(save, NotificationKind.System, "Missed shift: " + def.Employer,
                    $"You did not show up for your {Describe(slot.StartMinute, slot.Hours)} shift. That is strike {job.Strikes} of {StrikesToFire}. If you cannot work, cancel at least a day ahead.");
            }
        }
    }

    /// <summary>
    /// Each job's accumulated gross goes to Payroll, and then UnpaidGross is zeroed so a later run
    /// does not pay it again.
    /// </summary>
    public static void PayAll(SaveModel save)
    {
        foreach (var job in save.Jobs.Jobs.Where(j => j.UnpaidGross > 0))
        {
            var def = JobCatalog.Get(job.JobId);
            // A job missing from the catalog is paid under the name "Employer".
            Payroll.Run(save, def?.Employer ?? "Employer", job.UnpaidGross);
            job.UnpaidGross = 0;
            FinanceEvents.Raise("job_paid");
        }
    }
}
