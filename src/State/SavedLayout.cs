namespace WelneLia.Core.State;

/// <summary>A furniture arrangement the player saved by name, to switch back to later.</summary>
public class SavedLayout
{
    public string Name { get; set; } = "";
    public List<PlacedItem> Items { get; set; } = new();
    /// <summary>The save's day count when it was saved.</summary>
    public int SavedOnDay { get; set; }
}
