using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core.World;

/// <summary>Simple town traffic: cars and walkers moving along the road graph. Cars queue behind each
/// other, stop at signals and stop lines and give way at unsignalled junctions; the player's car is
/// stepped with its own rules. Walkers only stand and go on the greens.</summary>
public sealed class TownTraffic
{
    /// <summary>Lateral lane offsets for cars and walkers.</summary>
    public const float CarLane = 1.0f, SidewalkLane = 2.9f;

    /// <summary>Forward distance from the road node to the stop line.</summary>
    public const float StopLine = 3.6f;

    /// <summary>Full cycle: each of the two approach groups gets green + yellow + all-red clearance.</summary>
    public const float GreenSeconds = 12f, YellowSeconds = 2f, AllRedSeconds = 1.5f, CycleSeconds = 31f;

    private readonly System.Random _rng;
    private float _time;
    private int _placeLimit;

    /// <summary>Live cars. Each <see cref="Traveller" /> carries its own length.</summary>
    public List<Traveller> Cars { get; } = new();

    public List<Traveller> Walkers { get; } = new();
    public List<Junction> Junctions { get; } = new();
    public HashSet<int> Portals { get; } = new();
    private readonly Dictionary<int, Junction> _junctionAt = new();

    /// <summary>Miles per hour per world unit.</summary>
    public const float MphPerUnit = 4.1f;

    /// <summary>Reference car length; longer cars get half the excess as extra room at the stop line.</summary>
    public const float ReferenceCarLength = 2.8f;

    private static float LineExtra(Traveller t) => t.IsCar && !t.Player ? MathF.Max(0f, (t.Length - ReferenceCarLength) * 0.5f) : 0f;

    public RoadGraph Graph { get; }

    public TownTraffic(RoadGraph graph, int seed = 11) { Graph = graph; _rng = new Random(seed); BuildJunctions(); }

    private void BuildJunctions()
    {
        var candidates = new List<Junction>();
        for (var i = 0; i < Graph.Nodes.Count; i++)
        {
            var degree = Graph.Neighbours[i].Count;
            if (degree < 3) continue;

            // A random phase offset per junction keeps neighbouring signals from changing in step.
            var junction = new Junction { Node = i, Position = Graph.Nodes[i], PhaseOffset = (float)_rng.NextDouble() * CycleSeconds, Traffic = this };
            foreach (var j in Graph.Neighbours[i])
            {
                var dir = Vector2.Normalize(Graph.Nodes[i] - Graph.Nodes[j]);
                junction.Approaches.Add(new Approach { FromNode = j, Direction = dir });
            }
            // Opposing approaches run together; the ones at right angles wait.
            var reference = junction.Approaches[0].Direction;
            foreach (var a in junction.Approaches)
                a.Group = MathF.Abs(Vector2.Dot(a.Direction, reference)) >= 0.7071f ? 0 : 1;

            if (degree >= 4) { junction.Control = JunctionControl.Signal; }
            else
            {
                // A three-way: the approach with nothing opposite it is the side road...
                Approach through = null;
                foreach (var a in junction.Approaches)
                    if (!junction.Approaches.Any(o => !ReferenceEquals(o, a) && Vector2.Dot(a.Direction, o.Direction) < -0.8f)) through = a;
                // A three-way with no clear side road gets no control and is never kept as a
                // junction.
                if (through is null) continue;
                // ...a long side road gets signals, a short one a stop line.
                if (RunLength(i, through.FromNode) > 38f) junction.Control = JunctionControl.Signal;
                else { through.MustStop = true; junction.Control = JunctionControl.Stop; }
            }
            candidates.Add(junction);
        }

        // Signals before stop lines: a junction close to one already kept is dropped.
        foreach (var j in candidates.OrderBy(c => c.Control == JunctionControl.Signal ? 0 : 1))
            if (!Junctions.Any(o => Vector2.Distance(o.Position, j.Position) < 14f)) { Junctions.Add(j); _junctionAt[j.Node] = j; }
    }

    /// <summary>Metres of carriageway from <paramref name="start" /> along <paramref name="first" /> until
    /// it reaches another junction (or peters out).</summary>
    private float RunLength(int start, int first)
    {
        float metres = 0f;
        var prev = start; var at = first;
        // The 200-step cap ends the walk on a loop of degree-two nodes, which has no junction to
        // stop at.
        for (var steps = 0; steps < 200; steps++)
        {
            metres += Graph.EdgeLength(prev, at);
            if (Graph.Neighbours[at].Count != 2) break; // reached a junction (or a dangling end)
            // A degree-two node has exactly one neighbour that isn't the one it came from.
            var next = Graph.Neighbours[at].First(x => x != prev);
            prev = at; at = next;
        }
        return metres;
    }

    public Junction JunctionAt(int node) => _junctionAt.GetValueOrDefault(node);

    private static Approach ApproachOf(Junction j, int from) => j.Approaches.FirstOrDefault(a => a.FromNode == from);

    public LightState LightFor(Junction j, Approach a) => LightAt(_time + j.PhaseOffset, a.Group);

    public static LightState LightAt(float time, int group)
    {
        // A negative time gives a negative phase, so group 0 reads red and group 1 a negative t,
        // also red.
        var phase = time % CycleSeconds;
        const float green1 = 15.5f;
        // green1 is GreenSeconds + YellowSeconds + AllRedSeconds, which makes two groups fill
        // CycleSeconds exactly.
        var t = group == 0 ? phase : phase - green1;
        if (t < 0 || t >= green1) return LightState.Red;
        // Group 0 is green for 12 s, yellow for 2 s and red for the rest of its 15.5 s half; group
        // 1 starts 15.5 s in. With a 31 s cycle, phase 20 gives group 1 t = 4.5, which is green.
        return t < GreenSeconds ? LightState.Green : t < GreenSeconds + YellowSeconds ? LightState.Yellow : LightState.Red;
    }

    /// <summary>A pooled car with its own length, placed at random on the road.</summary>
    public Traveller AddCar(object tag, float length)
    {
        // Blocked only looks at Cars.Take(_placeLimit), so it needs setting before every Place
        // call. Here it covers all existing cars, since the new car isn't in the list yet.
        _placeLimit = Cars.Count; // checked against every car already placed
        var car = Place(new Traveller { IsCar = true, MaxSpeed = 5.5f + (float)_rng.NextDouble() * 2.5f, Offset = CarLane, Length = length, Tag = tag });
        Cars.Add(car);
        return car;
    }

    public Traveller AddRouteCar(object tag, float length, IReadOnlyList<int> route, (int from, int to, float distance)? stop, float dwell)
    {
        var t = new Traveller { IsCar = true, MaxSpeed = 7.5f, Offset = CarLane, Length = length, Tag = tag, From = route[0], To = route[1], Route = new(route.Skip(2)) };
        if (stop is var s && s is not null) { t.StopFrom = s.Value.from; t.StopTo = s.Value.to; t.StopDistance = s.Value.distance; t.Dwell = dwell; t.HoldAtStop = true; }
        // Inserting at index 0 shifts every pooled car up one. Update only activates the first
        // ActiveCars entries, so front cars always step.
        Cars.Insert(0, t); // routed cars go to the front so they are always active
        ActiveCars++;
        UpdatePose(t);
        return t;
    }

    /// <summary>A player-driven car, stepped by the player rules rather than the traffic ones.</summary>
    public Traveller AddPlayerCar(object tag, float length, int from, int to, float distance, IEnumerable<int> route = null)
    {
        // MaxSpeed 12 is the player's top speed in units per second.
        var t = new Traveller { IsCar = true, Player = true, MaxSpeed = 12f, Offset = CarLane, Length = length, Tag = tag, From = from, To = to, Distance = distance };
        if (route is not null) t.Route = new(route);
        Cars.Insert(0, t);
        ActiveCars++;
        UpdatePose(t);
        return t;
    }

    /// <summary>Re-place any pooled, non-player car within <paramref name="radius" /> of a given position.</summary>
    public void ClearAround(Vector2 position, float radius, Traveller keep)
    {
        foreach (var c in Cars.ToList())
        {
            if (ReferenceEquals(c, keep) || c.Route != null || c.Player) continue;
            // At most 16 re-placements per car, so a car may still end up inside the radius.
            for (var tries = 0; tries < 16 && Vector2.Distance(c.Position, position) < radius; tries++)
            {
                // The car's own index limits the overlap check to the cars before it, matching the
                // order Update places them in.
                _placeLimit = Cars.IndexOf(c);
                Place(c);
            }
        }
    }

    public void RemoveCar(Traveller t)
    {
        // ActiveCars must never exceed Cars.Count, or the step loops would index past the end.
        if (Cars.Remove(t)) ActiveCars = Math.Min(ActiveCars, Cars.Count);
    }

    /// <summary>Load a route onto a car. An empty route falls back to random choices.</summary>
    public static void SetRoute(Traveller t, IEnumerable<int> nodes) { t.Route = new Queue<int>(nodes); t.Next = -1; }

    /// <summary>Arm the car to hold the centre of <paramref name="from" />-><paramref name="to" /> at
    /// <paramref name="distance" /> for <paramref name="dwell" /> seconds once it gets there.</summary>
    public static void SetStop(Traveller t, int from, int to, float distance, float dwell)
    { t.StopFrom = from; t.StopTo = to; t.StopDistance = distance; t.Dwell = dwell; t.HoldAtStop = false; t.AtStop = false; }

    private int PickNext(Traveller t, int from, int at)
    {
        // Follow the route while its next node is a neighbour; otherwise choose at random.
        while (t.Route is { Count: > 0 })
        {
            // Route nodes that aren't neighbours of the current node are dropped one by one. An
            // exhausted route leads to random choice, but Route stays non-null, so the car still
            // counts as routed.
            var n = t.Route.Dequeue();
            if (Graph.Neighbours[at].Contains(n)) return n;
        }
        return Graph.ChooseNext(from, at, _rng);
    }

    public Traveller AddWalker(object tag)
    {
        var walker = Place(new Traveller
        {
            IsCar = false,
            MaxSpeed = 1.5f + (float)_rng.NextDouble() * 0.7f,
            Offset = SidewalkLane + (float)_rng.NextDouble() * 0.5f,
            Length = 0.6f,
            Tag = tag
        });
        Walkers.Add(walker);
        return walker;
    }

    private Traveller Place(Traveller t)
    {
        // After 60 failed tries the last spot is kept even if it is blocked or near the player.
        for (var tries = 0; tries < 60; tries++)
        {
            var node = _rng.Next(Graph.Nodes.Count);
            if (Graph.Neighbours[node].Count == 0) continue;
            var next = Graph.Neighbours[node][_rng.Next(Graph.Neighbours[node].Count)];
            t.From = node; t.To = next; t.Distance = (float)_rng.NextDouble() * Graph.EdgeLength(node, next);
            UpdatePose(t);
            // Walkers accept the first spot they get. Cars reject spots on the same edge (either
            // direction) within 6 units of an earlier car, or within 14 of the player.
            if (!t.IsCar || (!Blocked(t) && !NearPlayer(t))) break;
        }
        t.Speed = t.IsCar ? 0f : t.MaxSpeed; // cars start from rest, walkers at full pace
        t.Next = -1;
        t.ClearedNode = -1;
        t.Waiting = false;
        UpdatePose(t);
        return t;
    }

    private bool NearPlayer(Traveller t) => Cars.Any(o => o.Player && !ReferenceEquals(o, t) && Vector2.Distance(o.Position, t.Position) < 14f);

    private bool Blocked(Traveller t)
        => Cars.Take(_placeLimit).Any(o => !ReferenceEquals(o, t) && ((o.From == t.From && o.To == t.To) || (o.From == t.To && o.To == t.From)) && MathF.Abs(o.Distance - t.Distance) < 6f);

    /// <summary>How busy the roads are at a given hour, 0..1: morning, midday, evening and late peaks.</summary>
    public static float Busyness(double hour)
    {
        // A Gaussian bump, 1 at the centre. For example, at 8 h busyness is about 0.12 + 0.75 plus
        // small tails, so the clamp to 1 caps the peaks.
        float Bump(double h, double centre, double width) => (float)Math.Exp(-Math.Pow((h - centre) / width, 2));
        return Math.Clamp(0.12f + 0.75f * Bump(hour, 8, 1.6) + 0.55f * Bump(hour, 12.5, 1.8) + 0.85f * Bump(hour, 17.5, 1.8) + 0.3f * Bump(hour, 21, 1.5), 0.08f, 1f);
    }

    public void Update(float seconds, double hour)
    {
        if (seconds <= 0f) return;
        _time += seconds;

        var busy = Busyness(hour);
        // With 40 pooled cars, busy 0.5 and CrowdScale 1, 20 are active. The ceiling keeps at
        // least one car when any are pooled and busy is above zero.
        var cars = Math.Min(Cars.Count, (int)Math.Ceiling(Cars.Count * busy * CrowdScale));
        // Routed and player cars are always on the road.
        cars = Math.Max(cars, Math.Min(Cars.Count, Cars.Count(c => c.Route != null || c.Player)));
        // Only newly activated cars are placed. Dropping the count just leaves the tail cars
        // frozen where they were.
        for (var i = ActiveCars; i < cars; i++)
        {
            _placeLimit = i;
            Place(Cars[i]);
        }
        ActiveCars = cars;
        // During daytime hours (7–22) an extra 0.1 is added, and at night 0.05 is taken off,
        // before clamping to 0.1..1.
        ActiveWalkers = Math.Min(Walkers.Count, (int)Math.Ceiling(Walkers.Count * CrowdScale * Math.Clamp(busy * 1.1f + (hour > 7 && hour < 22 ? 0.1f : -0.05f), 0.1f, 1f)));

        for (var i = 0; i < ActiveCars; i++)
        {
            if (Cars[i].Player) StepPlayer(Cars[i], i, seconds);
            else StepCar(Cars[i], i, seconds);
        }
        for (var i = 0; i < ActiveWalkers; i++)
            StepWalker(Walkers[i], seconds);
    }

    public int ActiveCars { get; private set; }
    public int ActiveWalkers { get; private set; }

    /// <summary>Metres from the car's current position to its stop target down the route ahead, or null
    /// if the target isn't ahead within a sensible horizon.</summary>
    private float? DistanceToStopAhead(Traveller car, float currentLength)
    {
        // Distance is measured from the current position, so the first edge counts only what is
        // left of it.
        var d = currentLength - car.Distance; // rest of the current edge
        var node = car.To;
        var remaining = new List<int>();
        if (car.Next >= 0) remaining.Add(car.Next);
        if (car.Route is not null) remaining.AddRange(car.Route);
        foreach (var next in remaining)
        {
            if (node == car.StopFrom && next == car.StopTo) return d + car.StopDistance;
            d += Graph.EdgeLength(node, next);
            node = next;
            // The 60-unit horizon is checked after each edge is added, so the stop can be up to
            // one edge past 60 units and still not be found.
            if (d > 60f) break; // don't slow it for a stop that isn't close
        }
        return null;
    }

    private void StepCar(Traveller car, int index, float seconds)
    {
        var length = Graph.EdgeLength(car.From, car.To);
        var target = car.MaxSpeed;
        car.Waiting = false;

        // Car following on a shared edge.
        float gap = float.MaxValue;
        for (var i = 0; i < ActiveCars; i++)
        {
            if (i == index) continue;
            var other = Cars[i];
            // Only cars ahead on the same edge, or already on an edge leaving this edge's end
            // node, are considered. Gaps are measured bumper to bumper using half of each length.
            if (other.From == car.From && other.To == car.To && other.Distance > car.Distance)
                gap = Math.Min(gap, other.Distance - car.Distance - (car.Length + other.Length) * 0.5f);
            else if (other.From == car.To && other.To != car.From)
                gap = Math.Min(gap, length - car.Distance + other.Distance - (car.Length + other.Length) * 0.5f);
        }
        // Target speed is proportional to the gap, with 0.8 units of standstill spacing. A gap of
        // 5 gives 4.62 units per second.
        if (gap < 8f) target = Math.Min(target, Math.Max(0f, gap - 0.8f) * 1.1f);

        // Stop target: glide to the stop point down the route, then dwell.
        if (car.StopTo >= 0)
        {
            if (!(car.From == car.StopFrom && car.To == car.StopTo))
            {
                // On the route; slow down so it decelerates evenly and stops at the right place.
                var dAhead = DistanceToStopAhead(car, length);
                // Multiplying by 1.2 works as proportional braking: target speed falls linearly to
                // zero about 0.3 short of the stop.
                if (dAhead is { } d) target = Math.Min(target, Math.Max(0f, d - 0.3f) * 1.2f);
            }
            if (car.From == car.StopFrom && car.To == car.StopTo)
            {
                var d = car.StopDistance - car.Distance;
                // Beyond 0.4 past the mark, the stop is abandoned rather than reversed to.
                if (d > -0.4f) // short overshoot allowance
                {
                    target = Math.Min(target, Math.Max(0f, d) * 1.2f);
                    // A car counts as stopped within half a unit of the mark and under 0.2 speed.
                    // HoldAtStop freezes the dwell countdown until something releases it.
                    if (d < 0.5f && car.Speed < 0.2f)
                    {
                        car.AtStop = true;
                        if (!car.HoldAtStop) car.Dwell -= seconds;
                        if (car.Dwell <= 0f) { car.StopTo = -1; car.AtStop = false; }
                    }
                }
                else { car.StopTo = -1; car.AtStop = false; } // missed it this time
            }
        }

        // Control at the node at the end of this edge. Only junctions are controlled;
        // corners, stub ends and mid-road nodes are not.
        var distToNode = length - car.Distance;
        var junction = JunctionAt(car.To);
        var approach = junction is null ? null : ApproachOf(junction, car.From);
        var signalised = junction is not null && approach is not null && junction.Control != JunctionControl.None;

        // Next must be picked before blockedAhead, which checks the edge the car will take out of
        // the junction.
        if (car.Next < 0) car.Next = PickNext(car, car.From, car.To);

        // The check only runs while the car is still before its stop line. Once past the line, it
        // commits to the junction.
        var blockedAhead = distToNode > StopLine + LineExtra(car) - 0.3f
            && Cars.Take(ActiveCars).Any(o => !ReferenceEquals(o, car) && o.From == car.To && o.To == car.Next && o.Distance < car.Length + 2.5f);

        if (signalised && distToNode > 0.2f)
        {
            var lineToStop = distToNode - StopLine - LineExtra(car);
            var control = false;

            if (junction!.Control == JunctionControl.Signal)
            {
                var light = LightFor(junction, approach!);
                // Can't stop in time: run it on yellow.
                var willRun = light == LightState.Yellow && lineToStop < car.Speed * 0.5f;
                control = light != LightState.Green && !willRun;
                // Keep clear of a queue beyond the junction rather than block the box.
                if (blockedAhead) control = true;
            }
            else if (approach!.MustStop && car.ClearedNode != car.To)
            {
                control = true;
                if (lineToStop < 0.35f && car.Speed < 0.15f)
                {
                    // A stop-line car must stand still at the line for 1.3 s. ClearedNode then
                    // lets it through until Advance resets it on the next edge.
                    if (car.StopTimer <= 0f) car.StopTimer = 1.3f;
                    car.StopTimer -= seconds;
                    if (car.StopTimer <= 0f) { car.ClearedNode = car.To; car.StopTimer = 0f; }
                }
            }

            // A queue beyond the junction holds the car at the line whatever the control.
            if (!control && blockedAhead) control = true;

            // Within 0.6 past the line, the car is still held. Further past, it is through and the
            // control is ignored.
            if (control && lineToStop > -0.6f)
            {
                target = Math.Min(target, Math.Max(0f, lineToStop) * 1.2f);
                car.Waiting = lineToStop < 0.5f;
            }
        }

        // Giving way at unsignalled junctions: a stop approach yields to the through road,
        // otherwise the car nearer the node goes first.
        if (distToNode < 5f && Graph.IsJunction(car.To) && (junction is null || junction.Control != JunctionControl.Signal))
        {
            var priority = approach is not null && approach.MustStop; // a stop approach yields
            for (var i = 0; i < ActiveCars; i++)
            {
                if (i == index) continue;
                var other = Cars[i];
                if (other.To != car.To || other.From == car.From) continue;
                var otherToNode = Graph.EdgeLength(other.From, other.To) - other.Distance;
                var otherPriority = junction is not null && (ApproachOf(junction, other.From)?.MustStop ?? false);
                bool yields;
                // On a stop approach, the car gives way to any through-road car within 10 of the
                // node.
                if (priority && !otherPriority) yields = otherToNode < 10f;
                else if (!priority && otherPriority) yields = false;
                else yields = otherToNode < distToNode - 0.5f || (MathF.Abs(otherToNode - distToNode) <= 0.5f && i < index);
                if (!yields) continue;
                // Close to the node it stops; further back it creeps.
                if (distToNode < 3.2f + LineExtra(car)) { target = 0f; car.Waiting = true; }
                else target = Math.Min(target, 1.5f);
                break;
            }
        }

        // Braking at 9 is much harder than accelerating at 3.2. The snap to target stops the speed
        // from overshooting in either direction.
        var accel = target < car.Speed ? 9f : 3.2f;
        car.Speed = Math.Abs(target - car.Speed) <= accel * seconds ? target : car.Speed + Math.Sign(target - car.Speed) * accel * seconds;
        Advance(car, car.Speed * seconds);
    }

    private Vector2 Towards(int at, int n) => Vector2.Normalize(Graph.Nodes[n] - Graph.Nodes[at]);

    private static float SideOf(Vector2 heading, Vector2 direction) => heading.X * direction.Y - heading.Y * direction.X;

    private static bool OnRequestedSide(Traveller car, float side) => car.TurnRequest > 0 ? side > 0.35f : side < -0.35f;

    /// <summary>The player's next node: the requested turn if there is one (the straightest of that side),
    /// otherwise the straightest way on; back the way it came at a dead end.</summary>
    private int ChoosePlayerNext(Traveller car)
    {
        var at = car.To;
        var options = Graph.Neighbours[at].Where(n => n != car.From).ToList();
        // With no way out but back, the car reverses onto the edge it came from.
        if (options.Count == 0) return car.From;
        if (options.Count == 1) return options[0];

        var heading = Vector2.Normalize(Graph.Nodes[at] - Graph.Nodes[car.From]);
        if (car.TurnRequest != 0)
        {
            var turns = options.Where(n => OnRequestedSide(car, SideOf(heading, Towards(at, n)))).ToList();
            // On the requested side, the lowest dot product is the sharpest turn, not the
            // straightest.
            if (turns.Count > 0) return turns.OrderBy(n => Vector2.Dot(heading, Towards(at, n))).First();
        }
        return options.OrderByDescending(n => Vector2.Dot(heading, Towards(at, n))).First();
    }

    /// <summary>Roads touching a signalled junction are 35 mph, the rest 25.</summary>
    public float SpeedLimitMph(int from, int to)
    {
        bool Signalled(int node) => JunctionAt(node) is { Control: JunctionControl.Signal };
        return Signalled(from) || Signalled(to) ? 35f : 25f;
    }

    public static Approach ApproachFrom(Junction j, int from) => ApproachOf(j, from);

    private void StepPlayer(Traveller car, int index, float seconds)
    {
        var length = Graph.EdgeLength(car.From, car.To);
        if (car.Route != null)
        {
            if (car.Next < 0) car.Next = PickNext(car, car.From, car.To);
        }
        else car.Next = ChoosePlayerNext(car);

        // TargetSpeed comes from outside and is clamped to 0..MaxSpeed.
        var target = Math.Clamp(car.TargetSpeed, 0f, car.MaxSpeed);
        var brake = car.BrakeRate;
        car.WaitingForTurn = false;

        // No way straight on and no usable turn requested: pull up at the line and wait for a choice.
        if (car.Route == null && MustChooseTurn(car))
        {
            var toLine = length - car.Distance - StopLine;
            if (toLine < 40f)
            {
                target = Math.Min(target, Math.Max(0f, toLine) * 1.2f);
                brake = Math.Max(brake, 8f);
                car.WaitingForTurn = toLine < 1f && car.Speed < 0.6f;
            }
        }

        // Car following on a shared edge, only very close up.
        float gap = float.MaxValue;
        for (var i = 0; i < ActiveCars; i++)
        {
            if (i == index) continue;
            var other = Cars[i];
            if (other.From == car.From && other.To == car.To && other.Distance > car.Distance)
                gap = Math.Min(gap, other.Distance - car.Distance - (car.Length + other.Length) * 0.5f);
            else if (other.From == car.To && other.To != car.From)
                gap = Math.Min(gap, length - car.Distance + other.Distance - (car.Length + other.Length) * 0.5f);
        }
        if (gap < 1.2f) target = Math.Min(target, Math.Max(0f, gap - 0.2f) * 1.5f);

        var collided = false;
        for (var i = 0; i < ActiveCars; i++)
        {
            // Any active car within 1.5 units counts as a collision, and the player stops dead
            // this frame with no easing.
            if (i != index && Vector2.Distance(Cars[i].Position, car.Position) < 1.5f)
            {
                collided = true;
                break;
            }
        }
        car.Collided = collided;
        if (collided)
        {
            car.Speed = 0f;
            car.TargetSpeed = 0f;
            return;
        }

        // Braking is at least 2, and can be firmer through BrakeRate or the 8 set when waiting for
        // a turn choice.
        var accel = target < car.Speed ? Math.Max(brake, 2f) : 2.6f;
        car.Speed = Math.Abs(target - car.Speed) <= accel * seconds ? target : car.Speed + Math.Sign(target - car.Speed) * accel * seconds;
        Advance(car, car.Speed * seconds);
    }

    private bool MustChooseTurn(Traveller car)
    {
        var at = car.To;
        var options = Graph.Neighbours[at].Where(n => n != car.From).ToList();
        if (options.Count < 2) return false;

        var heading = Vector2.Normalize(Graph.Nodes[at] - Graph.Nodes[car.From]);
        // A dot above 0.7 means less than about 45° off the heading.
        if (options.Any(n => Vector2.Dot(heading, Towards(at, n)) > 0.7f)) return false; // a road straight on
        if (car.TurnRequest == 0) return true;
        return !options.Any(n => OnRequestedSide(car, SideOf(heading, Towards(at, n))));
    }

    private void StepWalker(Traveller w, float seconds)
    {
        w.Speed = w.MaxSpeed;
        var toNode = Graph.EdgeLength(w.From, w.To) - w.Distance;
        var junction = JunctionAt(w.To);
        // A walker only waits in the last 2.2 units before a signalled node, using the light of
        // the approach it walks along.
        if (junction is { Control: JunctionControl.Signal } && toNode < 2.2f && toNode > 0.1f)
        {
            var approach = ApproachOf(junction, w.From);
            if (approach != null && LightFor(junction, approach) != LightState.Green) w.Speed = 0f;
        }
        Advance(w, w.Speed * seconds);
    }

    private void Advance(Traveller t, float distance)
    {
        t.Distance += distance;
        // At most four nodes are crossed per call, so a very large step over short edges leaves
        // the remainder on the current edge.
        for (var steps = 0; steps++ < 4; )
        {
            var edge = Graph.EdgeLength(t.From, t.To);
            if (t.Distance < edge) break;

            // Only a portal with a single neighbour counts as an exit.
            if (Portals.Contains(t.To) && Graph.Neighbours[t.To].Count == 1)
            {
                if (t.Player)
                {
                    // The player turns round at a dead-end portal.
                    (t.From, t.To) = (t.To, t.From);
                    t.Distance = 0.05f;
                    t.Next = -1;
                    UpdatePose(t);
                    return;
                }
                if (t.Route is not null)
                {
                    // A routed car that reached its portal is done: it parks there.
                    t.Finished = true;
                    t.Distance = edge;
                    t.Speed = 0f;
                    UpdatePose(t);
                    return;
                }
                Respawn(t);
                return;
            }

            if (t.Next < 0) t.Next = PickNext(t, t.From, t.To);

            if (t.IsCar && !t.Player)
            {
                var blocked = Cars.Take(ActiveCars).Any(o => !ReferenceEquals(o, t) && o.From == t.To && o.To == t.Next && o.Distance < t.Length + 1.2f);
                if (blocked)
                {
                    // The car is held just short of the node while the next edge has a car near
                    // its start.
                    t.Distance = edge - 0.02f;
                    t.Speed = 0f;
                    t.Waiting = true;
                    break;
                }
            }

            t.Distance -= edge;
            t.From = t.To;
            t.To = t.Next;
            t.Next = -1;
            t.ClearedNode = -1;
        }
        UpdatePose(t);
    }

    private void Respawn(Traveller t)
    {
        // Respawning only uses portals that have a neighbour. With none, the traveller keeps its
        // old edge.
        var portals = Portals.Where(p => Graph.Neighbours[p].Count > 0).ToList();
        for (var tries = 0; tries < 8 && portals.Count > 0; tries++)
        {
            var node = portals[_rng.Next(portals.Count)];
            t.From = node;
            t.To = Graph.Neighbours[node][0];
            t.Distance = 0.2f;
            t.Next = -1;
            t.ClearedNode = -1;
            t.Waiting = false;
            if (!t.IsCar) break;
            // After 8 tries, the last portal is kept even if another car sits at the start of its
            // edge.
            if (!Cars.Take(ActiveCars).Any(o => !ReferenceEquals(o, t) && o.From == t.From && o.To == t.To && o.Distance < t.Length + 4f)) break;
        }
        UpdatePose(t);
    }

    private void UpdatePose(Traveller t)
    {
        var a = Graph.Nodes[t.From];
        var b = Graph.Nodes[t.To];
        // The minimum length guards against division by zero when two nodes coincide.
        var length = MathF.Max(0.001f, Vector2.Distance(a, b));
        var direction = (b - a) / length;
        var kerb = new Vector2(-direction.Y, direction.X); // perpendicular, towards the lane
        t.Direction = direction;
        t.Position = a + direction * t.Distance + kerb * t.Offset;
        t.HeadingDegrees = MathHelper.ToDegrees(MathF.Atan2(direction.Y, direction.X));
    }

    /// <summary>Testing dial scaling how many of the pooled cars and walkers are active.</summary>
    public static float CrowdScale { get; set; } = 1f;
}
