/*
 * Tracks savings goals as claims on the one savings account balance, not as separate money. A goal
 * is created once per preset id, and Contribute moves cash or checking money into savings through
 * Bank before it raises the goal's Saved and the month's saved total. Check marks a goal reached
 * and posts a notice once. RunAutoSave sends each open goal's payday amount through Contribute.
 * Closing a goal drops the claim, and its money becomes free savings again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>A savings goal with a progress bar.</summary>
public sealed class SavingsGoal
{
    /// <summary>
    /// Copied from the preset id, and Add refuses a second goal with the same id, so each preset
    /// can back at most one goal.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Target { get; set; }
    /// <summary>
    /// Money already sitting in the savings balance, so Free subtracts the sum of Saved across all
    /// goals.
    /// </summary>
    public decimal Saved { get; set; }
    /// <summary>Moved to savings on every payday. Zero turns it off.</summary>
    public decimal AutoPerPayday { get; set; }
    /// <summary>
    /// Set only by Check once Saved reaches Target; it blocks further contributions and auto-save
    /// for this goal.
    /// </summary>
    public bool Reached { get; set; }
}

/// <summary>
/// Add copies Id, Name and Target into the new goal; Why is not copied.
/// </summary>
public sealed record GoalPreset(string Id, string Name, decimal Target, string Why);

public static class GoalService
{
    public static readonly GoalPreset[] Presets =
    {
        new("emergency", "Emergency fund", 500m,
            "A cushion for the surprise bill: a broken phone, a medical copay, a missed shift."),
        new("car", "Car fund", 2000m,
            "A deposit for a car or a first set of repairs."),
        new("college", "College fund", 1500m,
            "Books, fees and a first semester deposit."),
    };

    /// <summary>
    /// Money in savings not already claimed by a goal.
    /// </summary>
    public static decimal Free(FinanceState f)
    {
        var sav = f.Savings;
        if (sav == null) return 0m;
        // Reached goals still count as claimed until they are closed.
        decimal claimed = f.Goals.Sum(g => g.Saved);
        // Clamped so claims above the balance never give a negative result: a balance of 300 with
        // goals holding 200 and 150 gives 0, not -50.
        return Math.Max(0m, sav.Balance - claimed);
    }

    public static BankResult Add(SaveModel save, GoalPreset preset)
    {
        var f = save.Finance;
        if (f.Savings == null) return BankResult.Fail("Open a savings account first: goals are kept there.");
        if (f.Goals.Any(g => g.Id == preset.Id)) return BankResult.Fail("You already have that goal.");
        f.Goals.Add(new SavingsGoal { Id = preset.Id, Name = preset.Name, Target = preset.Target });
        FinanceEvents.Raise("goal_created");
        return BankResult.Success($"New goal: {preset.Name}, {Money.Format(preset.Target)}.");
    }

    /// <summary>Move money from checking or cash into a goal.</summary>
    public static BankResult Contribute(SaveModel save, SavingsGoal goal, decimal amount, bool fromCash)
    {
        var f = save.Finance;
        var sav = f.Savings;
        if (sav == null) return BankResult.Fail("Open a savings account first.");
        // Rounding comes before the zero check, so an amount that rounds to zero is rejected.
        amount = Money.Round(amount);
        if (amount <= 0m) return BankResult.Fail("Choose an amount above zero.");
        if (goal.Reached) return BankResult.Fail("That goal is already reached.");
        // Capped at what the goal still needs: a target of 500 with 450 saved turns a request for
        // 100 into a move of 50.
        amount = Math.Min(amount, goal.Target - goal.Saved);

        BankResult r;
        if (fromCash)
        {
            r = Bank.DepositCash(save, sav, amount);
        }
        else
        {
            var checking = f.Checking;
            if (checking == null) return BankResult.Fail("You need a checking account to move money from.");
            r = Bank.Transfer(save, checking, sav, amount);
        }
        // A failed deposit or transfer returns before the goal is touched, so Saved only grows
        // when the bank move succeeded.
        if (!r.Ok) return r;

        goal.Saved += amount;
        f.MonthSaved += amount;
        // A reached goal returns the success message from Check in place of the usual progress
        // message.
        var done = Check(save, goal);
        if (done != null) return done.Value;
        return BankResult.Success($"Set aside {Money.Format(amount)} for {goal.Name}: {Money.Format(goal.Saved)} of {Money.Format(goal.Target)}.");
    }

    private static BankResult? Check(SaveModel save, SavingsGoal goal)
    {
        // The Reached test makes this fire once per goal, so the notice and event are not
        // repeated.
        if (goal.Saved < goal.Target || goal.Reached) return null;
        goal.Reached = true;
        NotificationCenter.Post(save, NotificationKind.Info, "Goal reached: " + goal.Name,
            $"You saved {Money.Format(goal.Target)} for your {goal.Name.ToLowerInvariant()}. The money is still in your savings account: you can keep it there or close the goal and spend it.");
        FinanceEvents.Raise("goal_reached");
        return BankResult.Success($"Goal reached: {goal.Name}! {Money.Format(goal.Target)} saved.");
    }

    /// <summary>Close a goal; the money stays in savings.</summary>
    public static BankResult Close(SaveModel save, SavingsGoal goal)
    {
        // Only the claim is removed; the savings balance is unchanged, so Free grows by this
        // goal's Saved.
        save.Finance.Goals.Remove(goal);
        return BankResult.Success($"Closed {goal.Name}. The {Money.Format(goal.Saved)} stays in savings and can be used.");
    }

    /// <summary>
    /// A negative amount is stored as zero, which turns auto-save off.
    /// </summary>
    public static void SetAuto(SavingsGoal goal, decimal perPayday)
        => goal.AutoPerPayday = Math.Max(0m, perPayday);

    /// <summary>
    /// The "pay yourself first" tag. Runs on payday: each open goal's per-payday
    /// amount is moved from checking before the player has a chance to spend it.
    /// </summary>
    public static void RunAutoSave(SaveModel save)
    {
        var f = save.Finance;
        if (f.Checking == null || f.Savings == null) return;
        foreach (var g in f.Goals.Where(g => !g.Reached && g.AutoPerPayday > 0m).ToList())
        {
            // A goal with 40 per payday and 25 left to reach its target moves 25.
            decimal amount = Math.Min(g.AutoPerPayday, g.Target - g.Saved);
            // The checking balance is checked up front, so a shortfall posts a notice here and the
            // goal is skipped.
            if (amount <= 0m || f.Checking.Balance < amount)
            {
                NotificationCenter.Post(save, NotificationKind.Info, "Auto-save skipped: " + g.Name,
                    $"There was not enough in checking to move {Money.Format(amount)} to {g.Name} this payday.");
                continue;
            }
            Contribute(save, g, amount, fromCash: false);
        }
    }
}
