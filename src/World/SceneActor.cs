/*
 * Wraps a character renderer and a straight-line mover into one scene figure and adds grid
 * pathfinding and smooth facing. WalkTo turns a target into world waypoints. Each Update advances
 * the mover and then sends it to the next waypoint once it stops. Drive and MoveOnly set positions
 * directly and bypass the path. Update and Drive end by telling the renderer whether the figure
 * walks and how far.
 */
using WelneLia.Core.Movement;
using WelneLia.Core.Rendering;
using WelneLia.Core.State;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.World;

public class SceneActor
{
    private const float FacingTurnRate = 10f;

    // Pathfinding state: when the actor accepts a walk-to order, we run the grid pathfinder
    // once to produce a polyline of waypoints, then retarget the underlying straight-line
    // movement to each waypoint in sequence. The actor keeps using ClickToMoveActor for the
    // actual movement — pathfinding is layered above it. Path == null means "no pathfinding
    // intervention; the actor is doing a direct interpolation".
    private List<Vector2>? _pendingPath;
    private int _pathWaypointIndex;

    public CharacterRenderer Renderer { get; }
    public Vector2 Position => Movement.Position;
    /// <summary>
    /// Stays true while a path remains, even at the moment the mover stops at a waypoint.
    /// </summary>
    public bool IsMoving => Movement.IsMoving || _pendingPath != null;
    public readonly ClickToMoveActor Movement = new();
    public float FacingYawDegrees { get; private set; } = 45f;

    public SceneActor(ContentManager content, Effect partRecolorEffect, CharacterAppearance appearance)
    {
        Renderer = new CharacterRenderer(content, partRecolorEffect);
        Renderer.ApplyAppearance(appearance);
    }

    public void SetPosition(Vector2 worldPosition)
    {
        Movement.Position = worldPosition;
        Stop();
    }

    public void WalkTo(Vector2 worldTarget, FootprintObstacleMap obstacleMap, Rectangle searchBounds)
    {
        var startCell = IsoGrid.WorldToCell(Position);
        var goalCell = IsoGrid.WorldToCell(worldTarget);
        _pendingPath = null;
        // For a target in the same cell, the pathfinder is skipped and the actor moves straight
        // there.
        if (startCell == goalCell)
        {
            Movement.MoveTo(worldTarget);
            return;
        }

        var path = GridPathfinder.FindPath(startCell, goalCell, searchBounds, obstacleMap.IsCellBlocked, obstacleMap.CanWalkBetween);
        // With no path, the actor gets no new order, and the mover keeps any target it already
        // had.
        if (path == null || path.Count == 0)
        {
            return;
        }

        path = GridPathfinder.RemoveCollinearWaypoints(path);
        var worldPath = new List<Vector2>(path.Count);
        foreach (var cell in path)
        {
            worldPath.Add(IsoGrid.GridToWorld(cell.X, cell.Y));
        }

        // When the path reaches the goal cell, its last point becomes the exact target instead of
        // the cell point.
        if (path[^1] == goalCell)
        {
            worldPath[^1] = worldTarget;
        }

        _pendingPath = worldPath;
        _pathWaypointIndex = 0;
        Movement.MoveTo(worldPath[0]);
    }

    /// <summary>
    /// Unlike SetPosition, this neither stops the mover nor clears a path, and it leaves the
    /// renderer alone.
    /// </summary>
    public void MoveOnly(Vector2 newPosition)
    {
        Movement.Position = newPosition;
    }

    /// <summary>
    /// Scripted-mover entry: places the body at the given position and turns the facing toward
    /// the direction it moved this frame.
    /// </summary>
    public void Drive(Vector2 newPosition, GameTime gameTime, bool moving = true)
    {
        var delta = newPosition - Movement.Position;
        var distanceMoved = delta.Length();
        Movement.Position = newPosition;
        // Moves under 0.0004 units count as standing, so tiny drift does not start the walk cycle.
        var walking = moving && distanceMoved > 0.0004f;

        if (walking)
        {
            var targetDeg = MathF.Atan2(delta.Y, delta.X) * (180f / MathF.PI);
            // With a rate of 10 and a 0.016 s frame, t is about 0.15 of the remaining turn.
            var t = 1f - MathF.Exp(-FacingTurnRate * (float)(gameTime.ElapsedGameTime.TotalSeconds));
            FacingYawDegrees = LerpAngleDegrees(FacingYawDegrees, targetDeg, t);
        }

        Renderer.IsWalking = walking;
        Renderer.WalkDistanceThisFrame = walking ? distanceMoved : 0f;
        Renderer.Update(gameTime);
    }

    public void Stop()
    {
        Movement.Stop();
        _pendingPath = null;
    }

    public void Update(GameTime gameTime)
    {
        Movement.Update(gameTime);
        // Runs after Movement.Update, so a waypoint reached this frame is replaced by the next
        // target in the same frame.
        AdvancePathFollowing();
        if (Movement.IsMoving)
        {
            var elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
            var t = 1f - MathF.Exp(-FacingTurnRate * elapsed);
            FacingYawDegrees = LerpAngleDegrees(FacingYawDegrees, Movement.FacingAngleDegrees, t);
        }

        Renderer.IsWalking = Movement.IsMoving;
        Renderer.WalkDistanceThisFrame = Movement.DistanceMovedLastUpdate;
        Renderer.Update(gameTime);
    }

    private void AdvancePathFollowing()
    {
        if (_pendingPath == null || Movement.IsMoving)
        {
            return;
        }

        _pathWaypointIndex++;
        if (_pathWaypointIndex >= _pendingPath.Count)
        {
            _pendingPath = null;
            return;
        }

        Movement.MoveTo(_pendingPath[_pathWaypointIndex]);
    }

    private static float LerpAngleDegrees(float from, float to, float t)
    {
        // Gives the shortest signed turn: from 350 to 10, (10 − 350 + 540) % 360 − 180 = 20, so
        // the figure turns 20 degrees rather than 340.
        var delta = ((to - from + 540f) % 360f) - 180f;
        return from + (delta * t);
    }
}
