/*
 * Keeps an orthographic camera orbiting a ground point and turns mouse, keyboard and touch input
 * into changes of Center, YawDegrees and Zoom, plus IsDetached. The input methods only edit these
 * values, and RefreshViewProjection then rebuilds View, Projection and Position from them, so it
 * should run after input each frame. ScreenToWorld and WorldToScreen use whatever matrices were
 * built last, which is how drag panning keeps a grabbed ground point under the pointer. Zoom
 * changes in one of two ways: by animated steps through the level list, or at once from the wheel
 * or a pinch, which cancels any running step.
 */
using WelneLia.Core.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace WelneLia.Core.World;

public class IsoCameraController
{
    private readonly GraphicsDevice _graphicsDevice;
    /// <summary>
    /// Not wrapped to 0–360. Mouse and pinch rotation can push it to any value, which the
    /// trigonometry below accepts.
    /// </summary>
    public float YawDegrees;
    private const float ElevationRatio = 1.41421356237f;
    /// <summary>
    /// SetZoomImmediate treats the first entry as the minimum and the last as the maximum, while
    /// NearestZoomIndex scans every entry.
    /// </summary>
    private readonly float[] _zoomLevels;
    private int _zoomIndex;
    private float _zoomFrom;
    private float _zoomTo;
    private double _zoomElapsed;
    private const double ZoomDuration = 1.0;
    public Vector2 Center;
    /// <summary>
    /// Set by manual panning and never cleared here. Follow, SnapTo and UpdateEdgePan leave it
    /// unchanged.
    /// </summary>
    public bool IsDetached;
    /// <summary>
    /// The wheel value is cumulative, so the per-frame change is the difference from this stored
    /// value, which starts at 0.
    /// </summary>
    private int _previousScrollWheelValue;
    /// <summary>
    /// Screen point captured when the right button went down. Yaw is recomputed from it every
    /// frame, so rounding does not build up over a drag.
    /// </summary>
    private Point? _rotatePressScreen;
    private float _rotateStartYawDegrees;
    private const float MouseRotateDegreesPerPixel = 0.3f;
    private Vector2? _panPressScreen;
    private Vector2? _panAnchorWorld;
    /// <summary>
    /// Stays true after release until the next press begins, so click handling can ask
    /// DraggedThisPress whether the press was a drag.
    /// </summary>
    private bool _cameraDraggedThisPress;
    /// <summary>
    /// A left press counts as a camera drag only after the pointer moves more than 12 px from the
    /// press point.
    /// </summary>
    private const float CameraDragThresholdPx = 12f;
    private const float FreeCameraEdgePanSpeed = 6f;
    private const int FreeCameraEdgePanMarginPx = 32;
    private int? _panTouchId;
    private Vector2? _panTouchAnchorWorld;
    private float? _twoTouchPreviousDistance;
    private float? _twoTouchPreviousAngleRadians;
    /// <summary>
    /// Spreading two fingers 50 px further apart raises Zoom by 0.5.
    /// </summary>
    private const float PinchZoomPerPixel = 0.01f;
    public float Zoom { get; private set; }
    public Matrix View { get; private set; }
    public Matrix Projection { get; private set; }
    public Vector3 Position { get; private set; }
    public float CameraDistance = 30f;
    public float BaseOrthoHeight = 14f;

    public IsoCameraController(GraphicsDevice graphicsDevice, float[] zoomLevels, int defaultZoomIndex, float initialYawDegrees = 45f)
    {
        _graphicsDevice = graphicsDevice;
        _zoomLevels = zoomLevels;
        _zoomIndex = defaultZoomIndex;
        // Zoom, from and to start equal, so UpdateZoomLerp stays idle until a step begins.
        // defaultZoomIndex must be a valid index.
        Zoom = _zoomFrom = _zoomTo = zoomLevels[defaultZoomIndex];
        YawDegrees = initialYawDegrees;
    }

    public Vector3 Direction
    {
        get
        {
            var rad = MathHelper.ToRadians(YawDegrees);
            // At yaw 0 this normalises (1.414, 1, 0) to about (0.816, 0.577, 0), so the camera
            // looks down at roughly 35 degrees. The vector points from the target to the camera.
            return Vector3.Normalize(new Vector3(ElevationRatio * MathF.Cos(rad), 1f, ElevationRatio * MathF.Sin(rad)));
        }
    }

    public void SnapTo(Vector2 center)
    {
        Center = center;
    }

    public void StartZoomStep(int deltaIndex)
    {
        // Stepping past either end clamps the index and retargets the same level. Starting from
        // the current Zoom lets a new step interrupt a running one smoothly.
        _zoomIndex = MathHelper.Clamp(_zoomIndex + deltaIndex, 0, _zoomLevels.Length - 1);
        _zoomFrom = Zoom;
        _zoomTo = _zoomLevels[_zoomIndex];
        _zoomElapsed = 0f;
    }

    public void UpdateZoomLerp(double elapsedSeconds)
    {
        if (Math.Abs(Zoom - _zoomTo) < 0.001)
        {
            return;
        }

        // Linear over one second: going from 1 to 2, Zoom is 1.25 after 0.25 s. Clamping elapsed
        // makes the last frame land exactly on the target.
        _zoomElapsed = Math.Min(ZoomDuration, _zoomElapsed + elapsedSeconds);
        var t = (float)(_zoomElapsed / ZoomDuration);
        Zoom = MathHelper.Lerp(_zoomFrom, _zoomTo, t);
    }

    public void UpdateScrollZoom(Func<Point, bool> isPointerOverUi)
    {
        var mouse = PointerInput.GetState();
        var delta = mouse.ScrollWheelValue - _previousScrollWheelValue;
        // Stored before the UI check, so wheel movement over UI is dropped rather than applied
        // later.
        _previousScrollWheelValue = mouse.ScrollWheelValue;
        if (delta == 0 || isPointerOverUi(mouse.Position))
        {
            return;
        }

        // A wheel change of 240 gives 2 ticks and adds 0.3 to Zoom.
        var ticks = delta / 120f;
        SetZoomImmediate(Zoom + ticks * 0.15f);
    }

    private void SetZoomImmediate(float value)
    {
        Zoom = MathHelper.Clamp(value, _zoomLevels[0], _zoomLevels[^1]);
        _zoomFrom = Zoom;
        _zoomTo = Zoom;
        _zoomIndex = NearestZoomIndex(Zoom);
    }

    private int NearestZoomIndex(float zoom)
    {
        var best = 0;
        for (var i = 1; i < _zoomLevels.Length; i++)
        {
            // Strict less-than keeps the earlier index on ties: with levels 1 and 2, a zoom of 1.5
            // maps to level 1.
            if (MathF.Abs(_zoomLevels[i] - zoom) < MathF.Abs(_zoomLevels[best] - zoom))
            {
                best = i;
            }
        }

        return best;
    }

    public void Follow(double elapsedSeconds, Vector2 target, float followSpeed)
    {
        // Frame-rate independent easing: a speed of 5 over a 0.016 s frame gives a factor of about
        // 0.077.
        var factor = 1f - MathF.Exp(-followSpeed * (float)elapsedSeconds);
        Center = Vector2.Lerp(Center, target, factor);
    }

    public void UpdateMouseRotation()
    {
        var mouse = PointerInput.GetState();
        if (mouse.RightButton != ButtonState.Pressed)
        {
            _rotatePressScreen = null;
            return;
        }

        if (_rotatePressScreen == null)
        {
            _rotatePressScreen = mouse.Position;
            _rotateStartYawDegrees = YawDegrees;
            return;
        }

        var dragDeltaX = mouse.Position.X - _rotatePressScreen.Value.X;
        YawDegrees = _rotateStartYawDegrees - (dragDeltaX * MouseRotateDegreesPerPixel);
    }

    public void UpdateKeyboardPan(double elapsedSeconds, Rectangle bounds, float speed, float fastSpeed)
    {
        var keyboardState = Keyboard.GetState();
        float forwardInput = 0f;
        float strafeInput = 0f;
        if (keyboardState.IsKeyDown(Keys.W) || keyboardState.IsKeyDown(Keys.Up))
        {
            forwardInput += 1f;
        }

        if (keyboardState.IsKeyDown(Keys.S) || keyboardState.IsKeyDown(Keys.Down))
        {
            forwardInput -= 1f;
        }

        if (keyboardState.IsKeyDown(Keys.D) || keyboardState.IsKeyDown(Keys.Right))
        {
            strafeInput += 1f;
        }

        if (keyboardState.IsKeyDown(Keys.A) || keyboardState.IsKeyDown(Keys.Left))
        {
            strafeInput -= 1f;
        }

        if (forwardInput == 0f && strafeInput == 0f)
        {
            return;
        }

        var yawRad = MathHelper.ToRadians(YawDegrees);
        // Forward is the camera's horizontal offset reversed, so it points across the ground from
        // camera toward target. Strafe is that vector turned a quarter turn.
        var forward = new Vector2(-MathF.Cos(yawRad), -MathF.Sin(yawRad));
        var strafe = new Vector2(MathF.Sin(yawRad), -MathF.Cos(yawRad));
        var worldDelta = (forward * forwardInput) + (strafe * strafeInput);
        if (worldDelta != Vector2.Zero)
        {
            worldDelta.Normalize();
        }

        var useSpeed = keyboardState.IsKeyDown(Keys.LeftShift) || keyboardState.IsKeyDown(Keys.RightShift) ? fastSpeed : speed;
        Center = ClampToRectangle(Center + (worldDelta * useSpeed * (float)elapsedSeconds), bounds);
        IsDetached = true;
    }

    public void UpdateEdgePan(double elapsedSeconds, Rectangle bounds, float speed, int marginPx)
    {
        var mouse = PointerInput.GetState();
        var edgeDir = EdgeDelta(mouse.Position, marginPx);
        if (edgeDir == Vector2.Zero)
        {
            return;
        }

        Center = ClampToRectangle(Center + (EdgeToWorld(edgeDir) * speed * (float)elapsedSeconds), bounds);
    }

    /// <summary>Turns a screen edge direction into ground axes at the current yaw, as the keyboard pan does.</summary>
    private Vector2 EdgeToWorld(Vector2 edgeDir)
    {
        var yawRad = MathHelper.ToRadians(YawDegrees);
        var forward = new Vector2(-MathF.Cos(yawRad), -MathF.Sin(yawRad));
        var strafe = new Vector2(MathF.Sin(yawRad), -MathF.Cos(yawRad));
        // Screen Y grows downward, so the top edge (Y −1) moves forward and the right edge moves
        // along strafe.
        return (strafe * edgeDir.X) - (forward * edgeDir.Y);
    }

    private Vector2 EdgeDelta(Point mousePosition, int marginPx)
    {
        var viewport = _graphicsDevice.Viewport;
        var edgeDir = Vector2.Zero;
        // Corners set both axes without normalising, so diagonal edge pan runs about 1.41 times
        // faster.
        if (mousePosition.X <= marginPx)
        {
            edgeDir.X -= 1f;
        }
        else if (mousePosition.X >= viewport.Width - marginPx)
        {
            edgeDir.X += 1f;
        }

        if (mousePosition.Y <= marginPx)
        {
            edgeDir.Y -= 1f;
        }
        else if (mousePosition.Y >= viewport.Height - marginPx)
        {
            edgeDir.Y += 1f;
        }

        return edgeDir;
    }

    public bool DraggedThisPress => _cameraDraggedThisPress;

    public void UpdateFreeModePan(double elapsedSeconds, Rectangle bounds, Func<Point, bool> isPointerOverUi, Action onDragRecognized)
    {
        var mouse = PointerInput.GetState();
        var pointerOverUi = isPointerOverUi(mouse.Position);
        if (mouse.LeftButton == ButtonState.Pressed)
        {
            var current = mouse.Position.ToVector2();
            if (_panPressScreen == null)
            {
                _panPressScreen = current;
                _cameraDraggedThisPress = false;
            }
            else if (!_cameraDraggedThisPress && !pointerOverUi && Vector2.Distance(current, _panPressScreen.Value) > CameraDragThresholdPx)
            {
                _cameraDraggedThisPress = true;
                // The anchor is the ground point under the pointer, and onDragRecognized fires
                // once per press.
                _panAnchorWorld = ScreenToWorld(mouse.Position);
                IsDetached = true;
                onDragRecognized();
            }

            // Shifting Center by the pointer's world offset keeps the anchor under the pointer,
            // provided RefreshViewProjection runs between calls. On the frame the drag is
            // recognised, the offset is zero.
            if (_cameraDraggedThisPress && _panAnchorWorld != null)
            {
                var previousWorld = _panAnchorWorld.Value;
                var currentWorld = ScreenToWorld(mouse.Position);
                Center = ClampToRectangle(Center - (currentWorld - previousWorld), bounds);
            }

            return;
        }

        // Releasing ends the drag. Edge panning works only while the button is up and the pointer
        // is off the UI.
        _panPressScreen = null;
        _panAnchorWorld = null;
        var edgeDir = EdgeDelta(mouse.Position, FreeCameraEdgePanMarginPx);
        if (edgeDir == Vector2.Zero || pointerOverUi)
        {
            return;
        }

        Center = ClampToRectangle(Center + (EdgeToWorld(edgeDir) * FreeCameraEdgePanSpeed * (float)elapsedSeconds), bounds);
        IsDetached = true;
    }

    public void UpdateTouchControls(Rectangle bounds, Func<Point, bool> isPointerOverUi)
    {
        var touches = TouchPanel.GetState();
        var activeTouches = new List<TouchLocation>();
        foreach (var touch in touches)
        {
            if (touch.State == TouchLocationState.Pressed || touch.State == TouchLocationState.Moved)
            {
                activeTouches.Add(touch);
            }
        }

        if (activeTouches.Count == 0)
        {
            _panTouchId = null;
            _panTouchAnchorWorld = null;
            _twoTouchPreviousDistance = null;
            _twoTouchPreviousAngleRadians = null;
            return;
        }

        if (activeTouches.Count == 1)
        {
            _twoTouchPreviousDistance = null;
            _twoTouchPreviousAngleRadians = null;
            var touch = activeTouches[0];
            var screenPoint = new Point((int)touch.Position.X, (int)touch.Position.Y);
            if (isPointerOverUi(screenPoint))
            {
                return;
            }

            // A new finger only records its anchor, and panning starts on its next frame with no
            // drag threshold.
            if (_panTouchId != touch.Id)
            {
                _panTouchId = touch.Id;
                _panTouchAnchorWorld = ScreenToWorld(screenPoint);
                return;
            }

            if (_panTouchAnchorWorld != null)
            {
                var previousWorld = _panTouchAnchorWorld.Value;
                var currentWorld = ScreenToWorld(screenPoint);
                Center = ClampToRectangle(Center - (currentWorld - previousWorld), bounds);
                IsDetached = true;
            }

            return;
        }

        _panTouchId = null;
        _panTouchAnchorWorld = null;
        var a = activeTouches[0].Position;
        var b = activeTouches[1].Position;
        var distance = Vector2.Distance(a, b);
        var angle = MathF.Atan2(b.Y - a.Y, b.X - a.X);
        if (_twoTouchPreviousDistance != null && _twoTouchPreviousAngleRadians != null)
        {
            var previousDistance = _twoTouchPreviousDistance.Value;
            var previousAngle = _twoTouchPreviousAngleRadians.Value;
            var distanceDelta = distance - previousDistance;
            SetZoomImmediate(Zoom + (distanceDelta * PinchZoomPerPixel));
            // WrapAngle keeps the change within ±π, so crossing the Atan2 seam is not read as a
            // full turn.
            var angleDelta = MathHelper.WrapAngle(angle - previousAngle);
            YawDegrees -= MathHelper.ToDegrees(angleDelta);
        }

        _twoTouchPreviousDistance = distance;
        _twoTouchPreviousAngleRadians = angle;
    }

    public void RefreshViewProjection(float lookTargetHeight = 1f)
    {
        var viewport = _graphicsDevice.Viewport;
        // The look target sits lookTargetHeight above the ground point, and the camera stands
        // CameraDistance out along Direction.
        var lookTarget = IsoGrid.ToWorld3D(Center) + new Vector3(0, lookTargetHeight, 0);
        Position = lookTarget + Direction * CameraDistance;
        View = Matrix.CreateLookAt(Position, lookTarget, Vector3.Up);
        // Zoom 2 halves the visible height to 7 units. At 1280×720 the width is then 7 × 1.78 ≈
        // 12.4 units.
        var orthoHeight = BaseOrthoHeight / MathF.Max(Zoom, 0.01f);
        var aspect = viewport.Width / (float)MathHelper.Max(viewport.Height, 1);
        var orthoWidth = orthoHeight * aspect;
        Projection = Matrix.CreateOrthographic(orthoWidth, orthoHeight, 0.1f, CameraDistance * 3f);
    }

    public Vector2 ScreenToWorld(Point screenPoint)
    {
        var viewport = _graphicsDevice.Viewport;
        var near = viewport.Unproject(new Vector3(screenPoint.X, screenPoint.Y, 0f), Projection, View, Matrix.Identity);
        var far = viewport.Unproject(new Vector3(screenPoint.X, screenPoint.Y, 1f), Projection, View, Matrix.Identity);
        var dir = far - near;
        // Intersects the near-to-far line with the ground plane y = 0, not with the raised look
        // target.
        var t = -near.Y / dir.Y;
        var hit = near + dir * t;
        return new Vector2(hit.X, hit.Z);
    }

    public Vector2 WorldToScreen(Vector2 flat)
    {
        return WorldToScreen3D(IsoGrid.ToWorld3D(flat));
    }

    public Vector2 WorldToScreen3D(Vector3 world)
    {
        var viewport = _graphicsDevice.Viewport;
        var projected = viewport.Project(world, Projection, View, Matrix.Identity);
        return new Vector2(projected.X, projected.Y);
    }

    public static Vector2 ClampToRectangle(Vector2 point, Rectangle bounds)
    {
        // Both ends are inclusive, and Right and Bottom lie one width and one height past the
        // rectangle's origin.
        return new Vector2(
            MathHelper.Clamp(point.X, bounds.Left, bounds.Right),
            MathHelper.Clamp(point.Y, bounds.Top, bounds.Bottom));
    }
}
