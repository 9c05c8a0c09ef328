/*
 * Answers whether the player could rent or buy a home today, building checklist lines that each
 * hold a requirement, the player's actual figure and a pass flag, plus a summary sentence. Check
 * counts the request, raises an event and sends rent options to CheckRent and purchases to
 * CheckMortgage. Both paths take income from LoanService and a credit report from CreditScoring.
 * The mortgage path also prices the loan by score band and reserves months of current bills as an
 * emergency cushion. Approval needs every line to pass.
 */
using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// The approval ladder. The player decides for themselves, but can ask to be
/// told where the lines fall.
/// </summary>
public static class Affordability
{
    /// <summary>
    /// Thirty years, which the approval summary states in words.
    /// </summary>
    public const int MortgageTermMonths = 360;
    public const decimal RentIncomeMultiple = 3m;
    public const decimal HousingShare = 0.28m;
    public const decimal TotalDebtShare = 0.36m;
    /// <summary>
    /// Five percent down is both the cash required up front and the share taken off the price
    /// before the loan is sized.
    /// </summary>
    public const decimal MortgageDownShare = 0.05m;
    public const decimal ClosingCostShare = 0.03m;
    public const decimal PropertyTaxAndInsuranceShare = 0.015m;
    public const int MortgageMinimumScore = 620;
    public const int RentMinimumScore = 600;
    public const int EmergencyMonths = 3;

    /// <summary>Minimum monthly bills already on the books.</summary>
    public static decimal MonthlyObligations(SaveModel save)
    {
        var f = save.Finance;
        // Only active bills due on a monthly interval count. Bills tied to a loan are skipped
        // because the loan's own MonthlyPayment is added on the next line, and paid-off loans and
        // closed cards add nothing.
        var monthly = f.Bills.Where(b => b.Active && b.LoanId == null && b.IntervalDays == GameCalendar.DaysPerMonth).Sum(b => b.Amount)
            + f.Loans.Where(l => !l.PaidOff).Sum(l => l.MonthlyPayment)
            + f.Cards.Where(c => !c.Closed).Sum(c => c.MinimumDue);
        return monthly;
    }

    public static decimal MonthlyIncome(SaveModel save) => LoanService.IncomeForLending(save);

    public static decimal Savings(SaveModel save) => save.Finance.Accounts.Where(a => a.Type == AccountType.Savings).Sum(a => a.Balance);

    /// <summary>Homes the player can ask about.</summary>
    public static readonly HousingOption[] Options =
    [
        new("rent_studio", "Studio apartment", true, 650m, "A small place of your own, one room and a bathroom."),
        new("rent_one", "One-bedroom apartment", true, 850m, "A bedroom, a living room and a kitchen."),
        new("buy_small", "Small starter house", false, 120000m, "Two bedrooms and a yard. You own it, the bank owns the loan."),
    ];

    /// <summary>
    /// The option's Price is a monthly rent when Rent is true and a purchase price otherwise. Each
    /// call also bumps the save's check counter.
    /// </summary>
    public static AffordabilityResult Check(SaveModel save, HousingOption option)
    {
        save.Finance.AffordabilityChecks++;
        FinanceEvents.Raise("afford_checked");
        return option.Rent ? CheckRent(save, option.Price) : CheckMortgage(save, option.Price);
    }

    public static AffordabilityResult CheckRent(SaveModel save, decimal rent)
    {
        var f = save.Finance;
        var income = MonthlyIncome(save);
        var report = CreditScoring.Evaluate(save);
        // A score of RentMinimumScore or more keeps the deposit at one month, while no score or a
        // lower one doubles it, so an 850 rent with a 580 score needs 1,700.
        var deposit = report.HasScore && report.Score >= RentMinimumScore ? rent : rent * 2;
        // Rent deposits are measured against the total balance of every account, unlike the
        // mortgage check, which counts savings accounts only.
        var savings = f.TotalBalance;
        var lines = new List<AffordabilityLine>
        {
            new("Income at least 3 times the rent", Money.Format(rent * RentIncomeMultiple) + " a month", Money.Format(income) + " a month", income >= rent * RentIncomeMultiple),
            new("Credit score", report.HasScore ? $"{RentMinimumScore} or more, or a bigger deposit" : "A score, or a bigger deposit", report.HasScore ? report.Score.ToString() : "No score yet", report.HasScore && report.Score >= RentMinimumScore),
            new("Security deposit (" + (deposit == rent ? "1 month" : "2 months, because of weak credit") + ")", Money.Format(deposit), Money.Format(savings), savings >= deposit),
            new("No account in collections", "None", f.Cards.Any(c => c.InCollections) ? "One" : "None", !f.Cards.Any(c => c.InCollections)),
        };
        var ok = lines.All(l => l.Ok);
        var summary = ok
            ? $"A landlord would approve you. Your first month costs {Money.Format(rent + deposit)}: rent plus the deposit."
            : "A landlord would say no right now. Here is what is missing: raise your income, build your credit or save the deposit.";
        return new AffordabilityResult(ok, lines, summary);
    }

    /// <summary>The monthly mortgage bill: principal, interest, taxes and insurance.</summary>
    public static decimal MortgagePayment(decimal price, decimal rate)
        => LoanService.MonthlyPayment(price * (1 - MortgageDownShare), rate, MortgageTermMonths)
           + Money.Round(price * PropertyTaxAndInsuranceShare / 12);

    /// <summary>Yearly rate for a score band (no score reads as the bottom band).</summary>
    public static decimal MortgageRate(int score) => score >= 760 ? 0.065m : score >= 700 ? 0.0675m : score >= 660 ? 0.07m : 0.0775m;

    public static AffordabilityResult CheckMortgage(SaveModel save, decimal price)
    {
        var f = save.Finance;
        var income = MonthlyIncome(save);
        var report = CreditScoring.Evaluate(save);
        // No score is passed as 0, which lands in the highest-rate band.
        var rate = MortgageRate(report.HasScore ? report.Score : 0);
        // For the 120,000 house, 114,000 is financed over 360 months, and 120,000 × 0.015 / 12 =
        // 150 a month is added for taxes and insurance.
        var mortgage = MortgagePayment(price, rate);
        var otherDebt = f.Loans.Where(l => !l.PaidOff).Sum(l => l.MonthlyPayment) + f.Cards.Where(c => !c.Closed).Sum(c => c.MinimumDue);
        var savings = Savings(save);
        var down = price * MortgageDownShare;
        var closing = price * ClosingCostShare;
        // The cushion is three months of MonthlyObligations as they stand now, before the new
        // mortgage is added.
        var emergency = Affordability.MonthlyObligations(save) * EmergencyMonths;
        // For the 120,000 house this is 6,000 down plus 3,600 closing plus the emergency cushion.
        var cashNeeded = down + closing + emergency;
        var lines = new List<AffordabilityLine>
        {
            new("Housing cost under 28% of income", Money.Format(income * HousingShare) + " a month", Money.Format(mortgage) + " a month", mortgage <= income * HousingShare),
            new("All debt under 36% of income", Money.Format(income * TotalDebtShare) + " a month", Money.Format(mortgage + otherDebt) + " a month", mortgage + otherDebt <= income * TotalDebtShare),
            new("Credit score", $"{MortgageMinimumScore} or more", report.HasScore ? report.Score.ToString() : "No score yet", report.HasScore && report.Score >= MortgageMinimumScore),
            new("Down payment and closing costs", Money.Format(down + closing), Money.Format(savings), savings >= down + closing),
            new($"Emergency savings left over ({EmergencyMonths} months of bills)", Money.Format(emergency), Money.Format(Math.Max(0m, savings - down - closing)), savings >= cashNeeded),
        };
        var ok = lines.All(l => l.Ok);
        // Works back from the 28% rule, so a 1,000 monthly mortgage needs an income of about
        // 3,571.
        var needed = mortgage / HousingShare;
        var summary = ok
            ? $"A lender would approve you at {Money.Percent(rate)}: {Money.Format(mortgage)} a month for 30 years."
            : $"A lender would say no. At {Money.Percent(rate)} this home costs {Money.Format(mortgage)} a month, so you would need an income of about {Money.Format(needed)} a month, plus {Money.Format(cashNeeded)} saved.";
        return new AffordabilityResult(ok, lines, summary);
    }

    /// <summary>The most the player could rent today, rounded down to a multiple of 5.</summary>
    public static decimal MaxRent(SaveModel save) => Math.Floor(MonthlyIncome(save) / RentIncomeMultiple / 5m) * 5m;
}
