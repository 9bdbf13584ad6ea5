/*
 * Turns a ship's FlightPlan and the current tick into status text and card buttons for the client.
 * Shown refines the simulation state from SpaceTraffic.StateOf with a short grace window, so a
 * holding ship just past its plan end reads as arriving or undocking. Line, Brief and Buttons all
 * switch on that refined state, so the three stay consistent. Helpers read the plan's legs (kinds,
 * start and end ticks) and its lane, decoded by SpaceLayout.LaneOf, to name the station point,
 * target, origin, queue place and time left. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Simulation;
using ManKind.Net;

namespace ManKind.Client
{
    public static class ShipStatus
    {
        /// <summary>
        /// Given in seconds and multiplied by the tick rate wherever it is used, so at the default
        /// rate of 10 the window is 10 ticks.
        /// </summary>
        public const double ArrivalGraceSeconds = 1.0;

        /// <summary>
        /// Rounds up to whole seconds and prints m:ss. Negative ticks clamp to 0, and a
        /// non-positive rate falls back to 10. The 1e-9 keeps a value that is a hair over a whole
        /// second from gaining one. At rate 10, 125 ticks is 12.5 s, which gives "0:13"; 600 ticks
        /// gives "1:00".
        /// </summary>
        public static string Clock(double ticks, double rate = 10)
        {
            int s = (int)Math.Ceiling(Math.Max(0, ticks) / (rate > 0 ? rate : 10) - 1e-9);
            return $"{s / 60}:{s % 60:00}";
        }

        public static string Ordinal(int n)
        {
            // Endings 11, 12 and 13 take "th" whatever the last digit, so 112 gives "112th" while
            // 22 gives "22nd".
            int m = n % 100;
            if (m is 11 or 12 or 13)
                return $"{n}th";
            return (n % 10) switch
            {
                1 => $"{n}st",
                2 => $"{n}nd",
                3 => $"{n}rd",
                _ => $"{n}th",
            };
        }

        /// <summary>
        /// Fractional ticks are floored because SpaceTraffic.StateOf takes whole ticks.
        /// </summary>
        public static ShipState StateAt(FlightPlan plan, double tick)
            => SpaceTraffic.StateOf(plan, (long)Math.Floor(tick));

        /// <summary>
        /// Within the grace period after a system-ending plan runs out, a holding ship is still
        /// shown as arriving (arrival plans) or undocking (station undocks).
        /// </summary>
        public static ShipState Shown(FlightPlan plan, double tick, double rate = 10)
        {
            ShipState state = StateAt(plan, tick);
            // Only a ship the simulation reports as Holding, on a plan that itself ends in
            // holding, can be relabelled.
            if (state != ShipState.Holding || plan.End != PlanEnd.Holding)
                return state;
            // The grace counts from the plan's end tick. With EndTick 500 at rate 10, tick 505 is
            // still inside the window and tick 510 is not.
            if (tick - plan.EndTick >= ArrivalGraceSeconds * (rate > 0 ? rate : 10))
                return state;
            // An arrival is checked first, so a plan that has both an arrival leg and the undock
            // shape shows as Arriving.
            if (IsArrival(plan))
                return ShipState.Arriving;
            return IsStationUndock(plan) ? ShipState.Undocking : state;
        }

        /// <summary>
        /// Recognises a plan that ends holding with Slot and Target both 255, whose legs end in one
        /// or more Wait legs that directly follow a Cruise or GateIn leg.
        /// </summary>
        public static bool IsStationUndock(FlightPlan plan)
        {
            if (plan.End != PlanEnd.Holding || plan.Slot != 255
                || plan.Target != 255)
                return false;
            int i = plan.Legs.Count - 1;
            if (i < 0 || plan.Legs[i].Kind != LegKind.Wait)
                return false;
            // Walks back over all trailing waits. If every leg is a Wait, i reaches -1 and the
            // result is false.
            while (i >= 0 && plan.Legs[i].Kind == LegKind.Wait)
                --i;
            return i >= 0 && plan.Legs[i].Kind is LegKind.Cruise or LegKind.GateIn;
        }

        public static bool IsArrival(FlightPlan plan)
        {
            // Any Ascend or GateOut leg anywhere in the plan makes it an arrival.
            foreach (var leg in plan.Legs)
                if (leg.Kind is LegKind.Ascend or LegKind.GateOut)
                    return true;
            return false;
        }

        public static LegKind? LegAt(FlightPlan plan, double tick)
        {
            FlightSample s = plan.At(tick);
            // A sampled leg index at or past the leg count yields null, and Cleared treats null as
            // not cleared.
            return s.Leg < plan.Legs.Count ? plan.Legs[s.Leg].Kind : null;
        }

        public static string PointOf(FlightPlan plan)
        {
            LaneRef lane = SpaceLayout.LaneOf(plan.Lane);
            // In-lanes are named by their own station part. Out-lanes are named by the plan's
            // Feeder, and any feeder other than hub or collar reads as a gap. Other lane kinds
            // give null, which callers replace with "the station".
            return lane.Kind switch
            {
                LaneKind.In => lane.Part == StationPart.Collar ? $"collar {lane.Index}" : $"hub {lane.Index}",
                LaneKind.Out => plan.Feeder switch
                {
                    StationPart.Hub => $"hub {lane.Index}",
                    StationPart.Collar => $"collar {lane.Index}",
                    _ => $"gap {lane.Index}",
                },
                _ => null,
            };
        }

        public static bool AtHub(FlightPlan plan)
        {
            LaneRef lane = SpaceLayout.LaneOf(plan.Lane);
            // Uses the same in/out split as PointOf, so "Parking" and "Docking" agree with the
            // point name shown beside them.
            return lane.Kind == LaneKind.In ? lane.Part == StationPart.Hub
                : lane.Kind == LaneKind.Out && plan.Feeder == StationPart.Hub;
        }

        /// <summary>
        /// -1 when there is none.
        /// </summary>
        public static double EntryTick(FlightPlan plan)
        {
            // Only plans ending Docked have an entry. It is the end tick of the last Descend leg.
            if (plan.End != PlanEnd.Docked)
                return -1;
            for (int i = plan.Legs.Count - 1; i >= 0; --i)
                if (plan.Legs[i].Kind == LegKind.Descend)
                    return plan.LegEndTick(i);
            return -1;
        }

        /// <summary>
        /// Ranks the ship among other ships in the same lane that are Queued at the floored tick,
        /// by earlier entry tick, and is 1-based. With others entering at 300 and 420 and this ship
        /// at 400, one is earlier, so the result is 2. Equal entries do not count, and neither do
        /// others without an entry. If this plan has no entry (-1), nothing is earlier and the
        /// result is 1.
        /// </summary>
        public static int PlaceInLine(IReadOnlyDictionary<int, RemoteShip> ships, FlightPlan plan, double tick)
        {
            double entry = EntryTick(plan);
            long t = (long)Math.Floor(tick);
            int place = 0;
            foreach (RemoteShip other in ships.Values)
            {
                FlightPlan p = other.Plan;
                // Its own plan is skipped by reference in case the dictionary also holds the ship
                // being ranked.
                if (ReferenceEquals(p, plan) || p.Lane != plan.Lane || SpaceTraffic.StateOf(p, t) != ShipState.Queued)
                    continue;
                double otherEntry = EntryTick(p);
                if (otherEntry >= 0 && otherEntry < entry)
                    ++place;
            }
            return place + 1;
        }

        public static bool Cleared(FlightPlan plan, double tick)
            => LegAt(plan, tick) is LegKind.Descend or LegKind.CollarIn or LegKind.BayIn;

        public static string TargetName(SpaceLayout layout, FlightPlan plan)
        {
            // Target 255 or an index past the body list gives null, and callers then fall back to
            // Point's coordinates.
            if (plan.Target == 255 || plan.Target >= layout.Bodies.Count)
                return null;
            SystemBody b = layout.Bodies[plan.Target].Body;
            // A gate is named after the system it leads to when StarSystems knows that id.
            // Otherwise the gate's own body name is used.
            if (b.Kind == BodyKind.Gate && b.GateTo != null)
            {
                StarSystemDef d = StarSystems.ById(b.GateTo);
                if (d != null)
                    return d.Name;
            }
            return b.Name;
        }

        /// <summary>
        /// Which gate or planet the arrival comes from.
        /// </summary>
        public static string ArrivalFrom(SpaceLayout layout, FlightPlan plan)
        {
            // Only the first Ascend or GateOut leg is used. Its start position is matched to the
            // nearest planet or gate by squared distance in the X/Z plane, so height is ignored.
            for (int i = 0; i < plan.Legs.Count; ++i)
            {
                LegKind k = plan.Legs[i].Kind;
                if (k is not (LegKind.Ascend or LegKind.GateOut))
                    continue;
                Vec3d from = plan.LegStart(i);
                if (k == LegKind.Ascend)
                {
                    SpacePlanet near = layout.Planets.OrderBy(p
                        => (p.Centre.X - from.X) * (p.Centre.X - from.X) + (p.Centre.Z - from.Z) * (p.Centre.Z - from.Z)).FirstOrDefault();
                    // With no planets in the layout this is null, and callers show "elsewhere".
                    return near?.Body.Name;
                }
                SpaceGate gate = layout.Gates.OrderBy(g
                    => (g.Centre.X - from.X) * (g.Centre.X - from.X) + (g.Centre.Z - from.Z) * (g.Centre.Z - from.Z)).FirstOrDefault();
                string to = gate?.Body.GateTo;
                if (to != null)
                {
                    StarSystemDef d = StarSystems.ById(to);
                    if (d != null)
                        return d.Name;
                }
                return gate?.Body.Name;
            }
            return null;
        }

        public static string OverflowLine(FlightPlan plan)
        {
            // Lanes 253 and 254 get fixed texts before LaneOf is consulted.
            if (plan.Lane == 253)
                return "Waiting for a place in line";
            if (plan.Lane == 254)
                return "Waiting for a place at the hangars";
            LaneRef lane = SpaceLayout.LaneOf(plan.Lane);
            // Only a collar in-lane names the place waited for; every other lane gets the generic
            // line text.
            return lane.Kind == LaneKind.In && lane.Part == StationPart.Collar
                ? $"Waiting for a place at collar {lane.Index}" : "Waiting for a place in line";
        }

        /// <summary>
        /// A hub-lane plan ends parked; a collar plan ends berthed.
        /// </summary>
        public static ShipOrder OrderFor(FlightPlan plan)
        {
            // Supplies the order whose estimate Line shows for a transiting ship. Out-lanes and
            // unrecognised parts fall back to Dock.
            LaneRef lane = SpaceLayout.LaneOf(plan.Lane);
            if (lane.Kind == LaneKind.In)
                return lane.Part switch
                {
                    StationPart.Hub => ShipOrder.Park,
                    StationPart.Collar => ShipOrder.DockAt(lane.Index),
                    _ => ShipOrder.Dock,
                };
            return ShipOrder.Dock;
        }

        /// <summary>
        /// Divides the final X and Z by 1000 to one decimal: X 12345 and Z -800 print as "12.3,
        /// -0.8 km".
        /// </summary>
        static string Point(FlightPlan plan)
            => $"{plan.Final.X / 1000:0.0}, {plan.Final.Z / 1000:0.0} km";

        /// <summary>
        /// Adds a time suffix only while time remains. Zero or negative ticks, including -1 from
        /// RunStart, give nothing.
        /// </summary>
        static string Then(double ticks, double rate)
            => ticks > 0 ? $" · {Clock(ticks, rate)}" : "";

        /// <summary>
        /// -1 when there is no run.
        /// </summary>
        static double RunStart(FlightPlan plan)
        {
            // Start tick of the first Cruise or GateIn leg. Line uses it to count down to the
            // climb out of a gap.
            for (int i = 0; i < plan.Legs.Count; ++i)
                if (plan.Legs[i].Kind is LegKind.Cruise or LegKind.GateIn)
                    return plan.LegStartTick(i);
            return -1;
        }

        public static string Line(SpaceLayout layout, IReadOnlyDictionary<int, RemoteShip> ships, int me,
                                  double tick, Func<ShipOrder, OrderEstimate?> estimate,
                                  SpacePlaceKind entry, double rate = 10)
        {
            string station = layout.System.StationName;
            // When the player's own ship is absent from the map, the kind of place it entered from
            // decides the text.
            if (!ships.TryGetValue(me, out RemoteShip mine))
                return entry != SpacePlaceKind.Docked ? "Arriving…" : $"Parked in {station}";
            FlightPlan p = mine.Plan;
            // Uses Shown rather than StateAt, so the grace-window relabelling also appears here.
            ShipState state = Shown(p, tick, rate);
            string where = PointOf(p) ?? "the station";
            double left = p.EndTick - tick;
            string heading = TargetName(layout, p) ?? Point(p);
            switch (state)
            {
                case ShipState.Docked:
                    return $"Parked in {station}";
                case ShipState.Berthed:
                    return $"Berthed at collar {SpaceTraffic.CollarOf(p, (long)Math.Floor(tick))} · {station}";
                case ShipState.InGap:
                    return $"Waiting for the gap {SpaceLayout.LaneOf(p.Lane).Index} climb{Then(RunStart(p) - tick, rate)}";
                case ShipState.Undocking:
                    return $"Undocking · {where}";
                case ShipState.Transiting:
                {
                    // A transiting ship's time comes from the estimate callback for the order
                    // OrderFor derives, not from the plan's end. Only an Ok result with positive
                    // ticks adds a time.
                    string then = estimate(OrderFor(p)) is { Result: ManKind.Sim.Simulation.CommandResult.Ok, Ticks: > 0 } e
                        ? $" · {Clock(e.Ticks, rate)}" : "";
                    return $"Flying to {where}{then}";
                }
                case ShipState.Queued:
                    // Once the ship is on a descend, collar-in or bay-in leg it is reported as
                    // cleared and its queue place is no longer shown.
                    return Cleared(p, tick)
                        ? $"Cleared for {where}{Then(left, rate)}"
                        : $"In line for {where} · {Ordinal(PlaceInLine(ships, p, tick))}{Then(left, rate)}";
                case ShipState.Landing:
                    return AtHub(p) ? $"Parking · {where}" : $"Docking · {where}";
                case ShipState.Holding:
                    return SpaceTraffic.IsOverflow(p, layout) ? OverflowLine(p) : "Holding";
                case ShipState.Approaching:
                    return $"Approaching {heading}";
                case ShipState.Jumping:
                    return $"Jumping to {heading}";
                case ShipState.Arriving:
                    return $"Arriving from {ArrivalFrom(layout, p) ?? "elsewhere"}";
                // Remaining states show overflow text first. Otherwise a plan ending Docked with a
                // named point shows that point, and any other plan shows its target or its final
                // coordinates.
                default:
                    if (SpaceTraffic.IsOverflow(p, layout))
                        return $"{OverflowLine(p)}{Then(left, rate)}";
                    return p.End == PlanEnd.Docked && PointOf(p) != null
                        ? $"Flying to {where}{Then(left, rate)}"
                        : $"Flying to {heading}{Then(left, rate)}";
            }
        }

        /// <summary>
        /// "Name · state".
        /// </summary>
        public static string Brief(SpaceLayout layout, string name, FlightPlan plan, double tick,
                                   double rate = 10)
        {
            ShipState state = Shown(plan, tick, rate);
            string where = PointOf(plan) ?? "the station";
            double left = plan.EndTick - tick;
            string heading = TargetName(layout, plan) ?? Point(plan);
            // The `when` guard covers both Berthed and InGap, so an InGap ship with no collar
            // (negative c) falls through to "parked".
            int c = SpaceTraffic.CollarOf(plan, (long)Math.Floor(tick));
            return state switch
            {
                ShipState.Docked => $"{name} · parked",
                ShipState.Berthed or ShipState.InGap when c >= 0 => $"{name} · berthed at collar {c}",
                ShipState.InGap => $"{name} · parked",
                ShipState.Holding when SpaceTraffic.IsOverflow(plan, layout) => $"{name} · waiting for a place in line",
                ShipState.Holding => $"{name} · holding",
                ShipState.Undocking => $"{name} · leaving {where}",
                ShipState.Queued => $"{name} · in line for {where}",
                ShipState.Landing => AtHub(plan) ? $"{name} · parking at {where}" : $"{name} · docking at {where}",
                ShipState.Approaching => $"{name} · approaching {heading}",
                ShipState.Jumping => $"{name} · jumping to {heading}",
                ShipState.Arriving => $"{name} · arriving from {ArrivalFrom(layout, plan) ?? "elsewhere"}",
                ShipState.Transiting => $"{name} → {layout.System.StationName}{Then(left, rate)}",
                _ => SpaceTraffic.IsOverflow(plan, layout)
                    ? $"{name} · waiting for a place in line"
                    : $"{name} → {heading}{Then(left, rate)}",
            };
        }

        public static CardButtons Buttons(FlightPlan plan, double tick, double rate = 10)
        {
            // Only ships that may dock at a collar get a hand-over; this compares enum values, so it
            // relies on sizes being ordered by value.
            bool handOver = (int)plan.Size <= (int)HullSizes.MaxAtCollar;
            // The lane part gates the transit and queue buttons. A hub lane offers Dock only for
            // hull sizes allowed a hand-over, and a collar lane offers Park.
            LaneRef lane = SpaceLayout.LaneOf(plan.Lane);
            // States not listed get the default struct, with every button off.
            return Shown(plan, tick, rate) switch
            {
                ShipState.Docked => new CardButtons(true, handOver, false, false, false),
                ShipState.Berthed => new CardButtons(true, false, false, true, false),
                ShipState.InGap => new CardButtons(false, false, false, false, true),
                ShipState.Undocking or ShipState.WaitingToUndock or ShipState.Arriving
                    => new CardButtons(false, false, handOver, true, true),
                ShipState.Holding => new CardButtons(false, false, handOver, true, false),
                ShipState.Transiting or ShipState.Queued
                    => new CardButtons(false, false, handOver && lane.Part == StationPart.Hub,
                                       lane.Part == StationPart.Collar, true),
                _ => default,
            };
        }

        /// <summary>
        /// Flags are positional: Undock, Visit, Dock, Park and Hold, in that order in every
        /// constructor call above.
        /// </summary>
        public readonly record struct CardButtons(bool Undock, bool Visit, bool Dock, bool Park, bool Hold);
    }
}
