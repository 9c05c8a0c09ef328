/*
 * Runs the shared QuestService.Instance and GameState.Instance singletons through quest lines,
 * reporting event keys, completing or failing tasks by id and moving save.Days before calling
 * Evaluate, then reading each task's status. Fresh resets both singletons at the start of each
 * test, since every test works on the same instances. The journal test pushes the screen on the
 * fixture's manager and taps it through the pointer. Dispose clears the pointer and the whole
 * screen stack afterwards.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Input;
using WelneLia.Core.Quests;
using WelneLia.Core.Scenes;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The quest engine over the shipped quests.json, as WelneLiaHost loads it; the journal is
/// QuestJournalScreen on the test game's screen manager, tapped through the pointer.
/// </summary>
[Collection(GameFixture.Collection)]
public sealed class QuestsTests : IDisposable
{
    private readonly GameFixture _game;
    /// <summary>
    /// Created on the first drawn tap and disposed in Dispose, both inside _game.Run.
    /// </summary>
    private SpriteBatch? _batch;

    public QuestsTests(GameFixture game) => _game = game;

    public void Dispose()
    {
        // Leaves the pointer released at the origin so the next test does not begin with a press
        // held.
        PointerInput.SetStateForTests(0, 0, false);
        // Pops until the stack is empty, so screens pushed here do not leak into later tests in
        // the collection.
        _game.Run(() => { while (_game.Screens.Depth > 0) _game.Screens.Pop(); _batch?.Dispose(); });
    }

    /// <summary>A press and a release at one point, one frame each, drawn.</summary>
    private void Tap(Point p)
    {
        // The down frame must come before the up frame for the screen to see a press and then a
        // release; each state gets its own Update and Draw.
        foreach (var down in new[] { true, false })
        {
            PointerInput.SetStateForTests(p.X, p.Y, down);
            _game.Run(() =>
            {
                // SpriteBatch needs the graphics device, so it is made on first use inside Run.
                _batch ??= new SpriteBatch(_game.GraphicsDevice);
                _game.Screens.Update(new GameTime());
                _game.Screens.Draw(new GameTime(), _batch);
            });
        }
    }

    private static QuestService Fresh()
    {
        // The save is reset before the quests are reloaded; quest progress is read from
        // GameState.Instance.Save.Quests.
        GameState.Instance.ResetToNewGame();
        QuestService.Instance.LoadFromContent();
        return QuestService.Instance;
    }

    [Fact]
    public void ReportedProgressCompletesTaskAndUnlocksTheNext()
    {
        var q = Fresh();
        // Starting states: school_enrol is open at once, and school_homework is locked until
        // school_enrol completes.
        Assert.Equal(QuestStatus.Active, q.GetStatus("school_enrol"));
        Assert.Equal(QuestStatus.Locked, q.GetStatus("school_homework"));

        q.Report("school_enrolled");
        Assert.Equal(QuestStatus.Completed, q.GetStatus("school_enrol"));
        // school_homework needs three homework_done reports: after two it is still Active, and the
        // third completes it.
        q.Report("homework_done");
        q.Report("homework_done");
        Assert.Equal(QuestStatus.Active, q.GetStatus("school_homework"));
        q.Report("homework_done");
        Assert.Equal(QuestStatus.Completed, q.GetStatus("school_homework"));
    }

    [Fact]
    public void TaskWhoseCountWasMetWhileLockedCompletesWhenItsRequirementDoes()
    {
        var q = Fresh();
        // The three cooked reports are counted while care_cook is still locked; it completes as
        // soon as ate_meal completes care_eat, with no further cooked report.
        for (var i = 0; i < 3; i++) q.Report("cooked");
        Assert.Equal(QuestStatus.Locked, q.GetStatus("care_cook"));
        q.Report("ate_meal");
        Assert.True(q.IsCompleted("care_eat"));
        Assert.True(q.IsCompleted("care_cook"));
    }

    [Fact]
    public void GatedTaskWaitsItsProcessingDays()
    {
        var q = Fresh();
        var save = GameState.Instance.Save;
        q.Report("visited_bank");
        q.Report("opened_checking");
        q.Report("direct_deposit_set");
        // Meeting the count puts a gated task into Processing with 2 days left.
        Assert.Equal(QuestStatus.Processing, q.GetStatus("bank_direct_deposit"));
        Assert.Equal(2, q.ProcessingDaysLeft("bank_direct_deposit"));

        // Raising save.Days does not move the task by itself; Evaluate re-checks it, counting 2,
        // 1, then Completed.
        save.Days++;
        q.Evaluate();
        Assert.Equal(1, q.ProcessingDaysLeft("bank_direct_deposit"));
        save.Days++;
        q.Evaluate();
        Assert.Equal(QuestStatus.Completed, q.GetStatus("bank_direct_deposit"));
    }

    [Fact]
    public void JournalListsLinesAndTasksWithTheirStatus()
    {
        var q = Fresh();
        q.Report("budget_opened");
        _game.Run(() =>
        {
            _game.Screens.Register("QuestJournal", () => new QuestJournalScreen());
            _game.Screens.NavigateToNow("QuestJournal");
        });
        // The journal's columns as its layout code puts them: lines, tasks, then the detail with Hint at its foot.
        var panel = Layout.Panel(1160, 640);
        // Rebuilds the column arithmetic: with a 1160-wide panel, inner is 1112, the lines column
        // is max(180, 1112*21/100 = 233) = 233 wide, and the tasks column starts 233 + 16 = 249
        // past linesX.
        int inner = panel.Width - 48, linesX = panel.X + 24, tasksX = linesX + Math.Max(180, inner * 21 / 100) + 16;
        // Rows start at y 110 and are 60 apart; +27 lands mid-row and +20 lands inside the column
        // edge.
        Point Row(int x, int i) => new(x + 20, 110 + i * 60 + 27);
        // The detail column starts after the tasks column (max(240, 33% of inner) + 16); the Hint
        // button is tapped 80 in from that edge and 24 above the foot of the 540-high area.
        var hint = new Point(tasksX + Math.Max(240, inner * 33 / 100) + 16 + 80, 110 + 540 - 24);

        // The budget line is chosen by its index in q.Lines, so the test follows the content's
        // order.
        Tap(Row(linesX, q.Lines.Select(l => l.Id).ToList().IndexOf("budget")));
        // Tasks 0, 1 and 3 are each selected and then Hint is tapped; task 2 is left alone.
        foreach (var task in new[] { 0, 1, 3 }) { Tap(Row(tasksX, task)); Tap(hint); }

        // Completed, in progress, locked: only the task in progress offers its hint.
        Assert.Equal(new[] { QuestStatus.Completed, QuestStatus.Active, QuestStatus.Active, QuestStatus.Locked },
            q.TasksInLine("budget").Select(t => q.GetStatus(t.Id)));
        // Of the three hint taps, only the one on the Active task registers, so budget_plan is the
        // task at index 1.
        Assert.Equal(new[] { "budget_plan" }, GameState.Instance.Save.Quests.Tasks.Where(t => t.Value.HintUsed).Select(t => t.Key));
        // One of the line's four tasks is completed.
        Assert.Equal((1, 4), q.LineProgress("budget"));
    }

    [Fact]
    public void FailedTaskWaitsOutItsCooldownEvenWithTheCountMet()
    {
        var q = Fresh();
        var save = GameState.Instance.Save;
        // Failing job_apply starts a 2-day cooldown; the report that follows meets the count but
        // does not end the cooldown.
        q.Fail("job_apply", 2);
        q.Report("job_applied");
        Assert.Equal(QuestStatus.Cooldown, q.GetStatus("job_apply"));
        // Once the two days have passed, Evaluate completes the task from the count it already
        // has.
        save.Days += 2;
        q.Evaluate();
        Assert.Equal(QuestStatus.Completed, q.GetStatus("job_apply"));
    }

    [Fact]
    public void FlagAndStatConditionsReadTheSave()
    {
        var q = Fresh();
        var save = GameState.Instance.Save;
        q.Report("school_enrolled");
        // Flag and stat values are written straight to the save, and only the Evaluate call picks
        // them up.
        save.School.PlanChosen = "work";
        q.Report("opened_checking"); // counts up, but bank_checking still waits on bank_visit
        save.Finance.ScamsPassed = 2;
        q.Evaluate();
        Assert.True(q.IsCompleted("college_plan"));
        Assert.False(q.IsCompleted("bank_scams"));
        // Report re-evaluates on its own: bank_scams, which was waiting on bank_visit, completes
        // without another Evaluate.
        q.Report("visited_bank");
        Assert.True(q.IsCompleted("bank_scams"));
    }

    [Fact]
    public void GraduationGateOpensOnlyWhenEveryRequiredTaskIsDone()
    {
        var q = Fresh();
        var gate = q.Gates.Single(g => g.Id == "graduation");
        // Complete on a task whose requirement is unmet leaves it incomplete.
        q.Complete("bank_checking"); // locked behind bank_visit: ignored
        Assert.False(q.IsCompleted("bank_checking"));
        // These reports come first so the gate's required tasks are past their own requirements
        // when Complete is called on them.
        foreach (var key in new[] { "school_enrolled", "visited_bank", "budget_opened" }) q.Report(key);
        // Every required task except the first is completed; the gate stays shut until the last
        // one is done.
        foreach (var id in gate.Requires.Skip(1)) q.Complete(id);
        Assert.False(q.IsUnlocked("graduation"));
        q.Complete(gate.Requires[0]);
        Assert.True(q.IsUnlocked("graduation"));
    }
}
