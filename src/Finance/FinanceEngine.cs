using System.Text;
using WelneLia.Core.Driving;
using WelneLia.Core.Jobs;
using WelneLia.Core.School;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// The money system: day by day. The money clock is FinanceState.LastFinanceDay,
/// caught up here to save.Days.
/// </summary>
public static class FinanceEngine
{
    public const double WeeklyAllowance = 50.0;

    /// <summary>Runs every money day between the last one processed and save.Days.</summary>
    public static void CatchUp(SaveModel save)
    {
        var f = save.Finance;
        BillService.EnsureDefaults(save);
        // A clock ahead of the save, e.g. after loading an older save, is pulled back so no days
        // are replayed twice or skipped oddly.
        if (f.LastFinanceDay > save.Days) f.LastFinanceDay = save.Days;
        // Caps one catch-up at 3000 days; any further days wait for the next call.
        int guard = 0;
        int today = save.Days;
        try
        {
            while (f.LastFinanceDay < today && guard++ < 3000)
            {
                // Incremented before processing, so each day after the last processed one runs exactly
                // once. The services date what they do by save.Days, so it reads the day being run.
                f.LastFinanceDay++;
                save.Days = f.LastFinanceDay;
                ProcessDay(save, f.LastFinanceDay);
            }
        }
        finally
        {
            save.Days = today;
        }
    }

    private static void ProcessDay(SaveModel save, int day)
    {
        // Driving goes first; bills, credit and tax follow in a fixed order each day.
        DrivingService.OnNewDay(save);

        BillService.ProcessDay(save, day);
        CreditService.ProcessDay(save, day);
        TaxService.ProcessDay(save, day);

        // The month closes after the day's bills and tax, so that day's activity lands on the
        // statement.
        if (GameCalendar.IsLastDayOfMonth(day))
            CloseMonth(save, GameCalendar.MonthIndex(day), day);
    }

    /// <summary>Weekly payday: part-time pay, the allowance, then goal auto-save.</summary>
    public static void PayDay(SaveModel save)
    {
        // Budget totals are refreshed before any pay is added.
        BudgetCalculator.Recalculate(save);
        ShiftService.PayAll(save);
        // Job and chore earnings are summed and run through payroll as one pay.
        double paid = save.InJob + save.InChores;
        if (paid > 0) Payroll.Run(save, "Part-time job", Money.FromDouble(paid));
        // The allowance is held back while school absences suspend it.
        if (SchoolService.AllowanceSuspended(save))
        {
            NotificationCenter.Post(save, NotificationKind.School,
                "Allowance held back",
                "Your parent kept this week's allowance because of your school absences. "
                + "Good attendance will fix that.");
        }
        else
        {
            save.Wallet += WeeklyAllowance;
            Budgeting.RecordIncome(save, Money.FromDouble(WeeklyAllowance));
        }
        // Auto-save runs last so this payday's deposits are already in checking.
        GoalService.RunAutoSave(save);
    }

    // ========================================================= month end ==

    /// <summary>
    /// One statement per account, posted from the ledger. Fees and interest go in first so
    /// they show on the statement they belong to.
    /// </summary>
    public static void CloseMonth(SaveModel save, int monthIndex, int day)
    {
        foreach (var account in save.Finance.Accounts)
        {
            var product = AccountProducts.Get(account.ProductId);
            // No maintenance fee in the month an account was opened.
            bool firstMonth = GameCalendar.MonthIndex(account.OpenedDay) == monthIndex;

            // A missing product means no fee and no interest for that account.
            if (product != null && product.MonthlyFee > 0m && !firstMonth)
            {
                // Either waiver is enough: a lowest balance at or above the threshold, or a direct
                // deposit this month.
                bool waived =
                    (product.FeeWaiverBalance > 0m && account.LowestBalanceThisMonth >= product.FeeWaiverBalance)
                    || (product.FeeWaivedByDirectDeposit && account.DirectDepositThisMonth);
                if (!waived)
                    Bank.Post(save, account, -product.MonthlyFee, TransactionKind.Fee, "Monthly maintenance fee");
            }
            if (product != null && product.Apy > 0m && account.Balance > 0m)
            {
                // APY is advertised per year but paid once a month.
                decimal monthly = Money.Round(account.Balance * product.Apy / 12m);
                // Tiny balances can round to zero, and then no interest line is posted.
                if (monthly > 0m)
                    Bank.Post(save, account, monthly, TransactionKind.Interest, "Interest (" + Money.Percent(product.Apy) + " APY)");
            }

            var s = new MonthlyStatement
            {
                MonthIndex = monthIndex,
                AccountId = account.Id,
                Opening = account.MonthOpeningBalance,
                Deposits = account.MonthDeposits,
                Withdrawals = account.MonthWithdrawals,
                Fees = account.MonthFees,
                Interest = account.MonthInterest,
                Closing = account.Balance,
            };
            account.Statements.Add(s);
            // Keeps at most the last 24 statements, dropping the oldest.
            if (account.Statements.Count > 24)
                account.Statements.RemoveAt(0);
            NotificationCenter.Post(save, NotificationKind.Statement,
                GameCalendar.MonthName(monthIndex) + " statement - " + Bank.Label(account), StatementText(account, s));

            // Next month opens at this closing balance; the lowest balance restarts here for the
            // fee waiver.
            account.MonthOpeningBalance = account.Balance;
            account.MonthDeposits = 0m; account.MonthWithdrawals = 0m;
            account.MonthFees = 0m; account.MonthInterest = 0m;
            account.LowestBalanceThisMonth = account.Balance;
            account.DirectDepositThisMonth = false;

            FinanceEvents.Raise("statement_ready");
        }
        // Runs once per close, after every account's statement.
        CreditService.RecordMonth(save, monthIndex);
        LifeEvents.ProcessMonthEnd(save, day);
        // Budgeting gets the last word: it reads this month's spending, since
        // that ledger is about to reset.
        var summary = Budgeting.Close(save, monthIndex);
        NotificationCenter.Post(save, NotificationKind.Statement, GameCalendar.MonthName(monthIndex) + " budget summary", Budgeting.Describe(summary));
        FinanceEvents.Raise("month_summary");
        if (summary.Balanced) FinanceEvents.Raise("budget_balanced_month");
    }

    public static string StatementText(BankAccount account, MonthlyStatement s)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Statement for {GameCalendar.MonthLabel(s.MonthIndex)}");
        sb.AppendLine($"Opening balance: {Money.Format(s.Opening)}");
        sb.AppendLine($"Deposits and credits: +{Money.Format(s.Deposits)}");
        sb.AppendLine($"Withdrawals and payments: -{Money.Format(s.Withdrawals)}");
        sb.AppendLine($"Fees: -{Money.Format(s.Fees)}");
        sb.AppendLine($"Interest earned: +{Money.Format(s.Interest)}");
        sb.Append($"Closing balance: {Money.Format(s.Closing)}");
        // The fee hint shows only when fees were charged.
        if (s.Fees > 0m) sb.Append("\nYou paid fees this month. Check the account's fee rules to see how to avoid them.");
        return sb.ToString();
    }
}
