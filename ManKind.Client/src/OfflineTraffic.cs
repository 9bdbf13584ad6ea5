using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Net;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;

namespace ManKind.Client;

/// <summary>
/// The local simulation of this system's traffic: a `SpaceTraffic` driven at ten ticks
/// per world second, the player's ship included, with synthetic pilots and haulers
/// flying on their own timers to the stations, planets, holding points and gates.
/// There is no network; orders go straight into the local traffic.
/// </summary>
public sealed class OfflineTraffic : SpaceSource
{
    /// <summary>
    /// The player's ship's id in the tape.
    /// </summary>
    public const int You = 1;

    /// <summary>
    /// Where the clock starts.
    /// </summary>
    public const uint StartTick = 1000;

    /// <summary>The fewest ticks between one pilot's orders.</summary>
    private const int MinOrderGap = 60;

    /// <summary>Raised when the player's ship lands on a planet, with the planet's id.</summary>
    public event Action<string> YouLanded;

    /// <summary>Raised when the player's ship jumps through a gate, with the system it leads to.</summary>
    public event Action<StarSystemDef> YouJumped;

    private readonly Dictionary<int, RemoteShip> _ships = new();
    private readonly Dictionary<int, Pilot> _pilots = new();
    private readonly SortedSet<(uint Tick, int Id)> _returns = new();
    private readonly Dictionary<int, SpacePlace> _returnPlace = new();

    private sealed class Pilot
    {
        public required string Name;
        public DetRandom Rng;

        /// <summary>When this pilot next picks an order.</summary>
        public uint NextOrder;

        public HullKind Kind;

        /// <summary>Whether the last order is meant to be followed through.</summary>
        public bool ForReal;

        public HullSize Size => HullCatalog.SizeOf(Kind);
    }

    /// <summary>The chance, each time a pilot picks an order, that they log out instead; they come back a little later.</summary>
    private const double LogoutShare = 0.03;

    /// <summary>The share of dock orders that turn into a rush: a cluster of other pilots docking along with it.</summary>
    private const double RushShare = 0.35;

    /// <summary>How many other pilots answer a rush.</summary>
    private const int RushSize = 3;

    private const double BerthWithinSeconds = 300;

    /// <summary>Special berth values: SoonestCollar picks the collar the player would reach first;
    /// NoBerth (the default) leaves the player where they are.</summary>
    public const int NoBerth = -2;
    public const int SoonestCollar = -1;
    private readonly int[] _openGates;

    public OfflineTraffic(StarSystemDef system, int others, ulong seed, SpacePlace you, int haulers = 0,
        int berth = NoBerth, bool untilBerthed = true)
    {
        _layout = SpaceLayout.Of(system);
        _traffic = new SpaceTraffic(_layout);
        _openGates = _layout.Gates.Where(g => g.Body.GateTo != null).Select(g => g.Index).ToArray();
        _tick = StartTick;
        _clock = StartTick;

        EnterShip(You, "you", you, new DetRandom(seed), HullKind.Plumbline);

        var rng = DetRandom.Derive(seed, $"offline-traffic:{system.Id}");
        for (var i = 0; i < others; i++)
        {
            // Ids start at 2 because 1 is the player's ship; the haulers follow after the others.
            var id = i + 2;
            var pilotRng = DetRandom.Derive(seed, $"offline-pilot:{system.Id}:{id}");
            // Names repeat with a suffix once the list runs out: with 24 names, pilot 24 is "ash2"
            // and pilot 48 is "ash3".
            var name = Names[i % Names.Length] + (i >= Names.Length ? (i / Names.Length + 1).ToString() : "");
            var place = RandomPlace(ref rng);
            Add(id, name, pilotRng, place, HullKind.Plumbline, ref rng);
        }

        // The haulers, at their own rate: dwelling at the stations and running the gates.
        var hrng = DetRandom.Derive(seed, $"offline-haulers:{system.Id}");
        for (var i = 0; i < haulers; i++)
        {
            // Hauler ids continue right after the pilots, so the two ranges never overlap.
            var id = others + 2 + i;
            var place = HaulerPlace(ref hrng);
            Add(id, "hauler" + (i > 0 ? (i + 1).ToString() : ""),
                DetRandom.Derive(seed, $"offline-hauler:{system.Id}:{id}"), place, HullKind.Dray, ref hrng);
        }
        // Publish runs before berthing so the initial ships are in Ships before Berth's order and
        // run.
        Publish();

        // Berth the player's docked ship at a collar when asked and the system has a station.
        if (_layout.HasStation && berth != NoBerth && you.Kind == SpacePlaceKind.Docked)
            Berth(berth, untilBerthed);
    }

    /// <summary>
    /// Add a pilot: the docked and holding ones enter the tape at once; the rest
    /// come back to it a little later, at their place.
    /// </summary>
    private void Add(int id, string name, DetRandom pilotRng, SpacePlace place,
        HullKind kind, ref DetRandom delays)
    {
        if (place.Kind is SpacePlaceKind.Docked or SpacePlaceKind.Holding)
        {
            EnterShip(id, name, place, pilotRng, kind);
            return;
        }

        // Pilots at a planet or a gate enter once their return is due.
        _pilots[id] = new Pilot { Name = name, Rng = pilotRng, NextOrder = uint.MaxValue, Kind = kind };
        _returnPlace[id] = place;
        // Entry is staggered 20 to 399 ticks after the start, so pilots at planets and gates don't
        // all appear at once.
        _returns.Add((_tick + 20 + (uint)delays.NextInt(380), id));
    }

    /// <summary>
    /// Order the player's ship to a collar's berth and, unless told not to, run the
    /// traffic until the ship is docked there (or 3000 ticks have passed).
    /// </summary>
    /// <param name="berth">The collar to berth at; a negative value picks the one the ship would reach first.</param>
    /// <param name="untilBerthed">Run the traffic until the ship is docked (the default);
    /// false just files the order and leaves it flying.</param>
    private void Berth(int berth, bool untilBerthed)
    {
        if (berth < 0)
            berth = Enumerable.Range(0, 3).OrderBy(
                k => _traffic.Estimate(You, ShipOrder.DockAt(k), _tick + 1) is { Result: CommandResult.Ok, Ticks: >= 0 } e
                    ? e.Ticks : int.MaxValue).First();
        if (_traffic.Order(You, ShipOrder.DockAt(berth), _tick + 1) != CommandResult.Ok) return;
        Publish();
        if (!untilBerthed) return;
        var stop = _tick + 3000;
        // Capped at 3000 ticks, 300 seconds, so a berth that is never reached can't hang
        // construction.
        while (_tick < stop && _traffic.StateOf(You, _tick) != ShipState.Docked)
            RunTo(_tick + 1);
        // The clock catches up with the ticks just run.
        _clock = _tick;
    }

    /// <summary>
    /// The hold just outside the near station, a place a run can start the player's ship.
    /// </summary>
    public static SpacePlace HoldNearStart(SpaceLayout layout) => layout.NearStationHold;

    /// <summary>
    /// Translate a `--you` argument into a tape place: "holding" means the near station
    /// hold, and "from:" roots the ship on a place in the system (a body's name or id,
    /// a planet or a gate). Anything else starts the ship docked.
    /// </summary>
    public static SpacePlace YouFrom(SpaceLayout layout, string arg)
    {
        if (arg == "holding") return HoldNearStart(layout);
        if (arg != null && arg.StartsWith("from:"))
        {
            // Drops the five characters of "from:"; an empty key matches no body and falls through
            // to docked.
            var key = arg[5..];
            var body = layout.Bodies.FirstOrDefault(b => b.Body.Id == key
                    || b.Body.Name.Equals(key, StringComparison.OrdinalIgnoreCase))?.Body;
            // A planet body with no planet id, or any other kind of body, starts the ship docked.
            if (body != null && body.Kind == BodyKind.Planet && body.PlanetId != null)
                return SpacePlace.AtPlanet(body.PlanetId);
            if (body != null && body.Kind == BodyKind.Gate)
                return SpacePlace.AtGate(body.Id);
        }
        return SpacePlace.Docked;
    }

    /// <summary>
    /// Read a berth word out of a `--you` argument: "berthed" flies the run to a
    /// berth and holds until the ship reports it, "visit" files the same order and
    /// keeps flying into the berth. An optional collar number follows.
    /// </summary>
    public static (int Berth, bool HoldUntilBerthed) BerthOf(string arg)
    {
        string prefix = arg == null ? null : arg.StartsWith("berthed") ? "berthed"
            : arg.StartsWith("visit") ? "visit" : null;
        if (prefix == null) return (NoBerth, false);
        var rest = arg[prefix.Length..].TrimStart(':', ' ');
        // A missing, non-numeric or out-of-range collar (only 0 to 2 are valid) falls back to the
        // soonest collar.
        return (rest.Length == 0 ? SoonestCollar : int.TryParse(rest, out var n) && n >= 0 && n < 3
            ? n : SoonestCollar, prefix == "berthed");
    }

    public SpaceTraffic Traffic => _traffic;
    public SpaceLayout Layout => _layout;
    public uint Tick => _tick;

    public override double TickNow => _clock;
    public override IReadOnlyDictionary<int, RemoteShip> Ships => _ships;

    /// <summary>Stops this traffic for good before another takes its place: the clock stops and nothing it raises reaches the old handlers.</summary>
    public void TraceReset()
    {
        Paused = true;
        YouLanded = null;
        YouJumped = null;
    }

    /// <summary>Keep the clock's hand still (and the pilots idle) while the game world isn't running.</summary>
    public bool Paused { get; set; }

    public override void Update(double delta)
    {
        // While paused the clock doesn't move and no ticks run, so pilots don't fly; a resumed
        // frame adds only its own delta.
        if (Paused) return;
        // The clock is fractional and the tape steps in whole ticks: at 60 frames a second each
        // frame adds about 0.167 ticks, so a tick runs roughly every sixth frame.
        _clock += delta * 10;            // sim ticks and world seconds meet here
        RunTo((uint)Math.Floor(_clock));
    }

    /// <summary>
    /// Walk the clock forward by traffic time (at the tape's 10 ticks per second).
    /// </summary>
    public void FastForward(double seconds)
    {
        // Negative seconds are treated as zero, so the clock never runs backwards.
        _clock += Math.Max(0, seconds) * 10;
        RunTo((uint)Math.Floor(_clock));
    }

    /// <summary>
    /// Run the traffic forward tick by tick until a moment holds (true) or
    /// maxSeconds of traffic time have passed (false).
    /// </summary>
    public bool AdvanceUntil(Func<OfflineTraffic, bool> moment, double maxSeconds)
    {
        // Example: 12.5 seconds stops 125 ticks on. The moment is checked before each tick and
        // once more at the end.
        var stop = _tick + (uint)(maxSeconds * 10);
        while (_tick < stop)
        {
            if (moment(this)) return true;
            RunTo(_tick + 1);
            // The clock is pinned to the tick so TickNow matches the tick the moment was tested
            // on.
            _clock = _tick;     // a moment read across is read as it was *then*
        }
        return moment(this);
    }

    /// <summary>
    /// Named moments of the traffic, waited for with AdvanceUntil: "drop", "slide",
    /// "berth", "enter", "leave", "climb", "queue", "land", "takeoff", "jump" and "arrive".
    /// Qualifiers after ':' narrow them: "collarN" or "hubN" pick the lane ("slide",
    /// "berth" and a collar "leave" want a collar; "enter" and a hub "leave" want a hub),
    /// "you" watches only the player's ship, "class4" only class-4 hulls, and a bare
    /// number sets the index the first time and the queue's size after that.
    /// Null when the name or a qualifier is not understood.
    /// </summary>
    public static Func<OfflineTraffic, bool> Moment(string what)
    {
        // An empty or all-colon string gives no parts, so null is returned.
        var parts = what.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return null;
        var hub = StationPart.None;
        int index = 0, need = 3, found = 0;
        var you = false;
        var class4 = false;
        foreach (var w in parts.Skip(1))
        {
            var q = w.ToLowerInvariant().Replace(" ", "");
            if (q == "you") you = true;
            else if (q == "class4") class4 = true;
            else if (q.StartsWith("collar") || q.StartsWith("hub"))
            {
                hub = q.StartsWith("collar") ? StationPart.Collar : StationPart.Hub;
                // Cuts the word "collar" (6 letters) or "hub" (3) off to leave the lane number, if
                // there is one.
                var rest = q[(hub == StationPart.Collar ? 6 : 3)..];
                if (rest.Length > 0)
                {
                    if (!int.TryParse(rest, out index)) return null;
                    found = 1;
                }
            }
            else if (int.TryParse(q, out var n)) { if (found++ == 0) index = n; else need = n; }
            else return null;      // a qualifier spelled wrong must not idle the run
        }
        // Stations have three collars and three hubs, so the index must be 0 to 2.
        if (index < 0 || index >= 3) return null;
        var collar = hub == StationPart.Collar;
        // Lanes 0-2 are the collars' inbound lanes and 3-5 the hubs'. Moments that watch ships
        // leaving read lane 6+index instead.
        var inLane = collar ? index : 3 + index;
        double half = 2500;     // the station's half height
        Func<FlightPlan, bool> pick = p => (!you || p.PlayerId == You)
            && (!class4 || p.Size == HullSize.Heavy);
        return parts[0] switch
        {
            // A ship in the lane chaining in on arrival, level with the station's half height.
            "drop" => t => t.Any(inLane, pick,
                (p, kind, at) => kind == LegKind.Descend
                    && p.End == PlanEnd.Docked && Math.Abs(at.Y - half) <= 250),
            // Inside, just short of where THIS collar's berth is -- read from its own
            // layout -- so it reads the same whichever collar a moment watches.
            "slide" when collar => t => t.Any(inLane, pick,
                (p, kind, at) => kind == LegKind.CollarIn
                    && t.BeforeBerth(index, p, at) is >= 650 and <= 850),
            // A ship in the lane that is docked now.
            "berth" when collar => t => t.AnyPlan(inLane, pick,
                p => SpaceTraffic.StateOf(p, (long)t._tick) == ShipState.Docked),
            "enter" when !collar => t => t.Any(inLane, pick,
                (p, kind, at) => kind == LegKind.BayIn
                    && t.Out(index, at) is >= 0 and <= 400),
            // Leaving the hub: coming out to the mouth.
            "leave" when !collar => t => t.Any(6 + index, pick,
                (p, kind, at) => kind == LegKind.BayOut
                    && t.Out(index, at) is >= 0 and <= 600),
            // Leaving a collar: coming out and sliding to the collar's queue spot.
            "leave" when collar => t => t.Any(6 + index, pick,
                (p, kind, at) => kind == LegKind.CollarOut
                    && -t.BeforeBerth(index, p, at) is >= 900 and <= 1400),
            "climb" => t => t.Any(6 + index, pick,
                (p, kind, at) => kind == LegKind.Climb
                    && Math.Abs(at.Y - half) <= 250),
            // At least that many ships standing off outside in the lane.
            "queue" => t => t.Waiting(inLane) >= need,
            // A ship six to seven ticks before its burn ends.
            "land" => t => t.Any(-1, pick,
                (p, kind, at) => kind == LegKind.Land
                    && (LastOf(p, LegKind.Land) - t._tick) is >= 6 and <= 7),
            // A ship eight to fourteen ticks into its lift-off leg.
            "takeoff" => t => t.Any(-1, pick,
                (p, kind, at) => kind == LegKind.Ascend
                    && (t._tick - FirstOf(p, LegKind.Ascend)) is >= 8 and <= 14),
            // A ship in the last few ticks of its warp in.
            "jump" => t => t.Any(-1, pick,
                (p, kind, at) => kind == LegKind.GateIn
                    && (LastOf(p, LegKind.GateIn) - t._tick) is >= 2 and <= 6),
            // A ship that has just come out of a gate and is braking.
            "arrive" => t => t.Any(-1, pick,
                (p, kind, at) => kind == LegKind.GateOut
                    && (t._tick - FirstOf(p, LegKind.GateOut)) is >= 2 and <= 6),
            _ => null,
        };
    }

    /// <summary>How far a position is out of the hub's mouth along its axis.</summary>
    private double Out(int hub, Vec3d at) => (at - _layout.Hubs[hub].Mouth).Dot(_layout.Hubs[hub].Axis);

    /// <summary>
    /// How far a position still is short of the ship's berth at a collar, along the
    /// collar's heading. Smaller hulls use the berth for their size.
    /// </summary>
    private double BeforeBerth(int collar, FlightPlan plan, Vec3d at)
    {
        var c = _layout.Collars[collar];
        // Hulls of class 3 and smaller use a berth sized for them; larger hulls use the collar's
        // main berth. A positive result means the ship is still short of the berth.
        var berth = (plan.Size <= HullSize.Heavy ? c.BerthFor(plan.Size) : c.Berth) - at;
        return berth.Dot(c.Heading);
    }

    /// <summary>When a plan first starts a kind of leg; double.MinValue when none does
    /// (so no window matches).</summary>
    private static double FirstOf(FlightPlan plan, LegKind kind)
    {
        for (var i = 0; i < plan.Legs.Count; i++)
            if (plan.Legs[i].Kind == kind) return plan.LegStartTick(i);
        // MinValue makes "now minus start" huge, so no window of a few ticks can match a plan
        // without the leg.
        return double.MinValue;
    }

    /// <summary>Which ship's plan the last matched moment was about.</summary>
    public int MomentShip { get; private set; }

    /// <summary>When a plan's last instance of a kind of leg ends; double.MaxValue when none.</summary>
    private static double LastOf(FlightPlan plan, LegKind kind)
    {
        for (var i = plan.Legs.Count - 1; i >= 0; i--)
            if (plan.Legs[i].Kind == kind) return plan.LegEndTick(i);
        // MaxValue makes "end minus now" huge, so no window can match.
        return double.MaxValue;
    }

    private bool Any(int lane, Func<FlightPlan, bool> pick,
        Func<FlightPlan, LegKind, Vec3d, bool> test)
    {
        foreach (var ship in _ships.Values)
        {
            var p = ship.Plan;
            if (lane >= 0 && p.Lane != lane) continue;
            if (!pick(p)) continue;
            var s = p.At(_tick);
            // A plan whose current leg index is past its last leg has finished, so it never
            // matches.
            if (s.Leg >= p.Legs.Count || !test(p, p.Legs[s.Leg].Kind, s.Position)) continue;
            // The first matching ship wins; with several matches, which one is reported depends on
            // the dictionary's order.
            MomentShip = p.PlayerId;
            return true;
        }
        return false;
    }

    private bool AnyPlan(int lane, Func<FlightPlan, bool> pick, Func<FlightPlan, bool> test)
    {
        foreach (var ship in _ships.Values)
        {
            // Unlike Any, a negative lane matches nothing here, because it is compared directly.
            if (ship.Plan.Lane != lane || !pick(ship.Plan) || !test(ship.Plan)) continue;
            MomentShip = ship.Plan.PlayerId;
            return true;
        }
        return false;
    }

    /// <summary>Ships standing off in a gate's holding lane at the clock's now.</summary>
    public int Waiting(int lane)
    {
        var n = 0;
        foreach (var ship in _ships.Values)
            if (ship.Plan.Lane == lane
                && SpaceTraffic.StateOf(ship.Plan, _tick) == ShipState.Queued) n++;
        return n;
    }

    private readonly SpaceTraffic _traffic;
    private readonly SpaceLayout _layout;
    private uint _tick;
    private double _clock;

    /// <summary>File an order for the player's ship, as a real session would (the next tick).</summary>
    public ManKind.Sim.Simulation.CommandResult Order(ManKind.Sim.Space.ShipOrder order)
    {
        var result = _traffic.Order(You, order, _tick + 1);
        Publish();
        return result;
    }

    /// <summary>A trial run of an order, as the client's hint does as the cursor moves.</summary>
    public OrderEstimate Estimate(ShipOrder order) => _traffic.Estimate(You, order, _tick + 1);

    /// <summary>Offline there is no network: every order queues for the next instant,
    /// the same estimate the player's window would be given there.</summary>
    public override uint OrderTick => _tick + 1;

    public override OrderEstimate Estimate(SpaceLayout layout, int playerId, ShipOrder order)
        => _traffic.Estimate(playerId, order, _tick + 1);
    public override TrafficCounts Counts(SpaceLayout layout) => _traffic.Counts(_tick);

    private void RunTo(uint target)
    {
        while (_tick < target)
        {
            // The tick is raised before anything runs, so events, returns and orders all see the
            // same new tick, and no tick is run twice.
            var t = ++_tick;
            _traffic.Advance(t, e => OnEvent(e, t));

            // Pilots whose return is due come back now.
            while (_returns.Count > 0 && _returns.Min.Tick <= t)
            {
                var (_, id) = _returns.Min;
                _returns.Remove(_returns.Min);
                // A return whose place or pilot has gone is dropped. Removing the place here also
                // means a later entry for the same id can't re-enter the ship twice.
                if (!(_returnPlace.Remove(id, out var place) && _pilots.TryGetValue(id, out var returning))) continue;
                _traffic.Enter(id, place, t, returning.Kind);
                // A returning pilot waits 20 to 79 ticks before the first order, so it doesn't act
                // on the tick it comes back.
                returning.NextOrder = t + 20 + (uint)returning.Rng.NextInt(MinOrderGap);
            }

            // The pilots map isn't added to or removed from inside this loop (Fly and Rush only
            // change fields), so iterating it while ordering is allowed.
            foreach (var (id, pilot) in _pilots)
            {
                if (id == You) continue;
                // A pilot out of the tape (landed, jumped or logged out) has NextOrder at
                // uint.MaxValue or isn't in the traffic, so it is skipped until its return.
                if (pilot.NextOrder > t || !_traffic.Contains(id)) continue;
                Fly(id, pilot, t);
            }

            // Publish runs every tick, so removals and plan changes reach Ships before the next
            // tick or moment check reads them.
            Publish();
        }
    }

    private void OnEvent(TrafficEvent e, uint tick)
    {
        // Only arrivals and finished warps take a ship out; every other event is ignored here.
        if (e.Kind is not (TrafficEventKind.ReachedPlanet or TrafficEventKind.ReachedGate)) return;
        var body = _layout.System.Bodies[e.Body];
        var landed = e.Kind == TrafficEventKind.ReachedPlanet;

        if (e.PlayerId == You)
        {
            // The player's ship is removed from the tape at once. Its pilot entry stays, but it is
            // never flown because RunTo skips You.
            _traffic.Remove(You, tick, landed ? RemovalReason.Landed : RemovalReason.Gated);
            if (landed && body.PlanetId != null) YouLanded?.Invoke(body.PlanetId);
            else if (!landed && body.GateTo != null)
            {
                var to = StarSystems.ById(body.GateTo);
                if (to != null) YouJumped?.Invoke(to);
            }
            return;
        }

        if (!_pilots.TryGetValue(e.PlayerId, out var pilot)) return;
        // They leave the tape when they arrive and come back after a while.
        _traffic.Remove(e.PlayerId, tick, landed ? RemovalReason.Landed : RemovalReason.Gated);
        // The ! assumes an Arrived event is always at a body that has a planet id.
        _returnPlace[e.PlayerId] = landed ? SpacePlace.AtPlanet(body.PlanetId!) : SpacePlace.AtGate(body.Id);
        // A pilot who landed or jumped returns 100 to 299 ticks later, at the same body.
        _returns.Add((tick + (uint)(100 + pilot.Rng.NextInt(200)), e.PlayerId));
    }

    private void Fly(int id, Pilot p, uint tick)
    {
        // Still mid-flight: maybe wait, then try again.
        var state = _traffic.StateOf(id, tick);
        // A ship that is warping or holding inbound can't take a new order, so it asks again in 10
        // ticks without using a random draw for logout.
        if (state is ShipState.Transiting or ShipState.Arriving)
        {
            p.NextOrder = tick + 10;
            return;
        }

        // Occasionally log off; they come back where they rested a while later.
        if (p.Rng.NextDouble() < LogoutShare)
        {
            // The rest place is read before Remove, while the ship is still in the tape.
            var place = _traffic.RestPlace(id, tick);
            _traffic.Remove(id, tick, RemovalReason.LoggedOut);
            _returnPlace[id] = place;
            _returns.Add((tick + 200 + (uint)p.Rng.NextInt(400), id));
            // uint.MaxValue keeps the pilot idle until RunTo re-enters it and sets a new
            // NextOrder.
            p.NextOrder = uint.MaxValue;
            return;
        }

        var docked = _traffic.IsDocked(id, tick);
        var roll = p.Rng.NextDouble();

        ShipOrder order;
        // A system with no stations has no dock to fly home to, so the rounds are
        // movement, planets, and gates.
        if (!_layout.HasStation)
        {
            // The rolls are cumulative thresholds. When a branch's condition fails (no atmosphere,
            // no open gates) its share falls through to the next option, and finally to Hold.
            order = roll < 0.5 ? MoveTo(p)
                : roll < 0.75 && HullCatalog.Get(p.Kind).Atmospheric ? Land(p)
                : roll < 0.92 && _openGates.Length > 0 ? Jump(p)
                : ShipOrder.Hold;
        }
        // A yacht runs the open system: no cargo bay, so it never docks or splits up
        // at the stations, and its round is movement, planets, and gates.
        else if (p.Size == HullSize.Heavy)
            order = docked
                ? (roll < 0.45 ? MoveTo(p)
                   : roll < 0.65 && _openGates.Length > 0 ? Jump(p)
                   : ShipOrder.Undock)
                : (roll < 0.45 ? ShipOrder.Park
                    : roll < 0.7 ? MoveTo(p)
                    : roll < 0.85 && _openGates.Length > 0 ? Jump(p)
                    : ShipOrder.Hold);
        else if (docked)
        {
            // A ship already at a collar parks instead of docking at another one.
            var exclusive = _traffic.PlanOf(id) is { } plan && SpaceTraffic.CollarOf(plan, tick) >= 0;
            // Shares for a docked ship: 30% land, 25% move, 10% jump, 10% dock or park, and the
            // rest (25% plus any jump share with no gate) undock.
            order = roll < 0.3 ? Land(p)
                : roll < 0.55 ? MoveTo(p)
                : roll < 0.65 && _openGates.Length > 0 ? Jump(p)
                : roll < 0.75 ? (exclusive ? ShipOrder.Park : ShipOrder.DockAt(p.Rng.NextInt(3)))
                : ShipOrder.Undock;
        }
        else
        {
            // Out in space: dock, park, move, land, jump or hold.
            order = roll < 0.2 ? ShipOrder.Dock
                : roll < 0.3 ? ShipOrder.DockAt(p.Rng.NextInt(3))
                : roll < 0.35 ? ShipOrder.Park
                : roll < 0.6 ? MoveTo(p)
                : roll < 0.82 ? Land(p)
                : roll < 0.92 && _openGates.Length > 0 ? Jump(p)
                : ShipOrder.Hold;
        }

        // Some landings and collar dockings are meant for real: the pilot then waits
        // the whole flight out before the next order.
        p.ForReal = order.Kind == OrderKind.Land ? p.Rng.NextDouble() < 0.4
            : order.Kind == OrderKind.DockAt && p.Rng.NextDouble() < 0.3;
        OrderNow(id, p, order, tick);
        // Only a plain Dock can start a rush; a DockAt never does.
        if (order.Kind == OrderKind.Dock && p.Rng.NextDouble() < RushShare) Rush(id, tick);
    }

    /// <summary>
    /// File an order for the next tick and pace the pilot by how long the plan takes:
    /// never closer than MinOrderGap; an order meant for real is waited out in full,
    /// plus a minute.
    /// </summary>
    private void OrderNow(int id, Pilot p, ShipOrder order, uint tick)
    {
        // Orders go in for the next tick.
        var when = tick + 1;
        var trial = _traffic.Estimate(id, order, when);
        // An accepted order is paced by its estimate; anything else by a hundred ticks.
        var ticks = _traffic.Order(id, order, when) == CommandResult.Ok
            && trial.Ticks > 0 ? trial.Ticks : 100;
        // A landing or collar dock that isn't meant for real is cut short at 30-75% of its flight,
        // so the pilot often changes course midway.
        var pace = order.Kind is OrderKind.Land or OrderKind.DockAt && !p.ForReal ? p.Rng.Range(0.3, 0.75)
            : order.Kind is OrderKind.Dock or OrderKind.Park or OrderKind.Hold ? p.Rng.Range(1.1, 1.8)
            : p.Rng.Range(0.3, 1.4);
        // Example: an estimate of 400 ticks at pace 0.5 gives 200; an estimate of 80 at 0.3 gives
        // 24, raised to 60.
        p.NextOrder = tick + (uint)Math.Max(MinOrderGap, ticks * pace);
        // An order for real overrides the paced time: a 400-tick landing waits 1000 ticks, the
        // flight plus 600 ticks (a minute at 10 ticks per second).
        if (p.ForReal) p.NextOrder = tick + (uint)ticks + 600;
    }

    /// <summary>
    /// Send the nearest few flying pilots (up to RushSize, within 40000) to dock
    /// along with a leader.
    /// </summary>
    private void Rush(int leader, uint tick)
    {
        var lead = _traffic.PlanOf(leader);
        if (lead == null) return;
        var focus = lead.At(tick).Position;
        var near = new List<(double Distance, int Id)>();
        foreach (var (id, pilot) in _pilots)
        {
            if (id == You || id == leader || !_traffic.Contains(id)) continue;
            var plan = _traffic.PlanOf(id);
            if (plan == null) continue;
            var st = _traffic.StateOf(id, tick);
            // Only cruising or approaching ships join a rush. Docked, holding or warping ones keep
            // their own orders.
            if (st is not (ShipState.Cruising or ShipState.Approaching)) continue;
            var d = (plan.At(tick).Position - focus).Length;
            if (d < 40000) near.Add((d, id));
        }
        // Tuples sort by distance first, so the nearest come first; a tie falls back to the lower
        // id.
        near.Sort();
        for (var i = 0; i < near.Count && i < RushSize; i++)
        {
            var (_, id) = near[i];
            var p = _pilots[id];
            // A rusher's dock isn't meant for real, which also clears any for-real wait left from
            // its last order.
            p.ForReal = false;
            OrderNow(id, p, ShipOrder.Dock, tick);
        }
    }

    private ShipOrder Land(Pilot p) => ShipOrder.Land(_layout.Planets[p.Rng.NextInt(_layout.Planets.Count)].Index);
    private ShipOrder Jump(Pilot p) => ShipOrder.Jump(_openGates[p.Rng.NextInt(_openGates.Length)]);
    private ShipOrder MoveTo(Pilot p)
    {
        double half = _layout.BoundsHalfSide;
        return ShipOrder.MoveTo(p.Rng.Range(-0.95, 0.95) * half, p.Rng.Range(-0.95, 0.95) * half);
    }

    /// <summary>
    /// In the spread, not stacked at one spot: the stations get a couple so the
    /// collars read busy, but most pilots work elsewhere in the system.
    /// </summary>
    private SpacePlace RandomPlace(ref DetRandom rng)
    {
        double roll = rng.NextDouble(), half = _layout.BoundsHalfSide;
        // Without a station the first 40% of rolls go to holding points, so no pilot starts
        // docked.
        if (_layout.HasStation && roll < 0.4) return SpacePlace.Docked;
        if (roll < 0.75) return SpacePlace.HoldingAt(rng.Range(-0.9, 0.9) * half, rng.Range(-0.9, 0.9) * half);
        // Without open gates the gate share goes to planets. This assumes the system has at least
        // one planet.
        if (roll < 0.9 || _openGates.Length == 0)
            return SpacePlace.AtPlanet(_layout.Planets[rng.NextInt(_layout.Planets.Count)].Body.PlanetId!);
        return SpacePlace.AtGate(_layout.System.Bodies[_openGates[rng.NextInt(_openGates.Length)]].Id);
    }

    /// <summary>
    /// Haulers start docked at the stations, holding somewhere in the system, or at
    /// a gate. (No station, none docked.)
    /// </summary>
    SpacePlace HaulerPlace(ref DetRandom rng)
    {
        double roll = rng.NextDouble(), half = _layout.BoundsHalfSide;
        // The docked share reuses RushShare (35%). Without a station, or without gates, those
        // rolls fall through to holding.
        if (_layout.HasStation && roll < RushShare) return SpacePlace.Docked;
        if (roll < 0.75 || _openGates.Length == 0)
            return SpacePlace.HoldingAt(rng.Range(-0.9, 0.9) * half, rng.Range(-0.9, 0.9) * half);
        return SpacePlace.AtGate(_layout.System.Bodies[_openGates[rng.NextInt(_openGates.Length)]].Id);
    }

    private void EnterShip(int id, string name, SpacePlace place, DetRandom rng, HullKind kind)
    {
        // Ships that start docked or holding enter at the current tick; their first order comes 5
        // to 84 ticks later.
        _traffic.Enter(id, place, _tick, kind);
        // They get to it at their own pace -- within a few seconds, so the skies
        // don't all start moving at once.
        _pilots[id] = new Pilot { Name = name, Rng = rng, NextOrder = _tick + 5 + (uint)rng.NextInt(80), Kind = kind };
    }

    private void Publish()
    {
        foreach (var removed in _traffic.Removed)
            if (_ships.Remove(removed.PlayerId)) RaiseRemoved(removed.PlayerId, removed.Reason);
        foreach (var id in _traffic.Changed)
        {
            var plan = _traffic.PlanOf(id);
            if (plan == null) continue;
            _ships[id] = new RemoteShip(
                _pilots.TryGetValue(id, out var p) ? p.Name : $"ship {id}", plan, _traffic.VersionOf(id));
        }
        _traffic.ClearChanges();
    }

    private static readonly string[] Names =
    [
        "ash", "birch", "cobalt", "dune", "ember", "flint", "gale", "heron", "iris", "juniper", "kestrel", "lumen",
        "moss", "nettle", "onyx", "pike", "quill", "rook", "sable", "thistle", "umber", "vane", "wren", "yarrow",
    ];
}
