namespace WelneLia.Core;

/// <summary>What the platform the game runs on allows, read from the hooks the host fills in
/// <see cref="PlatformBridge"/>.</summary>
public static class PlatformFlags
{
    /// <summary>Whether the game may offer its own Close button: the host gave it a way to exit.</summary>
    public static bool HasExitGame => PlatformBridge.ExitGame != null;
}
