namespace WelneLia.Core.State;

/// <summary>
/// What each suburb is called, keyed by its area id.
/// </summary>
public static class Suburbs
{
    private static readonly Dictionary<string, string> Names = new()
    {
        ["upper"] = "Maple Heights",
        ["central"] = "Willow Creek",
        ["lower"] = "Harbourside",
    };

    /// <summary>
    /// The name shown for <paramref name="areaId"/>, or <paramref name="fallback"/>
    /// when that is not one of this game's three suburbs.
    /// </summary>
    public static string NameOf(string areaId, string fallback)
    {
        // The lookup is case-sensitive, so "Upper" falls back to the supplied name.
        return Names.TryGetValue(areaId, out string? name) ? name : fallback;
    }
}
