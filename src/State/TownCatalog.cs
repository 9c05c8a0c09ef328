using WelneLia.Core;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.State;

/// <summary>
/// One public building in the persistent town - plain values, so the whole
/// catalog stays testable without loading a single tile.
/// </summary>
/// <param name="Mesh">The mesh the building is drawn with.</param>
/// <param name="Destination">
/// The name of the screen crossing this lot's threshold leads to, or null for
/// a lot that leads nowhere.
/// </param>
public sealed record TownLot(
    string Key,
    string DisplayName,
    string Mesh,
    Vector2 Front,
    Facing Facing,
    float TargetWidth,
    string? Destination = null,
    float MaxDepth = 14f,
    float MaxHeight = 30f);

/// <summary>
/// The town's fixed street grid, blocks, park and public building lots, in
/// world space.
/// </summary>
public static class TownMap
{
    // The full width of a street - asphalt plus a sidewalk each side.
    public const float StreetWidth = 10f;

    // The asphalt between the two sidewalks.
    public const float AsphaltWidth = 6f;

    // The pavement between an asphalt edge and a block's facade.
    public const float SidewalkWidth = 2f;

    // A city block's open ground, west to east.
    public const float BlockWidth = 24f;

    // A city block's open ground, north to south.
    public const float BlockDepth = 20f;

    /// <summary>
    /// Folder prefixes joined onto mesh names in Lots.
    /// </summary>
    private const string City = "cityfree/";
    private const string Down = "downtown/";
    private const string KComm = "kenney_commercial/";
    private const string KInd = "kenney_industrial/";

    /// <summary>
    /// Four streets each way bound three blocks in each direction, which is why IsInsideBlock loops
    /// over 0 to 2; streets are 34 apart on X and 30 apart on Z.
    /// </summary>
    public static readonly float[] StreetX = { -51f, -17f, 17f, 51f };

    public static readonly float[] StreetZ = { -45f, -15f, 15f, 45f };

    /// <summary>
    /// This covers the street grid plus 7 to 5 units of margin; GroundBounds extends well beyond it
    /// for the ground plane.
    /// </summary>
    public static readonly Rectangle Bounds = new(-58, -50, 116, 100);

    public static readonly Rectangle GroundBounds = new(-95, -85, 190, 170);

    /// <summary>
    /// The open ground inside block (<paramref name="column"/>, <paramref name="row"/>)'s own
    /// street corners, inset by half a street width on every side.
    /// </summary>
    public static (float MinX, float MinZ, float MaxX, float MaxZ) Block(int column, int row)
    {
        // The 5 is half of StreetWidth; column and row must be 0 to 2. For example, Block(0,0)
        // gives (-46, -40, -22, -20), which is 24 by 20, matching BlockWidth and BlockDepth.
        return (
            StreetX[column] + 5f,
            StreetZ[row] + 5f,
            StreetX[column + 1] - 5f,
            StreetZ[row + 1] - 5f);
    }

    /// <summary>Where a building's entrance faces.</summary>
    public static Vector2 FrontDirection(Facing facing) => facing switch
    {
        Facing.South => new Vector2(0, 1),
        Facing.East => new Vector2(1, 0),
        Facing.North => new Vector2(0, -1),
        _ => new Vector2(-1, 0),
    };

    /// <summary>
    /// Clockwise from south - every mesh in this catalog is modelled facing south.
    /// </summary>
    public static float YawDegrees(Facing facing) => facing switch
    {
        Facing.South => 0f,
        Facing.East => 90f,
        Facing.North => 180f,
        _ => 270f,
    };

    /// <summary>Lamp posts along every north-south street, alternating sides.</summary>
    public static IEnumerable<(Vector2 Position, Facing FacingRoad)> StreetLamps()
    {
        foreach (float x in StreetX)
        {
            // z takes -45, -30, ... 45, so there are seven pairs per street; lamps sit 3.5 from
            // the centre line, on the sidewalk, and are staggered by half the 15 spacing.
            for (float z = -45f; z <= 45f; z += 15f)
            {
                // Each lamp faces back toward the road, so the west-side lamp faces east.
                yield return (new Vector2(x - 3.5f, z + 7.5f), Facing.East);
                yield return (new Vector2(x + 3.5f, z - 7.5f), Facing.West);
            }
        }
    }

    /// <summary>Whether <paramref name="point"/> lies within any block's own open ground.</summary>
    public static bool IsInsideBlock(Vector2 point)
    {
        for (int column = 0; column < 3; column++)
        {
            for (int row = 0; row < 3; row++)
            {
                var block = Block(column, row);
                // The edges are inclusive, so a block edge counts as inside; Vector2.Y holds world
                // Z here.
                if (point.X >= block.MinX && point.X <= block.MaxX && point.Y >= block.MinZ && point.Y <= block.MaxZ)
                    return true;
            }
        }
        return false;
    }

    /// <summary>Whether <paramref name="point"/> lies on any street.</summary>
    public static bool IsOnStreet(Vector2 point)
    {
        foreach (float x in StreetX)
        {
            // The 5 is half of StreetWidth; each street runs only between the outer street edges,
            // so the stretch beyond the outermost streets is not on a street.
            if (Math.Abs(point.X - x) <= 5f && point.Y >= StreetZ[0] - 5f && point.Y <= StreetZ[^1] + 5f)
                return true;
        }
        foreach (float z in StreetZ)
        {
            if (Math.Abs(point.Y - z) <= 5f && point.X >= StreetX[0] - 5f && point.X <= StreetX[^1] + 5f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Just west of Home's walk-up point at (-23.5, -5.5), on the street beside it.
    /// </summary>
    public static readonly Vector2 PlayerStart = new(-21f, -5.5f);

    /// <summary>
    /// Every public building's own fixed lot: name, mesh, where the player walks
    /// up to, which way its entrance faces, and its footprint bounds.
    /// </summary>
    public static readonly IReadOnlyList<TownLot> Lots = new List<TownLot>
    {
        new("School", "High School", City + "Cube_001_Material_002_0",
            new Vector2(-34f, -21.5f), Facing.South, 20f, Destination: nameof(Screen.SchoolDay), MaxDepth: 14f, MaxHeight: 14f),
        new("CommunityCollege", "Community College", Down + "Building_Small_1",
            new Vector2(-5.5f, -21.5f), Facing.South, 12f, Destination: nameof(Screen.CommunityCollegeInterior), MaxDepth: 15f, MaxHeight: 18f),
        new("TradeSchool", "Trade School", City + "Cube_005_Material_005_0",
            new Vector2(7.5f, -21.5f), Facing.South, 9f, Destination: nameof(Screen.TradeSchoolInterior), MaxDepth: 9f, MaxHeight: 12f),
        new("Bank", "Bank", Down + "Building_Medium_2_001",
            new Vector2(30f, -21.5f), Facing.South, 15f, Destination: nameof(Screen.BankInterior), MaxDepth: 14f, MaxHeight: 26f),
        new("JobCentre", "Job Centre", City + "Cube_006_Material_006_0",
            new Vector2(41f, -21.5f), Facing.South, 9f, Destination: nameof(Screen.JobCentreInterior), MaxDepth: 8f, MaxHeight: 14f),

        // Housing
        new("Home", "Home", City + "Cube_028_Material_027_0",
            new Vector2(-23.5f, -5.5f), Facing.East, 8f, Destination: nameof(Screen.PlayerHome), MaxDepth: 8f, MaxHeight: 11f),
        new("House1", "House", City + "Cube_025_Material_025_0",
            new Vector2(-23.5f, 5.5f), Facing.East, 7f, MaxDepth: 7f, MaxHeight: 12f),
        new("House2", "House", City + "Cube_027_Material_029_0",
            new Vector2(-44.5f, -5.5f), Facing.West, 6.5f, MaxDepth: 7f, MaxHeight: 9f),
        new("House3", "House", City + "Cube_002_Material_003_0",
            new Vector2(-44.5f, 5.5f), Facing.West, 8.8f, MaxDepth: 7f, MaxHeight: 8f),
        new("Gym", "Gym", KInd + "building-e",
            new Vector2(10.5f, 0f), Facing.East, 10f, Destination: nameof(Screen.GymInterior), MaxDepth: 9f, MaxHeight: 10f),

        new("DepartmentStore", "Department Store", Down + "Building_Large_2",
            new Vector2(23.5f, 0f), Facing.West, 19.5f, Destination: nameof(Screen.DepartmentStoreInterior), MaxDepth: 17f, MaxHeight: 28f),
        new("BusStop", "Bus Stop", City + "Cube_022_Material_022_0",
            new Vector2(13.9f, 8.5f), Facing.East, 5.7f, Destination: nameof(Screen.BusStopInterior), MaxDepth: 3f, MaxHeight: 5f),

        // Commercial
        new("Grocery", "Ezi's Grocery Store", City + "Cube_012_Material_012_0",
            new Vector2(-40f, 21.5f), Facing.North, 9f, Destination: nameof(Screen.GroceryStoreInterior), MaxDepth: 8f, MaxHeight: 8f),
        new("Restaurant", "Restaurant", City + "Cube_017_Material_017_0",
            new Vector2(-27f, 21.5f), Facing.North, 9f, Destination: nameof(Screen.RestaurantInterior), MaxDepth: 8f, MaxHeight: 9f),
        new("Clinic", "Clinic", KComm + "building-e",
            new Vector2(-6f, 21.5f), Facing.North, 11f, Destination: nameof(Screen.ClinicInterior), MaxDepth: 8f, MaxHeight: 9f),
        new("GasStation", "Gas Station", City + "Cube_021_Material_021_0",
            new Vector2(7f, 21.5f), Facing.North, 9f, Destination: nameof(Screen.GasStationInterior), MaxDepth: 8f, MaxHeight: 8f),
        new("DMV", "DMV", KComm + "building-k",
            new Vector2(28f, 21.5f), Facing.North, 11f, Destination: nameof(Screen.DMVInterior), MaxDepth: 8f, MaxHeight: 10f),
        new("CarDealer", "Car Dealer", KInd + "building-b",
            new Vector2(40f, 21.5f), Facing.North, 11f, Destination: nameof(Screen.CarDealerInterior), MaxDepth: 8f, MaxHeight: 10f),
    };

    /// <summary>
    /// The central park's own grassed block.
    /// </summary>
    public static readonly Rectangle ParkLawn = new(-12, -10, 24, 20);

    /// <summary>The park's own pond - (MinX, MinZ, MaxX, MaxZ).</summary>
    public static readonly (float MinX, float MinZ, float MaxX, float MaxZ) Pond = (-6f, -4f, 3f, 3f);

    /// <summary>The sports field - (MinX, MinZ, MaxX, MaxZ).</summary>
    public static readonly (float MinX, float MinZ, float MaxX, float MaxZ) SportsField = (-44f, -38.5f, -24f, -33.5f);
}
