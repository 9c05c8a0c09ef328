namespace WelneLia.Core.Driving;

/// <summary>
/// The road test's parallel park as a timing game: in each step a marker sweeps to and fro across a
/// bar, and the player taps while it is inside the green window round the middle. The window
/// narrows and the marker speeds up from step to step.
/// </summary>
public sealed class ParallelParking
{
    public static readonly string[] Steps =
    {
        "pull up level with the car in front",
        "reverse and turn in towards the kerb",
        "straighten up as the car swings in",
        "stop centred in the space",
    };

    /// <summary>Bar widths the marker travels per second in the first step.</summary>
    const float Sweep = 0.6f;

    readonly List<bool> _results = new();
    /// <summary>Travel along the bar and back, 0 to 2.</summary>
    float _travel;

    /// <summary>Hit or miss for each step done so far, in step order.</summary>
    public IReadOnlyList<bool> Results => _results;
    public bool Done => _results.Count >= Steps.Length;
    /// <summary>The step being played; stays on the last one once Done.</summary>
    public int Step => Math.Min(_results.Count, Steps.Length - 1);
    /// <summary>Half the green window, as a share of the bar.</summary>
    public float TargetHalfWidth => 0.14f - 0.025f * Step;
    /// <summary>Where the marker is, 0 at the left end of the bar and 1 at the right.</summary>
    public float Marker => _travel <= 1f ? _travel : 2f - _travel;
    /// <summary>The car is parked well: every step was hit.</summary>
    public bool Ok => Done && _results.All(r => r);

    public void Update(float dt)
    {
        if (Done || dt <= 0) return;
        _travel = (_travel + dt * Sweep * (1f + 0.2f * Step)) % 2f;
    }

    /// <summary>Judges the current step on where the marker is, and starts the next from the left.</summary>
    public void Tap()
    {
        if (Done) return;
        _results.Add(Math.Abs(Marker - 0.5f) <= TargetHalfWidth);
        _travel = 0;
    }
}
