namespace WelneLia.Core.State;

/// <summary>
/// How the player gets places in the town.
///
/// Walking is free. Buses are paid, and the fare depends on how far apart the
/// two places are (see <see cref="TownTravel.Fare"/>). That keeps it a real
/// choice: walk for free, or pay for the bus and arrive sooner. Cycling is offered but not
/// yet open (see <see cref="TownTravel.Availability"/>); driving takes your own car.
/// </summary>
public enum TravelMode { Walk, Bus, Cycle, Drive }

/// <summary>
/// The town in numbers, and the maths of getting around it.
/// The travel rules are kept here, in one place, rather than spread across screens.
/// </summary>
public static class TownTravel
{
    /// <summary>What a bus ride costs when it stays within one district.</summary>
    public const double FareSameDistrict = 1.75;

    /// <summary>One district over.</summary>
    public const double FareNextDistrict = 2.50;

    /// <summary>Two or more districts over.</summary>
    public const double FareAcrossDistricts = 3.50;

    /// <summary>Walking speed, in the town's own map units per in-game minute.</summary>
    public const double WalkUnitsPerMinute = 2.6;

    /// <summary>Buses are not every two minutes. You wait for one, then you ride.</summary>
    public const double BusWaitMinutes = 8.0;

    /// <summary>Once on, a bus is much faster than walking.</summary>
    public const double BusUnitsPerMinute = 14.0;

    /// <summary>
    /// Routes are not straight lines, so a straight-line distance is scaled up
    /// by this much.
    /// </summary>
    public const double RouteFactor = 1.3;

    /// <summary>What a bus ride costs, given how far apart the two places are.</summary>
    public static double Fare(int fromArea, int toArea) => Math.Abs(toArea - fromArea) switch
    {
        0 => FareSameDistrict,
        1 => FareNextDistrict,
        _ => FareAcrossDistricts,
    };

    /// <summary>The same fact, named: the fare's zone as a label.</summary>
    public static string FareZone(int fromArea, int toArea) => Math.Abs(toArea - fromArea) switch
    {
        0 => "same district",
        1 => "next district",
        _ => "across a district",
    };

    /// <summary>Straight-line distance, inflated for the route that is actually taken.</summary>
    public static double Distance(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy) * RouteFactor;

    /// <summary>How long the walk takes, in in-game minutes.</summary>
    public static double WalkMinutes(double distance) => Math.Max(1.0, distance / WalkUnitsPerMinute);

    /// <summary>How long the bus takes, including the wait for it in the first place.</summary>
    public static double BusMinutes(double distance) => BusWaitMinutes + (distance / BusUnitsPerMinute);

    /// <summary>
    /// Walk is never shorter than one minute, but the bus has no floor beyond its wait. Example: 26
    /// units walks in 10 minutes, and by bus takes 8 + 26/14, about 9.9.
    /// </summary>
    public static double Minutes(TravelMode mode, double distance) => mode switch
    {
        TravelMode.Walk => WalkMinutes(distance),
        TravelMode.Bus => BusMinutes(distance),
        // Any other mode: a third of the walking time.
        _ => WalkMinutes(distance) / 3.0,
    };

    /// <summary>
    /// The fare to a lot. The school is free to reach, whatever the mode.
    /// </summary>
    public static double FareTo(string lot, int fromArea, int toArea) =>
        lot == "High School" ? 0 : Fare(fromArea, toArea);

    /// <summary>What one leg by one mode costs. The fare is passed in rather
    /// than derived here.</summary>
    public static double Cost(TravelMode mode, double fare = FareSameDistrict) => mode switch
    {
        TravelMode.Walk => 0,
        TravelMode.Bus => fare,
        _ => 0,
    };

    /// <summary>Whether a mode can be taken by this player, and the note to show for it.</summary>
    public static (bool Enabled, string Note) Availability(TravelMode mode, bool canAffordBus, double fare = FareSameDistrict, string zone = "")
    {
        // Bus notes use invariant culture, so the fare always prints as $2.50 and never as $2,50.
        switch (mode)
        {
            case TravelMode.Walk:
                return (true, "Free");
            case TravelMode.Bus:
            {
                var where = zone.Length > 0 ? $" ({zone})" : "";
                // A fare of zero or less shows as free before affordability is checked, so a free
                // trip is never blocked.
                if (fare <= 0) return (true, "Free");
                if (!canAffordBus) return (false, FormattableString.Invariant($"Needs ${fare:0.00}{where}"));
                return (true, FormattableString.Invariant($"${fare:0.00}{where}"));
            }
            // Any mode past Walk and Bus is offered disabled, whatever the player can afford.
            default:
                return (false, "Unlocks later");
        }
    }

    /// <summary>The areas a player would pass through, including the one they are going to.</summary>
    public static IReadOnlyList<int> AreaSteps(int from, int to)
    {
        // Returns an empty list when from equals to. The start area is never included, so 2 to 5
        // gives 3, 4, 5 and 4 to 2 gives 3, 2.
        var steps = new List<int>();
        for (var area = from; area != to; area += Math.Sign(to - area))
        {
            steps.Add(area + Math.Sign(to - area));
        }
        return steps;
    }

    /// <summary>
    /// Where the player is heading, and how they are getting there.
    ///
    /// A screen switch resets the screen, which is why the journey is kept in
    /// here rather than on the screens themselves.
    /// </summary>
    public static class Journey
    {
        /// <summary>The lot being headed for. Null means there is no journey.</summary>
        public static string TargetLot;

        /// <summary>The lot's district when the trip starts.</summary>
        public static int TargetArea = -1;

        /// <summary>
        /// Only meaningful while Active. Clear leaves Mode and Fare as they were.
        /// </summary>
        public static TravelMode Mode;

        /// <summary>What the bus ride cost. Zero for anywhere that does not charge.</summary>
        public static double Fare;

        /// <summary>True while the player is on the way.</summary>
        public static bool Riding;

        /// <summary>How far into the ride the player is.</summary>
        public static double RideMinutes;

        /// <summary>
        /// Only TargetLot decides this. A journey with a null lot is not active, even when Riding
        /// or TargetArea is set.
        /// </summary>
        public static bool Active => TargetLot != null;

        /// <summary>
        /// Start leaves Riding and RideMinutes untouched. A trip started without Clear keeps the
        /// previous ride's progress.
        /// </summary>
        public static void Start(string lot, int area, TravelMode mode, double fare = 0)
        {
            Fare = fare;
            TargetLot = lot;
            TargetArea = area;
            Mode = mode;
        }

        /// <summary>
        /// Resets TargetArea to the -1 sentinel that means no district.
        /// </summary>
        public static void Clear()
        {
            TargetLot = null;
            TargetArea = -1;
            Riding = false;
            RideMinutes = 0;
        }
    }
}
