using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Audio;

/// <summary>
/// One decorated place's sound held as DATA (not a live instance): a
/// center, a radius, and what it sounds like.
/// </summary>
public readonly record struct Emitter(Vector2 Position, float Radius, EmitterKind Kind);

/// <summary>
/// A car as the engine hears it this frame: where, how fast, bus or car.
/// </summary>
public readonly record struct CarSound(Vector2 Position, float Speed, bool IsBus);

/// <summary>
/// Who gets how loud in the town outside. The renderer keeps instances
/// alive and asks <see cref="Beds"/> every frame, so two plazas sound
/// different BECAUSE they are different places.
/// </summary>
public static class TownSoundMix
{
    /// <summary>1 at the source, 0 at the radius, squared.</summary>
    public static float Falloff(float distance, float radius)
    {
        // A zero or negative radius means silent, which also keeps the division below from
        // dividing by zero. A listener at or past the edge gets exactly 0, and callers rely on
        // that to skip the emitter.
        if (radius <= 0 || distance >= radius) return 0f;
        float f = 1f - distance / radius;
        // Squaring makes the sound drop off faster near the edge. At distance 6 with radius 24, f
        // = 0.75 and the gain is 0.5625; at distance 12 the gain is 0.25.
        return f * f;
    }

    /// <summary>Hours of the day in which each emitter kind is heard.</summary>
    public static bool ActiveAt(EmitterKind kind, double hour) => kind switch
    {
        EmitterKind.Playground => hour >= 9 && hour < 19,
        EmitterKind.Crowd => hour >= 8 && hour < 23,
        EmitterKind.HouseMusicA or EmitterKind.HouseMusicB
            => hour >= 10 && hour < 23.5,
        EmitterKind.HouseTv => hour >= 15 && hour < 24,
        EmitterKind.HouseMower => hour >= 9 && hour < 18,
        _ => true,
    };

    /// <summary>Which emitted patch a kind names: other houses play their
    /// OWN tracks and their OWN shows, so a block of them is a block of
    /// different radios.</summary>
    public static string HouseSound(EmitterKind kind) => kind switch
    {
        EmitterKind.HouseMusicA => "house_music_a",
        EmitterKind.HouseMusicB => "house_music_b",
        EmitterKind.HouseTv => "house_tv",
        _ => "house_mower",
    };

    /// <summary>
    /// Mowers sit slightly under music and TV, at 0.55 against 0.6.
    /// </summary>
    public static float HouseVolume(EmitterKind kind)
        => kind == EmitterKind.HouseMower ? 0.55f : 0.6f;

    /// <summary>Which generated-house emitter a plot gets. Music leads,
    /// TV second, the mower where nothing else spoke.</summary>
    public static EmitterKind? HouseKindFor(int index)
    {
        // The order of these tests decides overlaps. A multiple of 4 always gets music, even where
        // a later test would also match; 12 gives MusicB, not TV. Multiples of 8 (0, 8, 16) get A,
        // and other multiples of 4 (4, 12) get B.
        if (index % 4 == 0) return index % 8 == 0 ? EmitterKind.HouseMusicA : EmitterKind.HouseMusicB;
        // Only reached when the index is not a multiple of 4: 2, 7, 17 and 22 give TV.
        if (index % 5 == 2) return EmitterKind.HouseTv;
        // The mower only goes to indices the two tests above skipped, such as 3 and 14. Every
        // other plot gets no emitter.
        if (index % 11 == 3) return EmitterKind.HouseMower;
        return null;
    }

    /// <summary>Bed volumes this frame, keyed by file name. Traffic grows
    /// with cars within range and with clock-driven busyness, and is not
    /// scaled down at night.</summary>
    public static Dictionary<string, float> Beds(
        Vector2 listener, IReadOnlyList<Emitter> emitters, int treesNear,
        float edgeDistance, int carsNear, double hour, float night, string areaId)
    {
        // The night value is clamped, so an out-of-range value cannot make day-scaled beds
        // negative or louder than full.
        float day = Math.Clamp(1f - night, 0f, 1f);
        var beds = new Dictionary<string, float>();
        // Several sources feed one bed by name; birds come from both trees and playgrounds. Each
        // addition is capped, so a bed never exceeds 1. Because all inputs are positive, the
        // result is min(1, sum) whatever order the emitters come in.
        void Add(string name, float v)
        {
            // Contributions at or below 0.015 are dropped rather than added. A bed with only faint
            // inputs is therefore absent from the result, not present at zero.
            if (v <= 0.015f) return;
            beds[name] = Math.Min(1f, (beds.TryGetValue(name, out var cur) ? cur : 0f) + v);
        }

        float busy = Core.World.TownTraffic.Busyness(hour);
        // 0.1 with no cars, plus 0.15 per car, capped at 0.7 from the fourth car on. That value is
        // then scaled between half and full by busyness; at busy = 0 it is halved. Night is
        // deliberately not applied here.
        Add("bed_traffic", Math.Clamp(0.1f + 0.15f * carsNear, 0f, 0.7f) * (0.5f + 0.5f * busy));
        // Any area other than "central" or "lower" gets the quietest street level.
        float street = areaId switch { "central" => 0.3f, "lower" => 0.16f, _ => 0.08f };
        // Between 23:00 and 07:00 the street bed drops to 30% of its area level; central at night
        // gives 0.09.
        Add("bed_street", (hour >= 7 && hour < 23) ? street : street * 0.3f);

        // Birds reach full strength at 45 nearby trees (0.7 before the day factor) and fall silent
        // at night.
        Add("bed_park_birds", Math.Clamp(treesNear / 45f, 0f, 1f) * 0.7f * day);
        // Wind fades in inside 24 units of the open edge. At the edge itself it is 0.55,
        // independent of the hour.
        Add("bed_wind", Falloff(edgeDistance, 24f) * 0.55f);

        foreach (var e in emitters)
        {
            // Kinds outside their hours are skipped before any distance work.
            if (!ActiveAt(e.Kind, hour)) continue;
            float f = Falloff(Vector2.Distance(listener, e.Position), e.Radius);
            // Emitters out of range contribute nothing, so the switch is skipped.
            if (f <= 0f) continue;
            // Kinds with no case here, such as house sounds, add no bed. They are played
            // separately through HouseSound and HouseVolume.
            switch (e.Kind)
            {
                case EmitterKind.Water: Add("bed_water", f * 0.7f); break;
                // A playground also brightens the bird bed, and both parts are silenced at night.
                case EmitterKind.Playground: Add("bed_kids", f * 0.65f * day); Add("bed_park_birds", f * 0.25f * day); break;
                case EmitterKind.Crowd: Add("bed_crowd", f * 0.5f); break;
            }
        }
        // Bed names with nothing above the threshold are missing from the result. A caller should
        // treat a missing key as 0.
        return beds;
    }
}
