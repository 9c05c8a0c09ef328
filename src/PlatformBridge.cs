using System.Diagnostics;

namespace WelneLia.Core;

/// <summary>
/// What shared code asks of the platform it runs on: its name, closing the game, opening a link,
/// and the soft keyboard where a device has one. The host or a platform launcher fills the hooks.
/// </summary>
public static class PlatformBridge
{
    /// <summary>"windows", "macos", "linux", "android" or "ios"; a launcher may set it first.</summary>
    public static string? Platform { get; set; }

    /// <summary>Set by the host to its Exit.</summary>
    public static Action? ExitGame { get; set; }

    /// <summary>True while the platform has the app in the background.</summary>
    public static bool Suspended { get; set; }

    /// <summary>Whether text comes from an on-screen keyboard through <see cref="CharacterInput"/>
    /// rather than the window's text events.</summary>
    public static bool UsesSoftKeyboard { get; set; }

    public static Action<char>? CharacterInput { get; set; }
    public static Action? ShowKeyboard { get; set; }
    public static Action? HideKeyboard { get; set; }

    public static void CloseGame() => ExitGame?.Invoke();

    /// <summary>Opens a web page in the system browser.</summary>
    public static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser on this machine: the link is simply not opened.
        }
    }
}
