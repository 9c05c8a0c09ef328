namespace WelneLia.Core.Net;

/// <summary>What came of asking the backend to spend XP on play time.</summary>
public enum SpendOutcome
{
    Ok,
    Offline,
    InsufficientXp,
    SubscriptionRequired,
    Error,
}
