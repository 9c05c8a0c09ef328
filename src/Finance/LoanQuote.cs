namespace WelneLia.Core.Finance;

/// <summary>One month of an amortisation schedule.</summary>
public sealed record AmortisationRow(int Number, decimal Payment, decimal Interest, decimal Principal, decimal Balance);

/// <summary>The full quote for a loan: the payment, the interest, and every month of the schedule.</summary>
public sealed record LoanQuote(decimal Principal, decimal Apr, int TermMonths, decimal Payment, decimal TotalInterest,
    decimal TotalCost, List<AmortisationRow> Schedule);

/// <summary>The result of a loan application or a line increase.</summary>
public sealed record LoanDecision(bool Approved, decimal Apr, List<string> Reasons);
