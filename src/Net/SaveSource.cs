namespace WelneLia.Core.Net;

/// <summary>Where the save the game started with came from.</summary>
public enum SaveSource
{
    None,
    Local,
    Cloud,
    LocalMoreRecent,
    Failed,
}
