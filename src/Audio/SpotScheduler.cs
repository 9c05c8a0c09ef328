namespace WelneLia.Core.Audio;

/// <summary>
/// Times a scene's spot sounds: each spot waits a random delay in its range, then plays one of its
/// sounds at a random pan and a jittered volume, and draws its next delay. A seed makes the run
/// repeatable.
/// </summary>
public sealed class SpotScheduler
{
    /// <summary>One sound to play now.</summary>
    public readonly record struct Play(string Name, float Volume, float Pan);

    /// <summary>How far off centre a spot may be panned.</summary>
    const float PanSpread = 0.8f;

    readonly Spot[] _spots;
    readonly float[] _waits;
    readonly Random _random;
    float _quiet;

    public SpotScheduler(IEnumerable<Spot> spots, int? seed = null)
    {
        _spots = spots.ToArray();
        _random = seed is int s ? new Random(s) : new Random();
        _waits = _spots.Select(Delay).ToArray();
    }

    float Delay(Spot spot) => spot.Min + (float)_random.NextDouble() * (spot.Max - spot.Min);

    float Spread(float range) => range * (float)(_random.NextDouble() * 2 - 1);

    /// <summary>Advances the clock by <paramref name="seconds"/> and returns what comes due.</summary>
    public List<Play> Update(float seconds)
    {
        var plays = new List<Play>();
        _quiet -= seconds;
        for (int i = 0; i < _spots.Length; i++)
        {
            _waits[i] -= seconds;
            // A spot that comes due inside another's quiet gap waits for the gap to end.
            if (_waits[i] > 0 || _quiet > 0) continue;
            Spot spot = _spots[i];
            string name = spot.Names[_random.Next(spot.Names.Length)];
            plays.Add(new Play(name, spot.Volume * (1 + Spread(spot.Jitter)), Spread(PanSpread)));
            _waits[i] = Delay(spot);
            _quiet = spot.Interval;
        }
        return plays;
    }
}
