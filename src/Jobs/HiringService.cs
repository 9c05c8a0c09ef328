/*
 * Runs the player's job search from start to finish. Postings rotate each week, and applications
 * get an employer reply, an interview, and an offer that can be accepted or declined. Accepted
 * jobs then need onboarding paperwork before they start. All state lives on the SaveModel, mostly
 * in save.Jobs (applications, employments, retry days, NextId, LastProcessedDay) and partly in
 * save.Finance. An application moves from Submitted to InterviewInvited or Rejected (ProcessDay),
 * then to Offered or Rejected (FinishInterview), then to Hired (Accept), or it lapses to Expired.
 * Accept, GetPermit and FileW4 each call TryFinishOnboarding, so jobs go live once the last paper
 * is done. CatchUp replays ProcessDay for each day that has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WelneLia.Core.Finance;
using WelneLia.Core.State;

namespace WelneLia.Core.Jobs
{
    /// <summary>A citywide opening posted at the Job Centre.</summary>
    public sealed record JobPosting(
        string Id,
        JobDef Job,
        int HoursPerWeek,
        int ShiftHours,
        bool Open,
        string Reason);

    /// <summary>Everything an employer sees on your application.</summary>
    public sealed record Resume(
        string Name,
        int Age,
        string Grade,
        int GradeValue,
        int Xp,
        List<string> Skills,
        List<string> History);

    /// <summary>
    /// Ok says whether the action went through; on failure, Message carries the reason to show the
    /// player.
    /// </summary>
    public sealed record HireResult(bool Ok, string Message);

    /// <summary>
    /// Hiring, onboarding, and the rules around them. The &quot;if you got the job&quot;
    /// side of the feature lives in <see cref="ShiftService"/>.
    /// </summary>
    public static class HiringService
    {
        /// <summary>
        /// Number of days after AppliedDay before ProcessDay decides on a Submitted application.
        /// </summary>
        public const int ReplyDays = 2;
        /// <summary>
        /// Length of the window to attend an interview and, separately, to accept an offer; both
        /// set ExpiresDay from the current day.
        /// </summary>
        public const int OfferExpiryDays = 7;
        /// <summary>
        /// Cooldown written into RetryDay by Reject, which CannotApply then enforces for that job
        /// id.
        /// </summary>
        public const int RetryAfterRejectionDays = 14;
        /// <summary>
        /// Counts only pending stages (Submitted, InterviewInvited, Offered); finished applications
        /// do not use up a slot.
        /// </summary>
        public const int MaxPendingApplications = 3;
        /// <summary>
        /// Checked both when applying and again when accepting, since both paths can add to the
        /// employment list.
        /// </summary>
        public const int MaxJobs = 2;
        /// <summary>
        /// Players under this age need a work permit before onboarding can finish.
        /// </summary>
        public const int AdultAge = 18;

        /// <summary>
        /// Shorthand for the job slice of the save.
        /// </summary>
        public static JobState State(SaveModel save) => save.Jobs;

        // --------------------------------------------------------------- postings

        /// <summary>Current week number (used to rotate postings).</summary>
        public static int Week(SaveModel save) => save.Days / 7;

        /// <summary>
        /// One posting per catalog job, rotated weekly. Some are closed so the job
        /// market feels real, but at least three stay open.
        /// </summary>
        public static List<JobPosting> Postings(SaveModel save)
        {
            // Integer division, so days 0–6 are week 0 and days 7–13 are week 1; every posting
            // value below derives only from this and catalog order.
            int week = Week(save);
            var catalog = JobCatalog.All;
            var list = new List<JobPosting>();
            for (int i = 0; i < catalog.Count; i++)
            {
                // A job is closed when (week*7 + i*3) is a multiple of 5. In week 0 that closes
                // indexes 0, 5, 10; in week 1 it closes indexes 1 and 6.
                JobDef job = catalog[i];
                // Closed if the role happens to be filled this week.
                bool closed = ((week * 7 + i * 3) % 5) == 0;
                // Grocery and fast food use 4-hour shifts, all others 3. Weekly hours are shift
                // length times 2 or 3, alternating with the parity of i+week: grocery at index 0
                // gets 8 hours in week 0 and 12 in week 1.
                int hours = (job.Id == "grocery" || job.Id == "fastfood") ? 4 : 3;
                // The week suffix gives the same job a different posting id each week.
                list.Add(new JobPosting(
                    Id: job.Id + "-w" + week,
                    Job: job,
                    HoursPerWeek: hours * (2 + (i + week) % 2),
                    ShiftHours: hours,
                    Open: !closed,
                    Reason: closed ? "This position was filled. Check back next week." : ""));
            }

            // Guarantee at least 3 openings.
            int openCount = list.Count(p => p.Open);
            // Reopens closed postings in catalog order until three are open; with fewer than three
            // catalog jobs, every posting ends up open.
            for (int i = 0; i < list.Count && openCount < 3; i++)
            {
                // Records are immutable, so the entry is replaced by a copy made with `with`.
                if (!list[i].Open) { list[i] = list[i] with { Open = true, Reason = "" }; openCount++; }
            }

            return list;
        }

        /// <summary>What a manager sees once your application is in.</summary>
        public static Resume BuildResume(SaveModel save)
        {
            var skills = new List<string>();
            // Rounded grade drives the skill tiers and the resume's GradeValue; for example, 79.6
            // rounds to 80 and earns the top tier.
            int grade = (int)Math.Round(save.HomeworkGrade);
            if (grade >= 80) skills.Add("Strong maths and homework habits");
            else if (grade >= 60) skills.Add("Steady schoolwork");

            // Each skill below is added independently, so one resume can list several.
            if (save.Finance.ScamsPassed >= 3) skills.Add("Careful with scams and personal information");
            if (save.Finance.Accounts.Count > 0) skills.Add("Manages a bank account");
            if (save.Jobs.FoodHandlerCard) skills.Add("Food handler card");
            if (save.Jobs.WorkplaceBasics) skills.Add("Workplace basics certificate");
            if (save.UsersXp >= 100) skills.Add("Active and motivated (" + save.UsersXp + " XP)");
            // Keeps the skills list from ever being empty.
            if (skills.Count == 0) skills.Add("Willing to learn");

            // Current jobs show level title and employer; an id missing from the catalog falls
            // back to the raw id.
            var history = save.Jobs.Jobs
                .Select(j =>
                {
                    JobDef d = JobCatalog.Get(j.JobId);
                    return d == null ? j.JobId : d.Level(j.Level).Title + ", " + d.Employer;
                })
                .ToList();
            foreach (JobReference r in save.Jobs.References)
            {
                // References show only the note text before its first colon, or the whole note if
                // it has none.
                history.Add($"{r.Title}, {r.Employer} (reference: {r.Note.Split(':')[0]})");
            }
            // Placeholder so the history list is never empty.
            if (history.Count == 0) history.Add("No paid work yet. Odd jobs around Willow Creek.");

            // The letter grade is computed from the unrounded grade, while GradeValue uses the
            // rounded one.
            return new Resume(save.PlayerName, save.Finance.PlayerAge,
                HomeworkQuizBank.LetterFor(save.HomeworkGrade), grade, save.UsersXp, skills, history);
        }

        // ------------------------------------------------------------ applying

        public static JobApplication ApplicationFor(SaveModel save, string jobId) =>
            save.Jobs.Applications.LastOrDefault(a =>
                a.JobId == jobId && IsPending(a.Stage));

        /// <summary>
        /// Rejected, Expired and Hired count as finished; only these three stages block reapplying
        /// and count toward MaxPendingApplications.
        /// </summary>
        static bool IsPending(ApplicationStage stage) =>
            stage is ApplicationStage.Submitted or ApplicationStage.InterviewInvited or ApplicationStage.Offered;

        /// <summary>
        /// Returns the first employment with this job id, or null when the player does not work
        /// there.
        /// </summary>
        public static Employment Employment(SaveModel save, string jobId) =>
            save.Jobs.Jobs.FirstOrDefault(j => j.JobId == jobId);

        /// <summary>
        /// Checks run in a fixed order and the first failing one supplies the message, so a closed
        /// posting reports its Reason before any age check; null means the player may apply.
        /// </summary>
        public static string CannotApply(SaveModel save, JobPosting posting)
        {
            JobDef job = posting.Job;
            if (!posting.Open) return posting.Reason;
            if (save.Finance.PlayerAge < job.MinAge)
                return $"You must be {job.MinAge} to work here.";
            if (Employment(save, job.Id) != null)
                return "You already work here.";
            if (ApplicationFor(save, job.Id) != null)
                return "You already have an application in at this employer.";
            // Applying is allowed again on retryDay itself. For example, a rejection on day 10
            // gives retryDay 24, so on day 20 the message says 4 days.
            if (save.Jobs.RetryDay.TryGetValue(job.Id, out int retryDay) && save.Days < retryDay)
                return $"They asked you to wait. You may apply again in {retryDay - save.Days} days.";
            // Counts held jobs only; pending applications do not count toward MaxJobs here.
            if (save.Jobs.Jobs.Count >= MaxJobs)
                return $"You can hold at most {MaxJobs} jobs at once.";
            if (save.Jobs.Applications.Count(a => IsPending(a.Stage))
                >= MaxPendingApplications)
                return $"You can have {MaxPendingApplications} applications open at a time.";
            return null;
        }

        /// <summary>Posts an application; employers reply in <see cref="ReplyDays"/> days.</summary>
        public static HireResult Apply(SaveModel save, JobPosting posting)
        {
            string blocked = CannotApply(save, posting);
            if (blocked != null) return new HireResult(false, blocked);

            // NextId is read and then incremented, so each new application id differs from earlier
            // ones. Applying on day 5 sets ReplyDay to 7.
            var app = new JobApplication
            {
                Id = "app" + save.Jobs.NextId++,
                JobId = posting.Job.Id,
                AppliedDay = save.Days,
                ReplyDay = save.Days + ReplyDays,
                Stage = ApplicationStage.Submitted,
            };
            save.Jobs.Applications.Add(app);
            // Raised only after the application has been stored.
            FinanceEvents.Raise("job_applied");
            return new HireResult(true,
                $"Application sent to {posting.Job.Employer}. They usually reply within {ReplyDays} days. Check your inbox.");
        }

        // --------------------------------------------- hiring (end of day)

        public static void ProcessDay(SaveModel save)
        {
            // Works against save.Days as the current day, which CatchUp sets to each day being
            // replayed. Applications whose job is no longer in the catalog are skipped.
            foreach (JobApplication app in save.Jobs.Applications)
            {
                JobDef job = JobCatalog.Get(app.JobId);
                if (job == null) continue;
                switch (app.Stage)
                {
                    case ApplicationStage.Submitted:
                        // Nothing happens before ReplyDay. On or after it, the raw grade (not
                        // rounded) is compared with the job's minimum.
                        if (save.Days < app.ReplyDay) break;
                        if (save.HomeworkGrade < job.MinGrade)
                        {
                            Reject(save, app, job,
                                "We reviewed your resume and decided to go with applicants with stronger school records (the post asked for about a " +
                                HomeworkQuizBank.LetterFor(job.MinGrade) + "). Keep working on your grades and try again.");
                        }
                        else
                        {
                            // The invitation opens the expiry window: replying on day 7 gives
                            // ExpiresDay 14, and the application lapses on day 15.
                            app.Stage = ApplicationStage.InterviewInvited;
                            app.ExpiresDay = save.Days + OfferExpiryDays;
                            NotificationCenter.Post(save, NotificationKind.Job,
                                "Interview invitation: " + job.Employer,
                                $"Thanks for applying for {job.Name} at {job.Employer}. We would like to meet you. Open Jobs on your phone or at the Job Centre to attend your interview within {OfferExpiryDays} days. Tips: " +
                                InterviewBank.Tips[0]);
                            FinanceEvents.Raise("job_interview_invite");
                        }
                        break;
                    case ApplicationStage.InterviewInvited:
                    case ApplicationStage.Offered:
                        // Strict comparison keeps ExpiresDay itself usable. Expiry sets no
                        // RetryDay, so the player may reapply at once.
                        if (save.Days > app.ExpiresDay)
                        {
                            app.Stage = ApplicationStage.Expired;
                            NotificationCenter.Post(save, NotificationKind.Job,
                                job.Employer + ": opportunity lapsed",
                                "You did not respond in time, so they moved on. You can apply again.");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Shared by the day-end grade check and a failed interview. It marks the application
        /// rejected, stores the reason as feedback, starts the retry cooldown and notifies the
        /// player.
        /// </summary>
        static void Reject(SaveModel save, JobApplication app, JobDef job, string reason)
        {
            app.Stage = ApplicationStage.Rejected;
            app.Feedback = reason;
            save.Jobs.RetryDay[job.Id] = save.Days + RetryAfterRejectionDays;
            NotificationCenter.Post(save, NotificationKind.Job,
                "Application update: " + job.Employer,
                reason + $" You can apply again in {RetryAfterRejectionDays} days.");
        }

        // --------------------------------------------------- interview result

        /// <summary>
        /// Applied when the interview session completes.
        /// Passing means an offer; failing means a polite rejection, never a shaming one.
        /// </summary>
        public static HireResult FinishInterview(SaveModel save, JobApplication app,
            InterviewBank.Result result)
        {
            // Only an InterviewInvited application can finish an interview; otherwise nothing is
            // changed.
            JobDef job = JobCatalog.Get(app.JobId);
            if (job == null || app.Stage != ApplicationStage.InterviewInvited)
                return new HireResult(false, "There is no interview to attend.");

            // Score and attendance are recorded before the pass/fail branch, so both outcomes
            // count.
            app.InterviewScore = result.Percent;
            save.Jobs.InterviewsAttended++;
            FinanceEvents.Raise("job_interview_done");

            if (result.Passed)
            {
                app.Stage = ApplicationStage.Offered;
                // The offer gets a fresh window counted from the interview day, replacing the
                // invitation's deadline.
                app.ExpiresDay = save.Days + OfferExpiryDays;
                // The offer quotes level 1 title and pay because Accept always starts employment
                // at level 1.
                NotificationCenter.Post(save, NotificationKind.Job,
                    "Job offer: " + job.Employer,
                    $"Congratulations! {job.Employer} would like to offer you the {job.Level(1).Title} position " +
                    $"at {Money.Format(job.Level(1).HourlyPay)} an hour. Accept it within {OfferExpiryDays} days and finish the paperwork to start.");
                return new HireResult(true, "Great interview! They are making you an offer.");
            }
            else
            {
                // A low honesty score (under a sixth of Max, e.g. below 5 when Max is 30) picks
                // the message about honest answers; otherwise a generic experience message is
                // used.
                string why = result.Honesty < result.Max / 6
                    ? "Thank you for coming in. We were not convinced by some of your answers. Being honest about your experience matters more than sounding perfect."
                    : "Thank you for coming in. We decided to hire someone with a little more experience this time.";
                Reject(save, app, job, why);
                return new HireResult(false,
                    "They did not offer you the job this time.");
            }
        }

        /// <summary>Accepting employment (still needs onboarding before you start).</summary>
        public static HireResult Accept(SaveModel save, JobApplication app)
        {
            // The job limit is rechecked here because other offers may have been accepted since
            // this application was made.
            JobDef job = JobCatalog.Get(app.JobId);
            if (job == null || app.Stage != ApplicationStage.Offered)
                return new HireResult(false, "There is no offer to accept.");
            if (save.Jobs.Jobs.Count >= MaxJobs)
                return new HireResult(false, $"You can hold at most {MaxJobs} jobs at once.");

            // The new employment starts not onboarded; TryFinishOnboarding makes it live at once
            // if the paperwork is already done.
            app.Stage = ApplicationStage.Hired;
            save.Jobs.Jobs.Add(new Employment
            {
                JobId = job.Id,
                Level = 1,
                HireDay = save.Days,
            });
            TryFinishOnboarding(save);
            FinanceEvents.Raise("job_accepted");
            return new HireResult(true,
                "You accepted the job at " + job.Employer + ". Finish the paperwork to get on the schedule.");
        }

        /// <summary>
        /// No stage check is made and no cooldown is set, so the job can be applied for again right
        /// away.
        /// </summary>
        public static HireResult Decline(SaveModel save, JobApplication app)
        {
            app.Stage = ApplicationStage.Expired;
            return new HireResult(true, "You turned the offer down politely.");
        }

        // --------------------------------------------------------- onboarding

        public static bool NeedsPermit(SaveModel save) =>
            save.Finance.PlayerAge < AdultAge && !save.Jobs.WorkPermit;

        /// <summary>
        /// Adults only need a filed W-4; minors also need the permit flag.
        /// </summary>
        public static bool OnboardingDone(SaveModel save) =>
            !NeedsPermit(save) && save.Finance.W4.Filed;

        /// <summary>
        /// Refuses adults. For minors it sets the permit and then tries to finish onboarding.
        /// </summary>
        public static HireResult GetPermit(SaveModel save)
        {
            if (save.Finance.PlayerAge >= AdultAge)
                return new HireResult(false, "You are 18 or over and do not need a work permit.");
            save.Jobs.WorkPermit = true;
            TryFinishOnboarding(save);
            FinanceEvents.Raise("work_permit");
            return new HireResult(true, "A parent signed your work permit. You can work as a minor within the hours limits.");
        }

        /// <summary>
        /// Files through Payroll with the chosen status and a zero amount, then tries to finish
        /// onboarding.
        /// </summary>
        public static HireResult FileW4(SaveModel save, FilingStatus status)
        {
            Payroll.FileW4(save, status, 0m);
            TryFinishOnboarding(save);
            return new HireResult(true,
                "W-4 filed. Your employer uses it to work out how much tax to take from each paycheque.");
        }

        /// <summary>When the last paper is signed, your jobs go live and shifts appear.</summary>
        public static void TryFinishOnboarding(SaveModel save)
        {
            // Returns early until all paperwork is done. The list is snapshotted with ToList
            // before each employment is marked onboarded.
            if (!OnboardingDone(save)) return;
            foreach (Employment j in save.Jobs.Jobs.Where(e => !e.Onboarded).ToList())
            {
                j.Onboarded = true;
                JobDef d = JobCatalog.Get(j.JobId);
                // If the job id is not in the catalog, d is null and the employer name comes out
                // empty in the message.
                NotificationCenter.Post(save, NotificationKind.Job, "Welcome aboard!",
                    "Your paperwork for " + d?.Employer + " is complete. Your usual shifts are already on your schedule: check them, and change or cancel any that do not suit you. If you have not set up direct deposit, your pay will arrive as a paper cheque.");
                FinanceEvents.Raise("job_started");
            }
            // Runs whenever paperwork is complete, even if no employment was newly onboarded.
            ShiftService.AutoBook(save);
        }

        /// <summary>
        /// Processes every day not yet handled (up to 400 at a time), so nothing
        /// breaks if several in-game days pass in a single session.
        /// </summary>
        public static void CatchUp(SaveModel save)
        {
            // A negative LastProcessedDay marks a first run: today is recorded and past days are
            // not replayed.
            JobState s = save.Jobs;
            if (s.LastProcessedDay < 0)
            {
                s.LastProcessedDay = save.Days;
                return;
            }
            // Caps the loop at 400 days per call; any remaining days are handled on later calls
            // because LastProcessedDay stays behind save.Days.
            int guard = 0;
            while (s.LastProcessedDay < save.Days && guard++ < 400)
            {
                s.LastProcessedDay++;
                // Days is set to the replayed day so day-based checks see it. The finally block
                // restores it even if processing throws. For example, with LastProcessedDay 10 and
                // Days 13, days 11, 12 and 13 are processed in turn.
                int saved = save.Days;
                save.Days = s.LastProcessedDay;
                try
                {
                    ProcessDay(save);
                    ProgressionService.ProcessDay(save);
                }
                finally
                {
                    save.Days = saved;
                }
            }
        }
    }
}
