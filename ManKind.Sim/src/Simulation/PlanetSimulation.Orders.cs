/*
 * Handles player commands for parking vehicles in structures, moving cargo between parked vehicles
 * and a structure's stock pool, and forming, extending and ending unit plans (routes and standing
 * orders). Each public command runs its checks in a fixed order and replies with a CommandResult
 * for the first check that fails. Parked-list changes are recorded in PendingDockChanges and plan
 * changes in PlansChanged by owner. Live plans are kept in Planner. Ended plans move to the
 * bounded _endedPlans buffer, which PlanTable reports and PlanTableRead clears.
 */
using System.Collections.Immutable;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;

namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    /// <summary>
    /// Park one of the owner's vehicles in a structure that has parking, if it stands close enough.
    /// </summary>
    public CommandResult DockUnit(int owner, int unitId, int structureId)
    {
        if (!_structures.TryGetValue(structureId, out var structure)) return CommandResult.UnknownStructure;
        if (structure.Owner != owner) return CommandResult.NotOwner;
        // The structure's ownership and its ability to park are checked before the unit is looked
        // up.
        if (!StructureCatalog.Parks(structure.Kind)) return CommandResult.InvalidArgument;
        int row = Units.IndexOf(unitId);
        if (row < 0) return CommandResult.UnknownStructure;
        if (Units.Owner[row] != owner) return CommandResult.NotOwner;
        var kind = (UnitKind)Units.Kind[row];
        if (kind == UnitKind.Generic) return CommandResult.InvalidArgument;
        // The unit must stand within 30, as measured by Meters, of the centre of the structure's
        // anchor cell.
        if (Meters(Units.Position[row], Grid.CellCenter(structure.Anchor)) > 30d) return CommandResult.NoPath;
        if (!ParkingRuns(structure, null)) return CommandResult.NotRunning;
        var spec = StructureCatalog.Get(structure.Kind);
        // Sizes are compared as their byte values, so the order of the size enum's underlying
        // values decides what fits.
        if ((byte)UnitCatalog.Get(kind).Size > (byte)spec.MaxVehicleSize) return CommandResult.ClassTooLarge;
        // A null Docked list counts as zero parked vehicles.
        if ((structure.Docked?.Count ?? 0) >= spec.ParkingSlots) return CommandResult.HangarFull;
        structure.Docked ??= new List<DockedUnit>();
        structure.Docked.Add(new DockedUnit
        {
            Kind = kind,
            CargoResource = Units.CargoResource[row] != 255 ? (ResourceType)Units.CargoResource[row] : (ResourceType?)null,
            CargoGrams = Units.CargoGrams[row],
            Damage = Units.Damage[row],
        });
        // The unit's waiting route and its movement entry are cleared, and the structure is
        // recorded as having a changed parked list.
        EndWaitingRouteOf(unitId);
        Movement.Remove(unitId);
        PendingDockChanges.Add(structure.Id);
        return CommandResult.Ok;
    }

    /// <summary>
    /// Park the owner's vehicles standing near a structure, nearest first, until its slots are full.
    /// Replies with how many were parked, or the first refusal when none was.
    /// </summary>
    public (CommandResult, int) DockNear(int owner, int structureId)
    {
        if (!_structures.TryGetValue(structureId, out var structure)) return (CommandResult.UnknownStructure, 0);
        if (structure.Owner != owner) return (CommandResult.NotOwner, 0);
        if (!StructureCatalog.Parks(structure.Kind)) return (CommandResult.InvalidArgument, 0);
        var anchor = Grid.CellCenter(structure.Anchor);
        var near = new List<(int Id, double Distance)>();
        for (int row = 0; row < Units.Count; row++)
        {
            // Rows of another owner, or rows whose kind is zero, are skipped.
            if (Units.Owner[row] != owner || Units.Kind[row] == 0) continue;
            double distance = Meters(Units.Position[row], anchor);
            if (distance <= 30d) near.Add((Units.Id[row], distance));
        }
        // NoPath is the reply when no qualifying unit stands within 30 of the anchor.
        if (near.Count == 0) return (CommandResult.NoPath, 0);
        int slots = StructureCatalog.Get(structure.Kind).ParkingSlots;
        int docked = 0;
        var firstRefusal = CommandResult.Ok;
        // Nearest units come first, and equal distances go by lower id. For example, unit 5 at 4,
        // unit 3 at 12 and unit 7 at 12 are tried in the order 5, 3, 7.
        foreach (var (id, _) in near.OrderBy(n => n.Distance).ThenBy(n => n.Id))
        {
            var result = DockUnit(owner, id, structureId);
            if (result == CommandResult.Ok) docked++;
            else if (firstRefusal == CommandResult.Ok) firstRefusal = result;
            // A full hangar or a stopped structure would refuse every later unit too, so the loop
            // stops there.
            if ((structure.Docked?.Count ?? 0) >= slots
                || result is CommandResult.HangarFull or CommandResult.NotRunning) break;
        }
        // One successful dock is enough for Ok, even if other units were refused.
        return docked > 0 ? (CommandResult.Ok, docked) : (firstRefusal, 0);
    }

    /// <summary>
    /// Take a parked vehicle out onto the map, with its cargo and damage; a repair under way is refunded.
    /// </summary>
    public (CommandResult, int) UndockUnit(int owner, int structureId, int slot)
    {
        if (!_structures.TryGetValue(structureId, out var structure)) return (CommandResult.UnknownStructure, 0);
        if (structure.Owner != owner) return (CommandResult.NotOwner, 0);
        var docked = structure.Docked;
        if (docked is null || slot < 0 || slot >= docked.Count) return (CommandResult.InvalidArgument, 0);
        var unit = docked[slot];
        // The entry is removed before spawning, so later slots shift down by one index.
        docked.RemoveAt(slot);
        // The refund applies only while a repair is under way, and covers the smaller of
        // RepairLeft and Damage. With RepairLeft 40 and Damage 25, the refund is for 25.
        if (unit.Repairing && _players.TryGetValue(owner, out var player))
            player.Credits += Repair.VehicleRefund(unit.Kind, Math.Min(unit.RepairLeft, unit.Damage));
        // The vehicle spawns at the structure's anchor. Its cargo and damage are then copied onto
        // the new row.
        int id = SpawnVehicle(owner, unit.Kind, structure.Anchor);
        int row = Units.IndexOf(id);
        Units.CargoResource[row] = unit.CargoResource is { } resource ? (byte)resource : (byte)255;
        Units.CargoGrams[row] = unit.CargoGrams;
        Units.Damage[row] = unit.Damage;
        PendingDockChanges.Add(structure.Id);
        // The reply carries the newly spawned unit's id, not the slot.
        return (CommandResult.Ok, id);
    }

    /// <summary>
    /// Load a parked vehicle from its structure's stock pool.
    /// </summary>
    public CommandResult LoadDocked(int owner, int structureId, int slot, ResourceType resource, long grams)
    {
        if (!_structures.TryGetValue(structureId, out var structure)) return CommandResult.UnknownStructure;
        if (structure.Owner != owner) return CommandResult.NotOwner;
        var docked = structure.Docked;
        // The resource must index inside ResourceTypes.Count, and the amount must be positive.
        if (docked is null || slot < 0 || slot >= docked.Count || grams <= 0
            || (byte)resource >= ResourceTypes.Count) return CommandResult.InvalidArgument;
        var unit = docked[slot];
        long capacity = UnitCatalog.CargoCapacity(unit.Kind);
        // A kind with zero cargo capacity cannot be loaded at all.
        if (capacity == 0) return CommandResult.InvalidArgument;
        if (!ParkingRuns(structure, null)) return CommandResult.NotRunning;
        // A hold carries one resource at a time. With capacity 1000 and 600 grams of another
        // resource, any load is refused. With 600 grams of the same resource, adding 500 exceeds
        // the capacity and is also refused.
        if ((unit.CargoGrams > 0 && unit.CargoResource != resource) || unit.CargoGrams + grams > capacity)
            return CommandResult.CargoFull;
        // Stock comes from the pool structure chosen by PoolOf, which may be a different structure
        // from the one the vehicle is parked in.
        var stock = _structures[PoolOf(structure)].StockGrams;
        // The pool is checked before anything is deducted, so a refusal leaves the stock
        // unchanged.
        if (stock[(int)resource] < grams) return CommandResult.NotEnoughResources;
        stock[(int)resource] -= grams;
        unit.CargoResource = resource;
        unit.CargoGrams += grams;
        return CommandResult.Ok;
    }

    /// <summary>
    /// Empty a parked vehicle's cargo into its structure's stock pool.
    /// </summary>
    public CommandResult UnloadDocked(int owner, int structureId, int slot)
    {
        if (!_structures.TryGetValue(structureId, out var structure)) return CommandResult.UnknownStructure;
        if (structure.Owner != owner) return CommandResult.NotOwner;
        var docked = structure.Docked;
        if (docked is null || slot < 0 || slot >= docked.Count) return CommandResult.InvalidArgument;
        var unit = docked[slot];
        // A hold with no resource, or with zero grams, has nothing to unload.
        if (unit.CargoResource is not { } resource || unit.CargoGrams == 0) return CommandResult.InvalidArgument;
        if (!ParkingRuns(structure, null)) return CommandResult.NotRunning;
        int pool = PoolOf(structure);
        // The whole cargo must fit in the pool's free space. There is no partial unload.
        if (FreeGramsFor(pool, resource) < unit.CargoGrams) return CommandResult.CargoFull;
        _structures[pool].StockGrams[(int)resource] += unit.CargoGrams;
        unit.CargoResource = null;
        unit.CargoGrams = 0;
        return CommandResult.Ok;
    }

    private bool Loaded(int unitIndex) => Units.CargoGrams[unitIndex] > 0;

    private bool Damaged(int unitIndex) => Units.Damage[unitIndex] > 0;

    /// <summary>
    /// A running parking structure of the factory's core with room for the kind, lowest id first,
    /// else the core itself.
    /// </summary>
    private StructureState? OverflowSlot(StructureState factory, UnitKind kind, IReadOnlySet<int> running)
    {
        // Candidates are non-core parking structures under the factory's core, taken in ascending
        // id order. The first one that is in the running set and has a slot for the kind wins.
        foreach (var lot in _structures.Values
                     .Where(s => !StructureCatalog.IsCore(s.Kind) && StructureCatalog.Parks(s.Kind)
                                 && s.CoreId == factory.CoreId)
                     .OrderBy(s => s.Id))
            if (running.Contains(lot.Id) && HasSlotFor(lot, kind)) return lot;
        // The core itself is the fallback, under the same running and slot tests. Null means there
        // is nowhere to park.
        return _structures.TryGetValue(factory.CoreId, out var core)
               && running.Contains(core.Id) && HasSlotFor(core, kind) ? core : null;
    }

    private bool ParkOverflow(StructureState factory, UnitKind kind, IReadOnlySet<int> running)
    {
        var slot = OverflowSlot(factory, kind, running);
        // A false reply leaves it to the caller to decide what happens to a vehicle with no place
        // to park.
        if (slot is null) return false;
        (slot.Docked ??= new List<DockedUnit>()).Add(new DockedUnit { Kind = kind });
        PendingDockChanges.Add(slot.Id);
        return true;
    }

    /// <summary>
    /// Choose the core that receives the player's deliveries; zero clears the choice.
    /// </summary>
    public CommandResult SetReceivingCore(int owner, int coreId)
    {
        if (!_players.TryGetValue(owner, out var player)) return CommandResult.UnknownPlayer;
        // A zero coreId skips every check and clears the choice.
        if (coreId != 0)
        {
            if (!_structures.TryGetValue(coreId, out var core)) return CommandResult.UnknownStructure;
            if (core.Owner != owner) return CommandResult.NotOwner;
            if (!StructureCatalog.IsCore(core.Kind)) return CommandResult.InvalidArgument;
            // A husk core cannot be chosen, even when it is owned and is a core.
            if (IsHusk(core)) return CommandResult.NotRunning;
        }
        player.ReceivingCore = coreId;
        return CommandResult.Ok;
    }

    /// <summary>
    /// When this is false, GoOnRails is called after each new plan is added.
    /// </summary>
    public bool PlansAttended { get; private set; }

    /// <summary>
    /// Give units a route or a standing order: stop, attack, waypoints, patrol, guard, follow,
    /// escort, dock or board. Naming a moving waypoint plan that exactly these units make up
    /// extends its route; otherwise a new plan is formed and its first leg issued. Replies with
    /// the plan's id.
    /// </summary>
    public (CommandResult, int) UnitOrder(
        int owner, PlanOp op, int planId, IReadOnlyList<int> unitIds,
        IReadOnlyList<CellId> points, int target, CombatRefKind targetKind = CombatRefKind.Unit,
        bool confirmed = false)
    {
        if (!_players.TryGetValue(owner, out var checkedPlayer))
            return (CommandResult.UnknownPlayer, 0);
        // Op values above 8 are rejected. An order takes 1 to 64 unit ids and at most 8 points.
        if ((byte)op > 8 || unitIds.Count is 0 or > 64 || points.Count > 8)
            return (CommandResult.InvalidArgument, 0);
        var ids = new List<int>(unitIds.Count);
        // Unknown units, units of another owner and repeated ids are dropped without a refusal.
        foreach (int id in unitIds)
        {
            int row = Units.IndexOf(id);
            if (row >= 0 && Units.Owner[row] == owner && !ids.Contains(id)) ids.Add(id);
        }
        // A refusal comes only if none of the listed units survive the filter.
        if (ids.Count is 0) return (CommandResult.UnknownStructure, 0);

        if (op == PlanOp.Stop)
        {
            // Stop takes no points and no target. Every unit leaves its plan with the Stopped
            // reason before movement halts.
            if (points.Count != 0 || target != 0) return (CommandResult.InvalidArgument, 0);
            foreach (int id in ids) LeavePlan(id, PlanEnd.Stopped);
            Movement.Stop(ids);
            return (CommandResult.Ok, 0);
        }
        // Attack is handed to AttackOrder before any point or extension checks.
        if (op == PlanOp.Attack) return AttackOrder(owner, ids, points, new CombatRef(targetKind, target));

        // A plan can be extended only when a nonzero planId names an extendable plan. Otherwise
        // extend stays null and a new plan is formed.
        var extend = planId != 0 ? Extendable(owner, planId, ids, op) : null;
        if (!PointCountFits(op, points.Count, extend is not null))
            return (CommandResult.InvalidArgument, 0);
        // Two equal consecutive points are refused.
        for (int i = 1; i < points.Count; i++)
            if (points[i] == points[i - 1]) return (CommandResult.InvalidArgument, 0);
        // A patrol closes its own loop, so a last point equal to the first is refused.
        if (op == PlanOp.Patrol && points[^1] == points[0])
            return (CommandResult.InvalidArgument, 0);
        // The first new point may not repeat the plan's current last point.
        if (extend is not null && points.Count > 0 && extend.Points[^1] == points[0])
            return (CommandResult.InvalidArgument, 0);
        // Points not yet reached (Count minus Next) plus the new points must not exceed 8. With
        // Count 10, Next 6 and 5 new points, 4 + 5 = 9, so the order is refused.
        if (extend is not null && extend.Points.Count - extend.Next + points.Count > 8)
            return (CommandResult.InvalidArgument, 0);

        switch (op)
        {
            case PlanOp.Follow or PlanOp.Escort:
                var refused = FollowTargetCheck(owner, ids, target);
                if (refused != CommandResult.Ok) return (refused, 0);
                break;
            case PlanOp.Dock:
                if (!_structures.TryGetValue(target, out var structure)) return (CommandResult.UnknownStructure, 0);
                if (structure.Owner != owner) return (CommandResult.NotOwner, 0);
                if (!StructureCatalog.Parks(structure.Kind)) return (CommandResult.InvalidArgument, 0);
                break;
            case PlanOp.Board:
                if (target != 0) return (CommandResult.InvalidArgument, 0);
                // The indexer is safe here because the owner was found at the top of the method.
                if (_players[owner].ShipLanded is null) return (CommandResult.ShipNotLanded, 0);
                break;
            default:
                if (target != 0) return (CommandResult.InvalidArgument, 0);
                break;
        }

        if (extend is not null)
        {
            extend.Points.AddRange(points);
            // Extending a waypoint plan with Follow or Escort turns it into that order toward the
            // target.
            if (op is PlanOp.Follow or PlanOp.Escort)
            {
                extend.Op = op;
                extend.Target = target;
            }
            // Already reached points are dropped from the front while the list holds more than 16,
            // and Next moves down with them. With Count 18 and Next 3, two points go, leaving
            // Count 16 and Next 1. Trimming stops once Next reaches 0.
            while (extend.Points.Count > 16 && extend.Next > 0)
            {
                extend.Points.RemoveAt(0);
                extend.Next--;
            }
            MarkPlansChanged(owner);
            return (CommandResult.Ok, extend.Id);
        }
        // Plans of this owner that keep members outside this order are counted. Eight or more
        // refuse the order.
        if (PlansLeftWith(owner, ids) >= 8)
            return (CommandResult.QueueFull, 0);

        var plan = new UnitPlan { Id = Planner.NextId, Owner = owner, Op = op, Target = target };
        plan.Points.AddRange(points);
        var leaves = ids;
        // With points, the first leg heads to the first point. With a follow order and no points,
        // it heads to the target's current cell.
        if (points.Count > 0 || plan.Following)
        {
            var goal = points.Count > 0 ? points[0]
                : Grid.CellOf(Units.Position[Units.IndexOf(target)]);
            int leg = IssueOwned(owner, ids, goal, planLeg: true);
            if (leg <= 0) return (CommandResult.NoPath, 0);
            // Only the units actually given the new leg's order become members; the rest stay
            // where they were.
            leaves = ids.Where(id => Units.Order[Units.IndexOf(id)] == leg).ToList();
            plan.Leg = leg;
            plan.LegGoal = Movement.GetOrder(leg).Goal;
            plan.LegTick = _planTicks;
        }
        else if (AllInRange(plan, ids))
            plan.State = PlanState.ActPending;
        else if (EndGoal(plan) is { } goalCell
            && IssueOwned(owner, ids, goalCell, planLeg: true) is var first && first > 0)
        {
            leaves = ids.Where(id => Units.Order[Units.IndexOf(id)] == first).ToList();
            plan.Leg = first;
            plan.LegGoal = Movement.GetOrder(first).Goal;
            plan.LegTick = _planTicks;
        }
        else return (CommandResult.NoPath, 0);

        // Joining units first leave their old plans with the Replaced reason, and that can end
        // those plans.
        foreach (int id in leaves) LeavePlan(id, PlanEnd.Replaced);
        Planner.Add(plan);
        foreach (int id in leaves) Planner.Join(plan, id);
        StartPersistentBoardWait(plan);
        MarkPlansChanged(owner);
        if (!PlansAttended) GoOnRails();
        return (CommandResult.Ok, plan.Id);
    }

    public bool InAnyPlan(IReadOnlyList<int> unitIds)
    {
        // An empty list replies false.
        foreach (int id in unitIds)
            if (Planner.PlanOf(id) is not null) return true;
        return false;
    }

    /// <summary>
    /// An extension accepts 1 to 8 points for waypoints and up to 7 for other ops. New plans need
    /// at least one waypoint, at least two patrol points or exactly one guard point.
    /// </summary>
    private static bool PointCountFits(PlanOp op, int count, bool extending) => extending
        ? op == PlanOp.Waypoints ? count is >= 1 and <= 8 : count <= 7
        : op switch
        {
            PlanOp.Waypoints => count >= 1,
            PlanOp.Patrol => count >= 2,   // a closed loop needs its two cells
            PlanOp.Guard => count == 1,    // one place to stand
            PlanOp.Attack => count == 0,   // the target names everything
            _ => count <= 7,
        };

    private UnitPlan? Extendable(int owner, int planId, List<int> ids, PlanOp op)
    {
        // Only waypoint, follow or escort requests can extend a plan.
        if (op != PlanOp.Waypoints && op is not (PlanOp.Follow or PlanOp.Escort)) return null;
        var plan = Planner.Get(planId);
        // The plan must be a running, not-on-rails waypoint plan of this owner, with as many
        // members as there are units in the order.
        if (plan is null || plan.Owner != owner || plan.State != PlanState.Running
            || plan.Op != PlanOp.Waypoints || plan.OnRails
            || plan.Members.Count != ids.Count) return null;
        // Together with the equal count, this makes the member set the same as the distinct
        // ordered ids.
        foreach (int id in plan.Members)
            if (!ids.Contains(id)) return null;
        return plan;
    }

    private int PlansLeftWith(int owner, List<int> ids)
    {
        int dying = 0;
        foreach (var plan in Planner.All)
            if (plan.Owner == owner && plan.Members.Any(m => !ids.Contains(m))) dying++;
        return dying;
    }

    /// The followed unit must exist and stand with the player; a unit ordered to follow its own
    /// plan would keep it from ever resting.
    private CommandResult FollowTargetCheck(int owner, List<int> ids, int target)
    {
        int row = Units.IndexOf(target);
        // A missing target unit is answered with UnknownStructure.
        if (row < 0) return CommandResult.UnknownStructure;
        // A unit cannot follow a member of its own order.
        if (ids.Contains(target)) return CommandResult.InvalidArgument;
        int targetOwner = Units.Owner[row];
        // The target must be the player's own unit or belong to a mutual friend.
        if (targetOwner != owner && !MutualFriends(owner, targetOwner)) return CommandResult.NotOwner;
        var seen = new HashSet<int>();
        // This walks up the chain of follow plans from the target, with seen guarding against
        // cycles. If the chain reaches an ordered unit, a loop would form and the order is
        // refused. For example, if A follows B, ordering B to follow A is refused.
        for (int id = target; Planner.PlanOf(id) is { Following: true } above && seen.Add(above.Id);)
        {
            if (ids.Contains(above.Target)) return CommandResult.InvalidArgument;
            id = above.Target;
        }
        return CommandResult.Ok;
    }

    /// <summary>
    /// A player's friends, by mutual consent. Losing a friend ends every follow or escort plan
    /// across that friendship, for owner and friend alike.
    /// </summary>
    public void SetFriends(int player, IReadOnlyCollection<int>? friends)
    {
        // Clearing the set removes the entry but ends no plans.
        if (friends is null)
        {
            _friends.Remove(player);
            return;
        }
        var set = new HashSet<int>(friends);
        _friends[player] = set;
        // The list is copied first, because EndPlan removes plans from Planner during the loop.
        foreach (var plan in Planner.All.ToList())
        {
            if (!plan.Following) continue;
            int other = UnitOwner(plan.Target);
            // Plans whose target has no known owner, or is the plan owner's own unit, are not
            // cross-friendship plans.
            if (other == 0 || other == plan.Owner) continue;
            // Only plans with this player on one side are reviewed.
            if (plan.Owner != player && other != player) continue;
            int ally = plan.Owner == player ? other : plan.Owner;
            // Because friendship must be mutual, dropping the ally from this player's set alone is
            // enough to end the plan.
            if (!set.Contains(ally)) EndPlan(plan, PlanEnd.AllianceEnded);
        }
    }

    public bool MutualFriends(int a, int b) =>
        _friends.TryGetValue(a, out var sa) && sa.Contains(b)
        && _friends.TryGetValue(b, out var sb) && sb.Contains(a);

    private int UnitOwner(int unit)
    {
        int row = Units.IndexOf(unit);
        // A unit on the map gives its row owner. Otherwise the owner comes from a held record of
        // an on-rails plan, or 0 when neither exists.
        return row >= 0 ? Units.Owner[row] : HeldRecord(unit)?.Owner ?? 0;
    }

    private HeldUnit? HeldRecord(int unit)
    {
        var plan = Planner.PlanOf(unit);
        if (plan is not { OnRails: true }) return null;
        foreach (var held in plan.Held)
            if (held.Id == unit) return held;
        return null;
    }

    private void MarkPlansChanged(int owner) => PlansChanged.Add(owner);

    /// <summary>
    /// Take a unit out of its plan; a plan left without members ends.
    /// </summary>
    private void LeavePlan(int unit, PlanEnd why)
    {
        // A null reply means the unit was in no plan.
        var plan = Planner.Leave(unit);
        if (plan is null) return;
        MarkPlansChanged(plan.Owner);
        // The unit is also removed from every shelter group of the plan.
        plan.Shelter?.ForEach(s => s.Members.Remove(unit));
        if (plan.Members.Count == 0) EndPlan(plan, why);
    }

    private void EndPlan(UnitPlan plan, PlanEnd why, CommandResult refusal = CommandResult.Ok)
    {
        // Held units are returned to the map before the plan is marked ended.
        if (plan.Held.Count > 0) ReturnHeld(plan, SimSeconds, new List<CellId>());
        plan.State = PlanState.Ended;
        plan.End = why;
        plan.Refusal = refusal;
        Planner.Remove(plan);
        _endedPlans.Add(plan);
        // The report buffer is capped at MaxPendingPlanReports, and the oldest report is dropped
        // first.
        if (_endedPlans.Count > MaxPendingPlanReports) _endedPlans.RemoveAt(0);
        MarkPlansChanged(plan.Owner);
    }

    /// <summary>
    /// The owner's plan rows — live plans from the order book, then their endings from the report
    /// buffer.
    /// </summary>
    public List<UnitPlan> PlanTable(int owner) =>
        Planner.All.Where(p => p.Owner == owner).Concat(_endedPlans.Where(p => p.Owner == owner)).ToList();

    /// <summary>
    /// Reading the table clears only this owner's ended reports; live plans stay.
    /// </summary>
    public void PlanTableRead(int owner) => _endedPlans.RemoveAll(p => p.Owner == owner);

    private List<int> OnMap(UnitPlan plan) => plan.Members.Where(id => Units.IndexOf(id) >= 0).ToList();

    /// <summary>
    /// Drop members that are gone and not held, and members now under an order that is neither
    /// the plan's leg nor one of its shelter trips; a plan left without members ends.
    /// </summary>
    private bool Prune(UnitPlan plan)
    {
        for (int i = plan.Members.Count - 1; i >= 0; i--)
        {
            int id = plan.Members[i];
            int row = Units.IndexOf(id);
            // Gone from the map and not held by the plan.
            bool dead = row < 0 && !plan.Held.Any(h => h.Id == id);
            // Under another order that is neither the plan's leg nor a shelter trip of it.
            bool sheltered = row >= 0 && plan.Leg > 0 && Units.Order[row] > 0
                && Units.Order[row] != plan.Leg
                && (plan.Shelter is null || plan.Shelter.All(s => s.Order != Units.Order[row]));
            // Members that are present and either on the leg or on a shelter trip stay.
            if (!dead && !sheltered) continue;
            Planner.Leave(id);
            plan.Shelter?.ForEach(s => s.Members.Remove(id));
            MarkPlansChanged(plan.Owner);
        }
        if (plan.Members.Count > 0) return true;
        // If the plan had sheltered any units, that is given as the end reason. Otherwise the
        // reason is that the members are gone.
        EndPlan(plan, plan.Sheltered > 0 ? PlanEnd.Sheltered : PlanEnd.MembersGone);
        return false;
    }

    private bool IssueLeg(UnitPlan plan, CellId goal, List<int> ids)
    {
        // LegTick is updated even when no leg ends up being issued.
        plan.LegTick = _planTicks;
        if (ids.Count == 0) return false;
        int order = IssueOwned(plan.Owner, ids, goal, planLeg: true);
        if (order <= 0) return false;
        plan.Leg = order;
        plan.LegGoal = Movement.GetOrder(order).Goal;
        foreach (int id in ids)
        {
            int row = Units.IndexOf(id);
            // Units not given the new order leave the plan with the NoWay reason.
            if (row >= 0 && Units.Order[row] != order) LeavePlan(id, PlanEnd.NoWay);
        }
        return true;
    }
}
