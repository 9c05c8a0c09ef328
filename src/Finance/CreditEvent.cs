namespace WelneLia.Core.Finance;

/// <summary>
/// One timestamped thing that happened on a credit card or to the credit
/// file, such as a payment, a late fee, or a closure.
/// </summary>
public sealed class CreditEvent
{
	/// <summary>In-game day the event happened.</summary>
	public int Day { get; set; }

	/// <summary>What kind of event it was.</summary>
	public CreditEventKind Kind { get; set; }

	/// <summary>The card id, when the event is about a card.</summary>
	public string CardId { get; set; } = "";

	/// <summary>Free text describing the event.</summary>
	public string Memo { get; set; } = "";
}
