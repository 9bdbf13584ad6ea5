namespace ManKind.Sim.Simulation;

using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;

/// <summary>
/// Standing plans: the per-tick sweep that steps each live plan by its state
/// and op, the act a dock or board plan performs on arrival, attack-plan
/// bookkeeping and the threat check that shelters unarmed guards.
/// </summary>
public sealed partial class PlanetSimulation
{
  /// <summary>
  /// One pass over the standing plans while attended: every live plan that is
  /// not on rails is pruned, then stepped by its state and op.
  /// </summary>
  private void TickPlans()
  {
    _planTicks++;
    if (PlansAttended && Planner.Count > 0)
      foreach (var plan in Planner.All.ToList())
        // A step earlier in this pass can end a plan; a plan since ended is
        // skipped rather than stepped under a stale handle.
        if (!plan.OnRails && Planner.Get(plan.Id) == plan
            && Prune(plan))
          {
            if (plan.State == PlanState.Sheltering) StepShelter(plan);
            // Sheltering can end the plan, so its handle is checked again before it is stepped.
            if (Planner.Get(plan.Id) != plan) continue;
            // A plan waiting to act does nothing but wait for its act, whatever its op.
            if (plan.State == PlanState.ActPending) { StepActPending(plan); continue; }
            switch (plan.Op)
            {
              case PlanOp.Attack: StepAttack(plan); break;
              case PlanOp.Guard: StepGuard(plan); break;
              // Follow and escort walk their route points first like any route; only once the
              // points run out do they track the target.
              case PlanOp.Follow or PlanOp.Escort when plan.Next >= plan.Points.Count:
                StepFollow(plan); break;
              default: StepRoute(plan); break;
            }
          }
  }

  /// <summary>plans.md &#167;6: the per-leg advance for every op with a route.</summary>
  private void StepRoute(UnitPlan plan)
  {
    if (plan.Leg > 0)
    {
      // An order this plan issued still standing belongs to it. Any
      // completion of the leg lets the plan proceed.
      if (Movement.GetOrder(plan.Leg) != null) return;
      // The finished leg is cleared before the next one is chosen, so a leg that fails to issue
      // never leaves a stale order id on the plan.
      plan.Leg = 0;
      if (plan.Next < plan.Points.Count)
      {
        // A patrol wraps back to the first point and never runs off the end; every other op moves
        // to the next index, which may equal Points.Count. With 3 points, Next 2 becomes 0 for a
        // patrol and 3 otherwise.
        plan.Next = plan.Op == PlanOp.Patrol
          ? (plan.Next + 1) % plan.Points.Count
          : plan.Next + 1;
        plan.Skips = 0;
        MarkPlansChanged(plan.Owner);
      }
      else
      {
        // Next was already past the last point, so the completed leg was the end leg to the dock
        // target or ship.
        Arrived(plan);
        return;
      }
    }

    // Each point that cannot be reached is skipped and the next one is tried at once. The loop
    // ends when a leg issues, the plan ends, or the points run out.
    while (true)
    {
      if (plan.Next >= plan.Points.Count)
      {
        // Follow, escort and guard fall through here without ending; their own steps take over
        // once Next is past the end.
        if (plan.Op == PlanOp.Waypoints) EndPlan(plan, PlanEnd.Done);
        else if (plan.Op is PlanOp.Dock or PlanOp.Board) StartEndLeg(plan);
        return;
      }
      var goal = plan.Points[plan.Next];
      if (IssueLeg(plan, goal, OnMap(plan))) return;
      if (Planner.Get(plan.Id) != plan) return; // issuance ended the plan
      plan.Skips++;
      if (plan.Op == PlanOp.Patrol)
      {
        // Once Points.Count - 1 points in a row have failed, the patrol has no reachable point
        // left and ends. With 4 points it ends on the third failure in a row.
        if (plan.Skips >= plan.Points.Count - 1) { EndPlan(plan, PlanEnd.NoWay); return; }
        plan.Next = (plan.Next + 1) % plan.Points.Count;
      }
      else plan.Next++;
      MarkPlansChanged(plan.Owner);
    }
  }

  /// <summary>
  /// plans.md &#167;7: the standing approach to the dock target or the ship.
  /// An approach already within the range it needs arrives at once.
  /// </summary>
  private void StartEndLeg(UnitPlan plan)
  {
    var members = OnMap(plan);
    // Members already close enough need no leg; they arrive this tick.
    if (AllInRange(plan, members)) { Arrived(plan); return; }
    if (EndGoal(plan) is not CellId goal)
    {
      // The target is gone: a dock target gone is refused; a ship gone ends
      // the plan as such.
      if (plan.Op == PlanOp.Dock) EndPlan(plan, PlanEnd.Refused, CommandResult.UnknownStructure);
      else EndPlan(plan, PlanEnd.ShipGone);
    }
    else if (!IssueLeg(plan, goal, members))
      // A plan the failed issuance already ended is not ended again.
      if (Planner.Get(plan.Id) == plan) EndPlan(plan, PlanEnd.NoWay);
  }

  /// <summary>The standing end goal of a dock or board plan, by target.</summary>
  private CellId? EndGoal(UnitPlan plan) => plan.Op switch
  {
    PlanOp.Dock => _structures.TryGetValue(plan.Target, out var st) ? st.Anchor : null,
    PlanOp.Board => _players.TryGetValue(plan.Owner, out var pl) ? pl.ShipLanded : null,
    _ => null,
  };

  /// <summary>plans.md &#167;7: arrival is every member within the op&apos;s own range.</summary>
  private bool AllInRange(UnitPlan plan, List<int> members)
  {
    // With no goal or no members on the map, arrival is never reported. A member no longer on the
    // map does not block arrival.
    if (EndGoal(plan) is not CellId goal || members.Count == 0) return false;
    var at = Grid.CellCenter(goal);
    // A dock counts a member within 30 m of the anchor cell's center as arrived; a board uses the
    // boarding range.
    var range = plan.Op == PlanOp.Dock ? 30.0 : BoardingRangeMeters;
    foreach (var id in members)
    {
      var i = Units.IndexOf(id);
      if (i >= 0 && Meters(Units.Position[i], at) > range) return false;
    }
    return true;
  }

  /// <summary>plans.md &#167;7: arrival — <c>Dock</c> acts this tick; the others wait to act.</summary>
  private void Arrived(UnitPlan plan)
  {
    plan.Leg = 0;
    if (plan.Op == PlanOp.Dock) ActOnArrival(plan, attended: true);
    else
    {
      plan.State = PlanState.ActPending;
      // The goal at arrival is kept so that a later move of the landed ship can be detected; if
      // the goal is gone, the previous leg goal stays.
      plan.LegGoal = EndGoal(plan) is CellId goal ? goal : plan.LegGoal;
      StartPersistentBoardWait(plan);
      MarkPlansChanged(plan.Owner);
    }
  }

  /// <summary>plans.md &#167;5/&#167;8: the act wait, until it acts or lapses.</summary>
  private void StepActPending(UnitPlan plan)
  {
    if (plan.Op == PlanOp.Dock) { ActOnArrival(plan, attended: true); return; }
    if (plan.Op != PlanOp.Board) return;
    // While a persistent board wait holds, the plan is left alone.
    if (PersistentBoard(plan)) return;
    if (EndGoal(plan) is not CellId goal
        || !_players.TryGetValue(plan.Owner, out var lander)
        || lander.ShipLanded != goal)
    {
      EndPlan(plan, PlanEnd.ShipGone);
      return;
    }
    if (!ShipIdle(lander))
    {
      // A ship that stays busy for the lapse time ends the plan.
      if (plan.WaitSince < 0) plan.WaitSince = SimSeconds;
      else if (SimSeconds - plan.WaitSince >= OverCapLapseSeconds) EndPlan(plan, PlanEnd.ShipWait);
      return;
    }
    plan.WaitSince = -1;
    var members = OnMap(plan);
    // The ship is still where the plan arrived, or every member is already in range, so the plan
    // keeps waiting to act.
    if (goal == plan.LegGoal || AllInRange(plan, members)) return;
    plan.State = PlanState.Running;
    // Setting Next to the point count makes the next leg the end leg, so its completion leads to
    // arrival again.
    plan.Next = plan.Points.Count; // the tail after the leg's end
    if (!IssueLeg(plan, goal, members) && Planner.Get(plan.Id) == plan) EndPlan(plan, PlanEnd.NoWay);
    MarkPlansChanged(plan.Owner);
  }

  /// <summary>plans.md &#167;9: follow and escort — re-read the target, hold inside the op&apos;s band.</summary>
  private void StepFollow(UnitPlan plan)
  {
    var targetAt = Units.IndexOf(plan.Target);
    if (targetAt < 0) { EndPlan(plan, PlanEnd.TargetGone); return; }
    // Follow legs are reissued at most once every 20 plan ticks.
    if (_planTicks - plan.LegTick < 20) return;
    var at = Units.Position[targetAt];
    var legging = plan.Leg > 0 && Movement.GetOrder(plan.Leg) != null;
    // With no leg standing, any member more than 8 m from the target starts a chase. With a leg
    // standing, a new chase starts only when the target has drifted 8 m or more from the leg's
    // goal.
    var chase = !legging
      ? Members(plan).Any(i => Meters(Units.Position[i], at) > 8.0)
      : Meters(at, Grid.CellCenter(plan.LegGoal)) >= 8.0;
    // Escort also closes in when any member is more than 16 m from the target, but only when no
    // leg stands.
    var covered = plan.Op == PlanOp.Escort && !legging
      && Members(plan).Any(i => Meters(Units.Position[i], at) > 16.0);
    if (!chase && !covered) return;
    IssueLeg(plan, Grid.CellOf(at), OnMap(plan));
  }

  /// <summary>The unit indices of a plan&apos;s members still on the map.</summary>
  private IEnumerable<int> Members(UnitPlan plan)
  {
    foreach (var id in plan.Members)
    {
      var i = Units.IndexOf(id);
      if (i >= 0) yield return i;
    }
  }

  /// <summary>
  /// Guard: once no leg stands, members that strayed from the post and are
  /// not sheltering are sent back to it.
  /// </summary>
  private void StepGuard(UnitPlan plan)
  {
    if (plan.Leg > 0 && Movement.GetOrder(plan.Leg) != null) return;
    if (_planTicks - plan.LegTick < 20) return;
    var post = Grid.CellCenter(plan.Points[0]);
    var strayed = new List<int>();
    foreach (var id in plan.Members)
    {
      var i = Units.IndexOf(id);
      // Only members more than 16 m from the post are sent back; sheltering members stay where
      // their shelter put them.
      if (i >= 0 && Meters(Units.Position[i], post) > 16.0
          && (plan.Shelter == null || !plan.Shelter.Any(s => s.Members.Contains(id))))
        strayed.Add(id);
    }
    if (strayed.Count > 0) IssueLeg(plan, plan.Points[0], strayed);
  }

  /// <summary>
  /// Standing attack on a stray: only armed ids whose weapon engages the
  /// target&apos;s layer are kept. The previous plan of every member taken
  /// retires.
  /// </summary>
  /// <remarks>
  /// A member already standing inside its own band of a seen target is
  /// stationed and stopped so it fires from where it stands; only the rest
  /// chase the target. A chase that cannot be issued refuses the order.
  /// </remarks>
  private (CommandResult, int) AttackOrder(
    int owner, List<int> ids, IReadOnlyList<CellId> points, CombatRef target)
  {
    // An attack takes no route points; it goes straight for its target.
    if (points.Count != 0) return (CommandResult.InvalidArgument, 0);
    var array = ids.Where(id => ArmedSpec(id) != null).ToList();
    // When no id is armed, the order is refused as NotOwner.
    if (array.Count == 0) return (CommandResult.NotOwner, 0);
    if (target.Kind != CombatRefKind.Stray || _combat is not { } c
      || !c.StrayById.TryGetValue(target.Id, out var stray))
      return (CommandResult.InvalidArgument, 0);
    var layer = c.Spec(stray.Kind).Layer;
    var members = array
      .Where(id => (ArmedSpec(id)!.Weapon!.Targets & layer) != 0)
      .ToList();
    if (members.Count == 0) return (CommandResult.InvalidArgument, 0);
    // An owner with eight or more plans left for these members is refused.
    if (PlansLeftWith(owner, members) >= 8) return (CommandResult.QueueFull, 0);
    var plan = new UnitPlan
    {
      Id = Planner.NextId,
      Owner = owner,
      Op = PlanOp.Attack,
      Target = stray.Id,
      TargetKind = CombatRefKind.Stray,
      LastSeen = Seen(c, owner, stray.Position) ? SimSeconds : -1,
    };
    var (stationed, chasing) = AttackReach(c, plan, members, stray);
    var displaced = new List<int>(stationed);

    if (chasing.Count > 0)
    {
      var leg = IssueOwned(
        owner, chasing, Grid.CellOf(stray.Position), planLeg: true);
      if (leg <= 0) return (CommandResult.NoPath, 0);
      // Only chasers that took the new order leave their old plans. Chasers that did not take it
      // stay outside this plan.
      displaced.AddRange(chasing.Where(
        id => Units.Order[Units.IndexOf(id)] == leg));
      plan.Leg = leg;
      plan.LegGoal = Movement.GetOrder(leg)!.Goal;
      plan.LegTick = _planTicks;
    }
    // Stationed members stop where they stand so they fire from the band
    // instead of walking on.
    if (stationed.Count > 0) Movement.Stop(stationed);
    // Members leave their previous plans before the new plan is added, so that no unit is in two
    // plans at once.
    foreach (var id in displaced) LeavePlan(id, PlanEnd.Replaced);
    Planner.Add(plan);
    // Only displaced members join: every stationed member and each chaser that took the leg.
    foreach (var id in members.Where(displaced.Contains)) Planner.Join(plan, id);
    MarkPlansChanged(owner);
    if (!PlansAttended) GoOnRails();
    return (CommandResult.Ok, plan.Id);
  }

  private UnitSpec? ArmedSpec(int unit)
  {
    var at = Units.IndexOf(unit);
    // A kind beyond the catalog counts as unarmed.
    return at >= 0 && Units.Kind[at] < UnitCatalog.All.Length
      ? UnitCatalog.Get((UnitKind) Units.Kind[at]).Weapon == null
        ? null
        : UnitCatalog.Get((UnitKind) Units.Kind[at])
      : null;
  }

  /// <summary>
  /// Split the set by whether each armed member is <b>standing inside its own
  /// band of a seen</b> target.
  /// </summary>
  private (List<int> Stationed, List<int> Chasing) AttackReach(
    CombatStore c, UnitPlan plan, IEnumerable<int> members, Stray stray)
  {
    var stationed = new List<int>();
    var chasing = new List<int>();
    var observed = Seen(c, plan.Owner, stray.Position);
    foreach (var id in members)
    {
      var i = Units.IndexOf(id);
      if (i < 0 || ArmedSpec(id) is not { } spec) continue;
      (observed && spec.Weapon.InBand(Meters(Units.Position[i], stray.Position))
          ? stationed
          : chasing).Add(id);
    }
    return (stationed, chasing);
  }

  /// <summary>combat.md &#167;8 Attack &#183; StepAttack.</summary>
  private void StepAttack(UnitPlan plan)
  {
    // Stray gone (destroyed, despawned): deterministic end this second.
    if (_combat is not { }
      c
      || !c.StrayById.TryGetValue(plan.Target, out var stray))
    {
      EndAttack(plan, PlanEnd.TargetGone);
      return;
    }

    var (stationed, chasing) = AttackReach(c, plan, plan.Members, stray);
    // Only stationed members still on this plan's leg are stopped; members that have already
    // stopped or taken other orders are left alone.
    var displaced = stationed.Where(id =>
      plan.Leg > 0 && Units.Order[Units.IndexOf(id)] == plan.Leg).ToList();
    // A member that walked into the band mid-chase stops where it stands
    // instead of walking into the stray.
    if (displaced.Count > 0) Movement.Stop(displaced);
    if (chasing.Count == 0) return;
    var legging = plan.Leg > 0 && Movement.GetOrder(plan.Leg) != null;
    var chase = !legging || chasing.Any(id => Units.Order[Units.IndexOf(id)] != plan.Leg);
    var drift = legging && Meters(stray.Position, Grid.CellCenter(plan.LegGoal))
      >= 8.0;
    // Chase legs are reissued at most once per FieldRebuildSeconds plan ticks, and only when a
    // chaser is off the leg, no leg stands, or the stray has moved 8 m or more from the leg goal.
    if ((chase || drift) && _planTicks - plan.LegTick >= FieldRebuildSeconds)
      IssueLeg(plan, Grid.CellOf(stray.Position), chasing);
  }

  /// <summary>
  /// Ends an attack plan: the members still on its leg stop where they stand.
  /// </summary>
  private void EndAttack(UnitPlan plan, PlanEnd why)
  {
    var leg = OnMap(plan).Where(id =>
      plan.Leg > 0 && Units.Order[Units.IndexOf(id)] == plan.Leg).ToList();
    if (leg.Count > 0) Movement.Stop(leg);
    EndPlan(plan, why);
  }

  /// <summary>
  /// combat.md &#167;7.4: per simulated second, attack-plan bookkeeping.
  /// </summary>
  internal void AttackSecond(CombatStore c)
  {
    if (Planner.Count == 0) return;
    // Attack plans track when their stray was last seen and end once it has
    // gone unseen for too long.
    foreach (var plan in Planner.All.Where(p => p.Op == PlanOp.Attack).ToList())
    {
      // The stray is gone (destroyed, despawned); the plan ends this second.
      if (!c.StrayById.TryGetValue(plan.Target, out var stray))
      {
        EndAttack(plan, PlanEnd.TargetGone);
        continue;
      }
      if (Seen(c, plan.Owner, stray.Position)) plan.LastSeen = SimSeconds;
      else if (plan.LastSeen >= 0
        && SimSeconds - plan.LastSeen >= FieldRebuildSeconds)
        EndAttack(plan, PlanEnd.TargetLost);
    }
  }

  /// <summary>True while some attack plan stands.</summary>
  public bool AttackLive => Planner.Count > 0
    && Planner.All.Any(p => p.Op == PlanOp.Attack);

  /// <summary>
  /// combat.md &#167;8 weapon phase: which stray a unit holds an attack plan on, or
  /// null.
  /// </summary>
  internal Stray? AttackTargetOf(CombatStore c, int unit) =>
    Planner.PlanOf(unit) is { Op: PlanOp.Attack } plan
    && c.StrayById.TryGetValue(plan.Target, out var stray)
      ? stray
      : null;

  /// <summary>
  /// The act at the end of a dock or board plan: members nearest first are
  /// docked until the hangar fills, or loaded into the landed ship&apos;s cargo.
  /// The outcome is reported and the plan ends done or refused.
  /// </summary>
  public CommandResult ActOnArrival(UnitPlan plan, bool attended)
  {
    var members = OnMap(plan);
    if (plan.Op == PlanOp.Dock)
    {
      if (!_structures.TryGetValue(plan.Target, out var st))
      {
        Report(plan, CommandResult.UnknownStructure, 0, attended);
        EndPlan(plan, PlanEnd.Refused, CommandResult.UnknownStructure);
        return CommandResult.UnknownStructure;
      }
      var at = Grid.CellCenter(st.Anchor);
      var slots = StructureCatalog.Get(st.Kind).ParkingSlots;
      var docked = 0;
      var refusal = CommandResult.Ok;
      // Members are taken nearest first, with ties broken by id, so the order stays deterministic.
      // The first refusal is kept as the reason.
      foreach (var id in members
        .OrderBy(id => Meters(Units.Position[Units.IndexOf(id)], at))
        .ThenBy(id => id))
      {
        var result = DockUnit(plan.Owner, id, st.Id);
        if (result == CommandResult.Ok) docked++;
        else if (refusal == CommandResult.Ok) refusal = result;
        // Docking stops once the slots are filled or the hangar reports full or not running; the
        // members after that stay undocked.
        if ((st.Docked?.Count ?? 0) >= slots
          || result is CommandResult.HangarFull or CommandResult.NotRunning)
          break;
      }
      // Members left undocked after a clean run count as a full hangar.
      if (refusal == CommandResult.Ok && docked < members.Count) refusal = CommandResult.HangarFull;
      var outcome = docked > 0 ? CommandResult.Ok : refusal;
      Report(plan, outcome, docked, attended);
      foreach (var id in members)
        if (Units.IndexOf(id) < 0) Planner.Leave(id);
      if (docked == members.Count) EndPlan(plan, PlanEnd.Done);
      else EndPlan(plan, PlanEnd.Refused, refusal);
      return outcome;
    }
    if (plan.Op != PlanOp.Board) return CommandResult.InvalidArgument;
    if (!_players.TryGetValue(plan.Owner, out var player)
      || player.ShipLanded is not CellId landed)
    {
      EndPlan(plan, PlanEnd.ShipGone);
      return CommandResult.ShipNotLanded;
    }
    // A busy ship returns without reporting, so the plan stays pending and retries.
    if (!ShipIdle(player)) return CommandResult.Busy;
    var shipAt = Grid.CellCenter(landed);
    // The cargo holds at most 4 vehicles. With 3 loaded, only the nearest eligible member boards.
    var room = 4 - player.Cargo.Vehicles.Count;
    var boarding = new List<int>();
    var refused = CommandResult.Ok;
    foreach (var id in members
      .OrderBy(id => Meters(Units.Position[Units.IndexOf(id)], shipAt))
      .ThenBy(id => id))
    {
      var i = Units.IndexOf(id);
      // Checks run in order: range, then kind 0, then loaded or damaged, then room. The first one
      // that fails gives the member's result.
      var result = Meters(Units.Position[i], shipAt) > BoardingRangeMeters ? CommandResult.NoPath
        : Units.Kind[i] == 0 ? CommandResult.NotOwner
        : Loaded(i) || Damaged(i) ? CommandResult.InvalidArgument
        : boarding.Count >= room ? CommandResult.CargoFull
        : CommandResult.Ok;
      if (result == CommandResult.Ok) boarding.Add(id);
      else if (refused == CommandResult.Ok) refused = result;
    }
    var loaded = boarding.Count == 0
      ? refused
      : LoadShip(plan.Owner, 0, ResourceType.Soil, 0, boarding);
    // A busy load is also retried later without a report or an end.
    if (loaded == CommandResult.Busy) return loaded;
    Report(plan, loaded, loaded == CommandResult.Ok ? boarding.Count : 0, attended);
    foreach (var id in members)
      if (Units.IndexOf(id) < 0) Planner.Leave(id);
    if (loaded != CommandResult.Ok) EndPlan(plan, PlanEnd.Refused, loaded);
    else if (refused == CommandResult.Ok) EndPlan(plan, PlanEnd.Done);
    else EndPlan(plan, PlanEnd.Refused, refused);
    return loaded;
  }

  /// <summary>Queues a plan act notice; notices are bounded, oldest first out.</summary>
  private void Report(UnitPlan plan, CommandResult result, int count, bool attended, bool shelter = false)
  {
    PendingPlanActs.Add(new PlanAct(plan.Owner, plan.Id, plan.Op, result, count, attended, shelter));
    // When the queue overflows, the oldest notice is dropped. Only one is removed per add, so the
    // queue stays at most one past the cap only if it was full before.
    if (PendingPlanActs.Count > MaxPendingPlanReports) PendingPlanActs.RemoveAt(0);
  }

  /// <summary>
  /// Unarmed guard members that a ground-capable stray targets or stands
  /// near take shelter; members already sheltering are left as they are.
  /// </summary>
  public void CheckPlanThreats()
  {
    if (!CombatLive || Planner.Count == 0) return;
    var c = Combat;
    List<Stray>? peril = null;
    foreach (var stray in c.Strays)
    {
      var spec = c.Spec(stray.Kind);
      // Only strays whose weapon can hit ground and that are not restricted to structures count as
      // a threat.
      if (spec.Weapon is { } weapon && (weapon.Targets & WeaponTargets.Ground) != 0
        && !spec.StructuresOnly)
        (peril ??= []).Add(stray);
    }
    if (peril == null) return;
    foreach (var plan in Planner.All.ToList())
    {
      if (plan.Op != PlanOp.Guard || plan.OnRails || Planner.Get(plan.Id) != plan) continue;
      var cleared = new List<int>();
      foreach (var id in plan.Members)
      {
        var at = Units.IndexOf(id);
        if (at < 0 || (plan.Shelter != null
          && plan.Shelter.Any(s => s.Members.Contains(id))))
          continue;
        if (Units.Kind[at] < UnitCatalog.All.Length
          && UnitCatalog.Get((UnitKind) Units.Kind[at]).Weapon is not null) continue;
        foreach (var stray in peril)
        {
          if (stray.Target is { Kind: CombatRefKind.Unit, Id: var victim } && victim == id)
            { cleared.Add(id); break; }
          // A stray within boarding range of a member threatens it, even when it targets something
          // else.
          if (Meters(Units.Position[at], stray.Position) <= BoardingRangeMeters)
            { cleared.Add(id); break; }
        }
      }
      if (cleared.Count > 0) Shelter(plan, cleared);
    }
  }
}
