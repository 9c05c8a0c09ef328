namespace WelneLia.Core.Driving;

/// <summary>A request to drive somewhere, handed to the game to arrange.</summary>
public sealed record DriveRequest(
    DriveMode Mode,
    double    Minutes,
    string    StartLot    = "DMV",
    string?   Destination = null,
    float     StartMph    = 0f);
