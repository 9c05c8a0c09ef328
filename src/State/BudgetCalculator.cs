/*
 * Derives tax, gross income, gross expense and net income from the save's income and expense
 * fields. Each spend or weekly reset is followed by a full recalculation, so the derived totals
 * match the inputs afterwards.
 */
namespace WelneLia.Core.State;

/// <summary>
/// Pure budget formulas over the save.
/// </summary>
public static class BudgetCalculator
{
    public static void Recalculate(SaveModel save)
    {
        // Only job income is taxed, at 12%; chores are untaxed. For example, InJob 100 and
        // InChores 20 give Tax 12 and GrossIncome 108.
        save.Tax = save.InJob * 0.12;
        save.GrossIncome = save.InJob + save.InChores - save.Tax;
        save.GrossExpense = save.ExFood + save.ExEntertainment + save.ExPhone
                            + save.ExTransport + save.ExClothing + save.ExSchool + save.ExSocial;
        save.NetIncome = save.GrossIncome - save.GrossExpense;
    }

    /// <summary>
    /// Food is taken out of the expenses before they are subtracted, so food spend never lowers the
    /// payday amount.
    /// </summary>
    public static double PaydayAmount(SaveModel save) =>
        save.GrossIncome - (save.GrossExpense - save.ExFood);

    public static void RecordFoodSpend(SaveModel save, double amount)
    {
        save.ExFood += amount;
        Recalculate(save);
    }

    /// <summary>Mirrors <see cref="RecordFoodSpend"/> for transport; recalculated so the budget stays live.</summary>
    public static void RecordTransportSpend(SaveModel save, double amount)
    {
        save.ExTransport += amount;
        Recalculate(save);
    }

    /// <summary>
    /// Only the food expense is reset; the other expense fields carry over into the new week.
    /// </summary>
    public static void StartNewWeek(SaveModel save)
    {
        save.ExFood = 0;
        Recalculate(save);
    }
}
