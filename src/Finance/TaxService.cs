using System;
using System.Linq;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance
{
    /// <summary>
    /// W-2 forms, taxes and refunds for the bank game.
    /// </summary>
    public sealed class W2Form
    {
        public int Year { get; set; }
        public decimal Wages { get; set; }
        public decimal Federal { get; set; }
        public decimal SocialSecurity { get; set; }
        public decimal Medicare { get; set; }
        public decimal State { get; set; }
    }

    public sealed class TaxReturn
    {
        public int Year { get; set; }
        public bool Practice { get; set; }
        public decimal Wages { get; set; }
        public bool Dependent { get; set; }
        public decimal Deduction { get; set; }
        public decimal Taxable { get; set; }
        public decimal Tax { get; set; }
        public decimal Withheld { get; set; }
        public decimal Refund { get; set; }
        public decimal Owed { get; set; }
        public decimal Penalty { get; set; }
        public int FiledDay { get; set; }
        /// <summary>
        /// -1 means no refund is scheduled; the daily refund loop skips any return whose RefundDay
        /// is below zero.
        /// </summary>
        public int RefundDay { get; set; } = -1;
        public bool RefundPaid { get; set; }
    }

    public static class TaxService
    {
        /// <summary>Standard deduction, single filer.</summary>
        public static readonly decimal StandardDeductionSingle = 16100m;

        /// <summary>Dependent filer measure: earned income plus 450, floored at 1350,
        /// capped at the standard deduction.</summary>
        public static readonly decimal DependentMinimum = 1350m;

        public static readonly decimal DependentEarnedExtra = 450m;

        /// <summary>Fixed 10% on late filing when tax is due.</summary>
        public static readonly decimal LateOwedPenaltyRate = 0.10m;

        /// <summary>
        /// Game days between filing and the refund being paid, also quoted to the player in
        /// Summary.
        /// </summary>
        public const int RefundDays = 3;
        public const int SeasonMonths = 3;

        /// <summary>Game-day index where <paramref name="year"/> begins.</summary>
        public static int YearStart(int year) => year * GameCalendar.DaysPerYear;

        /// <summary>Last game day a return for <paramref name="year"/> may be filed clear of penalty:
        /// the last day of the third month of the following year.</summary>
        public static int Deadline(int year) => YearStart(year + 1) + 84 - 1;

        /// <summary>
        /// Returns null when no W-2 exists for that year; callers treat that as not yet issued.
        /// </summary>
        public static W2Form W2For(FinanceState f, int year) => f.W2s.FirstOrDefault(w => w.Year == year);
        /// <summary>
        /// Practice returns are ignored here, so a practice return never counts as filing the real
        /// one.
        /// </summary>
        public static TaxReturn ReturnFor(FinanceState f, int year) => f.Returns.FirstOrDefault(r => r.Year == year && !r.Practice);

        public static TaxSeason SeasonOf(SaveModel save, int year)
        {
            FinanceState f = save.Finance;
            // Filed wins over every other state, so a late return stops showing as overdue.
            if (ReturnFor(f, year) != null) return TaxSeason.Filed;
            if (W2For(f, year) == null) return TaxSeason.NotYet;
            // The deadline day itself is still Open; Overdue starts the day after.
            return save.Days <= Deadline(year) ? TaxSeason.Open : TaxSeason.Overdue;
        }

        /// <summary>Dependent filers get earned income plus $450, at least $1350,
        /// at most the full standard deduction.</summary>
        public static decimal DeductionFor(decimal wages, bool dependent) =>
            dependent ? Math.Min(StandardDeductionSingle, Math.Max(DependentMinimum, wages + DependentEarnedExtra))
                      : StandardDeductionSingle;

        /// <summary>Pure: the numbers a return computes to. Real and practice
        /// filing share it so they cannot drift apart. No state mutated.</summary>
        public static TaxReturn Compute(int year, decimal wages, decimal withheld, bool dependent, bool practice)
        {
            decimal deduction = DeductionFor(wages, dependent);
            // Floored at zero, so wages below the deduction give no tax and never a negative
            // taxable amount.
            decimal taxable = Math.Max(0m, wages - deduction);
            decimal tax = Money.Round(Payroll.FederalTaxOnTaxable(taxable));
            var r = new TaxReturn
            {
                Year = year, Practice = practice, Wages = wages, Dependent = dependent,
                Deduction = deduction, Taxable = taxable, Tax = tax, Withheld = withheld,
            };
            // Equal withholding and tax gives a zero refund and zero owed, which Summary reports
            // as no tax due.
            if (withheld >= tax) r.Refund = withheld - tax;
            else r.Owed = tax - withheld;
            return r;
        }

        /// <summary>Called at the start of each year: mails the previous year's W-2 and opens the next tax year.</summary>
        public static void IssueW2(SaveModel save, int year)
        {
            FinanceState f = save.Finance;
            // Only the current tax year can be closed.
            if (f.TaxYear != year) return;
            // A year with no wages gets no W-2, yet the year is still advanced and the totals
            // reset below.
            if (f.YtdGross > 0 && W2For(f, year) == null)
            {
                f.W2s.Add(new W2Form
                {
                    Year = year, Wages = f.YtdGross, Federal = f.YtdFederal,
                    SocialSecurity = f.YtdSocialSecurity, Medicare = f.YtdMedicare, State = f.YtdState,
                });
                // Game years are stored counting from zero, so the label shown to the player is
                // year + 1.
                NotificationCenter.Post(save, NotificationKind.Info, $"Your {year + 1} W-2 has arrived",
                    $"Your employer sent your W-2 for year {year + 1}: wages {Money.Format(f.YtdGross)}, federal tax withheld {Money.Format(f.YtdFederal)}. " +
                    $"You need it to file your tax return, which is due by {GameCalendar.Label(Deadline(year))}. Open Taxes in online banking.");
                FinanceEvents.Raise("w2_received");
            }
            // Advancing and zeroing run even when no W-2 was issued, so the next year's totals
            // always start empty.
            f.TaxYear = year + 1;
            f.YtdGross = f.YtdFederal = f.YtdSocialSecurity = f.YtdMedicare = f.YtdState = 0m;
        }

        /// <summary>Files a return from the wages and withheld tax the player read off the
        /// W-2. They must match the W-2 exactly. Tax owed is charged through the bank;
        /// a refund is scheduled.</summary>
        public static BankResult File(SaveModel save, int year, decimal wagesEntered, decimal federalEntered, bool dependent)
        {
            FinanceState f = save.Finance;
            if (ReturnFor(f, year) != null) return BankResult.Fail("You already filed that return.");
            W2Form w = W2For(f, year);
            if (w == null) return BankResult.Fail("You do not have a W-2 for that year.");
            // Exact decimal equality: any difference, even a cent, rejects the return, which is
            // what makes the player read the form.
            if (wagesEntered != w.Wages)
                return BankResult.Fail("The wages you entered do not match box 1 of your W-2. Check it again: the tax agency compares them.");
            if (federalEntered != w.Federal)
                return BankResult.Fail("The tax withheld you entered does not match box 2 of your W-2.");

            // The computed return uses the W-2's own numbers, not the entered ones.
            TaxReturn r = Compute(year, w.Wages, w.Federal, dependent, false);
            r.FiledDay = save.Days;
            if (r.Owed > 0)
            {
                // The penalty applies only when tax is owed and filing is after the deadline; late
                // refunds carry no penalty. For example, 500 owed late adds 50, charging 550.
                if (save.Days > Deadline(year))
                {
                    r.Penalty = Money.Round(r.Owed * LateOwedPenaltyRate);
                    r.Owed += r.Penalty;
                }
                // If the balance will not cover it, the charge falls back to the debit card rather
                // than the preferred method.
                var income = Payments.Charge(save, (double)r.Owed, $"Income tax {year + 1}",
                    Payments.CanAfford(save, (double)r.Owed) ? Payments.PreferredMethod(save) : PayMethod.Debit, "Fees");
                // On a declined charge the return is not added, so the player can file again
                // later; by then a penalty may apply.
                if (!income.Approved)
                    return BankResult.Fail("You owe " + Money.Format(r.Owed) + ", and you cannot pay it now. Add money and file before the deadline.");
            }
            else if (r.Refund > 0) r.RefundDay = save.Days + RefundDays;

            // The return is recorded only after any tax owed was approved.
            f.Returns.Add(r);
            FinanceEvents.Raise("tax_filed");
            FinanceEvents.Raise("tax_return_filed");
            return BankResult.Success(Summary(r));
        }

        /// <summary>Practice return: runs the whole calculation against this year's
        /// wages and withholding so far and stores it as practice (shown, never owed,
        /// never refunded). Replaces any earlier practice return.</summary>
        public static BankResult FilePractice(SaveModel save, bool dependent = true)
        {
            FinanceState f = save.Finance;
            if (f.YtdGross <= 0) return BankResult.Fail("You have no wages this year yet. Earn some pay first: odd jobs count.");
            // Uses the open tax year and its running totals, so the result changes as more pay
            // arrives.
            TaxReturn r = Compute(f.TaxYear, f.YtdGross, f.YtdFederal, dependent, true);
            r.FiledDay = save.Days;
            // Only one practice return is kept at a time; real returns are left alone.
            f.Returns.RemoveAll(x => x.Practice);
            f.Returns.Add(r);
            FinanceEvents.Raise("tax_filed");
            FinanceEvents.Raise("tax_practice_filed");
            return BankResult.Success("Practice return done: " + Summary(r));
        }

        public static string Summary(TaxReturn r)
        {
            if (r.Refund > 0)
                return "Refund of " + Money.Format(r.Refund) + (r.Practice ? "." : $" on its way: it arrives in {RefundDays} days.");
            if (r.Owed > 0)
                return "You owe " + Money.Format(r.Owed) + (r.Penalty > 0 ? " including a " + Money.Format(r.Penalty) + " late penalty." : ".") + (r.Practice ? "" : " It was paid.");
            return "No tax due and no refund.";
        }

        /// <summary>Per-day hook: issues W-2s, sends filing reminders and pays refunds that have come due.</summary>
        public static void ProcessDay(SaveModel save, int day)
        {
            FinanceState f = save.Finance;
            // Every 336 days a year ends; day 336 closes year 0. Day 0 is skipped because no year
            // has ended yet.
            if (day > 0 && day % GameCalendar.DaysPerYear == 0)
                IssueW2(save, day / GameCalendar.DaysPerYear - 1);
            // Catch-up: a player who loads after the year already ended must
            // still get those W-2s.
            while (f.TaxYear < GameCalendar.Year(day)) IssueW2(save, f.TaxYear);

            foreach (W2Form w in f.W2s.Where(w => ReturnFor(f, w.Year) == null))
            {
                int dl = Deadline(w.Year);
                // Reminders fire on exact days, so a day that is never processed sends no reminder
                // for it.
                if (day == dl - 14 || day == dl - 1)
                    NotificationCenter.Post(save, NotificationKind.Bill, "Tax return due soon",
                        $"Your {w.Year + 1} tax return is due {GameCalendar.Label(dl)}. Filing is free in Taxes. If you are owed a refund you only get it by filing.");
                if (day == dl + 1)
                    NotificationCenter.Post(save, NotificationKind.Bill, "Tax return overdue",
                        "You missed the filing deadline. File now: if you owe tax a 10% penalty is added, and if you are owed a refund you can still claim it.");
            }

            // RefundPaid is set first inside the loop, so each refund is paid once even if this
            // runs again the same day.
            foreach (TaxReturn r in f.Returns.Where(x => !x.Practice && x.Refund > 0 && !x.RefundPaid && x.RefundDay >= 0 && day >= x.RefundDay))
            {
                r.RefundPaid = true;
                var acct = f.Find(f.DirectDepositAccountId);
                if (acct != null)
                {
                    Bank.Post(save, acct, r.Refund, TransactionKind.Refund, $"Tax refund {r.Year + 1}");
                    // Income is recorded the same way on both paths, so budgeting does not depend
                    // on how the refund arrives.
                    Budgeting.RecordIncome(save, r.Refund);
                }
                else
                {
                    // No account on file for direct deposit: the agency still sends the
                    // refund, as a paper cheque.
                    f.Cheques.Add(new PaperCheque { Id = "chq" + f.NextId++, From = "Tax agency", Amount = r.Refund, Day = day });
                    Budgeting.RecordIncome(save, r.Refund);
                }
                NotificationCenter.Post(save, NotificationKind.Info, "Your tax refund", "Your refund of " + Money.Format(r.Refund) + " " + (acct != null ? "was deposited into your account." : "came as a paper cheque. Deposit it at the bank.") + " A refund is not a gift: it is your own money, taken from your paychecks during the year and now returned.");
                FinanceEvents.Raise("tax_refund");
            }
        }
    }

}
