namespace WelneLia.Core.Input;

/// <summary>
/// Bridge between the fullscreen keybind (Alt+Enter) and whichever platform owns the OS
/// window. The keyboard handling cannot reference the desktop launcher, so it only asks
/// for a toggle and the platform layer carries it out and clears the request once a frame.
/// </summary>
public static class WindowMode
{
    /// <summary>
    /// Set by the platform layer after it applies a toggle, so it reflects the real window state.
    /// </summary>
    public static bool IsFullscreen { get; set; }

    /// <summary>Raised by the keyboard code, consumed by the platform layer once a frame.</summary>
    public static bool ToggleRequested { get; set; }

    /// <summary>Whether the platform allows the fullscreen toggle at all.</summary>
    public static bool CanToggle { get; set; } = true;
}
