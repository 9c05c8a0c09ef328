using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Driving;
using WelneLia.Core.Finance;
using WelneLia.Core.Input;
using WelneLia.Core.Rendering;
using WelneLia.Core.Screens;
using WelneLia.Core.State;
using WelneLia.Core.UI;
using WelneLia.Core.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core.Scenes;

public partial class Town2DScreen : GameScreen
{
    /// <summary>
    /// The map's streets are drawn as one network and carry no area. This keeps the parts of
    /// each street that lie inside the current area and raises a gate wherever a street crosses
    /// the area's edge.
    /// </summary>
    private void ClipRoadsToArea()
    {
        // Gates are recorded against the road index and segment of the unclipped network, so a
        // later screen can find the same crossing in its own area.
        AreaDef a = Area;
        for (int r = 0; r < _allRoads.Count; r++)
        {
            List<Vector2> all = _allRoads[r];
            List<Vector2>? kept = null;
            for (int i = 0; i < all.Count; i++)
            {
                Vector2 p = all[i];
                bool inside = a.Contains(p);
                if (i == 0)
                {
                    if (inside) kept = new() { p };
                    continue;
                }
                Vector2 q = all[i - 1];
                bool qInside = a.Contains(q);
                if (qInside && inside)
                {
                    // Here the previous point was inside, so kept was started on an earlier step
                    // and is not null.
                    kept!.Add(p);
                }
                else if (qInside)
                {
                    // Leaving the zone: close the street off at the crossing point and raise a
                    // gate there.
                    Vector2 cut = EdgeCrossing(a, q, p);
                    kept!.Add(cut);
                    // The inward direction is q - p, pointing from the outside point back into
                    // this area, so a car arriving here faces into the area.
                    AddGate(r, i - 1, cut, Vector2.Normalize(q - p), AreaOf(p));
                    // A piece with fewer than two points is not a drawable street, so it is
                    // dropped.
                    if (kept.Count >= 2) _roads.Add(kept);
                    kept = null;
                }
                else if (inside)
                {
                    // Entering the area: the new piece starts at the crossing, and the gate faces
                    // from the outside point q toward p.
                    Vector2 cut = EdgeCrossing(a, p, q);
                    kept = new() { cut, p };
                    AddGate(r, i - 1, cut, Vector2.Normalize(p - q), AreaOf(q));
                }
            }
            // A street that ends while still inside keeps its last open piece.
            if (kept != null && kept.Count >= 2) _roads.Add(kept);
        }
    }

    private void AddGate(int road, int segment, Vector2 point, Vector2 inward, int other)
    {
        _gates.Add(new Gate
        {
            Road = road,
            Segment = segment,
            Point = point,
            Inward = inward,
            OtherArea = other,
        });
    }

    /// <summary>Whether a point is off the walkability mask, outside the current area, or on a
    /// blocked cell of the mask.</summary>
    private bool WalkBlockedAt(float x, float y)
    {
        // Mask cells are _walkCell world units wide, shifted by _walkOffset. For example, with an
        // offset of 0 and a cell of 1, x = 2.7 falls in column 2.
        int u = (int)MathF.Floor((x + _walkOffset) / _walkCell);
        int v = (int)MathF.Floor((y + _walkOffset) / _walkCell);
        // Anything off the mask counts as blocked, so walking can never leave the mask.
        if (u < 0 || v < 0 || u >= _walkW || v >= _walkH) return true;
        if (!Area.Contains(new Vector2(x, y))) return true;
        // Mask values below 128 are blocked and 128 or more are walkable.
        return _walk[v * _walkW + u] < 128;
    }

    /// <summary>A cell is blocked if any of the four points a quarter tile around its centre
    /// is blocked.</summary>
    private bool IsCellBlocked(Point cell)
    {
        // Checking four corners, rather than the centre alone, keeps the player a quarter tile
        // clear of walls and of the area's edge.
        return WalkBlockedAt(cell.X - 0.25f, cell.Y - 0.25f) ||
               WalkBlockedAt(cell.X + 0.25f, cell.Y - 0.25f) ||
               WalkBlockedAt(cell.X - 0.25f, cell.Y + 0.25f) ||
               WalkBlockedAt(cell.X + 0.25f, cell.Y + 0.25f);
    }

    /// <summary>
    /// The nearest clear cell, searched in rings around the target; the target itself when
    /// none is found within 30 rings.
    /// </summary>
    private Vector2 NearestWalkable(Vector2 target)
    {
        // Ring 0 is the target cell itself. Ring r is the square border at distance r, so the
        // search tries the nearest cells first.
        for (int r = 0; r < 30; r++)
        {
            for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
            {
                // This skips the inside of the square, which earlier rings have already tried.
                // Ring 2 therefore tests 16 cells, not 25.
                if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r) continue;
                var c = new Point((int)MathF.Round(target.X) + dx, (int)MathF.Round(target.Y) + dy);
                if (!IsCellBlocked(c)) return new Vector2(c.X, c.Y);
            }
        }
        // When nothing within 30 rings is clear, the target is returned unchanged, even if it is
        // blocked.
        return target;
    }

    private static float PathLength(List<Vector2> path)
    {
        float d = 0f;
        for (int i = 1; i < path.Count; i++)
            d += Vector2.Distance(path[i - 1], path[i]);
        return d;
    }

    /// <summary>
    /// One unit of height lifts a point 34 art pixels. World (1,0) maps to (ArtPerUnitX, 16) and
    /// (0,1) maps to (-ArtPerUnitX, 16).
    /// </summary>
    private static Vector2 ProjectArt(Vector2 world, float z = 0f) =>
        new(ArtPerUnitX * (world.X - world.Y),
            16f * (world.X + world.Y) - 34f * z);

    /// <summary>
    /// This inverts ProjectArt for height 0 only. Art (ArtPerUnitX, 16) gives ((1+1)/2, (1-1)/2) =
    /// (1,0).
    /// </summary>
    private static Vector2 UnprojectArt(Vector2 art) =>
        new((art.X / ArtPerUnitX + art.Y / 16f) * 0.5f,
            (art.Y / 16f - art.X / ArtPerUnitX) * 0.5f);

    private float ArtToScreen => _zoom * _bakeScale;

    private Vector2 ScreenCentre => new(GraphicsDevice.Viewport.Width / 2f,
        GraphicsDevice.Viewport.Height / 2f);

    private Vector2 ArtToScreenPoint(Vector2 art) =>
        ScreenCentre + (art - _cameraArt) * ArtToScreen;

    private Vector2 ScreenToArt(Vector2 screen) =>
        _cameraArt + (screen - ScreenCentre) / ArtToScreen;

    /// <summary>
    /// The town's projection as one 4x4, applied to a row vector: world x, y and height to clip
    /// space, panned and zoomed the same way as <see cref="ArtToScreenPoint"/>. Depth is taken
    /// per draw from <paramref name="depthReference"/>.
    /// </summary>
    private Matrix IsoProjection(Vector2 depthReference)
    {
        int w = GraphicsDevice.Viewport.Width;
        int h = GraphicsDevice.Viewport.Height;
        Vector2 origin = ArtToScreenPoint(Vector2.Zero);
        float ts = ArtToScreen;
        // These scales turn art pixels into clip units, where 2 units span the viewport. Row signs
        // follow ProjectArt, and y is negated because clip y points up while screen y points down.
        float sx = ts * ArtPerUnitX * 2f / w;
        float sy = ts * 16f * 2f / h;
        float sz = ts * 34f * 2f / h;
        return new Matrix(
            sx, -sy, -0.002f, 0f,
            0f, sz, -0.0012f, 0f,
            -sx, -sy, -0.002f, 0f,
            (origin.X - w / 2f) * 2f / w, 1f - 2f * origin.Y / h,
            0.5f + 0.002f * (depthReference.X + depthReference.Y), 1f);
    }

    // ---- driving -------------------------------------------------------------

    /// <summary>
    /// Put a car on the nearest road and start a drive. A road test gets a built route; a trip
    /// gets a path to its destination's door in this area, or to the gate toward the
    /// destination's area.
    /// </summary>
    private void StartDrive(DriveRequest request, Func<string, StaticMesh> vehicle)
    {
        SaveModel save = GameState.Instance.Save;
        RoadGraph graph = _traffic.Graph;
        Vector2 from = _player.Position;
        // A drive from a lot starts at that lot's door, but only when the door lies in this area.
        // Otherwise it starts where the player stands.
        if (request.StartLot.Length > 0)
        {
            var startLot = _map?.FindLot(request.StartLot);
            if (startLot is not null && Area.Contains(DoorFor(startLot.World)))
                from = DoorFor(startLot.World);
        }

        var (fromNode, toNode, along, _) = graph.NearestOnRoad(from);
        if (fromNode < 0)
        {
            _toast = "There is no road here to drive on.";
            _toastTime = 4f;
            return;
        }

        // A drive without a start lot is arriving through a gate. If the nearest edge points
        // against the gate's inward direction, it is flipped so the car drives into the area.
        if (request.StartLot.Length == 0)
        {
            Gate? cooldown = _gateCooldown;
            if (cooldown != null &&
                Vector2.Dot(Vector2.Normalize(graph.Nodes[toNode] - graph.Nodes[fromNode]), cooldown.Inward) < 0f)
            {
                (fromNode, toNode) = (toNode, fromNode);
                // along is measured from fromNode, so after the swap it must be taken from the
                // other end of the edge.
                along = graph.EdgeLength(fromNode, toNode) - along;
            }
        }

        OwnedCar? owned = request.Mode == DriveMode.Trip ? FuelService.ActiveCar(save) : null;
        string meshName = owned != null ? FuelService.SpecFor(owned).Mesh : "Hatchback Car_15";
        var model = new CarModel { Mesh = vehicle(meshName), Length = 2.4f };

        List<int>? route = request.Mode == DriveMode.RoadTest
            ? RoadTestRoute.Build(graph, fromNode, toNode, 6, 0, 700f)
            : null;

        Vector2? destination = null;
        int exitNode = -1;
        string destTitle = "";
        if (request.Mode == DriveMode.Trip && !string.IsNullOrEmpty(request.Destination))
        {
            var destLot = _map?.FindLot(request.Destination);
            if (destLot is not null)
            {
                int destArea = _areas.FindIndex(x => x.Id == destLot.Area);
                destTitle = destLot.Title;
                _driveLot = destLot.Name;
                int goal;
                if (destArea == _areaIndex)
                {
                    destination = DoorFor(destLot.World);
                    var (nearA, nearB, _, nearPoint) = graph.NearestOnRoad(destination.Value);
                    // The goal is whichever end of the destination's nearest road edge lies closer
                    // to the door.
                    goal = Vector2.Distance(graph.Nodes[nearA], nearPoint) <= Vector2.Distance(graph.Nodes[nearB], nearPoint)
                        ? nearA : nearB;
                    // The node the car has just left can't be routed back to without a U-turn: the
                    // other end then, as when the door is further along the car's own road.
                    if (goal == fromNode) goal = goal == nearA ? nearB : nearA;
                }
                else
                {
                    // Only the first step of the area route matters here. Later areas route again
                    // when the car arrives.
                    int next = TownTravel.AreaSteps(_areaIndex, destArea)[0];
                    Gate? exitGate = _gates
                        .Where(g => g.OtherArea == next)
                        .OrderBy(g => Vector2.Distance(g.Point, from))
                        .FirstOrDefault();
                    exitNode = exitGate == null ? -1 : graph.NodeAt(exitGate.Point);
                    if (exitNode < 0)
                    {
                        _toast = "No road leads that way.";
                        _toastTime = 4f;
                        return;
                    }
                    goal = exitNode;
                }

                // The car is already heading to toNode, so the path starts there.
                List<int>? path = graph.ShortestPath(toNode, goal, fromNode);
                if (path == null)
                {
                    _toast = "There is no road to get there.";
                    _toastTime = 4f;
                    return;
                }
                // This drops toNode, which the car reaches on its current edge.
                route = path.Skip(1).ToList();
            }
        }

        Traveller car = _traffic.AddPlayerCar(model, model.Length, fromNode, toNode, along, route);
        // Cars within 25 units of the player's car are removed so it does not spawn overlapping
        // other traffic.
        _traffic.ClearAround(car.Position, 25f, car);
        _drive = new DriveSession(_traffic, save, request.Mode, car, request.Minutes, null);
        if (request.Mode == DriveMode.Trip && destTitle.Length > 0)
            _drive.SetTrip(destination, destTitle, exitNode);
        if (request.StartMph > 0f)
        {
            _drive.SetTargetMph(request.StartMph);
            // The car starts already moving at the requested speed, divided by 4.1 to get the
            // car's speed units, instead of accelerating from rest.
            car.Speed = request.StartMph / TownTraffic.MphPerUnit;
        }
        _driveHud = new Scenes.Driving.DriveHud(Content);
        _player.SetPosition(car.Position);
        _player.Stop();
        _follow = true;
        _backButton.Text = "End drive";
    }

    private StaticMesh VehicleMesh(string name)
    {
        if (!_vehicleMeshes.TryGetValue(name, out var mesh))
        {
            mesh = StaticMesh.Load(GraphicsDevice, Content, "Meshes/vehicles/" + name, "Meshes/vehicles/Textures");
            _vehicleMeshes[name] = mesh;
        }
        return mesh;
    }

    private string DriveTitle => _drive?.Mode switch
    {
        WelneLia.Core.Driving.DriveMode.RoadTest => "Road test",
        WelneLia.Core.Driving.DriveMode.Trip     => _drive.DestinationTitle.Length > 0
            ? "Driving to " + _drive.DestinationTitle : "Driving",
        _ => $"Practice drive with an adult: {(int)(_drive?.Minutes ?? 0)} of {(int)(_drive?.PlannedMinutes ?? 0)} min",
    };

    private void UpdateDrive(float simSeconds)
    {
        var d = _drive!;
        d.Monitor(simSeconds, simSeconds, CurrentHour());
        _player.SetPosition(d.Car.Position);
        // Crossing an area edge is checked before the finish, so an unfinished drive changes
        // screens rather than ending.
        if ((d.ReachedExit || d.ReachedPortal) && !d.Finished)
        {
            TransferDistrict(d);
            return;
        }
        if (d.Finished) FinishDrive();
    }

    /// <summary>
    /// A drive has reached the edge of the current area and is carried into the next one.
    ///
    /// <para>A trip that reached the exit it was routed to takes the gate toward its
    /// destination's area; any other drive takes the gate it is close beside.</para>
    ///
    /// <para>Either way the rest of the drive carries over: the same speed, the minutes still
    /// to collect, and — for a trip — the same destination. Where there is no gate, a trip
    /// ends there and any other drive simply goes on.</para>
    /// </summary>
    private void TransferDistrict(DriveSession d)
    {
        Gate? gate = null;
        bool routed = false;
        if (d.ReachedExit)
        {
            var lot = _map?.FindLot(_driveLot);
            if (lot is not null)
            {
                int target = _areas.FindIndex(x => x.Id == lot.Area);
                if (target >= 0)
                {
                    int next = TownTravel.AreaSteps(_areaIndex, target)[0];
                    gate = _gates
                        .Where(g => g.OtherArea == next)
                        .OrderBy(g => Vector2.Distance(g.Point, d.Car.Position))
                        .FirstOrDefault();
                    routed = true;
                }
            }
        }
        if (!routed)
        {
            // Without a routed exit, only a gate within 14 units of the car is taken.
            gate = _gates
                .Where(g => g.OtherArea >= 0)
                .OrderBy(g => Vector2.Distance(g.Point, d.Car.Position))
                .FirstOrDefault(g => Vector2.Distance(g.Point, d.Car.Position) < 14f);
        }

        // With no usable gate, a routed trip ends. Other drives drop the portal flag and keep
        // driving in this area.
        if (gate == null || gate.OtherArea < 0)
        {
            if (d.ReachedExit)
            {
                d.End("The trip ended.");
                FinishDrive();
                return;
            }
            d.ClearPortal();
            return;
        }

        // A carried-on trip keeps its destination lot and speed. Other drives carry the minutes
        // still owed, never less than 5.
        DriveRequest carryOn = d.ReachedExit
            ? new DriveRequest(DriveMode.Trip, 0d, "", _driveLot, d.SpeedMph)
            : new DriveRequest(d.Mode, Math.Max(5d, d.PlannedMinutes - d.Minutes), "", null, d.SpeedMph);
        // The car and session are cleared and the game saved before navigating, because the next
        // screen builds a new drive from NextDrive.
        _traffic.RemoveCar(d.Car);
        _drive = null;
        _driveHud = null;
        _backButton.Text = "Home";
        GameState.Instance.SaveToDisk();
        NextArea = _areas[gate.OtherArea].Id;
        // The arrival is given as the unclipped road and segment, which the next area uses to find
        // its matching gate.
        NextArrival = (gate.Road, gate.Segment);
        NextDrive = carryOn;
        Screens.NavigateTo("Town2D");
    }

    private void FinishDrive()
    {
        var d = _drive;
        if (d == null) return;
        // A reason set by the session is kept. A drive with no reason was ended by the player.
        d.End(d.EndReason.Length > 0 ? d.EndReason : "You ended the drive.");
        _traffic.RemoveCar(d.Car);
        _drive = null;
        _driveHud = null;
        _backButton.Text = "Home";
        // Road tests skip the toast and open the office screen showing the result.
        if (d.Mode == DriveMode.RoadTest)
        {
            FinishRoadTest(d);
            return;
        }

        if (d.Mode == DriveMode.Trip && d.Arrived)
        {
            var lot = _map?.FindLot(_driveLot);
            if (lot is not null)
            {
                // An arrived trip leaves the player on walkable ground by the door and enters the
                // lot. _driveLot is cleared only on this path.
                _player.SetPosition(NearestWalkable(DoorFor(lot.World)));
                _cameraArt = ProjectArt(_player.Position);
                _pendingEnter = lot.Name;
                _driveLot = "";
                GameState.Instance.SaveToDisk();
                return;
            }
        }

        int mistakes = d.Events.Count;
        _toast = d.EndReason
            + (d.Mode == DriveMode.Practice
                ? FormattableString.Invariant($" Practice logged: {GameState.Instance.Save.Driving.PracticeHours:0.#} of {DrivingRules.Current.PracticeHours:0.#} hours.")
                : "")
            + (mistakes > 0 ? $" {mistakes} mistake(s)." : " No mistakes.");
        _toastTime = 7f;
        GameState.Instance.SaveToDisk();
    }

    private void FinishRoadTest(DriveSession d)
    {
        DrivingService.FinishRoadTest(GameState.Instance.Save, d.Sheet);
        GameState.Instance.SaveToDisk();
        // The office is opened as a location in the current area, with its results tab stacked on
        // top.
        LocationMenuScreen.Open("DMV", _map?.FindLot("DMV")?.Title ?? "Motor Vehicles Office", Area.Id);
        Scenes.Driving.DmvScreen.NextTab = 3;
        Screens.NavigateTo("Location");
        Screens.Push("Dmv");
    }

    /// <summary>
    /// A drive needs either a valid permit or no blocker to a trip, and nothing else already under
    /// way.
    /// </summary>
    private bool DriveAvailable =>
        !_driving && !_riding && !TownTravel.Journey.Active &&
        (DrivingService.HasValidPermit(GameState.Instance.Save) ||
         FuelService.TripBlocker(GameState.Instance.Save) == null);

    private void RememberPlace()
    {
        // Nothing to remember without a player, or while riding.
        if (_player == null || _riding) return;
        var save = GameState.Instance.Save;
        save.LastPlace = "Town2D";
        // The area is stored with the position, so the save comes back on the right street.
        save.TownArea = Area.Id;
        save.TownX = _player.Position.X;
        save.TownY = _player.Position.Y;
    }
}
