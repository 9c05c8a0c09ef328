using WelneLia.Core.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.UI;

/// <summary>
/// Edge-detects one "tap" per left-mouse press-release, for any UI that should activate on a
/// single click rather than hold-to-fire (buses, the re-taken test, inventory selection).
/// <para>
/// Uses <see cref="PointerInput"/>, so it is a mouse click on desktop and a finger (or the
/// emulated mouse) on mobile without the caller caring which.
/// </para>
/// </summary>
public sealed class PointerTap
{
    private MouseState _previousMouse;

    /// <summary>Position of the click that just completed this frame, if any.</summary>
    public Point? Tapped { get; private set; }

    /// <summary>Call exactly once per frame, before reading <see cref="Tapped"/>.</summary>
    public void Update()
    {
        // Cleared every frame, so a tap is visible for only the one frame in which the release
        // happens.
        Tapped = null;
        MouseState mouse = PointerInput.GetState();

        // A tap is a release that follows a press; a press that later drags off the control is
        // the user cancelling, which is the same on a mouse and a finger.
        if (_previousMouse.LeftButton == ButtonState.Pressed
            && mouse.LeftButton == ButtonState.Released)
        {
            Tapped = mouse.Position;
        }

        // This must run on every frame, or a press-and-release that falls between two calls is
        // missed or counted late.
        _previousMouse = mouse;
    }

    /// <summary>Returns true if <see cref="Tapped"/> is set and lies inside the given area.</summary>
    public bool WasTapped(Rectangle area) => Tapped is { } p && area.Contains(p);
}
