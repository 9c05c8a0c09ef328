namespace WelneLia.Core.School;

/// <summary>
/// One promo card: a key, a title and the <see cref="Promo"/>s it shows.
/// </summary>
public sealed record PromoCardInfo(
    string Key,
    string Title,
    IReadOnlyList<Promo> Promos)
{
    /// <summary>The promos' bodies joined, for reading the card as a string.</summary>
    public string Body => string.Join(" ", Promos.Select(p => p.Body));
}
