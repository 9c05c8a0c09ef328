/*
 * Runs an employee's path through a job, using the shared Jobs section of the SaveModel for
 * employments, shifts, cover requests, references and retry days. Review checks promotion
 * requirements in a fixed order: hours and shifts since the last review, then certificate, skill
 * tasks, school record and finally average score. ProcessDay is the daily pass over every job. It
 * expires cover requests, then for each job it completes a notice, runs the performance check
 * (which may fire), rolls for a weekly layoff, or may offer a cover shift. Every departure goes
 * through End, which pays wages still owed, removes the employment and cancels that job's booked
 * shifts and cover requests.
 */
using WelneLia.Core.Finance;
using WelneLia.Core.State;

namespace WelneLia.Core.Jobs;

/// <summary>
/// The full employee life cycle: starting shifts count toward your experience at a level,
/// promotions are reviewed once enough hours and shifts are done, reference letters are
/// written on departure, and notice or an unannounced quit shapes what you can do next.
/// </summary>
public static class ProgressionService
{
    // Promotion criteria (hour requirements live on each JobLevel).
    public const int MinShiftsBetweenReviews = 3;
    /// <summary>
    /// Review fails when PerformanceAverage is below this, so an average of 74.9 fails and 75
    /// passes.
    /// </summary>
    public const double PromotionScore = 75;
    // Skill gates: a percentage of prepared tasks must be done well, to a minimum grade.

    public static readonly int[] SkillTasksForLevel = [0, 0, 4, 8, 12];
    /// <summary>
    /// Fraction form of the 90% that Review's skill-task message quotes.
    /// </summary>
    public const double GoodTaskScore = 0.9;
    // Departure rules.
    public const int NoticeDays = 7;
    /// <summary>
    /// FinishExam stores the day of a failed attempt plus this, and CanTakeExam waits for it. A
    /// failure on day 10 allows a retry from day 11.
    /// </summary>
    public const int ExamRetryDays = 1;
    /// <summary>
    /// Stored in RetryDay under the job id when quitting without notice. Leaving after notice and
    /// being laid off set no retry day here.
    /// </summary>
    public const int QuitNowRetryDays = 28;
    /// <summary>
    /// Stored in RetryDay by CheckPerformance when a second warning ends the job.
    /// </summary>
    public const int FiredRetryDays = 56;
    /// <summary>
    /// A layoff also needs Days % 7 == 0. An employee hired on day 5 reaches 28 days on day 33, so
    /// the first possible layoff is day 35.
    /// </summary>
    public const int MinTenureDaysBeforeLayoff = 28;
    // Performance warnings: checked every few shifts for below-standard work.
    public const int WarningCheckShifts = 5;
    /// <summary>
    /// Strict less-than. Clearing a warning needs 65, so averages from 50 to 64 neither add nor
    /// remove a warning.
    /// </summary>
    public const double WarningScore = 50.0;
    // Schoolwork standards for the higher levels.
    public const int SecondTierMinGrade = 70;
    /// <summary>
    /// Compared with AttendanceRate as a fraction and shown as 90% through the P0 format.
    /// </summary>
    public const double SecondTierMinAttendance = 0.90;
    // Cover shifts: premium pay for working someone else's planned shift.
    public static readonly decimal CoverPremium = 0.25m;
    /// <summary>
    /// A request posted on day 9 expires on day 12, and ProcessDay removes it only once Days &gt;
    /// 12, so it can still be accepted on day 12.
    /// </summary>
    public const int CoverExpiryDays = 3;

    /// <summary>The next level, or null when there is none.</summary>
    public static JobLevel? NextLevel(Employment e)
    {
        var def = JobCatalog.Get(e.JobId);
        // Null both for an unknown job id and for an employee already at MaxLevel.
        return def != null && e.Level < JobCatalog.MaxLevel ? def.Level(e.Level + 1) : null;
    }

    /// <summary>How many well-done tasks your next promotion needs (0 at the first two levels).</summary>
    public static int SkillTasksNeeded(Employment e) => e.Level < JobCatalog.MaxLevel ? SkillTasksForLevel[e.Level + 1] : 0;

    public static double AttendanceRate(SaveModel save)
    {
        var total = save.SchoolDaysAttended + save.SchoolDaysSkipped;
        // With no recorded school days the rate is 1.0, so a new save is not blocked. Eighteen
        // days attended and two skipped give exactly 0.9, which passes.
        return total == 0 ? 1.0 : (double)save.SchoolDaysAttended / total;
    }

    /// <summary>Schoolwork standards required for a given level, or null when met.</summary>
    public static string? SchoolRecordBlocker(SaveModel save, int targetLevel)
    {
        // Levels 1 and 2 have no school requirement. From level 3 the grade is checked before
        // attendance, and only the first failure is reported.
        if (targetLevel < 3) return null;
        // The grade is a percentage; compare it to a stated letter requirement.
        if (save.HomeworkGrade < SecondTierMinGrade)
            return $"A level {targetLevel} position needs a grade of at least " +
                   $"{HomeworkQuizBank.LetterFor(SecondTierMinGrade)} at school " +
                   $"(yours is {HomeworkQuizBank.LetterFor(save.HomeworkGrade)}).";
        if (AttendanceRate(save) < SecondTierMinAttendance)
            return $"A level {targetLevel} position needs school attendance of at least " +
                   $"{SecondTierMinAttendance:P0} (yours is {AttendanceRate(save):P0}).";
        return null;
    }

    /// <summary>What blocks promotion to the next level, or null when you qualify to be reviewed.</summary>
    public static string? PromotionBlocker(SaveModel save, Employment e)
    {
        // Checks in order: top level, hours at this level, then shifts since the last review. With
        // 40 hours required and 32.5 worked the message asks for 7.5 more. With 12 shifts and the
        // last review at 10, it asks for 1 more shift.
        var next = NextLevel(e);
        if (next == null) return "You are already at the top level.";
        if (e.HoursAtLevel < next.HoursRequired)
            return $"Work {next.HoursRequired - e.HoursAtLevel:0.#} more hours to be considered for {next.Title}.";
        if (e.Shifts - e.ShiftsAtLastReview < MinShiftsBetweenReviews)
            return $"Work {MinShiftsBetweenReviews - (e.Shifts - e.ShiftsAtLastReview)} more shifts before your next review.";
        return null;
    }

    /// <summary>The certificate you must hold for a promotion, when it is missing.</summary>
    public static string? CertificateBlocker(SaveModel save, Employment e)
    {
        // Looks up the certificate for the next level without checking whether one exists, so
        // callers must make sure the employee is below the top level.
        var cert = ExamBank.Required(e.JobId, e.Level + 1);
        return ExamBank.Has(save.Jobs, cert) ? null
            : $"You need the {cert} first. Take the exam in My jobs.";
    }

    /// <summary>Whether you may take the exam right now (retry day reached).</summary>
    public static bool CanTakeExam(SaveModel save, Employment e)
    {
        var cert = ExamBank.Required(e.JobId, e.Level + 1);
        // All three must hold: below the top level, certificate not yet held, and retry day
        // reached. A certificate that was never failed has no entry, so the default value lets its
        // exam be taken at once.
        return e.Level < JobCatalog.MaxLevel && !ExamBank.Has(save.Jobs, cert)
            && save.Days >= save.Jobs.ExamRetryDay.GetValueOrDefault(cert);
    }

    /// <summary>Record an exam attempt. Pass: the certificate is granted. Fail: retry tomorrow.</summary>
    public static HireResult FinishExam(SaveModel save, Employment e, int correct, int total)
    {
        var cert = ExamBank.Required(e.JobId, e.Level + 1);
        if (ExamBank.Passed(correct, total))
        {
            ExamBank.Grant(save.Jobs, cert);
            NotificationCenter.Post(save, NotificationKind.Job, "Certificate earned: " + cert,
                $"You passed with {correct} of {total}. This certificate is required for " +
                "your next promotion and looks good on a resume.");
            FinanceEvents.Raise("job_exam_passed");
            return new HireResult(true, $"Passed ({correct}/{total})! You earned the {cert}.");
        }
        // Only failure changes state here; it sets the next allowed attempt.
        save.Jobs.ExamRetryDay[cert] = save.Days + ExamRetryDays;
        // The pass mark shown is the rounded-up share of questions. For example, 10 questions at a
        // share of 0.75 give ceiling(7.5) = 8.
        return new HireResult(false, $"{correct} of {total}. You need {(int)Math.Ceiling(total * ExamBank.PassShare)}. Study and try again tomorrow.");
    }

    /// <summary>Formal review. You must earn the next level by proving the hours, certificate and skill work.</summary>
    public static HireResult Review(SaveModel save, Employment e)
    {
        var def = JobCatalog.Get(e.JobId);
        var next = NextLevel(e);
        if (def == null || next == null) return new HireResult(false, "Nothing to review.");
        var blocker = PromotionBlocker(save, e);
        if (blocker != null) return new HireResult(false, blocker);
        // Set once hours and shifts pass but before the certificate, skill, school and score
        // checks. A review that fails any of those still uses up the window, and the next one
        // needs MinShiftsBetweenReviews more shifts.
        e.ShiftsAtLastReview = e.Shifts;
        var cert = CertificateBlocker(save, e);
        if (cert != null)
            return new HireResult(false, "Your manager is happy with the hours, but " + cert[0].ToString().ToLowerInvariant() + cert[1..]);
        var need = SkillTasksNeeded(e);
        if (e.GoodTasksAtLevel < need)
            return new HireResult(false,
                $"Skill task chain: you have {e.GoodTasksAtLevel} of {need} well-done tasks " +
                $"(90% or better) for {next.Title}. Keep practising.");
        var sr = SchoolRecordBlocker(save, e.Level + 1);
        if (sr != null) return new HireResult(false, sr);
        // The score is checked last, and this is the only failed review that also posts a
        // notification.
        if (e.PerformanceAverage < PromotionScore)
        {
            NotificationCenter.Post(save, NotificationKind.Job, "Performance review: " + def.Employer,
                $"Your average score is {e.PerformanceAverage:0}. You need {PromotionScore:0}" +
                " for a promotion. Arrive rested and on time, and focus on accuracy.");
            return new HireResult(false, $"Review done: your score of {e.PerformanceAverage:0} is below the {PromotionScore:0} needed. Keep improving.");
        }
        // PerformanceAverage, Warnings and strikes carry over to the new level. Only hours and
        // well-done tasks restart.
        e.Level++;
        e.HoursAtLevel = 0;
        e.GoodTasksAtLevel = 0; // the chain starts again for the next level
        NotificationCenter.Post(save, NotificationKind.Job, "Promotion: " + next.Title,
            $"Congratulations! {def.Employer} is promoting you to {next.Title}. New pay: " +
            $"{Money.Format(next.HourlyPay)} an hour. {next.Task}");
        FinanceEvents.Raise("job_promoted");
        return new HireResult(true, $"Promoted to {next.Title} at {Money.Format(next.HourlyPay)} an hour!");
    }

    static string RefNote(Employment e)
    {
        // Over 85 with no strikes is Excellent. Over 70 with at most one strike is Good, so an
        // average of 90 with one strike gets Good. Anything else is Fair.
        if (e.PerformanceAverage >= 85 && e.Strikes == 0)
            return "Excellent: reliable, hard working and a pleasure to have on the team.";
        return e.PerformanceAverage >= 70 && e.Strikes < 2
            ? "Good: dependable and willing to learn."
            : "Fair: completed the role; punctuality and quality could improve.";
    }

    static void AddReference(SaveModel save, Employment e)
    {
        var def = JobCatalog.Get(e.JobId);
        // Covers both the notice and layoff paths. Someone who leaves after fewer than two shifts
        // gets no letter.
        if (def == null || e.Shifts < 2) return; // nothing meaningful to recommend yet
        // Must run before End, while the employment still exists, so the title is the level held
        // on departure.
        save.Jobs.References.Add(new JobReference
        {
            Employer = def.Employer,
            Title = def.Level(e.Level).Title,
            Note = RefNote(e),
            Day = save.Days
        });
        NotificationCenter.Post(save, NotificationKind.Job, "Reference letter: " + def.Employer,
            $"{def.Employer} wrote you a reference as {def.Level(e.Level).Title}. {RefNote(e)}" +
            " Use it when you apply for other jobs.");
    }

    /// <summary>Give notice (counts down normal wages) or quit on the spot (no reference).</summary>
    public static HireResult Quit(SaveModel save, Employment e, bool withNotice)
    {
        var def = JobCatalog.Get(e.JobId);
        if (def == null) return new HireResult(false, "Unknown job.");
        if (withNotice)
        {
            // A negative NoticeDay means no notice is pending.
            if (e.NoticeDay >= 0) return new HireResult(false, "You have already given notice.");
            // Notice given on day 20 sets the last day to 27, and ProcessDay ends the job on the
            // first day with Days >= 27.
            e.NoticeDay = save.Days + NoticeDays;
            NotificationCenter.Post(save, NotificationKind.Job, "Notice given: " + def.Employer,
                $"You gave a week's notice. Your last day is day {e.NoticeDay}. Keep working your shifts" +
                " so you leave on good terms.");
            return new HireResult(true, $"Notice given. Your last day is day {e.NoticeDay}.");
        }
        // An immediate quit skips AddReference, so no letter is written.
        End(save, e, def);
        save.Jobs.RetryDay[def.Id] = save.Days + QuitNowRetryDays;
        NotificationCenter.Post(save, NotificationKind.Job, "You left: " + def.Employer,
            "You quit without notice, so there is no reference and they will not rehire you for a while." +
            " A week's notice is the professional way to leave.");
        FinanceEvents.Raise("job_quit");
        return new HireResult(true, "You quit. No notice means no reference.");
    }

    static void End(SaveModel save, Employment e, JobDef def)
    {
        // Wages still owed are paid out when the job ends.
        if (e.UnpaidGross > 0m)
        {
            // Wages owed are paid before the employment is removed, so nothing is lost when the
            // job ends.
            Payroll.Run(save, def.Employer, e.UnpaidGross);
            e.UnpaidGross = 0m;
        }
        // ProcessDay loops over a ToList copy, so this removal does not break its enumeration.
        save.Jobs.Jobs.Remove(e);
        // Only Booked shifts are cancelled. Shifts in any other status stay as they are.
        foreach (var s in save.Jobs.Shifts.Where(s => s.JobId == def.Id && s.Status == ShiftStatus.Booked))
            s.Status = ShiftStatus.Cancelled;
        // Open cover requests for the job would otherwise outlive the employment.
        save.Jobs.CoverRequests.RemoveAll(c => c.JobId == def.Id);
    }

    /// <summary>You agreed to work someone else's shift. It books as a normal shift with premium pay.</summary>
    public static HireResult AcceptCover(SaveModel save, CoverRequest request)
    {
        var e = save.Jobs.Jobs.FirstOrDefault(j => j.JobId == request.JobId);
        // A request for a job the employee has left is stale, so it is dropped here.
        if (e == null) { save.Jobs.CoverRequests.Remove(request); return new HireResult(false, "You no longer work there."); }
        var blocker = ShiftService.CannotBook(save, e, request.StartMinute, request.Hours);
        // On a booking conflict the request stays in the list until it is accepted, declined or
        // expires.
        if (blocker != null) return new HireResult(false, "You cannot take this shift: " + blocker);
        // NextId is shared with cover request ids, so "s" and "cv" ids come from one counter.
        save.Jobs.Shifts.Add(new ShiftSlot { Id = "s" + save.Jobs.NextId++, JobId = request.JobId,
            StartMinute = request.StartMinute, Hours = request.Hours, Premium = CoverPremium });
        save.Jobs.CoverRequests.Remove(request);
        FinanceEvents.Raise("shift_booked");
        FinanceEvents.Raise("job_cover_accepted");
        // P0 shows the 0.25 premium as 25%.
        return new HireResult(true, $"You are covering {ShiftService.Describe(request.StartMinute, request.Hours)}. It pays {CoverPremium:P0} extra.");
    }

    /// <summary>Decline a cover request (no penalty, a coworker covers it).</summary>
    public static HireResult DeclineCover(SaveModel save, CoverRequest request)
    {
        save.Jobs.CoverRequests.Remove(request);
        return new HireResult(true, "You politely said no. Nobody minds if you have school or other plans.");
    }

    /// <summary>Occasionally a coworker cannot cover their own shift and you can take it with premium pay.</summary>
    static void MaybeRequestCover(SaveModel save, Employment e, JobDef def)
    {
        // Offered only at level 3 or above, never during notice, and only after onboarding.
        if (e.Level < 3 || e.NoticeDay >= 0 || !e.Onboarded) return;
        // At most one open cover request per job.
        if (save.Jobs.CoverRequests.Any(c => c.JobId == e.JobId)) return;
        // Only days with Days % 7 == 2 can post. The seed is built from the day and the job id, so
        // the same day and job always give the same roll, and a roll of 0.6 or less goes ahead.
        if (save.Days % 7 != 2 || new Random(save.Days * 31 + StableHash(def.Id)).NextDouble() > 0.6)
            return; // deterministic roughly twice a month per job
        var day = ShiftService.DayOf(ShiftService.NowMinute(save));
        // Tries days 3 to 6 ahead, at 10:00 and then 15:00, in the order day+3 10:00, day+3 15:00,
        // day+4 10:00 and so on. The first bookable 3-hour slot wins, and if none is free nothing
        // is posted.
        for (var d = 3; d <= 6; d++)
        {
            foreach (var h in new[] { 10, 15 })
            {
                // The long multiplier keeps the minute count in long arithmetic. If MinutesPerDay
                // were 1440, day 40 with d = 3 and h = 15 would give 43 × 1440 + 900 = 62820.
                var start = (day + d) * ShiftService.MinutesPerDay + h * 60L;
                if (ShiftService.CannotBook(save, e, start, 3) != null) continue;
                save.Jobs.CoverRequests.Add(new CoverRequest
                {
                    Id = "cv" + save.Jobs.NextId++, JobId = e.JobId, StartMinute = start,
                    Hours = 3, ExpiresDay = save.Days + CoverExpiryDays
                });
                NotificationCenter.Post(save, NotificationKind.Job, "Can you cover a shift? " + def.Employer,
                    $"A coworker cannot work {ShiftService.Describe(start, 3)}. Can you cover it? " +
                    $"It pays {CoverPremium:P0} extra. Open My jobs to say yes or no. Saying no is fine if" +
                    " you have school or plans.");
                // Stops after the first posted request.
                return;
            }
        }
    }

    /// <summary>Apply layoffs, notices and expired cover requests when a new day begins.</summary>
    public static void ProcessDay(SaveModel save)
    {
        // Strict greater-than keeps a request usable through its expiry day.
        save.Jobs.CoverRequests.RemoveAll(c => save.Days > c.ExpiresDay);
        // Works on a copy because End removes employments from the list.
        foreach (var e in save.Jobs.Jobs.ToList())
        {
            var def = JobCatalog.Get(e.JobId);
            if (def == null) continue;
            // Tenure is recorded before any ending today, so a job's last day still counts.
            save.Jobs.BestTenureDays = Math.Max(save.Jobs.BestTenureDays, save.Days - e.HireDay);
            // The notice path writes a reference, and End pays the final wages.
            if (e.NoticeDay >= 0 && save.Days >= e.NoticeDay)
            {
                AddReference(save, e);
                End(save, e, def);
                NotificationCenter.Post(save, NotificationKind.Job, "Your last day: " + def.Employer,
                    "You have left the job on good terms. Your final wages are paid.");
            }
            else if (!CheckPerformance(save, e, def))
            {
                // The layoff roll happens only on days with Days % 7 == 0, for employees with no
                // notice pending and at least 28 days of tenure. The chance is 0.04 when the
                // average is below 60, otherwise 0.006. An employee under notice who has not
                // reached the last day still goes through CheckPerformance.
                if (e.NoticeDay < 0 &&
                    save.Days - e.HireDay >= MinTenureDaysBeforeLayoff && save.Days % 7 == 0 &&
                    LayoffRoll(save.Days, e.JobId) < (e.PerformanceAverage < 60 ? 0.04 : 0.006))
                {
                    AddReference(save, e);
                    End(save, e, def);
                    NotificationCenter.Post(save, NotificationKind.Job, "Laid off: " + def.Employer,
                        def.Employer + " has had a slow season and cut hours, and your position has been" +
                        " eliminated. This is not about you. Your final wages were paid and you have a" +
                        " reference. Look for another opening on the job board.");
                    FinanceEvents.Raise("job_laid_off");
                    continue;
                }
                // Reached only when the job survived the performance check and the layoff roll.
                MaybeRequestCover(save, e, def);
            }
        }
    }

    /// <summary>Returns true when employment was ended by this check.</summary>
    static bool CheckPerformance(SaveModel save, Employment e, JobDef def)
    {
        // Runs once every WarningCheckShifts shifts. With the last check at 10 shifts, it runs at
        // 15 and not at 14.
        if (e.Shifts - e.ShiftsAtLastWarningCheck < WarningCheckShifts) return false;
        e.ShiftsAtLastWarningCheck = e.Shifts;
        if (e.PerformanceAverage < WarningScore)
        {
            e.Warnings++;
            // Reaching two warnings ends the job. A low check, a middling one and another low one
            // fire just as two low checks in a row do.
            if (e.Warnings >= 2)
            {
                End(save, e, def);
                save.Jobs.RetryDay[def.Id] = save.Days + FiredRetryDays;
                NotificationCenter.Post(save, NotificationKind.Job, "Employment ended: " + def.Employer,
                    $"Your work has stayed below what {def.Employer} expects even after a warning" +
                    $" (average score {e.PerformanceAverage:0}), so they have let you go. You will not" +
                    " get a reference, and they will not rehire you for a while. Rest well, arrive" +
                    " on time and concentrate: you can improve and try another employer.");
                FinanceEvents.Raise("job_fired");
                return true;
            }
            NotificationCenter.Post(save, NotificationKind.Job, "Performance warning: " + def.Employer,
                $"Your average score is {e.PerformanceAverage:0}, below the {WarningScore:0} they expect." +
                " This is a formal warning. A second warning would end the job. Get enough rest and food" +
                " before shifts, arrive on time and take your time with each task.");
        }
        else if (e.PerformanceAverage >= 65 && e.Warnings > 0)
        {
            // Each check at 65 or above removes only one warning.
            e.Warnings--;
            NotificationCenter.Post(save, NotificationKind.Job, "Warning cleared: " + def.Employer,
                "Your work has improved and your warning has been removed. Keep it up.");
        }
        return false;
    }

    /// <summary>
    /// Unlike string.GetHashCode, which .NET randomizes per process, this gives the same value for
    /// the same id on every run, keeping seeded rolls repeatable.
    /// </summary>
    static int StableHash(string s) => s.Aggregate(17, (h, c) => h * 31 + c);

    /// <summary>
    /// Seeded by day and job, so a save reloaded on the same day gets the same layoff outcome.
    /// </summary>
    static double LayoffRoll(int day, string jobId) => new Random(day * 7919 + StableHash(jobId)).NextDouble();
}
