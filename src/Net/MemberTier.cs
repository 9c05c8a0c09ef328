namespace WelneLia.Core.Net;

/// <summary>The account's membership as the backend reports it: free, a paid subscription, or platinum.</summary>
public enum MemberTier
{
    Free,
    Paid,
    Platinum,
}
