/*
 * Turns a cursor target and the current selection of vehicles and optional ship into a
 * SurfaceOrder, which carries a verb, order steps, a credit cost, a label and alternative verbs.
 * Resolve is the entry point: Ctrl forces a move, and terrain, rivals, strays and own units each
 * map straight to one order. Own structures try repair, then dock, then transfer; other targets
 * try boarding, and the first candidate found wins. When nothing applies, the selection moves
 * beside the target and the label gives the first refusal reason. Waypoint and Plan build route
 * and policy steps for at most 64 vehicles. SurveyOverlayState separately combines a manual toggle
 * with selection-driven visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Units;

namespace ManKind.Client;

/// <summary>
/// Pure direct-manipulation decisions for cursor order gestures.
/// </summary>
public static class SurfaceOrderRules
{
    public const double Margin = 2.0;
    public const double DockNearMargin = 4.0;

    /// <summary>
    /// Range thresholds compared with each selected unit's or the ship's Meters. Within range the
    /// order acts at once; beyond it the order first moves closer.
    /// </summary>
    public static double DockMeters => 28.0;
    public static double DockNearExclusionMeters => 34.0;
    public static double BoardMeters => 38.0;
    public static double TransferMeters => 118.0;
    public static double BuilderMeters => 58.0;
    public static double ShipBuilderMeters => 148.0;
    /// <summary>
    /// Caps how many units a single dock order covers, even when the structure has more free slots.
    /// </summary>
    public const int MaxChain = 9;

    public static SurfaceOrder Resolve(SurfaceTarget target, IReadOnlyList<SelectedVehicle> units, SelectedShip? ship, bool ctrl)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(units);
        // An empty selection or an empty target yields a no-op order with an empty label.
        if (target.Kind == TargetKind.Nothing || (units.Count == 0 && ship == null))
            return SurfaceOrder.None("");
        // Ctrl overrides every target kind, including rivals and strays.
        if (ctrl)
            return Move(units, ship, target.Cell, forced: true);

        switch (target.Kind)
        {
            case TargetKind.Terrain:
                return Move(units, ship, target.Cell);
            case TargetKind.Rival:
                // Rivals get no order, but Move is still offered as an alternative.
                return SurfaceOrder.None($"{target.Name} · no order (Ctrl: move here)", [SurfaceVerb.Move]);
            case TargetKind.Stray:
                return Attack(target, units, ship);
            case TargetKind.OwnUnit:
                return MoveBeside(units, ship, target.Anchor, Go(units, ship) + " to the " + target.Name, SurfaceVerb.Move);
        }

        // Only target kinds not handled by the switch reach this point.
        var options = new List<SurfaceOrder>();
        // Collects the first refusal reason. Callees assign it with ??=, so a later check never
        // overwrites an earlier reason.
        string? refusal = null;
        // The call order sets priority: a possible repair outranks docking, which outranks
        // unloading the ship's hold.
        if (target.Kind == TargetKind.OwnStructure)
        {
            var repair = Repair(target, units, ship);
            if (repair != null) options.Add(repair);
            var dock = Dock(target, units, ship, ref refusal);
            if (dock != null) options.Add(dock);
            var unload = Transfer(target, units, ship, ref refusal);
            if (unload != null) options.Add(unload);
        }
        else
        {
            var board = Board(target, units, ship, ref refusal);
            if (board != null) options.Add(board);
        }
        // The chosen order lists the other candidates and Move as alternatives. If repair and dock
        // both apply, repair wins and the alternatives are [Dock, Move].
        var alternatives = options.Skip(1).Select(o => o.Verb).Append(SurfaceVerb.Move).ToArray();
        if (options.Count > 0)
            return options[0] with { Alternatives = alternatives };

        // A ship target is approached at its anchor; any other target at the clicked cell.
        var goal = target.Kind == TargetKind.OwnShip ? target.Anchor : target.Cell;
        // With a refusal, the label reads like "Every berth is taken · move beside". Otherwise it
        // reads like "Move beside the <name>".
        string why = refusal != null ? refusal + " · " + (units.Count == 0 ? "fly" : "move") + " beside"
                                     : Go(units, ship) + " beside the " + target.Name;
        return MoveBeside(units, ship, goal, why, SurfaceVerb.Move);
    }

    public static SurfaceOrder Move(IReadOnlyList<SelectedVehicle> units, SelectedShip? ship, CellId cell, bool forced = false)
    {
        if (units.Count == 0 && ship == null)
            return SurfaceOrder.None("");
        // For example, 3 vehicles plus the ship give "Move 3 vehicles and the ship here"; a
        // ship-only selection gives "Fly the ship here".
        string what = units.Count == 0 ? "the ship" : Count(units.Count, "vehicle") + (ship != null ? " and the ship" : "");
        return new SurfaceOrder(SurfaceVerb.Move, MoveSteps(units, ship, cell), 0,
            $"{(units.Count == 0 ? "Fly" : "Move")} {what} here{(forced ? " (forced)" : "")}", []);
    }

    /// <summary>Adds a route point for the vehicles; the ship takes no route and stays.</summary>
    public static SurfaceOrder Waypoint(SurfaceTarget target, IReadOnlyList<SelectedVehicle> units, SelectedShip? ship)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(units);
        // A ship-only selection gets an explanatory label, because only vehicles take routes.
        if (target.Kind == TargetKind.Nothing || units.Count == 0)
            return SurfaceOrder.None(units.Count == 0 && ship != null ? "Only vehicles take routes" : "");
        // Only the first 64 vehicles get the route. With 70 selected, the label adds " · 6 stay".
        var stayers = units.Take(64).ToList();
        var ids = Ids(stayers);
        var stay = ship != null ? " · the ship stays" : "";
        var over = units.Count > stayers.Count ? $" · {units.Count - stayers.Count} stay" : "";

        // A route may end in docking only if the structure parks vehicles and Refusal finds it
        // finished, running and with free slots.
        if (target.Kind == TargetKind.OwnStructure && StructureCatalog.Parks(target.Structure) && Refusal(target) == null)
        {
            var spec = StructureCatalog.Get(target.Structure);
            var fits = stayers.Where(u => MayPark(u.Kind, spec)).Take(target.FreeSlots).ToList();
            // Every capped vehicle must fit and have a slot. For example, 3 fitting vehicles and 2
            // free slots fall through to a plain waypoint.
            if (fits.Count == stayers.Count)
                return new SurfaceOrder(SurfaceVerb.Dock, [new OrderStep(StepKind.Waypoint, ids,
                        target.Anchor, target.Id, PlanOp.Dock, [])], 0,
                    $"Route ends: dock {Count(fits.Count, "vehicle")} in {target.Name}{over}{stay}", []);
        }
        // A route may end in boarding only if the ship is idle, has a berth per vehicle and every
        // vehicle passes the same boardability filter Board uses.
        if (target.Kind == TargetKind.OwnShip && target.ShipIdle && stayers.Count <= target.FreeBerths)
        {
            if (stayers.All(u => u.Kind != UnitKind.Generic && !u.Loaded && !u.Damaged))
                return new SurfaceOrder(SurfaceVerb.Board, [new OrderStep(StepKind.Waypoint, ids,
                        target.Anchor, 0, PlanOp.Board, [])], 0,
                    $"Route ends: board {Count(stayers.Count, "vehicle")}{over}", []);
        }
        // Ships and strays are routed to their anchor; other targets to the clicked cell.
        var goal = target.Kind is TargetKind.OwnShip or TargetKind.Stray ? target.Anchor : target.Cell;
        return new SurfaceOrder(SurfaceVerb.Move, [new OrderStep(StepKind.Waypoint, ids,
                goal, 0, PlanOp.Waypoints, [goal])], 0,
            $"Add a waypoint · {Count(stayers.Count, "vehicle")}{over}{stay}", []);
    }

    public static SurfaceOrder Plan(PlanOp op, IReadOnlyList<SelectedVehicle> units,
        IReadOnlyList<CellId> points, int target, string words)
    {
        if (units.Count == 0)
            return SurfaceOrder.None("");
        var stayers = units.Take(64).ToList();
        var over = units.Count > stayers.Count ? $" · {units.Count - stayers.Count} stay" : "";
        // A SetPolicy step for the capped vehicles. It uses the first point as its cell, or
        // default when there are no points, and passes target and op through.
        return new SurfaceOrder(SurfaceVerb.Move, [new OrderStep(StepKind.SetPolicy, Ids(stayers),
                points.Count > 0 ? points[0] : default, target, op, [.. points])], 0,
            words + over, []);
    }

    private static SurfaceOrder MoveBeside(IReadOnlyList<SelectedVehicle> units, SelectedShip? ship, CellId goal, string words, SurfaceVerb verb) =>
        new(verb, MoveSteps(units, ship, goal), 0, words, []);

    /// <summary>
    /// Builds at most two steps sharing one goal: vehicles first, then the ship. Either step is
    /// left out when its side of the selection is empty.
    /// </summary>
    private static OrderStep[] MoveSteps(IReadOnlyList<SelectedVehicle> units, SelectedShip? ship, CellId goal)
    {
        var steps = new List<OrderStep>(2);
        if (units.Count > 0)
            steps.Add(new OrderStep(StepKind.MoveUnits, Ids(units), goal, 0, PlanOp.Stop, null));
        if (ship != null)
            steps.Add(new OrderStep(StepKind.MoveShip, [], goal, 0, PlanOp.Stop, null));
        return steps.ToArray();
    }

    /// <summary>
    /// Cursor-targeted attack. Only armed vehicles advance; the rest stay.
    /// </summary>
    private static SurfaceOrder Attack(SurfaceTarget target, IReadOnlyList<SelectedVehicle> units, SelectedShip? ship)
    {
        // Only armed vehicles join the attack, capped at 64. Armed vehicles past the cap are then
        // counted as staying.
        var armed = units.Where(u => IsArmed(u.Kind)).Take(64).ToList();
        if (armed.Count == 0)
            return SurfaceOrder.None($"{target.Name} · no armed vehicle selected (Ctrl: move here)", [SurfaceVerb.Move]);
        // A single kind uses its catalog name, such as "2 <name>s"; a mixed group reads "N armed
        // vehicles".
        string noun = armed.All(u => u.Kind == armed[0].Kind)
            ? Count(armed.Count, UnitCatalog.Get(armed[0].Kind).Name)
            : Count(armed.Count, "armed vehicle");
        string stay = Stays(units.Where(u => !armed.Contains(u)), ship != null);
        return new SurfaceOrder(SurfaceVerb.Attack,
            [new OrderStep(StepKind.Attack, Ids(armed), target.Anchor, target.Id, PlanOp.Attack, [])], 0,
            $"Attack the {target.Name} · {noun}{stay}",
            [SurfaceVerb.Move]);
    }

    /// <summary>
    /// Checks the bounds first, so a kind outside the catalog counts as unarmed instead of being
    /// looked up.
    /// </summary>
    public static bool IsArmed(UnitKind kind) =>
        (int)kind < UnitCatalog.All.Length && UnitCatalog.Get(kind).Weapon != null;

    /// <summary>Repair on the structure itself.</summary>
    private static SurfaceOrder? Repair(SurfaceTarget target, IReadOnlyList<SelectedVehicle> units, SelectedShip? ship)
    {
        // Repair is offered only for a finished structure with an unpaid amount above zero.
        if (!target.Finished || target.Unpaid <= 0)
            return null;
        var spec = StructureCatalog.Get(target.Structure);
        var vans = units.Where(u => u.Kind == UnitKind.GroundBuilder).ToList();
        // The ship helps only when it is idle and the structure allows ship building.
        bool shipBuilds = ship is { Idle: true } && spec.ShipCanBuild;
        if (vans.Count == 0 && !shipBuilds)
            return null;
        long mine = ManKind.Sim.Simulation.Repair.StructureCost(target.Structure, target.Unpaid);
        // The ship is reported as staying only when it takes no part in the repair.
        string stay = Stays(units.Where(u => u.Kind != UnitKind.GroundBuilder), ship != null && !shipBuilds);
        // One builder in range, or the ship in range, is enough to repair at once with the cost
        // attached. Otherwise an approach step is issued with zero cost.
        if (vans.Any(b => b.Meters <= SurfaceOrderRules.BuilderMeters) || shipBuilds && ship!.Meters <= SurfaceOrderRules.ShipBuilderMeters)
            return new SurfaceOrder(SurfaceVerb.Repair,
                [new OrderStep(StepKind.RepairStructure, [], default, target.Id, PlanOp.Stop, null)], mine,
                $"Repair {target.Name} · {mine:N0} cr{stay}", []);
        // The approach sends the builders when there are any; the ship moves only when no builders
        // are selected.
        var approach = vans.Count > 0
            ? new OrderStep(StepKind.MoveUnits, Ids(vans), target.Anchor, 0, PlanOp.Stop, null)
            : new OrderStep(StepKind.MoveShip, [], target.Anchor, 0, PlanOp.Stop, null);
        // The label shows the distance of the nearest builder, or of the ship.
        double close = vans.Count > 0 ? vans.Min(b => b.Meters) : ship!.Meters;
        return new SurfaceOrder(SurfaceVerb.Repair, [approach], 0,
            $"Move closer to repair {target.Name} · {mine:N0} cr · {close:0} m{stay}", []);
    }

    private static SurfaceOrder? Dock(SurfaceTarget target, IReadOnlyList<SelectedVehicle> units, SelectedShip? ship, ref string? why)
    {
        if (!StructureCatalog.Parks(target.Structure))
            return null;
        var spec = StructureCatalog.Get(target.Structure);
        // Units are sorted nearest first, with ties broken by Id, so the later Take keeps the
        // closest units.
        var unitsInRange = units.Where(u => MayPark(u.Kind, spec))
            .OrderBy(u => u.Meters).ThenBy(u => u.Id).ToList();
        if (unitsInRange.Count == 0)
            return null;
        string? refusal = Refusal(target);
        // A refusal is recorded only when some selected unit could have parked.
        if (refusal != null) { why ??= refusal; return null; }
        // For example, with 12 free slots and MaxChain 9, nine units are covered and the rest are
        // listed as staying.
        var covered = unitsInRange.Take(Math.Min(target.FreeSlots, MaxChain)).ToList();
        string stay = Stays(units.Where(u => !covered.Contains(u)), ship != null);
        string room = $"{target.FreeSlots} of {spec.ParkingSlots} slots free";
        // Docks at once only when every covered unit is within DockMeters, not just the nearest
        // one.
        if (covered.All(u => u.Meters <= SurfaceOrderRules.DockMeters))
        {
            // A single DockNear step carrying every covered unit is used only when every parkable
            // selected unit is already in range and no unselected unit is within the exclusion
            // distance. Otherwise each covered unit gets its own DockUnit step, so nothing outside
            // the selection is pulled in.
            var unsortedParked = unitsInRange.All(u => u.Meters <= SurfaceOrderRules.DockMeters)
                                 && target.NearestUnselectedMeters > SurfaceOrderRules.DockNearExclusionMeters;
            OrderStep[] steps = unsortedParked
                ? [new OrderStep(StepKind.DockNear, Ids(covered), default, target.Id, PlanOp.Stop, null)]
                : covered.Select(u => new OrderStep(StepKind.DockUnit, [u.Id], default, target.Id, PlanOp.Stop, null)).ToArray();
            return new SurfaceOrder(SurfaceVerb.Dock,
                steps, 0,
                $"Dock {covered.Count} in {target.Name} · {room}{stay}", []);
        }
        // Otherwise a combined order moves the covered units to the anchor and docks them. The
        // label shows the farthest covered distance.
        var ids = Ids(covered);
        return new SurfaceOrder(SurfaceVerb.Dock,
            [new OrderStep(StepKind.UnitOrder, ids, target.Anchor, target.Id, PlanOp.Dock, [])], 0,
            $"Move, then dock {covered.Count} in {target.Name} · {covered.Max(u => u.Meters):0} m · {room}{stay}", []);
    }

    private static SurfaceOrder? Board(SurfaceTarget target, IReadOnlyList<SelectedVehicle> units, SelectedShip? ship, ref string? why)
    {
        // Boarding applies only to an own ship with vehicles selected.
        if (target.Kind != TargetKind.OwnShip || units.Count == 0)
            return null;
        // The checks run in a fixed order, so the first failing one supplies the reason: flying,
        // then full, then nobody boardable.
        if (!target.ShipIdle)
        {
            why ??= "The ship is flying";
            return null;
        }
        if (target.FreeBerths <= 0)
        {
            why ??= "Every berth is taken";
            return null;
        }
        // Generic, loaded or damaged vehicles cannot board. The rest are sorted nearest first so
        // that the free berths go to the closest.
        var boardable = units.Where(u => u.Kind != UnitKind.Generic && !u.Loaded && !u.Damaged)
            .OrderBy(u => u.Meters).ThenBy(u => u.Id).ToList();
        if (boardable.Count == 0)
        {
            why ??= "Nobody can board (unload or repair first)";
            return null;
        }
        var covered = boardable.Take(target.FreeBerths).ToList();
        string stay = Stays(units.Where(u => !covered.Contains(u)), ship != null);
        // The label reports free berths out of four.
        string room = $"{target.FreeBerths} of {4} berths free";
        var ids = Ids(covered);
        // LoadShip needs no cell because every covered vehicle is already within BoardMeters.
        if (covered.All(u => u.Meters <= BoardMeters))
            return new SurfaceOrder(SurfaceVerb.Board,
                [new OrderStep(StepKind.LoadShip, ids, default, 0, PlanOp.Stop, null)], 0,
                $"Board {covered.Count} · {room}{stay}", []);
        return new SurfaceOrder(SurfaceVerb.Board,
            [new OrderStep(StepKind.UnitOrder, ids, target.Anchor, 0, PlanOp.Board, [])], 0,
            $"Move, then board {covered.Count} · {covered.Max(u => u.Meters):0} m · {room}{stay}", []);
    }

    private static SurfaceOrder? Transfer(SurfaceTarget target, IReadOnlyList<SelectedVehicle> units, SelectedShip? ship, ref string? why)
    {
        // Unloading applies only to a ship-only selection whose ship is idle, holds vehicles, and
        // targets a structure that parks them.
        if (units.Count > 0 || ship == null || !ship.Idle || ship.Held.Count == 0 || !StructureCatalog.Parks(target.Structure))
            return null;
        var spec = StructureCatalog.Get(target.Structure);
        string? refusal = Refusal(target);
        if (refusal != null) { why ??= refusal; return null; }
        // Counts the held vehicles small enough for this structure.
        int fits = ship.Held.Count(k => UnitCatalog.Get(k).Size <= spec.MaxVehicleSize);
        if (fits == 0) { why ??= target.Name + " takes nothing in the hold"; return null; }
        // All fitting vehicles must have room at once. For example, 3 fitting and 2 free slots are
        // refused.
        if (fits > target.FreeSlots) { why ??= target.Name + " has no room for the hold"; return null; }
        string noun = Count(fits, "vehicle");
        // Within TransferMeters the hold unloads directly; otherwise the ship first flies to the
        // anchor.
        return ship.Meters <= SurfaceOrderRules.TransferMeters
            ? new SurfaceOrder(SurfaceVerb.Transfer,
                [new OrderStep(StepKind.TransferShipVehicles, [], default, target.Id, PlanOp.Stop, null)], 0,
                $"Unload {noun} into {target.Name}", [])
            : new SurfaceOrder(SurfaceVerb.Transfer,
                [new OrderStep(StepKind.MoveShip, [], target.Anchor, 0, PlanOp.Stop, null)], 0,
                $"Fly closer to unload {noun} into {target.Name} · {ship.Meters:0} m", []);
    }

    /// <summary>Only vehicles that fit the structure may park in it.</summary>
    private static bool MayPark(UnitKind kind, StructureSpec spec) =>
        kind != UnitKind.Generic && UnitCatalog.Get(kind).Size <= spec.MaxVehicleSize;

    /// <summary>
    /// Checks in order unfinished, not running, then full. The first match becomes the reason, and
    /// null means docking is allowed.
    /// </summary>
    private static string? Refusal(SurfaceTarget target)
    {
        if (!target.Finished) return target.Name + " unfinished";
        if (!target.Running) return target.Name + " not running";
        return target.FreeSlots > 0 ? null : target.Name + " full";
    }

    private static int[] Ids(IEnumerable<SelectedVehicle> units) => units.Select(u => u.Id).ToArray();
    private static string Go(IReadOnlyList<SelectedVehicle> units, SelectedShip? ship) => units.Count == 0 && ship != null ? "Fly" : "Move";
    /// <summary>
    /// For example, "1 vehicle", "0 vehicles", "5 vehicles".
    /// </summary>
    private static string Count(int n, string what) => n == 1 ? "1 " + what : $"{n} {what}s";
    private static string Stays(IEnumerable<SelectedVehicle> left, bool ship)
    {
        var rest = left.ToList();
        // One leftover unit is named by its catalog name, and several are counted as "N stay". The
        // ship suffix is appended after either.
        return (rest.Count switch { 0 => "", 1 => " · " + UnitCatalog.Get(rest[0].Kind).Name + " stays", _ => $" · {rest.Count} stay" }) + (ship ? " · the ship stays" : "");
    }
}

/// <summary>Tracks whether the survey overlay shows, by manual toggle or by selection.</summary>
public sealed class SurveyOverlayState
{
    /// <summary>
    /// When set, hides the overlay that the selection alone would show; it has no effect on the
    /// manual toggle.
    /// </summary>
    private bool _selectionSuppressed;

    public bool ManualActive { get; private set; }
    public bool SelectionActive { get; private set; }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the manual toggle shows the overlay regardless of
    /// suppression.
    /// </summary>
    public bool Active => ManualActive || SelectionActive && !_selectionSuppressed;

    public void Reset(bool manualActive = false)
    {
        ManualActive = manualActive;
        SelectionActive = false;
        _selectionSuppressed = false;
    }

    /// <summary>A changed selection state clears suppression; the same state keeps it.</summary>
    public void Select(bool active)
    {
        // Reselecting the same state returns early, so a suppression the user set survives.
        if (SelectionActive == active)
            return;
        SelectionActive = active;
        _selectionSuppressed = false;
    }

    public void SetManual(bool active)
    {
        ManualActive = active;
        // Turning the manual toggle off while the selection is active suppresses the selection
        // overlay, so the overlay actually hides. Turning the toggle on clears suppression.
        _selectionSuppressed = SelectionActive && !active;
    }

    public void ResumeSelection()
    {
        // Lifts suppression only while the selection is active; otherwise the state is left
        // unchanged.
        if (SelectionActive)
            _selectionSuppressed = false;
    }
}
