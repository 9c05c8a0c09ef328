namespace WelneLia.Core.Finance;

/// <summary>LA city sales tax, one rate on everything, which is also how it is taken on a bill.</summary>
public static class SalesTax
{
    public const decimal Rate = 0.07m;

    /// <summary>
    /// The tax is rounded to cents on its own before being added to the subtotal.
    /// </summary>
    public static decimal On(decimal subtotal) => Money.Round(subtotal * Rate);
    public static decimal Total(decimal subtotal) => subtotal + On(subtotal);
}
