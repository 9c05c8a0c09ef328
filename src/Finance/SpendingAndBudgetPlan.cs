/*
 * Files money into fixed category names and keeps running monthly totals on FinanceState.
 * RecordIncome and RecordSpend add rounded amounts to those totals, and the query helpers split
 * the spend into needs, wants and fees. Close snapshots the month into a MonthlySummary, keeps the
 * last twelve, and resets the counters; Describe then turns a summary into player-facing text.
 * BudgetPlan holds per-category limits with a zero default and can be copied independently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance
{
    // Every dollar earned or spent is filed under one of these categories.
    public static class SpendCategory
    {
        public const string Food = "Food";
        public const string Transport = "Transport";
        public const string Bills = "Bills";
        public const string Health = "Health";
        public const string School = "School";
        public const string Entertainment = "Entertainment";
        public const string Shopping = "Shopping";
        public const string Home = "Home";
        public const string Fees = "Fees";
        public const string Other = "Other";

        public static readonly string[] All = { Food, Transport, Bills, Health, School, Entertainment, Shopping, Home, Fees, Other };

        /// <summary>
        /// Fees is in neither Needs nor the Wants sum, so each category counts toward at most one
        /// of needs, wants and fees.
        /// </summary>
        public static readonly HashSet<string> Needs = new HashSet<string> { Food, Transport, Bills, Health, School };

        public static bool IsNeed(string category)
        {
            return Needs.Contains(category);
        }

        /// <summary>
        /// Keywords are checked in order on the lowercased label and the first match wins. Example:
        /// "Dental cleaning" maps to Health; a label matching nothing becomes Entertainment.
        /// </summary>
        public static string ForPlaceAction(string label, bool isFood)
        {
            if (isFood)
                return Food;
            string lower = label.ToLowerInvariant();
            if (lower.Contains("clothes"))
                return Shopping;
            if (lower.Contains("household") || lower.Contains("furniture"))
                return Home;
            if (lower.Contains("nurse") || lower.Contains("dental") || lower.Contains("toiletries") || lower.Contains("vitamins")
                || lower.Contains("workout") || lower.Contains("swim") || lower.Contains("juice"))
                return Health;
            return Entertainment;
        }
    }

    public sealed class MonthlySummary
    {
        public int MonthIndex { get; set; }
        public decimal Income { get; set; }
        public Dictionary<string, decimal> Spend { get; set; } = new Dictionary<string, decimal>();
        public decimal Saved { get; set; }
        public decimal Needs { get; set; }
        public decimal Wants { get; set; }
        public decimal Fees { get; set; }
        public decimal TotalSpend { get; set; }
        public decimal Left { get; set; }
        public bool Balanced { get; set; }
        public bool HadPlan { get; set; }
        public List<string> OverPlan { get; set; } = new List<string>();
    }

    public static class Budgeting
    {
        public static void RecordIncome(SaveModel save, decimal amount)
        {
            save.Finance.MonthIncome += Money.Round(amount);
        }

        public static void RecordSpend(SaveModel save, decimal amount, string category)
        {
            amount = Money.Round(amount);
            Dictionary<string, decimal> spend = save.Finance.MonthSpend;
            // A category with no entry yet starts at zero; negative amounts are allowed and lower
            // the total, as the bill fee reclassification uses.
            spend[category] = (spend.TryGetValue(category, out decimal current) ? current : 0m) + amount;
        }

        public static decimal TotalSpend(FinanceState f)
        {
            return f.MonthSpend.Values.Sum();
        }

        public static decimal Needs(FinanceState f)
        {
            return f.MonthSpend.Where(kv => SpendCategory.IsNeed(kv.Key)).Sum(kv => kv.Value);
        }

        public static decimal Wants(FinanceState f)
        {
            // Wants covers every category that is neither a need nor Fees, including category
            // strings not listed in All.
            return f.MonthSpend.Where(kv => !SpendCategory.IsNeed(kv.Key) && kv.Key != SpendCategory.Fees).Sum(kv => kv.Value);
        }

        public static decimal Fees(FinanceState f)
        {
            return f.MonthSpend.TryGetValue(SpendCategory.Fees, out decimal fees) ? fees : 0m;
        }

        public static decimal LeftSoFar(FinanceState f)
        {
            return f.MonthIncome - TotalSpend(f);
        }

        public static MonthlySummary Close(SaveModel save, int monthIndex)
        {
            FinanceState finance = save.Finance;
            // The spend dictionary is copied, so the summary shares no dictionary with the live
            // finance state.
            var summary = new MonthlySummary
            {
                MonthIndex = monthIndex,
                Income = finance.MonthIncome,
                Spend = new Dictionary<string, decimal>(finance.MonthSpend),
                Saved = finance.MonthSaved,
                Needs = Needs(finance),
                Wants = Wants(finance),
                Fees = Fees(finance),
                TotalSpend = TotalSpend(finance),
            };
            summary.HadPlan = finance.Plan.Created;
            // Plan comparison runs before the counters are reset below, while this month's figures
            // are still in place.
            summary.OverPlan = BudgetPlanner.OverLimit(finance);
            summary.Left = summary.Income - summary.TotalSpend;
            // Balanced needs positive income, so a month with no income and no spending is not
            // balanced.
            summary.Balanced = summary.Income > 0m && summary.Left >= 0m;

            finance.Summaries.Add(summary);
            // At most twelve summaries are kept, and the oldest is dropped first.
            if (finance.Summaries.Count > 12)
                finance.Summaries.RemoveAt(0);

            finance.MonthIncome = 0m;
            finance.MonthSaved = 0m;
            finance.MonthSpend = new Dictionary<string, decimal>();
            return summary;
        }

        public static string Describe(MonthlySummary s)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Your {GameCalendar.MonthName(s.MonthIndex)} budget");
            sb.AppendLine($"Money in: {Money.Format(s.Income)}");
            // Only categories with a positive total are listed, largest first, so categories made
            // zero or negative by reclassification are hidden.
            foreach (KeyValuePair<string, decimal> entry in s.Spend.OrderByDescending(kv => kv.Value).Where(kv => kv.Value > 0m))
                sb.AppendLine($"  {entry.Key}: {Money.Format(entry.Value)}");
            sb.AppendLine($"Money out: {Money.Format(s.TotalSpend)}");
            sb.AppendLine($"Left over: {Money.Format(s.Left)}   Set aside for goals: {Money.Format(s.Saved)}");

            if (s.Income <= 0m)
            {
                sb.Append("You had no income this month. Look for work or extra hours.");
            }
            else if (!s.Balanced)
            {
                sb.Append("You spent more than you earned. Cut a want or find more income to balance the budget.");
            }
            else
            {
                // Income is positive in this branch; the shares are rounded to two places.
                // Example: needs of 450 on income of 1000 show as 0.45.
                decimal needsShare = s.Income > 0m ? s.Needs / s.Income : 0m;
                decimal wantsShare = s.Income > 0m ? s.Wants / s.Income : 0m;
                sb.Append($"Balanced. Needs took {Money.Percent(Math.Round(needsShare, 2))} and wants {Money.Percent(Math.Round(wantsShare, 2))} of your income. "
                    + "A common guide is 50% needs, 30% wants and 20% savings.");
            }

            if (s.HadPlan)
            {
                sb.Append(s.OverPlan.Count == 0
                    ? "\nYou stayed within every limit in your budget plan."
                    : "\nOver your plan: " + string.Join(", ", s.OverPlan) + ". Next month, lower a want or raise the limit if it was a real need.");
            }

            if (s.Fees > 0m)
                sb.Append($"\nYou paid {Money.Format(s.Fees)} in fees. That is money you did not have to spend.");

            return sb.ToString();
        }
    }

    public sealed class BudgetPlan
    {
        public bool Created { get; set; }
        public int MadeMonth { get; set; }
        public decimal Income { get; set; }
        public Dictionary<string, decimal> Limits { get; set; } = new Dictionary<string, decimal>();
        public decimal Savings { get; set; }

        public decimal LimitOf(string category)
        {
            // A category with no limit set reads as 0.
            return Limits.TryGetValue(category, out decimal limit) ? limit : 0m;
        }

        /// <summary>
        /// The limits dictionary is copied, so editing the copy's limits leaves the original plan
        /// unchanged.
        /// </summary>
        public BudgetPlan Copy()
        {
            return new BudgetPlan
            {
                Created = Created,
                MadeMonth = MadeMonth,
                Income = Income,
                Limits = new Dictionary<string, decimal>(Limits),
                Savings = Savings,
            };
        }
    }
}
