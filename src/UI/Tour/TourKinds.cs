namespace WelneLia.Core.UI.Tour;

/// <summary>How a tour step moves on.</summary>
public enum TourAdvance
{
    /// <summary>The player presses Next in the bubble; the world is held back meanwhile.</summary>
    Tap,
    /// <summary>The step waits for the game to report its event; Skip step moves on too.</summary>
    Event,
    /// <summary>The overlay's name for a Next-press step.</summary>
    CloseScreen = Tap,
    /// <summary>The build screen's name for a Next-press step.</summary>
    Manual = Tap,
}

/// <summary>Bolt's pose while a step shows.</summary>
public enum BoltPose
{
    Idle,
    Talk,
    Point,
    Cheer,
}

/// <summary>The independent parts of the tour, each with its own step position in the save.</summary>
public enum TourPart
{
    Home,
    Build,
    Town,
}
