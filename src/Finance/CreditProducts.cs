using System.Linq;

namespace WelneLia.Core.Finance;

/// <summary>
/// One kind of card the Bank will grant, with what it demands and what it
/// offers: floors for the score, history, and income, and the limit,
/// deposit range, and rate.
/// </summary>
public sealed record CreditProduct(
	string Id,
	string Name,
	bool Secured,
	int MinScore,
	int MinHistoryDays,
	decimal Limit,
	decimal MinDeposit,
	decimal MaxDeposit,
	decimal Apr,
	decimal MinMonthlyIncome,
	string Blurb);

/// <summary>
/// The catalogue: a secured card (a deposit becomes the limit), a starter
/// card, and a rewards card with a better rate.
/// </summary>
public static class CreditProducts
{
	/// <summary>Every product, in catalogue order.</summary>
	public static readonly CreditProduct[] All =
	{
		new CreditProduct("card_secured", "Secured Card", true,
			0, 0, 0m, 100m, 500m, 0.2699m, 0m,
			"For building credit. You put down a deposit (it becomes your limit), and use the card like any other. Reported to the credit bureaus."),
		new CreditProduct("card_starter", "Starter Card", false,
			600, 28, 500m, 0m, 0m, 0.2399m, 100m,
			"A first unsecured card with a $500 limit. Needs a fair credit score and some history."),
		new CreditProduct("card_rewards", "Everyday Rewards Card", false,
			680, 84, 1500m, 0m, 0m, 0.2099m, 150m,
			"A $1,500 limit and a lower rate for people with good credit."),
	};

	/// <summary>The product with that id, or null for an unknown id.</summary>
	public static CreditProduct? Get(string id)
	{
		// Ids are compared with exact, case-sensitive equality; the first match in catalogue order
		// is returned.
		return All.FirstOrDefault(p => p.Id == id);
	}
}
