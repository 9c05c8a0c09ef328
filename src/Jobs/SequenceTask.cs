namespace WelneLia.Core.Jobs;

/// <summary>What a sequence strip is drawn as: a shelf of slots, a bag, a burger on a plate, a cup, or a display plan.</summary>
public enum SequenceStyle { Shelf, Bag, Burger, Cup, Display }

/// <summary>Drop the items in ascending rank.</summary>
/// <param name="Ranks">per item, the order it belongs in; smaller comes first</param>
public sealed record SequenceTask(string Title, string Prompt,
    string[] Items, int[] Ranks, string Lesson) : WorkTask(Title, Prompt, Lesson)
{
    /// <summary>One per item; optional.</summary>
    public string[]? Sprites { get; init; }

    /// <summary>What the strip means.</summary>
    public SequenceStyle Style { get; init; } = SequenceStyle.Shelf;

    public bool Conveyor { get; init; }

    public string[]? SlotLabels { get; init; }

    /// <summary>Fraction of item pairs in the right relative order. A full sort
    /// is a pile of smaller decisions, and getting most of them right still
    /// counts for something.</summary>
    public double Score(IReadOnlyList<int> pickedItemIndexes)
    {
        int n = pickedItemIndexes.Count, total = 0, right = 0;
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                // Pairs with tied ranks are skipped, so they count neither right nor wrong.
                if (Ranks[pickedItemIndexes[i]] != Ranks[pickedItemIndexes[j]])
                {
                    total++;
                    if (Ranks[pickedItemIndexes[i]] < Ranks[pickedItemIndexes[j]]) right++;
                }
            }
        // With no pair of differing ranks (empty, one item, all ties) the order is perfect.
        // Example: picked ranks 1,3,2 give pairs 1<3 right, 1<2 right, 3>2 wrong, so 2/3.
        return total == 0 ? 1.0 : (double)right / total;
    }

    /// <summary>Scores what the player actually built: a short shelf scores on
    /// what it holds, scaled by how much of the full set it holds.</summary>
    /// <param name="placed">the item index in each slot so far</param>
    public double ScoreWithMissing(IReadOnlyList<int> placed)
    {
        // Empty returns 0 rather than Score's 1 for no pairs. Example: 3 of 6 items placed in
        // perfect order score 1*3/6 = 0.5.
        if (placed.Count == 0) return 0;
        // A short shelf scores on what it holds, by how far through it is.
        return Score(placed) * placed.Count / Items.Length;
    }
}
