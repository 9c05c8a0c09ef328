namespace WelneLia.Core.Audio;

/// <summary>
/// What a town emitter sounds like. The house kinds come last, from HouseMusicA on: TownAudio
/// tells them from the others by that order.
/// </summary>
public enum EmitterKind
{
    Water,
    Playground,
    Crowd,
    HouseMusicA,
    HouseMusicB,
    HouseTv,
    HouseMower,
}
