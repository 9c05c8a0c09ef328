namespace WelneLia.Core.Driving;

/// <summary>What the examiner marks down, and what it costs outside the test.</summary>
public sealed class ViolationDef
{
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    public string Rule { get; set; } = "";
    /// <summary>
    /// Deduction and AutoFail apply on the road test; Fine and Points apply on trips.
    /// </summary>
    public int Deduction { get; set; }
    public bool AutoFail { get; set; }
    public double Fine { get; set; }
    public int Points { get; set; }
}
