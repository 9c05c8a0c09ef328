using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// Insurance: a premium bill each month and, when something happens, a share of the loss.
/// </summary>
public static class InsuranceService
{
    /// <summary>Health: a young adult can stay on a parent's plan until 26.</summary>
    public const int ParentPlanAgeLimit = 26;

    public static InsurancePlan? PlanOf(string id) => Plans.FirstOrDefault(p => p.Id == id);

    /// <summary>The policy the player has for a kind of cover, if any.</summary>
    public static InsurancePolicy? Policy(FinanceState f, InsuranceKind kind) =>
        f.Policies.FirstOrDefault(p => p.Kind == kind && p.Active);

    public static InsurancePlan? ActivePlan(FinanceState f, InsuranceKind kind)
    {
        var policy = Policy(f, kind);
        return policy == null ? null : PlanOf(policy.PlanId);
    }

    /// <summary>What a plan costs per month, with the under-25 driver loading for auto.</summary>
    public static decimal PremiumFor(SaveModel save, InsurancePlan plan)
    {
        if (plan.Kind != InsuranceKind.Auto || save.Finance.PlayerAge >= 25) return plan.MonthlyPremium;
        // Auto premiums for drivers under 25 are multiplied by 1.4, so a 120 plan becomes 168
        // before rounding.
        return Money.Round(plan.MonthlyPremium * YoungDriverSurcharge);
    }

    /// <summary>Buys a plan, replacing any policy of the same kind. The first premium comes out now.</summary>
    public static BankResult Buy(SaveModel save, InsurancePlan plan)
    {
        var f = save.Finance;
        // The parent plan is refused from age 26 on, but an existing one is not dropped here when
        // the player turns 26.
        if (plan.Id == "health_parent" && f.PlayerAge >= ParentPlanAgeLimit)
            return BankResult.Fail("You are too old to stay on a parent's plan.");
        if (plan.Kind == InsuranceKind.Auto)
        {
            if (f.Cars.Count == 0) return BankResult.Fail("Auto insurance covers a car. Buy a car first.");
            var problem = Driving.DrivingService.LicenceProblem(save);
            if (problem != null) return BankResult.Fail("An insurer needs a valid driver's licence to cover you. " + problem);
        }
        var premium = PremiumFor(save, plan);

        var existing = Policy(f, plan.Kind);
        // At most one active policy per kind. The old one is dropped first so Policy() cannot find
        // two.
        if (existing != null) Drop(save, existing, silent: true);

        var policy = new InsurancePolicy
        {
            PlanId = plan.Id, Kind = plan.Kind, StartedDay = save.Days, Premium = premium,
            DeductibleYear = GameCalendar.Year(save.Days),
        };
        // Zero-premium plans such as the parent's plan get no bill, and their BillId stays unset.
        if (premium > 0)
        {
            // The bill first falls due 28 days out and repeats every 28 days.
            var bill = BillService.AddBill(save, "bill_ins_" + plan.Kind, plan.Name, premium, save.Days + GameCalendar.DaysPerMonth, GameCalendar.DaysPerMonth, false, null, "Bills", false);
            policy.BillId = bill.Id;
        }
        f.Policies.Add(policy);
        FinanceEvents.Raise("insurance_bought");
        return BankResult.Success($"You now have {plan.Name}: {(premium > 0 ? Money.Format(premium) + " a month." : "no premium.")}" +
                                  (plan.Kind == InsuranceKind.Auto && f.PlayerAge < 25 ? " Drivers under 25 pay more." : ""));
    }

    public static BankResult Drop(SaveModel save, InsurancePolicy policy, bool silent = false)
    {
        policy.Active = false;
        var bill = save.Finance.Bills.FirstOrDefault(b => b.Id == policy.BillId);
        // A bill that still has money owed stays active, so the player must still settle what is
        // outstanding.
        if (bill != null && bill.Owed <= 0) bill.Active = false;
        return silent ? BankResult.Success("") : BankResult.Success("Cover cancelled. You are paying for things yourself again.");
    }

    /// <summary>Driving without insurance is a fine, caught when the month closes.</summary>
    public static bool CanDrive(SaveModel save) =>
        save.Finance.Cars.Count > 0 && Policy(save.Finance, InsuranceKind.Auto) != null && Driving.DrivingService.MayDriveAlone(save);

    /// <summary>
    /// A clinic visit after insurance: at most the copay with health cover, the full price without.
    /// </summary>
    public static double ClinicCost(SaveModel save, double fullPrice)
    {
        var plan = ActivePlan(save.Finance, InsuranceKind.Health);
        if (plan == null) return fullPrice;
        // The copay caps the visit. A visit cheaper than the copay costs only its price.
        return Math.Min(fullPrice, (double)plan.Copay);
    }

    /// <summary>
    /// What the patient pays out of a bill. The deductible is met first, net of what this plan
    /// has already covered this plan-year; after that the member pays the coinsurance share.
    /// </summary>
    public static decimal PatientShare(SaveModel save, InsurancePolicy? policy, decimal total)
    {
        // With no cover, the patient pays the whole bill.
        if (policy == null) return total;
        var plan = PlanOf(policy.PlanId)!;
        var year = GameCalendar.Year(save.Days);
        // A policy carries its deductible progress for one calendar year only; the first claim in
        // a new year resets it, so the deductible is owed again every year.
        if (policy.DeductibleYear != year) { policy.DeductibleYear = year; policy.DeductibleMet = 0m; }

        // The deductible is met first. For example, on the basic plan (500 deductible, 20%
        // coinsurance) a 900 bill costs 500 + 400 × 0.20 = 580. A second 900 bill that year costs
        // 180.
        var left = Math.Max(0, plan.Deductible - policy.DeductibleMet);
        var atDeductible = Math.Min(total, left);
        // This mutates the policy, so each call counts as a claim. Calling it only to preview a
        // price would use up the deductible.
        policy.DeductibleMet += atDeductible;
        return Money.Round(atDeductible + (total - atDeductible) * plan.Coinsurance);
    }

    public const decimal YoungDriverSurcharge = 1.4m;
    public const decimal UninsuredFine = 150m;

    public static readonly InsurancePlan[] Plans =
    {
        new("health_parent", InsuranceKind.Health, "Parent's plan",
            "You can stay on a parent's health plan until you are 26. No premium for you, a higher copay.",
            0, 500, 30, 0.30m, false),
        new("health_basic", InsuranceKind.Health, "Basic health plan",
            "A low premium, a high deductible: you pay the first $500 of care each year, then share the rest.",
            45, 500, 20, 0.20m, false),
        new("health_plus", InsuranceKind.Health, "Plus health plan",
            "A higher premium for a low deductible and small copays. Better if you expect to see a doctor often.",
            110, 100, 10, 0.10m, false),
        new("auto_liability", InsuranceKind.Auto, "Liability only",
            "The legal minimum. It pays for damage you cause to others, not for your own car.",
            55, 0, 0, 0, false),
        new("auto_full", InsuranceKind.Auto, "Full coverage",
            "Liability plus repairs to your own car after a crash or damage, minus a $500 deductible.",
            120, 500, 0, 0, true),
        new("renters", InsuranceKind.Renters, "Renters insurance",
            "Covers your belongings (up to $10,000) if there is a fire, theft or a burst pipe, minus a $250 deductible.",
            12, 250, 0, 0, false),
    };
}
