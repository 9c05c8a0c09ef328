using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Input;
using WelneLia.Core.Jobs;
using WelneLia.Core.Scenes;
using WelneLia.Core.Scenes.Jobs;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// Jobs. Applying, the interview, the paperwork and booking are clicked through JobsScreen, and a
/// shift is worked on ShiftScreen, both on the test game's screen manager, with game time moved by
/// the real clock and the per-frame calls WelneLiaHost makes. The work task views, promotion and the
/// reminder popup are driven through their own input; the rules stay on the services.
/// </summary>
[Collection(GameFixture.Collection)]
public sealed class JobsTests : IDisposable
{
    const string Lot = "Cafe / Hangout";   // the fast-food job's lot
    static readonly GameTime Frame = new(TimeSpan.Zero, TimeSpan.FromSeconds(1.0 / 60));

    // Where the Jobs and Shift screens' layout code puts things on their panel (ImmediateScreen.PanelBounds).
    static readonly Rectangle P = Layout.Panel(1040, 640);
    static readonly int X = P.X + 30, W = P.Width - 60, Top = P.Y + 146;   // the board's cards
    /// <summary>The primary button at the bottom right: Start the interview, Next question, Finish,
    /// Back to jobs, Book this shift, Clock in, Next task, Finish shift.</summary>
    static readonly Point Go = new(P.Right - 130, P.Bottom - 86);
    static Point Tab(int i) => new(X + i * 210 + 100, P.Y + 110);

    readonly GameFixture _game;
    SpriteFont _font = null!;
    SpriteBatch _batch = null!;

    public JobsTests(GameFixture game)
    {
        _game = game;
        PointerInput.SetStateForTests(0, 0, false);
        _game.Run(() =>
        {
            _game.Screens.Register("Jobs", () => new JobsScreen());
            _game.Screens.Register("Shift", () => new ShiftScreen());
            _font = _game.Content.Load<SpriteFont>("Fonts/DebugFont");
            _batch = new SpriteBatch(_game.GraphicsDevice);
        });
    }

    public void Dispose()
    {
        ShiftScreen.NextSlotId = "";
        PointerInput.SetStateForTests(0, 0, false);
        _game.Run(() => { while (_game.Screens.Depth > 0) _game.Screens.Pop(); _batch.Dispose(); });
    }

    void Open(string screen) => _game.Run(() => _game.Screens.NavigateToNow(screen));

    void Step() => _game.Run(() => { _game.Screens.Update(Frame); _game.Screens.Draw(Frame, _batch); });

    void Press(Point p, bool down)
    {
        PointerInput.SetStateForTests(p.X, p.Y, down);
        Step();
    }

    void Click(Point p) { Press(p, true); Press(p, false); }

    /// <summary>Height of a wrapped text block, as ImmediateScreen.Wrapped counts it.</summary>
    int Wrapped(string text, int width) => TextWrap.Lines(_font, text, width).Count * (_font.LineSpacing + 4);

    static SaveModel NewGame()
    {
        GameState.Instance.ResetToNewGame();   // day 0 (a Sunday), 1pm, age 17
        var save = GameState.Instance.Save;
        HostFrame(save);
        return save;
    }

    /// <summary>What WelneLiaHost runs for jobs every frame.</summary>
    static void HostFrame(SaveModel save)
    {
        HiringService.CatchUp(save);
        ShiftService.ProcessMissed(save);
        ShiftService.AutoBook(save);
    }

    static void Pass(SaveModel save, double minutes)
    {
        GameState.Instance.Clock.AdvanceGameMinutes(minutes);
        HostFrame(save);
    }

    static void PassTo(SaveModel save, long minute) => Pass(save, minute - ShiftService.NowMinute(save));

    static long At(int day, int hour) => day * 1440L + hour * 60L;

    /// <summary>Opens the fast-food posting from the Openings tab and presses Send application.</summary>
    void ApplyOnBoard(SaveModel save)
    {
        int i = HiringService.Postings(save).FindIndex(p => p.Job.Id == "fastfood");
        Click(new Point(X + W - 80, Top + i * 98 + 46));   // View
        Click(new Point(P.Right - 130, P.Bottom - 96));      // Send application
    }

    /// <summary>Applies on the Jobs screen, waits for the invitation and sits the interview, picking
    /// one answer a question; leaves the screen on My applications.</summary>
    JobApplication SitInterview(SaveModel save, Func<InterviewQuestion, InterviewAnswer> pick)
    {
        Open("Jobs");
        ApplyOnBoard(save);
        Pass(save, 2 * 1440);
        var app = HiringService.ApplicationFor(save, "fastfood");
        Assert.Equal(ApplicationStage.InterviewInvited, app.Stage);

        Click(new Point(X + W - 110, Top + 39));   // Attend interview
        Click(Go);                                 // Start the interview
        // The screen's own question set for this application, each answer a button under the question card.
        foreach (var q in InterviewBank.PickFor(app.Id.GetHashCode() ^ app.AppliedDay))
        {
            int y = P.Y + 100 + _font.LineSpacing + 10 + 70 + 16;
            var chosen = pick(q);
            foreach (var a in q.Answers)
            {
                int h = Math.Max(46, Wrapped(a.Text, W - 40) + 16);
                if (a == chosen) Click(new Point(X + W / 2, y + h / 2));
                y += h + 8;
            }
            Click(Go);   // Next question / Finish
        }
        Click(Go);       // Back to jobs
        return app;
    }

    /// <summary>An onboarded fast-food job; without usual shifts unless asked, so each test books its own.</summary>
    static Employment Working(SaveModel save, bool usualShifts = false)
    {
        save.Jobs.AutoSchedule = usualShifts;
        var e = new Employment { JobId = "fastfood", Onboarded = true };
        save.Jobs.Jobs.Add(e);
        return e;
    }

    [Fact]
    public void ApplyInterviewWellAndGetHired()
    {
        var save = NewGame();
        save.HomeworkGrade = 85;
        var app = SitInterview(save, q => q.Answers.MaxBy(a => a.Professionalism + a.Honesty + a.Fit)!);
        Assert.Contains(save.Notifications, n => n.Title == "Interview invitation: Big Bun Burgers");
        Assert.Equal(ApplicationStage.Offered, app.Stage);

        Click(new Point(X + W - 155, Top + 39));   // Accept: a minor goes on to a permit and a W-4
        int forms = P.Y + 100 + Wrapped("Before the first shift you complete the same forms a new employee does.", W) + 6;
        Click(new Point(X + W - 125, forms + 52));         // Ask a parent to sign
        Click(new Point(X + W - 305, forms + 114 + 62));   // File as Single

        var job = Assert.Single(save.Jobs.Jobs);
        Assert.True(job.Onboarded);
        Assert.True(save.Jobs.WorkPermit && save.Finance.W4.Filed);
        Assert.Contains(save.Jobs.Shifts, s => s.JobId == "fastfood" && s.Status == ShiftStatus.Booked);
    }

    [Fact]
    public void BluffingThroughTheInterviewIsRefused()
    {
        var save = NewGame();
        save.HomeworkGrade = 85;
        var app = SitInterview(save, q => q.Answers.OrderBy(a => a.Honesty).ThenByDescending(a => a.Professionalism).First());

        Assert.Equal(ApplicationStage.Rejected, app.Stage);
        Assert.Contains("honest", app.Feedback);
        // Back on the openings, Send application stays off while they ask you to wait.
        Click(Tab(0));
        ApplyOnBoard(save);
        Assert.Single(save.Jobs.Applications);
        var posting = HiringService.Postings(save).Single(p => p.Job.Id == "fastfood");
        Assert.StartsWith("They asked you to wait", HiringService.CannotApply(save, posting));
    }

    [Fact]
    public void BookAndWorkAShiftRecordsPayAndHours()
    {
        var save = NewGame();
        var e = Working(save);
        Open("Jobs");
        Click(Tab(2));
        Click(new Point(X + W - 315, Top + 34));   // Book a shift
        int days = P.Y + 96 + _font.LineSpacing + 4, hours = days + 96 + _font.LineSpacing + 4, cell = (W - 48) / 7 + 8;
        Click(new Point(X + cell + 40, days + 19));            // Mon: today, Sunday, comes first
        Click(new Point(X + 2 * cell + 40, hours + 44 + 19));  // 4pm: third of the second row
        Click(Go);                                             // Book this shift, 3 h for a minor
        var slot = Assert.Single(save.Jobs.Shifts);
        Assert.Equal((At(1, 16), 3), (slot.StartMinute, slot.Hours));

        PassTo(save, At(1, 16) - 5);
        ShiftScreen.NextSlotId = slot.Id;   // as the location menu hands it on
        Open("Shift");
        Click(Go);   // Clock in
        // Each task's view lives inside the screen, and only it knows where its pieces are: its
        // own script plays it right.
        var viewField = typeof(ShiftScreen).GetField("_view", BindingFlags.NonPublic | BindingFlags.Instance)!;
        for (int task = 0; task < WorkTasks.TasksPerShift; task++)
        {
            Step();
            var view = (WorkView)viewField.GetValue(_game.Screens.Current)!;
            foreach (var (at, down) in view.DebugScript()) Press(at, down);
            for (int i = 0; i < 600 && !view.Done; i++) Step();
            Assert.True(view.Done);
            Click(Go);   // Next task / Finish shift
        }
        Click(Go);       // Finish: saved and closed
        Assert.Equal(0, _game.Screens.Depth);

        Assert.Equal(ShiftStatus.Done, slot.Status);
        Assert.Equal(42m, slot.Pay);   // 3 h at $14
        Assert.Equal(3, e.HoursWorked);
        Assert.Equal(WorkTasks.TasksPerShift, e.GoodTasksAtLevel);
        Assert.Equal(42m, e.UnpaidGross);

        PassTo(save, At(5, 9));   // Friday is payday
        Assert.Equal(0m, e.UnpaidGross);
        Assert.Equal(42m, save.Finance.YtdGross);
        Assert.Contains(save.Finance.Cheques, c => c.From == "Big Bun Burgers");
    }

    [Fact]
    public void AShiftNotTurnedUpForIsMissed()
    {
        var save = NewGame();
        var e = Working(save);
        ShiftService.Book(save, e, At(1, 16), 3);

        PassTo(save, At(1, 16) + ShiftService.NoShowAfterMinutes + 1);

        Assert.Equal(ShiftStatus.Missed, save.Jobs.Shifts.Single().Status);
        Assert.Equal(1, e.Strikes);
        Assert.Contains(save.Notifications, n => n.Title == "Missed shift: Big Bun Burgers");
    }

    [Theory]
    [InlineData("grocery", 2, typeof(ChangeTask))]
    [InlineData("library", 2, typeof(ChoiceTask))]
    [InlineData("retail", 1, typeof(MatchTask))]
    [InlineData("library", 1, typeof(SequenceTask))]
    [InlineData("fastfood", 2, typeof(TimingTask))]
    public void EachWorkTaskKindScoresRightAndWrong(string jobId, int level, Type kind)
    {
        var task = Enumerable.Range(0, 50).Select(seed => WorkTasks.One(jobId, level, new Random(seed))).First(t => t.GetType() == kind);

        Assert.Equal(1.0, Play(task, mistakes: false), 3);
        Assert.True(Play(task, mistakes: true) < 0.99);
    }

    static double Play(WorkTask task, bool mistakes)
    {
        var view = WorkViews.CreateForTests(task);
        view.Area = new Rectangle(40, 100, 1200, 600);
        foreach (var (position, isDown) in view.DebugScript(mistakes))
        {
            PointerInput.SetStateForTests(position.X, position.Y, isDown);
            view.Update(Frame);
        }
        PointerInput.SetStateForTests(0, 0, false);
        for (int i = 0; i < 10000 && !view.Done; i++) view.Update(Frame);
        Assert.True(view.Done);
        return view.Score;
    }

    [Fact]
    public void PromotionOnceTheHoursAreReached()
    {
        var save = NewGame();
        var e = Working(save);
        e.Shifts = 10;
        e.GoodTasksAtLevel = 4;
        e.PerformanceAverage = 80;
        e.HoursAtLevel = 36;

        var early = ProgressionService.Review(save, e);
        Assert.False(early.Ok);
        Assert.StartsWith("Work 4 more hours", early.Message);

        var exam = ExamBank.Questions("fastfood", 2, 7);
        Assert.True(ProgressionService.FinishExam(save, e, exam.Count, exam.Count).Ok);
        e.HoursAtLevel = 40;
        var review = ProgressionService.Review(save, e);

        Assert.True(review.Ok, review.Message);
        Assert.Equal(2, e.Level);
        Assert.Equal(0, e.HoursAtLevel);
        Assert.Contains(save.Notifications, n => n.Title == "Promotion: Grill and fry station");
    }

    [Fact]
    public void AReminderIsRaisedBeforeAShift()
    {
        var save = NewGame();
        var e = Working(save);
        ShiftService.Book(save, e, At(1, 16), 3);
        var popup = new ReminderPopup();
        PointerInput.SetStateForTests(0, 0, false);

        PassTo(save, At(1, 14));   // two hours ahead: nothing yet
        popup.Update(save, 1, _ => { }, _ => { });
        Assert.False(popup.IsOpen);

        PassTo(save, At(1, 15) + 10);
        Reminder? went = null;
        popup.Update(save, 1, r => went = r, _ => { });
        Assert.True(popup.IsOpen);
        var go = new Point(popup.Covered.X + 60, popup.Covered.Bottom - 40);
        foreach (bool down in new[] { true, false })
        {
            PointerInput.SetStateForTests(go.X, go.Y, down);
            popup.Update(save, 0.016, r => went = r, _ => { });
        }

        Assert.Equal(ReminderKind.Work, went!.Kind);
        Assert.Equal(Lot, went.Lot);
        Assert.Contains("in 50 minutes", went.Body);
        Assert.Null(ReminderService.Due(save));   // handled, not raised again
    }

    // ---- rules and error paths ----

    [Fact]
    public void DaysPassedInOneJumpAreReplayedInOrder()
    {
        var save = NewGame();
        save.HomeworkGrade = 85;
        HiringService.Apply(save, HiringService.Postings(save).Single(p => p.Job.Id == "fastfood"));

        Pass(save, 12 * 1440);   // invited on day 2, never attended, lapsed after day 9

        var app = save.Jobs.Applications.Single();
        Assert.Equal(ApplicationStage.Expired, app.Stage);
        Assert.Equal(save.Days, save.Jobs.LastProcessedDay);
        Assert.Contains(save.Notifications, n => n.Title == "Big Bun Burgers: opportunity lapsed");
    }

    [Fact]
    public void AWeakSchoolRecordIsTurnedDownAtReply()
    {
        var save = NewGame();   // homework grade 50, the post asks for 55
        HiringService.Apply(save, HiringService.Postings(save).Single(p => p.Job.Id == "fastfood"));

        Pass(save, 2 * 1440);

        Assert.Equal(ApplicationStage.Rejected, save.Jobs.Applications.Single().Stage);
        Assert.Equal(save.Days + HiringService.RetryAfterRejectionDays, save.Jobs.RetryDay["fastfood"]);
    }

    [Fact]
    public void ThreeMissedShiftsEndTheJobAndCancelTheRest()
    {
        var save = NewGame();
        var e = Working(save);
        for (int day = 1; day <= 4; day++) Assert.True(ShiftService.Book(save, e, At(day, 16), 3).Ok);

        PassTo(save, At(3, 18));

        Assert.Empty(save.Jobs.Jobs);
        Assert.Equal(ShiftStatus.Cancelled, save.Jobs.Shifts.Last().Status);
        Assert.Equal(3, save.Jobs.Shifts.Count(s => s.Status == ShiftStatus.Missed));
        Assert.True(save.Jobs.RetryDay["fastfood"] > save.Days);
    }

    [Fact]
    public void MinorsCannotBookIntoSchoolOrLongSchoolNights()
    {
        var save = NewGame();
        var e = Working(save);

        Assert.StartsWith("That clashes with school", ShiftService.CannotBook(save, e, At(1, 10), 3));
        Assert.StartsWith("Under 18 you can work at most 3 hours", ShiftService.CannotBook(save, e, At(1, 14), 4));
        Assert.StartsWith("Under 18 you must finish by", ShiftService.CannotBook(save, e, At(1, 17), 3));
        save.Finance.PlayerAge = 18;
        Assert.Null(ShiftService.CannotBook(save, e, At(1, 17), 4));
    }

    [Fact]
    public void UsualShiftsAreBookedOnceAndTheWindowMovesWithTime()
    {
        var save = NewGame();
        Working(save, usualShifts: true);
        HostFrame(save);
        int booked = save.Jobs.Shifts.Count;
        Assert.Equal(6, booked);   // Tue, Thu, Sat over two weeks
        HostFrame(save);
        Assert.Equal(booked, save.Jobs.Shifts.Count);

        PassTo(save, At(3, 10));   // Wednesday: the window now reaches Tuesday, day 16
        Assert.Contains(save.Jobs.Shifts, s => s.StartMinute == At(16, 16));
        Assert.Equal(7, save.Jobs.Shifts.Count);
    }
}
