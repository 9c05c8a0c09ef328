/*
 * Plays the school feature on its real screens over a game fixture shared by the test collection.
 * NewGame resets the global game state and reloads the content catalogs, Student adds an
 * enrolment, and At sets the clock before a screen is opened. Open registers every school screen
 * name, building the listed ones as the host does and the rest as Elsewhere screens that append to
 * _opened. It then lays out one frame so Btn can read the private _buttons map by reflection. Quiz
 * answers come from a twin QuizRun holding the same questions and seed, stepped along with the
 * screen.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Quests;
using WelneLia.Core.Scenes;
using WelneLia.Core.Scenes.School;
using WelneLia.Core.School;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// School over the shipped Content/School files, loaded as WelneLiaHost loads them. Each job is played
/// on the real school screens, opened on the test game's screen manager under the names the host gives
/// them and clicked through the pointer; places they lead to that a test does not play are stand-ins.
/// The screens lay their buttons out under the text they wrap, so a button is found by the id the
/// screen gives it. A quiz screen's questions are known from a second run built as the screen builds
/// its own (same questions, same seed). Rules and catch-up are tested on the services.
/// </summary>
[Collection(GameFixture.Collection)]
public class SchoolTests : IDisposable
{
    /// <summary>
    /// Every name Open registers. Budget has no builder in Open's dictionary, so it is registered
    /// as an Elsewhere screen; passing it as the screen or as a real one would throw
    /// KeyNotFoundException during registration.
    /// </summary>
    private static readonly string[] SchoolScreens =
        { "Enrol", "SchoolHub", "SchoolDay", "ClassSession", "Homework", "ReportCard", "Plan", "Graduation", "Telnelin", "Budget" };

    private readonly GameFixture _game;
    /// <summary>
    /// Screens opened as Elsewhere, in order. xUnit builds a new instance per test, so the list
    /// starts empty each time.
    /// </summary>
    private readonly List<string> _opened = new();

    public SchoolTests(GameFixture game) => _game = game;

    public void Dispose()
    {
        // Pops every screen on the game thread so the next test in the collection starts from an
        // empty stack; the next two lines reset static state that would otherwise carry over into
        // it.
        _game.Run(() => { while (_game.Screens.Depth > 0) _game.Screens.Pop(); });
        ClassSessionScreen.NextPeriod = -1;
        PointerInput.SetStateForTests(0, 0, false);
    }

    /// <summary>A place a school screen leads to that the test does not play; notes that it opened
    /// (a class session with the period it was handed).</summary>
    private sealed class Elsewhere(string name, List<string> opened) : GameScreen
    {
        public override void LoadContent()
        {
            // A class session is recorded with the period it was handed, so period 2 shows as
            // ClassSession2.
            opened.Add(name == "ClassSession" ? name + ClassSessionScreen.NextPeriod : name);
            // Cleared after reading so a later open without a period is not taken for the same
            // one.
            ClassSessionScreen.NextPeriod = -1;
        }
        public override void Update(GameTime gameTime) { }
        public override void Draw(GameTime gameTime, SpriteBatch spriteBatch) { }
    }

    private static SaveModel NewGame()
    {
        // Resets the shared game state first; the quest service and catalogs are then reloaded
        // from content so each test starts from the same data.
        GameState.Instance.ResetToNewGame();
        QuestService.Instance.LoadFromContent();
        ClassCatalog.LoadFromContent();
        TelnelinCatalog.LoadFromContent();
        SchoolEvents.LoadFromContent();
        // Routes each finance event key into quest progress as a count of 1.
        FinanceEvents.Reporter = key => QuestService.Instance.Report(key, 1d);
        return GameState.Instance.Save;
    }

    private static SaveModel Student()
    {
        var save = NewGame();
        // Asserting here makes any test built on a student fail at enrolment rather than later.
        Assert.True(SchoolService.Enroll(save, new[] { "spanish", "cs" }).Ok);
        return save;
    }

    private static void At(SaveModel save, int day, int minute)
    {
        // Game time is counted in seconds from day 0: day 1 at 7:00 gives (1440 + 420) * 60 =
        // 111600.
        save.GameTimeSeconds = (day * 1440.0 + minute) * 60;
        // Days is set alongside so code reading either one sees the same day.
        save.Days = day;
    }

    /// <summary>Opens a screen with the given school screens real (built as the host builds them)
    /// and the others stand-ins.</summary>
    private void Open(string screen, params string[] real)
    {
        var host = new Dictionary<string, Func<GameScreen>>
        {
            ["Enrol"] = () => new EnrolScreen(), ["SchoolHub"] = () => new SchoolHubScreen(),
            ["SchoolDay"] = () => new SchoolDayScreen(), ["ClassSession"] = () => new ClassSessionScreen(),
            ["Homework"] = () => new HomeworkScreen(), ["ReportCard"] = () => new ReportCardScreen(),
            ["Plan"] = () => new PlanScreen(), ["Graduation"] = () => new GraduationScreen(),
            ["Telnelin"] = () => new TelnelinScreen(),
        };
        // Released before the first frame so the new screen does not see a press left over from a
        // previous click.
        PointerInput.SetStateForTests(0, 0, false);
        _game.Run(() =>
        {
            foreach (string name in SchoolScreens)
                _game.Screens.Register(name, real.Contains(name) || name == screen ? host[name] : () => new Elsewhere(name, _opened));
            _game.Screens.NavigateToNow(screen);
        });
        // One frame lets the screen draw and fill its button map, which Btn reads.
        _game.Frame();
    }


    private GameScreen Current => _game.Screens.Current;

    /// <summary>The buttons the current screen has drawn, by the ids it gives them.</summary>
    private Dictionary<string, Button> Buttons => (Dictionary<string, Button>)typeof(ImmediateScreen)
        .GetField("_buttons", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Current)!;

    private Button Btn(string id)
    {
        // Fails with the screen type and id when the button is missing, instead of a bare
        // KeyNotFoundException.
        Assert.True(Buttons.TryGetValue(id, out Button? button), $"{Current.GetType().Name} has no button {id}");
        return button!;
    }

    /// <summary>A press and a release on the button, then a frame to lay out what it led to.</summary>
    private void Click(string id)
    {
        _game.Click(Btn(id).Bounds.Center);
    }

    /// <summary>Answers the quiz screen's question through its buttons, right or wrong, as the twin
    /// run says, and moves both on.</summary>
    private void AnswerOnScreen(QuizRun twin, bool right)
    {
        // The twin must not be finished; its current question matches the one on screen because
        // both runs share questions and seed.
        QuestionSession s = twin.Current!;
        switch (s.Q.Type)
        {
            case "choice":
                // A wrong choice is the next option round the list: with the correct answer at
                // index 3 of 4 options, it picks 0. The choice is written to the twin so its
                // Submit grades the same answer.
                s.Choice = right ? s.CorrectIndex : (s.CorrectIndex + 1) % s.Options.Count;
                Click("opt" + s.Choice);
                break;
            case "match":   // each row's button steps through the answers; wrong leaves every row on the first
                for (int i = 0; i < s.Assign.Length; i++)
                {
                    // Right puts each row on the index of its pair's second item in Targets; wrong
                    // puts it on index 0.
                    s.Assign[i] = right ? s.Targets.IndexOf(s.Q.Pairs[i][1]) : 0;
                    // Clicks at least once and then until the button shows the wanted target, so a
                    // row already showing it is cycled all the way round.
                    do Click("mt" + i); while (Btn("mt" + i).Text != s.Targets[s.Assign[i]]);
                }
                break;
            default: throw new NotSupportedException(s.Q.Type);
        }
        // The twin grades the same answers, so this checks that the intended right or wrong answer
        // was really given.
        Assert.Equal(right, s.Submit());
        Click("qsubmit");
        Click("qnext");
        // Keeps the twin on the same question as the screen after its Next button.
        twin.Next();
    }

    [Fact]
    public void EnrolPicksTwoElectivesOnTheScreen()
    {
        var save = NewGame();
        At(save, 20, 10 * 60);   // a Saturday: school starts on Monday, day 22
        Open("Enrol");
        Click("elspanish");
        Click("elcs");
        // With two electives already picked, a third is disabled.
        Assert.False(Btn("elbusiness").Enabled);
        Click("enrol");

        // The six core classes come first, then the electives in the order they were clicked.
        Assert.Equal(new[] { "english", "math", "science", "social", "pe", "health", "spanish", "cs" },
            save.School.Classes.Select(c => c.ClassId));
        // Enrolling on the Saturday records the coming Monday, day 22, as both days.
        Assert.Equal((22, 22), (save.School.StartDay, save.School.EnrolledDay));
        Assert.True(QuestService.Instance.IsCompleted("school_enrol"));
    }

    [Fact]
    public void EnrolRefusesDuplicatesCoreClassesAndASecondEnrolment()
    {
        var save = NewGame();
        // Refused: the same elective twice.
        Assert.False(SchoolService.Enroll(save, new[] { "spanish", "spanish" }).Ok);
        // Refused: a core class offered as an elective.
        Assert.False(SchoolService.Enroll(save, new[] { "math", "cs" }).Ok);
        Assert.True(SchoolService.Enroll(save, new[] { "spanish", "cs" }).Ok);
        // Refused: a second enrolment after one has succeeded.
        Assert.False(SchoolService.Enroll(save, new[] { "business", "cs" }).Ok);
    }

    [Fact]
    public void SchoolDaySendsTheStudentToEachPeriodInOrder()
    {
        var save = Student();
        At(save, 1, 7 * 60);   // Monday before the bell: math, lunch, PE
        Open("SchoolHub", "SchoolDay");
        Click("day");
        Assert.IsType<SchoolDayScreen>(Current);
        // Only the real day screen has opened so far; no class yet.
        Assert.Empty(_opened);

        Click("wait");         // to 8:00, when the day sends the student to the first class
        for (int i = 0; i < 2; i++)   // back from each class, the day sends on to the next
        {
            // Popping the recorded class screen returns to the day screen, which sends the student
            // on.
            _game.Run(() => _game.Screens.Pop());
            _game.Frame();
        }
        // Period 1 is lunch, with an empty class id, so only periods 0 and 2 open a class.
        Assert.Equal(new[] { "ClassSession0", "ClassSession2" }, _opened);
        Assert.Equal(new[] { "math", "", "pe" }, SchoolService.Today(save).Select(p => p.ClassId));
        // Being sent to class marks day 1 present.
        Assert.True(SchoolService.Log(save, 1).Present);

        GameState.Instance.Clock.AdvanceGameMinutes(2 * 60);
        _game.Frame();
        double wallet = save.Wallet;
        Click("lunchpacked");
        Assert.True(SchoolService.Log(save, 1).Lunch);
        // A packed lunch costs nothing.
        Assert.Equal(wallet, save.Wallet);
        // After the click the clock reads 10:30, which is 630 minutes into the day.
        Assert.Equal(10 * 60 + 30, SchoolService.MinuteOfDay(save));
    }

    [Fact]
    public void ClassSessionScoresRightAndWrongAnswersAndSetsHomework()
    {
        var save = Student();
        At(save, 8, 8 * 60);   // a Monday whose first period is a plain quick check
        ClassSessionScreen.NextPeriod = 0;
        Open("ClassSession");
        // The twin is seeded as the screen seeds its own run, with the day times 31: day 8 gives
        // 248.
        var twin = new QuizRun(SchoolService.BeginPeriod(save, 0)!.Questions, new Random(save.Days * 31));
        Assert.Equal(SchoolService.QuickCheckQuestions, twin.Questions.Count);

        Click("start");
        // Only the first answer is right; one of three questions gives the 100/3 percent checked
        // below.
        for (int i = 0; !twin.Finished; i++) AnswerOnScreen(twin, i == 0);
        Click("back");

        ClassRecord rec = SchoolService.Record(save, "math")!;
        Assert.Equal(1, rec.LessonsDone);
        ScoreEntry score = Assert.Single(rec.Scores);
        Assert.Equal(ScoreKind.Quiz, score.Kind);
        Assert.Equal(100.0 / 3, score.Percent, 3);
        // The period leaves the clock at 8:50.
        Assert.Equal(8 * 60 + 50, SchoolService.MinuteOfDay(save));
        Assert.Equal("You already attended this class today.", SchoolService.CannotAttend(save, 0));
        Assert.Equal("math-1-0-0", Assert.Single(Coursework.Pending(save)).Id);
    }

    [Fact]
    public void TheDifficultySettingChangesTheLessonsAClassServes()
    {
        var save = Student();
        At(save, 1, 8 * 60);
        (int, string) Served() { var s = SchoolService.BeginPeriod(save, 0)!; return (s.Level, s.Lesson.Title); }

        Assert.Equal((1, "Adding"), Served());   // automatic starts every class at level 1
        save.School.Difficulty = DifficultySetting.Medium;
        Assert.Equal((2, "Carrying when you add"), Served());
        save.School.Difficulty = DifficultySetting.Hard;
        Assert.Equal((3, "Adding and subtracting"), Served());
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
        // Answering each statement with its own truth value must score 100.
        while (!rapid.Finished) { rapid.Answer(rapid.Current!.IsTrue); rapid.Next(); }
        Assert.Equal(100, rapid.Percent);
    }

    [Fact]
    public void HomeworkIsDoneAndGradedOnTheScreen()
    {
        var save = Student();
        At(save, 1, 9 * 60);
        Assignment math = Coursework.AssignHomework(save, "math", 0)!;
        Coursework.AssignHomework(save, "science", 0);
        At(save, 2, 15 * 60);
        Open("Homework");
        Click("do" + math.Id);
        // Seeded as the homework screen seeds its run: the id's length plus the lesson index.
        var twin = new QuizRun(Coursework.HomeworkSet(save, math), new Random(math.Id.Length + math.LessonIndex));
        // The first three answers are right and the rest wrong; the 75 below means the set has
        // four questions.
        for (int i = 0; !twin.Finished; i++) AnswerOnScreen(twin, i < 3);

        // Handed in on day 2, its due day, so it is not late.
        Assert.Equal((AssignmentStatus.Done, 75d, false), (math.Status, math.Percent, math.Late));
        Assert.Equal(75, SchoolService.Record(save, "math")!.Scores.Single(s => s.Kind == ScoreKind.Homework).Percent, 6);
        Click("done");
        // Only the science homework is left.
        Assert.Equal("science", Assert.Single(Coursework.Pending(save)).ClassId);
    }

    [Fact]
    public void HomeworkIsSetOnceThenLateThenMissed()
    {
        var save = Student();
        At(save, 1, 9 * 60);
        Assignment science = Coursework.AssignHomework(save, "science", 0)!;
        Assignment english = Coursework.AssignHomework(save, "english", 0)!;
        // Setting homework again for the same class and lesson returns null.
        Assert.Null(Coursework.AssignHomework(save, "science", 0));
        // Set on day 1, so it is due on the next day.
        Assert.Equal(2, science.DueDay);
        Assert.Equal(Coursework.HomeworkQuestions, Coursework.HomeworkSet(save, science).Count);
        // Building the set twice gives the same questions in the same order.
        Assert.Equal(Coursework.HomeworkSet(save, science).Select(q => q.Id), Coursework.HomeworkSet(save, science).Select(q => q.Id));

        At(save, 3, 15 * 60);
        // Handed in a day late, 75 is recorded as 60, four fifths of the score.
        Assert.Equal(60, Coursework.SubmitHomework(save, science, 75), 6);
        Assert.True(science.Late);

        At(save, 4, 13 * 60);
        // By day 4 the untouched English homework is closed as missed and scored 0.
        SchoolService.CatchUp(save);
        Assert.Equal(AssignmentStatus.Missed, english.Status);
        Assert.Equal(0, SchoolService.Record(save, "english")!.Scores.Single(s => s.Kind == ScoreKind.Homework).Percent);
        Assert.Empty(Coursework.Pending(save));
    }

    [Fact]
    public void ReportCardListsTheClassesAndTheTranscript()
    {
        var save = Student();
        // 40 in math fails and 90 in English passes; this decides where the report card offers
        // help.
        SchoolService.AddScore(save, "math", ScoreKind.Test, "Quiz", 40);
        SchoolService.AddScore(save, "english", ScoreKind.Test, "Quiz", 90);
        Open("SchoolHub", "ReportCard");
        Click("card");
        Assert.IsType<ReportCardScreen>(Current);
        Assert.Contains("helpmath", Buttons.Keys);   // a failing class offers help; a passing one does not
        Assert.DoesNotContain("helpenglish", Buttons.Keys);

        Click("tab1");
        // The clicked tab takes the Primary style.
        Assert.Equal(ButtonStyle.Primary, Btn("tab1").Style);
        Click("hw");
        // The homework button leads to the Homework screen, which is recorded in _opened.
        Assert.Equal(new[] { "Homework" }, _opened);
    }

    [Fact]
    public void ReportCardWeighsCategoriesAndPostsTheTermWhenEveryClassHasTested()
    {
        var save = Student();
        ClassRecord math = SchoolService.Record(save, "math")!;
        SchoolService.AddScore(save, "math", ScoreKind.Homework, "Homework 1", 80);
        SchoolService.AddScore(save, "math", ScoreKind.Test, "Quiz", 60);
        // Only categories that have scores count, and their weights are rescaled: (20 + 24) / 0.65
        // is about 67.69.
        Assert.Equal((80 * 0.25 + 60 * 0.40) / 0.65, Grading.Percent(math)!.Value, 6);

        foreach (ClassRecord rec in save.School.Classes)
        {
            // The unit 1 test at level 3 for each class; the term is posted once every class has
            // taken it.
            CourseStep unit = Coursework.Sequence(ClassCatalog.Get(rec.ClassId)!, 3).First(st => st.TestKey == "u1");
            Coursework.FinishTest(save, rec, unit, rec.ClassId == "math" ? 40 : 90);
        }
        // One transcript line for each of the eight classes.
        Assert.Equal(8, save.School.Transcript.Count);
        Assert.Equal(1, save.School.TermsCompleted);
        Assert.Equal("C", save.School.Transcript.Single(t => t.ClassId == "math").Letter);
        // Seven classes at 4 points and math at 2: 30 / 8 = 3.75.
        Assert.Equal((7 * 4 + 2) / 8.0, Grading.TermGpa(save.School, 1)!.Value, 6);
        Assert.Contains(save.Notifications, n => n.Title == "Term 1 report card");
    }

    [Fact]
    public void PlanIsChosenAndGraduationWaitsForEveryRequirement()
    {
        var save = Student();
        Assert.Equal("", Graduation.ChoosePlan(save, "astronaut"));
        Open("Graduation", "Plan");
        // Graduation is closed before any requirement is met.
        Assert.False(Btn("grad").Enabled);
        Click("plan");
        Click("plancollege");
        // The chosen plan's button reads Chosen.
        Assert.Equal(("college", "Chosen"), (save.School.PlanChosen, Btn("plancollege").Text));
        Click("back");
        Assert.IsType<GraduationScreen>(Current);
        Assert.False(Btn("grad").Enabled);

        // Two passing series results for each core class, one term on the transcript and the
        // listed quest keys are what the remaining requirements ask for here.
        foreach (ClassRecord rec in save.School.Classes.Where(c => ClassCatalog.Get(c.ClassId)!.Core))
            rec.Results.AddRange(new[] { new SeriesResult { Level = 1, Percent = 75 }, new SeriesResult { Level = 2, Percent = 75 } });
        save.School.Transcript.Add(new TermResult { Term = 1, ClassId = "math", Points = 3 });
        foreach (string key in new[] { "visited_bank", "opened_checking", "budget_opened", "budget_plan_made",
                     "tax_practice_filed", "job_applied" })
            QuestService.Instance.Report(key, 1d);
        // Refresh re-reads the save and quests before the requirements are checked.
        Graduation.Refresh(save);
        Assert.All(Graduation.Requirements(save), r => Assert.True(r.Met, r.Label));

        Click("grad");
        Assert.True(save.School.Graduated);
        Assert.True(SchoolService.AdultContentUnlocked(save));
        Assert.False(save.School.Active);
    }

    [Fact]
    public void TelnelinLessonIsMarkedDoneOnlyWhenItsExercisePasses()
    {
        var save = Student();
        int lesson = StrategyBoosts.Understanding;
        Open("Telnelin");
        // Opens the lesson and pages through to its end.
        Click("les" + lesson);
        for (int page = 0; page < TelnelinCatalog.Lessons[lesson].Pages.Count; page++) Click("next");

        void Exercise(string button, params bool[] right)
        {
            Click(button);
            Click("think");
            List<TelnelinStep> steps = TelnelinCatalog.Lessons[lesson].Exercise;
            // Step 0 is skipped. From step 1, each step's question is answered as right says,
            // through a single-question twin seeded with step + 7.
            for (int step = 1; step < steps.Count; step++)
                AnswerOnScreen(new QuizRun(new[] { steps[step].Question! }, new Random(step + 7)), right[step - 1]);
            _game.Frame();   // the exercise is marked on the frame after its last step
        }
        // One wrong step fails the exercise, so the lesson stays undone.
        Exercise("exercise", false, true);
        Assert.False(TelnelinCatalog.IsDone(save, lesson));
        Exercise("retry", true, true);

        Assert.True(TelnelinCatalog.IsDone(save, lesson));
        // The passed lesson is worth 3 homework points in math.
        Assert.Equal(3, StrategyBoosts.Points(save, ScoreKind.Homework, "math"));
        // Completing the lesson again is turned away, and no second entry is added.
        Assert.StartsWith("You already know", TelnelinCatalog.Complete(save, lesson, 100));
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
        Assert.Equal(-1, save.School.LastClosedDay);   // school began today, and today stays open until noon

        At(save, 6, 13 * 60);
        SchoolService.CatchUp(save);
        // By day 6 the ended days give one attendance and four skips, and each skip counts as an
        // unexcused absence.
        Assert.Equal((1, 4, 4), (save.SchoolDaysAttended, save.SchoolDaysSkipped, save.School.UnexcusedAbsences));
        Assert.Contains(save.Notifications, n => n.Title == "A note from your parent");
        // Four absences bring a warning but keep the allowance.
        Assert.False(SchoolService.AllowanceSuspended(save));

        At(save, 8, 12 * 60);
        SchoolService.CatchUp(save);
        // A fifth absence suspends the allowance.
        Assert.Equal(5, save.School.UnexcusedAbsences);
        Assert.True(SchoolService.AllowanceSuspended(save));
    }

    [Fact]
    public void CatchUpStillWalksAGapOfMoreThanFourHundredDays()
    {
        var save = NewGame();
        // School starts on day 1000, so catch-up on a new save crosses a gap of about a thousand
        // days.
        save.School.StartDay = 1000;
        At(save, 1001, 13 * 60);
        SchoolService.CatchUp(save);
        // Closing reaches day 1001, which is past noon at this point.
        Assert.Equal(1001, save.School.LastClosedDay);
    }
}
