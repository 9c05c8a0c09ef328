/*
 * Holds one member's tier, XP, subscription, trial, age and family state, and derives from it
 * whether they may play, which catalog list to offer and the sentence describing their plan;
 * MonthsDue separately counts months owed across a billing period.
 */
using System;
using System.Collections.Generic;

namespace WelneLia.Core.Net;

public sealed record Entitlement(
    MemberTier Tier,
    int Xp,
    bool TrialClaimed,
    string SubStatus = null,
    string SubInterval = null,
    DateTime? SubPeriodEnd = null,
    int TrialXpLeft = 0,
    bool AgeKnown = true,
    bool IsMinor = false,
    string ParentEmail = null,
    bool ParentOk = false,
    bool FamilyMember = false,
    bool OwnsFamily = false)
{
    /// <summary>
    /// A subscription held as a family member does not allow plan changes, while owning the family
    /// always does.
    /// </summary>
    public bool CanManagePlan => (HasSubscription && !FamilyMember) || OwnsFamily;
    public bool IsPlatinum => Tier == MemberTier.Platinum;
    public bool HasSubscription => SubStatus is "active" or "trialing" or "past_due";
    public bool Entitled => IsPlatinum || HasSubscription;
    /// <summary>
    /// Any other non-null status, such as a canceled one, counts as lapsed; a null status is not
    /// lapsed, so PlanText falls through to the trial message.
    /// </summary>
    public bool Lapsed => SubStatus != null && !HasSubscription && !IsPlatinum;

    // which products to show: subscriptions until entitled, then XP packs
    public IReadOnlyList<GameProduct> Offered => Entitled ? GameCatalog.Packs : GameCatalog.Subscriptions;

    public string PlanText
    {
        get
        {
            if (IsPlatinum) return "Fabrikam Platinum member: no game subscription needed. You play with XP.";
            if (HasSubscription)
            {
                var term = (FamilyMember ? "Family plan (" : "") + (SubInterval == "year" ? "Annual" : "Monthly") + (FamilyMember ? ")" : "");
                var until = SubPeriodEnd.HasValue ? $", renews {SubPeriodEnd.Value:MMM d, yyyy}" : "";
                return $"{term} subscription{until}. 2,000 XP arrives every month.";
            }
            if (Lapsed) return "Your subscription has ended. Your save is safe: subscribe again any time to carry on.";
            // 4 XP is one minute of play, so below that the trial reads as used up; 720 XP left
            // shows "3 hours".
            return TrialXpLeft >= 4 ? $"Free trial: {GameCatalog.HoursText(TrialXpLeft)} of play left. Subscribe to keep playing after that."
                                    : "Your free trial is used up. Subscribe to keep playing.";
        }
    }

    // Months owed: the month we are in plus one per whole month since the period started, up to 12
    // 30.4375 days: an average month, not a calendar month
    public static int MonthsDue(DateTime periodStartUtc, DateTime nowUtc)
    {
        // Example: 45 days in gives 45 / 30.4375 = 1.48, floored to 1, plus 1 = 2 months; a now
        // before the start yields 0 or less.
        return Math.Min(12, 1 + (int)Math.Floor((nowUtc - periodStartUtc).TotalDays / 30.4375));
    }
}
