using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// The Bank's budget tool. A budget allocates expected income across fixed
/// bills, spending categories, and savings. Pure logic:
/// <see cref="State.SaveModel"/> provides current days and finances.
/// </summary>
public static class BudgetPlanner
{
	/// <summary>Spending categories a grown-up budgets for.</summary>
	public static readonly string[] NeedCategories =
	{
		"Food", "Transport", "Health", "School",
	};

	/// <summary>The rest of the categories.</summary>
	public static readonly string[] WantCategories =
	{
		"Entertainment", "Shopping", "Home",
	};

	/// <summary>Rounding step for plan numbers.</summary>
	public const decimal Step = 5m;

	/// <summary>What the active recurring bills should come to.</summary>
	public static decimal FixedBills(FinanceState f) =>
		f.Bills.Where(b => b.Active).Sum(b => b.Amount);

	/// <summary>
	/// What the next month's income is expected to be: the most recent month's
	/// income when there is one, otherwise 200 plus four times the average of
	/// the latest pay stubs.
	/// </summary>
	public static decimal ExpectedIncome(SaveModel save)
	{
		// The last summary wins even when pay stubs are newer; stubs only matter before the first
		// month closes or when that month earned nothing.
		FinanceState f = save.Finance;
		MonthlySummary? lastMonth = f.Summaries.LastOrDefault();
		if (lastMonth != null && lastMonth.Income > 0m)
		{
			return RoundTo(lastMonth.Income, Step);
		}

		// With stubs averaging 150 net: 200 + 150 * 4 = 800. With no stubs at all the estimate is
		// just 200.
		decimal expected = 200m;
		List<PayStub> recent = f.PayStubs.TakeLast(4).ToList();
		if (recent.Count > 0)
		{
			expected += Money.Round(recent.Average(s => s.Net)) * 4m;
		}

		return RoundTo(expected, Step);
	}

	/// <summary>
	/// Suggests a budget from income: 20 percent saving, then wants of at
	/// most 30 percent of income, then whatever is left after the bills as
	/// needs.
	/// </summary>
	public static BudgetPlan Suggest(SaveModel save)
	{
		FinanceState f = save.Finance;
		decimal income = ExpectedIncome(save);
		var p = new BudgetPlan
		{
			Income = income,
		};
		// Clamped so bills above income give zero needs rather than negative limits.
		decimal afterBills = Math.Max(0m, income - FixedBills(f));

		decimal savings = RoundDown(income * 0.20m, Step);
		// Wants take 40 percent of what remains after bills and savings, capped at 30 percent of
		// income. Income 1000, bills 300: savings 200, wants min(300, 200) = 200, needs 300.
		decimal wants = RoundDown(Math.Min(income * 0.30m, (afterBills - savings) * 0.40m), Step);
		// Savings is taken from income, not from afterBills, so heavy bills can leave needs at
		// zero while savings still stands.
		decimal needs = RoundDown(Math.Max(0m, afterBills - savings - wants), Step);

		p.Limits["Transport"] = RoundDown(needs * 0.25m, Step);
		p.Limits["Health"] = RoundDown(needs * 0.15m, Step);
		p.Limits["School"] = RoundDown(needs * 0.05m, Step);
		// Food takes the remainder so the need limits add up exactly to needs; each rounded share
		// floors down and the leftover lands here.
		p.Limits["Food"] = needs - p.Limits["Transport"] - p.Limits["Health"] - p.Limits["School"];

		p.Limits["Entertainment"] = RoundDown(wants * 0.5m, Step);
		p.Limits["Shopping"] = RoundDown(wants * 0.3m, Step);
		// Home takes the remainder for the same reason, so the want limits add up exactly to
		// wants.
		p.Limits["Home"] = wants - p.Limits["Entertainment"] - p.Limits["Shopping"];

		p.Savings = savings;
		return p;
	}

	/// <summary>Total allocated to needs.</summary>
	public static decimal NeedsTotal(BudgetPlan p, FinanceState f)
	{
		// Fixed bills count as needs here, so they weigh on the needs share in Feedback even
		// though Suggest budgets them separately.
		return FixedBills(f) + NeedCategories.Sum(p.LimitOf);
	}

	/// <summary>Total allocated to wants.</summary>
	public static decimal WantsTotal(BudgetPlan p)
	{
		return WantCategories.Sum(p.LimitOf);
	}

	/// <summary>Total allocated, including savings.</summary>
	public static decimal Total(BudgetPlan p, FinanceState f)
	{
		return NeedsTotal(p, f) + WantsTotal(p) + p.Savings;
	}

	/// <summary>
	/// What is left over after the plan, negative when the plan is more than
	/// the income.
	/// </summary>
	public static decimal Unassigned(BudgetPlan p, FinanceState f)
	{
		return p.Income - Total(p, f);
	}

	/// <summary>True when there is income and the plan does not exceed it.</summary>
	public static bool IsBalanced(BudgetPlan p, FinanceState f)
	{
		return p.Income > 0m && Unassigned(p, f) >= 0m;
	}

	/// <summary>
	/// Bank feedback on the current draft: the common thresholds for needs,
	/// wants, and savings, plus the balance check.
	/// </summary>
	public static List<string> Feedback(BudgetPlan p, FinanceState f)
	{
		var messages = new List<string>();
		decimal unassigned = Unassigned(p, f);

		// Returning early keeps the share divisions below from dividing by zero.
		if (p.Income <= 0m)
		{
			messages.Add("Start with what you expect to earn each month.");
			return messages;
		}
		if (unassigned < 0m)
		{
			messages.Add("You have planned " + Money.Format(-unassigned)
				+ " more than you earn. Trim a want or a need until the plan fits.");
		}
		else if (unassigned > 0m)
		{
			messages.Add($"{Money.Format(unassigned)} has "
				+ "no job yet. Give every dollar a job: put it in savings or a category.");
		}
		else
		{
			messages.Add("Every dollar has a job. That is a balanced budget.");
		}

		// Shares are fractions of income; a share above 1 is possible when the plan overshoots.
		decimal needsShare = NeedsTotal(p, f) / p.Income;
		decimal wantsShare = WantsTotal(p) / p.Income;
		decimal savingsShare = p.Savings / p.Income;
		if (needsShare > 0.6m)
		{
			messages.Add("Needs take " + Money.Percent(Math.Round(needsShare, 2))
				+ " of your income. That is high (a guide is about 50%): look for a bill you can cut.");
		}
		if (wantsShare > 0.35m)
		{
			messages.Add("Wants take " + Money.Percent(Math.Round(wantsShare, 2))
				+ ". A guide is about 30%.");
		}
		if (savingsShare < 0.1m)
		{
			messages.Add("You are saving " + Money.Percent(Math.Round(savingsShare, 2))
				+ ". Aim for about 20%, and at least 10%.");
		}
		else if (savingsShare >= 0.2m)
		{
			messages.Add("You are saving " + Money.Percent(Math.Round(savingsShare, 2)) + ". Well done.");
		}
		return messages;
	}

	/// <summary>Validates and stores the plan. The plan must fit within the income.</summary>
	public static BankResult Save(SaveModel save, BudgetPlan draft)
	{
		FinanceState f = save.Finance;
		// Rebase the plan on the income the Bank expects now, so a stale draft
		// does not say the wrong thing about the month ahead.
		draft.Income = ExpectedIncome(save);
		if (!IsBalanced(draft, f))
		{
			return BankResult.Fail("A budget has to fit your income. Trim something until nothing is left over that you have not planned.");
		}

		// A copy is stored so later edits to the draft do not change the saved plan.
		BudgetPlan plan = draft.Copy();
		plan.Created = true;
		plan.MadeMonth = GameCalendar.MonthIndex(save.Days);
		f.Plan = plan;
		FinanceEvents.Raise("budget_plan_made");
		return BankResult.Success("Your budget is saved. The Overview now shows how you are doing against it.");
	}

	/// <summary>Categories over their limit this month.</summary>
	public static List<string> OverLimit(FinanceState f)
	{
		var over = new List<string>();
		if (!f.Plan.Created)
		{
			return over;
		}
		foreach (string category in NeedCategories.Concat(WantCategories))
		{
			// A category with no spending reads as 0 and so is never over its limit.
			f.MonthSpend.TryGetValue(category, out decimal spent);
			if (spent > f.Plan.LimitOf(category))
			{
				over.Add(category);
			}
		}
		return over;
	}

	private static decimal RoundDown(decimal value, decimal step)
	{
		// Floors toward zero and clamps negatives to 0, so 47 becomes 45 and -3 becomes 0.
		return Math.Max(0m, Math.Floor(value / step) * step);
	}

	private static decimal RoundTo(decimal value, decimal step)
	{
		// Rounds to the nearest step with halves going up: 2.5 steps, as in 12.5, becomes 15.
		return Math.Max(0m, Math.Round(value / step, MidpointRounding.AwayFromZero) * step);
	}
}
