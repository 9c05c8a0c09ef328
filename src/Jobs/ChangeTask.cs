namespace WelneLia.Core.Jobs;

/// <summary>Make change for a sale, exactly.</summary>
/// <param name="PaidCents">what the customer hands over</param>
public sealed record ChangeTask(string Title, string Prompt,
    int OwedCents, int PaidCents, string Lesson) : WorkTask(Title, Prompt, Lesson)
{
    /// <summary>The exact change owed back to the customer.</summary>
    public int ChangeCents => PaidCents - OwedCents;

    /// <summary>
    /// If PaidCents is below OwedCents, ChangeCents is negative, and only that same negative amount
    /// scores 1.
    /// </summary>
    public double Score(int builtCents)
    {
        // The exact change and nothing else: anything off the number is 0.
        return builtCents == ChangeCents ? 1.0 : 0;
    }
}
