namespace WelneLia.Core.World;

using Microsoft.Xna.Framework;

/// <summary>
/// Thin wrapper around SceneActor.WalkTo: walks an actor to the nearest free cell just
/// outside a building footprint (or its anchor cell when none is free), then calls back on
/// arrival. A request made while already walking is ignored.
/// </summary>
public class InteractionController
{
    private SceneActor? _actor;
    private System.Action? _onArrived;

    public bool IsBusy => _actor != null;

    public bool Begin(Interactable target, SceneActor actor, FootprintObstacleMap obstacleMap,
                      Rectangle searchBounds, System.Action onArrived)
    {
        // Refused while a walk is pending, so a callback is never silently replaced.
        if (IsBusy) return false;

        // Falls back to the anchor cell when no free neighbour exists.
        var approach = obstacleMap.FindNearestApproachCell(target.Footprint, actor.Position) ?? target.AnchorCell;
        _actor = actor;
        _onArrived = onArrived;
        actor.WalkTo(IsoGrid.GridToWorld(approach.X, approach.Y), obstacleMap, searchBounds);
        return true;
    }

    public void Update()
    {
        // Arrival means the actor is no longer moving, which also covers a walk that stopped
        // early.
        if (_actor == null || _actor.IsMoving) return;

        // State is cleared before the callback runs, so the callback can start a new interaction.
        var onArrived = _onArrived;
        _actor = null;
        _onArrived = null;
        onArrived?.Invoke();
    }

    public void Cancel()
    {
        // Cancel never invokes the pending callback.
        _actor?.Stop();
        _actor = null;
        _onArrived = null;
    }
}
