using System;

namespace WelneLia.Core.Finance;

/// <summary>
/// A credit card the player holds. Secured cards take a cash deposit;
/// unsecured cards have the limit of their product.
/// </summary>
public sealed class CreditCard
{
	/// <summary>Unique within a save.</summary>
	public string Id { get; set; } = "";

	/// <summary>The catalogue product the card was granted under.</summary>
	public string ProductId { get; set; } = "";

	/// <summary>Display name.</summary>
	public string Name { get; set; } = "";

	/// <summary>Secured or not, as granted.</summary>
	public bool Secured { get; set; }

	/// <summary>Credit limit.</summary>
	public decimal Limit { get; set; }

	/// <summary>
	/// What the cardholder owes right now. Positive is money owed.
	/// </summary>
	public decimal Balance { get; set; }

	/// <summary>Due day (-1 until set).</summary>
	public int DueDay { get; set; } = -1;

	/// <summary>Annual interest rate as a fraction.</summary>
	public decimal Apr { get; set; }

	/// <summary>The in-game day the card was opened.</summary>
	public int OpenedDay { get; set; }

	/// <summary>The deposit that funded a secured card (0 for unsecured).</summary>
	public decimal Deposit { get; set; }

	/// <summary>In-game day the current statement closes.</summary>
	public int NextStatementDay { get; set; }

	/// <summary>The amount the last statement said was owed.</summary>
	public decimal StatementBalance { get; set; }

	/// <summary>The minimum the last statement said was due.</summary>
	public decimal MinimumDue { get; set; }

	/// <summary>Payments made since the last statement, counted against the minimum.</summary>
	public decimal PaidSinceStatement { get; set; }

	/// <summary>True once this cycle's late fee has been charged.</summary>
	public bool LateFeeCharged { get; set; }

	/// <summary>True once a missed minimum has been reported to the bureaus.</summary>
	public bool LateReported { get; set; }

	/// <summary>Day the card went past due (-1 when current).</summary>
	public int PastDueDay { get; set; } = -1;

	/// <summary>The minimum that went past due.</summary>
	public decimal PastDueMinimum { get; set; }

	/// <summary>Payments made since the card went past due.</summary>
	public decimal PaidSincePastDue { get; set; }

	/// <summary>Passed to collections.</summary>
	public bool InCollections { get; set; }

	/// <summary>Closed at the player's request.</summary>
	public bool Closed { get; set; }

	/// <summary>What the monthly autopay does.</summary>
	public AutopayMode Autopay { get; set; }

	/// <summary>True once this cycle's reminder notification has been sent.</summary>
	public bool ReminderSent { get; set; }

	/// <summary>True once autopay has been tried this cycle.</summary>
	public bool AutopayTried { get; set; }

	/// <summary>Limit minus balance, never negative. Zero once closed or in collections.</summary>
	public decimal Available => Closed || InCollections ? 0m : Math.Max(0m, Limit - Balance);

	/// <summary>Utilisation as a fraction of the limit (0 when there is no limit).</summary>
	public decimal Utilisation => Limit > 0m ? Balance / Limit : 0m;
}
