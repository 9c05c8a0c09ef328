/*
 * Moves a position in a straight line toward one target at a fixed speed, snapping onto the target
 * and clearing it once the rest of the distance fits within one frame's step. MoveTo sets the
 * target and Stop clears it. Update is called once per frame; it advances the position, records
 * how far it moved, and updates the facing angle and its eight-way direction.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Movement;

public class ClickToMoveActor
{
    public Vector2 Position;
    public float SpeedPixelsPerSecond = 220f;

    private Vector2? _target;

    public FacingDirection Facing { get; private set; }
    public float FacingAngleDegrees { get; private set; }

    public bool IsMoving => _target.HasValue;

    public float DistanceMovedLastUpdate { get; private set; }

    public void MoveTo(Vector2 target)
    {
        _target = target;
    }

    public void Stop()
    {
        _target = null;
    }

    public void Update(GameTime gameTime)
    {
        DistanceMovedLastUpdate = 0f;

        if (!_target.HasValue)
            return;

        Vector2 delta = _target.Value - Position;
        float distance = delta.Length();
        float step = SpeedPixelsPerSecond * (float)gameTime.ElapsedGameTime.TotalSeconds;

        // Snapping when the remaining distance fits in this frame's step stops the actor
        // overshooting and oscillating around the target. The 0.01 floor also keeps the division
        // below away from a near-zero length. Facing keeps its previous value on arrival.
        if (distance <= step || distance < 0.01f)
        {
            DistanceMovedLastUpdate = distance;
            Position = _target.Value;
            _target = null;
            return;
        }

        Vector2 direction = delta / distance;
        Position += direction * step;
        DistanceMovedLastUpdate = step;
        // Atan2 returns radians in -π..π, so the result is in -180..180 degrees. For example,
        // direction (0,1) gives 90°, which AngleToDirection maps to South, so positive Y is
        // treated as south.
        FacingAngleDegrees = System.MathF.Atan2(direction.Y, direction.X) * (180f / MathHelper.Pi);
        Facing = AngleToDirection(FacingAngleDegrees);
    }

    private static FacingDirection AngleToDirection(float degrees)
    {
        // Brings any angle into 0..360. For example, -90 becomes (-90 + 360) % 360 = 270, which
        // maps to North.
        float wrapped = ((degrees % 360f) + 360f) % 360f;

        if (wrapped is < 22.5f or >= 337.5f)
            return FacingDirection.East;
        if (wrapped < 67.5f)
            return FacingDirection.SouthEast;
        if (wrapped < 112.5f)
            return FacingDirection.South;
        if (wrapped < 157.5f)
            return FacingDirection.SouthWest;
        if (wrapped < 202.5f)
            return FacingDirection.West;
        if (wrapped < 247.5f)
            return FacingDirection.NorthWest;
        if (wrapped < 292.5f)
            return FacingDirection.North;
        return FacingDirection.NorthEast;
    }
}
