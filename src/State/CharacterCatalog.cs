/*
 * Holds the fixed option tables for character customisation: body types, faces grouped by body
 * type, skin and hair colour presets, hairstyles, tops, bottoms, outfits, shoes, hats, glasses and
 * a scarf. Every part entry pairs a model asset path with an RGB map texture path, and callers
 * look entries up by string key; the two colour arrays (12 skin tones from light to dark, 16 hair
 * colours) are looked up by index instead. The body keys "TypeA" and "TypeB" select the matching
 * face table and choose which of a clothing entry's two model paths applies. Hairstyles connect to
 * hat handling through HairGroup and the optional BaseHairKey. All tables are built once by static
 * initializers and are typed as read-only collections.
 */
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace WelneLia.Core.State;

/// <summary>Static registry of every selectable character option.</summary>
public static class CharacterCatalog
{
    // body types

    /// <summary>Body type keys. Each body pairs with a head type.</summary>
    public static readonly IReadOnlyDictionary<string, PartEntry> BodyTypes =
        new Dictionary<string, PartEntry>
        {
            ["TypeA"] = new PartEntry("Character/M_body", "Character/body_M/mat_body_RGBMap.1001"),
            ["TypeB"] = new PartEntry("Character/F_body", "Character/body_F/mat_body_RGBMap.1001"),
        };

    /// <summary>
    /// Shared by BodyTypes and FaceShapesByBodyType. As a positional record its two properties are
    /// init-only and it compares by value. A body and every face of the same body type name the
    /// same RGB map: TypeA and its Face1 to Face4 all use "Character/body_M/mat_body_RGBMap.1001".
    /// A face is found with two lookups, body key first: FaceShapesByBodyType["TypeB"]["Face3"]
    /// gives model "Character/F_head.003". An unknown key makes the indexer throw
    /// KeyNotFoundException, so TryGetValue is needed for keys that are not known to exist.
    /// </summary>
    public record PartEntry(string ModelPath, string RgbMapTexturePath);

    // skin colour

    public static readonly IReadOnlyList<Color> SkinTonePresets = new[]
    {
        new Color(255, 227, 200), new Color(250, 214, 181), new Color(240, 196, 162),
        new Color(224, 172, 133), new Color(198, 145, 105), new Color(176, 124, 88),
        new Color(155, 103, 72), new Color(130, 84, 60), new Color(107, 68, 48),
        new Color(86, 55, 40), new Color(66, 42, 32), new Color(48, 32, 26),
    };

    // faces

    /// <summary>Face (head) shapes per body type. Key = body type, value = face shapes for that body type.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, PartEntry>>
        FaceShapesByBodyType = new Dictionary<string, IReadOnlyDictionary<string, PartEntry>>
        {
            ["TypeA"] = new Dictionary<string, PartEntry>
            {
                ["Face1"] = new PartEntry("Character/M_head.001", "Character/body_M/mat_body_RGBMap.1001"),
                ["Face2"] = new PartEntry("Character/M_head.002", "Character/body_M/mat_body_RGBMap.1001"),
                ["Face3"] = new PartEntry("Character/M_head.003", "Character/body_M/mat_body_RGBMap.1001"),
                ["Face4"] = new PartEntry("Character/M_head.004", "Character/body_M/mat_body_RGBMap.1001"),
            },
            ["TypeB"] = new Dictionary<string, PartEntry>
            {
                ["Face1"] = new PartEntry("Character/F_head.001", "Character/body_F/mat_body_RGBMap.1001"),
                ["Face2"] = new PartEntry("Character/F_head.002", "Character/body_F/mat_body_RGBMap.1001"),
                ["Face3"] = new PartEntry("Character/F_head.003", "Character/body_F/mat_body_RGBMap.1001"),
                ["Face4"] = new PartEntry("Character/F_head.004", "Character/body_F/mat_body_RGBMap.1001"),
            },
        };

    // hair

    public static readonly IReadOnlyList<Color> HairColorPresets = new[]
    {
        new Color(20, 16, 14), new Color(48, 34, 28), new Color(74, 51, 38),
        new Color(105, 72, 48), new Color(139, 98, 62), new Color(170, 125, 76),
        new Color(196, 154, 100), new Color(224, 189, 135), new Color(240, 217, 170),
        new Color(196, 60, 40), new Color(214, 100, 60), new Color(230, 230, 235),
        new Color(60, 60, 65), new Color(120, 60, 150), new Color(50, 110, 190),
        new Color(60, 150, 90),
    };

    /// <summary>Hair length groups. Drive the hat-compatible base during character preview.</summary>
    public enum HairGroup { None, Buzzcut, Short, Medium, Long, Tied }

    /// <summary>
    /// Group is the key into HatHairstyleOverrides. HairGroup.None has no entry there, so indexing
    /// that table with it throws and TryGetValue returns false. BaseHairKey defaults to null; when
    /// set it names another key in Hairstyles, whose entry can supply a usable group when this one
    /// has none.
    /// </summary>
    public record HairEntry(string ModelPath, string RgbMapTexturePath, HairGroup Group,
        string? BaseHairKey = null);

    /// <summary>
    /// Trace for a hat: Ponytail has group Tied and base "TiedLoose1", and TiedLoose1 is also Tied,
    /// so both resolve to "Character/C_hat.hair_tied". Bangs1 to Bangs3 have group None but point
    /// at Short1, whose group is Short, so only the base link leads them to an override. Afro and
    /// Curly styles have group None and no base, so they have no override at all. The base entries
    /// carry no BaseHairKey of their own, so following the link takes one step. Twintails and Buns
    /// use the same RGB map.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, HairEntry> Hairstyles = new Dictionary<string, HairEntry>
    {
        ["Afro1"]      = new HairEntry("Character/C_hair_afro.001",               "Character/hair/hair_afro.01_RGBMap",         HairGroup.None),
        ["Afro2"]      = new HairEntry("Character/C_hair_afro.002",               "Character/hair/hair_afro.02_RGBMap",         HairGroup.None),
        ["Afro3"]      = new HairEntry("Character/C_hair_afro.003",               "Character/hair/hair_afro.03_RGBMap",         HairGroup.None),
        ["Bangs1"]     = new HairEntry("Character/C_hair_bangs.001",              "Character/hair/hair_bangs.001_RGBMap",       HairGroup.None,  "Short1"),
        ["Bangs2"]     = new HairEntry("Character/C_hair_bangs.002",              "Character/hair/hair_bangs.02_RGBMap",        HairGroup.None,  "Short1"),
        ["Bangs3"]     = new HairEntry("Character/C_hair_bangs.003",              "Character/hair/hair_bangs.03_RGBMap",        HairGroup.None,  "Short1"),
        ["Buzzcut"]    = new HairEntry("Character/C_hair_buzzcut",                "Character/hair/hair_buzzcut_RGBMap",         HairGroup.Buzzcut),
        ["Curly1"]     = new HairEntry("Character/C_hair_curly.001",              "Character/hair/hair_curly.001_RGBMap",       HairGroup.None),
        ["Curly2"]     = new HairEntry("Character/C_hair_curly.002",              "Character/hair/hair_curly.002_RGBMap",       HairGroup.None),
        ["Long1"]      = new HairEntry("Character/C_hair_long.001",               "Character/hair/hair_long.001_RGBMap",        HairGroup.Long),
        ["Medium1"]    = new HairEntry("Character/C_hair_medium.001",             "Character/hair/hair_medium.001_RGBMap",      HairGroup.Medium),
        ["Medium2"]    = new HairEntry("Character/C_hair_medium.002",             "Character/hair/hair_medium.02_RGBMap",       HairGroup.Medium),
        ["Short1"]     = new HairEntry("Character/C_hair_short.001",              "Character/hair/hair_short.001_RGBMap",       HairGroup.Short),
        ["Short2"]     = new HairEntry("Character/C_hair_short.002",              "Character/hair/hair_short.02_RGBMap",        HairGroup.Short),
        ["Short3"]     = new HairEntry("Character/C_hair_short.003",              "Character/hair/hair_short.03_RGBMap",        HairGroup.Short),
        ["Short4"]     = new HairEntry("Character/C_hair_short.004",              "Character/hair/hair_short.04_RGBMap",        HairGroup.Short),
        ["Ponytail"]   = new HairEntry("Character/C_hair_tied.001_ponytail",      "Character/hair/hair_tied.01_ponytail_RGBMap", HairGroup.Tied,  "TiedLoose1"),
        ["Bun"]        = new HairEntry("Character/C_hair_tied.001_bun",           "Character/hair/hair_tied.01_bun_RGBMap",     HairGroup.Tied,  "TiedLoose1"),
        ["TiedLoose1"] = new HairEntry("Character/C_hair_tied.001",               "Character/hair/hair_tied.01_RGBMap",         HairGroup.Tied),
        ["Twintails"]  = new HairEntry("Character/C_hair_tied.002_twintails",     "Character/hair/hair_tied.02_pigtails_RGBMap", HairGroup.Tied,  "TiedLoose2"),
        ["Buns"]       = new HairEntry("Character/C_hair_tied.002_buns",          "Character/hair/hair_tied.02_pigtails_RGBMap", HairGroup.Tied,  "TiedLoose2"),
        ["TiedLoose2"] = new HairEntry("Character/C_hair_tied.002",               "Character/hair/hair_tied.02_RGBMap",         HairGroup.Tied),
    };

    // clothing

    public record ClothingEntry(string ModelPathTypeA, string ModelPathTypeB,
        string RgbMapTexturePath);

    /// <summary>
    /// ClothingEntry holds one model per body type and a single RGB map used by both. The
    /// index-initializer syntax assigns through the dictionary indexer, so a repeated key replaces
    /// the earlier entry silently instead of throwing. Texture names contain spaces and symbols
    /// such as " - A", "-FLAT" and "+tie"; they are used exactly as written, so changing spacing or
    /// case names a different asset.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ClothingEntry> Tops =
        new Dictionary<string, ClothingEntry>
        {
            ["Top1"]  = new ClothingEntry("Character/M_top.001_shirt",        "Character/F_top.001_shirt",        "Character/tops/mat_top.001_shirt_RGBMap - A"),
            ["Top2"]  = new ClothingEntry("Character/M_top.002_jacket",       "Character/F_top.002_jacket",       "Character/tops/mat_top.002_jacket_RGBMap"),
            ["Top3"]  = new ClothingEntry("Character/M_top.003_sweater",      "Character/F_top.003_sweater",      "Character/tops/mat_top.003_RGBMap"),
            ["Top4"]  = new ClothingEntry("Character/M_top.004_shirt",        "Character/F_top.004_shirt",        "Character/tops/mat_top.004_RGBMap"),
            ["Top5"]  = new ClothingEntry("Character/M_top.005_shirtvest",    "Character/F_top.005_shirtvest",    "Character/tops/mat_top.005_RGBMap"),
            ["Top6"]  = new ClothingEntry("Character/M_top.006_openshirt+T",  "Character/F_top.006_openshirt+T",  "Character/tops/mat_top.006_RGBMap"),
            ["Top7"]  = new ClothingEntry("Character/M_top.007_smalljacket_A","Character/F_top.007_smalljacket_A","Character/tops/mat_outfit_extra.01_top_RGBMap"),
            ["Top8"]  = new ClothingEntry("Character/M_top.008_longsleeved",  "Character/F_top.008_longsleeved",  "Character/tops/mat_top.008_longsleevedshirt_RGBMap-FLAT"),
            ["Top9"]  = new ClothingEntry("Character/M_top.009_hoodie",       "Character/F_top.009_hoodie",       "Character/tops/mat_top.009_hoodie_RGBMap"),
            ["Top10"] = new ClothingEntry("Character/M_top.010_shirtandtie",  "Character/F_top.010_shirtandtie",  "Character/tops/mat_top.010_shirt+tie_RGBMap"),
            ["Top11"] = new ClothingEntry("Character/M_top.011_blazer",       "Character/F_top.011_blazer",       "Character/tops/mat_top.011_blazer_RGBMap"),
        };

    /// <summary>
    /// Uses the same ClothingEntry shape as Tops, so ModelPathTypeA and ModelPathTypeB are again
    /// chosen by the body key. Bottom6 names an outfit_extra texture from the same set as Top7's
    /// texture. Bottom2 and Bottom5 point at different shorts textures, one per model.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ClothingEntry> Bottoms =
        new Dictionary<string, ClothingEntry>
        {
            ["Bottom1"]  = new ClothingEntry("Character/M_bot.001_pants",      "Character/F_bot.001_pants",      "Character/bot/mat_bot.001_pants_RGBMap"),
            ["Bottom2"]  = new ClothingEntry("Character/M_bot.002_shorts",     "Character/F_bot.002_shorts",     "Character/bot/mat_bot.002_shorts_RGBMap"),
            ["Bottom3"]  = new ClothingEntry("Character/M_bot.003_shortskirt", "Character/F_bot.003_shortskirt", "Character/bot/mat_bot.003_shortskirt_RGBMap"),
            ["Bottom4"]  = new ClothingEntry("Character/M_bot.004_skinnyjeans", "Character/F_bot.004_skinnyjeans","Character/bot/mat_bot.004_skinny_RGBMap"),
            ["Bottom5"]  = new ClothingEntry("Character/M_bot.005_bigshorts",  "Character/F_bot.005_bigshorts",  "Character/bot/mat_bot.005_shorts_RGBMap"),
            ["Bottom6"]  = new ClothingEntry("Character/M_bot.006_loosepants", "Character/F_bot.006_loosepants", "Character/bot/mat_outfit_extra.01_bot_RGBMap"),
        };

    /// <summary>
    /// Built from the same ClothingEntry record as Tops and Bottoms, so code that picks a model
    /// path by body type works on all three tables. Each key maps to one model per body type plus
    /// one shared texture.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ClothingEntry> Outfits =
        new Dictionary<string, ClothingEntry>
        {
            ["Outfit1"] = new ClothingEntry("Character/M_outfit.001_overalls", "Character/F_outfit.001_overalls", "Character/outfits/mat_overalls_RGBMap"),
            ["Outfit2"] = new ClothingEntry("Character/M_outfit.002",          "Character/F_outfit.002",          "Character/outfits/mat_outfit.002_RGBMap"),
            ["Outfit3"] = new ClothingEntry("Character/M_outfit.003",          "Character/F_outfit.003",          "Character/outfits/mat_outfit.003_RGBMap"),
            ["Outfit4"] = new ClothingEntry("Character/M_outfit.004",          "Character/F_outfit.004",          "Character/outfits/mat_outfit.004_RGBMap"),
        };

    /// <summary>
    /// Has the same two fields as PartEntry, but it is a separate record type: record equality also
    /// compares the runtime type, so a SharedPartEntry never equals a PartEntry even when both
    /// paths match. It holds a single model path because these parts use one model for both body
    /// types.
    /// </summary>
    public record SharedPartEntry(string ModelPath, string RgbMapTexturePath);

    /// <summary>
    /// Each of the seven entries names an F_-prefixed model, and no body-type variant exists, so
    /// the same shoe model is used whatever the body key. Keys run from Shoes1 to Shoes7 without
    /// gaps.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SharedPartEntry> Shoes =
        new Dictionary<string, SharedPartEntry>
        {
            ["Shoes1"] = new SharedPartEntry("Character/F_shoes.001_boots",       "Character/shoes/mat_boots_RGBMap"),
            ["Shoes2"] = new SharedPartEntry("Character/F_shoes.002_sneakers",   "Character/shoes/mat_shoes.002_sneakers_RGBMap"),
            ["Shoes3"] = new SharedPartEntry("Character/F_shoes.003_flipflop",   "Character/shoes/mat_shoes.003_flipflop_RGBMap"),
            ["Shoes4"] = new SharedPartEntry("Character/F_shoes.004_sandals",    "Character/shoes/mat_shoes.004_sandals_RGBMap"),
            ["Shoes5"] = new SharedPartEntry("Character/F_shoes.005_highboots",  "Character/shoes/mat_shoes.005_boots_RGBMap"),
            ["Shoes6"] = new SharedPartEntry("Character/F_shoes.006_lowsneakers","Character/shoes/mat_shoes.006_lowsneaker_RGBMap"),
            ["Shoes7"] = new SharedPartEntry("Character/F_shoes.007_chelsea",    "Character/shoes/mat_shoes.007_chelsea_RGBMap"),
        };

    /// <summary>
    /// A hat entry supplies only the hat model and its texture. The hair shown beneath a hat comes
    /// from HatHairstyleOverrides through the current hairstyle's HairGroup and not from the hat
    /// entry. Three hats are listed, keyed by descriptive names and not by numbers.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SharedPartEntry> Hats =
        new Dictionary<string, SharedPartEntry>
        {
            ["BaseballCap"] = new SharedPartEntry("Character/C_hat.001_baseballcap",  "Character/accessories/mat_hat.01_baseballcap_RGBMap"),
            ["Beanie"]      = new SharedPartEntry("Character/C_hat.002_beanie",        "Character/accessories/mat_hat.02_beanie_RGBMap"),
            ["RacerHelmet"] = new SharedPartEntry("Character/C_hat.003_racerhelmet",   "Character/accessories/mat_hat.03_racerhelmet_RGBMap"),
        };

    /// <summary>Replaces the gender-matched hairstyle while a hat is worn.</summary>
    public static readonly IReadOnlyDictionary<HairGroup, string> HatHairstyleOverrides =
        new Dictionary<HairGroup, string>
        {
            [HairGroup.Buzzcut] = "Character/C_hat.hair_buzzcut",
            [HairGroup.Short]   = "Character/C_hat.hair_short",
            [HairGroup.Medium]  = "Character/C_hat.hair_medium",
            [HairGroup.Long]    = "Character/C_hat.hair_long",
            [HairGroup.Tied]    = "Character/C_hat.hair_tied",
        };

    /// <summary>
    /// Two frames, keyed by shape name. Both texture names contain "_02_"; each still names its own
    /// file, one ending in "square" and one in "round".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SharedPartEntry> Glasses =
        new Dictionary<string, SharedPartEntry>
        {
            ["Square"] = new SharedPartEntry("Character/C_glasses.01_square", "Character/accessories/mat_glasses_02_square_RGBMap"),
            ["Round"]  = new SharedPartEntry("Character/C_glasses.02_round",  "Character/accessories/mat_glasses_02_round_RGBMap"),
        };

    /// <summary>
    /// A single entry and not a table, so there is no key to look up and only one scarf option
    /// exists. The static readonly field cannot be reassigned, and the record's positional
    /// properties are init-only, so the paths stay fixed after type initialisation.
    /// </summary>
    public static readonly SharedPartEntry Scarf = new SharedPartEntry("Character/C_acc.001_scarf", "Character/accessories/mat_acc_001_scarf_RGBMap");
}
