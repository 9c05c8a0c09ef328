/*
 * Declares the record for an item offered for purchase and the mutable state kept for a car the
 * player owns, including purchase day, fuel and any linked loan id.
 */
namespace WelneLia.Core.Finance;

/// <summary>Something the player can buy.</summary>
public sealed record PurchaseOffer(string Id, PurchaseKind Kind, string Name, string Description, decimal Price);

public sealed class OwnedCar
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public int PurchaseDay { get; set; }
    public double Fuel { get; set; } = -1;
    public string? LoanId { get; set; }
}
