using System.Globalization;

namespace WelneLia.Core.Finance;

/// <summary>decimal amounts everywhere money is held, because a double drifts on tax over three tax years.</summary>
public static class Money
{
    /// <summary>
    /// Half-cents round away from zero, so 0.005 becomes 0.01 rather than banker's rounding to
    /// 0.00.
    /// </summary>
    public static decimal Round(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);
    public static decimal FromDouble(double amount) => Round((decimal)amount);
    /// <summary>
    /// Invariant culture keeps the comma grouping and dot decimals whatever the machine locale.
    /// </summary>
    public static string Format(decimal amount) => (amount < 0m ? "-$" : "$") + Math.Abs(amount).ToString("N2", CultureInfo.InvariantCulture);
    public static string FormatDouble(double amount) => Format(FromDouble(amount));
    public static string Percent(decimal rate) => (rate * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%";
}
