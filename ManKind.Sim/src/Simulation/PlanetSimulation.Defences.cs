using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Navigation;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Systems;
using ManKind.Sim.Units;

namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    private (CellId Cell, int Kind) Where(DamageTarget target, int id)
    {
        if (target == DamageTarget.Unit)
        {
            var i = Units.IndexOf(id);
            // A missing unit gives the default cell and kind 0.
            var (c, k) = i < 0 ? (default, (byte)0) : (Grid.CellOf(Units.Position[i]), Units.Kind[i]);
            return (c, k);
        }
        // A missing structure gives the default cell and kind 0, the same as a missing unit.
        return _structures.TryGetValue(id, out var s) ? (s.Anchor, (int)s.Kind) : (default, 0);
    }

    /// <summary>Owner by handle, 0 when the target is gone.</summary>
    private int OwnerOf(DamageTarget target, int id) => target switch
    {
        DamageTarget.Unit => Units.IndexOf(id) is var i && i >= 0 ? Units.Owner[i] : 0,
        _ => _structures.TryGetValue(id, out var s) ? s.Owner : 0,
    };

    public Terrain.PlanetDefinition Definition { get; }
    public Terrain.PlanetTerrain Terrain { get; }
    public PlanetGrid Grid => Terrain.Grid;
    public OccupancyMap Occupancy { get; }
    public PlacementValidator Validator { get; }
    public NavGraph Nav { get; }
    public MovementSystem Movement { get; }
    public IReadOnlyList<LanderRouteState> LanderRoutes => _state.LanderRoutes;
    public IReadOnlyList<HaulRouteState> Routes => _state.Routes;
    public long SimSeconds => _state.SimSeconds;

    public long EconomyClockUnixMs
    {
        get => _state.EconomyClockUnixMs;
        set
        {
            _state.EconomyClockUnixMs = value;
            // Setting the clock also records the sim second it was set at.
            _economyClockSimSeconds = SimSeconds;
        }
    }

    public IReadOnlyCollection<StructureState> Structures => _structures.Values;
    public IReadOnlyCollection<PlayerState> Players => _players.Values;

    public PlanetSimulation(Terrain.PlanetDefinition definition, Terrain.PlanetTerrain? terrain = null)
        : this(definition, terrain ?? ManKind.Sim.Terrain.TerrainGenerator.Generate(definition), new PlanetSnapshot { PlanetId = definition.Id })
    {
    }

    /// <summary>
    /// Once-a-second combat upkeep: despawns expired wrecks, then releases held strays, directs the
    /// attackers, refreshes the defences and runs the attack second.
    /// </summary>
    public void CombatSecond()
    {
        var c = _combat;
        // The store is only created when needed, and only on an active planet that has raids.
        // Otherwise the whole second is skipped and no store is created.
        if (c is null)
        {
            if (!PlanetActive || !RaidsHere) return;
            c = Combat;
        }
        var now = SimSeconds;
        // Walks backwards so RemoveAt never shifts an entry that hasn't been checked yet. A wreck
        // is dropped on the first second whose value reaches its DespawnSecond.
        for (var i = c.Wrecks.Count; --i >= 0;)
            if (c.Wrecks[i].DespawnSecond <= now)
            {
                c.WrecksGone.Add(c.Wrecks[i].Id);
                c.Wrecks.RemoveAt(i);
            }
        // The gone-wreck list is trimmed to 4096 entries so it can't grow without limit between
        // drains.
        CombatStore.Bound(c.WrecksGone, 4096);
        ReleaseHeld(c);
        Direct(c);
        RefreshDefences(c);
        AttackSecond(c);
    }

    /// <summary>
    /// Standing records for defences and radar coverage, once per second: who's under arms and
    /// where their discs are, so the 15Hz shooting pass iterates a handful of structures and
    /// discs instead of filtering every building on the planet. Health moves afterwards — that
    /// pass re-reads it.
    /// </summary>
    internal void RefreshDefences(CombatStore c)
    {
        c.Armed.Clear();
        c.ArmedUnits.Clear();
        c.Discs.Clear();
        // With no raid and no scout there is nothing to shoot or see. The three records stay
        // empty, and every firing pass then returns at once.
        if (c.Raids.Count == 0 && c.Scouts.Count == 0) return;
        var core = _structures.Values;
        var holders = core
            .Where(s => s.BuildRemaining == 0 && StructureCatalog.Get(s.Kind).Weapon != null)
            .OrderBy(s => s.Id)
            .ToList();
        // Armed vehicles: a weapon and not yet wrecked.
        for (var i = 0; i < Units.Count; i++)
        {
            // Unit kinds past the end of the catalog are treated as unarmed rather than looked up.
            var u = Units.Kind[i] < UnitCatalog.All.Length ? UnitCatalog.Get((UnitKind)Units.Kind[i]) : null;
            if (u?.Weapon != null && Units.Damage[i] < u.Hp) c.ArmedUnits.Add(Units.Id[i]);
        }
        // Sorting fixes the firing order by id, so the same state always resolves the same way.
        c.ArmedUnits.Sort();
        // Mount state of vehicles that no longer exist is dropped here, so the mount table only
        // holds live ids.
        foreach (var id in c.UnitMounts.Keys.Where(id => Units.IndexOf(id) < 0).ToList()) c.UnitMounts.Remove(id);
        if (holders.Count == 0 && c.ArmedUnits.Count == 0) return;
        var owners = holders.Select(s => s.Owner).ToHashSet();
        foreach (var id in c.ArmedUnits) owners.Add(Units.Owner[Units.IndexOf(id)]);
        var power = CombatPower(holders, owners);
        foreach (var s in holders)
        {
            // Not running → silent.
            if (!power.Running.Contains(s.Id)) continue;
            c.Armed.Add(s.Id);
            // Reach is computed once per structure and kept across seconds. It is cleared below
            // only when the structure is gone.
            if (!c.Reach.ContainsKey(s.Id))
                c.Reach[s.Id] = Nav.SectorsWithin(Grid.CellCenter(s.Anchor), StructureCatalog.Get(s.Kind).Weapon!.MaxMeters).ToArray();
        }
        // Radar discs are gathered only for owners who actually have something able to shoot this
        // second.
        var armedOwners = c.Armed.Select(id => _structures[id].Owner).ToHashSet();
        foreach (var id in c.ArmedUnits) armedOwners.Add(Units.Owner[Units.IndexOf(id)]);
        foreach (var r in ForEachRadar(p => armedOwners.Contains(p.Id), power))
            (c.Discs.TryGetValue(r.Owner, out var d) ? d : c.Discs[r.Owner] = new()).Add((r.Center, r.Range));
        // The list is copied first because entries are removed from the same dictionary while
        // looping.
        foreach (var id in c.Reach.Keys.Where(id => !_structures.ContainsKey(id)).ToList())
        {
            c.Reach.Remove(id);
            c.Mounts.Remove(id);
        }
    }

    /// <summary>
    /// Power state of the given owners' structures, limited to the holders, the radar structures,
    /// and whatever shares a group with any of them.
    /// </summary>
    internal PowerState CombatPower(IEnumerable<StructureState> holders, IReadOnlySet<int> owners)
    {
        var core = new List<StructureState>();
        foreach (var s in _structures.Values) if (owners.Contains(s.Owner)) core.Add(s);
        var wanted = new HashSet<int>();
        var heads = new HashSet<int>();
        foreach (var s in holders)
        {
            wanted.Add(s.Id);
            heads.Add(GroupOf(s));
        }
        foreach (var s in core) // radar structures join as well
            if (StructureCatalog.Get(s.Kind).RadarMeters > 0 && wanted.Add(s.Id))
                heads.Add(GroupOf(s));
        // Group 0 means the structure belongs to no group. It is removed so ungrouped structures
        // aren't all pulled in together; they join only if wanted by id.
        heads.Remove(0);
        var power = PowerOf(core.Where(s =>
            {
                var g = GroupOf(s);
                // A grouped structure joins with its whole group, so power is judged on the full
                // group it shares.
                return g == 0 ? wanted.Contains(s.Id) : heads.Contains(g);
            }));
        return power;
    }

    public void TickCombat(double dt)
    {
        var c = Combat;
        c.Ticks++;
        TickStrays(c, dt);
        LandShells(c);
        // One pass over the strays builds every sector's list this tick, so defences and vehicles
        // each ask by lookup instead of brute-forcing the whole planet per gun and per unit.
        var bySector = StraysBySector(c);
        FireDefences(c, dt, bySector);
        FireVehicles(c, dt, bySector);
        // Combat's reports are bounded by COUNT, after everything has reported.
        CombatStore.Bound(c.Events, MaxPendingPlanReports);
        CombatStore.Bound(c.Gone, 4096);
    }

    private Dictionary<int, List<Stray>> StraysBySector(CombatStore c)
    {
        var by = new Dictionary<int, List<Stray>>();
        foreach (var s in c.Strays)
        {
            var sector = Nav.SectorOf(Grid.CellOf(s.Position));
            if (!by.TryGetValue(sector, out var l)) by[sector] = l = new();
            l.Add(s);
        }
        return by;
    }

    private bool Seen(CombatStore c, int owner, Vec3d at)
    {
        if (!c.Discs.TryGetValue(owner, out var ds)) return false;
        foreach (var (c3, range) in ds)
            if (Meters(c3, at) <= range) return true;
        return false;
    }

    /// <summary>
    /// The weapon can hit the stray's layer, the stray is inside the weapon's range band, and the
    /// owner's radar sees it.
    /// </summary>
    private bool MayEngage(CombatStore c, int owner, Vec3d at, WeaponSpec w, Stray s)
        => (w.Targets & c.Spec(s.Kind).Layer) != 0 && w.InBand(Meters(at, s.Position)) && Seen(c, owner, s.Position);

    private void FireDefences(CombatStore c, double dt, Dictionary<int, List<Stray>> bySector)
    {
        if (c.Armed.Count == 0 || c.Strays.Count == 0) return;
        foreach (var id in c.Armed)
        {
            // A structure caught dying or running dry between the once-a-second refresh and this
            // pass simply doesn't shoot until the next one.
            if (!_structures.TryGetValue(id, out var shooter) || shooter.BuildRemaining > 0 || IsDisabled(shooter)) continue;
            // Only structures with a weapon enter Armed, so the weapon can be taken as present
            // here.
            var w = StructureCatalog.Get(shooter.Kind).Weapon!;
            var mount = c.Mounts.TryGetValue(id, out var m) ? m : c.Mounts[id] = new();
            var at = Grid.CellCenter(shooter.Anchor);
            Engage(c, mount, CombatRef.OfStructure(id), shooter.Owner, at, w, c.Reach[id], bySector, ordered: null, dt,
                // A shell is sent to a position ~flight-time ahead of the bandit and lands later;
                // a beam lands in the same pass.
                w.ShellSpeed > 0 ? t => FireShell(c, shooter, at, w, t, dt) : null);
        }
    }

    /// <summary>
    /// Armed vehicles shoot from the units store on their own ids, with their ordered target first.
    /// </summary>
    private void FireVehicles(CombatStore c, double dt, Dictionary<int, List<Stray>> bySector)
    {
        if (c.ArmedUnits.Count == 0 || c.Strays.Count == 0) return;
        foreach (var id in c.ArmedUnits)
        {
            var i = Units.IndexOf(id);
            if (i < 0 || Units.Kind[i] >= UnitCatalog.All.Length) continue;
            var u = UnitCatalog.Get((UnitKind)Units.Kind[i]);
            var w = u.Weapon;
            if (w is null || Units.Damage[i] >= u.Hp) continue; // a wreck fires nothing
            var mount = c.UnitMounts.TryGetValue(id, out var m) ? m : c.UnitMounts[id] = new();
            var at = Units.Position[i];
            Engage(c, mount, CombatRef.OfUnit(id), Units.Owner[i], at, w, ReachSectors(at, w.MaxMeters), bySector, OrderedTarget(c, id), dt);
        }
    }

    /// <summary>
    /// The sectors a point shoots into, memoized by cell AND rounded-up range, so the search is paid
    /// once per cell and range instead of once per shooter.
    /// </summary>
    private int[] ReachSectors(Vec3d at, double meters)
    {
        // The range is rounded up, so weapons whose ranges differ only by a fraction share one
        // entry.
        var key = (Grid.CellOf(at).ToIndex(Grid.N), (int)Math.Ceiling(meters));
        var cache = Combat.ReachByCell;
        if (cache.TryGetValue(key, out var hit)) return hit;
        // A full cache is simply emptied and refilled on demand.
        if (cache.Count > 200_000) cache.Clear(); // bounded by cells × sizes; never in practice
        // The search starts from the cell centre, so one cell size is added to cover a shooter
        // anywhere inside that cell.
        return cache[key] = Nav.SectorsWithin(Grid.CellCenter(Grid.CellOf(at)), meters + Grid.CellSize).ToArray();
    }

    private void Engage(CombatStore c, Mount mount, CombatRef shooter, int owner, Vec3d at, WeaponSpec w,
        int[] sectors, Dictionary<int, List<Stray>> bySector, Stray? ordered, double dt, Action<Stray>? fireShell = null)
    {
        if (mount.Cooldown > 0) mount.Cooldown--;
        if (mount.Lay > 0) mount.Lay--;
        // Choice order is the ordered target if it can still be engaged, then the current target
        // if it still can, and otherwise none. A target that leaves range, layer or radar is
        // dropped.
        Stray? target = ordered is not null && MayEngage(c, owner, at, w, ordered) ? ordered
            : mount.Target != 0 && c.StrayById.TryGetValue(mount.Target, out var keep) && MayEngage(c, owner, at, w, keep) ? keep
            : null;
        // Switching to a new target restarts the laying delay and reports an Aim. Keeping the same
        // target does neither.
        if (target is not null && target.Id != mount.Target)
        {
            mount.Target = target.Id;
            mount.Lay = w.LayTicks(dt);
            c.Events.Add(new(CombatEventOp.Aim, shooter, CombatRef.OfStray(target.Id), target.Position));
        }
        if (target is null)
        {
            mount.Target = 0;
            // Mixing the shooter id into the tick parity staggers the searches: about half the
            // idle mounts search on even ticks and half on odd ones.
            if ((c.Ticks + shooter.Id) % 2 != 0) return; // idle: look for work every other tick, shoot on every one
            var best = double.MaxValue;
            foreach (var sector in sectors)
            {
                if (!bySector.TryGetValue(sector, out var list)) continue;
                foreach (var s in list)
                {
                    if (!MayEngage(c, owner, at, w, s)) continue;
                    var d = Meters(at, s.Position);
                    // Equal distances go to the lower stray id, so the pick doesn't depend on list
                    // order.
                    if (d < best || (d == best && s.Id < target!.Id)) { best = d; target = s; }
                }
            }
            if (target is null) return;
            mount.Target = target.Id;
            mount.Lay = w.LayTicks(dt);
            c.Events.Add(new(CombatEventOp.Aim, shooter, CombatRef.OfStray(target.Id), target.Position));
        }
        // Traverse toward the bearing at the weapon's yaw rate; a rate of 0 or less turns at once.
        var bearing = Sphere.Bearing(at, target.Position);
        // This is the largest turn allowed this tick, in radians. For example, 90°/s at dt = 1/15
        // s gives 6° a tick.
        var half = w.YawDegreesPerSecond <= 0 ? double.MaxValue : w.YawDegreesPerSecond * Math.PI / 180 * dt;
        var da = Sphere.Wrap(bearing - mount.Yaw);
        // When the remaining gap fits in one step the mount snaps to the bearing. Otherwise it
        // turns by one full step in the shorter direction.
        mount.Yaw = Math.Abs(da) <= half ? bearing : Sphere.Wrap(mount.Yaw + Math.Sign(da) * half);
        // The bearing is checked again after turning. The mount only fires once it points within
        // tolerance.
        if (Math.Abs(Sphere.Wrap(bearing - mount.Yaw)) > AimToleranceRadians) return;
        // Cooldown and lay were both counted down at the top, so a value of 1 here already means
        // ready next tick.
        if (mount.Cooldown > 0 || mount.Lay > 0) return;
        if (fireShell is not null)
        {
            fireShell(target);
            mount.Cooldown = w.IntervalTicks(dt);
            return;
        }
        // If armour swallows the whole hit, no cooldown is spent and nothing is reported. The
        // mount keeps trying each tick.
        var dealt = WeaponSpec.Dealt(w.Damage, c.Spec(target.Kind).Armour);
        if (dealt <= 0) return;
        mount.Cooldown = w.IntervalTicks(dt);
        target.Hp -= dealt;
        c.Events.Add(new(CombatEventOp.Hit, shooter, CombatRef.OfStray(target.Id), target.Position));
        if (target.Hp <= 0) KillStray(c, target);
    }

    /// <summary>The stray this unit has been ordered to attack, if any.</summary>
    private Stray? OrderedTarget(CombatStore c, int unit)
        => AttackTargetOf(c, unit);

    /// <summary>Fires a shell at where the stray will be once the shell arrives, and reports it.</summary>
    private void FireShell(CombatStore c, StructureState shooter, Vec3d at, WeaponSpec w, Stray target, double dt)
    {
        var flightTicks = w.FlightTicks(Meters(at, target.Position), dt);
        var secs = flightTicks * dt;
        // Velocity times seconds is divided by the planet radius to give a displacement on the
        // unit sphere. Normalizing then puts the aim point back on the sphere.
        var predicted = target.Position + target.Velocity * (secs / Grid.Radius);
        var impact = predicted.Normalized();
        c.Shells.Add(new() { Shooter = shooter.Id, Owner = shooter.Owner, Impact = impact, ImpactTick = c.Ticks + flightTicks, Weapon = w });
        // Flight time in ticks rides the event's byte, capped at 255.
        c.Events.Add(new(CombatEventOp.Shell, CombatRef.OfStructure(shooter.Id), CombatRef.OfStray(target.Id), impact, (byte)Math.Min(255, flightTicks)));
    }

    /// <summary>Shells that arrived this tick report their fire event and apply splash damage to
    /// every stray on a layer the weapon targets. Snapshot first, resolve after: a death changes
    /// nothing mid-pass.</summary>
    private void LandShells(CombatStore c)
    {
        if (c.Shells.Count == 0) return;
        for (var i = 0; i < c.Shells.Count; i++)
        {
            var shell = c.Shells[i];
            if (shell.ImpactTick > c.Ticks) continue;
            // i-- makes the next pass revisit this index, which now holds the following shell.
            c.Shells.RemoveAt(i--);
            var w = shell.Weapon;
            c.Events.Add(new(CombatEventOp.Impact, CombatRef.OfStructure(shell.Shooter), default, shell.Impact, (byte)Math.Min(255d, Math.Round(w.SplashMeters))));
            // Every stray in the splash is collected before any damage is applied. A death during
            // resolution therefore can't change who was in the blast.
            var hit = new List<(Stray S, int Raw)>();
            foreach (var s in c.Strays)
            {
                if ((w.Targets & c.Spec(s.Kind).Layer) == 0) continue;
                var raw = w.SplashRaw(Meters(shell.Impact, s.Position));
                if (raw > 0) hit.Add((s, raw));
            }
            foreach (var (s, raw) in hit)
            {
                // A stray already killed in this pass, by an earlier hit, is skipped.
                if (!c.StrayById.ContainsKey(s.Id)) continue; // somebody else's shell or beam got there first
                s.Hp -= WeaponSpec.Dealt(raw, c.Spec(s.Kind).Armour);
                c.Events.Add(new(CombatEventOp.Hit, CombatRef.OfStructure(shell.Shooter), CombatRef.OfStray(s.Id), s.Position));
                if (s.Hp <= 0) KillStray(c, s);
            }
        }
    }

    private void KillStray(CombatStore c, Stray s)
    {
        c.Remove(s, StrayGone.Killed);
        // The dictionary is tried first. The linear scan is the fallback when the raid isn't
        // indexed there. The raid ends once its member count reaches zero.
        if (s.Raid != 0 && (c.RaidById.TryGetValue(s.Raid, out var raid) || (raid = c.Raids.FirstOrDefault(r => r.Id == s.Raid)) is not null)
            && --raid.Members <= 0) EndRaid(c, raid, RaidEnd.Defeated);
        if (s.Scout != 0 && c.Scouts.FirstOrDefault(x => x.Id == s.Scout) is { } scout) EndScout(c, scout, false);
    }

    /// <summary>Seeds a small raid against a core structure with the given strays.</summary>
    internal Raid TestRaid(int core, params (HostileKind Kind, Vec3d At)[] strays)
    {
        var c = Combat;
        // An unlimited budget keeps this seeded raid from running out on its own.
        var raid = new Raid { Id = c.NextRaidId++, Owner = _structures[core].Owner, Core = core, Size = RaidSize.Small, LaunchSecond = SimSeconds, Budget = long.MaxValue, Members = strays.Length };
        c.Raids.Add(raid);
        foreach (var (kind, at) in strays) c.Add(kind, at, raid.Id, 0);
        return raid;
    }

    /// <summary>
    /// Applies one damage event to a structure, a unit or a docked unit. A structure that becomes
    /// disabled is turned into a husk; a unit whose damage reaches its hp is destroyed.
    ///
    /// Non-positive hp, a missing or unbuilt target, or a bad dock slot → refuse.
    /// </summary>
    public DamageResult ApplyDamage(in DamageEvent e)
    {
        if (e.Hp <= 0) return DamageResult.Refused;
        switch (e.Target)
        {
            case DamageTarget.Structure:
            {
                if (!_structures.TryGetValue(e.Id, out var s) || s.BuildRemaining > 0) return DamageResult.Refused;
                // Adding as long keeps a large hit from overflowing int. Damage is capped at the
                // kind's hp; for example, 90 + 30 against hp 100 gives 100.
                s.Damage = (int)Math.Min(StructureCatalog.Get(s.Kind).Hp, s.Damage + (long)e.Hp);
                if (!IsDisabled(s)) return DamageResult.Damaged;
                // A structure already turned into a husk isn't converted again, but the result is
                // still Husked.
                if (!IsHusk(s)) MakeHusk(s);
                return DamageResult.Husked;
            }

            case DamageTarget.Unit:
            {
                var slot = Units.IndexOf(e.Id);
                if (slot < 0 || Units.Kind[slot] >= UnitCatalog.All.Length) return DamageResult.Refused;
                var hp = UnitCatalog.Get((UnitKind)Units.Kind[slot]).Hp;
                // Same capping as for structures. Reaching hp exactly counts as destroyed.
                Units.Damage[slot] = (int)Math.Min(hp, Units.Damage[slot] + (long)e.Hp);
                if (Units.Damage[slot] < hp) return DamageResult.Damaged;
                Destroy(slot);
                return DamageResult.Destroyed;
            }

            case DamageTarget.Docked:
            {
                // The slot must index an existing docked entry. Out-of-range slots are refused
                // rather than thrown.
                if (!_structures.TryGetValue(e.Id, out var s) || s.Docked is not { } docked || e.Slot < 0 || e.Slot >= docked.Count) return DamageResult.Refused;
                var d = docked[e.Slot];
                // Docked units only take damage here. Reaching hp doesn't remove them.
                d.Damage = (int)Math.Min(UnitCatalog.Get(d.Kind).Hp, d.Damage + (long)e.Hp);
                return DamageResult.Damaged;
            }

            default: return DamageResult.Refused;
        }
    }

    /// <summary>
    /// Wrecks a unit: leaves a wreck where it stood, reports it, ends any route waiting on it and
    /// drops it from movement.
    /// </summary>
    private void Destroy(int index)
    {
        var c = Combat;
        c.Wrecks.Add(new Wreck
        {
            Id = c.NextWreckId++,
            Kind = (UnitKind)Units.Kind[index],
            Owner = Units.Owner[index],
            Position = Units.Position[index],
            Facing = Units.Velocity[index],
            Second = SimSeconds,
        });
        c.Events.Add(new(CombatEventOp.Destroyed, default, CombatRef.OfUnit(Units.Id[index]), Units.Position[index]));
        // Bounded here too: many units can be destroyed between drains.
        CombatStore.Bound(c.Events, MaxPendingPlanReports);
        EndWaitingRouteOf(Units.Id[index]);
        Movement.Remove(Units.Id[index]);
    }
}
