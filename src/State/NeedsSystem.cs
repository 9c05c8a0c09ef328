using WelneLia.Core.Health;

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
/// The player's needs (hunger, sleep, hygiene, each 0..100, and mood): how they fall as game time
/// passes, how they limit what the player can do, and the warnings the HUD shows when they run low.
/// Each screen that lets time pass keeps one and ticks it with the game minutes that went by.
/// </summary>
public sealed class NeedsSystem
{
    public const double HungerPerHour = 4;
    public const double SleepPerHour = 4;
    public const double HygienePerHour = 2.5;
    /// <summary>Mood lost per game hour for each need below <see cref="LowThreshold"/>.</summary>
    public const double MoodPerLowNeedPerHour = 1;

    /// <summary>A collapse sleeps this long and leaves sleep at <see cref="CollapseSleep"/>.</summary>
    public const double CollapseHours = 6;
    public const double CollapseSleep = 50;

    public const double LowThreshold = 25;
    public const double EmptyThreshold = 5;

    /// <summary>A need at or above this level no longer holds the player back.</summary>
    public const double ComfortableLevel = 50;

    /// <summary>Sleep has run out: the player collapses once nothing else is going on.</summary>
    public bool CollapseRequested { get; private set; }

    /// <summary>Hunger, sleep and hygiene fall over <paramref name="gameMinutes"/>; low needs wear the mood down.</summary>
    public void Tick(SaveModel save, double gameMinutes)
    {
        double hours = Math.Max(0, gameMinutes) / 60;
        int low = (save.Hunger < LowThreshold ? 1 : 0) + (save.Sleep < LowThreshold ? 1 : 0) + (save.Hygiene < LowThreshold ? 1 : 0);
        save.Hunger = Math.Max(0, save.Hunger - HungerPerHour * hours);
        save.Sleep = Math.Max(0, save.Sleep - SleepPerHour * hours);
        save.Hygiene = Math.Max(0, save.Hygiene - HygienePerHour * hours);
        if (low > 0) AdjustMood(save, -MoodPerLowNeedPerHour * low * hours);
        CollapseRequested = save.Sleep <= 0;
    }

    /// <summary>A bad night on the floor: sleep comes partly back, mood drops. Returns the hours slept.</summary>
    public double ApplyCollapse(SaveModel save)
    {
        CollapseRequested = false;
        save.Sleep = Math.Max(save.Sleep, CollapseSleep);
        AdjustMood(save, -10);
        return CollapseHours;
    }

    public static void AdjustMood(SaveModel save, double delta) => save.Mood = Math.Clamp(save.Mood + delta, 0, 100);

    /// <summary>
    /// How well the player can work, from 0 (exhausted, starving and miserable) to 1 (rested,
    /// fed and happy): hunger and sleep weigh 40% each and mood 20%, each full from
    /// <see cref="ComfortableLevel"/> up, less the penalty for being sick or injured.
    /// </summary>
    public static double PerformanceMultiplier(SaveModel save)
    {
        static double Part(double value) => Math.Clamp(value / ComfortableLevel, 0, 1);
        return (0.4 * Part(save.Hunger) + 0.4 * Part(save.Sleep) + 0.2 * Part(save.Mood)) * (1 - HealthService.SickPenalty(save));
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
