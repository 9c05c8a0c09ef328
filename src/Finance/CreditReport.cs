using System.Collections.Generic;

namespace WelneLia.Core.Finance;

/// <summary>
/// One factor the score is built from: its weight, how it scored, why, and
/// what the player can do to move it.
/// </summary>
public sealed record ScoreFactor(string Name, decimal Weight, decimal Rating, string Detail, string Advice);

/// <summary>
/// The whole estimate: whether there is a score, the number, a band word,
/// and the factors behind it.
/// </summary>
public sealed record CreditReport(bool HasScore, int Score, string Band, List<ScoreFactor> Factors)
{
	/// <summary>The word for a number, the way the Bank says it.</summary>
	public static string BandOf(int score)
	{
		// Checks run from the highest floor down, so each score gets the first band it reaches;
		// 670 is "Good", 669 is "Fair".
		if (score >= 800)
		{
			return "Exceptional";
		}
		if (score >= 740)
		{
			return "Very good";
		}
		if (score >= 670)
		{
			return "Good";
		}
		if (score >= 580)
		{
			return "Fair";
		}
		// Any score under 580 lands here, including 0 and negative values.
		return "Poor";
	}
}
