using WelneLia.Core.Health;
using WelneLia.Core.Finance;

namespace WelneLia.Core.State;

/// <summary>What using a home interactable does: how long it takes and the payoff.</summary>
/// <param name="Seconds">Real seconds the action takes.</param>
/// <param name="Hunger">Hunger change on completion (positive fills).</param>
/// <param name="Sleep">Sleep change on completion (negative drains).</param>
/// <param name="Hygiene">Hygiene change on completion (negative drains).</param>
/// <param name="Mood">Flat mood change on completion.</param>
/// <param name="Cost">What it costs in cash (e.g. food); cannot be done if you can't afford it.</param>
/// <param name="QuestEvent">Event fired into quest tracking on completion, or null.</param>
/// <param name="Done">Flavor line shown when it completes.</param>
public sealed record UseAction(string Label, double Seconds,
    double Hunger = 0, double Sleep = 0, double Hygiene = 0, double Mood = 0,
    double Cost = 0, string? QuestEvent = null, string Done = "", double MinSleepRequired = 0, bool IsFood = false)
{
    /// <summary>Why this can't be done right now, or null if it can.</summary>
    public string? Blocker(SaveModel save)
    {
        // Cost is checked before sleep, so a player who is both broke and tired sees only the
        // shortfall message.
        if (!Payments.CanAfford(save, Cost)) return $"{Payments.ShortfallText(save, Cost)}.";
        // The sleep threshold is strict: Sleep exactly equal to MinSleepRequired is allowed.
        if (save.Sleep < MinSleepRequired) return "You're too tired for that. Get some sleep first.";
        return null;
    }
}

public static class HomeActions
{
    /// <summary>Built-in home interaction catalog keyed by item key.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, UseAction> ByKey =
        new System.Collections.Generic.Dictionary<string, UseAction>
        {
            ["oven_old"]    = new("Cooking...",   6, Hunger: 90, Sleep: 0,  Hygiene: 0,  Mood: 8,   Cost: 12,
                QuestEvent: "cooked", Done: "Cooked a proper meal (-$12)", IsFood: true),
            ["study_desk"]  = new("Studying...",  6, Hunger: -5, Sleep: -8, Hygiene: 0,  Mood: -2, Cost: 0, QuestEvent: "studied", Done: "Finished a study session", MinSleepRequired: 15),
            ["Tv_wood"]     = new("Watching TV...", 5, Hunger: -3, Sleep: 0, Hygiene: 0,  Mood: 0,  Cost: 0, QuestEvent: "watched_tv", Done: "That was a good show"),
            ["sofa_plush_single"] = new("Relaxing...", 5, Hunger: 0, Sleep: 6, Hygiene: 0, Mood: 0, Cost: 0, QuestEvent: "relaxed", Done: "Nice and relaxing"),
            ["sofa_plush_double"] = new("Relaxing...", 5, Hunger: 0, Sleep: 6, Hygiene: 0, Mood: 0, Cost: 0, QuestEvent: "relaxed", Done: "Nice and relaxing"),
        };

    /// <summary>Looks up an interactable's handler; false if the item has no special function (inert).</summary>
    public static bool TryGet(string key, out UseAction action) => ByKey.TryGetValue(key, out action!);

    /// <summary>Applies a finished use: charges, meters, mood (flat + item bonus).</summary>
    public static void Apply(SaveModel save, string itemKey, UseAction action)
    {
        // Each meter is clamped to 0..100 independently; a sofa use at Sleep 97 ends at 100, not
        // 103.
        save.Hunger = System.Math.Clamp(save.Hunger + action.Hunger, 0, 100);
        // Food also feeds health at 45% of the hunger gain: the oven's 90 hunger passes 40.5.
        if (action.IsFood && action.Hunger > 0) HealthService.Eat(save, action.Hunger * 0.45);
        save.Sleep = System.Math.Clamp(save.Sleep + action.Sleep, 0, 100);
        save.Hygiene = System.Math.Clamp(save.Hygiene + action.Hygiene, 0, 100);
        // Charge runs even at zero cost; affordability is checked beforehand by Blocker, not here.
        Payments.Charge(save, action.Cost, "Home cooking", "Food");
        if (action.IsFood && action.Cost > 0) BudgetCalculator.RecordFoodSpend(save, action.Cost);

        // Mood combines the action's flat value with the matching build item's MoodBoost; an item
        // missing from the catalog, or no catalog at all, adds 0.
        double itemMood = (BuildCatalog.Items is { } items && TryItemMood(items, itemKey, out double m)) ? m : 0;
        // Mood is applied last, after meters and cash, in a single adjustment.
        NeedsSystem.AdjustMood(save, action.Mood + itemMood);
    }

    private static bool TryItemMood(System.Collections.Generic.IReadOnlyList<BuildItem> items, string key, out double mood)
    {
        foreach (var item in items)
            if (item.Key == key) { mood = item.Effect?.MoodBoost ?? 0; return true; }
        mood = 0;
        return false;
    }
}
