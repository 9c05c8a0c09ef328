namespace WelneLia.Core.Jobs;

/// <summary>One thing a job asks of the player on one shift. Every kind is a subclass.</summary>
public abstract record WorkTask(string Title, string Prompt, string Lesson)
{
    /// <summary>Seconds before the task counts as missed.</summary>
    public double TimeLimit { get; init; } = 30;

    /// <summary>The customer involved, if any.</summary>
    public string? Customer { get; set; }
}
