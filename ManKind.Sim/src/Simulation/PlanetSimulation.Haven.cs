using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;

namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    /// <summary>A save may carry any legacy value at these two points. Legacy export
    /// cargoes may already have landed; a value of 0 means indefinite, never current, and a bound far
    /// beyond the reversal can only mean a stale clock. The stamp is a file wall clock and the loader
    /// must not trust it either; only a migration may, and go-live stamps later in the same pass.
    /// The order arriving at the Lander in the reversal lands intact, so its pallet keeps the
    /// reservation; only an emptied wagon is released.</summary>
    public void NormalizeExportRoutes()
    {
        // Stored bounds that are zero or later than one full export window from now are pulled
        // back to this deadline.
        var deadline = SimSeconds + Rules.ExportSeconds;
        HashSet<int>? rail = null;
        // The list is copied because routes are removed during the loop.
        foreach (var route in _state.LanderRoutes.ToList())
        {
            if (route.Mode != LanderMode.Export)
            {
                // An Export left by a save keeps no meaning whatever mode the stored value names.
                route.RunsUntil = 0;
                route.Idle = false;
                route.LandedUnit = 0;
                continue;
            }
            // Zero means indefinite, and a bound past the deadline can only come from a stale
            // clock. Both are clamped to the deadline.
            if (route.RunsUntil <= 0 || route.RunsUntil > deadline)
                route.RunsUntil = deadline; // future routes keep only their remaining time
            if (!route.Idle)
            {
                // Only an idle route keeps a landed unit id.
                route.LandedUnit = 0; // never stored on a travelling one
                continue;
            }
            var index = Units.IndexOf(route.LandedUnit);
            // A landed unit that still exists and belongs to the route's owner keeps the route as
            // it is.
            if (index >= 0 && Units.Owner[index] == route.Owner) continue;
            // The rail membership is read at most once per call, and only when an idle route needs
            // it.
            rail ??= RailMembers().Select(h => h.Id).ToHashSet();
            // An idle route whose unit is neither owned nor on the rail is dropped.
            if (!rail.Contains(route.LandedUnit)) _state.LanderRoutes.Remove(route);
        }
    }

    /// <summary>The reserved portion of a tank, in whole grams.</summary>
    public static long ReserveGrams(long capacity, int percent) => capacity * percent / 100L;

    /// <summary>
    /// With no reserve percent there is no gap. Otherwise the gap is the part of the reserve not
    /// yet met by Food, and it is zero once Food meets the reserve.
    /// </summary>
    private static long FoodGap(long capacity, int percent, long food)
        => percent <= 0 ? 0 : Math.Max(0, ReserveGrams(capacity, percent) - food);

    /// <summary>
    /// Only cores carry a reserve. Unknown ids and other kinds give 0.
    /// </summary>
    public long FoodReserveGrams(int coreId)
        => _structures.TryGetValue(coreId, out var core) && StructureCatalog.IsCore(core.Kind)
            ? ReserveGrams(CapacityOf(coreId), core.FoodReservePercent)
            : 0;

    /// <summary>Free room a structure’s tank can still take: for anything but Food, the free
    /// room minus what the city's own Food reserve must keep free. Food itself answers with the
    /// bare FreeGrams.</summary>
    public long FreeGramsFor(int coreId, ResourceType resource)
    {
        // Food may always fill the room it finds. A zero room, no reserve or no stock array
        // returns the bare room unchanged.
        var grams = FreeGrams(coreId);
        if (resource == ResourceType.Food
            || grams == 0
            || !_structures.TryGetValue(coreId, out var core)
            || core.FoodReservePercent == 0
            || core.StockGrams is not { } stock)
            return grams;
        // Non-Food room is cut by the missing Food and never reported below zero.
        return Math.Max(0, grams - FoodGap(
            CapacityOf(coreId), core.FoodReservePercent, stock[(int)ResourceType.Food]));
    }

    /// <summary>
    /// Only finished cores with a reserve and a stock hold room back. Capacity here comes from the
    /// pooled storage totals, and is 0 if the core has none recorded.
    /// </summary>
    private long FoodGap(int coreId, PoolTotals totals)
    {
        return _structures.TryGetValue(coreId, out var core)
            && core.FoodReservePercent > 0 && core.StockGrams is not null && core.BuildRemaining == 0
                ? FoodGap(totals.Storage.GetValueOrDefault(coreId), core.FoodReservePercent, core.StockGrams[(int)ResourceType.Food])
                : 0;
    }

    public CommandResult SetFoodReserve(int owner, int coreId, int percent)
    {
        // Checks run in order: an unknown or non-core id, then ownership, then the range, so a
        // stranger's bad percent reports NotOwner.
        if (!_structures.TryGetValue(coreId, out var core) || !StructureCatalog.IsCore(core.Kind)) return CommandResult.UnknownStructure;
        if (core.Owner != owner) return CommandResult.NotOwner;
        // 0 switches the reserve off and 100 reserves the whole tank.
        if (percent is < 0 or > 100) return CommandResult.InvalidArgument;
        core.FoodReservePercent = percent;
        return CommandResult.Ok;
    }

    /// <summary>The next calendar second an event could land in, by the event calendar; callers
    /// pass the smallest such horizon the save bound admits. The clock may buy with a
    /// lookahead: arrivals, round completions and civic clocks forecast exactly, destructions and
    /// every building's food handshake return their second, and the one remaining guess the rate
    /// recorded at that second, re-asked there by the steady extrapolation. The landing-refund and
    /// diagnostic clocks fire in ordinary service and, like mining and power, always step through
    /// the tick loop.</summary>
    internal long NextEventIn(long horizon) => NextEventSecond(Plan(), horizon);

    /// <summary>
    /// The extraction that freedom would draw in one second. A disabled city still pours what the rule
    /// left it and a pad may not take what a running sibling holds back, so the smaller of the two
    /// governs; no running city and no hold leaves everything to the rate the shapes were formed.
    /// `gap` is the hold left before Food itself, drawn down as Food is poured
    /// (sim_sec_extract_second, vanilla 1.2.2 ExtractMineral).
    /// </summary>
    internal static long[] ExtractionSecond(long[] rate, long free, long gap)
    {
        var @out = new long[rate.Length];
        // Resources are poured in index order while room is left. Food may use all free room, but
        // every other resource must leave the remaining Food gap free. Once Food is poured, the
        // gap shrinks by what it took. For example, with free 100, gap 30, rates [50, 20, 40] and
        // Food at index 1 (as RepeatSeconds assumes): index 0 gets 50 (cap 70), Food gets 20 (gap
        // falls to 10), and index 2 gets 20 (cap 30 - 10).
        for (int r = 0; r < rate.Length && free > 0; r++)
        {
            long cap = r == (int)ResourceType.Food ? free : Math.Max(0, free - gap);
            @out[r] = Math.Min(rate[r], cap);
            free -= @out[r];
            if (r == (int)ResourceType.Food) gap = Math.Max(0, gap - @out[r]);
        }
        return @out;
    }

    /// <summary>
    /// Draw each resource into its storages under the Food hold, stepping second by second only across
    /// the seconds a reserve binds (sim_ex_extract_res, vanilla 1.2.2). Shapes whose require list fits
    /// the free room between one another outright are repeated down to the file instead. Returns the
    /// dispatches taken.
    /// </summary>
    internal static int ExtractWithReserve(long[] rate, long[] stock, long capacity, long held, int percent, long seconds, long[] added)
    {
        long percentFloor = ReserveGrams(capacity, percent);
        int dispatches = 0;
        while (seconds > 0)
        {
            long total = 0;
            foreach (long g in stock) total += g;
            // Free room is recomputed from the live stock every pass, and the held grams are
            // excluded. It never goes below zero, even if the stock already exceeds capacity.
            long free = Math.Max(0, capacity - total - held);
            // The gap is measured against the whole-gram floor taken once before the loop. A zero
            // or negative percent means no hold at all.
            long gap = percent <= 0 ? 0 : Math.Max(0, percentFloor - stock[(int)ResourceType.Food]);
            var now = ExtractionSecond(rate, free, gap);
            bool any = false, clamped = false;
            for (int r = 0; r < now.Length; r++)
            {
                if (now[r] > 0) any = true;
                // A resource cut below its rate means the caps bind, so the shape can change on
                // the very next second.
                if (now[r] != 0 && now[r] != rate[r]) clamped = true;
            }
            // Zeros the free room and the hold allow nothing: the loop cannot end any other way.
            if (!any) break;
            // Counts the batches taken, not the simulated seconds.
            dispatches++;
            // A clamp rebinds every second; otherwise the repeat is checked against the same
            // ExtractionSecond before it is taken, so it stops the second a predicate would flip and
            // both finite governors can name it (PF-06).
            long run = clamped ? 1 : RepeatSeconds(now, free, gap, seconds);
            for (int r = 0; r < now.Length; r++)
            {
                stock[r] += now[r] * run;
                added[r] += now[r] * run;
            }
            seconds -= run;
        }
        return dispatches;
    }

    /// <summary>
    /// Finds how many seconds the same per-second shape can be repeated before the free room or the
    /// Food gap would change what ExtractionSecond returns. The result is always between 1 and
    /// limit.
    /// </summary>
    private static long RepeatSeconds(long[] add, long free, long gap, long limit)
    {
        long before = 0, after = 0;
        for (int r = 0; r < add.Length; r++)
            if (r < (int)ResourceType.Food) before += add[r]; else if (r > (int)ResourceType.Food) after += add[r];
        long food = add[(int)ResourceType.Food];
        long total = before + food + after;
        // Bisection finds the last second whose shape ExtractionSecond still returns unchanged.
        long lo = 0, hi = Math.Min(limit - 1, free / total);
        while (lo < hi)
        {
            // Rounding the midpoint up makes sure lo advances, so the bisection cannot spin when
            // hi is lo + 1.
            long mid = lo + (hi - lo + 1) / 2;
            if (Unchanged(mid)) lo = mid; else hi = mid - 1;
        }
        // Plus one because second zero is the shape already computed and always taken.
        return lo + 1;

        // True when `n` seconds at the next calendar second's free room would draw the given shape.
        bool Unchanged(long n)
        {
            // Both the room and the gap are projected after n repeats. The gap only shrinks by the
            // Food poured and never goes below zero.
            long f2 = free - n * total, g2 = Math.Max(0, gap - n * food);
            // The three groups are poured together so their combined draw is tested against
            // the projected room and gap.
            var shape = ExtractionSecond([before, food, after], f2, g2);
            return shape[0] == before
                && shape[1] == food
                && shape[2] == after;
        }
    }
    /// <summary>
    /// Converts elapsed simulated seconds since the economy clock was set into milliseconds on the
    /// Haven clock.
    /// </summary>
    public long HavenNowUnixMs => Graduation.Add(EconomyClockUnixMs, (SimSeconds - _economyClockSimSeconds) * 1000);

    public bool IsHaven => _havenPlanet >= 0;

    /// <summary>
    /// The haven permits apply only once the planet owns go-live. Test fixtures make Haven
    /// structurally, no permits, until they name a live-from deadline.
    /// </summary>
    public bool UsesHavenPermits => _havenPlanet >= 0 && Rules.HavenLiveFrom > 0;

    /// <summary>
    /// A haven player's first city began: the account notes it and the catalog starts the 14-day cover
    /// against the Haven record's server-clock start. args are player, cover, catalog time.
    /// </summary>
    public event Action<int, long, long>? StarterPermitBegan;

    /// <summary>
    /// A closure the server measured, in Haven-clock terms, for a given era. A positive length on a live era
    /// is a fresh outage for any first Kit TL1 not already credited for it, and only a server Tick
    /// measures such a length, so calls never overlap; the credit already measured stays on the record
    /// and is the floor, since a fresh stay may name the same era with another length.
    /// </summary>
    public (long Start, long Length) HavenOutage { get; set; }

    public void SetHavenState(int playerId, HavenRecord record, HavenGateRecord gate, long nowMs)
    {
        if (GetPlayer(playerId) is not { } player) return;
        // The first state delivered seeds the economy clock. It is never overwritten afterwards.
        if (EconomyClockUnixMs == 0) EconomyClockUnixMs = nowMs;
        // The go-live bound only ever moves later.
        Rules.HavenLiveFrom = Math.Max(Rules.HavenLiveFrom, gate.LiveFrom);
        var old = player.HavenRecord;
        // A merge: restarts only accumulate and a mark never disappears or moves later,
        // wherever a stale copy came from.
        player.HavenRecord = record with
        {
            Cover = Math.Max(record.Cover, old.Cover),
            StartedAt = record.StartedAt > 0 ? record.StartedAt : old.StartedAt,
            Tl1At = record.Tl1At > 0 ? record.Tl1At : old.Tl1At,
            LeftAt = record.LeftAt > 0 ? record.LeftAt : old.LeftAt,
            Credit = Math.Max(record.Credit, old.Credit),
            LastRequiredAt = Math.Max(record.LastRequiredAt, old.LastRequiredAt),
            RestartedAt = Math.Max(record.RestartedAt, old.RestartedAt),
        };
        // The gate is replaced outright, unlike the merged record.
        player.HavenGate = gate;
        // Recomputes the cached cover end and graduation from the merged record.
        RefreshHavenCopy(player);
    }

    private GraduationState RefreshHavenCopy(PlayerState player)
    {
        var state = Graduation.Of(player.HavenRecord, player.HavenGate, HavenNowUnixMs);
        player.HavenCoverUntil = state.EndOfCover;
        player.HavenGraduated = state.Graduated;
        return state;
    }

    /// <summary>
    /// The gate on a committed first placement: a graduated player, or one whose begun cover
    /// has run out, is refused.
    /// </summary>
    private CommandResult HavenPlacement(PlayerState player)
    {
        if (!UsesHavenPermits) return CommandResult.Ok;
        var state = RefreshHavenCopy(player);
        if (state.Graduated) return CommandResult.Graduated;
        // Only a begun cover, where Cover is nonzero, can run out. A player with no cover yet is
        // allowed.
        return player.HavenRecord is { Cover: not 0 } && HavenNowUnixMs >= state.EndOfCover
            ? CommandResult.NoPermit
            : CommandResult.Ok;
    }

    private void BeginStarterPermit(PlayerState player)
    {
        // Only the first city starts the permit. Any StartedAt already set leaves the record
        // untouched.
        if (!UsesHavenPermits || player.HavenRecord.StartedAt != 0) return;
        var now = HavenNowUnixMs;
        // The fourteen days are the whole grant; a permit still held is never taken away by a new city.
        player.HavenRecord = player.HavenRecord with
        {
            Cover = player.HavenRecord.Cover == 0 ? Graduation.Add(now, Graduation.StarterPermitMs) : player.HavenRecord.Cover,
            StartedAt = now,
        };
        RefreshHavenCopy(player);
        // Listeners receive the cover end and the start after the record is updated.
        StarterPermitBegan?.Invoke(player.Id, player.HavenRecord.Cover, player.HavenRecord.StartedAt);
    }

    /// <summary>
    /// Counts the research TL1 needs as owned from when it finishes, or, for a tech already held
    /// when the block in which these endpoints held it began, from that block's beginning. The
    /// server unblocks and the sim measures in SimSeconds behind it, every ten simulated seconds at
    /// most, so the unblock stamp alone would book a block's turns to a time they never began.
    /// </summary>
    private void RecordHavenResearch(PlayerState player, TechId tech)
    {
        // One second past the current Haven time is used as the unlock stamp.
        var now = Graduation.Add(HavenNowUnixMs, 1000L);
        PendingUnlockTimes.Add((player.Id, tech, now));
        // The TL1 mark is set once, and only when level 1 is complete.
        if (player.HavenRecord.Tl1At != 0 || !TechCatalog.LevelComplete(player.Techs, 1)) return;
        // After the level is held but never a mark past the time the last research unblocked,
        // so a mark never lies after a needed stumble.
        var at = Math.Max(now, player.HavenRecord.LastRequiredAt);
        player.HavenRecord = player.HavenRecord with { Tl1At = at };
        PendingHavenMarks.Add((player.Id, HavenMark.Tl1At, at));
        // A research that names the first TL1 from this Elapsed can complete with a positive length
        // already recorded for that era; the mark needs the balance then, where a later outage
        // would instead name the era again and credit itself afresh.
        if (UsesHavenPermits && HavenOutage.Length > 0)
            player.HavenRecord = Graduation.CreditGraduationInOutage(player.HavenRecord, player.HavenGate, HavenOutage.Start, HavenOutage.Length);
        RefreshHavenCopy(player);
    }

    /// <summary>Haven titanium extractors may come to a player only within the share.</summary>
    private bool WithinHavenTitaniumShare(int owner, StructureKind kind, IReadOnlyList<CellId> cells)
    {
        // Anything other than a titanium-touching extractor on a Haven planet is never limited.
        if (!(IsHaven && kind == StructureKind.Extractor && MiningFootprint.Incidence(Terrain, cells, ResourceType.Titanium) > 0)) return true;
        // The share is a strict upper bound on the number of existing titanium extractors, so a
        // share of 2 allows placing a second but not a third.
        return _structures.Values.Count(s => s.Owner == owner
            && s.Kind == StructureKind.Extractor
            && MiningFootprint.Incidence(Terrain, CellsOf(s.Id), ResourceType.Titanium) > 0)
            < Rules.HavenTitaniumShare;
    }

    /// <summary>The next second a Haven clock can act: the destruction, or the planned reopening.</summary>
    private long HavenEventIn(PlayerState player)
    {
        var state = RefreshHavenCopy(player);
        // Zero or MaxValue means no destruction is scheduled. Otherwise milliseconds are rounded
        // up to whole seconds, so 1500 ms gives 2, and the result is at least 1 so an overdue
        // clock still reports the next second.
        long next = state.DestructionAt == 0 || state.DestructionAt == long.MaxValue
            ? long.MaxValue
            : Math.Max(1, (state.DestructionAt - HavenNowUnixMs + 999) / 1000);
        // A planned reopening counts only once the player holds a TL1 mark and the reopening is
        // still ahead.
        if (player.HavenGate.ReopeningPlanned > HavenNowUnixMs && player.HavenRecord.Tl1At > 0)
            next = Math.Min(next, Math.Max(1, (player.HavenGate.ReopeningPlanned - HavenNowUnixMs + 999) / 1000));
        return next;
    }

    /// <summary>How often a clearing pass has read the holders of the world.</summary>
    internal long HavenClearingPasses { get; private set; }

    private bool ClearExpiredHaven()
    {
        if (!UsesHavenPermits) return false;
        // A lapsed age only ASKS for the records below (sim_hav_age_reset); it clears them once
        // a holding is actually found, so a second just after a reset, or one long grace, finds
        // nothing and writes nothing.
        bool cleared = false;
        HashSet<int>? holders = null;
        foreach (var player in _players.Values)
        {
            var state = RefreshHavenCopy(player);
            // Skips players with no destruction set or whose destruction is not yet due.
            if (state.DestructionAt <= 0 || HavenNowUnixMs < state.DestructionAt) continue;
            // The roll destroys no file: it clears member records, cancels their shares and gives
            // their settlers back, so later settlement changes are cancelled the same way.
            // One clearing pass per held set, never per age that reaches the clock: the world may be
            // large, and a player standing alone costs nothing to read again next second (PF-05).
            if (holders is null)
            {
                // The holder set is built lazily and at most once per pass. The counter records
                // each such build.
                holders = new HashSet<int>();
                foreach (var structure in _structures.Values) holders.Add(structure.Owner);
                HavenClearingPasses++;
            }
            // A due player with no structures has nothing to clear.
            if (!holders.Contains(player.Id)) continue;
            ClearHolding(player);
            cleared = true;
        }
        return cleared;
    }

    /// <summary>Return a destroyed account's holding, owner settlers included, to the world</summary>
    private void ClearHolding(PlayerState player)
    {
        // Shares first, so no discharged tug is left pulling a core that then takes its cargo over
        foreach (var route in _state.Routes.Where(r => r.Owner == player.Id).ToList())
        {
            _state.Routes.Remove(route);
            player.Settlers += UnitCatalog.Get(UnitKind.GroundHauler).CrewSettlers;
        }
        // A landed train is its wagons; cargo aboard goes down with them and is gone too
        foreach (var route in _state.LanderRoutes.Where(r => r.Owner == player.Id).ToList())
        {
            _state.LanderRoutes.Remove(route);
            // Landed routes return their full computed crew.
            player.Settlers += LanderRouteCrew(route);
        }
        // Cores after the rest, so a separate core who now stands alone already counts as that
        // in RemoveStructure.
        foreach (var structure in _structures.Values.Where(s => s.Owner == player.Id)
                     .OrderByDescending(s => StructureCatalog.IsCore(s.Kind) ? 0 : 1)
                     .ThenBy(s => s.Id).ToList())
        {
            // Always back so the balance is never visibly negative while structures are removed
            player.Settlers += StructureCrews(structure);
            // The city is returned before the structure is removed, while its links still exist.
            ReturnCity(player, structure);
            RemoveStructure(structure);
        }
    }

    // --- held land ----------------------------------------------------------

    /// <summary>
    /// The land each colony holds, cheapest for the world to keep already. The grid arrives
    /// already at area parity, so a land-cell count is the held area; read-only, asked for every
    /// player on every planet after launch.
    /// </summary>
    public IReadOnlyList<HeldLandLine> HeldLand()
    {
        var lines = new List<HeldLandLine>();
        foreach (var group in _structures.Values.GroupBy(s => s.Owner).OrderBy(g => g.Key))
        {
            int structures = 0, cities = 0, cells = 0, claimed = 0;
            var distinct = new HashSet<string>(StringComparer.Ordinal);
            foreach (var structure in group)
            {
                // Every stored structure is expected to have a written cell list. A missing entry
                // would throw.
                var written = _structureCells[structure.Id];
                structures++;
                if (StructureCatalog.IsCore(structure.Kind)) cities++;
                cells += written.Count;
                var claims = Terrain.ScarceClaims(written);
                // Structures without scarce claims still count toward structures and cells.
                if (claims.Count == 0) continue;
                claimed++;
                distinct.UnionWith(claims);
            }
            var owner = GetPlayer(group.Key);
            lines.Add(new HeldLandLine(
                Definition.Id,
                PlanetSimulation.ColonyLine,
                group.Key,
                owner?.Name ?? "",
                structures,
                cities,
                cells,
                claimed,
                distinct.Count,
                owner is null ? -1 : SimSeconds - owner.LastVisitSimSeconds));
        }
        return lines;
    }

    /// <summary>
    /// Land cells in the grid, every one a cell a city may build on; read-only and cheap, kept for
    /// the count a caller may want without the rest of the grid. The grid itself arrives already
    /// at area parity, so no correcting constant is left here.
    /// </summary>
    public int LandCells()
    {
        int count = 0;
        foreach (var flag in Terrain.Flags)
            if (flag.HasFlag(CellFlags.Land)) count++;
        return count;
    }
    // --- ruins ---------------------------------------------------------------

    public static bool IsHusk(StructureState s) => s.HuskEnds > 0;

    /// <summary>
    /// What stands as a wreck right now: its height holds (the satnav keeps it visible for
    /// exactly that long) and what it lets a restorer fix. As stable read as Structures, but of
    /// its own set, so the standing structures are never walked by prior callers.
    /// </summary>
    public IReadOnlyCollection<int> HuskIds => _husks;

    /// <summary>Seconds until the wreck clears, by the server clock; zero for anything standing.</summary>
    public long HuskLeft(StructureState s) => IsHusk(s) ? Math.Max(0, s.HuskEnds - SimSeconds) : 0;

    /// <summary>Rubble by any cause, so a caller cannot stamp a clock or take the set memberless.</summary>
    private void MakeHusk(StructureState s)
    {
        // Setting the clock and adding to the set together keeps the two in step.
        s.HuskEnds = SimSeconds + Rules.HuskSeconds;
        _husks.Add(s.Id);
    }

    /// <summary>Whole again, a fresh build alike (OnSelfComplete).</summary>
    private void LiftHusk(StructureState s)
    {
        s.HuskEnds = 0;
        _husks.Remove(s.Id);
    }

    /// <summary>
    /// The one way wreck stands down: a restorer's finished pass or a player's dismantle, so the
    /// clock and the set can never part (only the guaranteed body that still lost its clock keeps
    /// the standing loop unable to find it).
    /// </summary>
    private void MendStructure(StructureState s, long hp)
    {
        Mend(s, hp);
        // Only a husk that is no longer disabled after mending leaves rubble.
        if (IsHusk(s) && !IsDisabled(s)) LiftHusk(s);
    }

    /// <summary>
    /// A patched save may carry the body without the clock it needs (the 1.0.0.14 case), a second
    /// clock behind a standing structure, a repair with nothing left, or a husk that stepped out
    /// of its subsystem: rubble settles, standing stands down, the stock-repair mark needs rubble
    /// until a core's own stands and its pool then takes it, and the set is rebuilt so no body is
    /// left off it.
    /// </summary>
    public void NormalizeHusks()
    {
        long now = SimSeconds, ends = now + Rules.HuskSeconds;
        // The set is rebuilt from scratch so it matches the clocks exactly.
        _husks.Clear();
        foreach (var s in _structures.Values)
        {
            // A standing structure never keeps a clock. A missing or over-long clock becomes one
            // full husk span. A clock already past is moved to the next second, so it lapses on a
            // tick rather than during normalization.
            if (!IsDisabled(s)) s.HuskEnds = 0;
            else if (s.HuskEnds <= 0 || s.HuskEnds > ends) s.HuskEnds = ends;
            else if (s.HuskEnds <= now) s.HuskEnds = now + 1;
            // A repair flag with nothing left to repair is cleared.
            if (s.HuskRepair && s.RepairLeft == 0) s.HuskRepair = false;
            if (IsHusk(s)) _husks.Add(s.Id);
        }
    }

    /// <summary>
    /// Time closed on a planet is time none of its husks stood in: the standing clock stops when the
    /// account stops and starts again with missing seconds fed back, so a rubble clock credits the
    /// seconds fed back whole and cannot lapse between two sessions. Standing wrecks count down
    /// what they actually stood out in. Called once per reopening, before any tick reads the world.
    /// </summary>
    public void CreditHuskOutage(long seconds)
    {
        // Zero or negative outages change nothing.
        if (seconds <= 0) return;
        foreach (int id in _husks) _structures[id].HuskEnds += seconds;
    }

    private long HuskEventIn(long next)
    {
        // Each husk gives at least 1 second, so an overdue husk still schedules the very next
        // tick.
        foreach (int id in _husks) next = Math.Min(next, Math.Max(1, _structures[id].HuskEnds - SimSeconds));
        return next;
    }

    private bool DespawnDueHusks()
    {
        List<StructureState>? due = null;
        foreach (int id in _husks)
            if (_structures[id].HuskEnds <= SimSeconds) (due ??= []).Add(_structures[id]);
        if (due is null) return false;
        // Branches first, so a core never names the membership of a standing subsystem
        foreach (var structure in due.OrderBy(x => StructureCatalog.IsCore(x.Kind) ? 1 : 0).ThenBy(x => x.Id))
            if (_structures.ContainsKey(structure.Id)) Despawn(structure);
        return true;
    }

    private void Despawn(StructureState s)
    {
        var spec = StructureCatalog.Get(s.Kind);
        bool core = StructureCatalog.IsCore(s.Kind);
        // Displaced residents are counted before anything is removed.
        int refugees = DisplacedBy(s);
        DeliverOnDismantle(s);        // overflow first: storage still has room for it
        RefundUnrestored(s, toProfile: false);
        if (_players.TryGetValue(s.Owner, out var owner))
        {
            // Before the city membership is gone, while its pool still names a survivor
            owner.Settlers = checked(owner.Settlers + AssignedOperatingCrew(s));
            // Every queued unit's crew is returned. The additions are checked, so an overflow
            // throws rather than wrapping.
            if (s.Queue is not null) foreach (var kind in s.Queue) owner.Settlers = checked(owner.Settlers + UnitCatalog.Get(kind).CrewSettlers);
            if (refugees > 0)
            {
                // Refugees leave their core's residents and return to the player's settlers.
                _structures[s.CoreId].City.Residents -= refugees;
                owner.Settlers = checked(owner.Settlers + refugees);
            }
            // Back before the members lose their link, so the buildable stock checks stay true
            ReturnCity(owner, s);
            (owner.Exploded ??= []).Add(new ExplodedStructure
            {
                Id = s.Id, Kind = s.Kind, Anchor = s.Anchor, Second = SimSeconds,
            });
            if (owner.Exploded.Count > ExplodedKept)
            {
                // Only the newest ExplodedKept notices are kept. The oldest are dropped, and the
                // number dropped is counted.
                int drop = owner.Exploded.Count - ExplodedKept;
                owner.Exploded.RemoveRange(0, drop);
                owner.ExplodedDropped = checked(owner.ExplodedDropped + drop);
            }
        }
        // A core raised without a power membership batched its links under that anchor; they must
        // stay explicit now that nothing stands there, while a core that lost its own anchor keeps
        // its derived links standing
        if (core) MakeMembersPowerExplicit(s);
        RemoveStructure(s);
        // Members are repointed only after the core is removed, so it cannot pick itself.
        if (core) RepointMembers(s);
        if (StructureCatalog.IsCivilian(s.Kind)) DissolveIfLast(s.CoreId);
        PendingExploded.Add(new HuskRecord(SimSeconds, s.Id, s.Kind, s.Owner));
        // The pending list is capped at 4096 entries.
        CombatStore.Bound(PendingExploded, 4096);
    }

    /// <summary>
    /// The paid rebuild of a wreck left before it finished: the percentage paper refunds for the
    /// undone part. A dismantle's finished loss and a wreck's it never carried both ask the
    /// restoration's own percentage.
    /// </summary>
    private void RefundUnrestored(StructureState s, bool toProfile)
    {
        // Only damage still unrepaired is refunded. Zero or less returns before any money or
        // materials move.
        int left = Math.Min(s.RepairLeft, s.Damage);
        if (left <= 0) return;
        long refund = s.HuskRepair ? Repair.HuskRefund(s.Kind, left) : Repair.StructureRefund(s.Kind, left);
        if (refund > 0)
        {
            // A refund to the profile credits the player directly. Otherwise it is queued as a
            // payment and a cargo dispatch.
            if (toProfile)
            {
                if (_players.TryGetValue(s.Owner, out var owner)) owner.Credits += refund;
            }
            else
            {
                PendingPayments.Add((s.Owner, refund));
                EnqueueRefundDispatch(s.Owner, refund);
            }
        }
        // Husk repair materials of a member go back to its core's stock
        if (!s.HuskRepair || StructureCatalog.IsCore(s.Kind)
            || !_structures.TryGetValue(s.CoreId, out var core) || core.StockGrams is not { } stock) return;
        // Only a non-core husk repair whose core has a stock gets materials back.
        foreach (var grams in Repair.HuskMaterialRefund(s.Kind, left)) stock[(int)grams.Resource] += grams.Grams;
    }

    private void MakeMembersPowerExplicit(StructureState core)
    {
        foreach (var member in _structures.Values)
            if (member.Id != core.Id && member.CoreId == core.Id && member.PowerLink == 0 && StructureCatalog.HasPowerLink(member.Kind))
                member.PowerLink = core.Id;
    }

    /// <summary>
    /// Members of a run lost make without their core still co-sign from their rubble ends: the
    /// nearest standing core does, and a member with none in range falls away from every water and
    /// steam reading (production_recompute, vanilla 1.2.2).
    /// </summary>
    private void RepointMembers(StructureState gone)
    {
        foreach (var member in _structures.Values.Where(x => x.CoreId == gone.Id).OrderBy(x => x.Id).ToList())
        {
            if (StructureCatalog.IsCivilian(member.Kind)) continue;
            var anchor = Grid.CellCenter(member.Anchor);
            int best = 0;
            // Candidates must be strictly within the scout circle. At equal distance the lower id
            // wins, except against the initial no-choice value.
            double bestDistance = ScoutCircleMeters;
            foreach (var candidate in _structures.Values)
                if (StructureCatalog.IsCore(candidate.Kind) && candidate.Owner == member.Owner
                    && candidate.BuildRemaining <= 0 && !IsHusk(candidate) && !LinkFull(member.Kind, candidate.Id))
                {
                    double d = Meters(Grid.CellCenter(candidate.Anchor), anchor);
                    if (d < bestDistance || (d == bestDistance && best != 0 && candidate.Id < best))
                    {
                        bestDistance = d;
                        best = candidate.Id;
                    }
                }
            // A member with no eligible core keeps its old core id.
            if (best == 0) continue;
            member.CoreId = best;
            PendingLinkChanges.Add(member.Id);
        }
    }

    private void EnqueueRefundDispatch(int owner, long credits) => CargoDispatches.Add(new CargoDispatch
    {
        Id = $"{Definition.Id}:refund:{_state.NextCargoDispatch++}",
        Owner = owner,
        Planet = "",
        Resource = ManKind.Sim.Terrain.ResourceType.Soil,
        Grams = 0,
        Credits = credits,
    });

    public IReadOnlyList<CombatNotice> TakeExplosions(int playerId)
    {
        if (!_players.TryGetValue(playerId, out var player) || player.Exploded is not { Count: > 0 } raw)
            return Array.Empty<CombatNotice>();
        var notices = new List<CombatNotice>(raw.Count);
        foreach (var e in raw)
            notices.Add(new CombatNotice(
                CombatNoticeCode.StructureExploded, e.Second, e.Id, (byte)e.Kind, e.Anchor,
                notices.Count == 0 ? (byte)Math.Min(255, player.ExplodedDropped) : (byte)0));
        // Taking notices clears them and the dropped count, so each is reported once.
        player.Exploded = null;
        player.ExplodedDropped = 0;
        return notices;
    }

    public Overview ReadOverview()
    {
        var power = PowerByGroup();
        var economies = EconomyByCore(power).ToList();
        var powered = new HashSet<int>();
        foreach (var core in economies) powered.UnionWith(core.Powered);
        var totals = ReadPoolTotals();
        var (fullCores, foodOnlyCores) = FullPools(economies, totals);
        var (criticalByCore, buildersByCore) = BuilderJobs();
        var structures = new Dictionary<int, List<StructureState>>();
        // Structures are bucketed in id order so each owner's list is stable.
        foreach (var s in _structures.Values.OrderBy(x => x.Id)) Bucket(structures, s.Owner, s);
        var cores = new Dictionary<int, List<CoreEconomy>>();
        foreach (var core in economies) Bucket(cores, _structures[core.CoreId].Owner, core);
        var groups = new Dictionary<int, List<GroupPower>>();
        foreach (var group in power.Groups.Values.OrderBy(g => g.Head)) Bucket(groups, group.Owner, group);
        var units = new Dictionary<int, List<int>>();
        for (int i = 0; i < Units.Count; i++) Bucket(units, Units.Owner[i], i);
        var routes = new Dictionary<int, List<HaulRouteState>>();
        foreach (var route in _state.Routes) Bucket(routes, route.Owner, route);
        var landers = new Dictionary<int, List<LanderRouteState>>();
        foreach (var lander in _state.LanderRoutes) Bucket(landers, lander.Owner, lander);
        return new Overview(
            power, economies, powered, fullCores, foodOnlyCores, criticalByCore, buildersByCore,
            structures, cores, groups, units, routes, landers, totals.Reserved);
    }

    /// <summary>
    /// Structure ids to their status; callers look up their own.
    /// Sparked before the banks are counted, so the voted draw describes the source as it stands.
    /// </summary>
    public Dictionary<int, StructureStatus> Statuses(int owner, Overview overview)
        => StatusesOf(
            owner,
            overview.StructuresOf(owner)
                .Where(x => x.BuildRemaining == 0 || (StructureCatalog.CanStandby(x.Kind) && x.Standby)),
            overview.Power,
            overview.FullCores,
            overview.FoodOnlyCores);

    /// <summary>A player's housing: workers' barracks not yet interiors.</summary>
    public int HousingOf(int owner, Overview overview)
        => overview.StructuresOf(owner).Where(s => s.BuildRemaining == 0).Sum(s => StructureCatalog.Get(s.Kind).Housing);

    /// <summary>Crews by the same station, so a sent route's tug, a train's brake driver and a
    /// parked wagon's driver each count once wherever they stand; queued units through the body
    /// that holds them.</summary>
    public int CrewsOf(int owner, Overview overview)
    {
        int seats = 0;
        foreach (var s in overview.StructuresOf(owner)) seats += StructureCrews(s);
        foreach (int index in overview.UnitsOf(owner))
            if (Units.Kind[index] != 0) seats += UnitCatalog.Get((UnitKind)Units.Kind[index]).CrewSettlers;
        // Each haul route counts one ground hauler's crew.
        seats += overview.RoutesOf(owner).Count * UnitCatalog.Get(UnitKind.GroundHauler).CrewSettlers;
        seats += overview.LandersOf(owner).Sum(LanderRouteCrew);
        seats += RailCrews(owner);
        return seats;
    }

    /// <summary>
    /// Offered in the hangar and only on a body its banks can lift; a run already in the air keeps
    /// waiting regardless.
    /// </summary>
    private bool ParkingRuns(StructureState s, PowerState? power = null)
        => (power ?? PowerByGroup()).Running.Contains(s.Id);

    private static bool HasSlotFor(StructureState s, UnitKind kind)
    {
        var spec = StructureCatalog.Get(s.Kind);
        // A slot is free when fewer units are docked than the spec allows and the unit's size is
        // within the maximum. No dock list counts as empty.
        return (s.Docked?.Count ?? 0) < spec.ParkingSlots
            && (byte)UnitCatalog.Get(kind).Size <= (byte)spec.MaxVehicleSize;
    }

    /// <summary>
    /// A core pools with itself, and a member pools with its core.
    /// </summary>
    private int PoolOf(StructureState s) => StructureCatalog.IsCore(s.Kind) ? s.Id : s.CoreId;
}
