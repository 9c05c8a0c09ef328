using Microsoft.Xna.Framework;
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Jobs;
using WelneLia.Core.Scenes.Jobs;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Xunit;

namespace WelneLia.Tests;

// JobsScreen and ShiftScreen draw with a sprite font and need a window, so these tests drive the
// services those screens call (HiringService, InterviewBank, ShiftService, ProgressionService),
// with game time moved by the real clock and the per-frame calls WelneLiaHost makes. The work
// task views and the reminder popup run without a window and are driven through their own input.
public class JobsTests
{
    const string Lot = "Cafe / Hangout";   // the fast-food job's lot
    static readonly GameTime Frame = new(TimeSpan.Zero, TimeSpan.FromSeconds(1.0 / 60));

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

    /// <summary>Applies to the fast-food opening and waits for the interview invitation.</summary>
    static JobApplication Invited(SaveModel save)
    {
        save.HomeworkGrade = 85;
        var posting = HiringService.Postings(save).Single(p => p.Job.Id == "fastfood");
        Assert.True(HiringService.Apply(save, posting).Ok);
        Pass(save, 2 * 1440);
        var app = HiringService.ApplicationFor(save, "fastfood");
        Assert.Equal(ApplicationStage.InterviewInvited, app.Stage);
        return app;
    }

    /// <summary>The questions JobsScreen asks for this application, answered with one pick each.</summary>
    static InterviewBank.Result Interview(JobApplication app, Func<InterviewQuestion, InterviewAnswer> pick) =>
        InterviewBank.Score(InterviewBank.PickFor(app.Id.GetHashCode() ^ app.AppliedDay).Select(pick).ToList());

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
        var app = Invited(save);
        Assert.Contains(save.Notifications, n => n.Title == "Interview invitation: Big Bun Burgers");

        var result = Interview(app, q => q.Answers.MaxBy(a => a.Professionalism + a.Honesty + a.Fit)!);
        Assert.True(result.Passed);
        Assert.True(HiringService.FinishInterview(save, app, result).Ok);
        Assert.Equal(ApplicationStage.Offered, app.Stage);

        Assert.True(HiringService.Accept(save, app).Ok);
        Assert.False(HiringService.OnboardingDone(save));   // a minor needs a permit and a W-4
        HiringService.GetPermit(save);
        HiringService.FileW4(save, FilingStatus.Single);

        var job = Assert.Single(save.Jobs.Jobs);
        Assert.True(job.Onboarded);
        Assert.Contains(save.Jobs.Shifts, s => s.JobId == "fastfood" && s.Status == ShiftStatus.Booked);
    }

    [Fact]
    public void BluffingThroughTheInterviewIsRefused()
    {
        var save = NewGame();
        var app = Invited(save);

        var result = Interview(app, q => q.Answers.OrderBy(a => a.Honesty).ThenByDescending(a => a.Professionalism).First());
        var res = HiringService.FinishInterview(save, app, result);

        Assert.False(res.Ok);
        Assert.Equal(ApplicationStage.Rejected, app.Stage);
        Assert.Contains("honest", app.Feedback);
        var posting = HiringService.Postings(save).Single(p => p.Job.Id == "fastfood");
        Assert.StartsWith("They asked you to wait", HiringService.CannotApply(save, posting));
    }

    [Fact]
    public void BookAndWorkAShiftRecordsPayAndHours()
    {
        var save = NewGame();
        var e = Working(save);
        Assert.True(ShiftService.Book(save, e, At(1, 16), 3).Ok);   // Monday 4pm-7pm
        PassTo(save, At(1, 16) - 5);

        var slot = ShiftService.Due(save, Lot)!;
        var done = ShiftService.Complete(save, slot, 0.9, ShiftService.IsLate(save, slot), goodTasks: 4);

        Assert.True(done.Ok);
        Assert.Equal(ShiftStatus.Done, slot.Status);
        Assert.Equal(42m, slot.Pay);   // 3 h at $14
        Assert.Equal(3, e.HoursWorked);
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
