namespace WelneLia.Core.Jobs;

/// <summary>A marker sweeps a track once a cycle and one stop wins the run, scored by
/// how close the catch was to the perfect band, so the whole track near it counts and
/// the band isn't the only place a run can pay.</summary>
/// <param name="ZoneStart">Track position in [0,1] where the perfect band starts.</param>
/// <param name="ZoneEnd">Track position in [0,1] where the perfect band ends.</param>
/// <param name="CyclesPerSecond">How many full sweeps per second, so a run has a pace.</param>
public sealed record TimingTask(string Title, string Prompt,
    double ZoneStart, double ZoneEnd, double CyclesPerSecond,
    string Lesson) : WorkTask(Title, Prompt, Lesson)
{
    /// <summary>1 inside the zone, falling linearly to 0 a quarter-track out.</summary>
    public double Score(double position)
    {
        // Both band edges count as inside.
        if (position >= ZoneStart && position <= ZoneEnd) return 1.0;
        // Distance is measured from the nearer band edge.
        double distance = position < ZoneStart ? ZoneStart - position : position - ZoneEnd;
        // Example: with ZoneStart 0.4, a stop at 0.3 is 0.1 out and scores 0.6. At 0.25 or more
        // out it scores 0.
        return Math.Max(0, 1.0 - distance * 4);
    }
}
