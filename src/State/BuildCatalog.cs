/*
 * Holds the shop catalogue: each `BuildItem` carries its price, category, optional tier and
 * optional `ItemEffect`, and builds its own UI text from those fields. `BuildCatalog.Items` is the
 * single list of entries. At type initialisation it is copied into a key-indexed dictionary, which
 * `Get` uses for lookups. `Search` and `InCategory` instead scan the list directly, so both return
 * items in list order. `SellRefund` turns a purchase price into the amount paid back when an item
 * is removed.
 */
namespace WelneLia.Core.State;

/// <summary>
/// A piece of furniture or decoration the player can buy. `Key` is the model's base name
/// (e.g. "bed") and also the key used to find its texture in both front ends.
/// Entries that look nice but have no game effect (plants, rugs) have a null `Effect`.
/// </summary>
public record BuildItem(string Key, BuildCategory Category, int Price,
    string Name = "", string Description = "", int Tier = 0,
    ItemEffect? Effect = null,
    string? SpriteFrom = null)
{
    /// <summary>A readable name for the UI. Falls back to Key if Name wasn't set.</summary>
    public string DisplayName => string.IsNullOrEmpty(Name) ? Key : Name;

    /// <summary>Where this sits in the quality scale, e.g. "Basic". Empty if Tier is unset.</summary>
    public string TierLabel => Tier switch
    {
        1 => "Basic",
        2 => "Comfort",
        3 => "Premium",
        _ => "",
    };

    /// <summary>
    /// Short lines for the UI describing what this item actually changes in the game,
    /// e.g. "Sleep restores to 85%" or "Homework +5%". Empty for purely decorative items.
    /// </summary>
    public IReadOnlyList<string> EffectLines
    {
        // Builds a new list on every read, so callers can't affect each other's copy. Lines come
        // out in a fixed order: sleep, then mood, then homework.
        get
        {
            var lines = new List<string>();
            // Decorative items have no effect object, so they get an empty list rather than null,
            // and the UI can iterate without a check.
            if (Effect is null) return lines;
            // The pattern only matches when a sleep value is present. The "0" format drops
            // decimals, so 85 gives "Sleep restores to 85%".
            if (Effect.SleepRestoreTo is double to) lines.Add($"Sleep restores to {to:0}%");
            // Only a positive boost is listed, so zero (and anything lower) adds no line. For the
            // queen bed this adds "Mood +12" after "Sleep restores to 100%".
            if (Effect.MoodBoost > 0) lines.Add($"Mood +{Effect.MoodBoost:0}");
            // The bonus is stored as a fraction and shown as a percentage. The study desk's 0.05
            // becomes 5, giving "Homework +5%".
            if (Effect.HomeworkBonus is double hw) lines.Add($"Homework +{hw * 100:0}%");
            return lines;
        }
    }
}

/// <summary>
/// Everything in the game that can be bought and placed. Both front ends' shops read from this,
/// so adding an item here is what puts it in the game - no need to touch the MonoGame UI code.
/// </summary>
public static class BuildCatalog
{
    // What you get back when you remove an item, as a fraction of what it cost
    public const double SellRefundFraction = 0.7;

    /// <summary>
    /// List order is the order in which `Search` and `InCategory` return items. Every `SpriteFrom`
    /// value here names the Key of another entry in this same list, such as "lamp_table" pointing
    /// at "lamp_floor". Keys are compared case-sensitively in the lookup dictionary, so
    /// "Wood_Floor2" must be written exactly.
    /// </summary>
    public static readonly IReadOnlyList<BuildItem> Items = new List<BuildItem>
    {
        // ===== Walls (priced per 3x3 segment) =====
        new("wallpainted", BuildCategory.Walls, 40, "Painted Wall", "Plain painted wall. Cheap, clean and easy to live with."),
        new("wallwallpaper", BuildCategory.Walls, 85, "Wallpaper Wall", "Patterned wallpaper to give a room some personality."),
        new("wallwooden", BuildCategory.Walls, 130, "Wood Paneling", "Warm wood panelling. Pricier than paint, but it lasts."),
        new("wallbrick", BuildCategory.Walls, 260, "Brick Wall", "Solid brick for a rugged look. Expensive per segment."),
        new("walltile", BuildCategory.Walls, 280, "Tiled Wall", "Waterproof tiles, ideal around a shower or sink."),

        // Extra wall finishes. The prefabs are scaled up to fill a 3x3 tile, so each reads as a real
        // colour without just looking like one texture.
        new("wall_plaster", BuildCategory.Walls, 70, "Plaster Wall", "Smooth plaster, the usual finish inside a home.", SpriteFrom: "wallpainted"),
        new("wall_brownsiding", BuildCategory.Walls, 110, "Wood Siding", "Brown overlapping boards, a classic exterior.", SpriteFrom: "wallpainted"),
        new("wall_whitesiding", BuildCategory.Walls, 120, "White Siding", "Clean white clapboard siding, as on many family homes.", SpriteFrom: "wallpainted"),
        new("wall_concrete", BuildCategory.Walls, 150, "Concrete Wall", "Plain poured concrete for a modern look.", SpriteFrom: "wallpainted"),
        new("wall_redbrick", BuildCategory.Walls, 200, "Red Brick Wall", "Ordinary red brick, strong and long-lasting.", SpriteFrom: "wallbrick"),

        // ===== Floors (priced per 3x3 segment) =====
        new("carpet_floor", BuildCategory.Floors, 38, "Carpet", "Soft and warm underfoot. The budget flooring choice."),
        new("rug", BuildCategory.Floors, 120, "Rug", "A decorative rug that can be laid over other flooring."),
        new("tiled_floor", BuildCategory.Floors, 140, "Tiled Floor", "Hard-wearing and easy to clean. Great for kitchens and bathrooms."),
        new("Wood_Floor2", BuildCategory.Floors, 150, "Wood Floor", "Classic hardwood flooring that looks good everywhere."),
        new("cobblestone_floor", BuildCategory.Floors, 160, "Cobblestone", "Rustic stone paving, tough but pricey."),

        new("floor_beigecarpet", BuildCategory.Floors, 45, "Beige Carpet", "Neutral wall-to-wall carpet. Cheap, soft and quiet.", SpriteFrom: "carpet_floor"),
        new("floor_concrete", BuildCategory.Floors, 90, "Polished Concrete", "A smooth, modern, easy-care floor.", SpriteFrom: "carpet_floor"),
        new("floor_whitetile", BuildCategory.Floors, 120, "White Tile", "Everyday white ceramic tile for kitchens and bathrooms.", SpriteFrom: "carpet_floor"),
        new("floor_hardwood", BuildCategory.Floors, 150, "Hardwood", "Warm natural wood planks that suit any room.", SpriteFrom: "carpet_floor"),
        new("floor_parquet", BuildCategory.Floors, 170, "Dark Parquet", "Rich, dark wood in a classic pattern.", SpriteFrom: "carpet_floor"),

        // ===== Furniture =====
        new("TrashCan", BuildCategory.Furniture, 25, "Trash Can", "Keeps the place tidy. A cheap essential."),
        new("lamp_floor", BuildCategory.Furniture, 60, "Floor Lamp", "A warm light for evenings. Makes a room feel cosier."),
        new("lamp_table", BuildCategory.Furniture, 35, "Table Lamp", "Stands on a bedside table, desk or counter. Place it on top of one.", SpriteFrom: "lamp_floor"),
        new("ceiling_light", BuildCategory.Furniture, 80, "Ceiling Light", "A ceiling lamp. Click inside a room and it hangs in the middle and lights the whole room after dark.", SpriteFrom: "lamp_floor"),
        new("bedside_pine", BuildCategory.Furniture, 100, "Bedside Table", "A small table for beside the bed."),
        new("Bookshelf_1", BuildCategory.Furniture, 150, "Bookshelf", "Storage for books and keepsakes."),
        new("study_desk", BuildCategory.Furniture, 180, "Study Desk", "A proper place to do homework.", 1, new ItemEffect(HomeworkBonus: 0.05)),
        new("dining_chair_wood", BuildCategory.Furniture, 90, "Dining Chair", "A wooden chair to match the dining table. Put a few around it.", SpriteFrom: "coffee_table_wood"),
        new("bar_stool_wood", BuildCategory.Furniture, 75, "Bar Stool", "A tall wooden stool for sitting at the kitchen counter.", SpriteFrom: "coffee_table_wood"),
        new("coffee_table_wood", BuildCategory.Furniture, 180, "Coffee Table", "A low table for the living room."),
        new("counter_basic", BuildCategory.Furniture, 220, "Kitchen Counter", "Worktop space for the kitchen."),
        new("single_bed", BuildCategory.Furniture, 250, "Single Bed", "A basic bed. You'll sleep, but not brilliantly.", 1, new ItemEffect(SleepRestoreTo: 85, MoodBoost: 5)),
        new("queen_bed", BuildCategory.Furniture, 550, "Queen Bed", "A roomy, comfortable bed. A full night's sleep and a better mood.", 2, new ItemEffect(SleepRestoreTo: 100, MoodBoost: 12), SpriteFrom: "single_bed"),
        new("dresser_pine", BuildCategory.Furniture, 280, "Dresser", "Clothes storage with plenty of drawers. Click it to change your outfit and look."),
        new("sofa_plush_single", BuildCategory.Furniture, 550, "Armchair", "A comfy seat to relax in.", 1, new ItemEffect(MoodBoost: 8)),
        new("Fridge_classic", BuildCategory.Furniture, 650, "Fridge", "Keeps food fresh. Raid it when you're hungry."),
        new("dining_table_wood", BuildCategory.Furniture, 450, "Dining Table", "A big table for meals and homework."),
        new("Tv_wood", BuildCategory.Furniture, 400, "Television", "Switch off and unwind.", 1, new ItemEffect(MoodBoost: 12)),
        new("oven_old", BuildCategory.Furniture, 700, "Oven", "Cook proper meals instead of eating out."),
        new("sofa_plush_double", BuildCategory.Furniture, 900, "Two-Seat Sofa", "A plush sofa with room for two. The best spot to relax.", 2, new ItemEffect(MoodBoost: 14), SpriteFrom: "sofa_plush_single"),

        // ===== Garden =====
        new("RoseBush", BuildCategory.Garden, 45, "Rose Bush", "A bush covered in flowers. Brightens up a front yard."),
        new("GreenBush", BuildCategory.Garden, 30, "Autumn Bush", "A bush with deep red leaves. Cheap, and good for filling a corner.", SpriteFrom: "RoseBush"),
        new("PineTree", BuildCategory.Garden, 100, "Pine Tree", "An evergreen that stays green all year."),
        new("TallPine", BuildCategory.Garden, 140, "Tall Pine", "A taller pine for a bit of privacy.", SpriteFrom: "PineTree"),
        new("OakTree", BuildCategory.Garden, 120, "Oak Tree", "A big, shady tree. Trees make a yard feel like home."),

        // ===== Doors and windows =====
        new("Window", BuildCategory.WallAttachments, 450, "Window", "Lets light in. Must go on a wall."),
        new("InternalDoor", BuildCategory.WallAttachments, 300, "Interior Door", "Connects two rooms. Must go on a wall."),
        new("FrontDoor", BuildCategory.WallAttachments, 900, "Front Door", "A sturdy entrance. Must go on a wall."),

        // ===== Bathroom =====
        new("ToiletPaper", BuildCategory.Bathroom, 12, "Toilet Paper Holder", "Small but essential."),
        new("TowelRack", BuildCategory.Bathroom, 30, "Towel Rack", "Somewhere to hang your towels."),
        new("Mirror", BuildCategory.Bathroom, 80, "Mirror", "Check your look, or change your character's appearance."),
        new("Toilet", BuildCategory.Bathroom, 220, "Toilet", "A bathroom must-have."),
        new("BathroomSink", BuildCategory.Bathroom, 350, "Bathroom Sink", "For washing up."),
        new("Shower", BuildCategory.Bathroom, 800, "Shower", "Get clean and feel fresh. Restores hygiene.", 1, new ItemEffect(MoodBoost: 8)),
    };

    /// <summary>
    /// Indexes `Items` by Key for constant-time lookups in `Get`.
    /// </summary>
    static Dictionary<string, BuildItem> BuildItemsToDict()
    {
        var dict = new Dictionary<string, BuildItem>();
        // The indexer assignment overwrites instead of throwing. If two entries shared a Key, the
        // later one would win, and `Get` could never return the earlier one.
        foreach (var it in Items) dict[it.Key] = it;
        return dict;
    }

    /// <summary>
    /// Static field initialisers run in the order they are written, so this must stay below
    /// `Items`. Moved above it, `BuildItemsToDict` would iterate a null list and type
    /// initialisation would fail.
    /// </summary>
    static readonly Dictionary<string, BuildItem> ByKey = BuildItemsToDict();

    /// <summary>
    /// The fraction is converted to decimal so the product is exact before rounding. Halves then
    /// round away from zero: a price of 45 gives 31.5, refunded as 32, and 25 gives 17.5, refunded
    /// as 18. A price of 250 gives exactly 175.
    /// </summary>
    public static int SellRefund(int price) => (int)Math.Round(price * (decimal)SellRefundFraction, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Throws `KeyNotFoundException` for an unknown or wrongly cased key rather than returning
    /// null, so callers must pass a Key taken from the catalogue.
    /// </summary>
    public static BuildItem Get(string key) => ByKey[key];

    public static IReadOnlyList<BuildItem> Search(string query)
    {
        // A null query is treated as empty, and surrounding spaces are ignored.
        string q = (query ?? "").Trim();
        // An empty or whitespace-only query returns no items, not the whole catalogue.
        if (q.Length == 0) return Array.Empty<BuildItem>();
        var matches = new List<BuildItem>();
        foreach (var item in Items)
        {
            // An item matches if any of four fields contains the query, ignoring case. The
            // category is compared by its enum member name, so "wall" matches every Walls entry
            // and also the Window and doors, whose category name "WallAttachments" contains it.
            if (item.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || item.Key.Contains(q, StringComparison.OrdinalIgnoreCase)
                || item.Description.Contains(q, StringComparison.OrdinalIgnoreCase)
                || item.Category.ToString().Contains(q, StringComparison.OrdinalIgnoreCase))
                matches.Add(item);
        }
        // Matches keep catalogue order and are not ranked by which field matched.
        return matches;
    }

    /// <summary>
    /// The filter is lazy: nothing is scanned until the result is enumerated, and each new
    /// enumeration scans `Items` again from the start.
    /// </summary>
    public static IEnumerable<BuildItem> InCategory(BuildCategory category)
    {
        // Yields in list order, so the shop shows each category in the order its entries appear in
        // `Items`.
        foreach (var item in Items)
            if (item.Category == category)
                yield return item;
    }
}
