/*
 * Maps a business style string to a fixed Soundscape: a name matching its key, a second string
 * with a level, a set of looping beds with volumes, and a set of occasional spots. ByStyle is the
 * single table. ForStyle looks up one entry and All hands out every entry, so a caller can do a
 * per-place lookup or preload everything from the same data. The second string is "school_day",
 * "home_day", "venue_gym", "venue_arcade", "@town" or null, and every null entry pairs it with a
 * level of 0f. Many bed and spot file names, such as bed_aircon, keyboard_1 and whistle_1, are
 * shared across styles at different volumes.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace WelneLia.Core.Audio;

/// <summary>
/// The table is filled once when the type initializes, and nothing here adds or removes entries
/// afterwards. Calls to ForStyle and All therefore always see the same 24 styles. A new style needs
/// its key written twice: once as the dictionary key and once as the first constructor argument.
/// </summary>
public static class Soundscapes
{
    /// <summary>
    /// Puts the file names last as a params list so each table entry reads as range, volume, then
    /// any number of variants. It builds the Spot with names first and appends two constants, 0.07f
    /// and 0.5f, that every spot shares, so changing them here retunes all styles at once. For
    /// example, S(3, 9, 0.5f, "till_beep_1", "till_beep_2") becomes new Spot(["till_beep_1",
    /// "till_beep_2"], 3, 9, 0.5f, 0.07f, 0.5f). In every entry the first number is below the
    /// second, from 1.5/4 for arcade blips up to 120/300 for plaza bells.
    /// </summary>
    private static Spot S(float min, float max, float volume, params string[] names)
        => new(names, min, max, volume, 0.07f, 0.5f);

    /// <summary>
    /// Returns the dictionary's value collection directly rather than a copy, typed read-only so
    /// callers can enumerate and count it but not change it. Its count matches the number of keys
    /// in ByStyle.
    /// </summary>
    public static IReadOnlyCollection<Soundscape> All => ByStyle.Values;

    /// <summary>
    /// The null test comes first because Dictionary.TryGetValue throws on a null key, so a place
    /// with no style gets null instead of an exception. Matching uses the default ordinal,
    /// case-sensitive comparer, so "shop" finds an entry while "Shop" or " shop" returns null, just
    /// as an unknown style does.
    /// </summary>
    public static Soundscape? ForStyle(string? style)
        => style is not null && ByStyle.TryGetValue(style, out var s) ? s : null;

    /// <summary>Keyed by business style.</summary>
    private static readonly Dictionary<string, Soundscape> ByStyle = new()
    {
        ["shop"] = new("shop", "school_day", 0.45f,
            new[] { new Bed("bed_mall", 0.6f), new Bed("bed_aircon", 0.25f) },
            new[] { S(3, 9, 0.5f, "till_beep_1", "till_beep_2"), S(9, 24, 0.45f, "trolley_1"),
                    S(30, 70, 0.4f, "doorbell_1"), S(70, 140, 0.3f, "chime_announce_1") }),

        ["burger"] = new("burger", "home_day", 0.35f,
            new[] { new Bed("bed_restaurant", 0.6f) },
            new[] { S(5, 12, 0.5f, "cook"), S(12, 30, 0.4f, "till_beep_1", "till_beep_2"),
                    S(20, 50, 0.4f, "cash"), S(4, 12, 0.4f, "cup_clink_1", "cup_clink_2"),
                    S(40, 90, 0.3f, "doorbell_1") }),

        ["cafe"] = new("cafe", "home_day", 0.4f,
            new[] { new Bed("bed_restaurant", 0.65f) },
            new[] { S(12, 35, 0.5f, "coffee_grind_1"), S(18, 45, 0.45f, "coffee_drip_1"),
                    S(4, 12, 0.5f, "cup_clink_1", "cup_clink_2"), S(60, 120, 0.3f, "microwave_1"),
                    S(25, 60, 0.35f, "doorbell_1") }),

        ["gym"] = new("gym", "venue_gym", 0.55f,
            new[] { new Bed("bed_aircon", 0.3f), new Bed("bed_roomtone", 0.3f) },
            new[] { S(3, 9, 0.55f, "weights_clank_1", "weights_clank_2", "weights_clank_3"),
                    S(40, 90, 0.3f, "whistle_1") }),

        ["clinic"] = new("clinic", null, 0f,
            new[] { new Bed("bed_roomtone", 0.5f), new Bed("bed_aircon", 0.3f) },
            new[] { S(25, 60, 0.3f, "phone_ring_1"), S(40, 90, 0.35f, "chime_announce_1"),
                    S(6, 15, 0.3f, "keyboard_1"), S(40, 90, 0.3f, "printer_1") }),

        ["bank"] = new("bank", null, 0f,
            new[] { new Bed("bed_roomtone", 0.45f), new Bed("bed_classroom", 0.22f),
                    new Bed("bed_aircon", 0.22f) },
            new[] { S(5, 14, 0.3f, "keyboard_1", "typing_1"), S(35, 80, 0.3f, "printer_1"),
                    S(30, 70, 0.3f, "phone_ring_1"), S(20, 50, 0.3f, "bell_ding_1"),
                    S(10, 25, 0.35f, "page_turn_1", "page_turn_2") }),

        ["office"] = new("office", null, 0f,
            new[] { new Bed("bed_roomtone", 0.45f), new Bed("bed_classroom", 0.2f) },
            new[] { S(4, 12, 0.3f, "keyboard_1", "typing_1"), S(20, 45, 0.3f, "phone_ring_1"),
                    S(40, 90, 0.3f, "printer_1"), S(10, 25, 0.35f, "page_turn_1", "page_turn_2"),
                    S(60, 120, 0.25f, "elevator_ding_1") }),

        ["fire"] = new("fire", null, 0f,
            new[] { new Bed("bed_roomtone", 0.4f), new Bed("bed_aircon", 0.2f) },
            new[] { S(6, 16, 0.4f, "radio_1", "radio_2"), S(45, 120, 0.3f, "fire_bell_1"),
                    S(60, 150, 0.15f, "siren_1"), S(20, 50, 0.25f, "keyboard_1") }),

        ["library"] = new("library", null, 0f,
            new[] { new Bed("bed_classroom", 0.25f), new Bed("bed_clock", 0.3f),
                    new Bed("bed_aircon", 0.2f) },
            new[] { S(5, 14, 0.45f, "page_turn_1", "page_turn_2"), S(15, 40, 0.2f, "keyboard_1") }),

        ["school"] = new("school", null, 0f,
            new[] { new Bed("bed_classroom", 0.6f), new Bed("bed_kids", 0.15f),
                    new Bed("bed_aircon", 0.2f) },
            new[] { S(6, 15, 0.4f, "page_turn_1", "page_turn_2"), S(45, 100, 0.4f, "chime_announce_1"),
                    S(20, 50, 0.25f, "keyboard_1") }),

        ["cinema"] = new("cinema", null, 0f,
            new[] { new Bed("bed_cinema", 0.7f) },
            new[] { S(70, 150, 0.15f, "applause_1"), S(40, 90, 0.2f, "cup_clink_1") }),

        ["arcade"] = new("arcade", "venue_arcade", 0.4f,
            new[] { new Bed("bed_arcade", 0.55f) },
            new[] { S(1.5f, 4, 0.4f, "arcade_blip_1", "arcade_blip_2", "arcade_blip_3", "arcade_blip_4"),
                    S(6, 14, 0.4f, "arcade_coin_1"), S(20, 50, 0.3f, "pingpong_1", "pingpong_2") }),

        ["bowling"] = new("bowling", "school_day", 0.25f,
            new[] { new Bed("bed_restaurant", 0.25f), new Bed("bed_roomtone", 0.2f) },
            new[] { S(7, 14, 0.6f, "bowling_roll_1", "bowling_roll_2"),
                    S(10, 22, 0.6f, "bowling_strike_1", "bowling_strike_2"),
                    S(30, 70, 0.3f, "cheer_1"), S(10, 22, 0.3f, "cup_clink_1") }),

        ["pool"] = new("pool", null, 0f,
            new[] { new Bed("bed_pool", 0.75f) },
            new[] { S(3, 9, 0.5f, "splash_1", "splash_2", "splash_3"), S(40, 90, 0.3f, "whistle_1") }),

        ["lobby"] = new("lobby", "home_day", 0.35f,
            new[] { new Bed("bed_roomtone", 0.4f), new Bed("bed_classroom", 0.15f) },
            new[] { S(30, 70, 0.4f, "bell_ding_1"), S(25, 60, 0.3f, "elevator_ding_1"),
                    S(40, 90, 0.3f, "elevator_door_1"), S(20, 45, 0.2f, "keyboard_1"),
                    S(60, 120, 0.25f, "phone_ring_1") }),

        ["workshop"] = new("workshop", null, 0f,
            new[] { new Bed("bed_workshop", 0.55f), new Bed("bed_aircon", 0.2f) },
            new[] { S(4, 11, 0.5f, "hammer_1", "hammer_2", "hammer_3"),
                    S(8, 20, 0.5f, "drill_1", "drill_2", "drill_3"), S(30, 60, 0.2f, "radio_1", "radio_2") }),

        ["garage"] = new("garage", null, 0f,
            new[] { new Bed("bed_garage", 0.5f) },
            new[] { S(6, 15, 0.5f, "drill_1", "drill_2", "drill_3"),
                    S(10, 25, 0.4f, "hammer_1", "hammer_2"), S(30, 70, 0.25f, "radio_1", "radio_2") }),

        ["showroom"] = new("showroom", "school_day", 0.3f,
            new[] { new Bed("bed_roomtone", 0.35f), new Bed("bed_aircon", 0.2f) },
            new[] { S(40, 90, 0.3f, "doorbell_1"), S(60, 120, 0.25f, "phone_ring_1"),
                    S(10, 30, 0.2f, "keyboard_1") }),

        ["terminal"] = new("terminal", null, 0f,
            new[] { new Bed("bed_bus", 0.45f), new Bed("bed_roomtone", 0.2f) },
            new[] { S(20, 50, 0.5f, "chime_announce_1"), S(15, 35, 0.4f, "bus_brake_1"),
                    S(30, 70, 0.3f, "bus_chime_1") }),

        ["park"] = new("park", "@town", 0.6f,
            new[] { new Bed("bed_park_birds", 0.7f), new Bed("bed_kids", 0.35f),
                    new Bed("bed_wind", 0.25f), new Bed("bed_water", 0.25f) },
            new[] { S(90, 200, 0.2f, "church_bell_1") }),

        ["plaza"] = new("plaza", "@town", 0.6f,
            new[] { new Bed("bed_water", 0.55f), new Bed("bed_crowd", 0.35f),
                    new Bed("bed_street", 0.3f), new Bed("bed_park_birds", 0.25f) },
            new[] { S(30, 80, 0.2f, "car_horn_1"), S(120, 300, 0.25f, "church_bell_1"),
                    S(120, 300, 0.12f, "siren_1") }),

        ["field"] = new("field", "@town", 0.5f,
            new[] { new Bed("bed_wind", 0.35f), new Bed("bed_park_birds", 0.4f),
                    new Bed("bed_kids", 0.3f), new Bed("bed_crowd", 0.15f) },
            new[] { S(12, 30, 0.5f, "whistle_1"), S(25, 60, 0.35f, "cheer_1") }),

        ["zoo"] = new("zoo", "@town", 0.4f,
            new[] { new Bed("bed_zoo", 0.6f), new Bed("bed_park_birds", 0.3f),
                    new Bed("bed_crowd", 0.12f), new Bed("bed_kids", 0.2f) },
            new[] { S(14, 35, 0.6f, "elephant_1"), S(20, 45, 0.6f, "lion_1", "lion_2"),
                    S(10, 25, 0.5f, "ape_1"), S(8, 20, 0.5f, "parrot_1") }),

        ["stadium"] = new("stadium", "@town", 0.4f,
            new[] { new Bed("bed_stadium", 0.6f), new Bed("bed_crowd", 0.4f) },
            new[] { S(6, 16, 0.5f, "cheer_1"), S(20, 45, 0.4f, "applause_1"),
                    S(15, 35, 0.35f, "whistle_1") }),
    };
}
