/*
 * Handles the player's bank: opening accounts, cash deposits and withdrawals, transfers, paper
 * cheques and direct deposit. Each public operation checks its inputs first and returns a failed
 * BankResult before changing any state, so a refusal leaves the save untouched. Every balance
 * change goes through Post, which updates the balance, the running monthly statement totals and
 * the lowest balance, then trims the history. Cash lives in the save's double Wallet while
 * balances are decimal, so amounts are cast at that boundary. Money held in savings goals cannot
 * be withdrawn or transferred out of a savings account.
 */
using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// Outcome of a bank operation plus the message to show the player, whether it succeeded or failed.
/// </summary>
public readonly record struct BankResult(bool Ok, string Message)
{
    public static BankResult Fail(string message) => new(false, message);
    public static BankResult Success(string message) => new(true, message);
}

public static class Bank
{
    /// <summary>
    /// Post drops the oldest entries beyond this cap; the Balance property is kept separately, so
    /// trimming only shortens the visible history.
    /// </summary>
    public const int MaxStoredTransactions = 300;

    /// <summary>Documents a new-account form lists.</summary>
    public static string[] RequiredDocuments(FinanceState f) => f.PlayerAge >= 18
        ? ["Photo ID", "Social Security card", "Proof of address"]
        : ["Photo ID (your school ID)", "Social Security card", "Proof of address (a bill or letter from home)", "A parent or guardian to co-sign"];

    /// <summary>
    /// Opens an account of the given product, paid with cash already in the
    /// wallet. Under 18, a parent or guardian has to co-sign.
    /// </summary>
    public static BankResult Open(SaveModel save, string productId, decimal deposit, bool cosigner)
    {
        var f = save.Finance;
        var product = AccountProducts.Get(productId);
        if (product == null)
        {
            return BankResult.Fail("That account is not offered.");
        }

        // Only one account of each type is allowed, so a second checking account is refused even
        // when it is a different product.
        if (f.Accounts.Any(a => a.Type == product.Type))
        {
            return BankResult.Fail($"You already have a {product.Type.ToString().ToLowerInvariant()} account.");
        }

        if (product.StudentOnly && f.PlayerAge >= 24)
        {
            return BankResult.Fail("Student accounts are for people under 24.");
        }

        if (f.PlayerAge < 18 && !cosigner)
        {
            return BankResult.Fail("Under 18, a parent or guardian has to co-sign to open an account.");
        }

        // The deposit is rounded before the minimum and wallet checks, so those checks and the
        // posted amount all use the same value.
        deposit = Money.Round(deposit);
        if (deposit < product.MinOpeningDeposit)
        {
            return BankResult.Fail($"This account needs at least {Money.Format(product.MinOpeningDeposit)} to open.");
        }

        if ((decimal)save.Wallet < deposit)
        {
            return BankResult.Fail("You do not have that much cash with you.");
        }

        // The wallet is debited here and the new account is credited by the Post below, so the
        // cash moves rather than being duplicated.
        save.Wallet -= (double)deposit;
        var account = new BankAccount
        {
            Id = "acct" + f.NextId++,
            Type = product.Type,
            ProductId = product.Id,
            OpenedDay = save.Days,
            HasDebitCard = product.Type == AccountType.Checking,
        };
        f.Accounts.Add(account);
        Post(save, account, deposit, TransactionKind.Deposit, "Opening deposit (cash)");
        // Debit becomes the preferred payment only when the player has not chosen to prefer
        // credit.
        if (account.HasDebitCard && !f.PreferCredit)
        {
            Payments.SetPreferred(save, PayMethod.Debit);
        }

        FinanceEvents.Raise(product.Type == AccountType.Checking ? "opened_checking" : "opened_savings");
        return BankResult.Success($"Your {product.Name} account is open with {Money.Format(deposit)}."
            + (account.HasDebitCard ? " Your debit card will work straight away." : ""));
    }

    public static BankResult DepositCash(SaveModel save, BankAccount account, decimal amount)
    {
        amount = Money.Round(amount);
        if (amount <= 0m)
        {
            return BankResult.Fail("Enter an amount above zero.");
        }

        if ((decimal)save.Wallet < amount)
        {
            return BankResult.Fail("You do not have that much cash with you.");
        }

        save.Wallet -= (double)amount;
        Post(save, account, amount, TransactionKind.Deposit, "Cash deposit");
        return BankResult.Success($"Deposited {Money.Format(amount)}.");
    }

    public static BankResult WithdrawCash(SaveModel save, BankAccount account, decimal amount)
    {
        amount = Money.Round(amount);
        if (amount <= 0m)
        {
            return BankResult.Fail("Enter an amount above zero.");
        }

        // The full balance must cover the amount, and then SetAsideBlock must also allow it.
        if (account.Balance < amount)
        {
            return BankResult.Fail("There is not enough in the account for that.");
        }

        // SetAsideBlock returns null when the amount is allowed; otherwise it returns the reason
        // to show the player.
        var blocked = SetAsideBlock(save, account, amount);
        if (blocked != null)
        {
            return BankResult.Fail(blocked);
        }

        Post(save, account, -amount, TransactionKind.Withdrawal, "Cash withdrawal");
        save.Wallet += (double)amount;
        return BankResult.Success($"Withdrew {Money.Format(amount)}.");
    }

    public static BankResult Transfer(SaveModel save, BankAccount from, BankAccount to, decimal amount)
    {
        amount = Money.Round(amount);
        if (amount <= 0m)
        {
            return BankResult.Fail("Enter an amount above zero.");
        }

        if (ReferenceEquals(from, to))
        {
            return BankResult.Fail("Choose two different accounts.");
        }

        if (from.Balance < amount)
        {
            return BankResult.Fail("There is not enough in that account.");
        }

        var blocked = SetAsideBlock(save, from, amount);
        if (blocked != null)
        {
            return BankResult.Fail(blocked);
        }

        // Two postings, one out and one in, each with a memo naming the other account, so both
        // histories record the move.
        Post(save, from, -amount, TransactionKind.TransferOut, $"Transfer to {Label(to)}");
        Post(save, to, amount, TransactionKind.TransferIn, $"Transfer from {Label(from)}");
        return BankResult.Success($"Moved {Money.Format(amount)} from {Label(from)} to {Label(to)}.");
    }

    public static BankResult DepositCheque(SaveModel save, PaperCheque cheque, BankAccount account)
    {
        // Remove returns false if the cheque is no longer held, so the same cheque cannot be
        // deposited or cashed twice.
        if (!save.Finance.Cheques.Remove(cheque))
        {
            return BankResult.Fail("That cheque is no longer in your hand.");
        }

        Post(save, account, cheque.Amount, TransactionKind.Cheque, $"Cheque from {cheque.From}");
        return BankResult.Success($"Deposited the {Money.Format(cheque.Amount)} cheque from {cheque.From}.");
    }

    public static BankResult CashCheque(SaveModel save, PaperCheque cheque)
    {
        if (!save.Finance.Cheques.Remove(cheque))
        {
            return BankResult.Fail("That cheque is no longer in your hand.");
        }

        // Without an account, cashing costs 2% of the cheque, at least 3,
        // and never more than the cheque itself.
        var fee = save.Finance.Accounts.Count > 0
            ? 0m
            : Math.Max(3m, Money.Round(cheque.Amount * 0.02m));
        // Worked fees with no account: a 100 cheque gives 2, raised to 3; a 500 cheque gives 10; a
        // 2 cheque gives 3, capped to 2, so the player receives 0.
        fee = Math.Min(fee, cheque.Amount);
        save.Wallet += (double)(cheque.Amount - fee);
        return BankResult.Success(fee > 0m
            ? $"Cashed the cheque for {Money.Format(cheque.Amount - fee)} after a {Money.Format(fee)} check-cashing fee. A bank account would have saved that."
            : $"Cashed the cheque for {Money.Format(cheque.Amount)}.");
    }

    public static BankResult SetDirectDeposit(SaveModel save, BankAccount account)
    {
        // A null account stores a null id, which turns direct deposit off; the id is stored before
        // the branch, so both paths save the change.
        save.Finance.DirectDepositAccountId = account?.Id;
        if (account == null)
        {
            return BankResult.Success("Direct deposit is off. Paychecks will be paper cheques.");
        }

        FinanceEvents.Raise("direct_deposit_set");
        return BankResult.Success($"Direct deposit is on: your pay goes straight into {Label(account)}.");
    }

    /// <summary>Money held back from spending because it is in a savings goal.</summary>
    private static string? SetAsideBlock(SaveModel save, BankAccount account, decimal amount)
    {
        if (account.Type != AccountType.Savings)
        {
            return null;
        }

        // The requested amount is compared with the money not claimed by goals. For example, if 50
        // is free, withdrawing 60 is blocked but withdrawing 50 passes.
        var free = GoalService.Free(save.Finance);
        if (amount <= free)
        {
            return null;
        }

        return $"Only {Money.Format(free)} of this account is free: the rest is set aside for your savings goals."
            + " Close a goal to use that money.";
    }

    /// <summary>Sets how this checking account meets an overdraft on a debit card.</summary>
    public static void SetOverdraft(BankAccount checking, bool coverage, bool fromSavings)
    {
        checking.OverdraftCoverage = coverage;
        checking.OverdraftFromSavings = fromSavings;
    }

    public const decimal OverdraftTransferFee = 10m;

    /// <summary>
    /// Falls back to the account type's name when the product id is not found in AccountProducts.
    /// </summary>
    public static string Label(BankAccount a) => (AccountProducts.Get(a.ProductId)?.Name ?? a.Type.ToString()) + " " + MaskedNumber(a);

    /// <summary>A made-up display number that is stable per account.</summary>
    public static string MaskedNumber(BankAccount a)
    {
        // Parses the digits after "acct", or uses 1 if they are not a number. For example, acct5
        // gives 5*137 = 685, which % 6000 stays 685, plus 4000 makes "(....4685)".
        var n = int.TryParse(a.Id.AsSpan(4), out var v) ? v : 1;
        return "(...." + (4000 + (n * 137) % 6000).ToString("0000") + ")";
    }

    /// <summary>Adds a transaction and keeps the monthly summary totals current.</summary>
    public static void Post(SaveModel save, BankAccount account, decimal amount, TransactionKind kind, string memo)
    {
        // Rounded again here because callers such as DepositCheque pass unrounded amounts.
        amount = Money.Round(amount);
        account.Balance += amount;
        if (kind == TransactionKind.Fee)
        {
            // Fee amounts arrive negative, so negating them adds a positive figure to MonthFees.
            // Fees and interest are kept out of the deposit and withdrawal totals.
            account.MonthFees += -amount;
            Budgeting.RecordSpend(save, -amount, "Fees");
        }
        else if (kind == TransactionKind.Interest)
        {
            account.MonthInterest += amount;
            Budgeting.RecordIncome(save, amount);
        }
        else if (amount > 0m)
        {
            account.MonthDeposits += amount;
        }
        else if (amount < 0m)
        {
            account.MonthWithdrawals += -amount;
        }

        // Tracks the month's minimum after every posting, including postings that leave the
        // balance negative.
        if (account.Balance < account.LowestBalanceThisMonth)
        {
            account.LowestBalanceThisMonth = account.Balance;
        }

        // Each line stores the balance after it, so the history reads like a statement without
        // recalculating anything.
        account.Transactions.Add(new Transaction { Day = save.Days, Amount = amount, Kind = kind, Memo = memo, Balance = account.Balance });
        if (account.Transactions.Count > MaxStoredTransactions)
        {
            // Removes the oldest entries from the front. For example, at 301 entries the first one
            // is dropped, leaving 300.
            account.Transactions.RemoveRange(0, account.Transactions.Count - MaxStoredTransactions);
        }
    }
}
