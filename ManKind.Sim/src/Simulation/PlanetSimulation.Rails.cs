/*
 * Moves unit plans between live movement and "rails", where riders are lifted off the map and
 * their positions are read from a timetable of legs, and sends exposed plan members to shelter in
 * parking structures. Shelter sends move orders and records one leg per building, and StepShelter
 * docks the members of each leg whose order has finished. Turning attendance off routes each plan
 * into legs, snapshots riders into Held and removes them from Movement. Turning it back on
 * restores every held unit at the spot its timetable gives for the current second. NextRailsEvent
 * reports the earliest second a one-way line runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Navigation;
using ManKind.Sim.Numerics;
using ManKind.Sim.Systems;
using ManKind.Sim.Units;

namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    /// <summary>
    /// Only the owner's running parking structures within ScoutCircleMeters of the plan's first
    /// point are used, nearest first, with ties broken by id. Each building takes the nearest
    /// exposed units that fit a slot. Units not sent anywhere stay exposed, and the plan only
    /// switches to Sheltering if at least one unit was sent.
    /// </summary>
    private void Shelter(UnitPlan plan, List<int> exposed)
    {
        Vec3d post = Grid.CellCenter(plan.Points[0]);
        var running = PowerByGroup().Running;
        var sites = _structures.Values.Where(s => s.Owner == plan.Owner
            && StructureCatalog.Parks(s.Kind) && running.Contains(s.Id)
            && Meters(Grid.CellCenter(s.Anchor), post) <= ScoutCircleMeters)
            .OrderBy(s => Meters(Grid.CellCenter(s.Anchor), post)).ThenBy(s => s.Id).ToList();
        var remaining = new List<int>(exposed);
        int sent = 0;
        foreach (var building in sites)
        {
            // Counts members this plan already sent here, so repeated calls do not overbook; e.g.
            // 6 slots, 2 docked and 1 already going leaves 3 free.
            int alreadyGoing = plan.Shelter?.Where(x => x.Building == building.Id)
                .Sum(x => x.Members.Count) ?? 0;
            int free = StructureCatalog.Get(building.Kind).ParkingSlots
                - (building.Docked?.Count ?? 0) - alreadyGoing;
            if (free <= 0) continue;
            var at = Grid.CellCenter(building.Anchor);
            var chosen = remaining.Where(id => Units.Kind[Units.IndexOf(id)] is var kind
                    && kind != 0 && HasSlotFor(building, (UnitKind)kind))
                .OrderBy(id => Meters(Units.Position[Units.IndexOf(id)], at)).ThenBy(id => id)
                .Take(free).ToList();
            if (chosen.Count == 0) continue;
            int order = IssueOwned(plan.Owner, chosen, building.Anchor, planLeg: true);
            if (order <= 0) continue;
            // A unit whose order field does not match the new order is left out of the leg and
            // stays in remaining, so a later building can take it.
            var legMembers = chosen.Where(id => Units.Order[Units.IndexOf(id)] == order).ToList();
            (plan.Shelter ??= new List<ShelterLeg>()).Add(new ShelterLeg
            {
                Building = building.Id, Order = order, Members = legMembers,
            });
            remaining.RemoveAll(legMembers.Contains);
            sent += legMembers.Count;
            // Stops early once every exposed unit has a building, leaving further sites untried.
            if (remaining.Count == 0) break;
        }
        if (sent == 0) return;
        plan.State = PlanState.Sheltering;
        Report(plan, CommandResult.Ok, sent, attended: true, shelter: true);
        MarkPlansChanged(plan.Owner);
    }
    /// <summary>
    /// A leg is complete once Movement no longer knows its order. Its members that still exist and
    /// still belong to this plan then dock nearest first. Docked units leave the plan, so the plan
    /// ends as Sheltered when no members remain.
    /// </summary>
    private void StepShelter(UnitPlan plan)
    {
        if (plan.Shelter == null) { plan.State = PlanState.Running; return; }
        // Iterates a copy because finished legs are removed from plan.Shelter inside the loop.
        foreach (var leg in plan.Shelter.ToList())
        {
            if (Movement.GetOrder(leg.Order) != null) continue;
            plan.Shelter.Remove(leg);
            // If the building is gone, the leg is dropped without docking, and its members stay in
            // the plan.
            if (!_structures.TryGetValue(leg.Building, out var building)) continue;
            var at = Grid.CellCenter(building.Anchor);
            int docked = 0; var reason = CommandResult.Ok;
            foreach (int id in leg.Members.Where(id =>
                         Units.IndexOf(id) >= 0 && ReferenceEquals(Planner.PlanOf(id), plan))
                     .OrderBy(id => Meters(Units.Position[Units.IndexOf(id)], at)).ThenBy(id => id).ToList())
            {
                var r = DockUnit(plan.Owner, id, building.Id);
                if (r != CommandResult.Ok)
                { if (reason == CommandResult.Ok) reason = r; continue; }
                docked++; plan.Sheltered++;
                Planner.Leave(id);
            }
            PendingPlanActs.Add(new PlanAct(plan.Owner, plan.Id, PlanOp.Dock,
                docked > 0 ? CommandResult.Ok : reason, docked,
                Attended: true, Shelter: true));
            MarkPlansChanged(plan.Owner);
        }
        if (plan.Members.Count == 0)
            EndPlan(plan, PlanEnd.Sheltered, CommandResult.Ok);
        else if (plan.Shelter.Count == 0)
        {
            plan.Shelter = null; plan.State = PlanState.Running;
            // With every leg resolved and members left, the plan resumes normal stepping from leg
            // 0, with LegTick pushed far into the past.
            plan.Leg = 0; plan.LegTick = long.MinValue / 2;
            MarkPlansChanged(plan.Owner);
        }
    }
    public void SetPlansAttended(bool attended)
    {
        // Repeating the current value does nothing, so riders are never held or restored twice.
        if (attended == PlansAttended) return;
        PlansAttended = attended;
        if (attended) ComeOffRails(); else GoOnRails();
    }
    private void GoOnRails()
    {
        // Followers enter rails in a second pass, after the plans they follow, so FollowRails can
        // copy a leader's legs. The ReferenceEquals check skips plans that an earlier EnterRails
        // ended or replaced.
        var riders = Planner.All.Where(p => !p.OnRails).ToList();
        foreach (var plan in riders)
            if (!plan.Following && ReferenceEquals(Planner.Get(plan.Id), plan)) EnterRails(plan);
        foreach (var plan in riders)
            if (plan.Following && ReferenceEquals(Planner.Get(plan.Id), plan)) EnterRails(plan);
    }
    /// <summary>
    /// The riders' start positions and speeds are captured before routing, because the routing
    /// helpers measure leg times from them. Only units that end up in riding, still exist and still
    /// belong to the plan are snapshotted and taken out of Movement.
    /// </summary>
    private void EnterRails(UnitPlan plan)
    {
        if (!Prune(plan)) return;
        // Attack plans are ended rather than put on rails.
        if (plan.Op == PlanOp.Attack) { EndAttack(plan, PlanEnd.TargetGone); return; }
        long now = SimSeconds;
        plan.Shelter = null;
        if (plan.State == PlanState.Sheltering) plan.State = PlanState.Running;
        plan.Leg = 0; plan.Legs.Clear(); plan.Cycle = -1;
        plan.RailFrom = now;
        plan.OnRails = true;
        var onMap = OnMap(plan);
        Movement.Stop(onMap);
        // A plan already waiting to act gets no legs; a Dock plan acts at once and other plans
        // keep waiting as they are.
        if (plan.State == PlanState.ActPending)
        {
            if (plan.Op == PlanOp.Dock) ActOnArrival(plan, attended: false);
            return;
        }
        var starts = onMap.Select(id => (id, at: Units.Position[Units.IndexOf(id)],
            speed: Units.Speed[Units.IndexOf(id)])).ToList();
        var riding = new List<int>(onMap);
        switch (plan.Op)
        {
            case PlanOp.Guard:
            {
                var post = Grid.CellCenter(plan.Points[0]);
                // A guard only carries members already inside the scout circle around its post,
                // and it gets a single leg to that post.
                riding = onMap.Where(id => Meters(Units.Position[Units.IndexOf(id)], post) <= ScoutCircleMeters).ToList();
                if (riding.Count == 0) return;
                FirstRailLeg(plan, plan.Points[0], point: 0,
                    starts.Where(s => riding.Contains(s.id)).ToList(), riding);
                break;
            }
            case PlanOp.Follow:
            case PlanOp.Escort:
                if (!FollowRails(plan, starts, riding)) return;
                break;
            default:
                if (!RouteRails(plan, starts, riding)) return;
                break;
        }
        // Routing can end the plan through EndPlan, after which Planner.Get no longer returns this
        // instance; in that case, or with no legs, nothing is held.
        if (!ReferenceEquals(Planner.Get(plan.Id), plan) || plan.Legs.Count == 0) return;
        foreach (int id in riding)
        {
            int i = Units.IndexOf(id);
            if (i < 0 || !ReferenceEquals(Planner.PlanOf(id), plan)) continue;
            plan.Held.Add(new HeldUnit
            {
                Id = id, Owner = Units.Owner[i], Kind = Units.Kind[i], Speed = Units.Speed[i],
                CargoResource = Units.CargoResource[i], CargoGrams = Units.CargoGrams[i],
                Damage = Units.Damage[i],
                Start = Units.Position[i],
            });
            Movement.Remove(id);
        }
    }
    /// <summary>
    /// Builds legs through the plan's remaining points and returns false when the plan was ended or
    /// acted on instead. A patrol starts at the first reachable point from Next and then adds a
    /// full lap; e.g. 3 points with the first at 1 yields later legs to points 2, 0 and 1.
    /// </summary>
    private bool RouteRails(UnitPlan plan,
        List<(int id, Vec3d at, double speed)> starts, List<int> riding)
    {
        int count = plan.Points.Count;
        if (plan.Op == PlanOp.Patrol)
        {
            int offset = plan.Next % count;
            int first = -1;
            for (int n = 0; n < count && first < 0; n++)
            {
                int at = (offset + n) % count;
                if (FirstRailLeg(plan, plan.Points[at], at, starts, riding)) first = at;
            }
            if (first < 0)
            {
                EndPlan(plan, PlanEnd.NoWay, CommandResult.Ok);
                return false;
            }
            // Cycle marks the index where the repeating lap begins; RailLegAt and RailPosition
            // loop from there.
            plan.Cycle = plan.Legs.Count;
            for (int n = 1; n <= count; n++)
                LaterRailLeg(plan, plan.Points[(first + n) % count], (first + n) % count, riding);
            // A lap with fewer than two legs is dropped, and the patrol rides one-way and stops at
            // its first point.
            if (plan.Legs.Count - plan.Cycle < 2)
            {
                plan.Legs.RemoveRange(plan.Cycle, plan.Legs.Count - plan.Cycle);
                plan.Cycle = -1;
            }
            return true;
        }
        for (int n = plan.Next; n < count; n++)
            if (plan.Legs.Count == 0) FirstRailLeg(plan, plan.Points[n], n, starts, riding);
            else LaterRailLeg(plan, plan.Points[n], n, riding);
        if (plan.Op is PlanOp.Dock or PlanOp.Board)
        {
            if (EndGoal(plan) is not { } home)
            {
                if (plan.Op == PlanOp.Dock) EndPlan(plan, PlanEnd.Refused, CommandResult.UnknownStructure);
                else EndPlan(plan, PlanEnd.ShipGone, CommandResult.Ok);
                return false;
            }
            // When no legs were needed and all riders are already in range, a Dock acts now and a
            // Board waits at its goal, so neither rides rails.
            if (plan.Legs.Count == 0 && AllInRange(plan, riding))
            {
                if (plan.Op == PlanOp.Dock) ActOnArrival(plan, attended: false);
                else
                {
                    plan.State = PlanState.ActPending;
                    plan.LegGoal = home;
                    StartPersistentBoardWait(plan);
                    MarkPlansChanged(plan.Owner);
                }
                return false;
            }
            if (plan.Legs.Count == 0) FirstRailLeg(plan, home, point: -1, starts, riding);
            else LaterRailLeg(plan, home, point: -1, riding);
        }
        if (plan.Legs.Count == 0)
        {
            // Reaching no legs counts as done only for Waypoints plans; any other op ends as
            // NoWay.
            EndPlan(plan, plan.Op == PlanOp.Waypoints ? PlanEnd.Done : PlanEnd.NoWay, CommandResult.Ok);
            return false;
        }
        return true;
    }
    /// <summary>
    /// The target may be on the map or held on another plan's rails, in which case its cell is read
    /// from that plan's timetable at the current second. Remaining waypoints come first, followed
    /// by a final leg to the target's cell.
    /// </summary>
    private bool FollowRails(UnitPlan plan,
        List<(int id, Vec3d at, double speed)> starts, List<int> riding)
    {
        int target = plan.Target;
        int ti = Units.IndexOf(target);
        var targetPlan = Planner.PlanOf(target);
        var held = ti < 0 ? HeldRecord(target) : null;
        if (ti < 0 && held == null)
        {
            EndPlan(plan, PlanEnd.TargetGone, CommandResult.Ok);
            return false;
        }
        var at = Grid.CellOf(held != null ? RailPosition(targetPlan!, held, SimSeconds)
            : Units.Position[ti]);
        if (plan.Next < plan.Points.Count)
        {
            for (int n = plan.Next; n < plan.Points.Count; n++)
                if (plan.Legs.Count == 0) FirstRailLeg(plan, plan.Points[n], n, starts, riding);
                else LaterRailLeg(plan, plan.Points[n], n, riding);
            if (plan.Legs.Count == 0) FirstRailLeg(plan, at, -1, starts, riding);
            else LaterRailLeg(plan, at, -1, riding);
            return plan.Legs.Count > 0;
        }
        // A held, non-following leader that entered rails in the same pass shares RailFrom, so
        // copying its legs and Cycle keeps the follower on the same timetable; Point -1 stops the
        // copied legs from advancing this plan's waypoints.
        if (held != null && targetPlan is { Following: false, OnRails: true }
            && targetPlan.RailFrom == plan.RailFrom && targetPlan.Legs.Count > 0)
        {
            foreach (var leg in targetPlan.Legs) plan.Legs.Add(leg with { Point = -1 });
            plan.Cycle = targetPlan.Cycle;
            return true;
        }
        // A moving on-map target that is not itself following is chased to its order's goal rather
        // than to its current cell.
        var goal = held != null || (targetPlan is { Following: true } || Units.Order[ti] <= 0)
            ? at : Movement.GetOrder(Units.Order[ti])?.Goal ?? at;
        double ring = plan.Op == PlanOp.Escort ? 16 : 8;
        var post = Grid.CellCenter(goal);
        // If every rider is already within 16 m (escort) or 8 m (follow) of the goal, no leg is
        // made and the plan stays off rails.
        if (starts.All(s => Meters(s.at, post) <= ring)) return false;
        return FirstRailLeg(plan, goal, point: -1, starts, riding);
    }
    /// <summary>
    /// Tries each goal from MoveGoals in turn. At the first goal any rider can reach, riders with
    /// no region path are dropped from riding and leave the plan as NoWay. The leg lasts as long as
    /// the slowest reachable rider needs; e.g. 100 m at 5 m/s and 30 m at 2 m/s gives 20 s.
    /// </summary>
    private bool FirstRailLeg(UnitPlan plan, CellId target, int point,
        List<(int id, Vec3d at, double speed)> starts, List<int> riding)
    {
        foreach (var goal in MoveGoals(target))
        {
            var finite = starts.Where(s => riding.Contains(s.id)
                && Nav.FindRegionPath(Grid.CellOf(s.at), goal) != null).ToList();
            if (finite.Count == 0) continue;
            foreach (var start in starts)
                if (riding.Contains(start.id) && !finite.Contains(start))
                { riding.Remove(start.id); LeavePlan(start.id, PlanEnd.NoWay); }
            var post = Grid.CellCenter(goal);
            double seconds = 0;
            foreach (var (_, at, speed) in finite)
                seconds = Math.Max(seconds, Meters(at, post) / speed);
            plan.Legs.Add(new RailLeg(goal, RailSeconds(seconds), point));
            return true;
        }
        return false;
    }
    /// <summary>
    /// Later legs run from the previous leg's goal at the slowest current rider's speed; e.g. 300 m
    /// at 4 m/s gives 75 s. There is no leg if no rider has a positive speed.
    /// </summary>
    private bool LaterRailLeg(UnitPlan plan, CellId target, int point, List<int> riding)
    {
        var from = plan.Legs[^1].Goal;
        double slowest = double.MaxValue;
        foreach (int id in riding)
        {
            int i = Units.IndexOf(id);
            if (i >= 0) slowest = Math.Min(slowest, Units.Speed[i]);
        }
        if (slowest == double.MaxValue || slowest <= 0) return false;
        foreach (var goal in MoveGoals(target))
        {
            if (goal == from || Nav.FindRegionPath(from, goal) == null) continue;
            plan.Legs.Add(new RailLeg(goal,
                RailSeconds(Meters(Grid.CellCenter(from), Grid.CellCenter(goal)) / slowest), point));
            return true;
        }
        return false;
    }
    /// <summary>
    /// The epsilon keeps float noise from adding a second, so 20.0000000001 becomes 20. The floor
    /// of 1 keeps every leg, and so every lap, longer than zero, which the modulo in RailLegAt
    /// relies on.
    /// </summary>
    private static int RailSeconds(double seconds) =>
        (int)Math.Max(1, Math.Min((1 << 30) - 1, Math.Ceiling(seconds - 1e-9)));
    // The leg a rider is walking at `second`, and whether it is still on its first lap.
    private static (int leg, long offset, bool firstLap) RailLegAt(UnitPlan plan, long second)
    {
        var legs = plan.Legs;
        // Before RailFrom, the span clamps to zero, which means the start of the first leg.
        long span = Math.Max(0, second - plan.RailFrom);
        int oneWay = plan.Cycle >= 0 ? plan.Cycle : legs.Count;
        long total = 0;
        for (int i = 0; i < oneWay; i++)
        {
            // Example: legs of 10, 20, 30 and 40 s with Cycle 2; at span 25 this returns leg 1 at
            // offset 15 on the first lap.
            if (span < total + legs[i].Seconds) return (i, span - total, true);
            total += legs[i].Seconds;
        }
        if (plan.Cycle < 0)
            return (legs.Count - 1, span - (total - legs[^1].Seconds), true);
        long loop = 0;
        for (int i = plan.Cycle; i < legs.Count; i++) loop += legs[i].Seconds;
        long offset = span - total;
        bool firstLap = offset < loop;
        // Continuing the example: the lap is 70 s and the one-way part 30 s, so span 95 gives leg
        // 3 at offset 25 on the first lap, while span 110 wraps to leg 2 at offset 10 on a later
        // lap.
        offset %= loop;
        long before = 0;
        for (int i = plan.Cycle; i < legs.Count; i++)
        {
            if (offset < before + legs[i].Seconds) return (i, offset - before, firstLap);
            before += legs[i].Seconds;
        }
        return (legs.Count - 1, 0, firstLap);
    }
    // Where a held rider is at `second`, read off its plan's legs.
    private Vec3d RailPosition(UnitPlan plan, HeldUnit held, long second)
    {
        if (plan.Legs.Count == 0) return held.Start;
        var (leg, offset, firstLap) = RailLegAt(plan, second);
        // On later laps, the lap's first leg starts from the last leg's goal rather than from the
        // leg before it. Leg 0 starts from the rider's own start position.
        var a = leg != plan.Cycle || firstLap
            ? leg > 0 ? Grid.CellCenter(plan.Legs[leg - 1].Goal) : held.Start
            : Grid.CellCenter(plan.Legs[^1].Goal);
        var b = Grid.CellCenter(plan.Legs[leg].Goal);
        // Distance covered uses this rider's own speed, while each leg's duration was set by the
        // slowest rider.
        return Sphere.Toward(a, b, held.Speed * offset, Grid.Radius);
    }
    private CellId SetDownFrom(Vec3d at, CellId goal, List<CellId> taken,
        Dictionary<CellId, HashSet<int>> reachable)
    {
        // Region sets are cached per goal, so riders bound for the same goal share one flood fill.
        if (!reachable.TryGetValue(goal, out var regions))
            reachable[goal] = regions = ReachableRegions(goal);
        var cell = SetDownCell(Grid.CellOf(at), _ => true,
            c => regions == null || regions.Contains(Nav.RegionOf(c)), _ => 4096,
            0, -1, taken) ?? goal;
        // Recording the cell keeps later riders in the same pass from being set down on it.
        taken.Add(cell);
        return cell;
    }
    private HashSet<int>? ReachableRegions(CellId goal)
    {
        // Finds every region connected to the goal's region by a breadth-first walk over
        // neighbours, or returns null when the goal lies in no region.
        int from = Nav.RegionOf(goal);
        if (from < 0) return null;
        var set = new HashSet<int> { from };
        var queue = new Queue<int>();
        queue.Enqueue(from);
        while (queue.Count > 0)
            foreach (int neighbor in Nav.GetRegion(queue.Dequeue()).Neighbors)
                if (set.Add(neighbor)) queue.Enqueue(neighbor);
        return set;
    }
    private void ReturnHeld(UnitPlan plan, long second, List<CellId> taken)
    {
        if (plan.Held.Count == 0) return;
        // Riders are set down near the goal of the leg in progress; without legs, near the first
        // rider's start.
        var goal = plan.Legs.Count > 0
            ? plan.Legs[RailLegAt(plan, second).leg].Goal : Grid.CellOf(plan.Held[0].Start);
        var reachable = new Dictionary<CellId, HashSet<int>>();
        foreach (var held in plan.Held)
        {
            var cell = SetDownFrom(RailPosition(plan, held, second), goal, taken, reachable);
            // Restored units come back with no order and with the cargo and damage they carried
            // when they were held, and IdleSince is set to now.
            Units.Restore(held.Id, held.Owner, Grid.CellCenter(cell), held.Speed, order: -1, held.Kind);
            int i = Units.IndexOf(held.Id);
            Units.CargoResource[i] = held.CargoResource;
            Units.CargoGrams[i] = held.CargoGrams;
            Units.Damage[i] = held.Damage;
            Units.IdleSince[i] = second;
        }
        plan.Held.Clear();
    }
    // Sets held riders back down where their legs put them this second.
    private void ComeOffRails()
    {
        long second = SimSeconds;
        var taken = new List<CellId>();
        // The taken list is shared across all plans, so riders from different plans do not land on
        // the same cell.
        foreach (var plan in Planner.All.ToList())
        {
            if (!plan.OnRails) continue;
            if (plan.Held.Count > 0 && plan.Legs.Count > 0)
            {
                int point = plan.Legs[RailLegAt(plan, second).leg].Point;
                ReturnHeld(plan, second, taken);
                // Resuming the plan starts at the point whose leg was in progress. Legs bound for
                // a home or target (point -1) set Next past all points.
                plan.Next = point >= 0 ? point : plan.Points.Count;
            }
            else ReturnHeld(plan, second, taken);
        }
        // Rails state is cleared in a second pass, after every plan's riders have been set down.
        foreach (var plan in Planner.All)
        {
            if (!plan.OnRails) continue;
            plan.OnRails = false;
            plan.Legs.Clear(); plan.Cycle = -1;
            plan.Leg = 0; plan.LegTick = long.MinValue / 2; plan.Skips = 0;
            MarkPlansChanged(plan.Owner);
        }
    }
    // The second a one-way rail line is spent, or null.
    private static long? RailEnd(UnitPlan plan)
    {
        if (!plan.OnRails || plan.Following || plan.Held.Count == 0
            || plan.Cycle >= 0 || plan.Legs.Count == 0) return null;
        // Example: RailFrom 1000 with legs of 20 and 75 s ends at 1095. Followers, loops and plans
        // that hold nobody have no end.
        long at = plan.RailFrom;
        foreach (var leg in plan.Legs) at += leg.Seconds;
        return at;
    }
    /// <summary>
    /// Returns null unless the unit's plan is on rails and still holds the unit.
    /// </summary>
    internal Vec3d? RailPositionOf(int unit)
    {
        var plan = Planner.PlanOf(unit);
        HeldUnit? held;
        return plan is { OnRails: true } && (held = HeldRecord(unit)) != null
            ? RailPosition(plan, held, SimSeconds) : null;
    }
    internal long? NextRailsEventSecond => NextRailsEvent();
    /// <summary>
    /// The earliest RailEnd across all plans, or null when no plan is on a one-way line.
    /// </summary>
    private long? NextRailsEvent()
    {
        long? next = null;
        foreach (var plan in Planner.All)
            if (RailEnd(plan) is { } end && end < (next ?? long.MaxValue)) next = end;
        return next;
    }
}
