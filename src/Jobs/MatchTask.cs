namespace WelneLia.Core.Jobs;

/// <summary>Sort each item into the group it belongs with. Picking the wrong
/// group costs.</summary>
/// <param name="Sprites">one per item, drawn on the item.</param>
public sealed record MatchTask(string Title, string Prompt,
    string[] Items, string[] Sprites, int[] TargetOf, string[] Targets, string Lesson) : WorkTask(Title, Prompt, Lesson)
{
    /// <summary>Per item, a tint laid over its sprite; optional.</summary>
    public (int R, int G, int B)[]? Tints { get; init; }

    /// <summary>Correct picks, minus half a point per mistake, divided by the
    /// item count and clamped to [0,1].</summary>
    public double Score(int correct, int mistakes)
        => Math.Clamp((correct - 0.5 * mistakes) / Items.Length, 0, 1);
}
