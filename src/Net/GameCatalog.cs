/*
 * Defines the fixed subscriptions and XP packs, builds Family plans on demand with a per-player
 * discount, and formats prices, XP amounts and play time. Play time comes from XP at 4 XP a minute
 * and is shared with Entitlement's trial text.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelneLia.Core.Net;

public enum ProductKind { Subscription, Pack, Family }

// A plan a family can buy: a subscription or an XP top-up.
// Cents are US$.
public sealed record GameProduct(
    string Id, string Title, ProductKind Kind, int Cents, int Xp, bool Yearly = false,
    int Kids = 0)
{
    /// <summary>
    /// Family prices always show cents, so 1305 gives "$13.05 a month"; other kinds drop ".00" ("$5
    /// a month"), and packs get no period suffix ("$2").
    /// </summary>
    public string PriceText => Kind == ProductKind.Family
        ? $"${Cents / 100}.{Cents % 100:00}" + (Yearly ? " a year" : " a month")
        : $"${Cents / 100}" + (Cents % 100 == 0 ? "" : $".{Cents % 100:00}")
          + (Kind == ProductKind.Subscription ? (Yearly ? " a year" : " a month") : "");

    // Per player on Family: the XP every month for each player.
    public string XpText => Kind == ProductKind.Family
        ? Xp.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " XP every month for each player"
        : Kind == ProductKind.Subscription
        ? Xp.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " XP every month"
        : Xp.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " XP";
    public string TimeText => GameCatalog.HoursText(Xp);
}

public static class GameCatalog
{
    public static readonly GameProduct SubMonth = new("sub_month", "Monthly subscription", ProductKind.Subscription, 500, 2000);
    /// <summary>
    /// Annual costs ten monthly payments but still grants 2,000 XP each month.
    /// </summary>
    public static readonly GameProduct SubYear = new("sub_year", "Annual subscription", ProductKind.Subscription, 5000, 2000, Yearly: true);
    public static readonly GameProduct Starter = new("pack_500", "Starter pack", ProductKind.Pack, 200, 500);
    public static readonly GameProduct Popular = new("pack_2000", "Popular pack", ProductKind.Pack, 500, 2000);
    public static readonly GameProduct Mega = new("pack_5000", "Mega pack", ProductKind.Pack, 1000, 5000);
    public static readonly GameProduct BestValue = new("pack_15000", "Best Value pack", ProductKind.Pack, 2000, 15000);

    /// <summary>
    /// Static initializers run in textual order, so All must stay below the products and above
    /// Subscriptions and Packs, or those filters would read null.
    /// </summary>
    public static IReadOnlyList<GameProduct> All { get; } =
        new[] { SubMonth, SubYear, Starter, Popular, Mega, BestValue };
    public static IReadOnlyList<GameProduct> Subscriptions { get; } = All.Where(p => p.Kind == ProductKind.Subscription).ToArray();
    public static IReadOnlyList<GameProduct> Packs { get; } = All.Where(p => p.Kind == ProductKind.Pack).ToArray();

    /// <summary>
    /// Returns null for an unknown id; Family products are built per call and are not in All, so
    /// "family" is never found here.
    /// </summary>
    public static GameProduct Find(string id) => All.FirstOrDefault(p => p.Id == id);

    // Per-person discount on the Family plan, by number of players.
    public static int FamilyDiscountPercent(int kids) => kids switch { 2 => 10, 3 => 13, 4 => 16, 5 => 19, _ => 0 };
    /// <summary>
    /// Example: 3 players monthly is 500 × 3 × 87 / 100 = 1305 cents; one player or more than five
    /// gets no discount.
    /// </summary>
    public static int FamilyCents(int kids, bool yearly)
        => (yearly ? 5000 : 500) * kids * (100 - FamilyDiscountPercent(kids)) / 100;

    /// <summary>
    /// Every Family product shares the id "family" whatever the player count or term, and its Xp is
    /// per player.
    /// </summary>
    public static GameProduct Family(int kids, bool yearly)
        => new("family", $"Family plan, {kids} players", ProductKind.Family,
               FamilyCents(kids, yearly), 2000, yearly, kids);

    // 4 XP a minute of play.
    public static double Hours(int xp) => xp / 4.0 / 60.0;
    /// <summary>
    /// The switch to hours is at 1.5 hours, which is 360 XP: 200 XP shows "50 minutes" and 500 XP
    /// shows "2.1 hours".
    /// </summary>
    public static string HoursText(int xp)
    {
        var h = Hours(xp);
        return h >= 1.5
            ? h.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " hours"
            : (h * 60).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " minutes";
    }
}
