using WelneLia.Core.Finance;

namespace WelneLia.Core.State;

/// <summary>
/// What switching to a saved layout would cost: pieces the layout has beyond what is placed are
/// bought at catalogue price, spare ones are sold at the sell-back rate, and the rest only move.
/// A positive <see cref="Net"/> is money spent.
/// </summary>
public readonly record struct LayoutQuote(int ToBuy, int Buy, int ToSell, int SellRefund)
{
    public int Net => Buy - SellRefund;
}

/// <summary>The named layouts a save keeps (<see cref="SaveModel.SavedLayouts"/>), and switching between them.</summary>
public static class LayoutLibrary
{
    public const int MaxSlots = 5;

    /// <summary>Copies the pieces, so later moves on either side leave the other as it was.</summary>
    public static List<PlacedItem> Clone(IEnumerable<PlacedItem> items) =>
        items.Select(i => new PlacedItem { Kind = i.Kind, Col = i.Col, Row = i.Row, RotationTurns = i.RotationTurns }).ToList();

    /// <summary>
    /// Saves what is placed now under <paramref name="name"/>; a name already used (in any case) is
    /// overwritten in its slot. Null on success, otherwise the reason it was refused.
    /// </summary>
    public static string? Save(SaveModel save, string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return "Type a name for the layout first.";
        var slot = save.SavedLayouts.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (slot == null)
        {
            if (save.SavedLayouts.Count >= MaxSlots) return $"All {MaxSlots} slots are used. Delete one first.";
            slot = new SavedLayout();
            save.SavedLayouts.Add(slot);
        }
        slot.Name = name;
        slot.Items = Clone(save.PlacedFurniture);
        slot.SavedOnDay = save.Days;
        return null;
    }

    public static void Delete(SaveModel save, SavedLayout layout) => save.SavedLayouts.Remove(layout);

    /// <summary>Counts, kind by kind, what the layout needs beyond what is placed and what it leaves spare.</summary>
    public static LayoutQuote Quote(SaveModel save, SavedLayout layout)
    {
        var diff = new Dictionary<string, int>();
        foreach (var item in layout.Items) diff[item.Kind] = diff.GetValueOrDefault(item.Kind) + 1;
        foreach (var item in save.PlacedFurniture) diff[item.Kind] = diff.GetValueOrDefault(item.Kind) - 1;

        int toBuy = 0, buy = 0, toSell = 0, refund = 0;
        foreach (var (kind, n) in diff)
        {
            if (n == 0) continue;
            int price = BuildCatalog.Get(kind).Price;
            if (n > 0) { toBuy += n; buy += n * price; }
            else { toSell -= n; refund += -n * BuildCatalog.SellRefund(price); }
        }
        return new LayoutQuote(toBuy, buy, toSell, refund);
    }

    /// <summary>Null when the switch can go ahead, otherwise why not.</summary>
    public static string? CanApply(SaveModel save, SavedLayout layout)
    {
        var q = Quote(save, layout);
        return q.Net > 0 && !Payments.CanAfford(save, q.Net) ? $"Not enough money - you need ${q.Net}." : null;
    }

    /// <summary>Places the layout's pieces instead of the current ones and settles the quote.</summary>
    public static LayoutQuote Apply(SaveModel save, SavedLayout layout)
    {
        var q = Quote(save, layout);
        save.PlacedFurniture.Clear();
        save.PlacedFurniture.AddRange(Clone(layout.Items));
        Payments.Settle(save, q.Net, "Layout change", "Home");
        return q;
    }
}
