namespace WelneLia.Core.Quests;

public enum QuestStatus
{
    Locked,
    Active,
    Processing,
    Cooldown,
    Completed,
}

/// <summary>The save's Quests block: reported event counters and per-task progress.</summary>
public sealed class QuestState
{
    public Dictionary<string, double> Counters { get; set; } = new();
    public Dictionary<string, TaskProgress> Tasks { get; set; } = new();
}

/// <summary>Progress of one task, by save day.</summary>
public sealed class TaskProgress
{
    public bool Completed { get; set; }
    public int? CompletedOnDay { get; set; }
    /// <summary>The day the Pass condition was met; set while a processing window runs.</summary>
    public int? ConditionMetOnDay { get; set; }
    /// <summary>The day a failed task may be tried again.</summary>
    public int? RetryAvailableOnDay { get; set; }
    public int Failures { get; set; }
    public bool HintUsed { get; set; }
}
