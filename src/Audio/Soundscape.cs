namespace WelneLia.Core.Audio;

/// <summary>An ambience bed: a looping sound by name and the volume it plays at.</summary>
public sealed record Bed(string Name, float Volume);

/// <summary>
/// A spot sound: one of <paramref name="names"/>, played every <paramref name="min"/> to
/// <paramref name="max"/> seconds at <paramref name="volume"/>, varied by up to ±<paramref name="jitter"/>
/// of it; after it plays, no other spot of the scene starts for <paramref name="interval"/> seconds.
/// </summary>
public sealed class Spot(string[] names, float min, float max, float volume, float jitter, float interval)
{
    public string[] Names { get; } = names;
    public float Min { get; } = min;
    public float Max { get; } = max;
    public float Volume { get; } = volume;
    public float Jitter { get; } = jitter;
    public float Interval { get; } = interval;
}

/// <summary>
/// A venue's sound: its style key, the music cue it plays (null for none, "@town" for the town's own
/// music) at a volume, the beds looped under it and its spot sounds.
/// </summary>
public sealed record Soundscape(string Style, string? Music, float MusicVolume, Bed[] Beds, Spot[] Spots);
