namespace WelneLia.Core.State;

/// <summary>How far a need has fallen: Low is a warning, Empty is urgent.</summary>
public enum NeedLevel
{
    Low,
    Empty,
}

/// <summary>One need that wants attention, with the line the HUD shows for it.</summary>
public sealed record NeedWarning(NeedLevel Level, string Text);

/// <summary>
/// The player's needs (hunger, sleep, hygiene, each 0..100, and mood): how they limit what the
/// player can do, and the warnings the HUD shows when they run low.
/// </summary>
public static class NeedsSystem
{
    public const double LowThreshold = 25;
    public const double EmptyThreshold = 5;

    /// <summary>A need at or above this level no longer holds the player back.</summary>
    public const double ComfortableLevel = 50;

    public static void AdjustMood(SaveModel save, double delta) => save.Mood = Math.Clamp(save.Mood + delta, 0, 100);

    /// <summary>
    /// How well the player can work, from 0 (exhausted, starving and miserable) to 1 (rested,
    /// fed and happy): hunger and sleep weigh 40% each and mood 20%, each full from
    /// <see cref="ComfortableLevel"/> up.
    /// </summary>
    public static double PerformanceMultiplier(SaveModel save)
    {
        static double Part(double value) => Math.Clamp(value / ComfortableLevel, 0, 1);
        return 0.4 * Part(save.Hunger) + 0.4 * Part(save.Sleep) + 0.2 * Part(save.Mood);
    }

    /// <summary>The needs below <see cref="LowThreshold"/>, most urgent first.</summary>
    public static IEnumerable<NeedWarning> Warnings(SaveModel save)
    {
        var warnings = new List<NeedWarning>();
        void Check(double value, string low, string empty)
        {
            if (value <= EmptyThreshold) warnings.Add(new NeedWarning(NeedLevel.Empty, empty));
            else if (value < LowThreshold) warnings.Add(new NeedWarning(NeedLevel.Low, low));
        }
        Check(save.Hunger, "Hungry: eat something", "Starving! Eat now");
        Check(save.Sleep, "Tired: get some sleep", "Exhausted! Go to bed");
        Check(save.Hygiene, "Take a shower", "You really need a shower");
        Check(save.Mood, "Feeling low: do something fun", "Miserable: take a break");
        return warnings.OrderByDescending(w => w.Level);
    }
}
