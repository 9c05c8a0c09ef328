using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Input;

/// <summary>
/// Whether the game is currently being driven by the player.
///
/// MonoGame keeps polling keyboard and mouse even while another
/// application holds focus, so without this check the game would
/// scroll, steal shortcuts and sag life while the player was
/// watching a video instead.
/// </summary>
public static class WindowFocus
{
    /// <summary>
    /// Defaults to true so the game counts as focused before the platform reports any focus change.
    /// </summary>
    public static bool IsActive { get; set; } = true;

    public static bool IsPointerInGame(Point mousePosition, Viewport viewport)
    {
        // A background window's cursor still reports coordinates over
        // the game when it happens to sit there. Glimpsing it while
        // watching a video must not read as the player being back.
        if (!IsActive)
        {
            return false;
        }

        // The check uses viewport bounds, so the position must be in the same space as the
        // viewport.
        return viewport.Bounds.Contains(mousePosition);
    }
}
