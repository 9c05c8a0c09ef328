/*
 * Plans are fixed offers, and a policy links to one through PlanId and to its premium bill through
 * BillId. Active turns false when the policy is dropped. DeductibleMet resets when DeductibleYear
 * differs from the current year.
 */
namespace WelneLia.Core.Finance;

/// <summary>A plan on offer.</summary>
public sealed record InsurancePlan(
    string Id, InsuranceKind Kind, string Name, string Blurb,
    decimal MonthlyPremium, decimal Deductible, decimal Copay,
    decimal Coinsurance, bool CoversOwnVehicle = false);

/// <summary>A policy the player holds.</summary>
public sealed class InsurancePolicy
{
    public InsuranceKind Kind { get; set; }
    public string PlanId { get; set; } = "";
    public bool Active { get; set; } = true;
    public string BillId { get; set; } = "";
    public int StartedDay { get; set; }
    public decimal Premium { get; set; }
    public decimal DeductibleMet { get; set; }
    public int DeductibleYear { get; set; }
}
