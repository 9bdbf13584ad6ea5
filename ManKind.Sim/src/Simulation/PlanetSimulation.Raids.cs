/*
 * Chooses which player cores stray hostiles go after, sends a spotter to each chosen core, turns a
 * finished spotting run into a timed mark, launches raids from marks and ends them, and reports
 * each step to the owning player. LaunchScout draws a quarry from Quarries, weighted by stock.
 * FlyScout moves the spotter through approach, fix and egress and then calls EndScout, which
 * leaves the Mark that LaunchRaid later consumes. EndRaid stamps RaidEnded, which Quarries reads
 * to give each owner a rest period. Notify and ReleaseHeld share the store's outbox and held
 * reports, and TickStrays moves every stray once per tick.
 */
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    // Cores strays may raid: for each online owner with no mark, raid or scout
    // of their own and no raid ended within the rest period, the finished core
    // holding the most stock.
    IEnumerable<(PlayerState Owner, StructureState Core, long Stock)> Quarries(CombatStore c)
    {
        long now = SimSeconds;
        // Walking players and their cores in id order keeps the list order fixed, so the weighted
        // pick in LaunchScout depends only on its seed.
        foreach (var p in _players.Values
                     .Where(p => !p.Away)
                     .OrderBy(p => p.Id))
        {
            if (c.Marks.Any(m => m.Owner == p.Id)
                || c.Raids.Any(r => r.Owner == p.Id)
                || c.Scouts.Any(s => s.Owner == p.Id))
                continue;
            // For example, a raid that ended at second 1000 keeps that owner out until now minus
            // 1000 reaches QuarryRestSeconds.
            if (c.RaidEnded.TryGetValue(p.Id, out long ended)
                && now - ended < QuarryRestSeconds)
                continue;
            StructureState? best = null;
            // Starting at -1 lets a core with zero stock still be chosen, and the strict
            // comparison keeps the lowest-id core on a tie because cores arrive sorted by id.
            long bestStock = -1;
            foreach (var s in _structures.Values
                         .Where(s => s.Owner == p.Id
                                     && StructureCatalog.IsCore(s.Kind)
                                     && s.BuildRemaining == 0)
                         .OrderBy(s => s.Id))
            {
                long stock = s.StockGrams.Sum();
                if (stock > bestStock) { best = s; bestStock = stock; }
            }
            if (best != null) yield return (p, best, bestStock);
        }
    }

    void LaunchScout(CombatStore c, long now)
    {
        // The list is materialized once because it is counted, summed and indexed below.
        var quarries = Quarries(c).ToList();
        // Seeds mix the clock start, the scout count and a salt (3 here, 4 for the bearing), so
        // bumping ScoutCount even on an empty attempt gives the next attempt fresh draws.
        ulong r = CombatSeed(c.ClockStart, c.ScoutCount, 3);
        if (quarries.Count == 0)
        {
            // Nothing to find: try again after the usual delay.
            c.ScoutDue = now + NextScoutDelay(c);
            c.ScoutCount++;
            return;
        }
        // Every quarry gets a base weight of 100,000,000 on top of its stock so empty cores can
        // still be picked. With stocks 0 and 100,000,000 the weights are 100M and 200M, the total
        // is 300M, and a pick of 150M passes the first (50M left) and lands on the second.
        long total = quarries.Sum(q => q.Stock + 100_000_000);
        long pick = (long)(r % (ulong)total);
        // Only a default: pick is below total, so the loop below always breaks on some quarry.
        var chosen = quarries[^1];
        foreach (var q in quarries)
        {
            pick -= q.Stock + 100_000_000;
            if (pick < 0) { chosen = q; break; }
        }
        // The bearing is drawn before ScoutCount is incremented, so both draws share one count and
        // differ only by salt.
        double bearing = Angle(CombatSeed(c.ClockStart, c.ScoutCount, 4));
        c.ScoutCount++;
        var pos = Grid.CellCenter(chosen.Core.Anchor);
        // The spotter carries the scout id and raid 0, which is what sends it to FlyScout in
        // TickStrays.
        int sid = c.NextScoutId++;
        var s = c.Add(HostileKind.Spotter,
            Sphere.OffsetChord(pos, bearing, SpawnDistance, Grid.Radius), 0, sid);
        // Bearing and Distance are stored so egress flies back to the spawn point and a later mark
        // and raid reuse the same approach.
        c.Scouts.Add(new Scout {
            Id = sid,
            Owner = chosen.Owner.Id,
            Core = chosen.Core.Id,
            SpawnSecond = now,
            Bearing = bearing,
            Distance = SpawnDistance,
            Stray = s.Id,
        });
    }

    /// <summary>
    /// The scout's life ends here however it ended, and only here is the next
    /// scout scheduled, so no ending can stall the clock. A mark is left only if
    /// the scout finished its fix unspoiled and the core still stands.
    /// </summary>
    void EndScout(CombatStore c, Scout scout, bool marked)
    {
        // Remove fails when the scout has already ended, so a second call neither reschedules nor
        // leaves a second mark.
        if (!c.Scouts.Remove(scout)) return;
        if (c.StrayById.TryGetValue(scout.Stray, out var s)) c.Remove(s, StrayGone.Left);
        long now = SimSeconds;
        // The next scout is scheduled only while the combat clock has started.
        if (c.ClockStart >= 0) c.ScoutDue = now + NextScoutDelay(c);
        if (!marked || scout.Spoiled) return;
        if (!_structures.TryGetValue(scout.Core, out var core)) return;
        // Without an override the delay is 120 plus a seeded value from 0 to 120, so 120 to 240
        // seconds.
        long delay = c.RaidDelaySeconds
                     ?? (long)(120 + CombatSeed(scout.Id, now, 5) % 121);
        c.Marks.Add(new Mark
        {
            Owner = scout.Owner,
            Core = scout.Core,
            Bearing = scout.Bearing,
            Distance = scout.Distance,
            Second = now,
            Due = now + delay,
        });
        Notify(c, scout.Owner, new CombatNotice(CombatNoticeCode.ColonySpotted,
            now, scout.Core, 0, core.Anchor, BearingByte(scout.Bearing)));
    }

    /// <summary>
    /// Returns OverCap before changing anything, Lapsed when no member can spawn, and Launched
    /// after the raid, its strays, its field and its targets exist.
    /// </summary>
    LaunchResult LaunchRaid(CombatStore c, Mark mark, StructureState core, long now)
    {
        long stock = core.StockGrams.Sum();
        // Size comes from the core's total stock, measured against the two thresholds.
        var size = stock < MediumRaidGrams ? RaidSize.Small
            : stock < LargeRaidGrams ? RaidSize.Medium
            : RaidSize.Large;
        List<HostileKind> kinds = size switch
        {
            RaidSize.Small => Enumerable.Repeat(
                c.RaidCount % 2 == 0 ? HostileKind.Kite : HostileKind.Hound, 3).ToList(),
            RaidSize.Medium => new List<HostileKind>
            {
                HostileKind.Kite, HostileKind.Kite, HostileKind.Kite,
                HostileKind.Hound, HostileKind.Hound, HostileKind.Hound,
            },
            _ => new List<HostileKind>
            {
                HostileKind.Kite, HostileKind.Kite, HostileKind.Hound,
                HostileKind.Hound, HostileKind.Crawler,
            },
        };
        // The cap is checked on the full roster, including ground kinds that may be dropped below.
        if (c.Strays.Count + kinds.Count > StrayCap) return LaunchResult.OverCap;
        var target = Grid.CellCenter(core.Anchor);
        // Raiders start at the mark's bearing and distance from the core, which is where its
        // spotter spawned.
        var corePos = Sphere.OffsetChord(target, mark.Bearing, mark.Distance, Grid.Radius);
        CellId? buildCell = null;
        // Ground members need a walkable cell within GroundSpawnMeters of that point; otherwise
        // every ground kind is dropped at the next step.
        if (kinds.Any(k => c.Spec(k).Ground) && Movement.NearestWalkable(Grid.CellOf(corePos)) is { } anchor
            && Meters(Grid.CellCenter(anchor), corePos) <= GroundSpawnMeters)
            buildCell = anchor;
        if (buildCell == null) kinds.RemoveAll(k => c.Spec(k).Ground);
        if (kinds.Count == 0) return LaunchResult.Lapsed;
        var raid = new Raid
        {
            Id = c.NextRaidId++,
            Owner = mark.Owner,
            Core = core.Id,
            Size = size,
            LaunchSecond = now,
            Budget = RaidBudget(size),
            Members = kinds.Count,
            Bearing = mark.Bearing,
            Distance = mark.Distance,
        };
        // RaidCount changes only for launched raids, so the Small alternation advances one raid at
        // a time.
        c.RaidCount++;
        c.Raids.Add(raid);
        for (int i = 0; i < kinds.Count; i++)
        {
            var s = c.Add(kinds[i], c.Spec(kinds[i]).Ground
                    ? Grid.CellCenter(buildCell.Value) : corePos, raid.Id, 0);
            // Offsets alternate sides and widen: member 0 gets 0, member 1 gets +2.5, member 2
            // gets -5, member 3 gets +7.5.
            s.Offset = 2.5 * i * (i % 2 == 1 ? 1 : -1);
        }
        // The flow field is built after the strays exist because it paths from each ground stray's
        // position.
        if (buildCell is { } bc) BuildField(c, raid, now);
        Candidates(raid);
        Notify(c, raid.Owner, new CombatNotice(CombatNoticeCode.RaidInbound,
            now, raid.Id, kinds.Count, core.Anchor, BearingByte(mark.Bearing)));
        return LaunchResult.Launched;
    }

    /// <summary>
    /// Finished, enabled structures grouped by the core they belong to, each
    /// list sorted by id.
    /// </summary>
    Dictionary<int, List<int>> TargetsByCore(IReadOnlySet<int> cores)
    {
        var rooms = new Dictionary<int, List<int>>();
        foreach (var s in _structures.Values)
            if (cores.Contains(s.CoreId) && s.BuildRemaining == 0 && !IsDisabled(s))
                (rooms.TryGetValue(s.CoreId, out var l) ? l : rooms[s.CoreId] = new()).Add(s.Id);
        foreach (var l in rooms.Values) l.Sort();
        return rooms;
    }

    /// <summary>
    /// Rebuilds both target lists from scratch; a caller can pass one shared byCore map for several
    /// raids.
    /// </summary>
    void Candidates(Raid raid, Dictionary<int, List<int>>? byCore = null)
    {
        raid.Structures.Clear();
        raid.Vehicles.Clear();
        byCore ??= TargetsByCore(new HashSet<int> { raid.Core });
        if (byCore.TryGetValue(raid.Core, out var rooms)) raid.Structures.AddRange(rooms);
        // If the core is gone, the vehicle list stays empty.
        if (!_structures.TryGetValue(raid.Core, out var core)) return;
        var pos = Grid.CellCenter(core.Anchor);
        // Vehicles within RaidReachMeters of the core's anchor cell that are still alive, sorted
        // by unit id.
        for (int i = 0; i < Units.Count; i++)
            if (Meters(Units.Position[i], pos) <= RaidReachMeters && UnitAlive(i))
                raid.Vehicles.Add(Units.Id[i]);
        raid.Vehicles.Sort();
    }

    /// <summary>
    /// A unit of a known kind counts as alive while its damage plus the damage
    /// already queued against it stays below its hit points.
    /// </summary>
    bool UnitAlive(int i) =>
        Units.Kind[i] < UnitCatalog.All.Length
        && Units.Damage[i] + Queued(DamageTarget.Unit, Units.Id[i])
           < UnitCatalog.Get((UnitKind)Units.Kind[i]).Hp;

    void BuildField(CombatStore c, Raid raid, long now)
    {
        raid.FieldStale = false;
        raid.FieldBuiltSecond = now;
        // Records the structure id counter as it stood when the field was built.
        raid.FieldStructures = _state.NextStructureId;
        // With no core or no walkable cell near it there is nothing to flow toward, so the field
        // is cleared.
        if (!_structures.TryGetValue(raid.Core, out var cs)
            || Movement.NearestWalkable(cs.Anchor) is not { } anchor)
        {
            raid.Field = null;
            return;
        }
        // The field covers only the regions on each ground raider's path to the core, plus their
        // neighbors; a raider with no path adds nothing.
        var regions = new HashSet<int>();
        foreach (var s in c.Strays.Where(s => s.Raid == raid.Id && c.Spec(s.Kind).Ground))
        {
            var path = Nav.FindRegionPath(Grid.CellOf(s.Position), anchor);
            if (path == null) continue;
            foreach (int r in path)
            {
                regions.Add(r);
                foreach (int n in Nav.GetRegion(r).Neighbors) regions.Add(n);
            }
        }
        // The field stays null when no ground raider found a path.
        raid.Field = regions.Count > 0 ? Navigation.FlowField.BuildWithin(Nav, anchor, regions) : null;
    }

    void EndRaid(CombatStore c, Raid raid, RaidEnd why)
    {
        // A raid already removed is ignored, so ending one twice has no effect.
        if (!c.Raids.Remove(raid)) return;
        // A copy is iterated because Remove changes Strays.
        foreach (var s in c.Strays.Where(s => s.Raid == raid.Id).ToList())
            c.Remove(s, StrayGone.Withdrew);
        long now = SimSeconds;
        // This timestamp starts the rest period that Quarries checks.
        c.RaidEnded[raid.Owner] = now;
        // The notice uses a default anchor when the core no longer exists.
        var anchor = _structures.TryGetValue(raid.Core, out var cs) ? cs.Anchor : default;
        Notify(c, raid.Owner, new CombatNotice(
            why == RaidEnd.Defeated ? CombatNoticeCode.RaidDefeated
                : CombatNoticeCode.RaidWithdrew,
            now, raid.Id, (byte)why, anchor, BearingByte(raid.Bearing)));
    }

    /// <summary>
    /// Delivered now if the owner is online, held for them otherwise; the
    /// outbox is then kept within its bound.
    /// </summary>
    void Notify(CombatStore c, int owner, CombatNotice notice)
    {
        // An owner missing from _players is treated as away, so the report is held.
        if (_players.TryGetValue(owner, out var p) && !p.Away) c.Outbox.Add((owner, notice));
        else c.Hold(owner, notice);
        CombatStore.Bound(c.Outbox, MaxPendingPlanReports);
    }

    /// <summary>Held reports of owners now online move to the outbox in owner-id order.</summary>
    void ReleaseHeld(CombatStore c)
    {
        if (c.Held.Count == 0) return;
        foreach (int o in c.Held.Keys
                     .Where(o => _players.TryGetValue(o, out var p) && !p.Away)
                     .OrderBy(o => o).ToList())
        {
            foreach (var n in c.Held[o]) c.Outbox.Add((o, n));
            c.Held.Remove(o);
        }
        CombatStore.Bound(c.Outbox, MaxPendingPlanReports);
    }

    /// <summary>
    /// Maps a bearing to 256 steps, so pi/2 becomes 64; a bearing that rounds up to 256 masks to 0.
    /// </summary>
    static byte BearingByte(double bearing) =>
        (byte)((int)Math.Round(Sphere.Wrap(bearing) / (2 * Math.PI) * 256) & 255);

    void TickStrays(CombatStore c, double dt)
    {
        if (c.Strays.Count == 0) return;
        // RaidById is rebuilt each tick so lookups match the current raid list.
        c.RaidById.Clear();
        foreach (var r in c.Raids) c.RaidById[r.Id] = r;
        // The sector map is built only if a raid member ticks, then shared by all members this
        // tick.
        Dictionary<int, List<int>>? unitsBySector = null;
        // Strays can be removed while ticking, so the snapshot goes stale: re-test membership.
        foreach (var s in c.Strays.ToList())
        {
            if (!c.StrayById.ContainsKey(s.Id)) continue;
            var before = s.Position;
            // Scouts fly, members of a live raid act, and any other stray stays where it is.
            if (s.Scout != 0) FlyScout(c, s, dt);
            else if (s.Raid != 0 && c.RaidById.TryGetValue(s.Raid, out var r))
            {
                unitsBySector ??= UnitsBySector();
                RaidMember(c, r, s, dt, unitsBySector);
            }
            if (c.StrayById.ContainsKey(s.Id))
                s.Velocity = (s.Position - before - s.Position * (s.Position - before).Dot(s.Position)) * (Grid.Radius / dt);
        }
    }

    Dictionary<int, List<int>> UnitsBySector()
    {
        // Maps each navigation sector to the indices, not ids, of the units inside it.
        var map = new Dictionary<int, List<int>>();
        for (int i = 0; i < Units.Count; i++)
        {
            int sector = Nav.SectorOf(Grid.CellOf(Units.Position[i]));
            (map.TryGetValue(sector, out var l) ? l : map[sector] = new()).Add(i);
        }
        return map;
    }

    void FlyScout(CombatStore c, Stray s, double dt)
    {
        var scout = c.Scouts.FirstOrDefault(x => x.Id == s.Scout);
        // A spotter whose scout has ended is removed.
        if (scout == null) { c.Remove(s, StrayGone.Left); return; }
        var spec = c.Spec(s.Kind);
        double step = spec.SpeedMetersPerSecond * dt;
        Vec3d? core = _structures.TryGetValue(scout.Core, out var cs)
            ? Grid.CellCenter(cs.Anchor) : null;
        // With the core gone the run is spoiled and home falls back to the spotter's own spot, so
        // egress ends the scout at once without a mark.
        if (core == null)
        {
            scout.Spoiled = true;
            scout.Phase = ScoutPhase.Egress;
        }
        var home = core.HasValue
            ? Sphere.OffsetChord(core.Value, scout.Bearing, scout.Distance, Grid.Radius)
            : s.Position;
        switch (scout.Phase)
        {
            case ScoutPhase.Approach:
                s.Position = Sphere.Toward(s.Position, core.Value, step, Grid.Radius);
                if (Meters(s.Position, core.Value) <= spec.SightMeters)
                {
                    scout.Phase = ScoutPhase.Fix;
                    // The fix circle starts at whatever range the spotter first saw the core from.
                    scout.CircleRadius = Meters(s.Position, core.Value);
                    scout.CircleAngle = Sphere.Bearing(core.Value, s.Position);
                }
                break;
            case ScoutPhase.Fix:
                // The circle tightens by one step per tick down to ScoutCircleMeters, and the
                // angle advances by arc length over radius.
                scout.CircleRadius = Math.Max(ScoutCircleMeters, scout.CircleRadius - step);
                scout.CircleAngle = Sphere.Wrap(scout.CircleAngle + step / scout.CircleRadius);
                s.Position = Sphere.Offset(core.Value, scout.CircleAngle, scout.CircleRadius, Grid.Radius);
                // The fix lasts about 15 seconds of ticks; at dt 0.5 that is 30 ticks.
                if (++scout.FixTicks >= (int)Math.Round(15.0 / dt))
                    scout.Phase = ScoutPhase.Egress;
                break;
            default:
                s.Position = Sphere.Toward(s.Position, home, step, Grid.Radius);
                // Arriving within half a meter of home ends the scout, which leaves a mark only if
                // the run was not spoiled.
                if (Meters(s.Position, home) < 0.5 || core == null) EndScout(c, scout, !scout.Spoiled);
                break;
        }
    }
}
