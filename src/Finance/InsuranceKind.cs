namespace WelneLia.Core.Finance;

/// <summary>The kinds of insurance policy the player can hold.</summary>
public enum InsuranceKind
{
    Health,
    Auto,
    Renters,
}
