namespace WelneLia.Core.World;

/// <summary>How a junction is controlled: not at all, a stop line on the side road, or traffic lights.</summary>
public enum JunctionControl
{
    None,
    Stop,
    Signal,
}

/// <summary>What a traffic light shows one approach.</summary>
public enum LightState
{
    Green,
    Yellow,
    Red,
}
