using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.State;

/// Maps palette keys to 3D models. Each key's model, tint, scale, offset and
/// texture are given by its Entry in ByKey.
public static class ModelCatalog
{
    /// Pitch that stands an imported mesh upright.
    public const float StandUpPitch = -90f;

    /// Height of the ceiling fixture.
    public const float CeilingHeight = 2f;

    /// <summary>
    /// Whether a key is a tabletop piece placed ON a piece of furniture rather than onto
    /// the cell itself: a lamp.
    /// </summary>
    public static bool IsTabletop(string key) => key == "lamp_table";
    /// <summary>
    /// Only the exact key "ceiling_light" counts. That entry is raised by CeilingHeight through its
    /// YOffset in ByKey, so renaming the key means changing both places.
    /// </summary>
    public static bool IsCeiling(string key) => key == "ceiling_light";

    /// A tabletop piece or a ceiling fixture.
    public static bool IsOverlay(string key) => IsTabletop(key) || IsCeiling(key);

    /// Returns the entry for a builtin palette key, or false for any other key.
    public static bool TryGet(string key, out Entry entry) => ByKey.TryGetValue(key, out entry);

    /// Every supported per-slice material color, as a normalized (0..1) RGB vector.
    public static readonly IReadOnlyList<(string Name, Vector3 Rgb)> MaterialColorPalette = new (string, Vector3)[]
    {
        ("Dark_Wood",          new Vector3(0.5098f, 0.3843f, 0.2902f)),
        ("Medium_Wood",        new Vector3(0.6549f, 0.4745f, 0.3529f)),
        ("Fabric_1",           new Vector3(0.8588f, 0.7804f, 0.7333f)),
        ("Fabric_2",           new Vector3(0.7059f, 0.6275f, 0.5608f)),
        ("Fabric_3",           new Vector3(0.5922f, 0.8118f, 0.8824f)),
        ("Fabric_5",           new Vector3(0.1608f, 0.4745f, 0.5804f)),
        ("Fabric_6",           new Vector3(0.3765f, 0.6471f, 0.7765f)),
        ("Fabric_7",           new Vector3(0.9176f, 0.8863f, 0.8667f)),
        ("Fabric_8",           new Vector3(0.6627f, 0.6039f, 0.5529f)),
        ("Silver",             new Vector3(0.7922f, 0.7961f, 0.7725f)),
        ("Brass",              new Vector3(0.8510f, 0.8196f, 0.8000f)),
        ("Tarnished_Brass",    new Vector3(0.7176f, 0.6118f, 0.4588f)),
        ("Dark_Bronze",        new Vector3(0.7373f, 0.6706f, 0.6118f)),
        ("Bathroom_Tile",      new Vector3(0.6510f, 0.7255f, 0.7098f)),
        ("Counters",           new Vector3(0.4784f, 0.4784f, 0.4784f)),
        ("White",              new Vector3(1.0000f, 1.0000f, 1.0000f)),
        ("Beige",              new Vector3(0.8627f, 0.8275f, 0.7608f)),
        ("Gray",               new Vector3(0.7686f, 0.7020f, 0.6745f)),
        ("Dark_Grey",          new Vector3(0.3765f, 0.3765f, 0.3765f)),
        ("Matte_Black",        new Vector3(0.1765f, 0.1765f, 0.1765f)),
        ("LCD",                new Vector3(0.3333f, 0.3333f, 0.3333f)),
        ("Lightbulb",          new Vector3(0.9490f, 0.9451f, 0.9176f)),
        ("Kitchen_Appliance_Main", new Vector3(0.3137f, 0.3137f, 0.3137f)),
        ("Kitchen_Appliance_Trim", new Vector3(0.4392f, 0.4392f, 0.4392f)),
        ("Exterior_Wall",      new Vector3(0.7098f, 0.6118f, 0.5098f)),
    };

    /// Material name → the existing texture folder to apply on top of the color.
    public static readonly IReadOnlyDictionary<string, string> MaterialTexturePaths =
        new Dictionary<string, string>
        {
            ["Dark_Wood"] = "Textures/Wood",
            ["Medium_Wood"] = "Textures/Wood",
            ["Fabric_1"] = "Textures/Cloth",
            ["Fabric_2"] = "Textures/Cloth",
            ["Fabric_3"] = "Textures/Cloth",
            ["Fabric_5"] = "Textures/Cloth",
            ["Fabric_6"] = "Textures/Cloth",
            ["Fabric_7"] = "Textures/Cloth",
            ["Fabric_8"] = "Textures/Cloth",
            ["Silver"] = "Textures/Metal",
            ["Brass"] = "Textures/Metal",
            ["Tarnished_Brass"] = "Textures/Metal",
            ["Dark_Bronze"] = "Textures/Metal",
            ["Bathroom_Tile"] = "Textures/Tile",
            ["Counters"] = "Textures/CabinetWood",
        };

    /// <summary>
    /// Every ByKey entry uses this as its tint, so tinting leaves model and texture colors as they
    /// are.
    /// </summary>
    private static readonly Color White = Color.White;

    /// The same uniform wall stretch the original keys always had.
    private static readonly Vector3 WallScale = new(1f, 2f, 1f);

    /// The same door scale the original keys always had.
    public static readonly Vector3 DoorScale = new(1.25f, 1.0526316f, 1f);

    /// <summary>
    /// Lookups use the default string comparer, so keys are case-sensitive and must match exactly.
    /// Mixed-case keys such as "Fridge_classic" and "TrashCan" are not found by their lowercase
    /// forms. An entry with no Scale gets unit scale from EffectiveScale. A single-float Vector3
    /// such as new Vector3(0.55f) scales all three axes uniformly. The walltile Y scale of 96 /
    /// 50.4 comes to about 1.905. Each tree and bush pitch of -90 equals StandUpPitch. The
    /// lamp_table and ceiling_light keys here must stay in step with IsTabletop and IsCeiling.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Entry> ByKey = new Dictionary<string, Entry>
    {
        ["wallbrick"] = new("House/Structure_Exterior_Wall_Straight", White, WallScale, TexturePath: "Textures/Brick"),
        ["wallwallpaper"] = new("House/Structure_Exterior_Wall_Straight", White, WallScale, TexturePath: "Textures/Wallpaper"),
        ["wallwooden"] = new("House/Structure_Exterior_Wall_Straight", White, WallScale, TexturePath: "Textures/WallWood"),
        ["walltile"] = new("House/Structure_Bathroom_Tile_Wall", White, new Vector3(1f, 96f / 50.4f, 1f), TexturePath: "Textures/Tile"),
        ["wallpainted"] = new("House/Structure_Exterior_Wall_Straight", White, WallScale, TexturePath: "Textures/PaintedWall"),
        ["wall_plaster"] = new("House/Structure_Exterior_Wall_Straight", White, WallScale, TexturePath: "Textures/Plaster"),
        ["wall_brownsiding"] = new("House/Structure_Exterior_Wall_Straight", White, WallScale, TexturePath: "Textures/BrownSiding"),
        ["wall_whitesiding"] = new("House/Structure_Exterior_Wall_Straight", White, WallScale, TexturePath: "Textures/WhiteSiding"),
        ["wall_concrete"] = new("House/Structure_Exterior_Wall_Straight", White, WallScale, TexturePath: "Textures/ConcreteWall"),
        ["wall_redbrick"] = new("House/Structure_Exterior_Wall_Straight", White, WallScale, TexturePath: "Textures/RedBrick"),

        ["single_bed"] = new("House/Prop_Bedroom_Bed_Single", White, new Vector3(0.6f, 1f, 0.62f)),
        ["queen_bed"] = new("House/Prop_Bedroom_Bed_Queen", White, new Vector3(0.93f, 1f, 0.62f)),
        ["sofa_plush_double"] = new("House/Prop_Living_Room_Modular_Couch_Center", White, TexturePath: "Textures/Cloth"),
        ["sofa_plush_single"] = new("House/Prop_Living_Room_Modular_Couch_End", White, TexturePath: "Textures/Cloth"),
        ["dining_table_wood"] = new("House/Prop_Dining_Room_Table_Rectangle", White, new Vector3(0.65f, 1f, 1f), TexturePath: "Textures/Wood"),
        ["dining_chair_wood"] = new("House/Prop_Dining_Room_Chair", White, TexturePath: "Textures/Wood"),
        ["bar_stool_wood"] = new("House/Prop_Kitchen_Bar_Stool", White, TexturePath: "Textures/Wood"),
        ["coffee_table_wood"] = new("House/Prop_Living_Room_Coffee_Table", White, new Vector3(0.55f, 1f, 1f), TexturePath: "Textures/Wood"),
        ["lamp_floor"] = new("House/Prop_Misc_Lamp", White),
        ["lamp_table"] = new("House/Prop_Misc_Lamp", White, new Vector3(0.55f)),
        ["ceiling_light"] = new("House/Prop_Misc_Ceiling_Light_Large", White, Vector3.One, YOffset: CeilingHeight),
        ["Fridge_classic"] = new("House/Prop_Kitchen_Refrigerator", White),
        ["Tv_wood"] = new("House/Prop_Living_Room_TV", White),
        ["counter_basic"] = new("House/Structure_Kitchen_Cabinet_Base_Full", White),
        ["oven_old"] = new("House/Prop_Kitchen_Oven", White, new Vector3(1f, 0.9f, 1f)),
        ["TrashCan"] = new("House/Prop_Kitchen_Trashcan", White, TexturePath: "Textures/Metal"),
        ["study_desk"] = new("Wooden/Furniture_DeskDrawers_1", White, new Vector3(0.8f), 0.4623f, TexturePath: "Wooden/Wood_Color"),
        ["Bookshelf_1"] = new("Wooden/Furniture_Shelf_3", White, new Vector3(0.55f, 0.9f, 0.5f), 1.0064f, TexturePath: "Wooden/Wood_Color"),
        ["bedside_pine"] = new("Wooden/Furniture_MiniTables_1", White, new Vector3(0.65f, 1f, 0.65f), 0.3865f, TexturePath: "Wooden/Wood_Color_2"),
        ["dresser_pine"] = new("Wooden/Furniture_Cabinet_2", White, new Vector3(0.5f), 0.8465f, TexturePath: "Wooden/Wood_Color_2"),
        ["Window"] = new("House/Structure_Exterior_Window_Single", White),
        ["InternalDoor"] = new("House/Structure_Exterior_Door", White, DoorScale),
        ["FrontDoor"] = new("House/Structure_Exterior_Door", White, DoorScale),
        ["Mirror"] = new("House/Prop_Bedroom_Dresser_Mirror", White),
        ["BathroomSink"] = new("House/Structure_Bathroom_Cabinet_Sink", White),
        ["Toilet"] = new("House/Prop_Bathroom_Toilet", White),
        ["Shower"] = new("House/Prop_Bathroom_Shower", White),
        ["TowelRack"] = new("House/Prop_Bathroom_Towel_Rack", White, TexturePath: "Textures/Metal"),
        ["ToiletPaper"] = new("House/Prop_Bathroom_Toilet_Paper_Dispenser", White),

        // The tree statics import lying down; PitchDegrees pitches them upright.
        ["OakTree"] = new("Nature/CommonTree_1", White, new Vector3(0.4f), 0.243f, PitchDegrees: StandUpPitch),
        ["PineTree"] = new("Nature/Pine_1", White, new Vector3(0.4f), 0.235f, PitchDegrees: StandUpPitch),
        ["TallPine"] = new("Nature/Pine_3", White, new Vector3(0.5f), 0.235f, PitchDegrees: StandUpPitch),
        // Bushes came out lying down too.
        ["RoseBush"] = new("Nature/Bush_Common_Flowers", White, new Vector3(0.5f), 0.235f, PitchDegrees: StandUpPitch),
        ["GreenBush"] = new("Nature/Bush_Common", White, new Vector3(0.5f), 0.235f, PitchDegrees: StandUpPitch),
    };

    /// Surface heights of furniture that other pieces can be placed on, in world units.
    public static readonly IReadOnlyDictionary<string, float> SurfaceHeights =
        new Dictionary<string, float>
        {
            ["bedside_pine"] = 0.525f,
            ["dresser_pine"] = 1.03f,
            ["study_desk"] = 0.74f,
            ["counter_basic"] = 1.15f,
            ["coffee_table_wood"] = 0.40f,
            ["dining_table_wood"] = 0.95f,
        };

    /// <summary>
    /// How many collision grid cells a placement of this model occupies (Width across
    /// local X, Depth across local Z) and the offset of its pivot, in local units.
    /// </summary>
    public record CellFootprint(int Width, int Depth, float LocalPivotOffsetX = 0f, float LocalPivotOffsetZ = 0f);

    /// <summary>
    /// Only the keys listed here have a footprint entry. A Width or Depth of 2 spans two grid cells
    /// along that local axis. The Shower's LocalPivotOffsetZ of -0.5 moves its pivot half a local
    /// unit toward -Z.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, CellFootprint> Footprints =
        new Dictionary<string, CellFootprint>
        {
            ["single_bed"] = new(Width: 1, Depth: 2),
            ["queen_bed"] = new(Width: 2, Depth: 2),
            ["dining_table_wood"] = new(Width: 2, Depth: 2),
            ["Shower"] = new(Width: 1, Depth: 2, LocalPivotOffsetZ: -0.5f),
        };

    /// One mesh of a composite Entry, with its own YOffset.
    public record Part(string ModelPath, float YOffset);

    /// <summary>
    /// Entries are records, so two entries with equal fields compare equal. Parts and
    /// UseCatalogSprite keep their defaults in every ByKey entry here, so only the model path,
    /// tint, scale, offset, texture and pitch differ between keys.
    /// </summary>
    public record Entry(
        string ModelPath,
        Color Tint,
        Vector3? Scale = null,
        float YOffset = 0f,
        // When set, this entry is a composite of sub-models.
        IReadOnlyList<Part> Parts = null,
        // Optional texture sub-folder (e.g. "Textures/Metal").
        string TexturePath  = null,
        // Renders the 2D catalog sprite instead of a 3D model.
        bool UseCatalogSprite = false,
        // Rotation about X in degrees.
        float PitchDegrees = 0f)
    {
        /// <summary>
        /// The matrix product is read left to right in MonoGame's row-vector convention, so a
        /// vertex is pitched first, then lifted by YOffset, then scaled. Because scaling comes
        /// last, YOffset is scaled by EffectiveScale.Y as well. For study_desk, the 0.4623 offset
        /// at a 0.8 scale lifts the mesh by 0.36984. For ceiling_light, the offset of 2 at unit
        /// scale stays 2. Reordering the factors changes where every model sits and how it faces.
        /// </summary>
        public Vector3 EffectiveScale => Scale ?? Vector3.One;

        /// The pitch, then this entry's YOffset, then its EffectiveScale.
        public Matrix BaseMatrix =>
            Matrix.CreateRotationX(MathHelper.ToRadians(PitchDegrees))
            * Matrix.CreateTranslation(0f, YOffset, 0f)
            * Matrix.CreateScale(EffectiveScale);
    }
}
