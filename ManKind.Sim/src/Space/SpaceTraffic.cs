/*
 * Tracks every ship in one star system between simulation ticks. Each ship owns a flight plan, a
 * tick-sorted array of milestones derived from that plan, and its bookings in the shared lane
 * state: a held queue position and an entry or climb-out ticket. An order passes through Validate
 * and then Receive, which does one of three things: applies it at once through Execute, parks it
 * until a running undock, dock or arrival window ends, or holds it until the per-ship spacing has
 * elapsed. Advance pops due ships from a stamped priority queue and handles their milestones in
 * tick order, and this can apply deferred orders, admit ships into lanes and raise events. A ship
 * that finds no free queue position waits in an overflow set until a release frees room. Any
 * exception during planning puts the ship on a still plan and reports it as quarantined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Space;

/// <summary>
/// One star system's ships between ticks: where every ship stands, where it is going, and when.
/// <para>
/// Orders are checked and applied per ship; the milestones of each ship's flight plan are handled
/// in tick order by <see cref="Advance"/>, which also reports the events they raise.
/// </para>
/// </summary>
public sealed class SpaceTraffic
{
    /// <summary>Fewest ticks between two orders applied to the same ship.</summary>
    private const int Spacing = 5;

    /// <summary>
    /// Family values used in place of a lane index: LanesOf expands DockFamily to lanes 0 to 2 and
    /// ParkFamily to lanes 3 to 5. Any other family value names a single lane directly.
    /// </summary>
    private const byte DockFamily = 253;
    private const byte ParkFamily = 254;

    /// <summary>
    /// Per-layout geometry that every plan is built against; shared with the cached LaneTimes for
    /// the same layout.
    /// </summary>
    private readonly SpaceLayout _layout;
    /// <summary>
    /// Live lane bookings (queue positions and time tickets) for this traffic only; Estimate works
    /// on a clone so probing never touches it.
    /// </summary>
    private readonly SpaceLanes _lanes;
    /// <summary>
    /// Precomputed queue-to-entry and entry-to-docked tick tables, shared by all traffic built on
    /// the same layout instance.
    /// </summary>
    private readonly LaneTimes _times;
    /// <summary>
    /// Station index written into docking plans as their target, or 255 when the layout has no
    /// station.
    /// </summary>
    private readonly byte _station;
    /// <summary>
    /// Monotonic counter; each Schedule call that changes a ship's due tick takes a fresh stamp, so
    /// heap entries carrying an older stamp are recognised as stale.
    /// </summary>
    private long _stamps;
    /// <summary>
    /// Running total of events delivered, whether through Emit or from the notice buffer; Advance
    /// returns the difference across one call.
    /// </summary>
    private int _emitted;

    /// <summary>Distance kept clear beyond the reach of both hulls when choosing a point to hold at.</summary>
    internal const double HoldMargin = 60.0;

    /// <summary>
    /// ClearHold searches rings spaced ClearHoldStep apart out to ClearHoldReach, so with these
    /// values it tries radii 0, 100, ... 20000, which is up to 201 rings.
    /// </summary>
    internal const double ClearHoldStep = 100.0;
    internal const double ClearHoldReach = 20000.0;

    /// <summary>
    /// Builds the layout from the system definition and delegates to the layout constructor.
    /// </summary>
    public SpaceTraffic(StarSystemDef system) : this(SpaceLayout.Of(system))
    {
    }

    /// <summary>
    /// Every ship in the system, keyed by player id; a removed ship leaves this map at once even if
    /// stale heap entries still name it.
    /// </summary>
    private readonly Dictionary<int, Ship> _ships = new Dictionary<int, Ship>();
    /// <summary>
    /// Elements carry the ship id and the stamp current when they were queued; priorities are (due
    /// tick, id), so ships due on the same tick are handled in ascending id order.
    /// </summary>
    private readonly PriorityQueue<(int Id, long Stamp), (long Tick, int Id)> _heap = new PriorityQueue<(int Id, long Stamp), (long Tick, int Id)>();
    /// <summary>
    /// Ships waiting with no free queue position, ordered by the tick they began waiting and then
    /// by id; Promote serves them in that order.
    /// </summary>
    private readonly SortedSet<(long Tick, int Id)> _overflow = new SortedSet<(long Tick, int Id)>();
    /// <summary>
    /// Ids whose plan changed live since the last ClearChanges, kept sorted so readers see them in
    /// ascending order.
    /// </summary>
    private readonly SortedSet<int> _changed = new SortedSet<int>();
    /// <summary>
    /// Removals since the last ClearChanges, in the order Remove was called.
    /// </summary>
    private readonly List<ShipRemoval> _removed = new List<ShipRemoval>();
    /// <summary>
    /// Events raised outside milestone handling (quarantines, Docked events owed by a replaced
    /// plan, hangar-full drops from Promote); Advance delivers them after processing ships.
    /// </summary>
    private readonly List<TrafficEvent> _notices = new List<TrafficEvent>();

    /// <summary>
    /// Position sampler used by RestPlace, Motion and LastFinite; if a replacement throws or yields
    /// non-finite values, those callers quarantine the ship or fall back instead of planning from
    /// it.
    /// </summary>
    internal Func<FlightPlan, double, FlightSample> Sampler { get; set; } = (p, t) => p.At(t);

    public SpaceTraffic(SpaceLayout layout)
    {
        _layout = layout;
        _lanes = new SpaceLanes();
        // Plans store the station as a byte, with 255 meaning none.
        _station = layout.Station is StationFrame station ? (byte)station.Index : (byte)255;
        // Lane times depend only on the layout, so they are computed once per layout instance and
        // reused through the weak table, which lets them go when the layout is collected.
        _times = Times.GetValue(layout, l => new LaneTimes(l));
    }

    public SpaceLayout Layout => _layout;

    internal SpaceLanes Lanes => _lanes;

    /// <summary>
    /// Invoked first inside Enter's guarded block; if it throws, Enter places the ship on its rest
    /// fallback and reports it as quarantined.
    /// </summary>
    internal Action<int> EntryFault { get; set; }

    /// <summary>
    /// Asked before any order that would enter a hub; when unset, HubRoom treats every hub as
    /// having room.
    /// </summary>
    public Func<int, bool> HubHasRoom { get; set; }

    /// <summary>
    /// Includes stale entries whose stamp no longer matches their ship.
    /// </summary>
    internal int HeapCount => _heap.Count;

    public int Count => _ships.Count;

    /// <summary>
    /// Snapshot-free view, sorted ascending on each enumeration.
    /// </summary>
    public IEnumerable<int> Players => _ships.Keys.OrderBy(id => id);

    public bool Contains(int playerId) => _ships.ContainsKey(playerId);

    /// <summary>
    /// Counts plans set with live true: orders, promotions, arrivals, aborts and quarantines.
    /// Estimate and FromPlans do not add to it.
    /// </summary>
    public long PlansMade { get; private set; }

    public long Quarantines { get; private set; }

    /// <summary>
    /// Counts live routes whose router status was Fallback; estimates never add to it.
    /// </summary>
    public long RouteFallbacks { get; private set; }

    /// <summary>
    /// Latest exception that caused a quarantine, or that an event handler threw while Advance was
    /// delivering buffered notices.
    /// </summary>
    public Exception LastFault { get; private set; }

    public IReadOnlyCollection<int> Changed => _changed;

    public IReadOnlyList<ShipRemoval> Removed => _removed;

    /// <summary>
    /// Callers read Changed and Removed after a round of ticks and then call this; neither set is
    /// cleared anywhere else.
    /// </summary>
    public void ClearChanges()
    {
        _changed.Clear();
        _removed.Clear();
    }

    /// <summary>
    /// Returns null for an unknown player.
    /// </summary>
    public FlightPlan PlanOf(int playerId) => _ships.TryGetValue(playerId, out var ship) ? ship.Plan : null;

    /// <summary>
    /// True while the plan is still running or ends by departing, and also while any deferred
    /// order, continuation, automatic dock or overflow wait remains for the ship.
    /// </summary>
    public bool HasPendingFlight(int playerId, uint tick)
    {
        if (!_ships.TryGetValue(playerId, out var ship)) return false;
        if (ship.Plan.End == PlanEnd.Departing || tick < ship.Plan.EndTick) return true;
        return ship.Next.HasValue || ship.Pending.HasValue || ship.Continue.HasValue || ship.AutoDock || ship.Overflow;
    }

    /// <summary>
    /// Tag 0 means an untagged order and never matches. Otherwise the tag is matched against the
    /// applied plan, the order waiting on a window, and the order waiting on spacing.
    /// </summary>
    public bool HasPendingOrder(int playerId, int tag, uint tick)
    {
        if (tag == 0 || !HasPendingFlight(playerId, tick) || !_ships.TryGetValue(playerId, out var ship)) return false;
        return ship.PlanTag == tag || ship.Next?.Tag == tag || ship.Pending?.Tag == tag;
    }

    /// <summary>
    /// Incremented on every live plan change and wraps at 65535; 0 is returned for an unknown
    /// player.
    /// </summary>
    public ushort VersionOf(int playerId) => _ships.TryGetValue(playerId, out var ship) ? ship.Version : (ushort)0;

    public HullSize? SizeOf(int playerId) => _ships.TryGetValue(playerId, out var ship) ? ship.Size : null;

    public HullKind? KindOf(int playerId) => _ships.TryGetValue(playerId, out var ship) ? ship.Kind : null;

    /// <summary>
    /// The in-lane and index of the queue position this ship holds, or null when it holds none.
    /// </summary>
    public (int, int)? PositionOf(int playerId) =>
        _ships.TryGetValue(playerId, out var ship) && ship.PosLane >= 0 ? (ship.PosLane, ship.PosIndex) : null;

    /// <summary>
    /// The lane and start tick of the ship's unused entry or climb-out ticket, or null.
    /// </summary>
    public (int, long)? TicketOf(int playerId) =>
        _ships.TryGetValue(playerId, out var ship) && ship.TicketLane >= 0 ? (ship.TicketLane, ship.TicketStart) : null;

    public bool InOverflow(int playerId) => _ships.TryGetValue(playerId, out var ship) && ship.Overflow;

    /// <summary>
    /// Only reported while waiting in overflow; Family keeps its last value after the ship leaves
    /// overflow.
    /// </summary>
    public byte? OverflowFamilyOf(int playerId) =>
        _ships.TryGetValue(playerId, out var ship) && ship.Overflow ? ship.Family : null;

    public ShipState? StateOf(int playerId, uint tick) =>
        _ships.TryGetValue(playerId, out var ship) ? StateOf(ship.Plan, tick) : null;

    /// <summary>
    /// Berthed at a collar counts as docked here.
    /// </summary>
    public bool IsDocked(int playerId, uint tick) => _ships.TryGetValue(playerId, out var ship) && IsDocked(ship.Plan, tick);

    public bool IsInside(int playerId, uint tick) => _ships.TryGetValue(playerId, out var ship) && IsInside(ship.Plan, tick);

    /// <summary>
    /// Docked covers the hub end state, a collar berth and the wait in bay or at the collar before
    /// undocking.
    /// </summary>
    public static bool IsDocked(FlightPlan plan, long tick)
    {
        var state = StateOf(plan, tick);
        return state is ShipState.Docked or ShipState.Berthed or ShipState.WaitingToUndock;
    }

    /// <summary>
    /// Only the hub counts as inside: a ship at a collar berth, or waiting to undock from a collar,
    /// is docked but not inside.
    /// </summary>
    public static bool IsInside(FlightPlan plan, long tick)
    {
        switch (StateOf(plan, tick))
        {
            case ShipState.Docked:
                return true;
            case ShipState.WaitingToUndock:
                return plan.Feeder == StationPart.Hub;
            default:
                return false;
        }
    }

    /// <summary>
    /// The collar index for a ship berthed or waiting at a collar, taken from its plan's lane; -1
    /// in every other state.
    /// </summary>
    public static int CollarOf(FlightPlan plan, long tick)
    {
        switch (StateOf(plan, tick))
        {
            case ShipState.Berthed:
                return SpaceLayout.LaneOf(plan.Lane).Index;
            case ShipState.WaitingToUndock when plan.Feeder == StationPart.Collar:
                return SpaceLayout.LaneOf(plan.Lane).Index;
            default:
                return -1;
        }
    }

    /// <summary>
    /// DockFromMotion builds overflow holds with slot 255 and the station as target, which no other
    /// holding plan uses; this test lets FromPlans recognise them again.
    /// </summary>
    public static bool IsOverflow(FlightPlan plan, SpaceLayout layout)
    {
        var station = layout.Station;
        return station is not null && plan.End == PlanEnd.Holding && plan.Slot == 255 && plan.Target == station.Index;
    }

    /// <summary>
    /// Three-way tally for one tick: berth, hub and undock waits count as docked; approaching,
    /// queued or overflow ships count as waiting; all others count as moving.
    /// </summary>
    public TrafficCounts Counts(uint tick)
    {
        int moving = 0;
        int docked = 0;
        int waiting = 0;
        foreach (var ship in _ships.Values)
        {
            var state = StateOf(ship.Plan, tick);
            if (state is ShipState.Docked or ShipState.Berthed or ShipState.WaitingToUndock)
                docked++;
            else if ((state is ShipState.Approaching or ShipState.Queued) || ship.Overflow)
                waiting++;
            else
                moving++;
        }
        return new TrafficCounts(moving, docked, waiting);
    }

    /// <summary>
    /// 1 when the ship is inside a hub at this tick, else 0; unknown players give 0.
    /// </summary>
    public int ParkedHere(int playerId, uint tick) => IsInside(playerId, tick) ? 1 : 0;

    /// <summary>
    /// A player already present keeps its ship and plan, and only the kind of place it is at is
    /// reported. A new ship is built from the requested place when that place is usable, otherwise
    /// it rests at the station or at a clear hold point. The returned kind reflects where it
    /// actually went.
    /// </summary>
    public SpacePlaceKind Enter(int playerId, SpacePlace place, uint tick, HullKind hullKind)
    {
        if (!HullCatalog.IsValid(hullKind)) throw new ArgumentOutOfRangeException(nameof(hullKind), hullKind, "not a hull kind");
        if (_ships.TryGetValue(playerId, out var existing)) return EntryKind(existing, tick);

        var ship = new Ship(playerId, hullKind);
        _ships[playerId] = ship;
        // A null place means docked.
        place ??= SpacePlace.Docked;
        FlightPlan plan = null;
        var kind = SpacePlaceKind.Docked;
        bool fromGate = false;
        Exception fault = null;
        try
        {
            EntryFault?.Invoke(playerId);
            // The requested point must lie inside the layout bounds and have a clear hold point
            // near it; otherwise this branch is skipped and, with no other match, the rest
            // fallback is used.
            if (place.Kind == SpacePlaceKind.Holding && _layout.IsInsideBounds(place.X, place.Z)
                && ClearHold(place.X, place.Z, ship.Size) is Vec3d hold)
            {
                plan = Still(ship, tick, hold, 0.0, PlanEnd.Holding);
                kind = SpacePlaceKind.Holding;
            }
            else if (place.Kind == SpacePlaceKind.Planet && HullCatalog.Get(hullKind).Atmospheric
                && _layout.PlanetOf(place.Body) is SpacePlanet planet)
            {
                // Each player has its own column at the planet; the ship rises through it facing
                // the station centre, or the origin when there is no station.
                var column = planet.Column(playerId);
                var toStation = (_layout.Station?.Centre ?? Vec3d.Zero) - column.Top;
                var builder = FlightPlanner.Ascend(FlightPlanner.OnSurface(column, FlightPlan.HeadingOf(toStation.X, toStation.Z)), column);
                // 255 for lane, slot and target means the plan books no lane position and aims at
                // no body.
                plan = builder.Build(playerId, tick, PlanEnd.Holding, 255, 255, 255, hullKind);
                kind = SpacePlaceKind.Planet;
            }
            else if (place.Kind == SpacePlaceKind.Gate && _layout.GateOf(place.Body) is SpaceGate gate)
            {
                // Starts in the gate ring and flies out of the gate, ending as a free hold.
                plan = FlightPlanner.GateOut(FlightPlanner.InRing(gate), gate).Build(playerId, tick, PlanEnd.Holding, 255, 255, 255, hullKind);
                kind = SpacePlaceKind.Gate;
                fromGate = true;
            }
        }
        catch (Exception ex)
        {
            fault = ex;
            plan = null;
        }
        // With a station this docks the ship in place; without one it holds near the layout's
        // near-station point, and the reported kind follows which of the two it got.
        if (plan == null)
        {
            plan = RestFallback(ship, tick);
            kind = _layout.HasStation ? SpacePlaceKind.Docked : SpacePlaceKind.Holding;
            fromGate = false;
        }
        // The automatic dock is armed only for gate arrivals in systems with a station. At the end
        // of the gate-out run, the ArriveEnd handler issues a Dock unless another order replaced
        // the plan or a queued order succeeded first.
        SetPlan(ship, plan, true, false, fromGate && _layout.HasStation);
        // Reported after the plan is set, so the Quarantined notice carries the new plan's tag.
        if (fault != null) Faulted(ship, tick, fault);
        return kind;
    }

    /// <summary>
    /// Maps an existing ship's current state onto an entry kind; for an Arriving ship the kind of
    /// its current leg (clamped to the last leg) tells gate from planet.
    /// </summary>
    private SpacePlaceKind EntryKind(Ship s, long tick)
    {
        var state = StateOf(s.Plan, tick);
        if (state is ShipState.Docked or ShipState.Berthed or ShipState.WaitingToUndock) return SpacePlaceKind.Docked;
        if (state != ShipState.Arriving) return SpacePlaceKind.Holding;
        int leg = Math.Min(LegAtTick(s.Plan, tick), s.Plan.Legs.Count - 1);
        return s.Plan.Legs[leg].Kind == LegKind.GateOut ? SpacePlaceKind.Gate : SpacePlaceKind.Planet;
    }

    /// <summary>
    /// Gone stops any handling already in progress for this ship. Its lane bookings are released,
    /// and freed room goes to overflow ships at once. The ship also leaves Changed, so readers see
    /// it only in Removed.
    /// </summary>
    public bool Remove(int playerId, uint tick, RemovalReason reason)
    {
        if (!_ships.Remove(playerId, out var ship)) return false;
        ship.Gone = true;
        bool freed = Release(ship, _lanes, tick, true);
        _changed.Remove(playerId);
        _removed.Add(new ShipRemoval(playerId, reason));
        if (freed) Promote(tick);
        return true;
    }

    /// <summary>
    /// Unknown players and invalid orders are refused before any state changes. Receive may store
    /// the order as pending without setting a plan, so Schedule is called here to queue its due
    /// tick. Any exception while planning quarantines the ship and is reported as NoPath.
    /// </summary>
    public CommandResult Order(int playerId, ShipOrder order, uint tick, int tag = 0)
    {
        if (!_ships.TryGetValue(playerId, out var ship)) return CommandResult.UnknownPlayer;
        var valid = Validate(order, ship.Kind);
        if (valid != CommandResult.Ok) return valid;
        try
        {
            var result = Receive(ship, new Tagged(order, tag), tick, true, true);
            if (!ship.Gone) Schedule(ship);
            return result;
        }
        catch (Exception ex)
        {
            QuarantineShip(ship, tick, ex);
            return CommandResult.NoPath;
        }
    }

    /// <summary>
    /// Returns true for any known ship, even when the abort itself failed and the ship was
    /// quarantined instead.
    /// </summary>
    public bool Abort(int playerId, uint tick)
    {
        if (!_ships.TryGetValue(playerId, out var ship)) return false;
        try
        {
            AbortShip(ship, tick);
        }
        catch (Exception ex)
        {
            QuarantineShip(ship, tick, ex);
        }
        return true;
    }

    /// <summary>
    /// Forces a ship onto a still or rest plan without an exception cause, so LastFault is left
    /// unchanged.
    /// </summary>
    public bool Quarantine(int playerId, uint tick)
    {
        if (!_ships.TryGetValue(playerId, out var ship)) return false;
        QuarantineShip(ship, tick, null);
        return true;
    }

    /// <summary>
    /// Handles every ship due at or before the given tick. Each ship is processed at its own due
    /// tick, so milestones from skipped ticks keep their own times. Entries for removed ships, or
    /// with an outdated stamp, are discarded. An exception from processing, including one thrown by
    /// the event handler during Emit, quarantines that ship.
    /// </summary>
    public int Advance(uint tick, Action<TrafficEvent> onEvent = null)
    {
        int before = _emitted;
        while (_heap.TryPeek(out var entry, out var due) && due.Tick <= tick)
        {
            _heap.Dequeue();
            if (!_ships.TryGetValue(entry.Id, out var ship) || ship.Stamp != entry.Stamp) continue;
            // Resetting Queued makes the Schedule call below enqueue a fresh entry even if the
            // next due tick equals the one just popped.
            ship.Queued = long.MaxValue;
            try
            {
                Process(ship, due.Tick, onEvent);
            }
            catch (Exception ex)
            {
                QuarantineShip(ship, due.Tick, ex);
            }
            if (!ship.Gone) Schedule(ship);
        }
        // The buffer is copied and cleared before delivery, so notices raised by handlers during
        // delivery stay queued for the next Advance call.
        var notices = _notices.ToArray();
        _notices.Clear();
        foreach (var notice in notices)
        {
            // Counted before invoking, so a handler that throws still counts the notice; its
            // exception is kept in LastFault and the remaining notices are still delivered.
            _emitted++;
            try
            {
                onEvent?.Invoke(notice);
            }
            catch (Exception ex)
            {
                LastFault = ex;
            }
        }
        return _emitted - before;
    }

    /// <summary>
    /// Returns where this ship could be placed again: docked when it is in or moving through a
    /// station, otherwise a clear hold point near its current position or near the start or end of
    /// the manoeuvre it is in.
    /// </summary>
    public SpacePlace RestPlace(int playerId, uint tick)
    {
        if (!_ships.TryGetValue(playerId, out var ship)) return SpacePlace.Docked;
        FlightSample sample;
        try
        {
            sample = Sampler(ship.Plan, tick);
        }
        catch (Exception ex)
        {
            // After quarantine the ship has a still or rest plan, and RestingPlace reads the place
            // from that new plan.
            QuarantineShip(ship, tick, ex);
            return RestingPlace(ship.Plan);
        }
        if (!Finite(sample.Position))
        {
            QuarantineShip(ship, tick, null);
            return RestingPlace(ship.Plan);
        }
        // No hold point near the position falls through to Docked, as do states that TablePlace
        // maps to null.
        if (TablePlace(ship.Plan, tick, StateOf(ship.Plan, tick), sample.Position) is Vec3d place
            && ClearHold(place.X, place.Z, ship.Size) is Vec3d hold)
            return SpacePlace.HoldingAt(hold.X, hold.Z);
        return SpacePlace.Docked;
    }

    /// <summary>
    /// Chooses the point to rest at for a given state. Station states give null. Landing and
    /// transiting go back to the start of the first Land or GateIn leg, before the manoeuvre began.
    /// Arriving uses the end of the current run of same-kind legs. All other states use the sampled
    /// position.
    /// </summary>
    private static Vec3d? TablePlace(FlightPlan p, long tick, ShipState state, Vec3d sample)
    {
        switch (state)
        {
            case ShipState.Docked:
            case ShipState.Berthed:
            case ShipState.WaitingToUndock:
            case ShipState.Undocking:
            case ShipState.Docking:
                return null;
            case ShipState.Landing:
                return LegStartOf(p, LegKind.Land, sample);
            case ShipState.Transiting:
                return LegStartOf(p, LegKind.GateIn, sample);
            case ShipState.Arriving:
            {
                // For example, with legs GateOut, GateOut, Cruise and the tick inside the first
                // GateOut, the run ends at leg 1 and its end point is returned.
                int first = Math.Min(LegAtTick(p, tick), p.Legs.Count - 1);
                int last = first;
                while (last + 1 < p.Legs.Count && p.Legs[last + 1].Kind == p.Legs[first].Kind) last++;
                return p.Legs[last].End;
            }
            default:
                return sample;
        }
    }

    /// <summary>
    /// Only a leg-less holding plan has a fixed point to report; anything else is treated as
    /// docked.
    /// </summary>
    private static SpacePlace RestingPlace(FlightPlan p) =>
        p.Legs.Count == 0 && p.End == PlanEnd.Holding ? SpacePlace.HoldingAt(p.Final.X, p.Final.Z) : SpacePlace.Docked;

    /// <summary>
    /// Returns the fallback when the plan has no leg of that kind.
    /// </summary>
    private static Vec3d LegStartOf(FlightPlan p, LegKind kind, Vec3d fallback)
    {
        for (int i = 0; i < p.Legs.Count; i++)
            if (p.Legs[i].Kind == kind) return p.LegStart(i);
        return fallback;
    }

    /// <summary>
    /// Predicts an order's outcome without changing anything. It plans on a memberwise copy of the
    /// ship and a clone of the lane bookings, with live false, so no counters, overflow set,
    /// changed set or heap entries are touched. The returned ticks are measured from the given tick
    /// and never negative; -1 marks a refusal or failure.
    /// </summary>
    public OrderEstimate Estimate(int playerId, ShipOrder order, uint tick)
    {
        if (!_ships.TryGetValue(playerId, out var ship)) return new OrderEstimate(CommandResult.UnknownPlayer, -1, 0, false);
        var valid = Validate(order, ship.Kind);
        if (valid != CommandResult.Ok) return new OrderEstimate(valid, -1, 0, false);
        var copy = ship.Copy();
        var lanes = _lanes.Clone();
        long now = tick;
        var effective = Effective(order, copy.Size);
        var state = StateOf(copy.Plan, now);
        if (state is ShipState.Landing or ShipState.Transiting) return new OrderEstimate(CommandResult.Busy, -1, 0, false);
        try
        {
            // Receive would defer a non-Undock order until such a window ends, so the copy is
            // first advanced to the window's end and the order is planned from there.
            if ((state is ShipState.Undocking or ShipState.Docking or ShipState.Arriving) && effective.Kind != OrderKind.Undock)
            {
                now = WindowEnd(copy, now);
                state = StateOf(copy.Plan, now);
            }
            // Planning is skipped for no-ops and when the copy is still inside a window, which
            // only happens for an Undock order; the completion below then comes from the current
            // plan.
            if (!IsNoOp(copy, state, effective) && (state is not (ShipState.Undocking or ShipState.Docking or ShipState.Arriving)))
            {
                if (EntersHub(copy, state, effective) && !HubRoom(copy.Id)) return new OrderEstimate(CommandResult.HangarFull, -1, 0, false);
                // These are cleared to match Receive before it executes an order.
                copy.Next = null;
                copy.Continue = null;
                Execute(copy, effective, now, lanes, false);
            }
            long done = Completion(copy, lanes, now);
            // The number of other ships holding a position or ticket on the lane this copy now
            // queues in; it is 0 when no position was reserved.
            int ahead = IsStationOrder(effective) && copy.PosLane >= 0 ? InLine(copy.PosLane, playerId) : 0;
            return new OrderEstimate(CommandResult.Ok, (int)Math.Max(0L, done - tick), ahead, copy.Overflow);
        }
        catch (Exception)
        {
            return new OrderEstimate(CommandResult.NoPath, -1, 0, false);
        }
    }

    /// <summary>
    /// Replaces the copy's plan with the plan it would have once the current window ends, and
    /// returns that tick. Docking ends berthed at its collar or docked at the plan's final point.
    /// Undocking ends at the last leg of the bay-out and climb run. Arriving ends at the last leg
    /// of the current same-kind run.
    /// </summary>
    private long WindowEnd(Ship s, long now)
    {
        var plan = s.Plan;
        var state = StateOf(plan, now);
        // The window's ticket would be used up by its end, so the copy no longer carries one.
        s.TicketLane = -1;
        if (state == ShipState.Docking)
        {
            s.PosLane = s.PosIndex = -1;
            long end = plan.EndTick;
            var lane = SpaceLayout.LaneOf(plan.Lane);
            s.Plan = lane.Kind == LaneKind.In && lane.Part == StationPart.Collar
                ? BerthedPlan(s, end, _layout.Collars[lane.Index])
                : DockedPlan(s, end, plan.Final);
            return end;
        }
        int count = plan.Legs.Count;
        int first = Math.Min(LegAtTick(plan, now), count - 1);
        int last = first;
        // For example, with legs Wait, BayOut, Climb, Climb, Cruise and the tick in BayOut, last
        // stops at 4 (Cruise) and steps back to 3, the final Climb.
        if (state == ShipState.Undocking)
        {
            while (last < count && (plan.Legs[last].Kind is LegKind.Climb or LegKind.BayOut or LegKind.CollarOut)) last++;
            last--;
        }
        else
        {
            while (last + 1 < count && plan.Legs[last + 1].Kind == plan.Legs[first].Kind) last++;
        }
        long until = plan.LegEndTick(last);
        s.Plan = Still(s, until, plan.Legs[last].End, 0.0, PlanEnd.Holding);
        return until;
    }

    /// <summary>
    /// Follows the copy's plan and up to eight chained continuations to find when the ship finally
    /// stops. Docked or berthed states give the current tick, and docking or departing plans give
    /// their end tick. For a ship holding a queue position, the result is its predicted lane entry
    /// plus the lane's entry-to-docked ticks.
    /// </summary>
    private long Completion(Ship s, SpaceLanes lanes, long now)
    {
        // The step limit bounds chains of continuations; after eight, the current plan's end tick
        // is returned.
        for (int step = 0; step < 8; step++)
        {
            var plan = s.Plan;
            var state = StateOf(plan, now);
            if (state is ShipState.Docked or ShipState.Berthed) return now;
            if (plan.End is PlanEnd.Docked or PlanEnd.Departing) return plan.EndTick;
            if (plan.Slot != 255 && s.PosLane >= 0)
            {
                int lane = s.PosLane;
                int position = s.PosIndex;
                return PredictEntry(lanes, lane, position, plan.EndTick, now, s.Id, s.Size) + _times.FromEntry(s.Size, lane);
            }
            if (s.Continue is not ShipOrder next) return plan.EndTick;
            s.Continue = null;
            now = plan.EndTick;
            Execute(s, next, now, lanes, false);
        }
        return s.Plan.EndTick;
    }

    /// <summary>
    /// Counts every other ship that holds a position or an unused ticket on the lane, whatever its
    /// own state.
    /// </summary>
    private int InLine(int inLane, int self)
    {
        int count = 0;
        foreach (var ship in _ships.Values)
            if (ship.Id != self && (ship.PosLane == inLane || ship.TicketLane == inLane)) count++;
        return count;
    }

    /// <summary>
    /// Rebuilds traffic from stored plans. Nulls are dropped, and for a duplicated player id only
    /// the first plan in player order is kept. In stationless layouts, plans that
    /// FlightPlan.Problem rejects are dropped. Bookings are re-derived from each plan, and
    /// milestones earlier than the tick are skipped, while those at exactly the tick are handled by
    /// the next Advance. No plan counts as changed.
    /// </summary>
    public static SpaceTraffic FromPlans(SpaceLayout layout, IEnumerable<FlightPlan> plans, uint tick)
    {
        var traffic = new SpaceTraffic(layout);
        foreach (var plan in plans.Where(p => p != null).OrderBy(p => p.PlayerId))
        {
            if (traffic._ships.ContainsKey(plan.PlayerId)) continue;
            if (!layout.HasStation && FlightPlan.Problem(plan.Start, plan.End, plan.Lane, plan.Slot, plan.Target, plan.Legs, layout, plan.Kind) is not null) continue;
            var ship = new Ship(plan.PlayerId, plan.Kind) { Plan = plan };
            traffic._ships[plan.PlayerId] = ship;
            traffic.Books(ship, tick);
            ship.Marks = MarksOf(plan);
            while (ship.Cursor < ship.Marks.Length && ship.Marks[ship.Cursor].Tick < tick) ship.Cursor++;
            traffic.Schedule(ship);
        }
        return traffic;
    }

    /// <summary>
    /// Recreates the lane bookings a stored plan implies: an overflow wait, a held queue position,
    /// or an entry or climb-out ticket. It is used only when rebuilding from plans.
    /// </summary>
    private void Books(Ship s, long now)
    {
        var plan = s.Plan;
        if (IsOverflow(plan, _layout))
        {
            s.Overflow = true;
            s.OverflowTick = plan.StartTick;
            s.Family = FamilyOfLane(plan.Lane, s.Size);
            _overflow.Add((s.OverflowTick, s.Id));
            return;
        }
        var lane = SpaceLayout.LaneOf(plan.Lane);
        if (lane.Kind == LaneKind.In)
        {
            // A slot is held while the ship is still approaching, or while docking before its
            // release tick. When two plans claim the same slot, only the first to be booked gets
            // it.
            bool holds = plan.Slot < SpaceLayout.PositionsOf(plan.Lane)
                && (plan.End == PlanEnd.Holding
                    || (plan.End == PlanEnd.Docked && ReleaseTick(plan) is long release && now <= release));
            if (holds && _lanes.HolderOf(plan.Lane, plan.Slot) == 0)
            {
                _lanes.Reserve(plan.Lane, plan.Slot, s.Id);
                s.PosLane = plan.Lane;
                s.PosIndex = plan.Slot;
            }
            // The entry ticket is the end of the docking plan's last Descend leg.
            int entry = EntryLeg(plan);
            if (entry >= 0) Ticket(s, plan.Lane, plan.LegEndTick(entry), now);
        }
        else if (lane.Kind == LaneKind.Out)
        {
            // The out-lane ticket starts where the climb after bay-out or collar-out begins.
            int climb = ClimbStartLeg(plan);
            if (climb >= 0) Ticket(s, plan.Lane, plan.LegStartTick(climb), now);
        }
    }

    /// <summary>
    /// Tickets whose whole lifetime ended by now are not booked. A ticket that started earlier but
    /// is still live occupies the lane, yet the ship does not track it, so Release never cancels
    /// it; it simply runs out.
    /// </summary>
    private void Ticket(Ship s, int lane, long at, long now)
    {
        if (at + SpaceLanes.Lifetime(lane, s.Size) <= now) return;
        _lanes.Insert(lane, at, s.Size);
        if (at >= now)
        {
            s.TicketLane = lane;
            s.TicketStart = at;
        }
    }

    /// <summary>
    /// Checks an order against the layout and hull before any state changes. Station orders need a
    /// station, DockAt must name collar 0, 1 or 2, MoveTo needs finite coordinates, Land needs a
    /// planet body and an atmospheric hull, and Jump needs a gate that leads to a known system.
    /// </summary>
    private CommandResult Validate(ShipOrder order, HullKind kind)
    {
        switch (order.Kind)
        {
            case OrderKind.Dock:
            case OrderKind.Undock:
            case OrderKind.Park:
                return _layout.HasStation ? CommandResult.Ok : CommandResult.NoPath;
            case OrderKind.DockAt:
                if (!_layout.HasStation) return CommandResult.NoPath;
                return order.Body >= 0 && order.Body < 3 ? CommandResult.Ok : CommandResult.InvalidArgument;
            case OrderKind.Hold:
                return CommandResult.Ok;
            case OrderKind.MoveTo:
                return double.IsFinite(order.X) && double.IsFinite(order.Z) ? CommandResult.Ok : CommandResult.InvalidArgument;
            case OrderKind.Land:
                return PlanetAt(order.Body) != null && HullCatalog.Get(kind).Atmospheric ? CommandResult.Ok : CommandResult.NoPath;
            case OrderKind.Jump:
                var gate = GateAt(order.Body);
                return gate != null && Leads(gate) ? CommandResult.Ok : CommandResult.NoPath;
            default:
                return CommandResult.InvalidArgument;
        }
    }

    /// <summary>
    /// A gate leads somewhere when its GateTo names a system that StarSystems can find.
    /// </summary>
    private static bool Leads(SpaceGate gate)
    {
        string to = gate.Body.GateTo;
        return to is not null && StarSystems.ById(to) != null;
    }

    /// <summary>
    /// Hulls above Medium have empty collar entry tables in LaneTimes, so their Dock and DockAt
    /// orders are turned into Park.
    /// </summary>
    internal static ShipOrder Effective(ShipOrder order, HullSize hullSize) =>
        (hullSize > HullSize.Medium && (order.Kind is OrderKind.Dock or OrderKind.DockAt)) ? ShipOrder.Park : order;

    /// <summary>
    /// Decides what happens to an order right now. The checks run in a fixed order: busy, window
    /// deferral, no-op, hub room, spacing, execute. cap enables the spacing check. counts marks a
    /// player order, which updates LastApplied and disarms the automatic dock. With LastApplied 100
    /// and an order at tick 102, the order becomes pending and is due at 105.
    /// </summary>
    private CommandResult Receive(Ship s, Tagged order, long now, bool cap, bool counts)
    {
        var state = StateOf(s.Plan, now);
        if (state is ShipState.Landing or ShipState.Transiting) return CommandResult.Busy;
        var effective = Effective(order.Order, s.Size);
        // Only the latest order waits on a window. An Undock during a window clears it and still
        // reports Ok.
        if (state is ShipState.Undocking or ShipState.Docking or ShipState.Arriving)
        {
            s.Next = effective.Kind != OrderKind.Undock ? order : null;
            s.Pending = null;
            return CommandResult.Ok;
        }
        if (IsNoOp(s, state, effective))
        {
            if (counts && effective.Kind != OrderKind.Undock) s.AutoDock = false;
            s.Next = s.Pending = null;
            return CommandResult.Ok;
        }
        // A player order that cannot enter the hub is simply refused. An automatic one, such as a
        // resumed continuation, instead moves the ship to a clear hold point.
        if (EntersHub(s, state, effective) && !HubRoom(s.Id))
        {
            if (!counts) MoveClear(s, now);
            return CommandResult.HangarFull;
        }
        if (cap && now - s.LastApplied < Spacing)
        {
            if (counts) s.AutoDock = false;
            s.Pending = order;
            s.PendingDue = s.LastApplied + Spacing;
            s.Next = null;
            return CommandResult.Ok;
        }
        // All deferred work is dropped when an order is applied, so the new plan alone decides
        // what happens next.
        s.Next = s.Pending = null;
        s.Continue = null;
        bool freed = Execute(s, effective, now, _lanes, true);
        s.PlanTag = order.Tag;
        if (counts) s.LastApplied = now;
        // Promote runs after the new plan is set, so a position this ship just gave up can go to
        // an overflow ship in the same call.
        if (freed) Promote(now);
        return CommandResult.Ok;
    }

    /// <summary>
    /// Reports whether an order would leave the ship where it already is or where it is already
    /// headed. The lane is only considered while approaching or queued, so a ship merely cruising
    /// past a station lane is not counted as already in line.
    /// </summary>
    private static bool IsNoOp(Ship s, ShipState st, ShipOrder o)
    {
        var lane = (st is ShipState.Approaching or ShipState.Queued) ? SpaceLayout.LaneOf(s.Plan.Lane) : LaneRef.None;
        bool docked = st is ShipState.Docked or ShipState.Berthed;
        switch (o.Kind)
        {
            case OrderKind.Dock:
                return docked || lane.Part == StationPart.Collar || (s.Overflow && s.Family == DockFamily);
            case OrderKind.DockAt:
                return (st == ShipState.Berthed && SpaceLayout.LaneOf(s.Plan.Lane).Index == o.Body)
                    || (lane.Part == StationPart.Collar && lane.Index == o.Body)
                    || (s.Overflow && s.Family == (byte)o.Body);
            case OrderKind.Park:
                return st == ShipState.Docked || lane.Part == StationPart.Hub || (s.Overflow && s.Family == ParkFamily);
            case OrderKind.Hold:
                return docked || (st == ShipState.Holding && !s.Overflow && !s.Continue.HasValue);
            case OrderKind.Undock:
                return !docked;
            default:
                return false;
        }
    }

    /// <summary>
    /// Parking means entering a hub, except for a ship already waiting in a hub bay, which Execute
    /// keeps in place.
    /// </summary>
    private static bool EntersHub(Ship s, ShipState st, ShipOrder o) =>
        o.Kind == OrderKind.Park && (st != ShipState.WaitingToUndock || s.Plan.Feeder != StationPart.Hub);

    /// <summary>
    /// Null hook means room.
    /// </summary>
    private bool HubRoom(int playerId) => HubHasRoom?.Invoke(playerId) ?? true;

    /// <summary>
    /// Applies a deferred or automatic order with spacing off; any refusal is reported as an
    /// OrderDropped event carrying the result and the order's tag.
    /// </summary>
    private CommandResult Later(Ship s, Tagged order, long t, Action<TrafficEvent> onEvent, bool counts)
    {
        var result = Receive(s, order, t, false, counts);
        if (result != CommandResult.Ok) Emit(onEvent, new TrafficEvent((uint)t, s.Id, TrafficEventKind.OrderDropped, -1, result, order.Tag));
        return result;
    }

    /// <summary>
    /// Replaces the ship's plan with one that carries out the order, starting from its state at
    /// now. Overflow ships given a station order are re-planned from motion but keep their original
    /// overflow tick, so they keep their turn. The return value is true only when the final Release
    /// freed a queue position. The docked, berthed and bay-wait branches return false.
    /// </summary>
    private bool Execute(Ship s, ShipOrder o, long now, SpaceLanes lanes, bool live)
    {
        var state = StateOf(s.Plan, now);
        bool toStation = IsStationOrder(o);
        if (s.Overflow && toStation)
        {
            long since = s.OverflowTick;
            Release(s, lanes, now, live);
            DockFromMotion(s, now, lanes, live, FamilyOf(o), since);
            return false;
        }
        switch (state)
        {
            case ShipState.Docked:
                Undock(s, o, now, lanes, live, false, -1);
                return false;
            case ShipState.Berthed:
                FromBerth(s, o, now, lanes, live, false);
                return false;
            case ShipState.WaitingToUndock:
            {
                bool atCollar = s.Plan.Feeder == StationPart.Collar;
                int index = SpaceLayout.LaneOf(s.Plan.Lane).Index;
                // At a collar, Dock, Hold or DockAt for that same collar keeps the ship berthed;
                // in a hub bay, Dock, Hold and Park keep it docked. Its ticket is cancelled and a
                // leg-less plan replaces the wait.
                bool stay = atCollar
                    ? (o.Kind is OrderKind.Dock or OrderKind.Hold) || (o.Kind == OrderKind.DockAt && o.Body == index)
                    : (o.Kind is OrderKind.Dock or OrderKind.Hold or OrderKind.Park);
                if (stay)
                {
                    Release(s, lanes, now, live);
                    SetPlan(s, atCollar ? BerthedPlan(s, now, _layout.Collars[index]) : DockedPlan(s, now, _layout.Hubs[index].BerthOut), live, false, false);
                }
                else if (atCollar)
                {
                    // An existing ticket makes Undock reuse that out-lane and start tick instead
                    // of booking a new one.
                    FromBerth(s, o, now, lanes, live, s.TicketLane >= 0);
                }
                else
                {
                    Undock(s, o, now, lanes, live, s.TicketLane >= 0, -1);
                }
                return false;
            }
        }
        bool freed = Release(s, lanes, now, live);
        if (toStation)
        {
            DockFromMotion(s, now, lanes, live, FamilyOf(o), null);
        }
        else
        {
            // Plans from the current position, velocity and heading; a partial plan returns the
            // rest of the order as a continuation for HeldEnd to resume.
            var (at, velocity, heading) = Motion(s, now);
            var (plan, next) = Fit(s, now, () => FlightPlanner.FromMotion(at, velocity, heading), b => Compose(b, o, s.Id, live), o, Goal(o, s.Id, at), live, 255, 255);
            SetPlan(s, plan, live, false, false);
            s.Continue = next;
        }
        return freed;
    }

    private static bool IsStationOrder(ShipOrder o) => o.Kind is OrderKind.Dock or OrderKind.DockAt or OrderKind.Park;

    /// <summary>
    /// Maps a station order to the family of lanes it may queue in.
    /// </summary>
    private static byte FamilyOf(ShipOrder o)
    {
        switch (o.Kind)
        {
            case OrderKind.DockAt:
                return (byte)o.Body;
            case OrderKind.Park:
                return ParkFamily;
            default:
                return DockFamily;
        }
    }

    /// <summary>
    /// Recovers the family from a stored plan's lane. An in-lane at a collar gives that collar's
    /// index. An overflow lane is used as the family value itself. Anything else gives Park or Dock
    /// by hull size.
    /// </summary>
    private static byte FamilyOfLane(byte lane, HullSize hullSize)
    {
        var laneRef = SpaceLayout.LaneOf(lane);
        if (laneRef.Kind == LaneKind.In && laneRef.Part == StationPart.Collar) return (byte)laneRef.Index;
        if (laneRef.Kind == LaneKind.Overflow) return lane;
        return hullSize > HullSize.Medium ? ParkFamily : DockFamily;
    }

    /// <summary>
    /// A berthed ship always leaves by its own collar, whose index comes from the plan's lane.
    /// </summary>
    private void FromBerth(Ship s, ShipOrder o, long now, SpaceLanes lanes, bool live, bool keep)
    {
        var lane = SpaceLayout.LaneOf(s.Plan.Lane);
        if (lane.Index < 0) throw new InvalidOperationException($"ship {s.Id}: berthed with lane {s.Plan.Lane}");
        Undock(s, o, now, lanes, live, keep, lane.Index);
    }

    /// <summary>
    /// Tries each of the three stations in turn, or only the berth's own collar, and keeps the
    /// undock plan that finishes earliest; ties go to the lowest index. The wait in the bay is the
    /// gap before the earliest out-lane slot: with now 100, a run of 30 and the earliest start at
    /// 140, the ship waits 10 ticks. For DockAt from a hub, the cruise to the target collar queue
    /// is added, with 1000000 ticks standing in for no route.
    /// </summary>
    private void Undock(Ship s, ShipOrder o, long now, SpaceLanes lanes, bool live, bool keep, int fromCollar)
    {
        FlightPlan best = null;
        ShipOrder? bestNext = null;
        int bestLane = -1;
        long bestStart = 0;
        long bestDone = 0;
        bool toStation = IsStationOrder(o);
        for (int i = 0; i < 3; i++)
        {
            if (fromCollar >= 0 && i != fromCollar) continue;
            var collar = fromCollar >= 0 ? _layout.Collars[i] : null;
            var hub = _layout.Hubs[i];
            int outLane = collar?.OutLane ?? hub.OutLane;
            if (keep && outLane != s.TicketLane) continue;
            int run = collar != null ? FlightPlanner.OutRunTicks(collar, s.Size) : FlightPlanner.OutRunTicks(hub);
            long start = keep ? s.TicketStart : lanes.Earliest(outLane, now + run, now, s.Size);
            int wait = (int)Math.Max(0L, start - run - now);
            var top = collar?.Climb ?? hub.Climb;
            var (plan, next) = Fit(s, now,
                () => collar != null ? FlightPlanner.UndockFromCollar(collar, s.Size, wait) : FlightPlanner.UndockFromHub(hub, wait),
                b => Compose(b, o, s.Id, live), o, Goal(o, s.Id, top), live, (byte)outLane, 255);
            long done = plan.EndTick;
            if (toStation && o.Kind == OrderKind.DockAt && fromCollar < 0)
            {
                var target = _layout.Collars[o.Body];
                int position = Math.Max(0, lanes.LowestFree(target.InLane));
                int cruise = FlightPlanner.CruiseTicks(_layout, top, target.QueueFor(s.Size, position), 0, 0);
                done += cruise >= 0 ? cruise : 1000000;
            }
            if (best == null || done < bestDone)
            {
                best = plan;
                bestNext = next;
                bestLane = outLane;
                bestStart = start;
                bestDone = done;
            }
        }
        if (best == null) throw new InvalidOperationException($"ship {s.Id}: no out-lane to undock by");
        // The ticket is booked only for the chosen lane. It must start exactly where the probe
        // found the earliest slot, otherwise the plan's wait would not line up with the lane.
        if (!keep)
        {
            int run = fromCollar >= 0
                ? FlightPlanner.OutRunTicks(_layout.Collars[fromCollar], s.Size)
                : FlightPlanner.OutRunTicks(_layout.Hubs[SpaceLayout.LaneOf((byte)bestLane).Index]);
            long taken = lanes.Take(bestLane, now + run, now, s.Size);
            if (taken != bestStart) throw new InvalidOperationException($"ship {s.Id}: out-lane {bestLane} gave {taken}, not {bestStart}");
            s.TicketLane = bestLane;
            s.TicketStart = taken;
        }
        SetPlan(s, best, live, false, false);
        // Compose adds no legs for station orders, so the undock plan ends at the top of the climb
        // and the station order continues from there through HeldEnd.
        s.Continue = bestNext ?? (toStation ? o : default(ShipOrder?));
    }

    /// <summary>
    /// Sends a moving ship to the lowest free queue position of each lane in the family. It keeps
    /// the one with the earliest predicted docking tick, where predicted lane entry plus
    /// entry-to-docked ticks decides and ties go to the earlier lane. If no lane has a free
    /// position, the ship holds at its overflow point and waits for Promote.
    /// </summary>
    private void DockFromMotion(Ship s, long now, SpaceLanes lanes, bool live, byte family, long? since = null)
    {
        var (at, velocity, heading) = Motion(s, now);
        FlightPlan best = null;
        ShipOrder? bestNext = null;
        int bestLane = -1;
        int bestPosition = -1;
        long bestEntry = 0;
        var order = family switch
        {
            ParkFamily => ShipOrder.Park,
            DockFamily => ShipOrder.Dock,
            _ => ShipOrder.DockAt(family),
        };
        foreach (int lane in LanesOf(family))
        {
            int position = lanes.LowestFree(lane);
            if (position < 0) continue;
            var goal = QueuePoint(lane, s.Size, position);
            var (plan, next) = Fit(s, now, () => FlightPlanner.FromMotion(at, velocity, heading), b =>
            {
                Cruise(b, goal, 0, live);
                return (PlanEnd.Holding, _station);
            }, order, goal, live, (byte)lane, (byte)position);
            long entry = PredictEntry(lanes, lane, position, plan.EndTick, now, s.Id, s.Size) + _times.FromEntry(s.Size, lane);
            if (best == null || entry < bestEntry)
            {
                best = plan;
                bestNext = next;
                bestLane = lane;
                bestPosition = position;
                bestEntry = entry;
            }
        }
        if (best != null)
        {
            // The position is reserved only when the ship reaches the queue in one plan. A partial
            // plan leaves the rest as a continuation, and the position is chosen again when it
            // resumes.
            if (!bestNext.HasValue)
            {
                lanes.Reserve(bestLane, bestPosition, s.Id);
                s.PosLane = bestLane;
                s.PosIndex = bestPosition;
            }
            SetPlan(s, best, live, false, false);
            s.Continue = bestNext;
            return;
        }
        // The first overflow tick is kept across re-plans, so a waiting ship keeps its place in
        // the ordered set.
        s.Overflow = true;
        s.OverflowTick = since ?? now;
        s.Family = family;
        // Estimates never enter the shared overflow set.
        if (live) _overflow.Add((s.OverflowTick, s.Id));
        var ring = _layout.OverflowPoint(s.Id);
        // The hold plan stores the family in its lane byte, which is how FamilyOfLane recovers it
        // when rebuilding from plans.
        var (holdPlan, holdNext) = Fit(s, now, () => FlightPlanner.FromMotion(at, velocity, heading), b =>
        {
            Cruise(b, ring, 0, live);
            return (PlanEnd.Holding, _station);
        }, order, ring, live, family, 255);
        SetPlan(s, holdPlan, live, false, false);
        s.Continue = holdNext;
    }

    /// <summary>
    /// Dock family covers the three collar in-lanes 0 to 2, Park family the hub in-lanes 3 to 5,
    /// and any other value is itself the one lane.
    /// </summary>
    private static IEnumerable<int> LanesOf(byte family) => family switch
    {
        DockFamily => new[] { 0, 1, 2 },
        ParkFamily => new[] { 3, 4, 5 },
        _ => new int[] { family },
    };

    /// <summary>
    /// True when any lane of the family has a free queue position.
    /// </summary>
    private static bool FamilyHasRoom(byte family, SpaceLanes lanes)
    {
        foreach (int lane in LanesOf(family))
            if (lanes.LowestFree(lane) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Collar queue points depend on hull size; hub queue points do not.
    /// </summary>
    private Vec3d QueuePoint(int lane, HullSize hullSize, int position)
    {
        var laneRef = SpaceLayout.LaneOf((byte)lane);
        return laneRef.Part == StationPart.Collar
            ? _layout.Collars[laneRef.Index].QueueFor(hullSize, position)
            : _layout.Hubs[laneRef.Index].Queue[position];
    }

    /// <summary>
    /// Predicts the tick this ship will enter the lane. Ahead of it are other ships holding a
    /// position that are still approaching, with no ticket and a holding plan, and that reach their
    /// queue point no later than this ship does. Equal arrivals go to the lower id. For example,
    /// another ship reaching at 200 is ahead of this one arriving at 210. Their entry ticks, sorted
    /// by arrival, are passed to the lane so it can place this ship after them.
    /// </summary>
    private long PredictEntry(SpaceLanes lanes, int inLane, int position, long arrival, long now, int self, HullSize hullSize)
    {
        List<(long Arrival, int Id, long Entry, HullSize Size)> ahead = null;
        for (int i = 0; i < lanes.Positions(inLane); i++)
        {
            int holder = lanes.HolderOf(inLane, i);
            if (holder == 0 || holder == self || !_ships.TryGetValue(holder, out var other)) continue;
            if (!(other.TicketLane < 0 && other.Plan.Slot != 255) || other.Plan.End != PlanEnd.Holding) continue;
            // A ship already at its queue point counts as reaching it now.
            long reach = Math.Max((long)other.Plan.EndTick, now);
            if (reach > arrival || (reach == arrival && holder > self)) continue;
            ahead ??= new List<(long Arrival, int Id, long Entry, HullSize Size)>();
            ahead.Add((reach, holder, reach + _times.ToEntry(other.Size, inLane, i), other.Size));
        }
        long entry = arrival + _times.ToEntry(hullSize, inLane, position);
        if (ahead == null) return lanes.Earliest(inLane, entry, now, hullSize);
        ahead.Sort();
        var earlier = new (long, HullSize)[ahead.Count];
        for (int i = 0; i < earlier.Length; i++) earlier[i] = (ahead[i].Entry, ahead[i].Size);
        return lanes.EarliestAfter(inLane, entry, now, hullSize, earlier);
    }

    /// <summary>
    /// Appends the legs that carry out an order to the builder, and returns how the plan ends and
    /// which body it targets. Station orders add nothing here, because their approach is planned
    /// separately by DockFromMotion.
    /// </summary>
    private (PlanEnd, byte) Compose(FlightPlanBuilder b, ShipOrder order, int playerId, bool live)
    {
        switch (order.Kind)
        {
            case OrderKind.Land:
            {
                var planet = PlanetAt(order.Body) ?? throw new InvalidOperationException($"body {order.Body} is not a landable planet");
                var column = planet.Column(playerId);
                Cruise(b, column.Top, 0, live);
                FlightPlanner.Land(b, column);
                return (PlanEnd.Departing, (byte)planet.Index);
            }
            case OrderKind.Jump:
            {
                var gate = GateAt(order.Body) ?? throw new InvalidOperationException($"body {order.Body} is not a gate");
                if (!FlightPlanner.Transit(b, _layout, gate, out var route)) throw new InvalidOperationException("no route to " + gate.Body.Id);
                CountRoute(route, live);
                return (PlanEnd.Departing, (byte)gate.Index);
            }
            case OrderKind.MoveTo:
            {
                if (!_layout.TryTarget(order.X, order.Z, out var target, out _)) throw new InvalidOperationException("a MoveTo that is not finite");
                Cruise(b, target, 0, live);
                return (PlanEnd.Holding, 255);
            }
            case OrderKind.Undock:
            case OrderKind.Hold:
                HoldHere(b, live);
                return (PlanEnd.Holding, 255);
            case OrderKind.Dock:
            case OrderKind.Park:
            case OrderKind.DockAt:
                return (PlanEnd.Holding, 255);
            default:
                throw new InvalidOperationException($"{order.Kind} is not planned here");
        }
    }

    /// <summary>
    /// Brakes to a stop if moving. If the layout moves the stopping point to a valid target, the
    /// ship then cruises there.
    /// </summary>
    private void HoldHere(FlightPlanBuilder b, bool live)
    {
        if (b.Speed > 0) b.Brake(2500.0, FlightPlanner.BrakeRoom(_layout, b.Position, b.Direction, 0));
        var at = b.Position;
        if (_layout.TryTarget(at.X, at.Z, out var target, out bool moved) && moved) Cruise(b, target, 0, live);
    }

    /// <summary>
    /// Gives up any bookings and flies to the nearest clear hold point as a MoveTo. It throws when
    /// none exists within ClearHoldReach.
    /// </summary>
    private void MoveClear(Ship s, long now)
    {
        var (at, velocity, heading) = Motion(s, now);
        if (ClearHold(at.X, at.Z, s.Size) is not Vec3d goal) throw new InvalidOperationException($"ship {s.Id}: nowhere clear to hold near {at}");
        Release(s, _lanes, now, true);
        var order = ShipOrder.MoveTo(goal.X, goal.Z);
        var (plan, next) = Fit(s, now, () => FlightPlanner.FromMotion(at, velocity, heading), b =>
        {
            Cruise(b, goal, 0, true);
            return (PlanEnd.Holding, 255);
        }, order, goal, true, 255, 255);
        SetPlan(s, plan, true, false, false);
        s.Continue = next;
    }

    private void Cruise(FlightPlanBuilder b, Vec3d goal, int endSpeed, bool live)
    {
        // A failed route throws; a fallback route is accepted and, on live plans, counted.
        if (!FlightPlanner.CruiseTo(b, _layout, goal, endSpeed, 0, out var route)) throw new InvalidOperationException($"no route from {b.Position} to {goal}");
        CountRoute(route, live);
    }

    private void CountRoute(SpaceRoute route, bool live)
    {
        if (live && route.Status == RouteStatus.Fallback) RouteFallbacks++;
    }

    /// <summary>
    /// The point fallback routing in Fit heads toward: the planet column top, the gate front, or
    /// the MoveTo target; otherwise the starting point.
    /// </summary>
    private Vec3d Goal(ShipOrder order, int playerId, Vec3d from)
    {
        if (order.Kind == OrderKind.Land && PlanetAt(order.Body) is SpacePlanet planet) return planet.Column(playerId).Top;
        if (order.Kind == OrderKind.Jump && GateAt(order.Body) is SpaceGate gate) return gate.Front;
        if (order.Kind == OrderKind.MoveTo && _layout.TryTarget(order.X, order.Z, out var target, out _)) return target;
        return from;
    }

    /// <summary>
    /// Builds a plan for the order, falling back when the full plan does not fit. First it tries to
    /// build the whole plan. Failing that, it brakes in place, if moving, and returns the order to
    /// resume later. Failing that, it cruises toward route points to the goal, trying the farthest
    /// first. Only an out-lane survives in the fallback plans, so an undock ticket stays tied to
    /// its lane.
    /// </summary>
    private (FlightPlan Plan, ShipOrder? Next) Fit(Ship s, long now, Func<FlightPlanBuilder> start, Func<FlightPlanBuilder, (PlanEnd, byte)> compose, ShipOrder order, Vec3d goal, bool live, byte lane = 255, byte slot = 255)
    {
        var b = start();
        var (end, target) = compose(b);
        var plan = b.TryBuild(s.Id, (uint)now, end, lane, slot, target, s.Kind);
        if (plan != null) return (plan, null);
        byte keepLane = SpaceLayout.LaneOf(lane).Kind == LaneKind.Out ? lane : (byte)255;
        b = start();
        if (b.Speed > 0)
        {
            b.Brake(2500.0, FlightPlanner.BrakeRoom(_layout, b.Position, b.Direction, 0));
            if (!b.Overflow) return (b.Build(s.Id, (uint)now, PlanEnd.Holding, keepLane, 255, 255, s.Kind), order);
        }
        var route = SpaceRouter.Route(_layout, b.Position, goal, 0);
        // Skips the route's start and end points and walks back from the one just before the goal.
        for (int i = route.Points.Count - 2; i >= 1; i--)
        {
            b = start();
            Cruise(b, route.Points[i], 0, live);
            if (!b.Overflow) return (b.Build(s.Id, (uint)now, PlanEnd.Holding, keepLane, 255, 255, s.Kind), order);
        }
        throw new InvalidOperationException($"ship {s.Id}: no plan of at most 16 legs heads for {goal}");
    }

    /// <summary>
    /// Runs when the ship reaches its queue point. It books the lane entry and builds the admission
    /// plan, padding the wait so the final Descend ends exactly on the ticket. For example, at tick
    /// 500 with 40 entry ticks and a ticket at 560, the wait is 20.
    /// </summary>
    private void Arrive(Ship s, long t)
    {
        int laneId = s.PosLane;
        int position = s.PosIndex;
        if (laneId < 0) throw new InvalidOperationException($"ship {s.Id} arrived at a lane holding no position");
        var lane = SpaceLayout.LaneOf((byte)laneId);
        var at = s.Plan.Final;
        double heading = s.Plan.HeadingAt(t);
        int entryTicks = FlightPlanner.EntryTicks(Admission(0).Legs);
        long entry = _lanes.Take(laneId, t + entryTicks, t, s.Size);
        s.TicketLane = laneId;
        s.TicketStart = entry;
        var plan = Admission((int)(entry - entryTicks - t)).Build(s.Id, (uint)t, PlanEnd.Docked, (byte)laneId, (byte)position, _station, s.Kind);
        int entryLeg = EntryLeg(plan);
        if (entryLeg < 0 || plan.LegEndTick(entryLeg) != entry) throw new InvalidOperationException($"ship {s.Id}: the drop does not reach E on its ticket {entry}");
        SetPlan(s, plan, true, false, false);

        // Collar admission depends on hull size and position; hub admission only on position.
        FlightPlanBuilder Admission(int wait) => lane.Part == StationPart.Collar
            ? FlightPlanner.Admit(new FlightPlanBuilder(at, 0.0, heading, default(Vec3d)), _layout.Collars[lane.Index], s.Size, position, wait)
            : FlightPlanner.Admit(new FlightPlanBuilder(at, 0.0, heading, default(Vec3d)), _layout.Hubs[lane.Index], position, wait);
    }

    /// <summary>
    /// Stops whatever the ship is doing and leaves it holding. While landing, or after reaching a
    /// planet, it brakes and ascends back to where the landing began. While gating in, or after
    /// reaching a gate, it brakes clear of that gate. Otherwise it stops where it is. Deferred
    /// orders are dropped.
    /// </summary>
    private void AbortShip(Ship s, long t)
    {
        var plan = s.Plan;
        int count = plan.Legs.Count;
        int leg = LegAtTick(plan, t);
        bool ended = leg >= count;
        var kind = count == 0 ? LegKind.Wait : plan.Legs[Math.Min(leg, count - 1)].Kind;
        double heading = plan.HeadingAt(t);
        bool freed = Release(s, _lanes, t, true);
        s.Next = null;
        s.Continue = null;
        FlightPlanBuilder b;
        if (kind == LegKind.Land && (!ended || plan.End == PlanEnd.Departing))
        {
            var surfaceStart = plan.LegStart(FirstLeg(plan, LegKind.Land));
            Vec3d at, velocity;
            // Mid-landing the ship starts from its sampled motion; after the landing completed it
            // starts at rest at the plan's final point.
            if (!ended)
            {
                (at, velocity, _) = Motion(s, t);
            }
            else
            {
                at = plan.Final;
                velocity = Vec3d.Zero;
            }
            b = new FlightPlanBuilder(at, velocity.Length, heading, velocity);
            if (b.Speed > 0) b.Brake(1250.0, double.PositiveInfinity);
            // The ascent is skipped when the ship is already within 0.05 of the landing start.
            if ((surfaceStart - b.Position).Length >= 0.05) b.PlanetTransition(LegKind.Ascend, surfaceStart);
        }
        else if (kind == LegKind.GateIn && (!ended || plan.End == PlanEnd.Departing))
        {
            Vec3d at, velocity;
            // After a completed gate-in, the velocity is rebuilt from the last leg's direction
            // scaled to its end speed.
            if (ended)
            {
                var last = plan.Legs[count - 1];
                var direction = last.End - plan.LegStart(count - 1);
                at = plan.Final;
                velocity = direction.Length > 0.0 ? direction / direction.Length * last.EndSpeed : Vec3d.Zero;
            }
            else
            {
                (at, velocity, _) = Motion(s, t);
            }
            b = new FlightPlanBuilder(at, velocity.Length, heading, velocity);
            // Brake room is measured while ignoring the gate the ship was heading into.
            int ignore = SpaceRouter.IgnoreMask(GateAt(plan.Target));
            if (b.Speed > 0) b.Brake(2500.0, FlightPlanner.BrakeRoom(_layout, b.Position, b.Direction, ignore));
        }
        else
        {
            var (at, velocity, motionHeading) = Motion(s, t);
            b = FlightPlanner.FromMotion(at, velocity, motionHeading);
            HoldHere(b, true);
        }
        SetPlan(s, b.Build(s.Id, (uint)t, PlanEnd.Holding, 255, 255, 255, s.Kind), true, false, false);
        if (freed) Promote(t);
    }

    /// <summary>
    /// Gives up every booking the ship holds. Its queue position is released and its ticket
    /// cancelled, and it leaves overflow, though only a live call touches the shared overflow set.
    /// Returns true only when a queue position was freed.
    /// </summary>
    private bool Release(Ship s, SpaceLanes lanes, long now, bool live)
    {
        bool freed = false;
        if (s.PosLane >= 0)
        {
            lanes.Release(s.PosLane, s.PosIndex, s.Id);
            s.PosLane = s.PosIndex = -1;
            freed = true;
        }
        if (s.TicketLane >= 0)
        {
            lanes.Cancel(s.TicketLane, s.TicketStart, now);
            s.TicketLane = -1;
        }
        if (s.Overflow)
        {
            s.Overflow = false;
            if (live) _overflow.Remove((s.OverflowTick, s.Id));
        }
        return freed;
    }

    /// <summary>
    /// Gives freed lane room to overflow ships, earliest waiting first. Entries for removed ships,
    /// or ships no longer in overflow, are pruned. Room is rechecked for each entry, so one
    /// promotion can use the room a later entry would have needed. Park-family ships with no hub
    /// room are moved clear and told by a HangarFull notice.
    /// </summary>
    private void Promote(long now)
    {
        if (_overflow.Count == 0) return;
        foreach (var entry in _overflow.ToArray())
        {
            if (!_ships.TryGetValue(entry.Id, out var ship) || !ship.Overflow)
            {
                _overflow.Remove(entry);
                continue;
            }
            if (!FamilyHasRoom(ship.Family, _lanes)) continue;
            _overflow.Remove(entry);
            // The flag is cleared before re-planning, so DockFromMotion treats the ship as a fresh
            // approach while still passing its original overflow tick.
            ship.Overflow = false;
            try
            {
                if (ship.Family == ParkFamily && !HubRoom(ship.Id))
                {
                    MoveClear(ship, now);
                    _notices.Add(new TrafficEvent((uint)now, ship.Id, TrafficEventKind.OrderDropped, -1, CommandResult.HangarFull, ship.PlanTag));
                    continue;
                }
                DockFromMotion(ship, now, _lanes, true, ship.Family, ship.OverflowTick);
            }
            catch (Exception ex)
            {
                QuarantineShip(ship, now, ex);
            }
        }
    }

    /// <summary>
    /// Handles everything due for one ship at tick t: spacing-pending orders whose time has come,
    /// and milestones at or before t, one at a time. It re-reads state after each step because a
    /// handler may replace the plan. More than 65 steps throws, and Advance quarantines the ship.
    /// </summary>
    private void Process(Ship s, long t, Action<TrafficEvent> onEvent)
    {
        for (int step = 0; ; step++)
        {
            if (step > 64) throw new InvalidOperationException($"ship {s.Id}: tick {t} does not settle");
            if (s.Gone) return;
            // A pending order due now is applied before any milestone at the same tick.
            if (s.Pending is Tagged pending && s.PendingDue <= t)
            {
                s.Pending = null;
                Later(s, pending, t, onEvent, true);
            }
            else
            {
                if (s.Cursor >= s.Marks.Length || s.Marks[s.Cursor].Tick > t) return;
                // The cursor advances before handling, so a handler that replaces the plan and
                // resets the cursor is not skipped past.
                Handle(s, s.Marks[s.Cursor++], onEvent);
            }
        }
    }

    /// <summary>
    /// Acts on one milestone of the current plan. Several cases compare Generation before and after
    /// applying an order, and skip their remaining steps when the plan was replaced meanwhile.
    /// </summary>
    private void Handle(Ship s, Milestone m, Action<TrafficEvent> onEvent)
    {
        long t = m.Tick;
        switch (m.Kind)
        {
            // The ship has dropped far enough toward the station to give up its queue position,
            // which may let an overflow ship in.
            case Mark.ReleasePosition:
                if (s.PosLane >= 0)
                {
                    _lanes.Release(s.PosLane, s.PosIndex, s.Id);
                    s.PosLane = s.PosIndex = -1;
                    Promote(t);
                }
                break;
            case Mark.TicketUsed:
                // The ticket was consumed by flying through it; forgetting it keeps Release from
                // cancelling a slot already used.
                s.TicketLane = -1;
                break;
            case Mark.LandStarting:
                Emit(onEvent, new TrafficEvent((uint)t, s.Id, TrafficEventKind.LandStarting, s.Plan.Target, CommandResult.Ok, s.PlanTag));
                break;
            case Mark.GateStarting:
                Emit(onEvent, new TrafficEvent((uint)t, s.Id, TrafficEventKind.GateStarting, s.Plan.Target, CommandResult.Ok, s.PlanTag));
                break;
            case Mark.UndockTop:
            {
                // An order that arrived during undocking is applied at the top of the climb.
                if (s.Next is Tagged queued)
                {
                    s.Next = null;
                    Later(s, queued, t, onEvent, true);
                }
                break;
            }
            case Mark.ArriveEnd:
            {
                // The automatic dock fires only if no queued order was waiting, or the queued one
                // failed. A ship that ends its arrival by ascending from a planet is then moved to
                // a clear hold point off the column. The Held event is sent only when nothing
                // replaced the plan.
                bool autoDock = s.AutoDock;
                s.AutoDock = false;
                int generation = s.Generation;
                if (s.Next is Tagged next)
                {
                    s.Next = null;
                    autoDock &= Later(s, next, t, onEvent, true) != CommandResult.Ok;
                }
                if (autoDock && !s.Gone && s.Generation == generation) Later(s, new Tagged(ShipOrder.Dock, 0), t, onEvent, false);
                if (!s.Gone && s.Generation == generation && s.Plan.Legs[s.Plan.Legs.Count - 1].Kind == LegKind.Ascend) MoveClear(s, t);
                if (!s.Gone && s.Generation == generation) Emit(onEvent, new TrafficEvent((uint)t, s.Id, TrafficEventKind.Held, -1, CommandResult.Ok, s.PlanTag));
                break;
            }
            case Mark.DockedEnd:
            {
                Emit(onEvent, new TrafficEvent((uint)t, s.Id, TrafficEventKind.Docked, _station, CommandResult.Ok, s.PlanTag));
                // The Docked event goes out first; an order that waited on the docking window is
                // applied afterward.
                if (!s.Gone && s.Next is Tagged afterDock)
                {
                    s.Next = null;
                    Later(s, afterDock, t, onEvent, true);
                }
                break;
            }
            case Mark.Arrived:
                // Reaching the queue point turns into the admission plan before the arrival event
                // is sent.
                Arrive(s, t);
                Emit(onEvent, new TrafficEvent((uint)t, s.Id, TrafficEventKind.ArrivedAtLane, _station, CommandResult.Ok, s.PlanTag));
                break;
            case Mark.ReachedPlanet:
            case Mark.ReachedGate:
            {
                int generation = s.Generation;
                var kind = m.Kind == Mark.ReachedGate ? TrafficEventKind.ReachedGate : TrafficEventKind.ReachedPlanet;
                Emit(onEvent, new TrafficEvent((uint)t, s.Id, kind, s.Plan.Target, CommandResult.Ok, s.PlanTag));
                // After the event the ship is taken off its departing plan, unless the handler
                // already replaced or removed it.
                if (!s.Gone && s.Generation == generation) AbortShip(s, t);
                break;
            }
            case Mark.HeldEnd:
            {
                // A continuation carries the plan's tag and is applied as an automatic order, so
                // it does not reset spacing or the automatic dock.
                if (s.Continue is ShipOrder resume)
                {
                    s.Continue = null;
                    Later(s, new Tagged(resume, s.PlanTag), t, onEvent, false);
                }
                else
                {
                    Emit(onEvent, new TrafficEvent((uint)t, s.Id, TrafficEventKind.Held, -1, CommandResult.Ok, s.PlanTag));
                }
                break;
            }
        }
    }

    /// <summary>
    /// Handler exceptions are not caught here; they propagate to the caller.
    /// </summary>
    private void Emit(Action<TrafficEvent> onEvent, TrafficEvent e)
    {
        _emitted++;
        onEvent?.Invoke(e);
    }

    /// <summary>
    /// Installs a plan and rebuilds its milestones from the start. Live calls also pay out owed
    /// Docked events, bump Version, mark the ship changed, count the plan and reschedule it.
    /// Non-live calls, used for estimates, change only the ship object. Silent plans get no
    /// milestones.
    /// </summary>
    private void SetPlan(Ship s, FlightPlan plan, bool live, bool silent = false, bool autoDock = false)
    {
        // Must run before the plan is swapped, while the old milestones are still in place.
        if (live) OweDocked(s, plan.StartTick);
        s.Plan = plan;
        // Generation lets milestone handlers detect that an order they applied replaced the plan.
        s.Generation++;
        s.AutoDock = autoDock;
        s.Marks = silent ? Array.Empty<Milestone>() : MarksOf(plan);
        s.Cursor = 0;
        if (!live) return;
        s.Version++;
        _changed.Add(s.Id);
        PlansMade++;
        Schedule(s);
    }

    /// <summary>
    /// Any DockedEnd milestone of the old plan, not yet handled and due by the new plan's start, is
    /// still reported through the notice buffer, so a Docked event is not lost when a plan is
    /// replaced on its final tick.
    /// </summary>
    private void OweDocked(Ship s, long from)
    {
        for (int i = s.Cursor; i < s.Marks.Length && s.Marks[i].Tick <= from; i++)
            if (s.Marks[i].Kind == Mark.DockedEnd)
                _notices.Add(new TrafficEvent((uint)s.Marks[i].Tick, s.Id, TrafficEventKind.Docked, _station, CommandResult.Ok, s.PlanTag));
    }

    /// <summary>
    /// Queues the ship for its next due tick: the next milestone, or a pending order's due tick if
    /// sooner. An unchanged due tick adds nothing. A change takes a new stamp, which makes older
    /// entries stale. When stale entries push the heap above four per ship plus 1024, for example
    /// 1064 with 10 ships, it is rebuilt from each ship's current due tick and stamp.
    /// </summary>
    private void Schedule(Ship s)
    {
        long due = long.MaxValue;
        if (s.Cursor < s.Marks.Length) due = s.Marks[s.Cursor].Tick;
        if (s.Pending.HasValue) due = Math.Min(due, s.PendingDue);
        if (due == s.Queued) return;
        s.Stamp = ++_stamps;
        s.Queued = due;
        if (due == long.MaxValue) return;
        _heap.Enqueue((s.Id, s.Stamp), (due, s.Id));
        if (_heap.Count > 4 * _ships.Count + 1024)
        {
            _heap.Clear();
            foreach (var ship in _ships.Values)
                if (ship.Queued != long.MaxValue) _heap.Enqueue((ship.Id, ship.Stamp), (ship.Queued, ship.Id));
        }
    }

    /// <summary>
    /// Derives the milestones a plan raises and sorts them by tick. Lane marks come first: the
    /// position release and ticket use. Then come per-leg marks: the first Land and GateIn starts,
    /// and the ends of undock climbs and of Ascend or GateOut runs. Last comes one mark for how the
    /// plan ends.
    /// </summary>
    private static Milestone[] MarksOf(FlightPlan p)
    {
        var marks = new List<Milestone>();
        int count = p.Legs.Count;
        // Only a docking plan that still holds a queue slot releases it partway down.
        if (p.End == PlanEnd.Docked && p.Slot != 255 && ReleaseTick(p) is long release) marks.Add(new Milestone(release, Mark.ReleasePosition));
        int entry = EntryLeg(p);
        if (entry >= 0) marks.Add(new Milestone(p.LegEndTick(entry), Mark.TicketUsed));
        int climb = ClimbStartLeg(p);
        if (climb >= 0) marks.Add(new Milestone(p.LegStartTick(climb), Mark.TicketUsed));
        bool landing = false;
        bool gating = false;
        for (int i = 0; i < count; i++)
        {
            var kind = p.Legs[i].Kind;
            long start = p.LegStartTick(i);
            long end = p.LegEndTick(i);
            if (kind == LegKind.Land && !landing)
            {
                landing = true;
                marks.Add(new Milestone(start, Mark.LandStarting));
            }
            if (kind == LegKind.GateIn && !gating)
            {
                gating = true;
                marks.Add(new Milestone(start, Mark.GateStarting));
            }
            // Only the last leg of a run of same-kind legs raises the run's end mark.
            bool lastOfRun = i + 1 == count || p.Legs[i + 1].Kind != kind;
            if (lastOfRun && kind == LegKind.Climb && IsUndockClimb(p, i)) marks.Add(new Milestone(end, Mark.UndockTop));
            if (lastOfRun && (kind is LegKind.Ascend or LegKind.GateOut)) marks.Add(new Milestone(end, Mark.ArriveEnd));
        }
        long endTick = p.EndTick;
        var lastKind = count > 0 ? p.Legs[count - 1].Kind : LegKind.Wait;
        switch (p.End)
        {
            case PlanEnd.Docked:
                // A leg-less docked plan is already at rest and raises no Docked event.
                if (count > 0) marks.Add(new Milestone(endTick, Mark.DockedEnd));
                break;
            case PlanEnd.Departing:
                marks.Add(new Milestone(endTick, lastKind switch
                {
                    LegKind.GateIn => Mark.ReachedGate,
                    LegKind.Land => Mark.ReachedPlanet,
                    _ => Mark.HeldEnd,
                }));
                break;
            default:
                // Plans ending in Ascend or GateOut already raised ArriveEnd at that tick. A
                // holding plan with a slot arrives at its queue point; any other holding plan just
                // holds.
                if (lastKind is not (LegKind.Ascend or LegKind.GateOut))
                    marks.Add(new Milestone(endTick, p.Slot != 255 ? Mark.Arrived : Mark.HeldEnd));
                break;
        }
        // The sort is stable, so marks on the same tick keep the order they were added in, with
        // lane marks before leg marks and the end mark last.
        return marks.OrderBy(mark => mark.Tick).ToArray();
    }

    /// <summary>
    /// Returns the first tick, from the start of the first Dip or Glide leg, at which the ship has
    /// dropped at least 800 below that leg's start for a hub lane, or 400 for a collar lane. For
    /// example, a collar plan whose dip starts at Y 5000 releases once Y reaches 4600. It scans
    /// tick by tick and returns the plan's end if the drop never occurs.
    /// </summary>
    private static long? ReleaseTick(FlightPlan p)
    {
        int first = -1;
        for (int i = 0; i < p.Legs.Count && first < 0; i++)
            if (p.Legs[i].Kind is LegKind.Dip or LegKind.Glide) first = i;
        if (first < 0) return null;
        double drop = SpaceLayout.LaneOf(p.Lane).Part == StationPart.Hub ? 800.0 : 400.0;
        double below = p.LegStart(first).Y - drop + 1e-6;
        for (long tick = p.LegStartTick(first); tick <= p.EndTick; tick++)
            if (p.At(tick).Position.Y <= below) return tick;
        return p.EndTick;
    }

    /// <summary>
    /// The last Descend leg of a docking plan, which ends at the lane entry; -1 for any other plan.
    /// </summary>
    private static int EntryLeg(FlightPlan p)
    {
        if (p.End != PlanEnd.Docked) return -1;
        for (int i = p.Legs.Count - 1; i >= 0; i--)
            if (p.Legs[i].Kind == LegKind.Descend) return i;
        return -1;
    }

    /// <summary>
    /// The first Climb leg that directly follows a bay-out or collar-out leg, where the out-lane
    /// ticket starts.
    /// </summary>
    private static int ClimbStartLeg(FlightPlan p)
    {
        for (int i = 1; i < p.Legs.Count; i++)
            if (p.Legs[i].Kind == LegKind.Climb && (p.Legs[i - 1].Kind is LegKind.BayOut or LegKind.CollarOut)) return i;
        return -1;
    }

    /// <summary>
    /// Derives the ship's state at a tick purely from its plan. A Wait leg takes the state of the
    /// next moving leg. Ended plans take their end state. Before its start, a plan that begins by
    /// leaving a bay or collar is already waiting to undock.
    /// </summary>
    public static ShipState StateOf(FlightPlan plan, long tick)
    {
        int count = plan.Legs.Count;
        if (count > 0 && tick < plan.StartTick)
        {
            int first = NextMoving(plan, 0);
            // Otherwise a future start is read as being in the first leg.
            if (first >= 0 && (plan.Legs[first].Kind is LegKind.BayOut or LegKind.CollarOut)) return ShipState.WaitingToUndock;
        }
        int leg = LegAtTick(plan, tick);
        if (leg >= count) return EndState(plan);
        switch (plan.Legs[leg].Kind)
        {
            case LegKind.Wait:
            {
                int next = NextMoving(plan, leg);
                if (next < 0) return EndState(plan);
                return plan.Legs[next].Kind switch
                {
                    LegKind.BayOut or LegKind.CollarOut => ShipState.WaitingToUndock,
                    LegKind.Dip or LegKind.Glide => ShipState.Queued,
                    LegKind.Descend => plan.End == PlanEnd.Docked ? ShipState.Queued : Approach(plan),
                    LegKind.BayIn or LegKind.CollarIn => ShipState.Docking,
                    LegKind.Cruise or LegKind.Brake or LegKind.Climb => Approach(plan),
                    _ => ShipState.Cruising,
                };
            }
            case LegKind.BayOut:
            case LegKind.CollarOut:
                return ShipState.Undocking;
            case LegKind.Climb:
                return IsUndockClimb(plan, leg) ? ShipState.Undocking : Approach(plan);
            case LegKind.Cruise:
            case LegKind.Brake:
                return Approach(plan);
            case LegKind.Dip:
            case LegKind.Glide:
                return ShipState.Queued;
            case LegKind.Descend:
                return plan.End == PlanEnd.Docked ? ShipState.Docking : Approach(plan);
            case LegKind.BayIn:
            case LegKind.CollarIn:
                return ShipState.Docking;
            case LegKind.Land:
                return ShipState.Landing;
            case LegKind.GateIn:
                return ShipState.Transiting;
            case LegKind.Ascend:
            case LegKind.GateOut:
                return ShipState.Arriving;
            default:
                return ShipState.Cruising;
        }
    }

    /// <summary>
    /// Cruising toward an assigned queue slot is approaching; any other flight is cruising.
    /// </summary>
    private static ShipState Approach(FlightPlan p) =>
        p.Slot != 255 && p.End == PlanEnd.Holding ? ShipState.Approaching : ShipState.Cruising;

    private static ShipState EndState(FlightPlan p)
    {
        switch (p.End)
        {
            case PlanEnd.Docked:
            {
                var lane = SpaceLayout.LaneOf(p.Lane);
                return lane.Kind == LaneKind.In && lane.Part == StationPart.Collar ? ShipState.Berthed : ShipState.Docked;
            }
            case PlanEnd.Departing:
                // A departing plan that ends in a gate is transiting, otherwise landing, including
                // a departing plan with no legs.
                return p.Legs.Count > 0 && p.Legs[p.Legs.Count - 1].Kind == LegKind.GateIn ? ShipState.Transiting : ShipState.Landing;
            default:
                // A finished holding plan that still has a slot has arrived at its queue point but
                // has not been admitted.
                return p.Slot != 255 ? ShipState.Approaching : ShipState.Holding;
        }
    }

    /// <summary>
    /// Returns the index of the leg running at a tick, 0 before the start, and Legs.Count once all
    /// legs are done. For example, with legs of 10 and 20 ticks starting at 100, tick 105 gives 0,
    /// tick 110 gives 1, and tick 130 gives 2.
    /// </summary>
    private static int LegAtTick(FlightPlan p, long tick)
    {
        long elapsed = tick - p.StartTick;
        if (elapsed < 0L) return 0;
        long sum = 0L;
        for (int i = 0; i < p.Legs.Count; i++)
        {
            sum += p.Legs[i].Ticks;
            if (elapsed < sum) return i;
        }
        return p.Legs.Count;
    }

    private static int NextMoving(FlightPlan p, int from)
    {
        for (int i = from; i < p.Legs.Count; i++)
            if (p.Legs[i].Kind != LegKind.Wait) return i;
        return -1;
    }

    private static int FirstLeg(FlightPlan p, LegKind kind)
    {
        for (int i = 0; i < p.Legs.Count; i++)
            if (p.Legs[i].Kind == kind) return i;
        return -1;
    }

    /// <summary>
    /// True when the run of Climb legs containing this leg was entered straight from a bay or
    /// collar exit.
    /// </summary>
    private static bool IsUndockClimb(FlightPlan p, int index)
    {
        int i = index;
        while (i >= 0 && p.Legs[i].Kind == LegKind.Climb) i--;
        return i >= 0 && (p.Legs[i].Kind is LegKind.BayOut or LegKind.CollarOut);
    }

    /// <summary>
    /// The viewer's own ship is always fully drawn, and other ships berthed with no legs are
    /// hidden. Around the lock zone, other ships fade over 5 ticks. With an entry at tick 100,
    /// alpha is 0.6 at tick 97 and 0 from 100 on; leaving at 200, alpha returns to 1 by 205.
    /// </summary>
    public static double DrawAlpha(int viewer, FlightPlan plan, double tick)
    {
        if (plan.PlayerId == viewer) return 1.0;
        if (IsStillBerthed(plan)) return 0.0;
        var (enter, leave) = plan.LockZoneTicks();
        double alpha = 1.0;
        if (enter is double enterTick) alpha = Math.Min(alpha, Math.Clamp((enterTick - tick) / 5.0, 0.0, 1.0));
        if (leave is double leaveTick) alpha = Math.Min(alpha, Math.Clamp((tick - leaveTick) / 5.0, 0.0, 1.0));
        return alpha;
    }

    public static bool DrawnFor(int viewer, FlightPlan plan, double tick) => DrawAlpha(viewer, plan, tick) > 0.0;

    /// <summary>
    /// A ship is in the lock zone from its entry tick on, or until its leave tick, or while berthed
    /// with no legs.
    /// </summary>
    public static bool InLockZone(FlightPlan plan, double tick)
    {
        if (IsStillBerthed(plan)) return true;
        var (enter, leave) = plan.LockZoneTicks();
        return (enter is double enterTick && tick >= enterTick) || (leave is double leaveTick && tick <= leaveTick);
    }

    private static bool IsStillBerthed(FlightPlan p) => p.Legs.Count == 0 && EndState(p) == ShipState.Berthed;

    /// <summary>
    /// Puts a ship that failed planning onto a safe resting plan: a still hold near where it was,
    /// or the rest fallback. Each step is guarded, so a failing sample, state or release cannot
    /// stop it. All bookings and deferred work are dropped. The new plan is silent, so it raises no
    /// milestones, and the quarantine is reported through the notice buffer.
    /// </summary>
    private void QuarantineShip(Ship s, long now, Exception cause)
    {
        if (s.Gone) return;
        ShipState? state = null;
        try
        {
            state = StateOf(s.Plan, now);
        }
        catch (Exception)
        {
        }
        Vec3d? place = null;
        try
        {
            if (state is ShipState known && LastFinite(s, now) is Vec3d position) place = TablePlace(s.Plan, now, known, position);
        }
        catch (Exception)
        {
        }
        bool freed = false;
        try
        {
            freed = Release(s, _lanes, now, true);
        }
        catch (Exception)
        {
            // If the lane release itself fails, the ship simply forgets its bookings.
            s.PosLane = s.PosIndex = s.TicketLane = -1;
        }
        s.Next = s.Pending = null;
        s.Continue = null;
        FlightPlan plan;
        try
        {
            if (place is Vec3d spot && ClearHold(spot.X, spot.Z, s.Size) is Vec3d hold)
            {
                double heading = 0.0;
                try
                {
                    heading = s.Plan.HeadingAt(now);
                }
                catch (Exception)
                {
                }
                plan = Still(s, now, hold, heading, PlanEnd.Holding);
            }
            else
            {
                plan = RestFallback(s, now);
            }
        }
        catch (Exception)
        {
            plan = RestFallback(s, now);
        }
        // Silent, so the quarantine plan raises no milestones and the ship is not handled again
        // until a new order arrives.
        SetPlan(s, plan, true, true, false);
        Faulted(s, now, cause);
        if (freed) Promote(now);
    }

    /// <summary>
    /// The gap required between a hold point and a path used by a passing hull: both reaches plus
    /// HoldMargin.
    /// </summary>
    internal static double HoldClearance(HullSize rest, HullSize passing) =>
        HullSizes.Reach(rest) + HullSizes.Reach(passing) + HoldMargin;

    /// <summary>
    /// Searches outward from the layout target nearest (x, z), ring by ring, for a point where a
    /// resting hull of the given size is clear of every station structure, queue, gate and planet
    /// column. The first ring is chosen from the centre's shortfall: a shortfall of 250 starts at
    /// ring 3, radius 300. Each ring has at least 8 points, or enough for about 100 between points:
    /// ring 1 has 8 and ring 10 has 63. Null when the target is invalid or nothing is clear within
    /// reach.
    /// </summary>
    internal Vec3d? ClearHold(double x, double z, HullSize rest = HullSize.Medium)
    {
        if (!_layout.TryTarget(x, z, out var centre, out _)) return null;
        int first = (int)Math.Max(0.0, Math.Ceiling((Shortfall(centre, rest) - 0.05) / ClearHoldStep));
        for (int ring = first; ring * ClearHoldStep <= ClearHoldReach; ring++)
        {
            double radius = ring * ClearHoldStep;
            int points = ring == 0 ? 1 : Math.Max(8, (int)Math.Ceiling(Math.Tau * radius / ClearHoldStep));
            for (int i = 0; i < points; i++)
            {
                double angle = i * Math.Tau / points;
                // Hold points sit at Y 5000 and are quantised as plans store them, so the point
                // tested is the point the plan will hold.
                var point = FlightPlan.Quantise(new Vec3d(centre.X + radius * DetMath.Cos(angle), 5000.0, centre.Z + radius * DetMath.Sin(angle)));
                if (ClearToHold(point, rest)) return point;
            }
        }
        return null;
    }

    /// <summary>
    /// Also requires that the layout accepts the point as a target without moving it, so the hold
    /// plan stays exactly where it was tested.
    /// </summary>
    internal bool ClearToHold(Vec3d at, HullSize rest = HullSize.Medium) =>
        Finite(at) && Math.Abs(at.Y - 5000.0) <= 0.5 && Shortfall(at, rest) <= 0.0
        && _layout.TryTarget(at.X, at.Z, out _, out bool moved) && !moved;

    /// <summary>
    /// Returns how far the point falls inside the nearest required clearance; zero or less means
    /// clear. Around a station, points within 8600 plus heavy clearance of its centre, or within
    /// heavy clearance of the 15000 circle, fall short. Collar queue segments and planet columns
    /// need Medium clearance; hub queues and gate fronts need Heavy. With nothing in the layout it
    /// returns negative infinity.
    /// </summary>
    private double Shortfall(Vec3d at, HullSize rest)
    {
        double heavyClearance = HoldClearance(rest, HullSize.Heavy);
        double collarClearance = HoldClearance(rest, HullSize.Medium);
        double planetClearance = HoldClearance(rest, HullSize.Medium);
        double worst = double.NegativeInfinity;
        if (_layout.Station is StationFrame station)
        {
            double distance = Flat.Length(at.X - station.Centre.X, at.Z - station.Centre.Z);
            worst = 8600.0 + heavyClearance - distance;
            worst = Math.Max(worst, heavyClearance - Math.Abs(distance - 15000.0));
        }
        foreach (var queue in _layout.Collars.Select(c => c.Queue))
            worst = Math.Max(worst, collarClearance - Flat.SegmentDistance(at.X, at.Z, queue[0].X, queue[0].Z, queue[queue.Count - 1].X, queue[queue.Count - 1].Z));
        foreach (var queue in _layout.Hubs.Select(h => h.Queue))
            worst = Math.Max(worst, heavyClearance - Flat.SegmentDistance(at.X, at.Z, queue[0].X, queue[0].Z, queue[queue.Count - 1].X, queue[queue.Count - 1].Z));
        foreach (var gate in _layout.Gates)
            worst = Math.Max(worst, heavyClearance - Flat.SegmentDistance(at.X, at.Z, gate.Centre.X, gate.Centre.Z, gate.Front.X, gate.Front.Z));
        foreach (var planet in _layout.Planets)
            worst = Math.Max(worst, planet.ColumnRadius + planetClearance - Flat.Length(at.X - planet.Centre.X, at.Z - planet.Centre.Z));
        return worst;
    }

    /// <summary>
    /// Prefers a finite sampled position; otherwise uses the start of the current leg, or the final
    /// point, but only when it is quantised as plans store points.
    /// </summary>
    private Vec3d? LastFinite(Ship s, long now)
    {
        try
        {
            var sample = Sampler(s.Plan, now);
            if (Finite(sample.Position)) return sample.Position;
        }
        catch (Exception)
        {
        }
        var plan = s.Plan;
        int leg = LegAtTick(plan, now);
        var at = leg < plan.Legs.Count ? plan.LegStart(leg) : plan.Final;
        return FlightPlan.IsQuantised(at) ? at : null;
    }

    /// <summary>
    /// Counts the quarantine, keeps the cause when there is one, and buffers a Quarantined event
    /// carrying the ship's plan tag.
    /// </summary>
    private void Faulted(Ship s, long now, Exception cause)
    {
        Quarantines++;
        if (cause != null) LastFault = cause;
        _notices.Add(new TrafficEvent((uint)now, s.Id, TrafficEventKind.Quarantined, -1, CommandResult.Ok, s.PlanTag));
    }

    /// <summary>
    /// Throws on a non-finite position or velocity so planning never starts from one; a non-finite
    /// heading is replaced by 0.
    /// </summary>
    private (Vec3d Position, Vec3d Velocity, double Heading) Motion(Ship s, long now)
    {
        var sample = Sampler(s.Plan, now);
        if (!Finite(sample.Position) || !Finite(sample.Velocity)) throw new InvalidOperationException($"ship {s.Id}: no finite sample at tick {now}");
        double heading = s.Plan.HeadingAt(now);
        return (sample.Position, sample.Velocity, double.IsFinite(heading) ? heading : 0.0);
    }

    /// <summary>
    /// A leg-less docked plan at a quantised point with the station as target.
    /// </summary>
    private FlightPlan DockedPlan(Ship s, long tick, Vec3d at) =>
        new FlightPlan(s.Id, (uint)tick, FlightPlan.Quantise(at), 0, 0, PlanEnd.Docked, 255, 255, _station, Array.Empty<Leg>(), s.Kind);

    /// <summary>
    /// Rests the ship docked at the station centre, or without a station at a clear hold point near
    /// the layout's near-station point; throws when neither exists.
    /// </summary>
    private FlightPlan RestFallback(Ship s, long tick)
    {
        if (_layout.Station is StationFrame station) return DockedPlan(s, tick, station.Centre);
        var near = _layout.NearStationHold;
        if (ClearHold(near.X, near.Z, s.Size) is not Vec3d hold) throw new InvalidOperationException("No safe holding position in stationless system.");
        return Still(s, tick, hold, 0.0, PlanEnd.Holding);
    }

    /// <summary>
    /// A leg-less docked plan at the collar's berth for this hull size, facing the collar heading
    /// and keeping the collar in-lane, so EndState reads it as berthed.
    /// </summary>
    private FlightPlan BerthedPlan(Ship s, long tick, StationCollar collar) =>
        new FlightPlan(s.Id, (uint)tick, FlightPlan.Quantise(collar.BerthFor(s.Size)), 0,
            FlightPlan.YawByte(FlightPlan.HeadingOf(collar.Heading.X, collar.Heading.Z)), PlanEnd.Docked,
            (byte)collar.InLane, 255, _station, Array.Empty<Leg>(), s.Kind);

    /// <summary>
    /// A leg-less plan at a quantised point with no lane, slot or target.
    /// </summary>
    private static FlightPlan Still(Ship s, long tick, Vec3d at, double heading, PlanEnd end) =>
        new FlightPlan(s.Id, (uint)tick, FlightPlan.Quantise(at), 0, FlightPlan.YawByte(heading), end, 255, 255, 255, Array.Empty<Leg>(), s.Kind);

    private SpacePlanet PlanetAt(int body)
    {
        foreach (var planet in _layout.Planets)
            if (planet.Index == body) return planet;
        return null;
    }

    private SpaceGate GateAt(int body)
    {
        foreach (var gate in _layout.Gates)
            if (gate.Index == body) return gate;
        return null;
    }

    private static bool Finite(Vec3d v) => double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);

    /// <summary>
    /// Weakly keyed, so lane times live only as long as their layout instance.
    /// </summary>
    private static readonly ConditionalWeakTable<SpaceLayout, LaneTimes> Times = new ConditionalWeakTable<SpaceLayout, LaneTimes>();

    /// <summary>
    /// Tick tables per hull size and in-lane: from each queue position to lane entry, and from
    /// entry to docked. They are indexed by (int)size - 1 over Light to Heavy, and by in-lane in
    /// arrays of six. Hub tables are the same for every size. Collar entry tables are empty for
    /// hulls above Medium, whose docking orders are turned into Park.
    /// </summary>
    private sealed class LaneTimes
    {
        private readonly int[][][] _toEntry;
        private readonly int[][] _fromEntry;

        public LaneTimes(SpaceLayout layout)
        {
            int sizes = 3;
            _toEntry = new int[sizes][][];
            _fromEntry = new int[sizes][];
            var hubToEntry = new int[6][];
            var hubFromEntry = new int[6];
            foreach (var hub in layout.Hubs)
            {
                var ticks = new int[hub.Queue.Count];
                for (int i = 0; i < ticks.Length; i++) ticks[i] = FlightPlanner.EntryTicks(hub, i);
                hubToEntry[hub.InLane] = ticks;
                // Time after entry is the whole admission from a standing start at the approach
                // point, minus its ticks up to entry.
                var admit = FlightPlanner.Admit(new FlightPlanBuilder(hub.Approach, 0.0, 0.0, default(Vec3d)), hub, 0, 0);
                hubFromEntry[hub.InLane] = admit.Ticks - FlightPlanner.EntryTicks(admit.Legs);
            }
            for (var size = HullSize.Light; size <= HullSize.Heavy; size++)
            {
                var toEntry = _toEntry[(int)size - 1] = new int[6][];
                var fromEntry = _fromEntry[(int)size - 1] = new int[6];
                foreach (var hub in layout.Hubs)
                {
                    toEntry[hub.InLane] = hubToEntry[hub.InLane];
                    fromEntry[hub.InLane] = hubFromEntry[hub.InLane];
                }
                foreach (var collar in layout.Collars)
                {
                    if (size > HullSize.Medium)
                    {
                        toEntry[collar.InLane] = Array.Empty<int>();
                        continue;
                    }
                    var ticks = new int[collar.Queue.Count];
                    for (int i = 0; i < ticks.Length; i++) ticks[i] = FlightPlanner.EntryTicks(collar, size, i);
                    toEntry[collar.InLane] = ticks;
                    var admit = FlightPlanner.Admit(new FlightPlanBuilder(collar.ApproachFor(size), 0.0, 0.0, default(Vec3d)), collar, size, 0, 0);
                    fromEntry[collar.InLane] = admit.Ticks - FlightPlanner.EntryTicks(admit.Legs);
                }
            }
        }

        public int ToEntry(HullSize size, int inLane, int position) => _toEntry[(int)size - 1][inLane][position];

        public int FromEntry(HullSize size, int inLane) => _fromEntry[(int)size - 1][inLane];
    }

    /// <summary>
    /// A plan event due at a tick; MarksOf keeps them ordered by tick.
    /// </summary>
    private readonly record struct Milestone(long Tick, Mark Kind);

    /// <summary>
    /// An order with the caller's tag, carried along while the order waits so its events and plan
    /// can report the tag.
    /// </summary>
    private readonly record struct Tagged(ShipOrder Order, int Tag);

    /// <summary>
    /// Mutable per-ship record. The plan plus the milestone cursor say what happens next. Stamp and
    /// Queued tie the ship to its live heap entry. PosLane and TicketLane mirror its lane bookings,
    /// with -1 meaning none. Next, Pending and Continue hold orders waiting on a window, on
    /// spacing, or on the end of a partial plan.
    /// </summary>
    private sealed class Ship
    {
        public readonly int Id;
        public readonly HullKind Kind;
        public readonly HullSize Size;
        public ushort Version;
        /// <summary>
        /// Bumped by every SetPlan; handlers compare it to tell whether an order they applied
        /// replaced the plan.
        /// </summary>
        public int Generation;
        public long Stamp;
        public int Cursor;
        public bool Gone;
        public long TicketStart;
        public bool Overflow;
        public long OverflowTick;
        public Tagged? Next;
        public ShipOrder? Continue;
        public Tagged? Pending;
        public long PendingDue;
        public int PlanTag;
        public bool AutoDock;
        public FlightPlan Plan;
        /// <summary>
        /// long.MaxValue means the ship has no heap entry.
        /// </summary>
        public long Queued = long.MaxValue;
        public Milestone[] Marks = Array.Empty<Milestone>();
        public int PosLane = -1;
        public int PosIndex = -1;
        public int TicketLane = -1;
        public byte Family = DockFamily;
        /// <summary>
        /// Far enough in the past that now minus it exceeds Spacing without overflowing, so a
        /// ship's first order is never held back.
        /// </summary>
        public long LastApplied = long.MinValue / 4;

        public Ship(int id, HullKind kind)
        {
            Id = id;
            Kind = kind;
            Size = HullCatalog.SizeOf(kind);
        }

        /// <summary>
        /// A field-by-field copy: plan, milestone array and order values are shared with the
        /// original until the copy assigns new ones.
        /// </summary>
        public Ship Copy() => (Ship)MemberwiseClone();
    }

    /// <summary>
    /// Milestone kinds, each handled by one case in Handle.
    /// </summary>
    private enum Mark : byte
    {
        ReleasePosition,
        TicketUsed,
        LandStarting,
        GateStarting,
        UndockTop,
        ArriveEnd,
        DockedEnd,
        Arrived,
        ReachedPlanet,
        ReachedGate,
        HeldEnd,
    }
}
