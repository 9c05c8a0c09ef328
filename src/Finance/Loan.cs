using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>A loan the player has taken out. Money lent is a debt the player repays to a bank.</summary>
public sealed class Loan
{
    public LoanKind Kind { get; set; }
    /// <summary>The amount borrowed.</summary>
    public decimal Principal { get; set; }
    /// <summary>What is still owed.</summary>
    public decimal Balance { get; set; }
    /// <summary>
    /// Annual percentage rate, used when the payment is set at origination.
    /// </summary>
    public decimal Apr { get; set; }
    public int TermMonths { get; set; }
    /// <summary>The scheduled amortisation payment, fixed at origination.</summary>
    public decimal MonthlyPayment { get; set; }
    public int OriginatedDay { get; set; }
    public int PaymentsMade { get; set; }
    public decimal InterestPaid { get; set; }
    public bool CoSigned { get; set; }
    /// <summary>
    /// Set once the balance is repaid. A paid-off loan keeps its record.
    /// </summary>
    public bool PaidOff { get; set; }
    /// <summary>
    /// Ids default to empty strings, never null.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>The recurring bill this debt's payment comes out on.</summary>
    public string BillId { get; set; } = "";
}
