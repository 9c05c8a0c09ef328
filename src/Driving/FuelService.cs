using WelneLia.Core.Finance;
using WelneLia.Core.State;

namespace WelneLia.Core.Driving;

/// <summary>What a model of car holds and burns, and the mesh that draws it on the road.</summary>
public sealed record CarSpec(string Name, double TankGallons, double Mpg, string Mesh);

/// <summary>
/// The fuel in the player's car: burnt on trips, bought at the gas station, and whether a trip in
/// the car can start at all.
/// </summary>
public static class FuelService
{
    /// <summary>One spec per car the dealership sells, matched by name; the first is the fallback.</summary>
    static readonly CarSpec[] Specs =
    {
        new("Used hatchback", 11, 36, "Hatchback Car_15"),
        new("Used sedan", 14, 30, "Classic Car_9"),
        new("Used SUV", 18, 22, "Pick Up_11"),
    };

    static DrivingRules Rules => DrivingRules.Current;

    /// <summary>The car the player drives: the one bought last, or null without one.</summary>
    public static OwnedCar? ActiveCar(SaveModel save) => save.Finance.Cars.LastOrDefault();

    public static CarSpec SpecFor(OwnedCar car) => Specs.FirstOrDefault(s => s.Name == car.Name) ?? Specs[0];

    /// <summary>Gallons in the tank. A car whose fuel was never set (-1) has the full tank it was sold with.</summary>
    public static double Level(OwnedCar car) => car.Fuel < 0 ? SpecFor(car).TankGallons : car.Fuel;

    public static double Share(OwnedCar car) => Level(car) / SpecFor(car).TankGallons;

    public static bool IsEmpty(OwnedCar car) => Level(car) <= 0;

    /// <summary>Burns the fuel for <paramref name="distance"/> world units driven in the active car.</summary>
    public static void Burn(SaveModel save, double distance)
    {
        OwnedCar? car = ActiveCar(save);
        if (car == null || distance <= 0) return;
        double gallons = distance * Rules.MilesPerUnit / SpecFor(car).Mpg;
        car.Fuel = Math.Max(0, Level(car) - gallons);
    }

    /// <summary>Why the player cannot drive their own car now, or null when they can.</summary>
    public static string? TripBlocker(SaveModel save)
    {
        string? licence = DrivingService.LicenceProblem(save);
        if (licence != null) return licence;
        OwnedCar? car = ActiveCar(save);
        if (car == null) return "You do not have a car. Visit the Car Dealership.";
        if (InsuranceService.Policy(save.Finance, InsuranceKind.Auto) == null)
            return "Your car is not insured. Auto insurance is required by law before you drive: see Loans and insurance.";
        if (IsEmpty(car)) return "Your tank is empty. Buy fuel at the gas station.";
        return null;
    }

    /// <summary>Whether the map can offer a drive, with the note shown beside it.</summary>
    public static (bool Available, string Note) TripAvailability(SaveModel save)
    {
        string? blocker = TripBlocker(save);
        if (blocker != null) return (false, blocker);
        double share = Share(ActiveCar(save)!);
        return (true, share < Rules.LowFuelShare ? "Low fuel" : $"Fuel {(int)Math.Round(share * 100)}%");
    }

    /// <summary>Fills the active car's tank at the gas station and pays for it. Says what happened.</summary>
    public static string Fill(SaveModel save)
    {
        OwnedCar? car = ActiveCar(save);
        if (car == null) return "You do not have a car to fill.";
        double tank = SpecFor(car).TankGallons;
        double gallons = tank - Level(car);
        if (gallons < 0.05) return "Your tank is already full.";
        double cost = Math.Round(gallons * Rules.FuelPrice, 2);
        PayResult paid = Payments.Charge(save, cost, "Fuel", SpendCategory.Transport);
        if (!paid.Approved) return Payments.ShortfallText(save, cost) + " to fill the tank.";
        car.Fuel = tank;
        return FormattableString.Invariant($"You put in {gallons:0.0} gallons for {Money.FormatDouble(cost)}.")
            + (paid.Message.Length > 0 ? " " + paid.Message : "");
    }
}
