namespace WelneLia.Core.Driving;

/// <summary>What kind of drive a session is.</summary>
public enum DriveMode
{
    /// <summary>Supervised practice on a learner's permit, logged towards the road test.</summary>
    Permit,
    /// <summary>Your own car on your own licence: fuel, fines and points apply.</summary>
    Trip,
    /// <summary>The DMV road test, scored by the examiner.</summary>
    RoadTest,
    /// <summary>The practice drive the phone and the town start: a permit drive.</summary>
    Practice = Permit,
    /// <summary>The TELNELIN_DRIVE override's name for a practice drive.</summary>
    ClassA = Permit,
    /// <summary>The TELNELIN_DRIVE override's name for the road test.</summary>
    KartTest = RoadTest,
}

/// <summary>
/// Where a drive is. A road test goes on to pull over, park and finish; other drives stay Driving.
/// </summary>
public enum DrivePhase
{
    Driving,
    PullOver,
    Parking,
    Done,
}
