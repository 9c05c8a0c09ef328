using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>One unpredictable bill: what happened, and what it costs before cover.</summary>
public sealed record LifeEvent(LifeEventKind Kind, string Title, string What, decimal Cost);

/// <summary>
/// The surprise bills that insurance is meant to absorb. They fall roughly once a month, picked
/// from what the player actually needs cover for, and each comes with a bill the player can pay.
/// </summary>
public static class LifeEvents
{
    public static readonly LifeEvent[] All =
    {
        new(LifeEventKind.Medical, "A sprained ankle", "You twisted your ankle and went to urgent care for an X-ray and a brace.", 900),
        new(LifeEventKind.CarDamage, "A fender bender", "Someone backed into your parked car. The repair estimate is in.", 1200),
        new(LifeEventKind.HomeDamage, "A burst pipe", "A pipe burst under the sink and soaked the floor and some of your things.", 600),
    };

    /// <summary>What, if anything, happens this month: about one month in two, and never one the player could not be hurt by.</summary>
    public static LifeEvent? Pick(SaveModel save, int day)
    {
        // The seed comes from the day, so the same day always gives the same draw, and reloading
        // cannot reroll the outcome.
        var random = new Random(day * 7919 + 13);
        // Roughly half of months have no event.
        if (random.NextDouble() > 0.5) return null;

        // Car damage is left out when the player owns no car. Medical and home events stay in, so
        // the pool is never empty.
        var pool = All.Where(e => e.Kind != LifeEventKind.CarDamage || save.Finance.Cars.Count > 0).ToArray();
        return pool[random.Next(pool.Length)];
    }

    public static void Happen(SaveModel save, LifeEvent e, int day)
    {
        var f = save.Finance;
        decimal owed;
        string coverage;
        switch (e.Kind)
        {
            case LifeEventKind.Medical:
            {
                var policy = InsuranceService.Policy(f, InsuranceKind.Health);
                owed = InsuranceService.PatientShare(save, policy, e.Cost);
                coverage = policy == null
                    ? "You have no health insurance, so you pay the whole bill."
                    : $"Your {InsuranceService.PlanOf(policy.PlanId)!.Name} covered part of it: you pay {Money.Format(owed)} of {Money.Format(e.Cost)}.";
                break;
            }
            case LifeEventKind.CarDamage:
            {
                var plan = InsuranceService.ActivePlan(f, InsuranceKind.Auto);
                if (plan is { CoversOwnVehicle: true })
                {
                    // Full coverage charges the flat deductible whatever the repair costs.
                    // Liability-only and no cover fall through to the full cost.
                    owed = plan.Deductible;
                    coverage = $"Your full coverage pays the repair. You pay the {Money.Format(plan.Deductible)} deductible.";
                }
                else
                {
                    owed = e.Cost;
                    coverage = plan == null
                        ? "You have no auto insurance, so you pay the whole repair."
                        : "Liability only does not pay for your own car, so you pay the whole repair.";
                }
                break;
            }
            // Every kind other than Medical and CarDamage is handled as home damage under renters
            // cover.
            default:
            {
                var plan = InsuranceService.ActivePlan(f, InsuranceKind.Renters);
                if (plan != null)
                {
                    owed = plan.Deductible;
                    coverage = $"Your renters insurance covers it. You pay the {Money.Format(plan.Deductible)} deductible.";
                }
                else
                {
                    owed = e.Cost;
                    coverage = "You have no renters insurance, so you pay for it all yourself.";
                }
                break;
            }
        }

        var department = e.Kind == LifeEventKind.Medical ? "Health" : "Other";
        // The bill id comes from the day, so there is one event bill per day. It is due in 7 days
        // and uses 336 as its repeat interval.
        BillService.AddBill(save, "bill_event_" + day, e.Title, owed, day + 7, 336, false, null, department, true);
        NotificationCenter.Post(save, NotificationKind.Bill, "Surprise expense: " + e.Title,
            $"{e.What} The cost was {Money.Format(e.Cost)}. {coverage} The bill of {Money.Format(owed)} is due in 7 days: pay it in the Budget app.");
        FinanceEvents.Raise("life_event");
    }

    /// <summary>Each month: a lapsed driver is fined, and one surprise expense may fall.</summary>
    public static void ProcessMonthEnd(SaveModel save, int day)
    {
        // The fine and surprise expenses start only after the first 56 days.
        if (save.Days < 56) return;
        var f = save.Finance;

        // Driving a car with no auto insurance at all is a fine.
        if (f.Cars.Count > 0 && InsuranceService.Policy(f, InsuranceKind.Auto) == null)
        {
            const decimal fine = InsuranceService.UninsuredFine;
            Budgeting.RecordSpend(save, fine, "Fees");
            // The fine comes straight out of the wallet, with no bill, and can take the wallet
            // below zero.
            save.Wallet -= (double)fine;
            NotificationCenter.Post(save, NotificationKind.Bill, "Fine: driving without insurance",
                $"You own a car without auto insurance. A fine of {Money.Format(fine)} was taken. Get a policy in Loans and insurance.");
        }

        var pickedEvent = Pick(save, day);
        if (pickedEvent != null) Happen(save, pickedEvent, day);
    }
}
