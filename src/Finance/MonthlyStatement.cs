namespace WelneLia.Core.Finance;

/// <summary>
/// One account's month, the same shape as a real one: opening balance, what came in, what went
/// out, fees, interest earned, closing balance.
/// </summary>
public sealed class MonthlyStatement
{
    public string AccountId { get; set; } = "";
    /// <summary>
    /// This index identifies which game month the statement covers for its account.
    /// </summary>
    public int MonthIndex { get; set; }
    public decimal Opening { get; set; }
    public decimal Deposits { get; set; }
    public decimal Withdrawals { get; set; }
    public decimal Fees { get; set; }
    public decimal Interest { get; set; }
    /// <summary>
    /// Closing should equal Opening + Deposits - Withdrawals - Fees + Interest, the same shape as
    /// the running month totals on the account.
    /// </summary>
    public decimal Closing { get; set; }

    /// <summary>
    /// Whether the player has looked at this statement.
    /// </summary>
    public bool Viewed { get; set; }
}
