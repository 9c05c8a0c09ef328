namespace WelneLia.Core.Time;

public enum TimeSpeed { Paused, Normal, Fast }

/// <summary>Global game-time speed.</summary>
public static class TimeControl
{
    public static TimeSpeed Speed { get; private set; } = TimeSpeed.Normal;

    /// <summary>The scale while fast-forwarding.</summary>
    public const double FastScale = 3;

    /// <summary>
    /// Paused gives 0, but GameClock returns early on IsPaused before this is used.
    /// </summary>
    public static double Scale => Speed switch
    {
        TimeSpeed.Paused => 0,
        TimeSpeed.Fast => FastScale,
        _ => 1
    };

    /// <summary>Clock factor applied while on a bus trip.</summary>
    public const double BusClockFactor = 0.1;
    /// <summary>
    /// Static state lasts across sessions, which is why Reset clears it.
    /// </summary>
    public static bool OnBusTrip { get; set; }

    /// <summary>
    /// What GameClock multiplies elapsed time by: the global speed (1, 0 or 3)
    /// times the bus factor (1, or 0.1 while <see cref="OnBusTrip"/>).
    /// </summary>
    public static double ClockScale => Scale * (OnBusTrip ? BusClockFactor : 1);

    public static bool IsPaused => Speed == TimeSpeed.Paused;

    public static void Set(TimeSpeed speed) => Speed = speed;

    /// <summary>F1: toggles pause; unpausing returns to Normal.</summary>
    public static void TogglePause() => Speed = Speed == TimeSpeed.Paused ? TimeSpeed.Normal : TimeSpeed.Paused;

    /// <summary>Fast → Normal only, for interruption pauses that must not overwrite an explicit Paused.</summary>
    public static bool SlowToNormal()
    {
        // Returns whether the speed changed, so a caller can tell if it slowed the game.
        if (Speed != TimeSpeed.Fast)
            return false;
        Speed = TimeSpeed.Normal;
        return true;
    }

    /// <summary>Session reset (quit to title): Normal speed and no bus trip.</summary>
    public static void Reset()
    {
        Speed = TimeSpeed.Normal;
        OnBusTrip = false;      // a new session must never start with the bus clock factor active
    }
}
