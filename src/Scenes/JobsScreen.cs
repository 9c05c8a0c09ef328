/*
 * Runs the jobs screen as an immediate-mode state machine: each Update call redraws the whole view
 * for the current Mode and handles that frame's clicks in the same pass. The Board mode shows four
 * tabs (openings, applications, current jobs, a weekly calendar), and buttons there switch _mode
 * into the sub-views for a posting, an interview, paperwork, booking, an exam or quitting. Those
 * views share the fields below. _posting feeds Detail, _app and _questions feed the interview, and
 * _bookJob is the employment that Book, Exam and Quit act on, so each must be set before its mode
 * is entered. All changes to the save go through HiringService, ShiftService and
 * ProgressionService, and their result messages are shown through Say.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Jobs;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// Jobs: find work, apply, sit an interview, get hired, follow your schedule.
    /// </summary>
    public sealed class JobsScreen : ImmediateScreen
    {
        /// <summary>Tab requested before this screen opens.</summary>
        public static int NextTab;
        /// <summary>
        /// The order matters: UpdateBoard maps index 0..3 to openings, applications, my jobs and
        /// calendar, and only index 1 gets a pending count. OnLoaded clamps NextTab against this
        /// array's length.
        /// </summary>
        private static readonly string[] TabNames = { "Openings", "My applications", "My jobs", "Schedule" };

        /// <summary>One colour per job, cycled. Enough to tell jobs apart on the calendar.</summary>
        private static readonly Color[] JobColors =
        {
            new Color(70, 150, 90), new Color(220, 140, 60), new Color(90, 130, 220),
            new Color(170, 100, 190), new Color(60, 160, 170),
        };

        protected override UiArea Area => UiArea.Jobs;

        /// <summary>
        /// Picks the sub-view for the current frame. Update switches on it both for the header
        /// title and for which Update* method runs. Every mode except Board and InterviewDone gets
        /// a Back or Leave button.
        /// </summary>
        private enum Mode
        {
            Board,            // openings and applications
            Detail,           // one posting, with the interview behind it
            InterviewIntro,   // what the employer is looking for
            Interview,        // the questions
            InterviewDone,    // the result
            Paperwork,        // work permit, W-4, direct deposit
            Book,             // book a shift
            Exam,             // a certificate test
            Quit,             // leave the job (notice or on the spot)
        }

        /// <summary>
        /// The default value is Board, so a freshly created screen opens on the tabbed board.
        /// </summary>
        private Mode _mode;
        /// <summary>
        /// Index into TabNames. When a flow finishes it sets this so the board reopens on the
        /// relevant tab: 1 after applying or interviewing, 2 after booking, an exam or quitting.
        /// </summary>
        private int _tab;
        /// <summary>
        /// Set when an opening's View button is pressed. Both the Detail header and UpdateDetail
        /// read it, so Detail mode must not be entered without it.
        /// </summary>
        private JobPosting _posting;
        /// <summary>
        /// Application whose interview is in progress. It is handed to
        /// HiringService.FinishInterview together with the score.
        /// </summary>
        private JobApplication _app;
        /// <summary>
        /// Questions for the current interview, indexed by _qi. UpdateInterview reads
        /// _questions[_qi], so the list must not be empty.
        /// </summary>
        private List<InterviewQuestion> _questions = new List<InterviewQuestion>();
        private int _qi;
        /// <summary>
        /// One entry per answered question, in order. They are scored together when the last
        /// question is finished.
        /// </summary>
        private readonly List<InterviewAnswer> _answers = new List<InterviewAnswer>();
        /// <summary>
        /// Null while the current question is waiting for an answer. Once set, UpdateInterview
        /// shows feedback and the Next button instead of the choices.
        /// </summary>
        private InterviewAnswer _picked;
        /// <summary>
        /// Scored interview that UpdateDone reads for its verdict, category scores and bar.
        /// </summary>
        private InterviewBank.Result _result;
        /// <summary>
        /// Employment the Book, Exam and Quit modes act on. The Exam title also uses it to name the
        /// required certificate.
        /// </summary>
        private Employment _bookJob;
        /// <summary>
        /// Id of the calendar shift the player selected. It is empty when nothing is selected.
        /// </summary>
        private string _calSel = "";
        /// <summary>
        /// Offset in days from today, 0..13, matching the fourteen day buttons in UpdateBook.
        /// </summary>
        private int _bookDay = 1;
        /// <summary>
        /// Start hour in 24-hour form. The booking buttons offer 7..20.
        /// </summary>
        private int _bookHour = 15;
        /// <summary>
        /// Shift length in hours, chosen from the length buttons.
        /// </summary>
        private int _bookLen = 3;
        /// <summary>
        /// Calendar week offset. The Prev and Next buttons keep it at 0 (this week) or 1 (next
        /// week).
        /// </summary>
        private int _calWeek;
        /// <summary>
        /// Left button state from the previous frame. UpdateCalendar compares against it so a held
        /// press counts as a single click.
        /// </summary>
        private bool _calWasDown;
        private List<ChoiceTask> _examQs = new List<ChoiceTask>();
        private int _examIndex;
        private int _examCorrect;
        /// <summary>
        /// -1 means the current exam question has not been answered yet. Any other value is the
        /// chosen option's index.
        /// </summary>
        private int _examPicked = -1;
        private string _examVerdict = "";
        /// <summary>
        /// Cached exam outcome. It is cleared when an exam starts so that
        /// ProgressionService.FinishExam runs once per attempt, not once per frame.
        /// </summary>
        private HireResult _examFinal;

        /// <summary>
        /// NextTab is a static that a caller sets before opening the screen. It is read once here
        /// and then reset to 0, so a later plain open starts on Openings.
        /// </summary>
        protected override void OnLoaded()
        {
            // Out-of-range requests are pulled into the valid tabs. For example, 7 becomes 3
            // (Schedule) and -1 becomes 0 (Openings).
            _tab = Math.Clamp(NextTab, 0, TabNames.Length - 1);
            NextTab = 0;
        }

        /// <summary>
        /// One frame: it builds the header for the current mode, draws and handles that mode's
        /// content, then the message line.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Called before any widget call in this frame.
            BeginFrame();
            var save = GameState.Instance.Save;
            var p = PanelBounds;

            // In Exam mode the title is the certificate ExamBank requires for the next level
            // (Level + 1). It falls back to "Exam" when no job is chosen.
            string title = _mode switch
            {
                Mode.Detail => _posting.Job.Name,
                Mode.InterviewIntro or Mode.Interview or Mode.InterviewDone => "Interview",
                Mode.Paperwork => "Paperwork",
                Mode.Book => "Book a shift",
                Mode.Exam => _bookJob == null ? "Exam" : ExamBank.Required(_bookJob.JobId, _bookJob.Level + 1),
                Mode.Quit => "Leave this job",
                _ => "Jobs",
            };
            // Only Board and Detail have a subtitle. The other modes draw an empty string on the
            // second header line.
            string subtitle = _mode == Mode.Board ? "Find work, apply, interview and get hired"
                : _mode == Mode.Detail ? _posting.Job.Employer : "";
            if (_mode == Mode.Board)
            {
                // When Frame returns false, the rest of the frame is skipped, including the
                // message line.
                if (!Frame(title, subtitle)) return;
            }
            else
            {
                Text(title, p.X + 30, p.Y + 24, Theme.Text);
                Text(subtitle, p.X + 30, p.Y + 24 + Font.LineSpacing + 4, Theme.TextMuted);
                // InterviewDone has no Back button, so its own "Back to jobs" button is the only
                // way out. During the interview the label reads Leave, and pressing it returns to
                // the board without calling FinishInterview.
                if (_mode != Mode.InterviewDone && Btn("back2", _mode == Mode.Interview ? "Leave" : "Back",
                    new Rectangle(p.Right - 160, p.Y + 20, 130, 40), ButtonStyle.Secondary))
                {
                    _mode = Mode.Board;
                    // Returning here stops the old mode's content from being drawn or clicked in
                    // the same frame as the switch.
                    return;
                }
            }

            switch (_mode)
            {
                case Mode.Board: UpdateBoard(save, p); break;
                case Mode.Detail: UpdateDetail(save, p); break;
                case Mode.InterviewIntro: UpdateIntro(p); break;
                case Mode.Interview: UpdateInterview(save, p); break;
                case Mode.InterviewDone: UpdateDone(p); break;
                case Mode.Paperwork: UpdatePaperwork(save, p); break;
                case Mode.Book: UpdateBook(save, p); break;
                case Mode.Exam: UpdateExam(save, p); break;
                case Mode.Quit: UpdateQuit(save, p); break;
            }
            // Drawn last, so it shows any Message that Say set during this frame's handlers.
            MessageLine();
        }

        // ---------------- Board ----------------

        private void UpdateBoard(SaveModel save, Rectangle p)
        {
            int x = p.X + 30;
            int w = p.Width - 60;
            // Each tab is 200 px wide with a 10 px gap. Four tabs take 830 px from the left edge.
            int tabW = 200;
            for (int i = 0; i < TabNames.Length; i++)
            {
                // Only the applications tab counts anything: applications still Submitted or
                // InterviewInvited. For example, two sent and one invited shows "My applications
                // (3)".
                int pending = i == 1 ? save.Jobs.Applications.Count(a => a.Stage is ApplicationStage.Submitted or ApplicationStage.InterviewInvited) : 0;
                string label = TabNames[i] + (pending > 0 ? $" ({pending})" : "");
                // Each tab's button id comes from its index. Clicking a tab also clears any old
                // message.
                if (Btn($"tab{i}", label, new Rectangle(x + i * (tabW + 10), p.Y + 90, tabW, 40),
                    i == _tab ? ButtonStyle.Primary : ButtonStyle.Secondary))
                { _tab = i; Message = ""; }
            }
            // The content starts 56 px below the tab row: 40 px of buttons plus a 16 px gap.
            int y = p.Y + 90 + 56;

            // Index 3 falls to the default branch, which is the calendar.
            switch (_tab)
            {
                case 0: UpdateOpenings(save, x, y, w); break;
                case 1: UpdateApplications(save, x, y, w); break;
                case 2: UpdateMyJobs(save, x, y, w); break;
                default: UpdateCalendar(save, x, y, w); break;
            }
        }

        private void UpdateOpenings(SaveModel save, int x, int y, int w)
        {
            // Every posting HiringService returns gets a card, open or not. The cards stack 98 px
            // apart (92 px card plus a 6 px gap).
            var postings = HiringService.Postings(save);
            foreach (var posting in postings)
            {
                var job = posting.Job;
                var card = new Rectangle(x, y, w, 92);
                Card(card);
                // Closed postings use muted text, and their detail line shows posting.Reason
                // instead of pay and hours.
                Text(job.Name + " - " + job.Employer, card.X + 16, card.Y + 10, posting.Open ? Theme.Text : Theme.TextMuted);
                // The pay quoted on the card is the level-1 rate and title, the rate a new hire
                // starts on.
                var first = job.Level(1);
                string detail = posting.Open
                    ? $"{Money.Format(first.HourlyPay)}/hour as {first.Title}   |   about {posting.HoursPerWeek} hours a week ({posting.ShiftHours}-hour shifts)   |   age {job.MinAge}+   |   {job.Requirement}"
                    : posting.Reason;
                Wrapped(detail, card.X + 16, card.Y + 12 + Font.LineSpacing + 4, card.Width - 190, Theme.TextMuted);
                // A closed posting's button reads Filled, and posting.Open is passed as the final
                // flag, the same flag other buttons take from their blocking checks.
                if (Btn("open" + job.Id, posting.Open ? "View" : "Filled", new Rectangle(card.Right - 140, card.Y + 24, 120, 44),
                    ButtonStyle.Primary, posting.Open))
                {
                    // The posting is stored before the mode switch because the next frame's Detail
                    // title and view read _posting.
                    _posting = posting;
                    _mode = Mode.Detail;
                    Message = "";
                }
                y += 98;
            }
        }

        private void UpdateApplications(SaveModel save, int x, int y, int w)
        {
            // Going through AsEnumerable selects LINQ's Reverse, which yields a reversed sequence
            // and leaves the saved collection in its order. The last five entries are shown, last
            // first.
            var recent = save.Jobs.Applications.AsEnumerable().Reverse().Take(5).ToList();
            if (recent.Count == 0)
            {
                // Shown when no application exists yet. The method returns so no cards are drawn.
                Wrapped("You have not applied anywhere yet. Look at the Openings tab, check the requirements and send an application. Employers reply within a couple of days, by message.",
                    x, y + 8, w, Theme.TextMuted);
                return;
            }
            foreach (var app in recent)
            {
                var job = JobCatalog.Get(app.JobId);
                var card = new Rectangle(x, y, w, 78);
                // Applications still waiting on the employer or on the player are drawn
                // highlighted.
                Card(card, app.Stage is ApplicationStage.Submitted or ApplicationStage.InterviewInvited);
                Text(job.Name + " - " + job.Employer, card.X + 16, card.Y + 10, Theme.Text);
                // Any stage not listed here, such as an expired one, reads as lapsed. Rejected
                // shows the employer's stored feedback.
                string line = app.Stage switch
                {
                    ApplicationStage.Submitted => $"Application sent on day {app.AppliedDay}. They reply on day {app.ReplyDay}.",
                    ApplicationStage.InterviewInvited => $"Interview invitation! Attend by day {app.ExpiresDay}.",
                    ApplicationStage.Offered => $"Job offer: {Money.Format(job.Level(1).HourlyPay)}/hour. Reply by day {app.ExpiresDay}.",
                    ApplicationStage.Hired => "You accepted the job.",
                    ApplicationStage.Rejected => app.Feedback,
                    _ => "This opportunity lapsed.",
                };
                // The text width leaves about 330 px on the right for the Attend, or Accept and
                // Decline, buttons.
                Wrapped(line, card.X + 16, card.Y + 12 + Font.LineSpacing + 4, card.Width - 330, Theme.TextMuted);
                if (app.Stage == ApplicationStage.InterviewInvited && Btn("go" + app.Id, "Attend interview",
                    new Rectangle(card.Right - 200, card.Y + 17, 180, 44), ButtonStyle.Primary))
                {
                    _app = app;
                    // The question set is seeded from the application's Id hash XOR its
                    // AppliedDay, so the seed differs between applications.
                    _questions = InterviewBank.PickFor(app.Id.GetHashCode() ^ app.AppliedDay);
                    // All interview state is reset here, so answers from an interview abandoned
                    // with Leave do not carry into this one.
                    _qi = 0; _picked = null; _answers.Clear();
                    _mode = Mode.InterviewIntro;
                    Message = "";
                }
                else if (app.Stage == ApplicationStage.Offered)
                {
                    if (Btn("acc" + app.Id, "Accept", new Rectangle(card.Right - 200, card.Y + 17, 90, 44), ButtonStyle.Primary))
                    {
                        // Accepting hires the player. If onboarding forms are still open, the
                        // screen goes straight to Paperwork so they can be finished before the
                        // first shift.
                        var res = HiringService.Accept(save, app);
                        Say(res.Message, true);
                        if (!HiringService.OnboardingDone(save)) _mode = Mode.Paperwork;
                    }
                    // Declining only reports HiringService's message. The screen stays on the
                    // applications tab.
                    if (Btn("dec" + app.Id, "Decline", new Rectangle(card.Right - 100, card.Y + 17, 90, 44), ButtonStyle.Secondary)) Say(HiringService.Decline(save, app).Message, true);
                }
                // Cards are 78 px tall with an 8 px gap.
                y += 86;
            }
        }

        private void UpdateMyJobs(SaveModel save, int x, int y, int w)
        {
            // With no employments there is nothing to list, schedule or cover, so the method
            // returns early.
            if (save.Jobs.Jobs.Count == 0)
            {
                Wrapped("You do not have a job yet. Once hired you will see your level, pay, hours and schedule here.",
                    x, y + 8, w, Theme.TextMuted);
                return;
            }
            foreach (var j in save.Jobs.Jobs)
            {
                var job = JobCatalog.Get(j.JobId);
                var lv = job.Level(j.Level);
                var card = new Rectangle(x, y, w, 132);
                Card(card);
                Text(lv.Title + " - " + job.Employer, card.X + 16, card.Y + 10, Theme.Text);
                // A null result means the job is at its top level. The status line and progress
                // bar both check for it.
                var next = ProgressionService.NextLevel(j);
                Text($"{Money.Format(lv.HourlyPay)}/hour   |   level {j.Level} of 4   |   {j.HoursWorked:0.#} hours worked   |   score {j.PerformanceAverage:0}",
                    card.X + 16, card.Y + 12 + Font.LineSpacing + 4, Theme.TextMuted);
                // Checked in priority order. Missing paperwork wins, then a notice given.
                // Otherwise several status pieces are joined. For example, unpaid wages, one
                // strike and a next level give "… earned, paid on Friday. Missed shifts: 1 of 3.
                // Next: …". The skill-task count is capped at the number needed, so 5 good tasks
                // against 3 needed shows 3/3.
                string next_line = !j.Onboarded ? "Finish the paperwork to get on the schedule."
                    : j.NoticeDay >= 0 ? $"Notice given. Your last day is day {j.NoticeDay}."
                    : (j.UnpaidGross > 0 ? $"{Money.Format(j.UnpaidGross)} earned, paid on Friday. " : "")
                      + (j.Strikes > 0 ? $"Missed shifts: {j.Strikes} of 3. " : "")
                      + (j.Warnings > 0 ? "Performance warning on file. " : "")
                      + (next == null ? "Top level reached."
                        : $"Next: {next.Title} ({Money.Format(next.HourlyPay)}/h): {next.HoursRequired} h, skill tasks {Math.Min(j.GoodTasksAtLevel, ProgressionService.SkillTasksNeeded(j))}/{ProgressionService.SkillTasksNeeded(j)}, score {ProgressionService.PromotionScore:0}.");
                // The certificate and school-record hints are only added while the job is active,
                // without notice, with a next level. A non-null blocker means the promotion is
                // held back.
                if (j.Onboarded && j.NoticeDay < 0 && next != null && ProgressionService.CertificateBlocker(save, j) != null)
                    next_line += $" Needs the {ExamBank.Required(j.JobId, j.Level + 1)}.";
                if (j.Onboarded && j.NoticeDay < 0 && next != null && ProgressionService.SchoolRecordBlocker(save, j.Level + 1) != null)
                    next_line += " Needs a better school record.";
                // Before onboarding the status line is drawn in the warning colour to point at the
                // Paperwork button.
                Wrapped(next_line, card.X + 16, card.Y + 14 + (Font.LineSpacing + 4) * 2, card.Width - 440,
                    j.Onboarded ? Theme.TextMuted : Theme.Warning);
                // The bar shows hours at this level against the next level's requirement. A zero
                // requirement is drawn as full instead of dividing by zero.
                if (next != null && j.Onboarded)
                    Bar(new Rectangle(card.X + 16, card.Bottom - 22, card.Width - 440, 10),
                        next.HoursRequired == 0 ? 1f : (float)(j.HoursAtLevel / next.HoursRequired), Theme.Accent);

                // A job that is not onboarded only offers Paperwork. Booking, review, exam and
                // quitting appear after onboarding.
                if (!j.Onboarded)
                {
                    if (Btn("paper" + j.JobId, "Paperwork", new Rectangle(card.Right - 180, card.Y + 44, 160, 44),
                        ButtonStyle.Primary))
                    {
                        _mode = Mode.Paperwork;
                        Message = "";
                    }
                }
                else
                {
                    if (Btn("book" + j.JobId, "Book a shift", new Rectangle(card.Right - 410, card.Y + 12, 190, 44),
                        ButtonStyle.Primary))
                    {
                        _bookJob = j;
                        // This picks the length preselected on the booking page: 3 hours for
                        // players under 18, and otherwise 4 at grocery or fastfood and 3
                        // elsewhere.
                        _bookLen = save.Finance.PlayerAge < 18 ? 3 : (job.Id is "grocery" or "fastfood" ? 4 : 3);
                        _mode = Mode.Book;
                        Message = "";
                    }
                    // Review is enabled only while a next level exists and no notice has been
                    // given.
                    if (Btn("review" + j.JobId, "Review", new Rectangle(card.Right - 200, card.Y + 12, 180, 44),
                        ButtonStyle.Primary, next != null && j.NoticeDay < 0))
                    {
                        var r = ProgressionService.Review(save, j);
                        Say(r.Message, r.Ok);
                    }
                    // The exam seed combines Days * 31 with the shift count. All exam state is
                    // cleared and _examFinal is nulled, so FinishExam runs again for this attempt.
                    if (Btn("exam" + j.JobId, "Take exam", new Rectangle(card.Right - 410, card.Y + 68, 190, 44),
                        ButtonStyle.Secondary, ProgressionService.CanTakeExam(save, j)))
                    {
                        _bookJob = j;
                        _examQs = ExamBank.Questions(j.JobId, j.Level + 1, save.Days * 31 + j.Shifts);
                        _examIndex = 0; _examCorrect = 0; _examPicked = -1; _examVerdict = ""; _examFinal = null;
                        _mode = Mode.Exam;
                        Message = "";
                    }
                    // After notice has been given the label becomes "Leave now". In the Quit view,
                    // only quitting on the spot is then still enabled.
                    if (Btn("quit" + j.JobId, j.NoticeDay >= 0 ? "Leave now" : "Quit",
                        new Rectangle(card.Right - 200, card.Y + 68, 180, 44), ButtonStyle.Danger))
                    {
                        _bookJob = j;
                        _mode = Mode.Quit;
                        Message = "";
                    }
                }
                // Each job card is 132 px tall with an 8 px gap.
                y += 140;
            }

            // Upcoming shifts.
            var upcoming = ShiftService.Active(save).OrderBy(s => s.StartMinute).Take(save.Jobs.Jobs.Count > 1 ? 2 : 3).ToList();
            // The preceding query takes the active shifts sorted by start: three of them, or two
            // when the player has more than one job, leaving room for the extra cards. The heading
            // only appears when there is at least one.
            if (upcoming.Count > 0)
            {
                Text("Your schedule", x, y, Theme.Text);
                y += Font.LineSpacing + 6;
                foreach (var s in upcoming)
                {
                    var job = JobCatalog.Get(s.JobId);
                    var row = new Rectangle(x, y, w, 40);
                    Card(row);
                    Text(ShiftService.Describe(s.StartMinute, s.Hours) + "   " + job.Employer, row.X + 16, row.Y + 9, Theme.Text);
                    // Each row's cancel button id comes from the shift's Id, so two rows never
                    // share a button.
                    if (Btn("cx" + s.Id, "Cancel", new Rectangle(row.Right - 120, row.Y + 3, 110, 34), ButtonStyle.Secondary))
                        Say(ShiftService.Cancel(save, s).Message, true);
                    y += 46;
                }
            }

            // Only the first cover request is shown. ToList takes a snapshot so the loop does not
            // enumerate the saved collection while a handler acts on it.
            foreach (var c in save.Jobs.CoverRequests.Take(1).ToList())
            {
                var job = JobCatalog.Get(c.JobId);
                Text("A coworker needs cover", x, y, Theme.Warning);
                y += Font.LineSpacing + 6;
                var row = new Rectangle(x, y, w, 40);
                Card(row, highlight: true);
                // The P0 format shows the cover premium as a whole percentage.
                Text($"{ShiftService.Describe(c.StartMinute, c.Hours)}   {job.Employer}   +{ProgressionService.CoverPremium:P0} pay", row.X + 16, row.Y + 9, Theme.Text);
                if (Btn("cva" + c.Id, "Cover it", new Rectangle(row.Right - 250, row.Y + 3, 120, 34), ButtonStyle.Primary))
                    Say(ProgressionService.AcceptCover(save, c).Message, true);
                if (Btn("cvd" + c.Id, "No thanks", new Rectangle(row.Right - 120, row.Y + 3, 110, 34), ButtonStyle.Secondary))
                    Say(ProgressionService.DeclineCover(save, c).Message, true);
            }
        }

        // ---------------- Calendar ----------------

        /// <summary>
        /// A week of shifts and school. Tap an empty time to book it, tap a shift to select it.
        /// </summary>
        private void UpdateCalendar(SaveModel save, int x, int y, int w)
        {
            var p = PanelBounds;
            // Times are absolute game minutes. A day is 1440 minutes, which is how DayOf,
            // weekStart and the hit test below convert between minutes and days.
            long now = ShiftService.NowMinute(save);
            int today = ShiftService.DayOf(now);
            // _calWeek is 0 (this week) or 1 (next week).
            int weekStart = ((today / 7) + _calWeek) * 7;
            // The week buttons are enabled only within range, which keeps _calWeek at 0 or 1.
            if (Btn("calprev", "< Week", new Rectangle(x, y - 4, 120, 36), ButtonStyle.Secondary, _calWeek > 0)) _calWeek--;
            if (Btn("calnext", "Week >", new Rectangle(x + 130, y - 4, 120, 36), ButtonStyle.Secondary, _calWeek < 1)) _calWeek++;
            Text(_calWeek == 0 ? "This week" : "Next week", x + 270, y + 2, Theme.TextMuted);
            // Toggles whether usual shifts are booked automatically. Turning it off leaves shifts
            // already booked in place, as the message says.
            if (Btn("autosched", save.Jobs.AutoSchedule ? "Usual shifts: on" : "Usual shifts: off", new Rectangle(x + w - 230, y - 4, 230, 36),
                save.Jobs.AutoSchedule ? ButtonStyle.Primary : ButtonStyle.Secondary))
            {
                save.Jobs.AutoSchedule = !save.Jobs.AutoSchedule;
                Say(save.Jobs.AutoSchedule ? "Your usual shifts will be booked for you." : "No more shifts will be booked for you. The ones already booked stay until you cancel them.", true);
            }

            int timeW = 54;
            // The width left after the time labels is split into seven day columns. For example, w
            // = 1400 gives (1400 - 54) / 7 = 192 px per column.
            int colW = (w - timeW) / 7;
            int headH = 26;
            int gridX = x + timeW;
            int gridY = y + 46 + headH;
            // The grid has 15 hourly rows, from 7am to the 9pm row. Each row takes an equal share
            // of the space above the info line, but never less than 18 px.
            int rowH = Math.Max(18, (p.Bottom - 96 - gridY) / 15);  // 7am..9pm is 15 rows

            var mouse = PointerInput.GetState();
            bool down = mouse.LeftButton == ButtonState.Pressed;
            // A click is counted only on the frame the button goes down, because _calWasDown holds
            // the previous state.
            bool click = down && !_calWasDown;
            _calWasDown = down;

            // Only shifts that are not cancelled and start inside the displayed seven days are
            // drawn and hit-tested.
            var shifts = save.Jobs.Shifts.Where(s => s.Status != ShiftStatus.Cancelled
                && ShiftService.DayOf(s.StartMinute) >= weekStart && ShiftService.DayOf(s.StartMinute) < weekStart + 7).ToList();
            // Only onboarded jobs can be booked from the calendar.
            var jobList = save.Jobs.Jobs.Where(j => j.Onboarded).ToList();

            // A tap on an empty time is a tap to book it. A tap on a shift selects it.
            if (click && mouse.Position.X >= gridX && mouse.Position.X < gridX + colW * 7
                && mouse.Position.Y >= gridY && mouse.Position.Y < gridY + rowH * 15)
            {
                // The pointer is turned into a day column and an hour. For example, with colW 192
                // and rowH 40, a click 400 px right of gridX and 85 px below gridY gives column 2
                // and hour 7 + 2 = 9, so minuteAt is (weekStart + 2) * 1440 + 540.
                int c = (mouse.Position.X - gridX) / colW;
                int hour = 7 + (mouse.Position.Y - gridY) / rowH;
                long minuteAt = (weekStart + c) * 1440L + hour * 60L;
                // A shift is hit when the tapped minute falls inside its start and end. The end is
                // exclusive, so back-to-back shifts do not overlap.
                var hit = shifts.FirstOrDefault(s => minuteAt >= s.StartMinute && minuteAt < s.StartMinute + s.Hours * 60);
                if (hit != null)
                {
                    _calSel = hit.Id;
                }
                else if (jobList.Count > 0 && minuteAt >= now + 60)
                {
                    // An empty tap books for the first onboarded job, and only for times at least
                    // an hour away. Taps on earlier empty times do nothing.
                    _bookJob = jobList[0];
                    // The day is stored as an offset from today, clamped to the 0..13 range of
                    // UpdateBook's day buttons.
                    _bookDay = Math.Clamp(weekStart + c - today, 0, 13);
                    _bookHour = hour;
                    _bookLen = save.Finance.PlayerAge < 18 ? 3 : 3;
                    _mode = Mode.Book;
                    Message = "";
                    // Returning skips the rest of the calendar. The Book view is drawn from the
                    // next frame.
                    return;
                }
                else if (jobList.Count == 0)
                {
                    // This hint appears only when no job is bookable. A tap on a past slot while a
                    // job exists does nothing.
                    Say("Get hired and finish the paperwork first, then you can book shifts here.");
                }
            }

            // The "now" line is drawn only when the current minute falls inside the displayed
            // week. Otherwise -1 turns it off.
            long nowLine = now >= weekStart * 1440L && now < (weekStart + 7) * 1440L ? now : -1;
            // The font and the other locals are captured by the closure, because AddDraw runs its
            // callback later with a SpriteBatch.
            var font = Font;
            AddDraw(sb =>
            {
                // A single white pixel texture, stretched into every rectangle and line below.
                var px = Pixel.Get(sb.GraphicsDevice);
                // Header row and time column.
                for (int c = 0; c < 7; c++)
                {
                    var head = new Rectangle(gridX + c * colW, gridY - headH, colW, headH);
                    // Today's header is tinted with the accent colour so it stands out.
                    bool isToday = weekStart + c == today;
                    sb.Draw(px, head, isToday ? Theme.Accent * 0.45f : Theme.SurfaceRaised);
                    // weekStart is a multiple of 7, so column c is always weekday index c. The
                    // header can therefore index DaysOfWeek directly.
                    string day = SaveModel.DaysOfWeek[c];
                    sb.DrawString(font, day, new Vector2(head.X + 8, head.Y + 2), isToday ? Theme.Text : Theme.TextMuted, 0f, Vector2.Zero, 0.85f, SpriteEffects.None, 0f);
                }
                for (int h = 7; h < 22; h++)
                {
                    int ry = gridY + (h - 7) * rowH;
                    // Hours are labelled in 12-hour form: 12 becomes 12pm, 13 becomes 1pm and 7
                    // becomes 7am.
                    sb.DrawString(font, $"{((h % 12 == 0) ? 12 : h % 12)}{(h < 12 ? "am" : "pm")}", new Vector2(x, ry), Theme.TextMuted, 0f, Vector2.Zero, 0.7f, SpriteEffects.None, 0f);
                    sb.Draw(px, new Rectangle(gridX, ry, colW * 7, 1), Theme.TextMuted * 0.25f);
                }
                for (int c = 0; c < 7; c++)
                {
                    int day = weekStart + c;
                    int cx = gridX + c * colW;
                    sb.Draw(px, new Rectangle(cx, gridY, 1, rowH * 15), Theme.TextMuted * 0.25f);
                    // On weekdays, a school block is drawn from the second row (8am) for four
                    // rows, ending at noon.
                    if (ShiftService.IsWeekday(c))
                    {
                        var school = new Rectangle(cx + 1, gridY + rowH, colW - 1, 4 * rowH);
                        sb.Draw(px, school, new Color(120, 120, 140) * 0.35f);
                        sb.DrawString(font, "School", new Vector2(school.X + 8, school.Y + 4), Theme.TextMuted, 0f, Vector2.Zero, 0.75f, SpriteEffects.None, 0f);
                    }
                    // Days before today are darkened with a translucent black overlay.
                    if (day < today)
                        sb.Draw(px, new Rectangle(cx + 1, gridY, colW - 1, rowH * 15), Color.Black * 0.25f);
                }
                // Shifts.
                foreach (var s in shifts)
                {
                    var job = JobCatalog.Get(s.JobId);
                    // The colour comes from the job's position in the catalog. IndexOf returns -1
                    // when the job is not found, and Math.Max turns that into 0. For example,
                    // position 6 of 5 colours gives 6 % 5 = 1.
                    int j = Array.IndexOf(JobCatalog.All.ToArray(), job);
                    int day = ShiftService.DayOf(s.StartMinute) - weekStart;
                    double t = ShiftService.HourOf(s.StartMinute);
                    // The box is placed by fractional start hour. A 15.5 start sits 8.5 rows below
                    // the 7am line. Its height is the shift's hours times rowH, but at least 16
                    // px.
                    var box = new Rectangle(gridX + day * colW + 3, gridY + (int)((t - 7) * rowH), colW - 6, Math.Max(16, s.Hours * rowH));
                    // Finished, late and missed shifts take their status colour. Booked shifts use
                    // their job's colour.
                    var colour = s.Status switch
                    {
                        ShiftStatus.Done => Theme.Success,
                        ShiftStatus.Late => Theme.Warning,
                        ShiftStatus.Missed => Theme.Danger,
                        _ => JobColors[Math.Max(0, j) % JobColors.Length],
                    };
                    sb.Draw(px, box, colour * 0.85f);
                    // The four 2 px white strips draw an outline around the selected shift.
                    if (s.Id == _calSel) sb.Draw(px, new Rectangle(box.X, box.Y, box.Width, 2), Color.White);
                    if (s.Id == _calSel) sb.Draw(px, new Rectangle(box.X, box.Bottom - 2, box.Width, 2), Color.White);
                    if (s.Id == _calSel) sb.Draw(px, new Rectangle(box.X, box.Y, 2, box.Height), Color.White);
                    if (s.Id == _calSel) sb.Draw(px, new Rectangle(box.Right - 2, box.Y, 2, box.Height), Color.White);
                    sb.DrawString(font, job.Name, new Vector2(box.X + 6, box.Y + 2), Color.White, 0f, Vector2.Zero, 0.72f, SpriteEffects.None, 0f);
                    // The hours line fits only in boxes at least 40 px tall. The " +25%" tag is
                    // added whenever the shift's Premium is positive.
                    if (box.Height >= 40)
                        sb.DrawString(font, $"{s.Hours} h" + (s.Premium > 0 ? " +25%" : ""), new Vector2(box.X + 6, box.Y + 20), Color.White * 0.9f, 0f, Vector2.Zero, 0.72f, SpriteEffects.None, 0f);
                }
                // Now.
                if (nowLine >= 0)
                {
                    // The line is drawn only between 7am and 10pm, the span the grid covers.
                    int day = ShiftService.DayOf(nowLine) - weekStart;
                    double t = ShiftService.HourOf(nowLine);
                    if (t >= 7 && t < 22)
                        sb.Draw(px, new Rectangle(gridX + day * colW, gridY + (int)((t - 7) * rowH), colW, 2), Theme.Danger);
                }
            });

            // The selected shift, cancel it here.
            var sel = shifts.FirstOrDefault(s => s.Id == _calSel);
            // The info line sits 8 px below the grid. It shows either the selected shift or a
            // usage hint.
            int info = gridY + rowH * 15 + 8;
            if (sel != null)
            {
                var job = JobCatalog.Get(sel.JobId);
                // Score and pay are shown only for shifts that are Done or Missed.
                Text($"{ShiftService.Describe(sel.StartMinute, sel.Hours)}   {job.Employer}   {sel.Status}" + (sel.Status is ShiftStatus.Done or ShiftStatus.Missed ? $"   score {sel.Score}, earned {Money.Format(sel.Pay)}" : ""),
                    x, info + 6, Theme.Text);
                // Only Booked shifts can be cancelled here. The selection is cleared and the
                // method returns after the cancel.
                if (sel.Status == ShiftStatus.Booked && Btn("calcancel", "Cancel shift", new Rectangle(x + w - 170, info, 170, 34), ButtonStyle.Secondary))
                { Say(ShiftService.Cancel(save, sel).Message, true); _calSel = ""; return; }
            }
            else
            {
                Text("Click an empty time to book a shift. Coloured boxes are your shifts, grey is school, the red line is now.", x, info + 6, Theme.TextMuted);
            }
        }

        /// <summary>
        /// Lets the player pick a day, start and length for _bookJob, checks them with
        /// ShiftService.CannotBook each frame, and books only when nothing blocks it.
        /// </summary>
        private void UpdateBook(SaveModel save, Rectangle p)
        {
            // The calling view must have set _bookJob before switching to Book.
            var j = _bookJob;
            var job = JobCatalog.Get(j.JobId);
            int x = p.X + 30;
            int w = p.Width - 60;
            int y = p.Y + 96;

            Text("Day", x, y, Theme.TextMuted); y += Font.LineSpacing + 4;
            int today = ShiftService.DayOf(ShiftService.NowMinute(save));
            int dayW = (w - 48) / 7;
            for (int i = 0; i < 14; i++)
            {
                // Fourteen buttons in two rows of seven, covering today and the next thirteen
                // days. The weekday is (today + i) % 7, and the first button is starred as today.
                int d = (today + i) % 7;
                string name = SaveModel.DaysOfWeek[d] + (i == 0 ? " *" : "");
                var r = new Rectangle(x + (i % 7) * (dayW + 8), y + (i / 7) * 44, dayW, 38);
                if (Btn($"day{i}", name, r, i == _bookDay ? ButtonStyle.Primary : ButtonStyle.Secondary)) _bookDay = i;
            }
            y += 96;

            Text("Start time", x, y, Theme.TextMuted); y += Font.LineSpacing + 4;
            // Range(7, 14) gives 7..20, so the latest start offered is 8pm.
            int[] hours = Enumerable.Range(7, 14).ToArray();
            int hourW = (w - 48) / 7;
            for (int i = 0; i < hours.Length; i++)
            {
                int h = hours[i];
                string label = $"{((h % 12 == 0) ? 12 : h % 12)}{(h < 12 ? "am" : "pm")}";
                var r = new Rectangle(x + (i % 7) * (hourW + 8), y + (i / 7) * 44, hourW, 38);
                if (Btn($"hr{h}", label, r, h == _bookHour ? ButtonStyle.Primary : ButtonStyle.Secondary)) _bookHour = h;
            }
            y += 96;

            Text("Length", x, y, Theme.TextMuted); y += Font.LineSpacing + 4;
            // The offered lengths skip 7 hours. A preselected _bookLen outside this list shows no
            // button highlighted.
            int[] lens = { 2, 3, 4, 5, 6, 8 };
            for (int i = 0; i < lens.Length; i++)
                if (Btn($"len{lens[i]}", lens[i] + " h", new Rectangle(x + i * 108, y, 100, 38), lens[i] == _bookLen ? ButtonStyle.Primary : ButtonStyle.Secondary)) _bookLen = lens[i];
            y += 54;

            // For example, today = 10, _bookDay = 3 and _bookHour = 15 give 13 * 1440 + 900 =
            // 19620.
            long start = (today + _bookDay) * 1440L + _bookHour * 60L;
            // A null result means the shift can be booked. Otherwise it is the reason shown in the
            // warning colour, and the confirm button is disabled.
            string blocked = ShiftService.CannotBook(save, j, start, _bookLen);
            // The estimate is the current level's hourly pay times the length, before tax.
            decimal pay = Money.Round(job.Level(j.Level).HourlyPay * _bookLen);
            y += Wrapped(blocked ?? $"{ShiftService.Describe(start, _bookLen)} at {job.Employer}: you would earn {Money.Format(pay)} before tax.",
                x, y, w, blocked == null ? Theme.Success : Theme.Warning);
            // Under 18 the rules are restated together with the hours already booked in the same
            // week as the chosen start.
            if (save.Finance.PlayerAge < 18)
                Wrapped($"Under 18: at most 3 hours on a school day (finish by 7pm), 8 on weekends, 18 a week. This week you have {ShiftService.WeekHours(save, start)} hours.",
                    x, y + 6, w, Theme.TextMuted);

            if (Btn("confirmbook", "Book this shift", new Rectangle(p.Right - 30 - 240, p.Bottom - 110, 240, 48), ButtonStyle.Primary, blocked == null))
            {
                var res = ShiftService.Book(save, j, start, _bookLen);
                Say(res.Message, res.Ok);
                // Only a successful booking leaves this view. On failure the player stays here
                // with the message.
                if (res.Ok) { _tab = 2; _mode = Mode.Board; }
            }
        }

        // ---------------- Detail ----------------

        private void UpdateDetail(SaveModel save, Rectangle p)
        {
            // The left column shows the role, each level's pay and the requirements. The right
            // column holds the resume card and the apply button.
            var job = _posting.Job;
            int x = p.X + 30;
            int y = p.Y + 100;
            int leftW = (p.Width - 90) / 2;
            Text("The role", x, y, Theme.Text); y += Font.LineSpacing + 8;
            y += Wrapped(job.Blurb, x, y, leftW, Theme.TextMuted) + 6;
            Text("Pay and levels", x, y, Theme.Text); y += Font.LineSpacing + 6;
            // Level numbers are 1-based for display. The "after N h" note is shown only for levels
            // with a requirement above zero.
            foreach (var (lv, i) in job.Levels.Select((l, i) => (l, i)))
            {
                Text($"{i + 1}. {lv.Title}", x, y, Theme.Text);
                TextRight(Money.Format(lv.HourlyPay) + "/h" + (lv.HoursRequired > 0 ? $"  after {lv.HoursRequired} h" : ""), x + leftW, y, Theme.TextMuted);
                y += Font.LineSpacing + 4;
            }
            y += 8;
            Text("Requirements", x, y, Theme.Text); y += Font.LineSpacing + 6;
            // The grade requirement is shown as a letter converted from the job's MinGrade.
            y += Wrapped($"Age {job.MinAge}+, a school record around {HomeworkQuizBank.LetterFor(job.MinGrade)} or better. Under 18: a work permit and limits on your hours.",
                x, y, leftW, Theme.TextMuted);

            // Your resume.
            int rx = x + leftW + 30;
            int ry = p.Y + 100;
            var resumeRect = new Rectangle(rx, ry, leftW, 340);
            Card(resumeRect);
            // The resume is rebuilt from the save each frame, so it reflects any change
            // immediately.
            var resume = HiringService.BuildResume(save);
            int ty = ry + 12;
            int tx = rx + 16;
            Text("Your resume", tx, ty, Theme.Text); ty += Font.LineSpacing + 8;
            Text($"{resume.Name}, age {resume.Age}", tx, ty, Theme.TextMuted); ty += Font.LineSpacing + 6;
            Text($"School grade: {resume.Grade} ({resume.GradeValue}%)", tx, ty, Theme.TextMuted); ty += Font.LineSpacing + 10;
            Text("Skills", tx, ty, Theme.Text); ty += Font.LineSpacing + 4;
            foreach (var s in resume.Skills)
                ty += Wrapped("- " + s, tx, ty, resumeRect.Width - 32, Theme.TextMuted);
            ty += 6;
            Text("Experience", tx, ty, Theme.Text); ty += Font.LineSpacing + 4;
            foreach (var hh in resume.History)
                ty += Wrapped("- " + hh, tx, ty, resumeRect.Width - 32, Theme.TextMuted);

            // A non-null result is the reason the player cannot apply. It is shown under the
            // resume and disables the button.
            string blocked = HiringService.CannotApply(save, _posting);
            if (blocked != null) Wrapped(blocked, rx, resumeRect.Bottom + 12, leftW, Theme.Warning);
            if (Btn("apply", "Send application", new Rectangle(rx, p.Bottom - 120, leftW, 48), ButtonStyle.Primary, blocked == null))
            {
                var res = HiringService.Apply(save, _posting);
                Say(res.Message, res.Ok);
                // After a successful application the board opens on My applications, where the new
                // entry appears.
                if (res.Ok) { _tab = 1; _mode = Mode.Board; }
            }
        }

        // ---------------- Interview ----------------

        private void UpdateIntro(Rectangle p)
        {
            int x = p.X + 30;
            int y = p.Y + 100;
            int w = p.Width - 60;
            Text("Before you go in", x, y, Theme.Text); y += Font.LineSpacing + 8;
            // Each tip's wrapped height is added to y so the lines stack without overlapping.
            foreach (var tip in InterviewBank.Tips) y += Wrapped("- " + tip, x, y, w, Theme.TextMuted);
            y += 10;
            y += Wrapped("The interviewer listens for three things: how professional you sound, whether you are honest, and whether you fit the job. The interview takes about an hour.",
                x, y, w, Theme.Text);
            // Starting only changes the mode. The questions and answer list were already prepared
            // when Attend interview was pressed.
            if (Btn("begin", "Start the interview", new Rectangle(p.Right - 30 - 260, p.Bottom - 110, 260, 48), ButtonStyle.Primary))
                _mode = Mode.Interview;
        }

        /// <summary>
        /// Each question has two phases. While _picked is null the answers are shown as buttons.
        /// Once one is chosen, its comment and a Next or Finish button replace them.
        /// </summary>
        private void UpdateInterview(SaveModel save, Rectangle p)
        {
            int x = p.X + 30;
            int w = p.Width - 60;
            var q = _questions[_qi];
            int y = p.Y + 100;
            Text($"Question {_qi + 1} of {_questions.Count}", x, y, Theme.TextMuted); y += Font.LineSpacing + 10;
            var card = new Rectangle(x, y, w, 70);
            Card(card);
            Wrapped("\"" + q.Question + "\"", card.X + 16, card.Y + 14, card.Width - 32, Theme.Text);
            y = card.Bottom + 16;

            if (_picked == null)
            {
                foreach (var (a, i) in q.Answers.Select((a, i) => (a, i)))
                {
                    // Each answer button is sized to its wrapped text, with a minimum of 46 px.
                    // For example, 3 lines at a LineSpacing of 20 give 3 * 24 + 16 = 88 px.
                    var lines = TextWrap.Lines(Font, a.Text, w - 40);
                    int h = Math.Max(46, lines.Count * (Font.LineSpacing + 4) + 16);
                    var r = new Rectangle(x, y, w, h);
                    // The button is drawn with an empty label and the wrapped answer text is drawn
                    // over it, because Btn's own label is a single line.
                    bool go = Btn($"ans{i}", "", r, ButtonStyle.Secondary);
                    Wrapped(a.Text, r.X + 18, r.Y + 10, r.Width - 36, Theme.Text);
                    if (go)
                    {
                        _picked = a;
                        // The answer is recorded once. Setting _picked switches the view, so the
                        // choices are not drawn or clickable again for this question.
                        _answers.Add(a);
                    }
                    y += h + 8;
                }
            }
            else
            {
                // The feedback colour is green when the three sub-scores add up to at least 7. For
                // example, 3 + 2 + 2 = 7 is green and 2 + 2 + 2 = 6 is not.
                bool good = _picked.Professionalism + _picked.Honesty + _picked.Fit >= 7;
                Text("You said:", x, y, Theme.TextMuted); y += Font.LineSpacing + 4;
                y += Wrapped(_picked.Text, x, y, w, Theme.Text) + 8;
                Wrapped(_picked.Comment, x, y, w, good ? Theme.Success : Theme.Warning);
                bool last = _qi == _questions.Count - 1;
                if (Btn("nextq", last ? "Finish" : "Next question", new Rectangle(p.Right - 30 - 220, p.Bottom - 110, 220, 48), ButtonStyle.Primary))
                {
                    if (last)
                    {
                        // On the last question the collected answers are scored, handed to
                        // HiringService with the application, and an hour of game time passes.
                        // InterviewDone has no Back button, so this runs once per interview.
                        _result = InterviewBank.Score(_answers);
                        var res = HiringService.FinishInterview(save, _app, _result);
                        GameState.Instance.Clock.AdvanceGameMinutes(60);  // the interview takes an hour
                        Say(res.Message, res.Ok);
                        _mode = Mode.InterviewDone;
                    }
                    else { _qi++; _picked = null; }
                }
            }
        }

        /// <summary>
        /// Shows the scored interview from _result: pass or fail, the three category scores, advice
        /// and a percentage bar.
        /// </summary>
        private void UpdateDone(Rectangle p)
        {
            int x = p.X + 30;
            int w = p.Width - 60;
            int y = p.Y + 100;
            var r = _result;
            Text(r.Passed ? "That went well" : "Not this time", x, y, r.Passed ? Theme.Success : Theme.Warning);
            y += Font.LineSpacing + 10;
            // Max covers all three categories together, so dividing it by 3 gives each category's
            // ceiling.
            Text($"Professionalism {r.Professionalism}   Honesty {r.Honesty}   Fit {r.Fit}   (out of {r.Max / 3} each)", x, y, Theme.Text);
            y += Font.LineSpacing + 10;
            y += Wrapped(r.Passed
                ? "You will get a message with the offer. Accept it in the My applications tab and finish the paperwork."
                : "You will get a message with feedback. Honest answers with a real example score best. You can try again after the waiting period.", x, y, w, Theme.TextMuted);
            // Percent is on a 0..100 scale, so it is divided by 100 for the bar's fraction.
            Bar(new Rectangle(x, y + 10, w, 16), r.Percent / 100f, r.Passed ? Theme.Success : Theme.Warning);
            if (Btn("donei", "Back to jobs", new Rectangle(p.Right - 30 - 220, p.Bottom - 110, 220, 48), ButtonStyle.Primary))
            { _tab = 1; _mode = Mode.Board; }
        }

        // ---------------- Paperwork ----------------

        private void UpdatePaperwork(SaveModel save, Rectangle p)
        {
            int x = p.X + 30;
            int w = p.Width - 60;
            int y = p.Y + 100;
            // Age decides whether the work permit step is shown and how the later forms are
            // numbered.
            bool under18 = save.Finance.PlayerAge < 18;

            y += Wrapped("Before the first shift you complete the same forms a new employee does.", x, y, w, Theme.TextMuted) + 6;

            // Only players under 18 see the permit card. Everyone else's forms are numbered from
            // 1.
            if (under18)
            {
                var permit = new Rectangle(x, y, w, 104);
                Card(permit, highlight: !save.Jobs.WorkPermit);
                Text("1. Work permit", permit.X + 16, permit.Y + 10, Theme.Text);
                Wrapped("Workers under 18 need a work permit (working papers). A parent signs the form, and it tells the employer your age and hours limit. It is free.",
                    permit.X + 16, permit.Y + 12 + Font.LineSpacing + 4, permit.Width - 250, Theme.TextMuted);
                // Once signed, only the "Signed" label is shown. The button appears while the
                // permit is missing.
                if (save.Jobs.WorkPermit)
                    TextRight("Signed", permit.Right - 20, permit.Y + 34, Theme.Success);
                else if (Btn("permit", "Ask a parent to sign", new Rectangle(permit.Right - 230, permit.Y + 30, 210, 44), ButtonStyle.Primary))
                    Say(HiringService.GetPermit(save).Message, true);
                y += 114;
            }

            var w4 = new Rectangle(x, y, w, 128);
            // Each card stays highlighted until its form is done.
            Card(w4, highlight: !save.Finance.W4.Filed);
            Text((under18 ? "2" : "1") + ". Form W-4 (tax withholding)", w4.X + 16, w4.Y + 10, Theme.Text);
            Wrapped("Your employer uses this form to decide how much income tax to take from each paycheque. Single is right for most workers. Claim exempt only if you expect to owe no tax this year.",
                w4.X + 16, w4.Y + 12 + Font.LineSpacing + 4, w4.Width - 440, Theme.TextMuted);
            if (save.Finance.W4.Filed)
                TextRight("Filed (" + save.Finance.W4.Status + ")", w4.Right - 20, w4.Y + 34, Theme.Success);
            else
            {
                // Both W-4 choices go through HiringService.FileW4. After filing, the card shows
                // the status instead of the buttons.
                if (Btn("w4s", "File as Single", new Rectangle(w4.Right - 400, w4.Y + 40, 190, 44), ButtonStyle.Primary))
                    Say(HiringService.FileW4(save, FilingStatus.Single).Message, true);
                if (Btn("w4e", "Claim exempt", new Rectangle(w4.Right - 200, w4.Y + 40, 180, 44), ButtonStyle.Secondary))
                    Say(HiringService.FileW4(save, FilingStatus.Exempt).Message, true);
            }
            y += 138;

            var dd = new Rectangle(x, y, w, 90);
            Card(dd);
            Text((under18 ? "3" : "2") + ". Direct deposit (optional)", dd.X + 16, dd.Y + 10, Theme.Text);
            // Direct deposit is informational here and has no button. The text and colour depend
            // on whether an account is set.
            Wrapped(save.Finance.DirectDepositAccountId != null
                ? "Your pay will go straight into your account."
                : "Without direct deposit you get a paper cheque and may pay a fee to cash it. Set it up in online banking under Settings.",
                dd.X + 16, dd.Y + 12 + Font.LineSpacing + 4, dd.Width - 32,
                save.Finance.DirectDepositAccountId != null ? Theme.Success : Theme.TextMuted);

            // The completion line appears once HiringService reports onboarding done.
            if (HiringService.OnboardingDone(save))
                Wrapped("Paperwork complete. You are ready to work.", x, p.Bottom - 100, w, Theme.Success);
        }

        // ---------------- Exam ----------------

        private void UpdateExam(SaveModel save, Rectangle p)
        {
            // Runs the certificate exam for _bookJob. Each question is answered once and
            // explained, and the final result is shown after the last one.
            int x = p.X + 30;
            int w = p.Width - 60;
            int y = p.Y + 96;
            var j = _bookJob;

            if (_examIndex >= _examQs.Count)
            {
                // Update runs every frame, so ??= makes sure FinishExam is called only once per
                // attempt and later frames reuse the stored result.
                _examFinal ??= ProgressionService.FinishExam(save, j, _examCorrect, _examQs.Count);
                var res = _examFinal;
                Text(res.Ok ? "Exam passed" : "Not this time", x, y, res.Ok ? Theme.Success : Theme.Warning);
                Wrapped(res.Message, x, y + Font.LineSpacing + 10, w, Theme.Text);
                if (Btn("examdone", "Back to my jobs", new Rectangle(p.Right - 30 - 240, p.Bottom - 110, 240, 48), ButtonStyle.Primary))
                { _tab = 2; _mode = Mode.Board; }
                return;
            }
            var q = _examQs[_examIndex];
            Text($"Question {_examIndex + 1} of {_examQs.Count}", x, y, Theme.TextMuted);
            y += Font.LineSpacing + 8;
            y += Wrapped(q.Prompt, x, y, w, Theme.Text) + 12;

            // Answer phase. Each option button is sized to its wrapped text, as in the interview
            // view.
            if (_examPicked < 0)
            {
                for (int i = 0; i < q.Options.Length; i++)
                {
                    var lines = TextWrap.Lines(Font, q.Options[i], w - 40);
                    int h = Math.Max(46, lines.Count * (Font.LineSpacing + 4) + 16);
                    var r = new Rectangle(x, y, w, h);
                    bool go = Btn($"eq{i}", "", r, ButtonStyle.Secondary);
                    Wrapped(q.Options[i], r.X + 18, r.Y + 10, r.Width - 36, Theme.Text);
                    if (go)
                    {
                        _examPicked = i;
                        // The score is counted at the moment of choice. Because _examPicked
                        // becomes non-negative, the options are not shown again for this question.
                        if (i == q.Correct) _examCorrect++;
                        _examVerdict = i == q.Correct ? "Correct. " + q.Lesson : "Not quite. " + q.Lesson;
                    }
                    y += h + 8;
                }
            }
            else
            {
                // Review phase. The verdict and lesson built at choice time are shown with a
                // correct or incorrect heading.
                bool good = _examPicked == q.Correct;
                Text(good ? "Correct" : "Incorrect", x, y, good ? Theme.Success : Theme.Danger);
                Wrapped(_examVerdict, x, y + Font.LineSpacing + 8, w, Theme.Text);
                // Advancing past the last question makes _examIndex equal to the count, so the
                // next frame shows the result branch.
                if (Btn("examnext", _examIndex == _examQs.Count - 1 ? "See result" : "Next question",
                    new Rectangle(p.Right - 30 - 240, p.Bottom - 110, 240, 48), ButtonStyle.Primary))
                { _examIndex++; _examPicked = -1; }
            }
        }

        // ---------------- Quit ----------------

        /// <summary>
        /// Resigning by the book: a week's notice, working the booked shifts out, and
        /// a reference if you leave on good terms. Quitting on the spot is allowed but
        /// you lose the reference and you may not be rehired here for a while.
        /// </summary>
        private void UpdateQuit(SaveModel save, Rectangle p)
        {
            // Offers two ways to leave _bookJob. Both call ProgressionService.Quit and return to
            // My jobs with its message.
            var j = _bookJob;
            var job = JobCatalog.Get(j.JobId);
            int x = p.X + 30;
            int w = p.Width - 60;
            int y = p.Y + 96;
            // The explanation's wrapped height plus 20 px places the buttons below it.
            y += Wrapped($"Leaving {job.Employer}. The professional way is to give a week's notice and keep working your booked shifts. You leave on good terms, get your final pay and a reference letter for future applications. Quitting on the spot means no reference, and the employer will not rehire you for a while.",
                x, y, w, Theme.Text) + 20;
            // Notice can be given only once. After that only quitting on the spot stays enabled.
            if (Btn("notice", "Give a week's notice", new Rectangle(x, y, 320, 52), ButtonStyle.Primary, j.NoticeDay < 0))
            {
                Say(ProgressionService.Quit(save, j, withNotice: true).Message, true);
                _tab = 2;
                _mode = Mode.Board;
            }
            // Quitting on the spot is always offered, even after notice has been given.
            if (Btn("quitnow", "Quit on the spot", new Rectangle(x + 340, y, 280, 52), ButtonStyle.Danger))
            {
                Say(ProgressionService.Quit(save, j, withNotice: false).Message, true);
                _tab = 2;
                _mode = Mode.Board;
            }
        }
    }
}
