using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.Finance;

/// <summary>One deposit account you can apply for at the bank.</summary>
public sealed record AccountProduct(
    string Id,
    string Name,
    AccountType Type,
    string Blurb,
    decimal MonthlyFee,
    decimal FeeWaiverBalance,    // keep at least this to waive the monthly fee
    bool FeeWaivedByDirectDeposit,
    decimal MinOpeningDeposit,   // what you must put in to open it
    decimal Apy,                 // interest rate, fraction per year
    decimal OverdraftFee,
    decimal NsfFee,
    bool StudentOnly);

/// <summary>
/// Fee fields with 0m mean no fee; a zero FeeWaiverBalance means there is no balance-based waiver.
/// </summary>
public static class AccountProducts
{
    /// <summary>
    /// Order is the display order. Ids must be unique because Get returns only the first match.
    /// Blurbs are plain text kept in step by hand with the numbers, so change both together.
    /// </summary>
    public static readonly AccountProduct[] All =
    {
        new("chk_student", "Student Checking", AccountType.Checking,
            "No monthly fee for students under 24. Debit card included.",
            0m, 0m, false, 25m, 0m, 27m, 27m, true),
        new("chk_basic", "Everyday Checking", AccountType.Checking,
            "$10 a month, waived with direct deposit or a $500 balance.",
            10m, 500m, true, 25m, 0m, 30m, 30m, false),
        new("chk_premium", "Premier Checking", AccountType.Checking,
            "$15 a month unless you keep $1,500 in the account. Earns a little interest.",
            15m, 1500m, false, 100m, 0.001m, 30m, 30m, false),
        new("sav_basic", "Regular Savings", AccountType.Savings,
            "$5 a month unless you keep $300 in the account. Pays 0.40% APY.",
            5m, 300m, false, 25m, 0.004m, 0m, 0m, false),
        new("sav_high", "High-Yield Savings", AccountType.Savings,
            "No monthly fee and a much higher rate (4.25% APY), but it takes $100 to open.",
            0m, 0m, false, 100m, 0.0425m, 0m, 0m, false),
    };

    /// <summary>
    /// Returns null for an unknown id; comparison is ordinal and case-sensitive.
    /// </summary>
    public static AccountProduct? Get(string id) =>
        All.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Lazy query over All, re-evaluated on each enumeration; yields nothing for a type with no
    /// products.
    /// </summary>
    public static IEnumerable<AccountProduct> Of(AccountType type) =>
        All.Where(p => p.Type == type);
}

/// <summary>A place to live, either rented or bought.</summary>
public sealed record HousingOption(
    string Id,
    string Name,
    bool Rent,
    decimal Price,
    string Blurb);
