using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace WelneLia.Core.Input;

/// <summary>
/// One abstract pointer for both halves of the client: a finger on a phone/tablet
/// and the mouse on a desktop. The game reads <see cref="MouseState"/> everywhere,
/// so emulating a mouse from a touch is what keeps every screen working unchanged —
/// tapping is just clicking, and a press-and-hold raises a right click.
///
/// The state is kept in layout space (1280x720) rather than window pixels, because
/// every coordinate the game compares it to lives there. On desktop this is an
/// identity transform; on mobile it undoes the letterbox.
///
/// While the mouse exposes no press at all — no cursor on a touch host, or one
/// pinned to 0,0 on a mobile browser — an untouched pointer is reported as released
/// at its last finger position. A handler that needs the button to have been
/// *released* since the hold began would otherwise re-enter forever.
/// </summary>
public sealed partial class PointerInput
{
    /// <summary>Holding this long turns a press into a right click (freezes a fridge).</summary>
    public const double LongPressSeconds = 0.55;

    /// <summary>A press that wanders further than this is a drag, not a long press.</summary>
    public const float LongPressSlopPixels = 14f;

    public static PointerInput Instance { get; } = new PointerInput();

    /// <summary>
    /// The finger that owns the current press, or null when nothing is down.
    /// </summary>
    private int? _activeTouchId;
    private Point _lastPosition = new(640, 360);
    private Vector2 _pressStart;
    private double _heldSeconds;
    /// <summary>
    /// Set once a press has turned into a long press or a drag, so one hold raises at most one
    /// right click.
    /// </summary>
    private bool _longPressFired;
    /// <summary>
    /// A right click waiting to go out. It is raised in one frame and reported in the next, so it
    /// lasts exactly one frame.
    /// </summary>
    private bool _rightPulse;

    /// <summary>Whether the host is a mobile device whose idle pointer is reported from the last touch.</summary>
    public bool IsMobile { get; set; }

    /// <summary>Whether the pointer is driven by touch, which is so on a mobile host.</summary>
    public bool IsTouchDriven => IsMobile;

    private static MouseState _current;

    public MouseState Update(MouseState mouse, System.Collections.Generic.IReadOnlyList<TouchLocation> touches, double elapsedSeconds)
    {
        // Keep tracking the finger that started the press, so a second finger down
        // somewhere else mid-drag cannot hijack it.
        TouchLocation? tracked = null;
        if (_activeTouchId is int id)
            foreach (var t in touches)
                if (t.Id == id && IsDown(t)) { tracked = t; break; }
        if (tracked is null)
            foreach (var t in touches)
                if (IsDown(t)) { tracked = t; break; }

        // Take the pulse armed last frame and clear it, so the right button is reported pressed
        // for a single frame only.
        var rightPulse = _rightPulse;
        _rightPulse = false;

        if (tracked is { } touch)
        {
            // A different finger, or the first frame of a touch, starts a fresh press with its own
            // origin and timer.
            if (_activeTouchId != touch.Id)
            {
                _activeTouchId = touch.Id;
                _pressStart = touch.Position;
                _heldSeconds = 0;
                _longPressFired = false;
            }
            else
            {
                // Time counts only from the second frame of a press. At 60 fps, a 0.55 s hold
                // fires on about the 34th frame.
                _heldSeconds += elapsedSeconds;
                // A finger more than 14 px from where it came down is a drag. Moving back inside
                // that distance does not re-arm the long press.
                if (Vector2.Distance(touch.Position, _pressStart) > LongPressSlopPixels)
                    _longPressFired = true; // a drag was under way; never promote it
                else if (!_longPressFired && _heldSeconds >= LongPressSeconds)
                {
                    _longPressFired = true;
                    _rightPulse = true;
                }
            }

            _lastPosition = touch.Position.ToPoint();
            // While a finger is down the left button is always pressed, and the real mouse
            // supplies only the scroll wheel.
            return Build(_lastPosition, left: true, right: rightPulse, wheel: mouse.ScrollWheelValue);
        }

        // With no finger down the press ends, so the next touch counts as a new press even if it
        // reuses an id.
        _activeTouchId = null;
        // A phone has no cursor, so report an unpressed pointer where the finger
        // left it; otherwise a mid-processing coordinate handler would spin on a
        // button that never comes back up. A tablet keeps its real cursor.
        return IsMobile ? Build(_lastPosition, left: false, right: rightPulse, wheel: 0) : mouse;
    }

    private static bool IsDown(TouchLocation t) =>
        t.State is TouchLocationState.Pressed or TouchLocationState.Moved;

    private static MouseState Build(Point position, bool left, bool right, int wheel) =>
        new(position.X, position.Y, wheel,
            left ? ButtonState.Pressed : ButtonState.Released,
            ButtonState.Released,
            right ? ButtonState.Pressed : ButtonState.Released,
            ButtonState.Released, ButtonState.Released);

    /// <summary>
    /// Call this once a frame, before any screen reads GetState, or every screen sees the previous
    /// frame's pointer.
    /// </summary>
    public static void Tick(GameTime gameTime)
    {
        // Folded into the global mouse state so every screen that already snaps to
        // the mouse, changes the cursor and hit-tests picks up taps for free.
        var touches = new System.Collections.Generic.List<Microsoft.Xna.Framework.Input.Touch.TouchLocation>();
        // Copied into a list because Update takes an IReadOnlyList.
        foreach (var t in TouchPanel.GetState()) touches.Add(t);
        var mouse = Instance.Update(Mouse.GetState(), touches, gameTime.ElapsedGameTime.TotalSeconds);

        // Normalise window pixels to layout space once, here, so not one of the
        // screens that compare the pointer against layout-space geometry has to know
        // that a phone letterboxes the game. The held flags and wheel pass through
        // untouched.
        var layout = UI.Layout.WindowToLayout(mouse.Position);
        _current = new MouseState(layout.X, layout.Y, mouse.ScrollWheelValue,
            mouse.LeftButton, mouse.MiddleButton, mouse.RightButton, mouse.XButton1, mouse.XButton2);
    }

    /// <summary>
    /// Layout-space state from the last Tick. It is default until the first Tick runs.
    /// </summary>
    public static MouseState GetState() => _current;

    /// <summary>Test-only: inject a pointer state without a real input device.</summary>
    public static void SetStateForTests(int x, int y, bool leftDown, bool touchDriven = false)
    {
        _current = new MouseState(x, y, 0,
            leftDown ? ButtonState.Pressed : ButtonState.Released,
            ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        // Sets IsMobile so tests can choose whether the idle pointer follows the last touch.
        Instance.IsMobile = touchDriven;
    }

    /// <summary>True on a device with no real cursor.</summary>
    public static bool IsTouchMode => Instance.IsTouchDriven;
}
