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
    void RaidMember(CombatStore c, Raid raid, Stray s, double dt, Dictionary<int, List<int>> units)
    {
        HostileSpec spec = c.Spec(s.Kind);
        WeaponSpec w = spec.Weapon;
        // A ground raider standing off walkable terrain snaps back onto the nearest walkable cell.
        if (spec.Ground && !Nav.IsWalkable(Grid.CellOf(s.Position)) && Movement.NearestWalkable(Grid.CellOf(s.Position)) is { } rescue)
        {
            s.Position = Grid.CellCenter(rescue);
            raid.FieldStale = true;
        }
        if (s.Cooldown > 0) s.Cooldown--;
        // A kept target that died or left the weapon's band is dropped first, so the nearest
        // search below can replace it in the same tick.
        if (w is not null && s.Target is { } kept && !InReach(c, s, w, kept, spec)) s.Target = null;
        if (w is not null) s.Target ??= NearestInReach(c, raid, s, w, spec, units);
        if (w is not null && s.Target is { } hit && s.Cooldown == 0)
        {
            // A hit never deals more than the raid has left, so the raid's total damage stays
            // within its budget; a budget of 7 and a weapon dealing 10 give a hit of 7.
            int dealt = (int)Math.Min(WeaponSpec.Dealt(w.Damage, 0), raid.Budget);
            if (dealt > 0)
            {
                var target = hit.Kind == CombatRefKind.Unit ? DamageTarget.Unit : DamageTarget.Structure;
                var damage = new DamageEvent(target, hit.Id, 0, dealt, 0, (byte)s.Kind);
                QueueDamage(in damage);
                raid.Budget -= dealt;
                if (raid.FirstHitSecond < 0) raid.FirstHitSecond = SimSeconds;
                s.Cooldown = w.IntervalTicks(dt);
                c.Events.Add(new CombatEvent(CombatEventOp.Hit, CombatRef.OfStray(s.Id), hit, PositionOf(hit)));
            }
            // The budget check runs even when nothing was dealt, so a raid whose budget has
            // already reached zero ends here instead of moving on.
            if (raid.Budget <= 0) { EndRaid(c, raid, RaidEnd.Spent); return; }
            // A hit that dealt nothing drops the target, so the next tick searches again instead
            // of holding on with no effect.
            if (dealt <= 0) s.Target = null;
        }

        double distance = spec.SpeedMetersPerSecond * dt;
        if (!spec.Ground)
        {
            if ((s.Target is { } aim ? PositionOf(aim) : NearestCandidate(raid, s.Position, spec)) is not { } tagged) return;
            double meters = Meters(s.Position, tagged);
            // Within 16 meters of a target, an air raider circles it at 15 meters, the bearing
            // advancing by the distance flown over that radius; farther out it flies straight in
            // and stops 15 meters short.
            if (s.Target is not null && meters <= 16)
            {
                double bearing = Sphere.Bearing(tagged, s.Position) + distance / 15;
                s.Position = Sphere.Toward(s.Position, Sphere.Offset(tagged, bearing, 15, Grid.Radius), distance, Grid.Radius);
            }
            else s.Position = Sphere.Toward(s.Position, tagged, Math.Min(distance, Math.Max(0, meters - 15)), Grid.Radius);
            return;
        }
        // A ground raider with a target holds its position and clears its chase anchor, so a later
        // chase starts from where it stands then.
        if (s.Target is not null) { s.ChaseFrom = null; return; }
        Vec3d? visible = NearestCandidate(raid, s.Position, spec, vehiclesOnly: true);
        // Chasing a visible vehicle is allowed only while the raider is within ChaseMeters of
        // where the chase began, so it cannot be drawn off its path without end.
        if (visible is { } seen && Meters(s.Position, seen) <= ChaseMeters
            && (s.ChaseFrom is not { } anchor || Meters(anchor, s.Position) < ChaseMeters))
        {
            s.ChaseFrom ??= s.Position;
            Vec3d sight = Sphere.Toward(s.Position, seen, distance, Grid.Radius);
            // A straight step that would land off walkable terrain is not taken; the raider falls
            // back to the flow field.
            if (Nav.IsWalkable(Grid.CellOf(sight))) { s.Position = sight; return; }
        }

        FlowField? field = raid.Field;
        if (field is null) { raid.FieldStale = true; return; }
        CellId cell = Grid.CellOf(s.Position);
        Vec3d next;
        if (field.TryGetNext(cell, out CellId stepped)) next = Grid.CellCenter(stepped);
        else
        {
            // Zero steps to the goal means the raider is already on it and stays put.
            if (field.StepsToGoal(cell) == 0) return;
            next = Grid.CellCenter(field.Goal);
            int best = int.MaxValue;
            Span<CellId> around = stackalloc CellId[4];
            Grid.Neighbors(cell, around);
            foreach (CellId n in around)
            {
                int steps = field.StepsToGoal(n);
                if (steps >= 0 && steps < best) { best = steps; next = Grid.CellCenter(n); }
            }
            // When no neighbor has a step count, the field has no path from this cell and is
            // marked for rebuilding; the raider still heads for the goal's center.
            if (best == int.MaxValue) raid.FieldStale = true;
        }
        Vec3d heading = Sphere.Heading(s.Position, next);
        Vec3d toward = s.Position.Cross(heading);
        // A nonzero offset shifts the aim sideways, perpendicular to the heading, so raiders on
        // one field spread out instead of following a single line.
        Vec3d steered = s.Offset != 0 ? (next + toward * (s.Offset / Grid.Radius)).Normalized() : next;
        Vec3d moved = Sphere.Toward(s.Position, steered, distance, Grid.Radius);
        // If the offset step leaves walkable terrain or the field, the raider takes the unshifted
        // step instead.
        if (!Nav.IsWalkable(Grid.CellOf(moved)) || !field.Contains(Grid.CellOf(moved)))
            moved = Sphere.Toward(s.Position, next, distance, Grid.Radius);
        // Only a walkable step is taken; otherwise the raider stays put and the field is rebuilt.
        if (Nav.IsWalkable(Grid.CellOf(moved))) s.Position = moved; else raid.FieldStale = true;
    }

    /// <summary>Where a raider aims: a unit's position, a structure's footprint center, or a stray's position.</summary>
    Vec3d PositionOf(CombatRef target) => target.Kind switch
    {
        CombatRefKind.Unit => Units.IndexOf(target.Id) is var i and >= 0 ? Units.Position[i] : Vec3d.Zero,
        CombatRefKind.Structure => _structures.TryGetValue(target.Id, out var s) ? FootprintCenter(s) : Vec3d.Zero,
        _ => _combat?.StrayById.TryGetValue(target.Id, out var shot) is true ? shot.Position : Vec3d.Zero,
    };

    /// <summary>A multi-cell footprint has no vertex of its own, so it aims at its center — computed once, kept in the combat store.</summary>
    Vec3d FootprintCenter(StructureState s) => Combat.Centers.TryGetValue(s.Id, out Vec3d at) ? at : Combat.Centers[s.Id] = MeasureFootprintCenter(s);

    Vec3d MeasureFootprintCenter(StructureState s)
    {
        StructureSpec spec = StructureCatalog.Get(s.Kind);
        int width = spec.Footprint.Width, depth = spec.Footprint.Depth;
        if ((s.Rotation & 1) == 1) (width, depth) = (depth, width);
        Vec3d origin = Grid.CellCenter(s.Anchor);
        Vec3d i = Grid.CellCenter(Grid.Neighbor(s.Anchor, GridDir.PlusI)) - origin;
        Vec3d j = Grid.CellCenter(Grid.Neighbor(s.Anchor, GridDir.PlusJ)) - origin;
        // The center lies half of each extent minus one cell from the anchor; a 3x2 footprint
        // moves one cell along i and half a cell along j. Normalizing puts the point back on the
        // unit sphere.
        return (origin + i * ((width - 1) / 2.0) + j * ((depth - 1) / 2.0)).Normalized();
    }

    /// <summary>Whether a kept target is still alive and within the weapon's band; units count only for raiders that do not hit structures only.</summary>
    bool InReach(CombatStore c, Stray s, WeaponSpec w, CombatRef target, HostileSpec spec) => target.Kind switch
    {
        CombatRefKind.Unit => Units.IndexOf(target.Id) is var i and >= 0 && !spec.StructuresOnly && UnitAlive(i)
                              && w.InBand(Meters(s.Position, Units.Position[i])),
        CombatRefKind.Structure => _structures.TryGetValue(target.Id, out StructureState t) && StructureAlive(t)
                                   && w.InBand(Meters(s.Position, FootprintCenter(t))),
        _ => false,
    };

    /// <summary>
    /// Queued damage counts, so a structure already bound to die from pending hits is not targeted
    /// again; a site still under construction is never a target.
    /// </summary>
    bool StructureAlive(StructureState s) => s.BuildRemaining == 0 && s.Damage + Queued(DamageTarget.Structure, s.Id) < StructureCatalog.Get(s.Kind).Hp;

    /// <summary>Nearest target within the weapon's band: the raid's structures first (raiders that hit structures only prefer storage), then units in the nearby sectors, ties going to the lower unit id.</summary>
    CombatRef? NearestInReach(CombatStore c, Raid raid, Stray s, WeaponSpec? w, HostileSpec spec, Dictionary<int, List<int>> units)
    {
        CombatRef? best = null;
        double nearest = double.MaxValue;
        bool bestHumble = false;
        foreach (int id in raid.Structures)
        {
            if (!_structures.TryGetValue(id, out StructureState t) || !StructureAlive(t)) continue;
            double meters = Meters(s.Position, FootprintCenter(t));
            if (!w!.InBand(meters)) continue;
            bool humble = StructureCatalog.Get(t.Kind).StorageGrams > 0;
            // Raiders that hit structures only prefer structures with storage: once one is held,
            // structures without storage are skipped, and the first one with storage replaces any
            // nearer one without.
            if (spec.StructuresOnly && bestHumble && !humble) continue;
            if (meters < nearest || (spec.StructuresOnly && humble && !bestHumble))
                (best, nearest, bestHumble) = (CombatRef.OfStructure(id), meters, humble);
        }
        if (spec.StructuresOnly) return best;
        foreach (int sector in NearbySectors(s.Position, w!.MaxMeters))
        {
            if (!units.TryGetValue(sector, out List<int>? members)) continue;
            foreach (int member in members)
            {
                if (member >= Units.Count || !UnitAlive(member)) continue;
                double meters = Meters(s.Position, Units.Position[member]);
                if (!w.InBand(meters)) continue;
                // On equal distance only a unit held as best can lose to a lower id, so a
                // structure at the same distance stays the target.
                if (meters < nearest || (meters == nearest && best is { Kind: CombatRefKind.Unit } held && Units.Id[member] < held.Id))
                    (best, nearest) = (CombatRef.OfUnit(Units.Id[member]), meters);
            }
        }
        return best;
    }

    /// <summary>Sectors around `at` within `meters`, cached per cell and rounded-up distance in the combat store.</summary>
    int[] NearbySectors(Vec3d at, double meters)
    {
        CellId cell = Grid.CellOf(at);
        // Distance is rounded up to whole meters for the key, so ranges of 40.2 and 40.9 share one
        // cached entry.
        var key = (cell.ToIndex(Grid.N), (int)Math.Ceiling(meters));
        if (Combat.NearSectors.TryGetValue(key, out int[]? cached)) return cached;
        Vec3d around = Grid.CellCenter(cell);
        var sectors = new HashSet<int> { Nav.SectorOf(cell) };
        for (int ring = 0; ring < 8; ring++)
            sectors.Add(Nav.SectorOf(Grid.CellOf(Sphere.Offset(around, ring * Math.PI / 4, meters + Grid.CellSize, Grid.Radius))));
        // The cache is emptied once it passes 200,000 entries, which keeps its memory bounded.
        if (Combat.NearSectors.Count > 200_000) Combat.NearSectors.Clear();
        return Combat.NearSectors[key] = sectors.ToArray();
    }

    /// <summary>Nearest live structure of the raid (unless vehicles only), then the raid's vehicles unless the raider hits structures only.</summary>
    Vec3d? NearestCandidate(Raid raid, Vec3d from, HostileSpec spec, bool vehiclesOnly = false)
    {
        Vec3d? best = null;
        double nearest = double.MaxValue;
        if (!vehiclesOnly) foreach (int id in raid.Structures)
        {
            if (!_structures.TryGetValue(id, out StructureState s) || !StructureAlive(s)) continue;
            Vec3d at = FootprintCenter(s);
            double meters = Meters(from, at);
            if (meters < nearest) (best, nearest) = (at, meters);
        }
        if (spec.StructuresOnly) return best;
        foreach (int id in raid.Vehicles)
        {
            int i = Units.IndexOf(id);
            if (i < 0 || !UnitAlive(i)) continue;
            double meters = Meters(from, Units.Position[i]);
            // Equal distances keep the earlier candidate, so a structure wins a tie against a
            // vehicle.
            if (meters >= nearest) continue;
            (best, nearest) = (Units.Position[i], meters);
        }
        return best;
    }

    /// <summary>A structure whose damage has reached its hp.</summary>
    public static bool IsDisabled(StructureState s) => s.Damage > 0 && s.Damage >= StructureCatalog.Get(s.Kind).Hp;

    /// <summary>What is left of a structure's hp after its recorded damage.</summary>
    public static int HpOf(StructureState s) => Math.Max(0, StructureCatalog.Get(s.Kind).Hp - s.Damage);

    static bool Mending(StructureState s) => s.BuildRemaining == 0 && Math.Min(s.RepairLeft, s.Damage) > 0
        && (!IsHusk(s) || s.HuskRepair);

    /// <summary>Order mending: checks ownership, a builder in range and funds, then pays and marks the damage for repair.</summary>
    public CommandResult RepairStructure(int owner, int structureId)
    {
        if (!_players.TryGetValue(owner, out PlayerState? player)) return CommandResult.UnknownPlayer;
        if (!_structures.TryGetValue(structureId, out StructureState? target)) return CommandResult.UnknownStructure;
        if (target.Owner != owner) return CommandResult.NotOwner;
        bool husk = IsHusk(target);
        int atRest = target.Damage - target.RepairLeft;
        // A husk can be ordered again until its paid repair covers all its damage; any other
        // structure needs damage not yet paid for.
        if (target.BuildRemaining > 0 || (husk ? (target.HuskRepair && target.RepairLeft >= target.Damage) : atRest <= 0)) return CommandResult.InvalidArgument;
        StructureSpec spec = StructureCatalog.Get(target.Kind);
        Vec3d at = Grid.CellCenter(target.Anchor);
        if (!HasBuilderNear(player, at, spec)) return CommandResult.NoBuilderInRange;
        long price;
        ResourceAmount[] materials;
        // For a husk, HuskOrder prices its full damage; a non-husk still marked HuskRepair pays
        // the husk rate on the unpaid part only.
        if (!husk) if (!target.HuskRepair)
        {
            price = Repair.StructureCost(target.Kind, atRest);
            materials = [];
        }
        else (price, materials) = Repair.HuskRate(target.Kind, atRest);
        else (price, materials) = Repair.HuskOrder(target.Kind, target.Damage, target.RepairLeft, target.HuskRepair);
        if (player.Credits < price) return CommandResult.NotEnoughCredits;
        // Materials come from the core's payers, or from the stock of the structure's own core.
        List<long[]>? payers = null;
        if (materials.Length > 0)
        {
            List<long[]> order = StructureCatalog.IsCore(target.Kind)
                ? CorePayers(player, at)
                : _structures.TryGetValue(target.CoreId, out StructureState chain) && chain.StockGrams is { } own ? [own] : [];
            payers = order;
            if (!Covers(payers, materials)) return CommandResult.NotEnoughResources;
        }
        // Credits and materials are taken only after every check has passed, so a refused order
        // charges nothing.
        player.Credits -= price;
        if (payers is not null) TakeInTurn(payers, materials);
        // Repair is paid up to the full current damage; Mending then works it off over time.
        target.RepairLeft = target.Damage;
        if (husk) target.HuskRepair = true;
        return CommandResult.Ok;
    }

    /// <summary>Order the damaged vehicles docked at a parking lot mended; the lot's owner pays their repair cost.</summary>
    public CommandResult RepairDocked(int owner, int structureId)
    {
        if (!_players.TryGetValue(owner, out PlayerState? player)) return CommandResult.UnknownPlayer;
        if (!_structures.TryGetValue(structureId, out StructureState? lot)) return CommandResult.UnknownStructure;
        if (lot.Owner != owner) return CommandResult.NotOwner;
        if (!StructureCatalog.Parks(lot.Kind) || lot.Docked is not { } slots) return CommandResult.InvalidArgument;
        // Only vehicles with unpaid damage are billed, so a second order does not charge again for
        // repair already paid.
        List<DockedUnit> wrecked = slots.Where(d => Unpaid(d) > 0).ToList();
        if (wrecked.Count == 0) return CommandResult.InvalidArgument;
        // Only a running lot mends its vehicles.
        if (!ParkingRuns(lot)) return CommandResult.NotRunning;
        long price = wrecked.Sum(d => Repair.VehicleCost(d.Kind, Unpaid(d)));
        if (player.Credits < price) return CommandResult.NotEnoughCredits;
        player.Credits -= price;
        foreach (DockedUnit d in wrecked) d.RepairLeft = d.Damage;
        return CommandResult.Ok;
    }

    /// <summary>Damage on a docked vehicle that no repair has been paid for yet.</summary>
    static int Unpaid(DockedUnit d) => d.Damage - Math.Min(d.RepairLeft, d.Damage);

    /// <summary>What mending a lot's docked vehicles to whole would cost.</summary>
    public long DockedRepairCost(StructureState s) =>
        s.Docked is { } slots ? slots.Sum(d => Repair.VehicleCost(d.Kind, Unpaid(d))) : 0;

    /// <summary>Assigns idle landed ships, then builder units in id order, to repairs and construction sites; returns the crews on each construction site and on each structure being mended.</summary>
    (Dictionary<int, int> crews, Dictionary<int, int> repairs) BuilderJobs()
    {
        var crews = new Dictionary<int, int>();
        var repairs = new Dictionary<int, int>();
        var sites = _structures.Values.Where(x => x.BuildRemaining > 0).OrderBy(x => x.Id).ToList();
        var mending = _structures.Values.Where(Mending).OrderBy(x => x.Id).ToList();
        List<StructureState> husks = [];
        if (sites.Count > 0 || mending.Count > 0)
        {
            husks = mending.Where(IsHusk).ToList();
            // Husks are kept apart so ordinary repairs within range go ahead of husk repairs.
            if (husks.Count > 0) mending.RemoveAll(IsHusk);
            foreach (PlayerState player in _players.Values.OrderBy(p => p.Id))
                if (ShipIdle(player) && player.ShipLanded is { } landed) Crew(player.Id, Grid.CellCenter(landed), true);
            var roster = new List<(int Id, int Index)>();
            for (int i = 0; i < Units.Count; i++)
                if (Units.Kind[i] == (byte)UnitKind.GroundBuilder) roster.Add((Units.Id[i], i));
            // Builders are crewed in id order, keeping assignment independent of their order in
            // the unit arrays.
            foreach ((int _, int i) in roster.OrderBy(b => b.Id))
                Crew(Units.Owner[i], Units.Position[i], false);
        }
        return (crews, repairs);

        void Crew(int owner, Vec3d at, bool colony)
        {
            // Only the owner's own structures are crewed.
            bool Reaches(StructureState s) => s.Owner == owner &&
                StructureCatalog.BuilderReaches(colony, s.Kind, Meters(at, Grid.CellCenter(s.Anchor)));
            // The first structure in reach by id is mended: one more crew on it. The economy step
            // mends per crew (MendStructure).
            if (mending.Find(Reaches) is { } own)
            {
                repairs[own.Id] = repairs.GetValueOrDefault(own.Id) + 1;
                return;
            }
            if (husks.Find(Reaches) is { } husk)
            {
                repairs[husk.Id] = repairs.GetValueOrDefault(husk.Id) + 1;
                return;
            }
            // The lowest id in reach wins, as the client predicts (PlanetClient.ShipSite); a landed
            // colony ship reaches only sites it may build.
            if (sites.Find(Reaches) is not { } pick) return;
            // One more crew on the site; the economy step builds per crew.
            crews[pick.Id] = crews.GetValueOrDefault(pick.Id) + 1;
        }
    }

    /// <summary>Crews mending each structure this second.</summary>
    public Dictionary<int, int> RepairCrews() => BuilderJobs().repairs;

    static void Mend(StructureState s, long hp)
    {
        int mended = (int)Math.Min(hp, Math.Min(s.RepairLeft, s.Damage));
        if (mended <= 0) return;
        s.Damage -= mended;
        s.RepairLeft -= mended;
        // When damage reaches zero, any leftover paid repair is cleared so it cannot be spent on
        // later damage.
        if (s.Damage == 0) s.RepairLeft = 0;
        // Once the paid repair is done, the husk rate no longer applies.
        if (s.RepairLeft == 0) s.HuskRepair = false;
    }

    static void MendDocked(StructureState building, long seconds)
    {
        if (building.Docked is not { } slots) return;
        foreach (DockedUnit d in slots)
        {
            int mended = (int)Math.Min(5 * seconds, Math.Min(d.RepairLeft, d.Damage));
            if (mended <= 0) continue;
            d.Damage -= mended;
            d.RepairLeft -= mended;
            if (d.Damage == 0) d.RepairLeft = 0;
        }
    }

    /// <summary>Seconds until a structure's paid repair is done with the given builders, never less than one; a disabled structure answers one.</summary>
    static long RepairEventSecond(StructureState s, int builders)
    {
        if (IsDisabled(s)) return 1;
        long hp = Math.Min(s.RepairLeft, s.Damage);
        long rateHp = builders * FieldRebuildSeconds;
        // Rounds up: 25 hp at 10 hp per second takes 3 seconds.
        return Math.Max(1, (hp + rateHp - 1) / rateHp);
    }

    /// <summary>Receipts of ships that left this planet.</summary>
    public IReadOnlyList<PlanetShipReceipt> ShipDepartures =>
        (IReadOnlyList<PlanetShipReceipt>?)_state.ShipDepartures ?? Array.Empty<PlanetShipReceipt>();

    /// <summary>Receipts of ships that arrived on this planet.</summary>
    public IReadOnlyList<PlanetShipReceipt> ShipArrivals =>
        (IReadOnlyList<PlanetShipReceipt>?)_state.ShipArrivals ?? Array.Empty<PlanetShipReceipt>();

    public bool HasShipHere(int owner, int hull) =>
        hull > 0 && GetPlayer(owner)?.ShipHull == hull;

    /// <summary>
    /// A player whose migration is not yet known counts as holding a ship.
    /// </summary>
    static bool HasShipHold(PlayerState player) => player.ShipHull > 0 || !player.ShipMigrationKnown;

    public bool HoldsAssets(int owner)
    {
        PlayerState? player = GetPlayer(owner);
        if (player?.ShipHull > 0) return true;
        if (_structures.Values.Any(s => s.Owner == owner)) return true;
        for (int index = 0; index < Units.Count; index++)
            if (Units.Owner[index] == owner) return true;
        if (_state.Routes.Any(r => r.Owner == owner) || _state.LanderRoutes.Any(r => r.Owner == owner))
            return true;
        return RailMembers().Any(u => u.Owner == owner);
    }

    /// <summary>Gives an arrived player a ship of the given hull and starts its surface flight.</summary>
    public void MigrateShip(int owner, int hull = 1)
    {
        PlayerState player = GetPlayer(owner) ?? throw new ArgumentException("Player must arrive before ship migration.");
        // A player already holding a ship can only be migrated again with that same hull.
        if (hull <= 0 || (player.ShipHull != 0 && player.ShipHull != hull)) throw new ArgumentException("Invalid hull migration.");
        player.ShipHull = hull;
        player.ShipMigrationKnown = true;
        StartPersistentSurfaceFlight(player);
    }

    public CommandResult ReceiveShip(ShipRecord ship, string receipt)
    {
        if (string.IsNullOrWhiteSpace(receipt) || ship.Owner <= 0 || ship.Hull <= 0) return CommandResult.InvalidArgument;
        // A receipt already recorded makes the call a no-op that reports success, so repeating a
        // delivery does not land the ship twice.
        if (ShipArrivals.Any(r => r.Id == receipt)) return CommandResult.Ok;
        PlayerState? player = GetPlayer(ship.Owner);
        if (player?.ShipHull > 0) return CommandResult.ShipAlreadyLanded;
        bool willArrive = player is null;
        player ??= AddPlayer(ship.Owner, ship.Name, 0, 0);
        // A player created by this arrival is marked away.
        if (willArrive) player.Away = true;
        player.ShipHull = ship.Hull;
        player.ShipMigrationKnown = true;
        player.Cargo = ship.Cargo.Clone();
        player.ShipLanded = null;
        player.ShipFlight = null;
        // The ship lands only on a valid walkable cell; otherwise it stays aboard with no landing
        // cell.
        if (ship.SurfaceCell is { } cell && ValidShipCell(cell) && Nav.IsWalkable(cell))
            player.ShipLanded = cell;
        SetShipDeparting(ship.Owner, false);
        (_state.ShipArrivals ??= []).Add(new PlanetShipReceipt(receipt, ship.Owner, ship.Hull));
        // The version is bumped so readers of surface ships see the change.
        SurfaceShipsVersion++;
        return CommandResult.Ok;
    }
}
