namespace WelneLia.Core.Quests;

/// <summary>What quests.json holds: the quest lines, their tasks and the gates built from them.</summary>
public sealed class QuestCatalog
{
    public List<QuestLineDef> Lines { get; set; } = new();
    public List<QuestTaskDef> Tasks { get; set; } = new();
    public List<GateDef> Gates { get; set; } = new();
}

/// <summary>A narrative quest line; its tasks name it by Id.</summary>
public sealed class QuestLineDef
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>One task of a quest line, as the journal shows it and the engine evaluates it.</summary>
public sealed class QuestTaskDef
{
    public string Id { get; set; } = "";
    /// <summary>The id of the line the task belongs to.</summary>
    public string Line { get; set; } = "";
    public string Title { get; set; } = "";
    public string Goal { get; set; } = "";
    public List<string> Steps { get; set; } = new();
    /// <summary>A short real-world line on why the task matters.</summary>
    public string Why { get; set; } = "";
    public string Hint { get; set; } = "";
    /// <summary>Task ids that must be completed before this one unlocks.</summary>
    public List<string> Requires { get; set; } = new();
    /// <summary>The condition that passes the task; null means it only finishes through Complete.</summary>
    public QuestCondition? Pass { get; set; }
    /// <summary>Days the task stays in Processing after its condition is met.</summary>
    public int ProcessingDays { get; set; }
}

/// <summary>"counter" (a reported event key), "flag" (a bool save path) or "stat" (a number save path) reaching Value.</summary>
public sealed class QuestCondition
{
    public string Kind { get; set; } = "counter";
    public string Key { get; set; } = "";
    public double Value { get; set; } = 1;
}

/// <summary>A named gate that opens once every required task is completed.</summary>
public sealed class GateDef
{
    public string Id { get; set; } = "";
    public List<string> Requires { get; set; } = new();
}
