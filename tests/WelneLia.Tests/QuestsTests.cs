using WelneLia.Core.Quests;
using WelneLia.Core.State;
using Xunit;

namespace WelneLia.Tests;

/// <summary>
/// The quest engine over the shipped quests.json, as WelneLiaHost loads it. The journal screen needs a
/// graphics device for its font, so the journal is checked through the QuestService calls it draws from.
/// </summary>
public class QuestsTests
{
    private static QuestService Fresh()
    {
        GameState.Instance.ResetToNewGame();
        QuestService.Instance.LoadFromContent();
        return QuestService.Instance;
    }

    [Fact]
    public void ReportedProgressCompletesTaskAndUnlocksTheNext()
    {
        var q = Fresh();
        Assert.Equal(QuestStatus.Active, q.GetStatus("school_enrol"));
        Assert.Equal(QuestStatus.Locked, q.GetStatus("school_homework"));

        q.Report("school_enrolled");
        Assert.Equal(QuestStatus.Completed, q.GetStatus("school_enrol"));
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
        Assert.Equal(QuestStatus.Processing, q.GetStatus("bank_direct_deposit"));
        Assert.Equal(2, q.ProcessingDaysLeft("bank_direct_deposit"));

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
        Assert.True(q.Lines.Count > 1);
        Assert.All(q.Lines, l => Assert.NotEmpty(q.TasksInLine(l.Id)));
        q.Report("budget_opened");
        Assert.Equal((1, 4), q.LineProgress("budget"));
        Assert.Equal(new[] { QuestStatus.Completed, QuestStatus.Active, QuestStatus.Active, QuestStatus.Locked },
            q.TasksInLine("budget").Select(t => q.GetStatus(t.Id)));
        Assert.Equal(q.GetTask("budget_plan")!.Hint, q.UseHint("budget_plan"));
    }

    [Fact]
    public void FailedTaskWaitsOutItsCooldownEvenWithTheCountMet()
    {
        var q = Fresh();
        var save = GameState.Instance.Save;
        q.Fail("job_apply", 2);
        q.Report("job_applied");
        Assert.Equal(QuestStatus.Cooldown, q.GetStatus("job_apply"));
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
        save.School.PlanChosen = "work";
        q.Report("opened_checking"); // counts up, but bank_checking still waits on bank_visit
        save.Finance.ScamsPassed = 2;
        q.Evaluate();
        Assert.True(q.IsCompleted("college_plan"));
        Assert.False(q.IsCompleted("bank_scams"));
        q.Report("visited_bank");
        Assert.True(q.IsCompleted("bank_scams"));
    }

    [Fact]
    public void GraduationGateOpensOnlyWhenEveryRequiredTaskIsDone()
    {
        var q = Fresh();
        var gate = q.Gates.Single(g => g.Id == "graduation");
        q.Complete("bank_checking"); // locked behind bank_visit: ignored
        Assert.False(q.IsCompleted("bank_checking"));
        foreach (var key in new[] { "school_enrolled", "visited_bank", "budget_opened" }) q.Report(key);
        foreach (var id in gate.Requires.Skip(1)) q.Complete(id);
        Assert.False(q.IsUnlocked("graduation"));
        q.Complete(gate.Requires[0]);
        Assert.True(q.IsUnlocked("graduation"));
    }

    [Fact]
    public void CatalogWithADuplicateIdIsRejectedWhole()
    {
        var q = Fresh();
        var lines = q.Lines.Count;
        var dup = new QuestCatalog { Tasks = { new QuestTaskDef { Id = "x" }, new QuestTaskDef { Id = "x" } } };
        Assert.Throws<ArgumentException>(() => q.SetCatalog(dup));
        Assert.Equal(lines, q.Lines.Count);
        Assert.NotNull(q.GetTask("school_enrol"));
    }
}
