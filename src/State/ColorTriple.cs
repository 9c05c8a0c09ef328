namespace WelneLia.Core.State;

/// <summary>The three player-configurable colour regions of a piece of build terrain, as hex strings.</summary>
public class ColorTriple
{
    public string RegionA { get; set; } = "FFFFFF";
    public string RegionB { get; set; } = "FFFFFF";
    public string RegionC { get; set; } = "FFFFFF";

    /// <summary>
    /// This sets all three regions to the same hex string, for a uniformly coloured piece.
    /// </summary>
    public static ColorTriple Single(string hex)
        => new() { RegionA = hex, RegionB = hex, RegionC = hex };
}
