using System.Globalization;
using WelneLia.Core.Finance;
using WelneLia.Core.Quests;
using WelneLia.Core.School;
using WelneLia.Core.State;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// School over the shipped Content/School files, loaded as WelneLiaHost loads them. The school screens
/// need a window for their font, so each job is driven through the SchoolService, Coursework, Grading,
/// Graduation and TelnelinCatalog calls its screen makes.
/// </summary>
public class SchoolTests
{
    private static SaveModel NewGame()
    {
        GameState.Instance.ResetToNewGame();
        QuestService.Instance.LoadFromContent();
        ClassCatalog.LoadFromContent();
        TelnelinCatalog.LoadFromContent();
        SchoolEvents.LoadFromContent();
        FinanceEvents.Reporter = key => QuestService.Instance.Report(key, 1d);
        return GameState.Instance.Save;
    }

    private static SaveModel Student()
    {
        var save = NewGame();
        Assert.True(SchoolService.Enroll(save, new[] { "spanish", "cs" }).Ok);
        return save;
    }

    private static void At(SaveModel save, int day, int minute)
    {
        save.GameTimeSeconds = (day * 1440.0 + minute) * 60;
        save.Days = day;
    }

    /// <summary>Answers a question the way the quiz screen's controls would.</summary>
    private static void Answer(QuestionSession s, bool right)
    {
        SchoolQuestion q = s.Q;
        switch (q.Type)
        {
            case "choice": s.Choice = right ? s.CorrectIndex : (s.CorrectIndex + 1) % s.Options.Count; break;
            case "number": s.Text = (right ? q.Answer : q.Answer + 99).ToString(CultureInfo.InvariantCulture); break;
            case "short": s.Text = right ? q.Accepted[0] : "no idea"; break;
            case "order": if (right) { s.Order.Clear(); s.Order.AddRange(q.Items); } break;
            case "match":
                for (int i = 0; i < s.Assign.Length; i++) s.Assign[i] = right ? s.Targets.IndexOf(q.Pairs[i][1]) : 0;
                break;
        }
        Assert.Equal(right, s.Submit());
    }

    [Fact]
    public void EnrolTakesTwoElectivesBesideTheCoreClasses()
    {
        var save = NewGame();
        Assert.False(SchoolService.Enroll(save, new[] { "spanish", "spanish" }).Ok);
        Assert.False(SchoolService.Enroll(save, new[] { "math", "cs" }).Ok);
        Assert.True(SchoolService.Enroll(save, new[] { "spanish", "cs" }).Ok);
        Assert.Equal(new[] { "english", "math", "science", "social", "pe", "health", "spanish", "cs" },
            save.School.Classes.Select(c => c.ClassId));
        Assert.True(QuestService.Instance.IsCompleted("school_enrol"));
        Assert.False(SchoolService.Enroll(save, new[] { "business", "cs" }).Ok);
    }

    [Fact]
    public void SchoolDayRunsItsPeriodsInOrder()
    {
        var save = Student();
        At(save, 1, 7 * 60);   // Monday before the bell
        var day = SchoolService.Today(save);
        Assert.Equal(new[] { "math", "", "pe" }, day.Select(p => p.ClassId));
        Assert.Equal(new[] { PeriodKind.Class, PeriodKind.Lunch, PeriodKind.Class }, day.Select(p => p.Kind));
        Assert.Equal("School has not started yet.", SchoolService.CannotAttend(save, 0));
        Assert.Equal("That is not a class.", SchoolService.CannotAttend(save, 1));

        At(save, 1, 8 * 60);
        Assert.Null(SchoolService.CannotAttend(save, 0));
        Assert.True(SchoolService.TakeLunch(save, SchoolService.LunchOptions[1]).Ok);
        Assert.False(SchoolService.TakeLunch(save, SchoolService.LunchOptions[0]).Ok);

        At(save, 2, 8 * 60);   // Tuesday: English, lunch, the first elective
        Assert.Equal(new[] { "english", "", "spanish" }, SchoolService.Today(save).Select(p => p.ClassId));
        At(save, 6, 9 * 60);
        Assert.Equal("There is no school today.", SchoolService.CannotAttend(save, 0));
    }

    [Fact]
    public void ClassSessionScoresRightAndWrongAnswersAndSetsHomework()
    {
        var save = Student();
        At(save, 1, 8 * 60);
        PeriodSession s = SchoolService.BeginPeriod(save, 0)!;
        Assert.Equal(("math", 0, StepKind.Lesson), (s.ClassId, s.LessonIndex, s.Kind));
        Assert.Equal(SchoolService.QuickCheckQuestions, s.Questions.Count);

        var run = new QuizRun(s.Questions, new Random(1));
        for (int i = 0; !run.Finished; i++)
        {
            Answer(run.Current!, i == 0);
            run.Next();
        }
        Assert.Equal(100.0 / 3, run.Percent, 3);
        SchoolService.CompletePeriod(save, s, run.Percent);

        ClassRecord rec = SchoolService.Record(save, "math")!;
        Assert.Equal(1, rec.LessonsDone);
        ScoreEntry score = Assert.Single(rec.Scores);
        Assert.Equal(ScoreKind.Quiz, score.Kind);
        Assert.Equal(100.0 / 3, score.Percent, 3);
        Assert.Equal("You already attended this class today.", SchoolService.CannotAttend(save, 0));
        Assert.Equal("math-3-0-0", Assert.Single(Coursework.Pending(save)).Id);
    }

    [Fact]
    public void CheckFormatsFollowTheClassAndLesson()
    {
        NewGame();
        Assert.Equal(CheckFormat.Activity, CheckFormats.For("pe", 3, 0, 1, 0));
        Assert.Equal(CheckFormat.Battle, CheckFormats.For("math", 3, 3, 1, 0));
        Assert.Equal(CheckFormat.Practical, CheckFormats.For("science", 3, 0, 1, 0));
        Assert.Equal(CheckFormat.RapidFire, CheckFormats.For("math", 3, 2, 1, 2));   // (2 + 1 + 2) % 4 == 1
        Assert.Equal(CheckFormat.Memory, CheckFormats.For("english", 3, 0, 1, 2));   // (0 + 1 + 2) % 4 == 3

        var rapid = RapidFireRun.Build("math", 3, 2, 6, new Random(3))!;
        while (!rapid.Finished) { rapid.Answer(rapid.Current!.IsTrue); rapid.Next(); }
        Assert.Equal(100, rapid.Percent);
    }

    [Fact]
    public void HomeworkIsSetDoneLateAndMissed()
    {
        var save = Student();
        At(save, 1, 9 * 60);
        Assignment math = Coursework.AssignHomework(save, "math", 0)!;
        Assignment science = Coursework.AssignHomework(save, "science", 0)!;
        Assignment english = Coursework.AssignHomework(save, "english", 0)!;
        Assert.Null(Coursework.AssignHomework(save, "math", 0));
        Assert.Equal(2, math.DueDay);
        Assert.Equal(Coursework.HomeworkQuestions, Coursework.HomeworkSet(save, math).Count);
        Assert.Equal(Coursework.HomeworkSet(save, math).Select(q => q.Id), Coursework.HomeworkSet(save, math).Select(q => q.Id));

        At(save, 2, 15 * 60);
        Assert.Equal(75, Coursework.SubmitHomework(save, math, 75), 6);
        At(save, 3, 15 * 60);
        Assert.Equal(60, Coursework.SubmitHomework(save, science, 75), 6);
        Assert.True(science.Late);

        At(save, 4, 13 * 60);
        SchoolService.CatchUp(save);
        Assert.Equal(AssignmentStatus.Missed, english.Status);
        Assert.Equal(0, SchoolService.Record(save, "english")!.Scores.Single(s => s.Kind == ScoreKind.Homework).Percent);
        Assert.Empty(Coursework.Pending(save));
    }

    [Fact]
    public void ReportCardWeighsCategoriesAndPostsTheTermWhenEveryClassHasTested()
    {
        var save = Student();
        ClassRecord math = SchoolService.Record(save, "math")!;
        SchoolService.AddScore(save, "math", ScoreKind.Homework, "Homework 1", 80);
        SchoolService.AddScore(save, "math", ScoreKind.Test, "Quiz", 60);
        Assert.Equal((80 * 0.25 + 60 * 0.40) / 0.65, Grading.Percent(math)!.Value, 6);

        foreach (ClassRecord rec in save.School.Classes)
        {
            CourseStep unit = Coursework.Sequence(ClassCatalog.Get(rec.ClassId)!, 3).First(st => st.TestKey == "u1");
            Coursework.FinishTest(save, rec, unit, rec.ClassId == "math" ? 40 : 90);
        }
        Assert.Equal(8, save.School.Transcript.Count);
        Assert.Equal(1, save.School.TermsCompleted);
        Assert.Equal("C", save.School.Transcript.Single(t => t.ClassId == "math").Letter);
        Assert.Equal((7 * 4 + 2) / 8.0, Grading.TermGpa(save.School, 1)!.Value, 6);
        Assert.Contains(save.Notifications, n => n.Title == "Term 1 report card");
    }

    [Fact]
    public void PlanIsChosenAndGraduationWaitsForEveryRequirement()
    {
        var save = Student();
        Assert.Equal("", Graduation.ChoosePlan(save, "astronaut"));
        Assert.Equal("You chose: College.", Graduation.ChoosePlan(save, "college"));
        Assert.True(Graduation.Requirements(save)[2].Met);
        Assert.Equal("You have not met every requirement yet.", Graduation.Graduate(save));

        foreach (ClassRecord rec in save.School.Classes.Where(c => ClassCatalog.Get(c.ClassId)!.Core))
            rec.Results.Add(new SeriesResult { Level = 3, Percent = 75 });
        save.School.Transcript.Add(new TermResult { Term = 1, ClassId = "math", Points = 3 });
        foreach (string key in new[] { "visited_bank", "opened_checking", "budget_opened", "budget_plan_made",
                     "tax_practice_filed", "job_applied" })
            QuestService.Instance.Report(key, 1d);
        Graduation.Refresh(save);
        Assert.All(Graduation.Requirements(save), r => Assert.True(r.Met, r.Label));

        Assert.Equal("Congratulations, you graduated!", Graduation.Graduate(save));
        Assert.True(SchoolService.AdultContentUnlocked(save));
        Assert.False(save.School.Active);
    }

    [Fact]
    public void TelnelinLessonIsMarkedDoneOnlyWhenItsExercisePasses()
    {
        var save = Student();
        Assert.Equal(7, TelnelinCatalog.Lessons.Count);
        TelnelinLesson lesson = TelnelinCatalog.Lessons[StrategyBoosts.Understanding];
        var run = new QuizRun(lesson.Questions, new Random(7));
        while (!run.Finished) { Answer(run.Current!, run.Index == 0); run.Next(); }

        Assert.StartsWith("Not quite", TelnelinCatalog.Complete(save, StrategyBoosts.Understanding, run.Percent));
        Assert.False(TelnelinCatalog.IsDone(save, StrategyBoosts.Understanding));
        Assert.StartsWith("Strategy learned!", TelnelinCatalog.Complete(save, StrategyBoosts.Understanding, 100));
        Assert.True(TelnelinCatalog.IsDone(save, StrategyBoosts.Understanding));
        Assert.Equal(3, StrategyBoosts.Points(save, ScoreKind.Homework, "math"));
        Assert.StartsWith("You already know", TelnelinCatalog.Complete(save, StrategyBoosts.Understanding, 100));
        Assert.Single(save.School.StrategyLessons);
    }

    [Fact]
    public void CatchUpClosesEndedDaysAndWarnsThenHoldsTheAllowance()
    {
        var save = Student();
        At(save, 1, 9 * 60);
        SchoolService.MarkPresent(save);
        At(save, 1, 11 * 60);
        SchoolService.CatchUp(save);
        Assert.Equal(0, save.School.LastClosedDay);   // today stays open until noon

        At(save, 6, 13 * 60);
        SchoolService.CatchUp(save);
        Assert.Equal((1, 4, 4), (save.SchoolDaysAttended, save.SchoolDaysSkipped, save.School.UnexcusedAbsences));
        Assert.Contains(save.Notifications, n => n.Title == "A note from your parent");
        Assert.False(SchoolService.AllowanceSuspended(save));

        At(save, 8, 12 * 60);
        SchoolService.CatchUp(save);
        Assert.Equal(5, save.School.UnexcusedAbsences);
        Assert.True(SchoolService.AllowanceSuspended(save));
    }

    [Fact]
    public void CatchUpStillWalksAGapOfMoreThanFourHundredDays()
    {
        var save = NewGame();
        save.School.StartDay = 1000;
        At(save, 1001, 13 * 60);
        SchoolService.CatchUp(save);
        Assert.Equal(1001, save.School.LastClosedDay);
    }
}
