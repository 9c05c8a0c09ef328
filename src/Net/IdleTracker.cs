namespace WelneLia.Core.Net;

/// <summary>The launcher's view of whether its player is actually at the machine. A change in
/// the observed input signature, or any input held, counts as activity; after
/// <see cref="Timeout"/> without any, the player is idle.</summary>
public sealed class IdleTracker
{
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(3);

    private long _signature = long.MinValue;
    private DateTime _lastActivity = DateTime.MinValue;

    public void Observe(long signature, bool somethingHeld, DateTime nowUtc)
    {
        // The first observation always counts as activity, so the tracker starts counting from the
        // first frame rather than reading as idle.
        if (_lastActivity == DateTime.MinValue || signature != _signature || somethingHeld)
        {
            _lastActivity = nowUtc;
        }
        _signature = signature;
    }

    /// <summary>
    /// Nothing observed yet is never idle. Idle needs strictly more than 3 minutes without
    /// activity.
    /// </summary>
    public bool IsIdle(DateTime nowUtc) => _lastActivity != DateTime.MinValue && nowUtc - _lastActivity > Timeout;
}
