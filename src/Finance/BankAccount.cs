using System;
using System.Collections.Generic;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// One line of history. Balance, amount and date are stored, never inferred, because losing track
/// of money is the most common real-world money mistake.
/// </summary>
public sealed class Transaction
{
    /// <summary>Day count from game start.</summary>
    public int Day { get; set; }
    /// <summary>
    /// The amount is signed: positive for money in, negative for money out.
    /// </summary>
    public decimal Amount { get; set; }              // signed: + money in, - money out
    public string Memo { get; set; } = "";
    public TransactionKind Kind { get; set; }
    /// <summary>
    /// This stores the account balance right after this line was applied, so history can be read
    /// without replaying earlier lines.
    /// </summary>
    public decimal Balance { get; set; }             // balance after this line
}

/// <summary>
/// A bank account. Balance lives here and nowhere else: no global money float.
/// </summary>
public sealed class BankAccount
{
    public string Id { get; set; } = "";
    public string ProductId { get; set; } = "";
    public AccountType Type { get; set; }
    public decimal Balance { get; set; }
    public int OpenedDay { get; set; }
    public bool HasDebitCard { get; set; }
    public bool OverdraftCoverage { get; set; }
    /// <summary>Pull money from savings when checking runs dry.</summary>
    public bool OverdraftFromSavings { get; set; }
    public List<Transaction> Transactions { get; set; } = new();
    public List<MonthlyStatement> Statements { get; set; } = new();

    // Running totals for the statement being accumulated.
    public decimal MonthOpeningBalance { get; set; }
    public decimal MonthDeposits { get; set; }
    /// <summary>
    /// Withdrawals are tracked separately from fees, so a statement can show each one on its own.
    /// </summary>
    public decimal MonthWithdrawals { get; set; }
    public decimal MonthFees { get; set; }
    public decimal MonthInterest { get; set; }
    public bool DirectDepositThisMonth { get; set; }
    /// <summary>
    /// This tracks the lowest point the balance reached during the current month, kept alongside
    /// the running totals.
    /// </summary>
    public decimal LowestBalanceThisMonth { get; set; }
}
