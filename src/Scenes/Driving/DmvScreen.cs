/*
 * Runs the licensing office as a screen that is redrawn each frame. Every frame it draws the stage
 * title and the next step from DrivingService. Then it either hands the whole panel to a written
 * test in progress or draws one of five tabs. Each tab reads the SaveModel and makes its changes
 * through DrivingService calls, and each successful change is followed by
 * GameState.Instance.SaveToDisk(). Handbook reading and the written test keep screen-local fields
 * that carry over between frames. NextTab is a static value set before navigation and read once
 * when the screen loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Audio;
using WelneLia.Core.Driving;
using WelneLia.Core.Scenes.School;
using WelneLia.Core.Screens;
using WelneLia.Core.School;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Scenes.Driving;

/// <summary>
/// The Motor Vehicles Office: required documents, the learner's permit written test, the
/// practice requirements, the road test, the licence and what carrying points costs you.
/// Everything is gated in order, because that is how a licence is actually earned.
/// </summary>
public sealed class DmvScreen : QuizScreenBase
{
    /// <summary>
    /// Tab order is load-bearing: the index is what _tab stores and what the switch in Update
    /// dispatches on, with the default branch serving index 4, Licence.
    /// </summary>
    new static readonly string[] Tabs = { "Documents", "Handbook", "Written test", "Road test", "Licence" };

    /// <summary>Which tab to open first.</summary>
    public static int NextTab;
    /// <summary>
    /// Index into Tabs. It is set from NextTab on load, by the tab buttons, and forced to 2 after a
    /// written test finishes.
    /// </summary>
    int _tab;

    // Handbook reading state.
    HandbookLesson _lesson;
    /// <summary>
    /// Zero-based paragraph index within _lesson. It is reset to 0 whenever a lesson is opened.
    /// </summary>
    int _page;

    // Written test state.
    QuizRun _run;
    /// <summary>
    /// Text of the last finished written test; an empty string means no result card. It starts as
    /// "" rather than null because UpdateWrittenTab reads its Length.
    /// </summary>
    string _result = "";
    /// <summary>
    /// Chooses the result card highlight: a failed test is highlighted.
    /// </summary>
    bool _resultPassed;

    protected override UiArea Area => UiArea.Town;

    protected override void OnLoaded()
    {
        // Guards against an out-of-range request: 7 becomes 4 (Licence) and -1 becomes 0
        // (Documents).
        _tab = Math.Clamp(NextTab, 0, Tabs.Length - 1);
        // Consumed once, so the next visit that does not set it opens on Documents.
        NextTab = 0;
    }

    public override void Update(GameTime gameTime)
    {
        BeginFrame();

        SaveModel save = GameState.Instance.Save;

        // The title says what the applicant needs to do next.
        Rectangle panel = PanelBounds;
        int contentX = panel.X + 30;
        int contentW = panel.Width - 60;
        int contentY = panel.Y + 84;
        // A false return ends the frame before any content is drawn.
        if (!Frame("Motor Vehicles Office", StageLine(save))) return;

        // Wrapped returns the height it drew, so contentY moves below the next-step text plus a 6
        // px gap.
        contentY += Wrapped(
            "Next: " + DrivingService.NextStep(save), contentX, contentY,
            contentW, Theme.Text) + 6;

        // A written test in progress owns the whole panel: no tabs, no other purchases
        // while someone is taking an exam.
        if (_run != null)
        {
            // The quiz gets everything from below the next-step line to 30 px above the panel
            // bottom, with no tab row.
            UpdateWritten(save, new Rectangle(contentX, contentY, contentW, panel.Bottom - contentY - 30));
            return;
        }

        for (int i = 0; i < Tabs.Length; i++)
        {
            // Tabs are 188 px wide on a 196 px step, leaving 8 px gaps; the five tabs take 972 px
            // in one row.
            Rectangle r = new Rectangle(contentX + i * 196, contentY, 188, 40);
            if (Btn("tab" + i, Tabs[i], r, i == _tab ? ButtonStyle.Primary : ButtonStyle.Secondary))
            {
                _tab = i;
                // Switching tabs closes any open lesson and drops the written-test result card.
                _lesson = null;
                _result = "";
            }
        }

        // Tab content starts 52 px below the tab row (40 px buttons plus a 12 px gap) and stops 56
        // px above the panel bottom.
        Rectangle page = new Rectangle(contentX, contentY + 52, contentW, panel.Bottom - (contentY + 52) - 56);
        switch (_tab)
        {
            case 0: UpdateDocuments(save, page); break;
            case 1: UpdateHandbook(save, page); break;
            case 2: UpdateWrittenTab(save, page); break;
            case 3: UpdateRoadTest(save, page); break;
            default: UpdateLicence(save, page); break;
        }
        MessageLine();
    }

    static string StageLine(SaveModel save)
    {
        // Any stage not listed here, including the default one, reads as "No permit yet".
        return DrivingService.Stage(save) switch
        {
            DrivingStage.Licensed => "Licensed driver",
            DrivingStage.Suspended => "Licence suspended",
            DrivingStage.Permit => "Learner's permit holder",
            _ => "No permit yet",
        };
    }

    /// <summary>Formats an amount in game money.</summary>
    static string Money(double amount) => WelneLia.Core.Finance.Money.FormatDouble(amount);

    // --- Documents --------------------------------------------------------------------

    void UpdateDocuments(SaveModel save, Rectangle a)
    {
        // Cards are stacked top to bottom, one per required document, each as tall as its text
        // needs.
        int y = a.Y;
        foreach (DocumentDef doc in DrivingService.RequiredDocuments(save))
        {
            bool have = save.Driving.Documents.Contains(doc.Id);
            int textW = a.Width - 260;

            string accepted = doc.Accepted;
            // The blocker is only looked up for a missing document. When it is non-null it
            // replaces the how-to text, turns it to the warning colour and disables the button.
            string blocker = have ? null : DrivingService.GatherBlocker(save, doc.Id);
            // The text is chosen in order: a finished message if the document is held, else the
            // blocker, else the document's own instructions.
            string how = have ? "Nothing more to do here." : blocker ?? doc.HowToGet;

            int lines = 0;
            {
                // Measure the wrapped text so the card grows with it instead of overlapping
                // the button below.
                lines += TextWrap.Lines(Font, accepted, textW).Count;
                lines += TextWrap.Lines(Font, how, textW).Count;
            }
            // Height is the title line + 18, plus each wrapped line + 4, plus 6. With LineSpacing
            // 20 and 3 lines: 20 + 18 + 72 + 6 = 116, and the next line keeps at least 84.
            int cardH = Font.LineSpacing + 18 + lines * (Font.LineSpacing + 4) + 6;
            Rectangle row = new Rectangle(a.X, y, a.Width, Math.Max(cardH, 84));
            Card(row);
            Text(doc.Name + (have ? "   (ready)" : ""), row.X + 16, row.Y + 8,
                 have ? Theme.Success : Theme.Text);
            int wy = row.Y + 8 + Font.LineSpacing + 4;
            wy += Wrapped(accepted, row.X + 16, wy, textW, Theme.TextMuted);
            Wrapped(how, row.X + 16, wy, textW, have || blocker == null ? Theme.TextMuted : Theme.Warning);

            // A held document shows "Done", one with a fee shows its price, and a free one shows
            // "Bring it".
            string buttonLabel = have ? "Done" : doc.Fee > 0 ? "Get it  " + Money(doc.Fee) : "Bring it";
            // The button is centred vertically in the card. Its id includes doc.Id so every card's
            // button stays distinct.
            if (Btn("doc" + doc.Id, buttonLabel,
                    new Rectangle(row.Right - 220, row.Y + row.Height / 2 - 22, 200, 44),
                    ButtonStyle.Primary, enabled: !have && blocker == null))
            {
                // Whatever Gather returns is shown, and the save is written after every click,
                // whatever the outcome.
                Say(DrivingService.Gather(save, doc.Id));
                GameState.Instance.SaveToDisk();
            }
            y += row.Height + 8;
        }
        // Reads the flag kept in the save rather than recounting the documents drawn above.
        if (save.Driving.DocumentsDone)
            Wrapped("You have everything the DMV asks for. Next, study the handbook.", a.X, y + 4, a.Width, Theme.Success);
    }

    // --- Handbook ---------------------------------------------------------------------

    void UpdateHandbook(SaveModel save, Rectangle a)
    {
        // An open lesson replaces the lesson grid entirely.
        if (_lesson != null)
        {
            UpdateLesson(save, a);
            return;
        }

        int read = save.Driving.LessonsRead.Count;
        Text($"{read} of {DrivingRules.Current.RequiredLessons} lessons read", a.X, a.Y, Theme.TextMuted);

        int gridY = a.Y + Font.LineSpacing + 10;
        int cardW = (a.Width - 12) / 2;
        int cardH = 62;
        // Rounds half the lesson count up, filling the left column first. With 7 lessons, indices
        // 0–3 go left and 4–6 go right.
        int perCol = (DrivingContent.Lessons.Count + 1) / 2;
        for (int i = 0; i < DrivingContent.Lessons.Count; i++)
        {
            HandbookLesson lesson = DrivingContent.Lessons[i];
            bool done = save.Driving.LessonsRead.Contains(lesson.Id);
            int col = i / perCol;
            int row = i % perCol;
            Rectangle r = new Rectangle(a.X + col * (cardW + 12), gridY + row * (cardH + 6), cardW, cardH);
            // The button has no label and acts as the clickable card; the title, summary and
            // status are drawn on top of it afterwards.
            if (Btn("les" + lesson.Id, "", r, ButtonStyle.Secondary))
            {
                _lesson = lesson;
                _page = 0;
            }
            Text(lesson.Title, r.X + 14, r.Y + 8, done ? Theme.Success : Theme.Text);
            // The summary is narrowed by 90 px so it does not run under the "Read"/"Open" text at
            // the right edge.
            Wrapped(lesson.Summary, r.X + 14, r.Y + 8 + Font.LineSpacing + 2, cardW - 90, Theme.TextMuted);
            TextRight(done ? "Read" : "Open", r.Right - 14, r.Y + 8, done ? Theme.Success : Theme.Text);
        }
    }

    void UpdateLesson(SaveModel save, Rectangle a)
    {
        HandbookLesson lesson = _lesson;
        Text(lesson.Title, a.X, a.Y, Theme.Text);
        Text($"Page {_page + 1} of {lesson.Paragraphs.Count}", a.Right - 150, a.Y, Theme.TextMuted);

        // The body leaves room above for the title line and an 8 px gap, and 56 px below for the
        // button row.
        Rectangle body = new Rectangle(a.X, a.Y + Font.LineSpacing + 8, a.Width, a.Height - Font.LineSpacing - 8 - 56);
        Card(body);
        // _page stays within Paragraphs because it starts at 0 and the buttons below only step it
        // within 0..Count-1.
        Wrapped(lesson.Paragraphs[_page], body.X + 18, body.Y + 14, body.Width - 36, Theme.Text);

        int by = a.Bottom - 48;
        if (Btn("lback", "Lessons", new Rectangle(a.X, by, 160, 44), ButtonStyle.Secondary))
            _lesson = null;
        // The short-circuit means the Previous button is neither drawn nor clickable on the first
        // page.
        if (_page > 0 && Btn("lprev", "Previous", new Rectangle(a.X + 180, by, 160, 44), ButtonStyle.Secondary))
            _page--;

        // A one-paragraph lesson is on its last page from the start, so its button reads "Done
        // reading" at once.
        bool last = _page >= lesson.Paragraphs.Count - 1;
        if (Btn("lnext", last ? "Done reading" : "Next page",
                new Rectangle(a.Right - 220, by, 220, 44), ButtonStyle.Primary))
        {
            if (!last)
            {
                _page++;
            }
            else
            {
                // A lesson only counts as read after "Done reading" on the last page; leaving by
                // "Lessons" records nothing.
                DrivingService.ReadLesson(save, lesson.Id);
                GameState.Instance.SaveToDisk();
                _lesson = null;
            }
        }
    }

    // --- Written test -----------------------------------------------------------------

    void UpdateWrittenTab(SaveModel save, Rectangle a)
    {
        DrivingRules rules = DrivingRules.Current;
        DrivingState d = save.Driving;
        int y = a.Y;

        // The result card is highlighted when the test was failed.
        if (_result.Length > 0)
        {
            Rectangle result = new Rectangle(a.X, y, a.Width, 96);
            Card(result, highlight: !_resultPassed);
            Wrapped(_result, result.X + 16, result.Y + 12, result.Width - 32, Theme.Text);
            y += result.Height + 12;
        }

        // The fee line depends on WrittenAttempts: the first try is covered by the permit fee and
        // later tries show the retake fee. A negative LastWrittenPercent means the test has never
        // been taken.
        string[] notes =
        {
            $"The written knowledge test has {rules.WrittenQuestions} questions drawn from every " +
            $"handbook lesson. You need {rules.WrittenPassPercent}% to pass.",
            d.WrittenAttempts == 0
                ? "The permit application fee is " + Money(rules.PermitFee) + ", and it includes your first try."
                : $"A retake costs {Money(rules.WrittenRetakeFee)}. After a fail you wait {rules.WrittenRetakeWaitDays} day before trying again.",
            d.LastWrittenPercent >= 0
                ? $"Your last score: {d.LastWrittenPercent}% in {d.WrittenAttempts} attempt(s)."
                : "You have not taken it yet.",
        };
        foreach (string line in notes)
            y += Wrapped(line, a.X, y, a.Width, Theme.TextMuted) + 4;

        y += 8;

        // Already have the permit or the licence: this tab still shows the score.
        if (DrivingService.HasValidPermit(save) || d.HasLicence)
        {
            Wrapped(d.HasLicence
                    ? "You already have a licence."
                    : "You hold a learner's permit until " + DrivingService.DateText(d.PermitExpiresDay) + ".",
                    a.X, y, a.Width, Theme.Success);
            return;
        }

        // A non-null blocker is both shown as a warning and used to disable the start button.
        string blocker = DrivingService.WrittenBlocker(save);
        if (blocker != null) y += Wrapped(blocker, a.X, y, a.Width, Theme.Warning) + 8;

        if (Btn("startwritten", "Start the written test  " + Money(DrivingService.WrittenFee(save)),
                new Rectangle(a.X, y, 420, 48), ButtonStyle.Primary, enabled: blocker == null))
        {
            // A non-null result is a refusal. No quiz is created and nothing is saved.
            string warning = DrivingService.BeginWritten(save);
            if (warning != null)
            {
                Say(warning, positive: false);
                return;
            }
            // The question set and the QuizRun each get their own unseeded Random. Setting _run
            // makes the next Update hand the panel to UpdateWritten.
            _run = new QuizRun(DrivingContent.BuildWrittenTest(new Random(), rules.WrittenQuestions), new Random());
            _result = "";
            GameState.Instance.SaveToDisk();
        }
    }

    void UpdateWritten(SaveModel save, Rectangle area)
    {
        // The scoring below only runs on a frame where QuizFrame returns true; until then the quiz
        // keeps drawing.
        if (!QuizFrame(_run, area, "Finish the test"))
            return;

        double percent = _run.Percent;
        // FinishWritten judges the unrounded percent; the message only rounds it for display. For
        // example, 79.6 shows as 80 although the pass decision used 79.6.
        bool passed = DrivingService.FinishWritten(save, percent);
        _resultPassed = passed;
        _result = passed
            ? $"You passed with {Math.Round(percent)}%. Your learner's permit has been issued. " +
              "You may drive only with an adult."
            : $"You scored {Math.Round(percent)}%. The pass mark is {DrivingRules.Current.WrittenPassPercent}%. " +
              $"Review the handbook and try again after {DrivingRules.Current.WrittenRetakeWaitDays} day.";
        // Clearing _run returns Update to the tab view, and setting _tab to 2 makes the result
        // card visible on the Written test tab.
        _run = null;
        _tab = 2;
        GameState.Instance.SaveToDisk();
    }

    // --- Road test --------------------------------------------------------------------

    void UpdateRoadTest(SaveModel save, Rectangle a)
    {
        DrivingRules rules = DrivingRules.Current;
        DrivingState d = save.Driving;

        int y = a.Y;
        // The local function captures y and moves it down one line per requirement row.
        void Row(bool ok, string text)
        {
            Text(ok ? "[x]" : "[ ]", a.X, y, ok ? Theme.Success : Theme.TextMuted);
            Text(text, a.X + 44, y, ok ? Theme.Success : Theme.Text);
            y += Font.LineSpacing + 6;
        }

        Text("To book your road test you need:", a.X, y, Theme.TextMuted);
        y += Font.LineSpacing + 8;
        // Days the permit has been held, or 0 if no issue day is recorded. For example, issued on
        // day 10 with save.Days at 40 gives 30; Max stops a negative count.
        int held = d.PermitIssuedDay >= 0 ? Math.Max(0, save.Days - d.PermitIssuedDay) : 0;
        Row(DrivingService.HasValidPermit(save) || d.HasLicence, "A valid learner's permit");
        // A licence holder sees this row ticked whatever the hold count.
        Row(held >= rules.PermitHoldDays || d.HasLicence,
            $"Permit held {rules.PermitHoldDays} days ({Math.Min(held, rules.PermitHoldDays)} so far)");
        Row(d.PracticeDone, $"Supervised practice: {DrivingService.H(Math.Min(d.PracticeHours, rules.PracticeHours))} of {DrivingService.H(rules.PracticeHours)} hours");
        Row(d.NightDone, $"Night practice: {DrivingService.H(Math.Min(d.NightHours, rules.NightHours))} of {DrivingService.H(rules.NightHours)} hours");
        // This row is ticked only once the road test has been passed, not when the fee is paid.
        Row(d.RoadTestPassed, "The road test fee: " + Money(DrivingService.RoadTestFee(save)));
        y += 6;
        y += Wrapped("Practice drives start from the Drive button on the town screen (under Home), " +
                     "with an adult in the passenger seat. The examiner scores observation, signals, " +
                     "lane position, speed, stops and parking. Running a red light, rolling through a " +
                     "stop sign or hitting anything fails the test at once.", a.X, y, a.Width, Theme.TextMuted) + 8;

        // Booking is offered only before the test is passed and while there is no licence.
        if (!d.HasLicence && !d.RoadTestPassed)
        {
            string blocker = DrivingService.RoadTestBlocker(save);
            if (blocker != null)
                y += Wrapped(blocker, a.X, y, a.Width, Theme.Warning) + 6;

            if (Btn("bookroad", "Book the road test  " + Money(DrivingService.RoadTestFee(save)),
                    new Rectangle(a.X, y, 420, 48), ButtonStyle.Primary, enabled: blocker == null))
            {
                string warning = DrivingService.BeginRoadTest(save);
                if (warning != null)
                {
                    Say(warning, positive: false);
                }
                else
                {
                    GameState.Instance.SaveToDisk();
                    // The drive request, area and door lot are placed in Town2DScreen's static
                    // fields before navigating there. An empty ReturnArea becomes null.
                    Town2DScreen.NextDrive = new DriveRequest(DriveMode.RoadTest, 0, "DMV");
                    // Out to the road and back to the office via the remembered return area.
                    Town2DScreen.NextArea = LocationMenuScreen.ReturnArea.Length > 0
                        ? LocationMenuScreen.ReturnArea : null;
                    Town2DScreen.NextDoorLot = "DMV";
                    Screens.NavigateTo("Town2D");
                    // The return after navigating stops this frame from drawing the rest of the
                    // tab.
                    return;
                }
            }
            // Reserves the 48 px button plus a 10 px gap, whether or not a blocker was shown.
            y += 58;
        }

        // A negative score means no road test has been taken.
        if (d.LastRoadTestScore >= 0)
        {
            // The report lines are laid out up front so the card is sized to what is on it.
            List<string> report = d.LastRoadTestReport;
            // The height is the title line + 14, plus each report line's wrapped line count times
            // (LineSpacing + 4). The next line caps it at the space left in the tab.
            int cardH = Font.LineSpacing + 14
                + report.Sum(l => TextWrap.Lines(Font, l, a.Width - 32).Count * (Font.LineSpacing + 4));
            Rectangle result = new Rectangle(a.X, y, a.Width, Math.Min(cardH, a.Bottom - y));
            Card(result, highlight: !d.RoadTestPassed);
            Text($"Last road test: {d.LastRoadTestScore} points ({(d.RoadTestPassed ? "passed" : "not passed")})",
                 result.X + 16, result.Y + 8, Theme.Text);
            int ry = result.Y + 8 + Font.LineSpacing + 4;
            foreach (string line in report)
                ry += Wrapped(line, result.X + 16, ry, result.Width - 32, Theme.TextMuted);
        }
    }

    // --- Licence and points -----------------------------------------------------------

    void UpdateLicence(SaveModel save, Rectangle a)
    {
        DrivingRules rules = DrivingRules.Current;
        DrivingState d = save.Driving;
        int y = a.Y;

        // Without a licence the tab either offers collection after a passed road test or points
        // back to the earlier steps, and it returns in both cases.
        if (!d.HasLicence)
        {
            if (d.RoadTestPassed)
            {
                y += Wrapped("You passed the road test. Pay the " + Money(rules.LicenceFee) +
                             " fee to receive your licence.",
                             a.X, y, a.Width, Theme.Success) + 10;

                string blocker = DrivingService.LicenceBlocker(save);
                if (blocker != null) y += Wrapped(blocker, a.X, y, a.Width, Theme.Warning) + 8;

                if (Btn("licence", "Collect licence  " + Money(rules.LicenceFee),
                        new Rectangle(a.X, y, 360, 48), ButtonStyle.Primary, enabled: blocker == null))
                {
                    // IssueLicence returns null on success, so the fallback text is shown; any
                    // other string is shown as returned.
                    Say(DrivingService.IssueLicence(save) ?? "Your licence has been issued.");
                    GameState.Instance.SaveToDisk();
                    return;
                }
            }
            else
            {
                Wrapped("You do not have a licence yet. Follow the steps above: documents, handbook, " +
                        "written test, practice and the road test.", a.X, y, a.Width, Theme.TextMuted);
            }
            return;
        }

        // A clear licence card.
        Rectangle card = new Rectangle(a.X, y, a.Width, 150);
        Card(card);
        Text("Driver's licence", card.X + 18, card.Y + 12, Theme.Text);
        Text("Number: " + d.LicenceNumber, card.X + 18, card.Y + 12 + Font.LineSpacing + 6, Theme.TextMuted);
        Text("Issued: " + DrivingService.DateText(d.LicenceIssuedDay), card.X + 18, card.Y + 12 + 2 * (Font.LineSpacing + 6), Theme.TextMuted);
        Text("Expires: " + DrivingService.DateText(d.LicenceExpiresDay) +
             (DrivingService.LicenceExpired(save) ? "  (expired)" : ""),
             card.X + 18, card.Y + 12 + 3 * (Font.LineSpacing + 6),
             DrivingService.LicenceExpired(save) ? Theme.Warning : Theme.TextMuted);
        // Awaiting reinstatement is checked before suspension. The status takes the warning colour
        // only while IsSuspended is true.
        string status = DrivingService.AwaitingReinstatement(save)
            ? "Suspension over: reinstatement fee due"
            : DrivingService.IsSuspended(save)
                ? "Suspended until " + DrivingService.DateText(d.SuspendedUntilDay)
                : "Valid";
        Text("Status: " + status, card.X + 18, card.Y + 12 + 4 * (Font.LineSpacing + 6),
             DrivingService.IsSuspended(save) ? Theme.Warning : Theme.Success);

        string renewBlocker = DrivingService.RenewBlocker(save);
        if (Btn("renew", "Renew  " + Money(rules.RenewalFee),
                new Rectangle(card.Right - 230, card.Y + 14, 210, 44), ButtonStyle.Secondary,
                enabled: renewBlocker == null))
        {
            // As with issuing, a null result from RenewLicence means success and shows the
            // fallback text.
            Say(DrivingService.RenewLicence(save) ?? "Your licence has been renewed.");
            GameState.Instance.SaveToDisk();
        }

        y = card.Bottom + 12;
        if (d.ReinstatementDue)
        {
            string reinstateBlocker = DrivingService.ReinstateBlocker(save);
            y += Wrapped(reinstateBlocker
                         ?? "Your suspension is over. Pay the " + Money(rules.ReinstatementFee) +
                            " reinstatement fee to get your licence back (your points will be cleared).",
                         a.X, y, a.Width - 260,
                         reinstateBlocker == null ? Theme.Success : Theme.Warning) + 4;
            if (Btn("reinstate", "Reinstate licence  " + Money(rules.ReinstatementFee),
                    new Rectangle(a.Right - 380, card.Bottom + 12, 380, 48), ButtonStyle.Primary,
                    enabled: reinstateBlocker == null))
            {
                Say(DrivingService.Reinstate(save) ?? "Your licence is valid again.");
                GameState.Instance.SaveToDisk();
            }
            // Keeps the following text below the reinstate button, which sits at card.Bottom + 12
            // and is 48 px tall, plus an 8 px gap.
            y = Math.Max(y, card.Bottom + 12 + 56);
        }

        int active = DrivingService.ActivePoints(save);
        Text($"Points on your licence: {active} (suspension at {rules.SuspensionPoints}). " +
             $"Points expire after {rules.PointsExpireDays} days.",
             a.X, y, active >= rules.SuspensionPoints - 2 ? Theme.Warning : Theme.TextMuted);
        y += Font.LineSpacing + 8;

        if (d.Violations.Count == 0)
        {
            Text("Clean record. Keep it that way.", a.X, y, Theme.Success);
            return;
        }

        Text("Recent tickets", a.X, y, Theme.Text);
        y += Font.LineSpacing + 4;
        // The list is reversed so its last entries come first. At most five are shown, and the
        // loop stops early if a line would pass the tab bottom.
        foreach (DrivingViolation v in d.Violations.AsEnumerable().Reverse().Take(5))
        {
            if (y + Font.LineSpacing > a.Bottom) break;
            Text($"{DrivingService.DateText(v.Day)}: {v.Label}  -  {Money(v.Fine)}, {v.Points} point(s)",
                 a.X + 8, y, Theme.TextMuted);
            y += Font.LineSpacing + 4;
        }
    }
}
