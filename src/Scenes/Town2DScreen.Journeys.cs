using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Screens;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Scenes
{
    /// <summary>
    /// The town as a continuous open world: each district is its own walkable area, and you cross between
    /// them on roads — at a gate onto the district road or at a bridge — instead of fading to a new map.
    /// Buildings and scenery carry a per-area flag, so an area always shows only what belongs to it.
    /// </summary>
    public partial class Town2DScreen : GameScreen
    {
        /// <summary>The mapped lot under a world point.</summary>
        private TownMapOverlay.MapLot PickLot(Vector2 world)
        {
            if (_map == null) return null;
            foreach (var lot in _map.LotsOf(Area.Id))
                if (WelneLia.Core.State.LocationCatalog.Has(lot.Name) &&
                    world.X >= lot.World.X && world.X <= lot.World.Z && world.Y >= lot.World.Y && world.Y <= lot.World.W)
                    return lot;
            return null;
        }

        /// <summary>A building's door is not its centre: it faces the nearest road, out across the lot.</summary>
        private Vector2 DoorFor(Vector4 lotWorld)
        {
            var centre = new Vector2((lotWorld.X + lotWorld.Z) / 2f, (lotWorld.Y + lotWorld.W) / 2f);
            float best = float.MaxValue;
            var nearestRoad = centre;
            foreach (var road in _roads)
                for (int i = 1; i < road.Count; i++)
                {
                    Vector2 a = road[i - 1], seg = road[i] - a;
                    float t = seg.LengthSquared() < 1e-6f ? 0 : MathHelper.Clamp(Vector2.Dot(centre - a, seg) / seg.LengthSquared(), 0, 1);
                    Vector2 c = a + seg * t;
                    float d = Vector2.Distance(c, centre);
                    if (d < best) { best = d; nearestRoad = c; }
                }
            Vector2 away = centre - nearestRoad;
            return away.LengthSquared() < 0.01f ? nearestRoad : nearestRoad + Vector2.Normalize(away) * 3.1f;
        }

        /// <summary>Bus when the ride is affordable, otherwise on foot.</summary>
        private State.TravelMode WorkTripMode(TownMapOverlay.MapLot lot)
        {
            int target = _areas.FindIndex(a => a.Id == lot.Area);
            if (target >= 0 && Finance.Payments.CanAfford(State.GameState.Instance.Save,
                    State.TownTravel.FareTo(lot.Name, CurrentAreaIndex, target)))
                return State.TravelMode.Bus;
            return State.TravelMode.Walk;
        }

        private void GoToReminder(Core.Jobs.Reminder r)
        {
            var lot = _map?.FindLot(r.Lot);
            if (lot != null) StartTrip(lot, WorkTripMode(lot));
        }

        /// <summary>The Home action: head home, by bus when the fare is affordable.</summary>
        private void GoHome()
        {
            if (State.TownTravel.Journey.Active || _riding || _driving) return;
            var home = _map?.FindLot("Home");
            if (home != null) StartTrip(home, WorkTripMode(home));
            else Screens.NavigateTo("PlayerHome");
        }

        /// <summary>Index of the district map shown here.</summary>
        private int CurrentAreaIndex => Math.Max(0, _areas.FindIndex(a => a.Id == Area.Id));

        /// <summary>Head for a lot across the town: its wing, its door, its road.</summary>
        private void StartTrip(TownMapOverlay.MapLot lot, State.TravelMode mode)
        {
            int target = _areas.FindIndex(a => a.Id == lot.Area);
            if (target < 0) return;
            var save = State.GameState.Instance.Save;

            if (mode == State.TravelMode.Walk)
            {
                State.TownTravel.Journey.Start(lot.Name, target, State.TravelMode.Walk, 0);
                _toast = "";
                ContinueJourney();
                return;
            }
            if (mode == State.TravelMode.Drive)
            {
                string blocked = Core.Driving.FuelService.TripBlocker(save);
                if (blocked != null) { _toast = blocked; _toastTime = 4f; return; }
                State.TownTravel.Journey.Clear();
                StartDrive(new Core.Driving.DriveRequest(Core.Driving.DriveMode.Trip, 0, "", lot.Name), VehicleMesh);
                return;
            }
            if (mode != State.TravelMode.Bus || !Finance.Payments.CanAfford(save, State.TownTravel.FareTo(lot.Name, CurrentAreaIndex, target))) return;

            // The estimate uses the straight-line offset from the player to the lot's centre, not
            // the road length.
            var walk = new Vector2((lot.World.X + lot.World.Z) / 2f, (lot.World.Y + lot.World.W) / 2f) - _player.Position;
            double minutes = State.TownTravel.BusMinutes(State.TownTravel.Distance(walk.X, walk.Y));
            State.TownTravel.Journey.Start(lot.Name, target, State.TravelMode.Bus,
                State.TownTravel.FareTo(lot.Name, CurrentAreaIndex, target));
            // Eight minutes are charged at boarding, so the ride keeps the remainder. For example,
            // a 20-minute estimate leaves 12 to charge at Alight. A result below zero is clamped
            // only in SkipRide.
            State.TownTravel.Journey.RideMinutes = minutes - 8;
            _toast = "";
            BeginBusWait();
        }

        private static float RoadLength(World.RoadGraph graph, IReadOnlyList<int> path)
        {
            float total = 0;
            for (int i = 1; i < path.Count; i++) total += graph.EdgeLength(path[i - 1], path[i]);
            return total;
        }

        private Town2DScreen.CarModel BusModel()
        {
            if (_busModel == null)
            {
                if (!_vehicleMeshes.TryGetValue("schoolbus", out var mesh))
                {
                    mesh = Rendering.StaticMesh.Load(GraphicsDevice, Content, "Meshes/schoolbus/schoolbus", "Meshes/schoolbus/Textures");
                    _vehicleMeshes["schoolbus"] = mesh;
                }
                _busModel = new Town2DScreen.CarModel { Mesh = mesh, Length = 4.44f, YawOffset = 90f };
            }
            return _busModel;
        }

        /// <summary>The bus-stop pull-in a little off the road by a point, on the side of the road the point
        /// lies on. The bus and the player both use this spot, and agree which end of the segment is "first".</summary>
        private (int from, int to, float d, Vector2 spot) StopFor(Vector2 near)
        {
            var g = _traffic.Graph;
            var hit = g.NearestOnRoad(near);
            if (hit.Item1 < 0) return (-1, -1, 0, near);
            Vector2 seg = Vector2.Normalize(g.Nodes[hit.Item2] - g.Nodes[hit.Item1]);
            Vector2 perp = new Vector2(-seg.Y, seg.X);
            // Which side of the segment the point lies on picks the travel direction, so the stop
            // is approached on the kerb nearest the point. The dot is zero on the road itself, and
            // that counts as the left side.
            bool pavementIsLeft = Vector2.Dot(near - hit.Item4, perp) >= 0;
            float edgeLen = g.EdgeLength(hit.Item1, hit.Item2);
            int from = pavementIsLeft ? hit.Item1 : hit.Item2;
            int to = pavementIsLeft ? hit.Item2 : hit.Item1;
            // The distance is measured from the "from" node. When the direction is flipped it
            // becomes the remainder of the edge, so the bus and the player agree on the same spot.
            float d = pavementIsLeft ? hit.Item3 : edgeLen - hit.Item3;
            Vector2 along = pavementIsLeft ? seg : -seg;
            // The offset is 2.9 units to the left of the travel direction, the same side the
            // pavement was found on. NearestWalkable then pulls the spot back onto ground the
            // player can stand on.
            Vector2 kerb = hit.Item4 + new Vector2(-along.Y, along.X) * 2.9f;
            return (from, to, d, NearestWalkable(kerb));
        }

        private void BeginBusWait()
        {
            if (_bus != null) { _traffic.RemoveCar(_bus); _bus = null; }
            var g = _traffic.Graph;
            var stop = StopFor(_player.Position);
            if (stop.from < 0) { CancelJourney("No bus stop nearby"); return; }
            _stopSpot = stop.spot;

            var (dist, prev) = g.Distances(stop.from, stop.to);
            int spawn = -1;
            for (int i = 0; i < g.Nodes.Count; i++)
            {
                // Unreachable nodes and the stop's own start node can't be spawn points. Distances
                // run backwards from the stop segment, so prev leads each node towards it.
                if (float.IsInfinity(dist[i]) || i == stop.from) continue;
                // A bus spawned closer than 25 would show up at the stop almost at once. Among the
                // rest, the node nearest 55 road-units away wins, so the wait is short but
                // visible.
                if (dist[i] < 25f) continue;
                if (spawn < 0 || Math.Abs(dist[i] - 55f) < Math.Abs(dist[spawn] - 55f)) spawn = i;
            }
            if (spawn < 0) { CancelJourney("No bus route here"); return; }

            var route = new List<int>();
            // The chain of prev links runs from the spawn node to stop.from, where prev is -1.
            // Adding stop.to afterwards puts the bus onto the stop segment itself.
            for (int n = spawn; n != -1; n = prev[n]) route.Add(n);
            route.Add(stop.to);
            var busModel = BusModel();
            _bus = _traffic.AddRouteCar(busModel, busModel.Length, route, (stop.from, stop.to, stop.d), 2.2f);
            _busPhase = BusPhase.ToStop;
            if (BusDebug) Console.WriteLine($"[busdbg] stop {stop.from}->{stop.to}@{stop.d:0.0} spot={_stopSpot} player={_player.Position} spawn={spawn} route=[{string.Join(',', route)}] len={g.EdgeLength(stop.from, stop.to):0.0}");
            _busWaitTime = 0;
            _follow = true;
            _player.WalkTo(_stopSpot, _obstacles, _searchBounds);
        }

        /// <summary>Once aboard, the bus heads for the district's exit road and takes it — or, if the
        /// destination is here, the quickest road to it. It never shortcuts across the map, and it stops
        /// somewhere that is still a road.</summary>
        private void RouteBusToDestination(int startNode, int avoid)
        {
            var g = _traffic.Graph;
            var lot = _map.FindLot(State.TownTravel.Journey.TargetLot);
            _busGate = null;
            List<int> path;
            if (State.TownTravel.Journey.TargetArea == _areaIndex)
            {
                var dest = StopFor(DoorFor(lot.World));
                _alightSpot = dest.spot;
                // Already on the stop's segment short of the stop: no further route, just stop there.
                if (_bus.From == dest.from && _bus.To == dest.to && _bus.Distance < dest.d - 1f)
                    World.TownTraffic.SetRoute(_bus, Array.Empty<int>());
                else
                {
                    // The first search tries to avoid the node just left, so the bus doesn't turn
                    // straight back. If nothing avoids it, the search runs again without that
                    // restriction, and only then does the ride turn into time.
                    path = g.ShortestPath(startNode, dest.from, avoid) ?? g.ShortestPath(startNode, dest.from);
                    if (path == null) { SkipRide(); return; }
                    path.Add(dest.to);
                    // The route skips startNode because the bus is already heading to it.
                    World.TownTraffic.SetRoute(_bus, path.Skip(1));
                }
                World.TownTraffic.SetStop(_bus, dest.from, dest.to, dest.d, 1.6f);
                return;
            }
            // Head for the nearest-by-road exit that reaches the next district's gate — never the one that
            // merely looks closest in a straight line.
            int next = State.TownTravel.AreaSteps(_areaIndex, State.TownTravel.Journey.TargetArea)[0];
            Gate gate = null;
            path = null;
            foreach (var candidate in _gates.Where(gt => gt.OtherArea == next))
            {
                int node = g.NodeAt(candidate.Point);
                if (node < 0) continue;
                var p = g.ShortestPath(startNode, node, avoid) ?? g.ShortestPath(startNode, node);
                // Gates are ranked by road length, never by straight-line distance. A gate whose
                // node isn't on the graph is skipped.
                if (p != null && (path == null || RoadLength(g, p) < RoadLength(g, path))) { gate = candidate; path = p; }
            }
            if (path == null) { SkipRide(); return; }
            _busGate = gate;
            World.TownTraffic.SetRoute(_bus, path.Skip(1));
            // Clearing the stop makes the bus drive through to the end of its route instead of
            // pulling in. The gate hand-off waits for Finished.
            _bus.StopTo = -1;
            _bus.HoldAtStop = false;
        }

        private void UpdateBus(float seconds)
        {
            // In Leaving, and while a fade runs, the screen change is already queued, so nothing
            // here may queue a second one.
            if (_bus == null || _busPhase == BusPhase.None || _busPhase == BusPhase.Leaving || _fadeAction != null) return;
            if (_busPhase == BusPhase.ToStop)
            {
                _busWaitTime += seconds;
                _dbg += seconds;
                if (BusDebug && _dbg > 1.5f)
                {
                    _dbg = 0;
                    Console.WriteLine($"[busdbg] bus {_bus.From}->{_bus.To} d={_bus.Distance:0.0} v={_bus.Speed:0.0} at={_bus.AtStop} hold={_bus.HoldAtStop} stopTo={_bus.StopTo} player={_player.Position} moving={_player.IsMoving} distSpot={Vector2.Distance(_player.Position, _stopSpot):0.0}");
                }
                // If the player stopped short of the stop, for example because a path was blocked,
                // they are sent again. This only happens once they're idle, so a walk in progress
                // isn't restarted every frame.
                if (!_player.IsMoving && Vector2.Distance(_player.Position, _stopSpot) > 4.5f)
                    _player.WalkTo(_stopSpot, _obstacles, _searchBounds);
                if (_busWaitTime > 90) { CancelJourney("The bus did not come"); return; }
                // Board only once the player is where the doors opened, standing still like every other boarding.
                if (_bus.AtStop && Vector2.Distance(_player.Position, _stopSpot) < 3.6f && !_player.IsMoving)
                {
                    var save = State.GameState.Instance.Save;
                    // The High School trip rides free. Any other trip with no stored fare pays
                    // 1.75.
                    if (State.TownTravel.Journey.TargetLot != "High School")
                    {
                        double fare = State.TownTravel.Journey.Fare > 0 ? State.TownTravel.Journey.Fare : 1.75;
                        // Money is checked again at the doors because it may have changed since
                        // the trip was planned. The fare is charged only at this point, never when
                        // the trip is planned.
                        if (!Finance.Payments.CanAfford(save, fare)) { CancelJourney("Not enough money for the fare"); return; }
                        Finance.Payments.Charge(save, fare, "Bus fare", "Transport");
                        State.BudgetCalculator.RecordTransportSpend(save, fare);
                    }
                    // These 8 minutes are the ones held back from RideMinutes when the trip
                    // started.
                    State.GameState.Instance.Clock.AdvanceGameMinutes(8);
                    _needs.Tick(save, 8);
                    _riding = true; _follow = true;
                    Audio.AudioService.PlaySfx("door", 0.5f, 0f, 0f);
                    State.TownTravel.Journey.Riding = true;
                    _player.Stop();
                    _busPhase = BusPhase.Riding;
                    // The arguments pass To before From. StartRide gets the segment in the reverse
                    // order from the one the bus is travelling.
                    StartRide(_bus.To, _bus.From);
                }
                return;
            }

            // Further pickups and the boarding pause hold the bus. Arrival and leaving are only
            // checked once they are done.
            if (_pickupIndex < _pickups.Count || _boardPause > 0) { UpdatePickups(seconds); return; }
            if (State.TownTravel.Journey.TargetArea == _areaIndex)
            {
                // The bus can arrive two ways: parked at a released stop, or with no stop and an
                // empty route, where it has simply run out of road.
                if (_bus.AtStop && !_bus.HoldAtStop || _bus.StopTo < 0 && !_bus.AtStop && _bus.Route is { Count: 0 }) Alight();
            }
            else if (_bus.Finished && _busGate != null)
            {
                var gate = _busGate;
                _busPhase = BusPhase.Leaving;
                // The arrival road and segment travel with the navigation, so the next district
                // can place the bus on the matching road.
                _fadeAction = () => { NextArea = _areas[gate.OtherArea].Id; NextArrival = (gate.Road, gate.Segment); Screens.NavigateTo("Town2D"); };
            }
        }

        private void Alight()
        {
            var save = State.GameState.Instance.Save;
            double minutes = State.TownTravel.Journey.RideMinutes;
            // The value is zeroed before the clock advances, so these minutes can't be charged
            // again by a later alight or skip.
            State.TownTravel.Journey.RideMinutes = 0;
            State.GameState.Instance.Clock.AdvanceGameMinutes(minutes);
            _needs.Tick(save, minutes);
            _riding = false;
            Audio.AudioService.PlaySfx("door", 0.5f, 0f, 0f);
            State.TownTravel.Journey.Riding = false;
            _busPhase = BusPhase.None;
            ClearPickups();
            _bus.Route = null;
            _bus = null;
            // Settle on ground that's actually walkable.
            _player.SetPosition(NearestWalkable(_alightSpot));
            _follow = true;
            ContinueJourney();
        }

        private void ResumeRide(Vector2 arrivalPoint)
        {
            var g = _traffic.Graph;
            int gateNode = _gateCooldown == null ? -1 : g.NodeAt(_gateCooldown.Point);
            // The gate just crossed is preferred if its node is a dead end, meaning a road end at
            // the map edge. Otherwise the dead-end portal nearest the arrival point is used. With
            // no dead end anywhere the journey is dropped.
            int? portal = gateNode >= 0 && g.Neighbours[gateNode].Count == 1
                ? gateNode
                : _traffic.Portals.Where(n => g.Neighbours[n].Count == 1)
                      .OrderBy(n => Vector2.Distance(g.Nodes[n], arrivalPoint)).Cast<int?>().FirstOrDefault();
            if (portal == null) { State.TownTravel.Journey.Clear(); return; }
            int next = g.Neighbours[portal.Value][0];
            var busModel = BusModel();
            _bus = _traffic.AddRouteCar(busModel, busModel.Length, new[] { portal.Value, next }, null, 0f);
            _riding = true;
            _busPhase = BusPhase.Riding;
            _follow = true;
            // The portal is passed as the node to avoid, so the first route leads into the
            // district rather than back out through it.
            RouteBusToDestination(next, avoid: portal.Value);
        }

        /// <summary>No road route: the ride becomes time, and the fade goes out over the map itself.</summary>
        private void SkipRide()
        {
            var lot = _map?.FindLot(State.TownTravel.Journey.TargetLot ?? "");
            if (lot == null) { CancelJourney(""); return; }
            var save = State.GameState.Instance.Save;
            // Everything the fade needs is captured now. The lambda runs later, after the journey
            // state has been cleared.
            double minutes = Math.Max(0, State.TownTravel.Journey.RideMinutes);
            int targetArea = State.TownTravel.Journey.TargetArea;
            _busPhase = BusPhase.Leaving;
            // Same district: put them at its door. Otherwise go straight to the destination district.
            _fadeAction = () =>
            {
                State.GameState.Instance.Clock.AdvanceGameMinutes(minutes);
                _needs.Tick(save, minutes);
                if (_bus != null) { _traffic.RemoveCar(_bus); _bus = null; }
                ClearPickups();
                _riding = false;
                _busPhase = BusPhase.None;
                State.TownTravel.Journey.Clear();
                _leg = Leg.None;
                if (targetArea == _areaIndex)
                {
                    _player.SetPosition(NearestWalkable(DoorFor(lot.World)));
                    _cameraArt = ProjectArt(_player.Position, 0);
                    _pendingEnter = lot.Name;
                }
                else
                {
                    NextArea = _areas[targetArea].Id;
                    NextDoorLot = lot.Name;
                    NextEnterLot = lot.Name;     // and take them into the building on arrival
                    Screens.NavigateTo("Town2D");
                }
            };
        }

        private void CancelJourney(string message)
        {
            // The bus is released, not removed. It keeps driving as ordinary traffic with no route
            // or stop.
            if (_bus != null) { _bus.Route = null; _bus.HoldAtStop = false; _bus.StopTo = -1; _bus = null; }
            _busPhase = BusPhase.None;
            ClearPickups();
            _riding = false;
            State.TownTravel.Journey.Clear();
            _leg = Leg.None;
            _legGate = null;
            _player.Stop();
            // An empty message cancels without a toast.
            if (message.Length > 0) { _toast = message; _toastTime = 2.5f; }
        }

        /// <summary>Recompute the walk for the current leg after arriving in a district.</summary>
        private void ContinueJourney()
        {
            // While the player waits at the stop or rides, the bus logic owns the journey. Leaving
            // is allowed through so a trip can carry on after a district change.
            if (!State.TownTravel.Journey.Active || _busPhase != BusPhase.None && _busPhase != BusPhase.Leaving) return;
            var lot = _map?.FindLot(State.TownTravel.Journey.TargetLot);
            if (lot == null) { State.TownTravel.Journey.Clear(); return; }
            _follow = true;
            if (State.TownTravel.Journey.TargetArea == _areaIndex)
            {
                _legTarget = NearestWalkable(DoorFor(lot.World));
                _leg = Leg.ToDoor;
                _player.WalkTo(_legTarget, _obstacles, _searchBounds);
                return;
            }
            // Carry through the areas on the way.
            int next = State.TownTravel.AreaSteps(_areaIndex, State.TownTravel.Journey.TargetArea)[0];
            var gate = _gates.Where(g => g.OtherArea == next)
                             .OrderBy(g => Vector2.Distance(g.Point, _player.Position)).FirstOrDefault();
            if (gate == null) { CancelJourney("No road leads that way"); return; }
            _legGate = gate;
            // The target sits 1.2 units inward of the gate, on the district's own side, so the
            // walk ends before the crossing.
            _legTarget = NearestWalkable(gate.Point + gate.Inward * 1.2f);
            _leg = Leg.ToGate;
            _player.WalkTo(_legTarget, _obstacles, _searchBounds);
        }

        /// <summary>Arrived on a leg: take the gate or go in.</summary>
        private void UpdateJourney()
        {
            if (!State.TownTravel.Journey.Active || _busPhase != BusPhase.None || _leg == Leg.None || _fadeAction != null || _leavingThrough != null) return;
            if (_player.IsMoving) return;
            // Stopping more than 4.5 units short counts as not arrived. One new walk is tried, and
            // if that can't even start, the trip is given up.
            if (Vector2.Distance(_player.Position, _legTarget) > 4.5f)
            {
                _player.WalkTo(_legTarget, _obstacles, _searchBounds);
                if (!_player.IsMoving) CancelJourney("Can't find a way there");
                return;
            }
            if (_leg == Leg.ToGate && _legGate != null)
            {
                _leavingThrough = _legGate;
                _leg = Leg.None;
                return;
            }
            var lot = State.TownTravel.Journey.TargetLot;
            // The lot name is read before Clear, because Clear wipes it from the journey.
            State.TownTravel.Journey.Clear();
            _leg = Leg.None;
            EnterBuilding(lot);
        }

        /// <summary>Which district the town opens on — the port a trip was taking, the start the
        /// harness set, or the first.</summary>
        private int ChooseArea()
        {
            // A pending NextArea from a trip takes precedence over the TELNELIN_AREA environment
            // variable. An id that matches no area falls through to the next rule.
            string wanted = NextArea ?? Environment.GetEnvironmentVariable("TELNELIN_AREA");
            if (wanted != null)
            {
                int index = _areas.FindIndex(a => a.Id == wanted);
                if (index >= 0) return index;
            }
            // TELNELIN_START is "x,z" written in invariant culture, for example "12.5,40". Anything
            // else is ignored.
            var env = Environment.GetEnvironmentVariable("TELNELIN_START")?.Split(',');
            if (env != null && env.Length == 2 &&
                float.TryParse(env[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var px) &&
                float.TryParse(env[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pz))
            {
                int area = AreaOf(new Vector2(px, pz));
                if (area >= 0) return area;
            }
            return 0;
        }

        /// <summary>A belt of conifers and park trees along the land edge — the fields and the forest beyond.
        /// Kept clear of roads and gates, so it never grows into anyone's yard. Standing trees, so they slot
        /// into the depth order.</summary>
        private void BuildTreeBelt()
        {
            string[] pool = { "tree1", "tree2", "tree3", "tree4", "tree5", "pine1", "pine2", "pine3", "tree2", "pine1" };
            // The fixed seed keeps the belt identical on every build of the district, so trees
            // don't shift between visits.
            var rng = new Random(77);
            var indices = new List<int>();
            // Cover the whole town for miles around, not just the edge of one hill.
            const float step = 2.2f;
            for (float x = _areaBounds.X0 - 6; x < _areaBounds.X1 + 6; x += step)
                for (float z = _areaBounds.Y0 - 6; z < _areaBounds.Y1 + 6; z += step)
                {
                    // Jitter is up to ±0.55 of a grid step on each axis, which breaks up the grid
                    // pattern.
                    var p = new Vector2(x, z) + new Vector2((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f) * step * 1.1f;
                    bool inside = InTown(p);
                    // Only a shallow fringe inside the town's edge, and a wider one outside it.
                    float depth = BeltDepth(p, inside);
                    // BeltDepth gives 9 when no edge is found within 16 units. That fails the
                    // inside limit of 4.2 but passes the outside limit of 15, so deep inland is
                    // skipped while far outside still gets trees.
                    if (inside ? depth > 4.2f : depth > 15f) continue;
                    bool blocked = _gates.Any(g => Vector2.Distance(g.Point, p) < 8.5f || DistanceToExit(g, p) < 6.5f)
                        || DistanceToRoads(p) < 7f;
                    if (blocked) continue;
                    // Inside town, no tree on ground that blocks walking.
                    if (inside && WalkBlockedAt(p.X, p.Y)) continue;
                    // Every point that passes the filters still makes one draw here and then,
                    // unless it is skipped, one for the kind and one for the size. That keeps the
                    // seeded sequence fixed.
                    if (rng.NextDouble() < 0.18) continue;   // so a run of trees leaves breaks to see through
                    var kind = pool[rng.Next(pool.Length)];
                    if (!_atlasLookup.TryGetValue(kind, out var region)) continue;
                    _sprites.Add(new SpriteInstance { Source = region.Item1, Anchor = region.Item2, World = p,
                        Size = 0.8f + (float)(rng.NextDouble() * 0.5), Rect = new RectangleF(p.X - 0.4f, p.Y - 0.4f, p.X + 0.4f, p.Y + 0.4f), Height = 4, IsTree = true,
                        Region = _regions.FindIndex(r => r.InArea) });
                    indices.Add(_sprites.Count - 1);
                }

            var order = _order.ToList();
            // Trees are inserted from back to front by X+Y, so each one is placed against the
            // trees already added.
            foreach (var i in indices.OrderBy(i => _sprites[i].World.X + _sprites[i].World.Y))
            {
                var r = _sprites[i].Rect;
                int after = -1, before = int.MaxValue;
                for (int slot = 0; slot < order.Count; slot++)
                {
                    int subject = order[slot];
                    var o = subject < _structures.Count ? _structures[subject].Rect : _sprites[subject - _structures.Count].Rect;
                    // Only neighbours within 4 units of the tree's rect affect where it goes.
                    if (o.X0 - 4 > r.X1 || o.X1 + 4 < r.X0 || o.Y0 - 4 > r.Y1 || o.Y1 + 4 < r.Y0) continue;
                    // A neighbour wholly behind the tree on X or Y pushes the tree later. A
                    // neighbour wholly in front caps the tree at that neighbour's slot.
                    if (o.X1 <= r.X0 || o.Y1 <= r.Y0) after = slot;
                    else if (r.X1 <= o.X0 || r.Y1 <= o.Y0) before = Math.Min(before, slot);
                }
                int at = after + 1;
                // If the two constraints conflict, the "in front" cap wins.
                if (before != int.MaxValue && at > before) at = before;
                // The order mixes structures and sprites: values below _structures.Count are
                // structures, and the rest are sprite indices offset by that count.
                order.Insert(at, _structures.Count + i);
            }
            _order = order.ToArray();
        }

        private bool InTown(Vector2 p) => Area.Contains(p) && p.X >= 0 && p.Y >= 0 && p.X < _worldW && p.Y < _worldH;

        private float DistanceToRoads(Vector2 p)
        {
            float best = float.MaxValue;
            foreach (var road in _allRoads)
                for (int i = 0; i + 1 < road.Count; i++)
                {
                    var a = road[i]; var d = road[i + 1] - a;
                    float len2 = d.LengthSquared();
                    float t = len2 < 1e-4f ? 0 : MathHelper.Clamp(Vector2.Dot(p - a, d) / len2, 0, 1);
                    best = MathF.Min(best, Vector2.Distance(p, a + d * t));
                }
            return best;
        }

        /// <summary>How far a point is from a gate's road as the road runs *out* of town (never the part
        /// that's inward of the gate) — so trees don't get planted along the way out.</summary>
        private static float DistanceToExit(Gate g, Vector2 p)
        {
            var outward = -g.Inward;
            // The projection is clamped to 0–70, so only the outward stretch of the road near the
            // gate counts. Points inward of the gate measure to the gate itself.
            float along = MathHelper.Clamp(Vector2.Dot(p - g.Point, outward), 0, 70);
            return Vector2.Distance(p, g.Point + outward * along);
        }

        /// <summary>How far a point sits from the town's edge, searched in sixteen directions out to 16 units;
        /// 9 when no edge is found within that reach.</summary>
        private float BeltDepth(Vector2 p, bool inside)
        {
            // Rings grow outward in 0.5 steps, so the first ring that crosses the edge gives the
            // depth, to within half a unit.
            for (float r = 0.5f; r <= 16f; r += 0.5f)
                for (int k = 0; k < 16; k++)
                {
                    float a = k * MathF.PI * 2f / 16f;
                    var q = p + new Vector2(MathF.Cos(a), MathF.Sin(a)) * r;
                    if (InTown(q) != inside) return r;
                }
            return 9f;
        }

        /// <summary>Where a point lands, or -1 if it's between districts or off the island.</summary>
        private int AreaOf(Vector2 p) => _areas.FindIndex(a => a.Contains(p));

        /// <summary>The last point still inside the area on the line from an inside point to an outside one,
        /// found by halving the span.</summary>
        private Vector2 EdgeCrossing(AreaDef area, Vector2 inside, Vector2 outside)
        {
            var from = inside; var to = outside;
            // Fourteen halvings shrink the span by 2^14. A 100-unit span ends up about 0.006 wide.
            for (int i = 0; i < 14; i++)
            {
                var mid = (from + to) / 2;
                if (area.Contains(mid)) from = mid; else to = mid;
            }
            return from;
        }
    }
}
