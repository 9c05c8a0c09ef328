using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// Loans: the lender decides, the fixed monthly payment is set when you borrow, and every payment
/// works out how much is interest, how much principal, and recalculates on what is left. That is an
/// amortisation table and it really does stop reducing your debt once most of the payment is eaten
/// by interest, which is worth being shown.
/// </summary>
public static class LoanService
{
    public const int MinimumAutoScore = 500;
    public const decimal StudentRate = 0.0652m;
    public const decimal StudentAnnualLimit = 5500m;
    public const decimal MaxPaymentShare = 0.25m;
    public const decimal CoSignedRate = 0.0881m;

    /// <summary>An annual rate, or null if the lender will not have this borrower.</summary>
    public static decimal? AutoRate(int score) => score switch
    {
        >= 781 => 0.0629m,
        >= 661 => 0.0881m,
        >= 601 => 0.1393m,
        >= 501 => 0.1910m,
        _ when score > 0 => 0.2162m,
        _ => null,
    };

    /// <summary>Standard annuity: payment = P * r / (1 - (1 + r)^-n). A zero rate is plain division.</summary>
    public static decimal MonthlyPayment(decimal principal, decimal apr, int months)
    {
        if (principal <= 0m) return 0m;
        decimal monthly = apr / 12m;
        // A zero rate skips the annuity formula, which would divide by zero. Months must be
        // positive on both paths.
        if (monthly <= 0m) return Money.Round(principal / months);
        // Math.Pow has no decimal overload, so the discount factor goes through double. Only the
        // final product is rounded to cents.
        decimal factor = (decimal)Math.Pow(1.0 + (double)monthly, -months);
        return Money.Round(principal * monthly / (1m - factor));
    }

    public static LoanQuote Quote(decimal principal, decimal apr, int months)
    {
        decimal payment = MonthlyPayment(principal, apr, months);
        var rows = new List<AmortisationRow>();
        decimal balance = principal, totalInterest = 0m;
        // Stops early if the balance reaches zero before the term ends, so the table can be
        // shorter than months.
        for (int n = 1; n <= months && balance > 0m; n++)
        {
            decimal interest = Money.Round(balance * apr / 12m);
            // The last payment absorbs whatever rounding left over, so the loan ends at exactly zero.
            decimal due = n == months ? balance + interest : payment;
            // Caps principal at the balance so a rounded-up payment never drives the balance
            // negative.
            decimal principalPart = Math.Min(balance, due - interest);
            balance -= principalPart;
            totalInterest += interest;
            rows.Add(new AmortisationRow(n, due, interest, principalPart, balance));
        }
        // Total cost is summed from the rounded rows, so it can differ by cents from payment times
        // months.
        return new LoanQuote(principal, apr, months, payment, totalInterest, principal + totalInterest, rows);
    }

    /// <summary>What the lender can see coming in, from the budget plan and the last month.</summary>
    public static decimal IncomeForLending(SaveModel save)
    {
        decimal planned = BudgetPlanner.ExpectedIncome(save);
        // Takes the last summary only. Max means a single good month can raise the figure above
        // the plan.
        decimal recent = save.Finance.Summaries.LastOrDefault()?.Income ?? 0m;
        return Math.Max(planned, recent);
    }

    /// <summary>
    /// The decision. A co-signed loan is guaranteed at a fixed rate, which is how a 17 year old with no
    /// history gets a car at all. A personal loan wants a score, and the rate for that score. Its
    /// instalment also has to be affordable against declared income.
    /// </summary>
    public static LoanDecision DecideAuto(SaveModel save, decimal principal, int months, bool coSigner)
    {
        FinanceState f = save.Finance;
        var reasons = new List<string>();

        // This is added to reasons but does not stop the score check below, so a minor can collect
        // several reasons.
        if (f.PlayerAge < 18 && !coSigner)
            reasons.Add("Under 18 you cannot sign a loan contract: a parent has to co-sign");

        decimal? rate;
        if (coSigner)
        {
            rate = CoSignedRate;
        }
        else
        {
            CreditReport report = CreditScoring.Evaluate(save);
            rate = report.HasScore ? AutoRate(report.Score) : null;

            if (!report.HasScore)
                reasons.Add("Limited credit history: no accounts reporting yet");
            else if (report.Score < MinimumAutoScore)
                reasons.Add($"Credit score ({report.Score}) is below the {MinimumAutoScore} this lender needs");

            // With no score the affordability test still runs, priced at the worst tier's rate so
            // a thin file is judged on the dearest instalment.
            decimal instalment = MonthlyPayment(principal, rate ?? 0.2162m, months);
            decimal income = IncomeForLending(save);
            if (income > 0m && instalment > income * MaxPaymentShare)
                reasons.Add($"The payment ({Money.Format(instalment)} a month) is more than {Money.Percent(MaxPaymentShare)} of your income");
        }

        // Approval is simply an empty reason list. The rate returned falls back to the worst tier
        // even when declined, so callers must check Approved before using it.
        return new LoanDecision(reasons.Count == 0, rate ?? 0.2162m, reasons);
    }

    // --- Origination -------------------------------------------------------------------------

    public static Loan Originate(SaveModel save, LoanKind kind, string name, decimal principal, decimal apr, int months, bool coSigned)
    {
        FinanceState f = save.Finance;
        var loan = new Loan
        {
            Id = "loan" + f.NextId++,
            Kind = kind, Name = name, Principal = principal, Balance = principal, Apr = apr,
            TermMonths = months, MonthlyPayment = MonthlyPayment(principal, apr, months),
            OriginatedDay = save.Days, CoSigned = coSigned,
        };

        // No flat grace period: the first instalment falls due 4 weeks after the loan opens.
        int firstDue = save.Days + GameCalendar.DaysPerMonth;
        // The bill recurs every 28 days for the fixed instalment. Its id is kept so Close can
        // switch it off.
        loan.BillId = BillService.AddBill(save, "bill_" + loan.Id, name + " payment", loan.MonthlyPayment,
            firstDue, GameCalendar.DaysPerMonth, false, loan.Id, "Bills").Id;
        f.Loans.Add(loan);

        // Only a loan the player signed alone starts the credit history clock. A co-signed one
        // leaves FirstCardDay unset.
        if (f.Credit.FirstCardDay < 0 && !coSigned) f.Credit.FirstCardDay = save.Days;
        f.Credit.Events.Add(new CreditEvent { Day = save.Days, Kind = CreditEventKind.Opened, CardId = loan.Id, Memo = "Opened " + name });
        CreditService.Refresh(save);
        FinanceEvents.Raise("loan_opened");
        return loan;
    }

    /// <summary>Apply one paid instalment: split it into interest and principal and record the account.</summary>
    public static void OnPaid(SaveModel save, Loan loan, bool onTime)
    {
        // A paid-off loan ignores further payments, so a late bill firing after closure does
        // nothing.
        if (loan.PaidOff) return;

        decimal interest = Money.Round(loan.Balance * loan.Apr / 12m);
        // The final instalment is capped at balance plus interest, so the last payment can be
        // smaller than MonthlyPayment.
        decimal due = Math.Min(loan.MonthlyPayment, loan.Balance + interest);
        decimal principalPart = due - interest;

        loan.InterestPaid += interest;
        // Clamped at zero in case the interest rounding leaves principalPart above the balance.
        loan.Balance = Math.Max(0m, loan.Balance - principalPart);
        loan.PaymentsMade++;

        if (onTime)
        {
            save.Finance.Credit.OnTimePayments++;
            save.Finance.Credit.Events.Add(new CreditEvent { Day = save.Days, Kind = CreditEventKind.OnTime, CardId = loan.Id, Memo = loan.Name + " paid on time" });
            FinanceEvents.Raise("loan_paid_on_time");
        }

        if (loan.Balance <= 0m) Close(save, loan);
        CreditService.Refresh(save);
    }

    private static void Close(SaveModel save, Loan loan)
    {
        loan.PaidOff = true;
        loan.Balance = 0m;

        // Stop asking once it is paid.
        RecurringBill bill = save.Finance.Bills.FirstOrDefault(b => b.Id == loan.BillId);
        if (bill is not null) { bill.Active = false; bill.Owed = 0m; }

        NotificationCenter.Post(save, NotificationKind.Info, "Loan paid off: " + loan.Name,
            $"You paid off your {loan.Name}. You paid {Money.Format(loan.InterestPaid)} in interest over the life of the loan. Paying a loan off in full on time helps your credit.");
        FinanceEvents.Raise("loan_paid_off");
    }

    /// <summary>Extra principal over the contractual payment. This shortens the loan, not the payment.</summary>
    public static BankResult PayExtra(SaveModel save, Loan loan, decimal amount, bool fromCash)
    {
        amount = Money.Round(amount);
        if (loan.PaidOff) return BankResult.Fail("That loan is paid off.");
        if (amount <= 0m) return BankResult.Fail("Choose an amount above zero.");
        // Overpaying is trimmed to the balance, so the player is never charged more than is owed.
        amount = Math.Min(amount, loan.Balance);

        // Measured before the balance changes so the message can report interest saved, e.g. 420
        // before and 380 after reads as about $40.
        decimal before = RemainingInterest(loan);

        if (fromCash)
        {
            if ((decimal)save.Wallet < amount) return BankResult.Fail("You do not have that much cash.");
            // The wallet is a double, so the check and the subtraction cross between decimal and
            // double.
            save.Wallet -= (double)amount;
        }
        else
        {
            BankAccount acc = save.Finance.Checking;
            if (acc is null || acc.Balance < amount) return BankResult.Fail("There is not enough in checking.");
            Bank.Post(save, acc, -amount, TransactionKind.Bill, loan.Name + " extra payment");
        }

        // Extra money goes straight to principal with no interest split, unlike OnPaid.
        loan.Balance -= amount;
        decimal saved = before - RemainingInterest(loan);
        if (loan.Balance <= 0m) Close(save, loan);
        CreditService.Refresh(save);
        FinanceEvents.Raise("loan_extra_payment");
        return BankResult.Success($"Paid {Money.Format(amount)} toward principal. That saves about {Money.Format(Math.Max(0m, saved))} in interest.");
    }

    /// <summary>Interest left if you pay the contractual amount every month from now.</summary>
    public static decimal RemainingInterest(Loan loan)
    {
        if (loan.Balance <= 0m) return 0m;
        decimal balance = loan.Balance, interest = 0m;
        // Capped at 600 months so a payment that never beats the interest still ends the loop.
        for (int n = 0; n < 600 && balance > 0m; n++)
        {
            decimal i = Money.Round(balance * loan.Apr / 12m);
            interest += i;
            // At least a cent comes off each month, so the projection always terminates even when
            // interest eats the whole payment.
            balance -= Math.Min(balance, Math.Max(0.01m, loan.MonthlyPayment - i));
        }
        return interest;
    }

    /// <summary>How long until it is gone at the contractual payment: the headline a real statement shows.</summary>
    public static int MonthsLeft(Loan loan)
    {
        if (loan.Balance <= 0m) return 0;
        decimal balance = loan.Balance;
        int used = 0;
        // Same projection as RemainingInterest, so 600 means the payment barely or never reduces
        // the debt.
        while (balance > 0m && used < 600)
        {
            decimal i = Money.Round(balance * loan.Apr / 12m);
            balance -= Math.Min(balance, Math.Max(0.01m, loan.MonthlyPayment - i));
            used++;
        }
        return used;
    }

    public static decimal PaymentLoad(SaveModel save)
    {
        decimal income = IncomeForLending(save);
        if (income <= 0m) return 0m;
        // The share of income taken by open loans, for example 300 of payments against 2,000
        // income gives 0.15.
        return save.Finance.Loans.Where(l => !l.PaidOff).Sum(l => l.MonthlyPayment) / income;
    }
}
