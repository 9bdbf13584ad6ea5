/*
 * Runs plans whose units are held on rails, carries plans through save and load, and works out how
 * structures share power. RailsSecond finishes each rail plan whose end time has passed, returns
 * its held units and then handles the plan by its operation. SavePlans sets held units down as
 * ordinary saved units, and RestorePlans rebuilds plans from that state before calling GoOnRails.
 * On the power side, GroupOf maps a structure to a group keyed by a core or by a producer that
 * draws from no core, and PowerOf grants each group's output to consumers. AutoPowerLink, Adopt,
 * Orphan and Relink change PowerLink or CoreId and record each changed id in PendingLinkChanges.
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;

namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    /// <summary>
    /// Returns true only when at least one plan's rail ended in this call; when none did, the
    /// following-target check below is skipped as well.
    /// </summary>
    private bool RailsSecond()
    {
        if (Planner.Count == 0) return false;
        long now = SimSeconds;
        bool any = false;
        var held = new List<CellId>();
        // A snapshot is iterated so plans ended inside the loop do not disturb the enumeration.
        foreach (UnitPlan p in Planner.All.ToList())
        {
            // A plan with no rail end, or one ending after now, keeps running; an end equal to now
            // counts as finished.
            if (RailEnd(p) is not { } end || end > now) continue;
            any = true;
            // The same held list is passed for every plan finished in this call.
            ReturnHeld(p, now, held);
            p.Legs.Clear();
            // Cycle is reset to -1, the value RestorePlans also uses when a saved cycle is out of
            // range of the legs.
            p.Cycle = -1;

            switch (p.Op)
            {
                case PlanOp.Waypoints:
                    EndPlan(p, PlanEnd.Done, CommandResult.Ok);
                    break;
                // A patrol whose rail runs out ends with NoWay, still reporting Ok.
                case PlanOp.Patrol:
                    EndPlan(p, PlanEnd.NoWay, CommandResult.Ok);
                    break;
                case PlanOp.Dock:
                    // Next equal to the point count marks every point as passed before the
                    // unattended arrival step runs.
                    p.Next = p.Points.Count;
                    ActOnArrival(p, attended: false);
                    break;
                case PlanOp.Board:
                    // A boarding plan is not ended: it waits to act at its end goal, keeping the
                    // old LegGoal when EndGoal gives null.
                    p.Next = p.Points.Count;
                    p.State = PlanState.ActPending;
                    p.LegGoal = EndGoal(p) ?? p.LegGoal;
                    StartPersistentBoardWait(p);
                    MarkPlansChanged(p.Owner);
                    break;
                default:
                    // Other operations only report the change; the plan stays, with its legs
                    // cleared.
                    MarkPlansChanged(p.Owner);
                    break;
            }
        }
        if (!any) return false;

        // Following plans on rails whose target is gone end as well.
        foreach (UnitPlan p in Planner.All.ToList())
            if (p.OnRails && p.Following && Units.IndexOf(p.Target) < 0 && HeldRecord(p.Target) == null)
                EndPlan(p, PlanEnd.TargetGone, CommandResult.Ok);
        return true;
    }

    /// <summary>Every unit held by any plan.</summary>
    private IEnumerable<HeldUnit> RailMembers()
    {
        foreach (var p in Planner.All)
            foreach (var h in p.Held) yield return h;
    }
    /// <summary>Crew settlers of the held units an owner has.</summary>
    private int RailCrews(int owner)
    {
        // Kind 0 and kinds past the end of the catalog add nothing to the sum.
        int c = 0;
        foreach (var h in RailMembers())
            if (h.Owner == owner && h.Kind is not 0 && h.Kind < UnitCatalog.All.Length)
                c += UnitCatalog.Get((UnitKind)h.Kind).CrewSettlers;
        return c;
    }

    /// <summary>Plans for a save; held units are set down and added to <paramref name="units"/>.
    /// Attack plans are not saved and their members lose their move goal.</summary>
    private List<UnitPlanState>? SavePlans(List<UnitState> units)
    {
        if (Planner.Count == 0) return null;
        // Only entries already in units have their move goal cleared; attack plans themselves are
        // never written.
        HashSet<int> attackers = Planner.All.Where(p => p.Op == PlanOp.Attack).SelectMany(p => p.Members).ToHashSet();
        if (attackers.Count > 0)
        {
            foreach (UnitState u in units)
                if (attackers.Contains(u.Id)) u.MoveGoal = null;
            // With nothing but attack plans, null is returned, just as for an empty planner.
            if (Planner.All.All(p => p.Op == PlanOp.Attack)) return null;
        }

        // taken and claims are shared by all plans, so each SetDownFrom call sees the cells chosen
        // for earlier held units.
        var taken = new List<CellId>();
        var claims = new Dictionary<CellId, HashSet<int>>();
        var saved = new List<UnitPlanState>(Planner.Count);
        foreach (UnitPlan p in Planner.All)
        {
            if (p.Op == PlanOp.Attack) continue;
            foreach (HeldUnit h in p.Held)
            {
                // The set-down aims at the goal of the leg running now, or at the unit's start
                // cell when the plan has no legs.
                CellId goal = p.Legs.Count > 0 ? p.Legs[RailLegAt(p, SimSeconds).Item1].Goal : Grid.CellOf(h.Start);
                // The unit is saved at the center of the chosen cell, not at its exact rail
                // position; a cargo resource of 255 is saved as no cargo.
                Vec3d at = Grid.CellCenter(SetDownFrom(RailPosition(p, h, SimSeconds), goal, taken, claims));
                units.Add(new UnitState
                {
                    Id = h.Id,
                    Owner = h.Owner,
                    X = at.X,
                    Y = at.Y,
                    Z = at.Z,
                    Speed = h.Speed,
                    Kind = (UnitKind)h.Kind,
                    CargoResource = h.CargoResource != 255 ? (ResourceType)h.CargoResource : null,
                    CargoGrams = h.CargoGrams,
                    Damage = h.Damage,
                });
            }
            // Rail start, legs and cycle are kept only for plans on rails; Held stores each unit's
            // start point, while its set-down position goes into units.
            saved.Add(new UnitPlanState
            {
                Id = p.Id,
                Owner = p.Owner,
                Op = p.Op,
                State = p.State,
                Members = new List<int>(p.Members),
                Points = new List<CellId>(p.Points),
                Next = p.Next,
                Target = p.Target,
                Rails = p.OnRails,
                RailFrom = p.OnRails ? p.RailFrom : 0,
                Legs = p.OnRails && p.Legs.Count > 0
                    ? p.Legs.Select(l => new RailLegState { Goal = l.Goal, Seconds = l.Seconds, Point = l.Point }).ToList()
                    : null,
                Cycle = p.OnRails ? p.Cycle : -1,
                BoardWaitSince = PersistentBoard(p) && p.WaitSince >= 0 ? p.WaitSince : null,
                Held = p.Held.Count > 0
                    ? p.Held.Select(h => new HeldUnitState { Id = h.Id, X = h.Start.X, Y = h.Start.Y, Z = h.Start.Z }).ToList()
                    : null,
            });
        }
        return saved;
    }

    /// <summary>
    /// Only plans saved on rails contribute; held lists of other plans are ignored, and null gives
    /// an empty set.
    /// </summary>
    private static HashSet<int> HeldIds(List<UnitPlanState>? plans)
    {
        var ids = new HashSet<int>();
        if (plans is null) return ids;
        foreach (UnitPlanState p in plans)
            if (p.Rails && p.Held is not null)
                foreach (HeldUnitState h in p.Held) ids.Add(h.Id);
        return ids;
    }

    /// <summary>
    /// Covers every saved plan, attack plans included; null gives an empty set.
    /// </summary>
    private static HashSet<int> PlanMemberIds(List<UnitPlanState>? plans)
    {
        var ids = new HashSet<int>();
        if (plans is null) return ids;
        foreach (UnitPlanState p in plans) ids.UnionWith(p.Members);
        return ids;
    }

    /// <summary>Rebuilds saved plans in id order; a plan with no member left is dropped.</summary>
    private void RestorePlans(List<UnitPlanState>? saved, Dictionary<int, UnitState> heldUnits)
    {
        if (saved is null) return;
        foreach (UnitPlanState s in saved.OrderBy(p => p.Id))
        {
            // Skips ended plans, ids already in the planner, attack plans and op values above 8.
            if (s.State == PlanState.Ended || Planner.Get(s.Id) is not null || s.Op == PlanOp.Attack || (byte)s.Op > 8) continue;
            var plan = new UnitPlan { Id = s.Id, Owner = s.Owner, Op = s.Op, State = s.State, Next = s.Next, Target = s.Target };
            // A board wait start is kept only if it lies between 0 and the current time and the op
            // waits persistently.
            if (s.BoardWaitSince is long since && since >= 0 && since <= SimSeconds && PersistentBoard(plan)) plan.WaitSince = since;
            plan.Points.AddRange(s.Points);
            if (s.Rails)
            {
                plan.OnRails = true;
                plan.RailFrom = s.RailFrom;
                plan.Cycle = s.Cycle;
                if (s.Legs is not null)
                    foreach (RailLegState l in s.Legs) plan.Legs.Add(new RailLeg(l.Goal, Math.Max(1, l.Seconds), l.Point));
                // A cycle pointing past the legs falls back to -1.
                if (plan.Cycle >= plan.Legs.Count) plan.Cycle = -1;
                if (s.Held is not null)
                {
                    foreach (HeldUnitState h in s.Held)
                    {
                        // Held entries with no matching unit in heldUnits are dropped.
                        if (!heldUnits.TryGetValue(h.Id, out UnitState? u)) continue;
                        // Damage is clamped to 0..Hp of the kind, and a kind outside the catalog
                        // gets 0; the position comes from the saved start, not from the unit
                        // state.
                        plan.Held.Add(new HeldUnit
                        {
                            Id = u.Id,
                            Owner = u.Owner,
                            Kind = (byte)u.Kind,
                            Speed = u.Speed,
                            CargoResource = u.CargoResource is { } r ? (byte)r : (byte)255,
                            CargoGrams = u.CargoGrams,
                            Damage = (byte)u.Kind < UnitCatalog.All.Length ? Math.Clamp(u.Damage, 0, UnitCatalog.Get(u.Kind).Hp) : 0,
                            Start = new Vec3d(h.X, h.Y, h.Z),
                        });
                    }
                }
            }
            // A member is kept once, only if no other plan has it and it is on the map or held by
            // this plan; saved members 4, 4, 9 with 9 neither present nor held give [4].
            foreach (int id in s.Members)
                if (!plan.Members.Contains(id) && Planner.PlanOf(id) is null && (Units.IndexOf(id) >= 0 || plan.Held.Any(h => h.Id == id)))
                    plan.Members.Add(id);
            // Plans left with no members are not added.
            if (plan.Members.Count == 0) continue;
            Planner.Add(plan);
        }
        // GoOnRails runs once, after every restored plan is added.
        GoOnRails();
    }

    /// <summary>
    /// A core is its own group; a producer joins its core's group or stands alone; a consumer joins
    /// the group of the source it draws from (PowerLink, or CoreId when PowerLink is 0). Returns 0
    /// for other kinds, or when the drawn structure is missing or not a source. A consumer linked
    /// to producer 7, which draws from core 3, gives 3; if 7 draws from no core, it gives 7.
    /// </summary>
    public int GroupOf(StructureState s)
    {
        if (StructureCatalog.IsCore(s.Kind)) return s.Id;
        if (StructureCatalog.IsProducer(s.Kind)) return ProducerGroup(s);
        if (!StructureCatalog.IsConsumer(s.Kind)) return 0;
        int drawn = s.PowerLink == 0 ? s.CoreId : s.PowerLink;
        if (drawn <= 0 || !_structures.TryGetValue(drawn, out var src) || !StructureCatalog.IsSource(src.Kind)) return 0;
        return StructureCatalog.IsCore(src.Kind) ? src.Id : ProducerGroup(src);
    }

    /// <summary>
    /// A producer whose drawn link is not an existing core, -1 included, forms its own group.
    /// </summary>
    private int ProducerGroup(StructureState producer)
    {
        int drawn = producer.PowerLink == 0 ? producer.CoreId : producer.PowerLink;
        return drawn > 0 && _structures.TryGetValue(drawn, out var d) && StructureCatalog.IsCore(d.Kind) ? d.Id : producer.Id;
    }

    /// <summary>Id of the structure a structure draws power from (0 when its kind has no power link).</summary>
    public int DrawnPowerLink(StructureState s) => !StructureCatalog.HasPowerLink(s.Kind) ? 0
        : s.PowerLink == 0 ? s.CoreId : s.PowerLink;

    /// <summary>Works: built, not on standby, and (unless it is a core) its core is built.</summary>
    private bool Works(StructureState s)
    {
        // Standby counts only for kinds that can stand by; a non-core whose core is missing does
        // not work.
        if (s.BuildRemaining != 0 || (StructureCatalog.CanStandby(s.Kind) && s.Standby)) return false;
        if (StructureCatalog.IsCore(s.Kind)) return true;
        return _structures.TryGetValue(s.CoreId, out var c) && c.BuildRemaining == 0;
    }

    /// <summary>
    /// Power over every structure in the simulation.
    /// </summary>
    public PowerState PowerByGroup() => PowerOf(_structures.Values);

    /// <summary>Power generated, used and granted per group over a set of structures; consumers
    /// run in id order while their group's output lasts.</summary>
    internal PowerState PowerOf(IEnumerable<StructureState> structures)
    {
        // First pass: the output of working, enabled sources is summed into their group, but only
        // while the group structure itself exists and works.
        var generating = new Dictionary<int, int>();
        // Sorting by id fixes the order in which consumers claim power below.
        var source = structures.OrderBy(s => s.Id).ToList();
        foreach (StructureState s in source)
        {
            if (!StructureCatalog.IsSource(s.Kind) || !Works(s) || IsDisabled(s)) continue;
            int g = GroupOf(s);
            if (!_structures.TryGetValue(g, out var gs) || !Works(gs)) continue;
            generating[g] = generating.GetValueOrDefault(g) + StructureCatalog.Get(s.Kind).PowerProduced;
        }

        var used = new Dictionary<int, int>();
        var remaining = new Dictionary<int, int>();
        var running = new HashSet<int>();
        // Working non-consumers always run. Each consumer adds its demand to used and runs only if
        // it still fits, and later consumers are still tried after one does not fit: with 10
        // generated and consumers 1, 2 and 3 using 6, 6 and 4, ids 1 and 3 run, used is 16 and
        // granted is 10.
        foreach (StructureState s in source)
        {
            if (!Works(s) || IsDisabled(s)) continue;
            if (!StructureCatalog.IsConsumer(s.Kind)) { running.Add(s.Id); continue; }
            if (s.Standby) continue;
            int g = GroupOf(s);
            if (g == 0) continue;
            int use = StructureCatalog.Get(s.Kind).PowerUsed;
            used[g] = used.GetValueOrDefault(g) + use;
            int left = remaining.GetValueOrDefault(g);
            if (left + use > generating.GetValueOrDefault(g)) continue;
            remaining[g] = left + use;
            running.Add(s.Id);
        }

        var groups = new Dictionary<int, GroupPower>();
        // Groups come from both sums, so a group with demand but no output appears with 0
        // generated; its owner is read from _structures, not from the given set.
        foreach (int g in generating.Keys.Union(used.Keys))
            groups[g] = new GroupPower(g, _structures[g].Owner, generating.GetValueOrDefault(g), used.GetValueOrDefault(g), remaining.GetValueOrDefault(g));
        return new PowerState(groups, running);
    }

    /// <summary>Planned spare power per group of an owner: every source's output less every
    /// linked consumer's use, structures on standby left out.</summary>
    private Dictionary<int, int> PlannedSpare(int owner)
    {
        // Unlike PowerOf, build progress and disabling are ignored and consumers are not capped,
        // so spare can be negative.
        var spare = new Dictionary<int, int>();
        foreach (StructureState s in _structures.Values)
        {
            if (s.Owner != owner || (StructureCatalog.CanStandby(s.Kind) && s.Standby)) continue;
            StructureSpec spec = StructureCatalog.Get(s.Kind);
            if (StructureCatalog.IsSource(s.Kind)) { int g = GroupOf(s); spare[g] = spare.GetValueOrDefault(g) + spec.PowerProduced; continue; }
            // Consumers in group 0 (unlinked, or drawing from a non-source) are left out.
            if (StructureCatalog.IsConsumer(s.Kind) && !s.Standby && GroupOf(s) is int cg && cg != 0)
                spare[cg] = spare.GetValueOrDefault(cg) - spec.PowerUsed;
        }
        return spare;
    }

    /// <summary>Owned sources within the scout circle, husks left out, nearest first (ties by id).</summary>
    private List<StructureState> SourcesNear(int owner, Vec3d at, int exclude = 0) =>
        [.._structures.Values.Where(x => x.Owner == owner && x.Id != exclude && StructureCatalog.IsSource(x.Kind) && !IsHusk(x))
          .Select(x => (x, d: Meters(Grid.CellCenter(x.Anchor), at))).Where(t => t.d <= ScoutCircleMeters)
          .OrderBy(t => t.d).ThenBy(t => t.x.Id).Select(t => t.x)];

    /// <summary>A new producer links to the nearest core in the circle; a new consumer to the
    /// nearest source whose group can still carry it, else the nearest one; -1 when there is none.</summary>
    private int AutoPowerLink(int owner, StructureKind kind, Vec3d at)
    {
        if (StructureCatalog.IsProducer(kind))
            return NearestCore(owner, at, range: ScoutCircleMeters, finishedOnly: false) is var nc && nc != 0 ? nc : -1;
        if (!StructureCatalog.IsConsumer(kind)) return 0;
        List<StructureState> near = SourcesNear(owner, at);
        if (near.Count == 0) return -1;
        // Spare is planned before the new structure exists, so its own use is not yet subtracted.
        // With A (spare 2) nearer than B (spare 8) and a use of 5, B is chosen; with B at spare 4
        // it falls back to A.
        Dictionary<int, int> spare = PlannedSpare(owner);
        int use = StructureCatalog.Get(kind).PowerUsed;
        return (near.FirstOrDefault(x => spare.GetValueOrDefault(GroupOf(x)) >= use) ?? near[0]).Id;
    }

    /// <summary>A source adopts the owner's unlinked consumers within its circle, in id order,
    /// as far as its group's spare power reaches.</summary>
    private void Adopt(StructureState source)
    {
        if (!StructureCatalog.IsSource(source.Kind)) return;
        Vec3d at = Grid.CellCenter(source.Anchor);
        // Only consumers with PowerLink -1 are candidates; they sit in group 0, so the spare
        // figure does not already count them.
        List<StructureState> consumers = _structures.Values
            .Where(x => x.Owner == source.Owner && x.PowerLink == -1 && StructureCatalog.IsConsumer(x.Kind) &&
                        Meters(Grid.CellCenter(x.Anchor), at) <= ScoutCircleMeters)
            .OrderBy(x => x.Id).ToList();
        if (consumers.Count == 0) return;

        int group = GroupOf(source);
        int spare = PlannedSpare(source.Owner).GetValueOrDefault(group);
        // Spare is computed once and drawn down locally; a consumer that does not fit is skipped,
        // and a smaller one later may still be adopted.
        foreach (StructureState c in consumers)
        {
            int use = StructureCatalog.Get(c.Kind).PowerUsed;
            if (spare < use) continue;
            c.PowerLink = source.Id;
            spare -= use;
            PendingLinkChanges.Add(c.Id);
        }
    }

    /// <summary>A removed source unlinks the producers linked to it; its consumers move to the
    /// nearest source in the circle whose group can carry them, or stay unlinked.</summary>
    private void Orphan(StructureState removed)
    {
        if (!StructureCatalog.IsSource(removed.Kind)) return;
        foreach (StructureState p in _structures.Values.Where(x => StructureCatalog.IsProducer(x.Kind) && x.Owner == removed.Owner && x.PowerLink == removed.Id).OrderBy(x => x.Id))
        {
            // Producers are only unlinked and are not moved to another core.
            p.PowerLink = -1;
            PendingLinkChanges.Add(p.Id);
        }

        List<StructureState> consumers = _structures.Values
            .Where(x => StructureCatalog.IsConsumer(x.Kind) && x.Owner == removed.Owner && x.PowerLink == removed.Id).OrderBy(x => x.Id).ToList();
        foreach (StructureState c in consumers)
        {
            // Unlinking first puts the consumer in group 0, and spare is recomputed for each
            // consumer, so every move counts the consumers moved before it.
            c.PowerLink = -1;
            Dictionary<int, int> spare = PlannedSpare(c.Owner);
            int use = StructureCatalog.Get(c.Kind).PowerUsed;
            StructureState? onto = SourcesNear(c.Owner, Grid.CellCenter(c.Anchor)).FirstOrDefault(x => spare.GetValueOrDefault(GroupOf(x)) >= use);
            if (onto is not null) c.PowerLink = onto.Id;
            // Each consumer is recorded as changed, also when it stays unlinked.
            PendingLinkChanges.Add(c.Id);
        }
    }

    /// <summary>Shorthand for a power relink.</summary>
    public CommandResult Relink(int owner, int structureId, int coreId) => Relink(owner, structureId, LinkKind.Power, coreId);
    /// <summary>
    /// <paramref name="target"/> is a power source for <see cref="LinkKind.Power"/> (a core for a
    /// producer; -1 unlinks) and a core for <see cref="LinkKind.Stock"/>.
    /// </summary>
    public CommandResult Relink(int owner, int structureId, LinkKind kind, int target)
    {
        if (!_structures.TryGetValue(structureId, out var s)) return CommandResult.UnknownStructure;
        if (s.Owner != owner) return CommandResult.NotOwner;
        bool power = kind == LinkKind.Power;
        if (kind is not (LinkKind.Power or LinkKind.Stock)) return CommandResult.InvalidArgument;
        // Power links need a kind that has one; stock links are refused for cores.
        if (power ? !StructureCatalog.HasPowerLink(s.Kind) : StructureCatalog.IsCore(s.Kind)) return CommandResult.InvalidArgument;

        // -1 unlinks power only; as a stock target it is rejected by the check below.
        if (power && target == -1)
        {
            s.PowerLink = -1;
            PendingLinkChanges.Add(s.Id);
            return CommandResult.Ok;
        }

        if (target <= 0 || target == s.Id) return CommandResult.InvalidArgument;
        if (!_structures.TryGetValue(target, out StructureState? tc)) return CommandResult.UnknownStructure;
        if (tc.Owner != owner) return CommandResult.NotOwner;
        // A producer's power target and any stock target must be a core; other power targets may
        // be any source.
        bool targetOk = power && !StructureCatalog.IsProducer(s.Kind) ? StructureCatalog.IsSource(tc.Kind) : StructureCatalog.IsCore(tc.Kind);
        if (!targetOk) return CommandResult.InvalidArgument;
        if (IsHusk(tc)) return CommandResult.NotRunning;

        double range = power ? ScoutCircleMeters : ScoutCircleMeters;
        // Both link kinds are limited to the scout circle, measured between anchor cell centers.
        if (Meters(Grid.CellCenter(tc.Anchor), Grid.CellCenter(s.Anchor)) > range) return CommandResult.OutOfRange;
        bool foundsCity = false;
        // A civilian structure may move to another core only when its current core no longer
        // exists, and then only to the owner's city core, or, with no city core yet, to a finished
        // core, which founds a city.
        if (!power && target != s.CoreId && StructureCatalog.IsCivilian(s.Kind))
        {
            if (_structures.ContainsKey(s.CoreId)) return CommandResult.CityLimit;
            if (CityCoreOf(owner) is { } current)
                { if (current.Id != target) return CommandResult.CityLimit; }
            else
                { if (tc.BuildRemaining > 0) return CommandResult.CityLimit; foundsCity = true; }
        }
        // LinkFull is checked only when the core actually changes.
        if (!power && target != s.CoreId && LinkFull(s.Kind, target)) return CommandResult.LinkFull;

        if (power) s.PowerLink = target; else s.CoreId = target;
        // FoundCity runs after CoreId has been set.
        if (foundsCity) FoundCity(tc);
        PendingLinkChanges.Add(s.Id);
        return CommandResult.Ok;
    }

    public CommandResult SetStandby(int owner, int structureId, bool on)
    {
        if (!_structures.TryGetValue(structureId, out var s)) return CommandResult.UnknownStructure;
        if (s.Owner != owner) return CommandResult.NotOwner;
        if (!StructureCatalog.CanStandby(s.Kind) || s.BuildRemaining != 0) return CommandResult.InvalidArgument;
        if (!_players.TryGetValue(owner, out var p)) return CommandResult.UnknownPlayer;
        // Asking for the state already set changes nothing and returns Ok.
        if (s.Standby == on) return CommandResult.Ok;

        int crew = StructureCatalog.Get(s.Kind).CrewSettlers;
        // Going on standby returns the crew to the player's settlers, with overflow checked;
        // leaving standby takes the crew and fails when too few settlers are free.
        if (on)
            p.Settlers = checked(p.Settlers + crew);
        else
        {
            if (p.Settlers < crew) return CommandResult.NotEnoughSettlers;
            p.Settlers -= crew;
        }
        s.Standby = on;
        return CommandResult.Ok;
    }

    /// <summary>
    /// Builds a one-element dictionary and reads its entry back.
    /// </summary>
    public PublicState PublicStateOf(StructureState s, PowerState power) => PublicStates([s], power)[s.Id];

    /// <summary>Public state of each given structure; power is computed once when not given.</summary>
    public Dictionary<int, PublicState> PublicStates(IEnumerable<StructureState> structures, PowerState? power = null)
    {
        power ??= PowerByGroup();
        // One ExtractionShares instance is shared by every structure in this call.
        var shares = new ExtractionShares();
        var result = new Dictionary<int, PublicState>();
        foreach (StructureState s in structures)
        {
            bool running = power.Running.Contains(s.Id);
            // Busy is asked only for running structures; the batch is shown instead of the recipe
            // when one is set.
            result[s.Id] = new PublicState(running, running && Busy(s, power, shares), s.Batch ?? s.Recipe);
        }
        return result;
    }

}
