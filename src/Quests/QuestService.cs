/*
 * Runs quest progression. A catalogue of lines, tasks and gates is loaded from JSON or set
 * directly, and its tasks are indexed by id. Each task's status is derived on demand from the
 * progress records and counters in GameState.Instance.Save.Quests, compared against the save's day
 * count. Report, Complete and Evaluate move tasks forward, while Fail moves them back or into a
 * cooldown. Evaluate repeats passes until nothing changes, starting processing waits and finishing
 * tasks. Pass conditions read counters or, through a dotted reflection path, public properties of
 * the save.
 */
using System.Reflection;
using System.Text.Json;
using WelneLia.Core.State;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Quests;

/// <summary>The quest engine. Definitions come from quests.json or a catalogue handed in directly;
/// progress lives in the save's Quests block.</summary>
public sealed class QuestService
{
    /// <summary>
    /// All state it reads lives on the global save, so progress follows whichever save GameState
    /// holds.
    /// </summary>
    public static QuestService Instance { get; } = new();
    public const string CatalogPath = "Content/Quests/quests.json";

    private QuestCatalog _catalog = new();
    private Dictionary<string, QuestTaskDef> _tasksById = new();
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public IReadOnlyList<QuestLineDef> Lines => _catalog.Lines;
    public IReadOnlyList<QuestTaskDef> Tasks => _catalog.Tasks;
    public IReadOnlyList<GateDef> Gates => _catalog.Gates;

    /// <summary>Fired when a task is first completed, for a celebration.</summary>
    public event Action<QuestTaskDef>? TaskCompleted;

    /// <summary>
    /// Read on every access rather than cached, so a swapped-in save is picked up at once.
    /// </summary>
    private QuestState State => GameState.Instance.Save.Quests;
    /// <summary>
    /// Save.Days is the clock that every cooldown and processing comparison below uses.
    /// </summary>
    private int Today => GameState.Instance.Save.Days;

    public void LoadFromStream(Stream stream)
    {
        // A JSON null document yields an empty catalogue rather than null.
        var catalog = JsonSerializer.Deserialize<QuestCatalog>(stream, Json) ?? new QuestCatalog();
        SetCatalog(catalog);
    }

    /// <summary>Swaps in a catalogue directly, without reading quests.json.</summary>
    public void SetCatalog(QuestCatalog catalog)
    {
        _catalog = catalog;
        // Task ids must be unique: ToDictionary throws on a duplicate.
        _tasksById = catalog.Tasks.ToDictionary(t => t.Id);
    }

    public void LoadFromContent()
    {
        using var stream = TitleContainer.OpenStream(CatalogPath);
        LoadFromStream(stream);
    }

    public QuestTaskDef? GetTask(string id) => _tasksById.GetValueOrDefault(id);
    public IEnumerable<QuestTaskDef> TasksInLine(string lineId) => _catalog.Tasks.Where(t => t.Line == lineId);

    public QuestStatus GetStatus(string taskId)
    {
        if (!_tasksById.TryGetValue(taskId, out var task))
        {
            // Ids missing from the catalogue read as Locked, so they never show as active.
            return QuestStatus.Locked;
        }

        var p = State.Tasks.GetValueOrDefault(taskId);
        // Checked first, so a completed task reads Completed regardless of its prerequisites.
        if (p?.Completed == true)
        {
            return QuestStatus.Completed;
        }
        if (!task.Requires.All(IsCompleted))
        {
            return QuestStatus.Locked;
        }
        // Example: Fail on day 5 with a 2-day cooldown sets the retry day to 7, so days 5 and 6
        // read Cooldown and day 7 reads Active.
        if (p?.RetryAvailableOnDay is { } retryDay && Today < retryDay)
        {
            return QuestStatus.Cooldown;
        }
        if (p?.ConditionMetOnDay is not null)
        {
            return QuestStatus.Processing;
        }
        return QuestStatus.Active;
    }

    public bool IsCompleted(string taskId) => State.Tasks.GetValueOrDefault(taskId)?.Completed ?? false;

    /// <summary>How many days are left in a processing window, for the task list.</summary>
    public int ProcessingDaysLeft(string taskId)
    {
        var task = GetTask(taskId);
        if (task is null || State.Tasks.GetValueOrDefault(taskId)?.ConditionMetOnDay is not { } met)
        {
            return 0;
        }
        // Met on day 10 with ProcessingDays 3, on day 11 this gives 2; it never drops below 0.
        return Math.Max(0, met + task.ProcessingDays - Today);
    }

    /// <summary>(Done, Total) for a line - drives the per-step progress boxes.</summary>
    public (int Done, int Total) LineProgress(string lineId)
    {
        var tasks = TasksInLine(lineId).ToList();
        return (tasks.Count(t => IsCompleted(t.Id)), tasks.Count);
    }

    /// <summary>Tasks currently worth showing: active or processing.</summary>
    public IEnumerable<QuestTaskDef> ActiveTasks() => _catalog.Tasks.Where(t =>
    {
        // Statuses are computed when the caller iterates, not when ActiveTasks is called.
        var s = GetStatus(t.Id);
        return s is QuestStatus.Active or QuestStatus.Processing;
    });

    public bool IsUnlocked(string gateId)
    {
        var gate = _catalog.Gates.FirstOrDefault(g => g.Id == gateId);
        // An unknown gate id stays locked; a gate with no requirements is unlocked.
        return gate is not null && gate.Requires.All(IsCompleted);
    }

    // ----- reporting -----------------------------------------------------

    /// <summary>Adds to a counter and re-evaluates.</summary>
    public void Report(string eventKey, double amount = 1)
    {
        var counters = State.Counters;
        // A counter not yet present starts at 0.
        counters[eventKey] = counters.GetValueOrDefault(eventKey) + amount;
        Evaluate();
    }

    /// <summary>Records a failed attempt and applies the given retry cooldown.</summary>
    public void Fail(string taskId, int cooldownDays = 0)
    {
        var status = GetStatus(taskId);
        if (status is QuestStatus.Locked or QuestStatus.Completed)
        {
            return;
        }
        var p = Progress(taskId);
        p.Failures++;
        // This method does not run Evaluate. Clearing the day sends a Processing task back, and
        // with no cooldown the task is Active at once and can pass again on the next Evaluate.
        p.ConditionMetOnDay = null;
        p.RetryAvailableOnDay = cooldownDays > 0 ? Today + cooldownDays : null;
    }

    /// <summary>Marks a task done outright.</summary>
    public void Complete(string taskId)
    {
        var status = GetStatus(taskId);
        // Cooldown and Processing are not excluded, so Complete also finishes a task in either
        // state.
        if (status is QuestStatus.Locked or QuestStatus.Completed)
        {
            return;
        }
        FinishTask(taskId);
        // Lets tasks that required this one start or finish in the same call.
        Evaluate();
    }

    /// <summary>Records that the player asked for help and returns the hint text to show.</summary>
    public string UseHint(string taskId)
    {
        // Creates a progress entry even for an id outside the catalogue; an unknown id returns an
        // empty hint.
        Progress(taskId).HintUsed = true;
        return GetTask(taskId)?.Hint ?? "";
    }

    public void Evaluate()
    {
        bool changed;
        do
        {
            changed = false;
            foreach (var task in _catalog.Tasks)
            {
                var status = GetStatus(task.Id);
                if (status is QuestStatus.Locked or QuestStatus.Completed or QuestStatus.Cooldown)
                {
                    continue;
                }
                var p = Progress(task.Id);
                switch (status)
                {
                    // A task with no Pass condition stays Active until Complete is called.
                    case QuestStatus.Active when task.Pass is not null && IsSatisfied(task.Pass):
                        if (task.ProcessingDays > 0)
                        {
                            // Only the start day is stored; the Processing branch finishes the
                            // task on a later Evaluate once the days have passed.
                            p.ConditionMetOnDay = Today; // start the wait
                            changed = true;
                        }
                        else
                        {
                            FinishTask(task.Id);
                            changed = true;
                        }
                        break;
                    case QuestStatus.Processing:
                        // Example: a task met on day 10 with ProcessingDays 3 finishes once Today
                        // is 13. A wait started in this same call cannot finish here, so the loop
                        // still ends.
                        if (Today >= p.ConditionMetOnDay!.Value + task.ProcessingDays)
                        {
                            FinishTask(task.Id);
                            changed = true;
                        }
                        break;
                }
            }
        } while (changed); // a finished task can unlock another whose condition is already met
    }

    // ----- internals ------------------------------------------------------

    private TaskProgress Progress(string taskId)
    {
        if (!State.Tasks.TryGetValue(taskId, out var p))
        {
            // Entries are created lazily; read-only paths use GetValueOrDefault and never add
            // them.
            State.Tasks[taskId] = p = new TaskProgress();
        }
        return p;
    }

    private void FinishTask(string taskId)
    {
        var p = Progress(taskId);
        p.Completed = true;
        p.CompletedOnDay = Today;
        if (_tasksById.TryGetValue(taskId, out var task))
        {
            // Fires inside Evaluate's loop, before the remaining tasks are rechecked.
            TaskCompleted?.Invoke(task);
        }
    }

    /// <summary>
    /// Kinds match exactly, and an unknown kind never passes. "flag" needs a bool property that is
    /// true. "stat" needs a separate arm for each numeric type because the value arrives boxed;
    /// other types and missing paths fail.
    /// </summary>
    private bool IsSatisfied(QuestCondition c) => c.Kind switch
    {
        "counter" => State.Counters.GetValueOrDefault(c.Key) >= c.Value,
        "flag" => ReadSaveProperty(c.Key) is bool b && b,
        "stat" => ReadSaveProperty(c.Key) switch
        {
            int i => i >= c.Value,
            double d => d >= c.Value,
            long l => l >= c.Value,
            decimal m => m >= (decimal)c.Value,
            float f => f >= c.Value,
            _ => false,
        },
        _ => false,
    };

    /// <summary>Dotted path into the save, "Personas.Steam" style. Keeps quests.json generic.</summary>
    private static object? ReadSaveProperty(string name)
    {
        // Example: "Personas.Steam" reads Save.Personas, then Steam on that object.
        object? node = GameState.Instance.Save;
        foreach (var part in name.Split('.'))
        {
            if (node is null)
            {
                return null;
            }
            // Names match public instance properties exactly; an unknown name yields null, which
            // ends the walk on the next part.
            node = node.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance)?.GetValue(node);
        }
        return node;
    }
}
