/*
 * Holds the game's calendar arithmetic, which uses fixed 7-day weeks, 28-day months and 12-month
 * years, all counted from day 0. It also holds the plain data records for tax forms, paper cheques
 * and pay stubs, and FinanceState, which gathers all of the player's money data. FinanceState's
 * lookup properties are marked JsonIgnore and derived from Accounts when read. FinanceEvents
 * passes string event keys to one optional listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using WelneLia.Core.Driving;
using WelneLia.Core.Jobs;
using WelneLia.Core.School;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

// ============================================================= calendar ==
public static class GameCalendar
{
    public const int DaysPerWeek = 7;
    /// <summary>
    /// A 28-day month is exactly four weeks, so a given day of the month falls on the same weekday
    /// every month.
    /// </summary>
    public const int DaysPerMonth = 28;
    public const int MonthsPerYear = 12;
    public const int DaysPerYear = DaysPerMonth * MonthsPerYear;

    public static readonly string[] WeekdayNames = { "Sun", "Mon", "Tues", "Wed", "Thurs", "Fri", "Sat" };

    public static readonly string[] MonthNames =
    {
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    };

    /// <summary>
    /// Negative days count as day 0. Day 57 is month index 2, day of month 2, and a Monday, so
    /// Label(57) reads "Mon, March 2".
    /// </summary>
    public static int MonthIndex(int day) => Math.Max(0, day) / DaysPerMonth;
    public static int MonthOfYear(int day) => MonthIndex(day) % MonthsPerYear;
    public static int Year(int day) => Math.Max(0, day) / DaysPerYear;
    public static int DayOfMonth(int day) => (Math.Max(0, day) % DaysPerMonth) + 1;
    public static string Weekday(int day) => WeekdayNames[Math.Max(0, day) % DaysPerWeek];
    /// <summary>
    /// True for day 27, because 27 % 28 + 1 = 28, and then for every 28th day after it.
    /// </summary>
    public static bool IsLastDayOfMonth(int day) => DayOfMonth(day) == DaysPerMonth;
    public static int FirstDayOfMonth(int monthIndex) => monthIndex * DaysPerMonth;
    /// <summary>
    /// Takes a running month index and wraps it, so 13 gives February and MonthLabel(13) reads
    /// "February (year 2)".
    /// </summary>
    public static string MonthName(int monthIndex) => MonthNames[monthIndex % MonthsPerYear];

    public static string Label(int day) => $"{Weekday(day)}, {MonthNames[MonthOfYear(day)]} {DayOfMonth(day)}";
    public static string MonthLabel(int monthIndex) => $"{MonthName(monthIndex)} (year {(monthIndex / MonthsPerYear) + 1})";
}

// =========================================================== tax rules ==
/// <summary>The W-4 the player files with an employer.</summary>
public sealed class W4Form
{
    public bool Filed { get; set; }
    public FilingStatus Status { get; set; }
    /// <summary>
    /// An extra amount held back from each pay on top of the normal withholding.
    /// </summary>
    public decimal ExtraWithholdingPerPay { get; set; }
}

/// <summary>A paper cheque.</summary>
public sealed class PaperCheque
{
    public string Id { get; set; } = "";
    public decimal Amount { get; set; }
    public string From { get; set; } = "";
    public int Day { get; set; }
}

/// <summary>One pay statement.</summary>
public sealed class PayStub
{
    public int Day { get; set; }
    public string Employer { get; set; } = "";
    public decimal Gross { get; set; }
    public decimal Federal { get; set; }
    public decimal SocialSecurity { get; set; }
    public decimal Medicare { get; set; }
    public decimal State { get; set; }
    public decimal Net { get; set; }
    public decimal YtdGross { get; set; }
    public decimal YtdWithheld { get; set; }
    public bool DirectDeposit { get; set; }
}

/// <summary>The money system.</summary>
public sealed class FinanceState
{
    /// <summary>The player's age, 17 by default.</summary>
    public int PlayerAge { get; set; } = 17;

    /// <summary>
    /// Resolved through Find, which returns null when this id is null.
    /// </summary>
    public string DirectDepositAccountId { get; set; }
    public bool PreferDebit { get; set; }
    public List<BankAccount> Accounts { get; set; } = new();
    public W4Form W4 { get; set; } = new();
    public List<PaperCheque> Cheques { get; set; } = new();
    public List<PayStub> PayStubs { get; set; } = new();
    public int NextId { get; set; } = 1;

    public int TaxYear { get; set; }
    public decimal YtdGross { get; set; }
    public decimal YtdFederal { get; set; }
    public decimal YtdSocialSecurity { get; set; }
    public decimal YtdMedicare { get; set; }
    public decimal YtdState { get; set; }

    /// <summary>
    /// The last day the money system has processed; the daily catch-up advances it one day at a
    /// time.
    /// </summary>
    public int LastFinanceDay { get; set; }
    public int ScamsPassed { get; set; }
    public int ScamsFailed { get; set; }
    /// <summary>
    /// Keys of scams already shown, kept as a set so a repeat adds nothing.
    /// </summary>
    public HashSet<string> ScamsSeen { get; set; } = new();

    public decimal MonthIncome { get; set; }
    public decimal MonthSaved { get; set; }

    /// <summary>Category -> dollars spent this month.</summary>
    public Dictionary<string, decimal> MonthSpend { get; set; } = new();
    public bool BillsSeeded { get; set; }
    public int TuitionSemesters { get; set; }

    public List<RecurringBill> Bills { get; set; } = new();
    public List<SavingsGoal> Goals { get; set; } = new();
    public List<MonthlySummary> Summaries { get; set; } = new();
    public BudgetPlan Plan { get; set; } = new();

    public int AffordabilityChecks { get; set; }

    public List<CreditCard> Cards { get; set; } = new();
    public bool PreferCredit { get; set; }
    public CreditFile Credit { get; set; } = new();
    public List<Loan> Loans { get; set; } = new();
    public List<OwnedCar> Cars { get; set; } = new();
    public List<InsurancePolicy> Policies { get; set; } = new();
    public List<W2Form> W2s { get; set; } = new();
    public List<TaxReturn> Returns { get; set; } = new();


    /// <summary>
    /// Find returns the first matching account, so with two checking accounts only the first is
    /// used, and the result is null when there is none.
    /// </summary>
    [JsonIgnore] public BankAccount Checking => Accounts.Find(a => a.Type == AccountType.Checking);
    [JsonIgnore] public BankAccount Savings => Accounts.Find(a => a.Type == AccountType.Savings);
    /// <summary>
    /// A null id gives null without searching, as does an id that no account has.
    /// </summary>
    public BankAccount Find(string id) => id == null ? null : Accounts.Find(a => a.Id == id);

    /// <summary>
    /// These return 0 when the account does not exist.
    /// </summary>
    [JsonIgnore] public decimal SavingsBalance => Savings?.Balance ?? 0m;
    [JsonIgnore] public decimal CheckingBalance => Checking?.Balance ?? 0m;
    /// <summary>
    /// Adds every account's balance, including negative ones.
    /// </summary>
    [JsonIgnore] public decimal TotalBalance { get { decimal t = 0; foreach (var a in Accounts) t += a.Balance; return t; } }
}

public static class FinanceEvents
{
    /// <summary>
    /// A single static listener; assigning it replaces any earlier one.
    /// </summary>
    public static Action<string> Reporter;
    /// <summary>
    /// With no listener set, raising an event does nothing.
    /// </summary>
    public static void Raise(string key) => Reporter?.Invoke(key);
}
