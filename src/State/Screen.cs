namespace WelneLia.Core.State;

/// <summary>The registered screens a town building opens onto, by their registered names.</summary>
public enum Screen
{
    PlayerHome,
    SchoolDay,
    BankInterior,
    BusStopInterior,
    CarDealerInterior,
    ClinicInterior,
    CommunityCollegeInterior,
    DepartmentStoreInterior,
    DMVInterior,
    GasStationInterior,
    GroceryStoreInterior,
    GymInterior,
    JobCentreInterior,
    RestaurantInterior,
    TradeSchoolInterior,
}
