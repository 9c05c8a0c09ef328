using System.Collections.Generic;

namespace WelneLia.Core.Finance;

/// <summary>
/// One point on the score's history: where the score was in a given month.
/// </summary>
public sealed class ScorePoint
{
	/// <summary>The game month the score was taken in.</summary>
	public int MonthIndex { get; set; }

	/// <summary>The score then.</summary>
	public int Score { get; set; }
}

/// <summary>
/// An application awaiting its review.
/// </summary>
public sealed class PendingApplication
{
	/// <summary>Unique within a save.</summary>
	public string Id { get; set; } = "";

	/// <summary>The catalogue product applied for.</summary>
	public string ProductId { get; set; } = "";

	/// <summary>The deposit a secured application puts down (0 otherwise).</summary>
	public decimal Deposit { get; set; }

	/// <summary>The day the player applied.</summary>
	public int AppliedDay { get; set; }

	/// <summary>The day the review lands.</summary>
	public int DecisionDay { get; set; }
}

/// <summary>
/// The player's credit file: what the score is computed from, plus its
/// history and pending applications.
/// </summary>
public sealed class CreditFile
{
	/// <summary>On-time payments reported so far.</summary>
	public int OnTimePayments { get; set; }

	/// <summary>Day of each hard inquiry.</summary>
	public List<int> Inquiries { get; set; } = new List<int>();

	/// <summary>Credit events in day order.</summary>
	public List<CreditEvent> Events { get; set; } = new List<CreditEvent>();

	/// <summary>The score's history, for the report's score-history section.</summary>
	public List<ScorePoint> History { get; set; } = new List<ScorePoint>();

	/// <summary>Applications submitted but not yet reviewed.</summary>
	public List<PendingApplication> Pending { get; set; } = new List<PendingApplication>();

	/// <summary>Product id -> day a declined application may be retried.</summary>
	public Dictionary<string, int> DeclinedUntil { get; set; } = new Dictionary<string, int>();

	/// <summary>Last computed score (0 until the first computation).</summary>
	public int LastScore { get; set; }

	/// <summary>In-game day the first card was opened (-1: none yet).</summary>
	public int FirstCardDay { get; set; } = -1;
}
