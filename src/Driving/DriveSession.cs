using System.Linq;
using WelneLia.Core.Finance;
using WelneLia.Core.State;
using WelneLia.Core.World;
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Driving;

/// <summary>Something the driver did wrong, and what it cost.</summary>
public sealed record DriveEvent(string Code, string Label, string Rule,
    bool AutoFail, string Cost);

/// <summary>
/// One drive: permit practice, a trip, or a road test.
/// This class watches how the car is driven and reports what the examiner would deduct.
/// </summary>
public sealed class DriveSession
{
    public DriveMode Mode { get; }
    public Traveller Car { get; }
    public RoadTestSheet Sheet { get; }

    /// <summary>What the player has asked for. The engine decides how fast it actually goes.</summary>
    public float TargetMph { get; private set; }

    /// <summary>–1 left, 0 off, 1 right.</summary>
    public int Indicator { get; private set; }
    public bool Handbrake { get; private set; }

    /// <summary>True when there is no route — the player chooses at every corner.</summary>
    public bool FreeTurns => Car.Route == null;

    /// <summary>Trips with a route indicate for the player. Other drives make them turn the indicator on themselves.</summary>
    public bool AutoSignal => Mode == DriveMode.Trip && !FreeTurns;

    public double Minutes { get; private set; }
    public double PlannedMinutes { get; }

    public DrivePhase Phase { get; private set; } = DrivePhase.Driving;
    public ParallelParking Parking { get; private set; }

    /// <summary>Trip destination and where the player is sent when the trip ends.</summary>
    public Vector2? Destination { get; private set; }
    public string DestinationTitle { get; private set; } = "";
    public int ExitNode { get; private set; } = -1;

    public bool Arrived { get; private set; }
    public bool ReachedExit { get; private set; }
    public bool ReachedPortal { get; private set; }

    public void ClearPortal() => ReachedPortal = false;
    public bool WaitingForTurn => Car.WaitingForTurn;

    public double DistanceDriven { get; private set; }

    public void SetTrip(Vector2? door, string title, int exitNode)
    {
        Destination = door;
        DestinationTitle = title;
        ExitNode = exitNode;
    }

    /// <summary>Share of the tank left, for the HUD.</summary>
    public double FuelShare
    {
        get
        {
            var car = FuelService.ActiveCar(_save);
            return car == null ? 1 : FuelService.Share(car);
        }
    }

    public bool Finished { get; private set; }
    public string EndReason { get; private set; } = "";
    public DriveEvent LastEvent { get; private set; }
    public List<DriveEvent> Events { get; } = new();
    public float LastEventAge { get; private set; } = 999;

    public const float MaxMph = 45;
    const float PedestrianRadius = 1.6f;

    readonly TownTraffic _traffic;
    readonly DrivingRules _rules;
    readonly SaveModel _save;
    readonly Dictionary<string, float> _cooldown = new();

    float _stillFor;
    float _signalTime;
    int _from, _to;
    bool _lineChecked, _entryChecked;
    float _prevSpeed;
    float _speeding, _speedingMajor, _crawling;
    float _stoppedAt = -1, _prevRemaining = float.MaxValue;
    bool _wasCollided;
    double _unlogged;

    public DriveSession(TownTraffic traffic, SaveModel save, DriveMode mode,
                        Traveller car, double plannedMinutes,
                        DrivingRules rules = null)
    {
        _traffic = traffic;
        _save = save;
        _rules = rules ?? DrivingRules.Current;
        Mode = mode;
        Car = car;
        PlannedMinutes = plannedMinutes;
        Sheet = mode == DriveMode.RoadTest ? new RoadTestSheet(_rules) : null;
        _from = car.From;
        _to = car.To;
    }

    /// <summary>
    /// A fixed factor converts engine speed to mph, and Control divides by the same factor, so
    /// these must change together.
    /// </summary>
    public float SpeedMph => Car.Speed * 4.1f;
    public float LimitMph => _traffic.SpeedLimitMph(Car.From, Car.To);

    /// <summary>Distance to the junction the car is heading for.</summary>
    public float JunctionAhead()
    {
        if (!_traffic.Graph.IsJunction(Car.To)) return float.MaxValue;
        return _traffic.Graph.EdgeLength(Car.From, Car.To) - Car.Distance;
    }

    /// <summary>What turn is coming up and how far away, for the HUD and for signalling.</summary>
    public (TurnKind turn, float inMeters) Upcoming()
    {
        var g = _traffic.Graph;
        var remaining = g.EdgeLength(Car.From, Car.To) - Car.Distance;
        if (Car.Next < 0 || !g.IsJunction(Car.To)) return (TurnKind.Straight, remaining);
        return (TurnOf(Car.From, Car.To, Car.Next), remaining);
    }

    TurnKind TurnOf(int a, int b, int c) => TurnClassifier.Classify(_traffic.Graph, a, b, c);

    // --- Controls the player has over the car ---

    public void Control(float dt, bool gas, bool brake, bool handbrake)
    {
        if (Finished || Phase == DrivePhase.Parking) return;
        Handbrake = handbrake;
        // Gas raises the requested speed by 9 mph per second and the brake lowers it by 14 mph per
        // second.
        if (gas && !handbrake) TargetMph = System.Math.Min(MaxMph, TargetMph + 9 * dt);
        if (brake) TargetMph = System.Math.Max(0, TargetMph - 14 * dt);
        if (handbrake) TargetMph = 0;
        Car.BrakeRate = handbrake ? 11f : brake ? 6f : 3f;
        Car.TargetSpeed = TargetMph / 4.1f;

        if (AutoSignal)
        {
            var (turn, d) = Upcoming();
            int want = turn == TurnKind.Left ? -1 : turn == TurnKind.Right ? 1 : 0;
            // The signal turns on 45 m before a turn; the timer restarts only when the direction
            // changes.
            if (want != 0 && d < 45f) { if (Indicator != want) { Indicator = want; _signalTime = 0; } }
            else if (d >= 45f || want == 0) Indicator = 0;
        }
        Car.TurnRequest = Indicator;
        if (Indicator != 0) _signalTime += dt;
    }

    public void SetTargetMph(float mph) => TargetMph = System.Math.Clamp(mph, 0, MaxMph);

    /// <summary>Flick: tap once to signal, again to cancel. Point-to-point trips do this for you.</summary>
    public void SetIndicator(int dir)
    {
        if (AutoSignal) return;
        Indicator = Indicator == dir ? 0 : dir;
        _signalTime = 0;
    }

    public void ParkingTap() => Parking?.Tap();

    /// <summary>Brings the car to a stop.</summary>
    public void Park()
    {
        TargetMph = 0;
        Car.TargetSpeed = 0;
    }

    public void End(string reason)
    {
        if (Finished) return;
        // A road test that ends early without an automatic fail is recorded as abandoned.
        if (Mode == DriveMode.RoadTest && Phase != DrivePhase.Done && Sheet is { AutoFailed: false })
            Sheet.Abandon();
        Finished = true;
        EndReason = reason;
        Park();
        FlushPractice();
    }

    // --- Observing the drive ---

    public void Monitor(float dt, double gameMinutes, double hour)
    {
        if (Finished || dt <= 0) return;
        var g = _traffic.Graph;
        var car = Car;
        LastEventAge += dt;
        // Each code's cooldown runs down to zero here, and Report ignores a code while its
        // cooldown is above zero, so one mistake held over several frames is reported once.
        foreach (var k in _cooldown.Keys.ToList()) _cooldown[k] = System.Math.Max(0, _cooldown[k] - dt);

        // Time spent parking still counts: the whole road test must fit in the appointment.
        Minutes += gameMinutes;
        DistanceDriven += car.Speed * dt;
        if (Mode == DriveMode.Trip)
        {
            FuelService.Burn(_save, car.Speed * dt);
            var tank = FuelService.ActiveCar(_save);
            if (tank != null && FuelService.IsEmpty(tank))
            {
                End("You ran out of fuel. Your car rolls to a stop.");
                return;
            }
        }

        if (Phase == DrivePhase.Parking && Parking != null)
        {
            Parking.Update(dt);
            if (Parking.Done)
            {
                if (!Parking.Ok) Report("parking");
                Phase = DrivePhase.Done;
                if (!Finished) End(Sheet is { Passed: true } ? "You passed the road test." : "The road test is over.");
            }
            return;
        }

        // Permit practice is logged as it accrues. Trips and the road test log nothing.
        if (Mode == DriveMode.Permit)
        {
            _unlogged += gameMinutes;
            if (_unlogged >= 1) FlushPractice(hour);
        }

        // Turn completed — the indicator is graded.
        if (car.From != _from || car.To != _to)
        {
            // Only a move from the old edge onto the one leaving its far node counts as a turn; a
            // reroute or jump elsewhere resets state without grading a signal.
            if (car.From == _to && _from >= 0 && g.IsJunction(_to))
            {
                var turn = TurnOf(_from, _to, car.To);
                // Straight is mapped to -1 as well, but it is never graded because of the check
                // below.
                int expected = turn == TurnKind.Right ? 1 : -1;
                if (turn != TurnKind.Straight && !AutoSignal)
                    if (Indicator != expected || _signalTime < 1.0f) Report("no_signal");
            }
            // Cleared only once the car is past the junction, so the signal stays on through the
            // turn itself.
            if (car.From == _to) Indicator = 0;
            // The end of the line is not always the exit. On a road test the
            // examiner gives directions, and the drive ends at a kerb.
            if (Mode == DriveMode.RoadTest && Phase == DrivePhase.Driving
                && (car.Route == null || car.Route.Count == 0) && car.From == _to)
                Phase = DrivePhase.PullOver;
            _from = car.From;
            _to = car.To;
            _entryChecked = _lineChecked = false;
            // The per-junction checks start again for the new edge; -1 means no stop has been seen
            // yet.
            _stoppedAt = -1; _prevRemaining = float.MaxValue;
        }

        // --- Distance to the junction being approached ---
        float remaining = g.EdgeLength(car.From, car.To) - car.Distance;
        var j = _traffic.JunctionAt(car.To);
        var ap = j == null ? null : TownTraffic.ApproachFrom(j, car.From);
        bool needsCheck = j != null && j.Control != JunctionControl.None && ap != null;
        float mph = SpeedMph, limit = LimitMph;

        // A stop counts only within 14 m of a must-stop junction, and only the first one is kept.
        // Its value is the distance to the line, floored at zero.
        if (needsCheck && ap.MustStop && remaining < 14 && car.Speed < 0.45f && _stoppedAt < 0)
            _stoppedAt = System.Math.Max(0, remaining);

        // The signal is judged once, at the line, so a light that flips
        // while the car is already past it is not blamed on the driver.
        if (!_lineChecked && remaining <= 3.6f && g.IsJunction(car.To))
        {
            _lineChecked = true;
            if (j != null && j.Control == JunctionControl.Signal && ap != null
                && _traffic.LightFor(j, ap) == LightState.Red)
                Report("red_light");
        }

        if (!_entryChecked && remaining <= 0.5f && g.IsJunction(car.To))
        {
            _entryChecked = true;
            if (needsCheck && ap.MustStop)
            {
                if (_stoppedAt < 0) Report("stop_sign");
                else if (_stoppedAt < 1.6f) Report("stop_line");
            }
            // At lights the light decides priority, so yielding is judged only at uncontrolled
            // junctions and stop or give-way junctions.
            if (j == null || j.Control != JunctionControl.Signal)
            {
                if (ArrivingTraffic(car, remaining, ap?.MustStop == true))
                    Report("failed_yield");
            }
        }

        if (Phase == DrivePhase.PullOver)
        {
            // The car must be still at least 5 m into the edge and 8 m short of the next junction,
            // so a stop right at a corner does not start the parking.
            bool still = car.Speed < 0.3f && car.Distance >= 5 && remaining >= 8;
            _stillFor = still ? _stillFor + dt : 0;
            // Returning here skips speed and collision checks on the frame parking begins.
            if (_stillFor >= 1.5f) { Phase = DrivePhase.Parking; Parking = new ParallelParking(); Park(); return; }
        }

        if (Destination is { } door)
        {
            if (Vector2.Distance(car.Position, door) < 7f && car.Speed < 1.3f)
            { Arrived = true; End("You arrive at " + DestinationTitle + "."); return; }
        }
        if (ExitNode >= 0 && car.To == ExitNode && remaining < 6) ReachedExit = true;
        // A road test never leaves through a portal.
        if (FreeTurns && Mode != DriveMode.RoadTest
            && _traffic.Portals.Contains(car.To) && g.Neighbours[car.To].Count == 1
            && remaining < 6)
            ReachedPortal = true;

        // --- Speed and the driving itself ---
        float over = mph - limit;
        // Minor speeding builds up while more than 5 mph over and drains back down otherwise, so
        // short bursts cancel out; major speeding resets as soon as the car drops to 15 mph over
        // or less.
        _speeding = over > 5f ? _speeding + dt : System.Math.Max(0, _speeding - dt);
        _speedingMajor = over > 15f ? _speedingMajor + dt : 0;
        // A major offence clears the minor timer too, so one burst is not reported twice.
        if (_speedingMajor > 0.7f) { Report("speeding_major"); _speedingMajor = 0; _speeding = 0; }
        else if (_speeding > 1.3f) { Report("speeding"); _speeding = 0; }

        // Crawling counts only while moving and below 40% of the limit; in a 25 mph zone that
        // means under 10 mph for more than 10 seconds.
        _crawling = car.Speed > 0.3f && mph < limit * 0.4f && !car.Collided ? _crawling + dt : 0;
        if (_crawling > 10f) { Report("too_slow"); _crawling = 0; }

        // The deceleration is worked out in engine units per second, so a speed drop caused by a
        // crash is not also reported as a hard brake.
        if (!car.Collided && _prevSpeed > 3f && (_prevSpeed - car.Speed) / dt > 8.5f) Report("hard_brake");
        _prevSpeed = car.Speed;

        if (car.Speed > 0.8f)
            foreach (var w in _traffic.Walkers.Take(_traffic.ActiveWalkers))
            {
                var d = Vector2.Distance(w.Position, car.Position);
                // Within 0.9 m the pedestrian counts as hit; from 0.9 m up to 1.6 m it counts as
                // not yielding. Only the first walker found is reported.
                if (d < 0.9f) { Report("hit_pedestrian"); break; }
                else if (d < PedestrianRadius) { Report("failed_yield"); break; }
            }

        // Reported only on the frame the collision starts, and the requested speed is dropped to
        // zero.
        if (car.Collided && !_wasCollided) { Report("collision"); TargetMph = 0; }
        _wasCollided = car.Collided;

        _prevRemaining = remaining;

        if (!Finished && Mode == DriveMode.Permit && Minutes >= PlannedMinutes)
            End("The practice session is over.");
    }

    /// <summary>Anyone about to arrive at the junction and owe this car priority.</summary>
    bool ArrivingTraffic(Traveller car, float remaining, bool iAmMinor)
    {
        var g = _traffic.Graph;
        foreach (var other in _traffic.Cars.Take(_traffic.ActiveCars))
        {
            // The other car is skipped if it is stopped, comes from the same road, or heads
            // somewhere else.
            if (other == car || other.To != car.To || other.From == car.From || other.Speed < 0.5f) continue;
            float otherR = g.EdgeLength(other.From, other.To) - other.Distance;
            // When I am the minor road I am judging whether to pull out — only act
            // once they are close. When I am the major road I am judging whether
            // I can carry on — a car that far back does not slow me down.
            if (iAmMinor ? otherR < 9f : otherR < remaining + 1.5f) return true;
        }
        return false;
    }

    void Report(string code)
    {
        // Unknown codes and codes still on cooldown leave no event at all.
        if (_cooldown.GetValueOrDefault(code) > 0) return;
        var def = _rules.Violation(code);
        if (def == null) return;
        // The cooldowns are 4 s for crashes, 8 s for the offences that happen over time, and 3 s
        // for the rest.
        _cooldown[code] = code is "collision" or "hit_pedestrian" ? 4f : code is "speeding" or "hard_brake" or "too_slow" ? 8f : 3f;

        string cost;
        switch (Mode)
        {
            case DriveMode.RoadTest:
                // Sheet is set only in road-test mode (see the constructor), so it is non-null
                // here.
                Sheet!.Mark(code);
                cost = def.AutoFail ? "Automatic fail" : $"-{def.Deduction} points";
                if (Sheet.AutoFailed) End("The examiner ended the test: " + def.Label + ".");
                break;
            case DriveMode.Trip:
                DrivingService.RecordViolation(_save, code);
                cost = (def.Fine > 0 ? $"Fine ${def.Fine:0}, " : "") + (def.Points > 0 ? $"{def.Points} point(s)" : "no points");
                if (DrivingService.IsSuspended(_save)) End("Your licence has been suspended.");
                break;
            default:
                cost = "Your supervisor is not impressed";
                break;
        }
        var ev = new DriveEvent(code, def.Label, def.Rule, def.AutoFail, cost);
        Events.Add(ev);
        LastEvent = ev;
        LastEventAge = 0;
    }

    /// <summary>Logs permit practice time, marked as night or day driving.</summary>
    void FlushPractice(double? hour = null)
    {
        // Called from End as well, so any part of a minute not yet logged is saved when the
        // session stops.
        if (Mode != DriveMode.Permit || _unlogged <= 0) return;
        bool night = _rules.IsNight(hour ?? CurrentHour());
        DrivingService.LogPractice(_save, _unlogged, night);
        _unlogged = 0;
    }

    /// <summary>
    /// Game time in seconds is wrapped to a day and turned into an hour; for example, 97200 s gives
    /// 3.0.
    /// </summary>
    double CurrentHour() => (_save.GameTimeSeconds % 86400) / 3600;
}
