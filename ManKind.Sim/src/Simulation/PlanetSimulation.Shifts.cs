using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Navigation;
using ManKind.Sim.Numerics;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;

namespace ManKind.Sim.Simulation;

/// <summary>A planet the server simulates.</summary>
/// <remarks>Deterministic: same command log, same future.</remarks>
public sealed partial class PlanetSimulation
{
    /// <summary>Whether a structure is doing its work this second.</summary>
    bool Busy(StructureState s, PowerState power, ExtractionShares shares) =>
        StructureCatalog.ActivityOf(s.Kind) switch
        {
            StructureActivity.Mining => s.Extracting is { } mined
                && ExtractionRate(s) > 0 && ExtractionShare(s.CoreId, power, shares)[(int)mined] > 0,
            StructureActivity.Supplying => power.Groups.TryGetValue(GroupOf(s), out var drawn) && drawn.Supply > 0,
            StructureActivity.Researching => _players.TryGetValue(s.Owner, out var studied)
                && studied.ResearchTarget is not TechId.None
                && ZoneAllows(studied.ResearchTarget) && !Withholds(studied.ResearchTarget),
            StructureActivity.Producing => s.JobActive && s.Queue is { Count: > 0 } queue
                && s.JobProgress < UnitCatalog.Get(queue[0]).BuildSeconds,
            StructureActivity.Processing => s.Batch is not null,
            StructureActivity.Growing => (s.Stall & StructureStatus.GrowthPaused) == 0,
            _ => false,
        };

    /// <summary>One second of a core's combined extraction.</summary>
    long[] ExtractionShare(int coreId, PowerState power, ExtractionShares shares)
    {
        // Each core is computed once per tick and then served from the cache, so every structure
        // on the same core sees the same share.
        if (shares.ByCore.TryGetValue(coreId, out var share)) return share;

        // Rates and pool totals are filled on the first request of a tick; only running extractors
        // add to them, so an unpowered miner never claims a share.
        if (shares.Rates is null)
        {
            shares.Rates = [];
            foreach (var s in _structures.Values)
                if (power.Running.Contains(s.Id) && s.Extracting is { } resource)
                {
                    if (!shares.Rates.TryGetValue(s.CoreId, out var add))
                        shares.Rates[s.CoreId] = add = new long[ResourceTypes.Count];
                    add[(int)resource] += ExtractionRate(s);
                }
            shares.Pools = ReadPoolTotals();
        }
        // A core with no running extractor still gets a zeroed share, so indexing by resource
        // never fails.
        var byResource = shares.Rates.TryGetValue(coreId, out var rates) ? rates : new long[ResourceTypes.Count];
        // The result is cached before it is returned, so later callers on this core skip
        // recomputing it.
        return shares.ByCore[coreId] = ExtractionSecond(byResource, FreeGrams(coreId, shares.Pools), FoodGap(coreId, shares.Pools));
    }

    /// <summary>Why each of a player's structures is not working right now.</summary>
    /// <remarks>
    /// Absence is working. Power is read in full, whoever owns the structure.
    /// </remarks>
    public Dictionary<int, StructureStatus> Statuses(int owner, PowerState? power = null,
        IEnumerable<CoreEconomy>? cores = null)
    {
        // Power for the whole planet is computed when it is not supplied, because grouped supply
        // can depend on structures of other owners.
        power ??= PowerByGroup();
        var pools = ReadPoolTotals();
        var (full, foodOnly) = FullPools(cores ?? EconomyByCore(null), pools);
        // Unfinished structures are left out unless they can stand by and are standing by, so a
        // structure still being built reports nothing.
        return StatusesOf(owner, _structures.Values.Where(x => x.Owner == owner
            && (x.BuildRemaining == 0 || (StructureCatalog.CanStandby(x.Kind) && x.Standby))),
            power, full, foodOnly);
    }

    /// <summary>Which pools cannot take another gram, and which have room only for food.</summary>
    (HashSet<int>, HashSet<int>) FullPools(IEnumerable<CoreEconomy> cores, PoolTotals pools)
    {
        var full = new HashSet<int>();
        var foodOnly = new HashSet<int>();
        foreach (var core in cores)
        {
            var free = FreeGrams(core.CoreId, pools);
            // A full core takes nothing at all; one whose free room is within its food gap takes
            // only food.
            if (free == 0) full.Add(core.CoreId);
            else if (free <= FoodGap(core.CoreId, pools)) foodOnly.Add(core.CoreId);
        }
        return (full, foodOnly);
    }

    /// <summary>Whether a core's stockpile has nowhere to take more of what is coming out of the ground.</summary>
    static bool StorageFullFor(int coreId, ResourceType? mining, IReadOnlySet<int> full, IReadOnlySet<int> foodOnly) =>
        full.Contains(coreId) || (mining is not ResourceType.Food && foodOnly.Contains(coreId));

    Dictionary<int, StructureStatus> StatusesOf(int owner, IEnumerable<StructureState> finished,
        PowerState power, IReadOnlySet<int> full, IReadOnlySet<int> foodOnly)
    {
        var result = new Dictionary<int, StructureStatus>();
        foreach (var s in finished)
        {
            var status = StructureStatus.None;
            // A core always counts as done for itself; any other structure depends on whether its
            // own core has finished building.
            var coreDone = StructureCatalog.IsCore(s.Kind)
                || (_structures.TryGetValue(s.CoreId, out var core) && core.BuildRemaining == 0);
            var disabled = IsDisabled(s);
            if (!coreDone) status |= StructureStatus.CoreUnfinished;
            if (disabled) status |= StructureStatus.Disabled;
            if (StructureCatalog.CanStandby(s.Kind) && s.Standby) status |= StructureStatus.Standby;

            if (StructureCatalog.IsConsumer(s.Kind) && !s.Standby)
            {
                // An unlinked consumer is reported as unlinked rather than unpowered. Unpowered is
                // only reported when the core is done and the structure is not disabled, so that
                // one cause is not reported twice.
                if (GroupOf(s) == 0) status |= StructureStatus.PowerUnlinked;
                else if (coreDone && !disabled && !power.Running.Contains(s.Id)) status |= StructureStatus.Unpowered;
            }

            if (StructureCatalog.Get(s.Kind).ExtractionGramsPerSecondAtFullIncidence > 0
                && StorageFullFor(s.CoreId, s.Extracting, full, foodOnly)) status |= StructureStatus.StorageFull;

            // Stall flags left by the last shift boundary are merged in; a structure whose status
            // is None is left out of the result, because absence means working.
            status |= s.Stall;
            if (status != StructureStatus.None) result[s.Id] = status;
        }
        return result;
    }

    /// <summary>The finished structures of a kind, in id order, with whether each runs and the cores it reaches.</summary>
    List<ShiftPlan> PlanShift(PowerState power, Func<StructureSpec, bool> kind,
        Dictionary<int, List<StructureState>> coresByOwner)
    {
        var plan = new List<ShiftPlan>();
        // Ordering by id fixes the sequence in which plants draw on shared stockpiles, so the
        // outcome is the same on every run.
        foreach (var s in _structures.Values.Where(x => kind(StructureCatalog.Get(x.Kind)) && x.BuildRemaining == 0).OrderBy(x => x.Id))
            plan.Add(new ShiftPlan(s, power.Running.Contains(s.Id), CoresInReach(s, coresByOwner)));
        return plan;
    }

    /// <summary>The cores whose stockpiles a structure can be fed from.</summary>
    public List<int> CoresInReach(StructureState s) => CoresInReach(s, FinishedCoresByOwner());

    List<int> CoresInReach(StructureState s, Dictionary<int, List<StructureState>> coresByOwner)
    {
        var centre = Grid.CellCenter(s.Anchor);
        var reach = new List<int>();
        // The home core only counts once it is finished. Other cores of the same owner are added
        // when they lie within the scout circle, measured between cell centres.
        if (_structures.TryGetValue(s.CoreId, out var home) && home.BuildRemaining == 0) reach.Add(home.Id);
        if (coresByOwner.TryGetValue(s.Owner, out var all))
            foreach (var other in all)
                if (other.Id != s.CoreId && Meters(Grid.CellCenter(other.Anchor), centre) <= ScoutCircleMeters)
                    reach.Add(other.Id);
        return reach;
    }

    /// <summary>Every owner's finished cores, in id order.</summary>
    Dictionary<int, List<StructureState>> FinishedCoresByOwner()
    {
        var result = new Dictionary<int, List<StructureState>>();
        foreach (var c in _structures.Values.Where(x => StructureCatalog.IsCore(x.Kind) && x.BuildRemaining == 0).OrderBy(x => x.Id))
        {
            if (!result.TryGetValue(c.Owner, out var list)) list = result[c.Owner] = [];
            list.Add(c);
        }
        return result;
    }

    /// <summary>What a core holds in reserve for recipes in progress.</summary>
    public long ReservedGrams(int coreId)
    {
        var reserved = 0L;
        foreach (var s in _structures.Values)
            if (s.Batch is { } made && s.CoreId == coreId) reserved += Recipes.Get(made).OutputGrams;
        return reserved;
    }

    /// <summary>What a core can still take: its capacity less what it holds and what is reserved against it.</summary>
    public long FreeGrams(int coreId) =>
        _structures.TryGetValue(coreId, out var core) && core.StockGrams is { } stock
            ? Math.Max(0, CapacityOf(coreId) - stock.Sum() - ReservedGrams(coreId)) : 0;

    /// <summary>What is reserved against each core, in one pass.</summary>
    Dictionary<int, long> ReservedByCore()
    {
        var reserved = new Dictionary<int, long>();
        foreach (var s in _structures.Values)
            if (s.Batch is { } made) reserved[s.CoreId] = reserved.GetValueOrDefault(s.CoreId) + Recipes.Get(made).OutputGrams;
        return reserved;
    }

    /// <summary>Each core's pool and what is reserved against it, in one pass.</summary>
    PoolTotals ReadPoolTotals()
    {
        var storage = new Dictionary<int, long>();
        foreach (var s in _structures.Values)
            if (s.BuildRemaining == 0) storage[s.CoreId] = storage.GetValueOrDefault(s.CoreId) + StructureCatalog.Get(s.Kind).StorageGrams;
        return new(storage, ReservedByCore());
    }

    /// <summary>What a core can still take, read from a tick's opening totals.</summary>
    long FreeGrams(int coreId, PoolTotals totals) =>
        _structures.TryGetValue(coreId, out var core) && core.StockGrams is { } stock
            ? Math.Max(0, (core.BuildRemaining > 0 ? 0 : totals.Storage.GetValueOrDefault(coreId))
                - stock.Sum() - totals.Reserved.GetValueOrDefault(coreId)) : 0;

    /// <summary>Delivers each running plant's in-flight batch into its core, at the boundary itself.</summary>
    /// <remarks>
    /// Then restarts each running plant in plan order, if its inputs and room allow;
    /// cities and habitats follow.
    /// </remarks>
    void ShiftBoundary(EconomyPlan plan)
    {
        // Everything in flight is delivered before anything restarts, so a restart can use room
        // and inputs freed by another plant's delivery.
        foreach (var plant in plan.Plants)
        {
            if (!plant.Runs || plant.Building.Batch is not { } made) continue;
            var recipe = Recipes.Get(made);
            _structures[plant.Building.CoreId].StockGrams![(int)recipe.Output] += recipe.OutputGrams;
            TutorialProcessedOutput(plant.Building.Owner, recipe.Output, recipe.OutputGrams);
            plant.Building.Batch = null;
        }

        foreach (var plant in plan.Plants)
        {
            // A plant that is not running loses its stall flag, so it reports only its power
            // cause.
            if (!plant.Runs) { plant.Building.Stall = StructureStatus.None; continue; }
            if (plant.Building.Batch is not null) continue;
            var recipe = Recipes.Get(plant.Building.Recipe);
            // Each input is checked against the sum across every core in reach, counting any of
            // its alternative resources.
            if (!recipe.Inputs.All(input => plant.Cores.Sum(c => input.AnyOf
                    .Sum(r => _structures[c].StockGrams![(int)r])) >= input.Grams))
            {
                plant.Building.Stall = StructureStatus.InputsMissing;
                continue;
            }
            // Gross, net of input, less food's floor.
            var home = _structures[plant.Building.CoreId];
            var stockWas = home.StockGrams!;
            // Only the part of the inputs held at the home core frees room there. For example, if
            // 500 g are needed and 300 g are at home, only 300 g count.
            var netFreeing = recipe.Inputs.Sum(input => Math.Min(input.Grams, input.AnyOf.Sum(r => stockWas[(int)r])));
            var storage = CapacityOf(plant.Building.CoreId);
            // A food recipe ignores the food reserve, since its output fills that reserve itself.
            var foodReserve = recipe.Output == ResourceType.Food ? 0 : FoodGap(storage, home.FoodReservePercent, stockWas[(int)ResourceType.Food]);
            // Batches already reserved against the core are subtracted, so two plants cannot both
            // claim the same free room.
            if (storage - (stockWas.Sum() - netFreeing) - ReservedGrams(plant.Building.CoreId) - foodReserve < recipe.OutputGrams)
            {
                plant.Building.Stall = StructureStatus.StorageFull;
                continue;
            }
            foreach (var input in recipe.Inputs)
            {
                var needed = input.Grams;
                // Inputs are taken in reach order, home core first, and alternatives in listed
                // order; the taking stops once an input is covered.
                foreach (var grid in plant.Cores)
                {
                    var stock = _structures[grid].StockGrams!;
                    foreach (var resource in input.AnyOf)
                    {
                        var taken = Math.Min(needed, stock[(int)resource]);
                        stock[(int)resource] -= taken;
                        needed -= taken;
                    }
                    if (needed == 0) break;
                }
            }
            // The batch is the recipe set at this boundary, so a later SetRecipe takes effect only
            // at the next boundary.
            plant.Building.Batch = plant.Building.Recipe;
            plant.Building.Stall = StructureStatus.None;
        }

        foreach (var city in plan.Cities) CityShift(city);
        foreach (var habitat in plan.Habitats) Grow(habitat);
    }

    void Grow(ShiftPlan h)
    {
        var s = h.Building;
        if (!h.Runs) { s.Stall = StructureStatus.None; return; }
        var owner = _players[s.Owner];
        // Growth needs 2,000,000 g each of food and water across the reachable cores, and it also
        // needs free housing.
        var fed = h.Cores.Sum(c => _structures[c].StockGrams![(int)ResourceType.Food]) >= 2_000_000
            && h.Cores.Sum(c => _structures[c].StockGrams![(int)ResourceType.Water]) >= 2_000_000;
        if (owner.Settlers >= HousingOf(s.Owner) || !fed) { s.Stall = StructureStatus.GrowthPaused; return; }
        // The full amount is known to be available from the check above, so the draw always
        // reaches zero.
        foreach (var (resource, grams) in new[] { (ResourceType.Food, 2_000_000L), (ResourceType.Water, 2_000_000L) })
        {
            var needed = grams;
            foreach (var c in h.Cores)
            {
                var stock = _structures[c].StockGrams!;
                var taken = Math.Min(needed, stock[(int)resource]);
                stock[(int)resource] -= taken;
                if ((needed -= taken) == 0) break;
            }
        }
        owner.Settlers++;
        MarkStarterTutorial(owner.Id, StarterTutorialAchievement.SettlerGrown);
        s.Stall = StructureStatus.None;
    }

    // Recipes ---------------------------------------------------------------

    /// <summary>The recipe a factory runs, taking effect whole at its next boundary.</summary>
    public CommandResult SetRecipe(int owner, int structureId, Recipe recipe)
    {
        if (!_structures.TryGetValue(structureId, out var s) || !StructureCatalog.Get(s.Kind).Processes) return CommandResult.UnknownStructure;
        if (s.Owner != owner) return CommandResult.NotOwner;
        if (!Recipes.IsValid(recipe)) return CommandResult.InvalidArgument;
        s.Recipe = recipe;
        return CommandResult.Ok;
    }

    /// <summary>A structure's in-flight recipe into its core's stockpile, whole.</summary>
    /// <remarks>If the core is gone, nothing is delivered.</remarks>
    void DeliverOnDismantle(StructureState s)
    {
        if (s.Batch is not { } made) return;
        // If the core is gone, the batch is left unchanged and nothing is delivered.
        if (!_structures.TryGetValue(s.CoreId, out var core) || core.StockGrams is null)
        {
            return;
        }
        var recipe = Recipes.Get(made);
        core.StockGrams[(int)recipe.Output] += recipe.OutputGrams;
        TutorialProcessedOutput(s.Owner, recipe.Output, recipe.OutputGrams);
        s.Batch = null;
    }

    // Combat ------------------------------------------------------------------

    /// <summary>Seconds until the next shift.</summary>
    public int SecondsToShift => 600 - (int)(SimSeconds % 600);

    /// <summary>What a raid of this size is worth, in the attacker's budget.</summary>
    public static long RaidBudget(RaidSize size) => size switch
    {
        RaidSize.Small => 800,
        RaidSize.Medium => 1600,
        _ => 3200,
    };

    /// <summary>Whether this planet can be raided at all, now.</summary>
    /// <remarks>Presence aside: the server's setting decides, narrowed to eligible planets once havens are live.</remarks>
    public bool RaidsHere
    {
        get
        {
            var spawns = _combat?.Spawns ?? HostileSpawns.Off;
            // Once havens are live, a setting of Anywhere is narrowed to Core, meaning eligible
            // planets only.
            if (spawns is HostileSpawns.Anywhere && Rules.HavenLiveFrom > 0) spawns = HostileSpawns.Core;
            return spawns is HostileSpawns.Anywhere
                || (spawns is HostileSpawns.Core && RaidEligible(System));
        }
    }

    /// <summary>Whether this planet is one a PvE raid may spawn on at all.</summary>
    /// <remarks>K-space in a PvE region.</remarks>
    public static bool RaidEligible(StarSystemDef system) =>
        system.Zone is GalaxyZone.SharedPve && system.Region is SystemRegion.PvE;

    /// <summary>Someone is here to defend it: present and holding something worth taking.</summary>
    public bool PlanetActive => _players.Values.Any(p => !p.Away && HoldsAssets(p.Id));

    /// <summary>Where spawns sit from the core, in metres, capped on small planets.</summary>
    double SpawnDistance => Math.Min(SpawnMeters, 1.5 * Grid.Radius);

    /// <summary>One random spawn's reproducible seed: state, config, and what already happened.</summary>
    ulong CombatSeed(params long[] parts)
    {
        // FNV-1a over the planet id then each part's eight bytes, low byte first, so the same
        // clock, count and purpose always give the same seed and a replayed log spawns the same
        // scout at the same time.
        var seed = 14695981039346656037UL;
        foreach (var ch in $"combat.{Definition.Id}") { seed ^= ch; seed *= 1099511628211UL; }
        foreach (var p in parts)
            for (var i = 0; i < 8; i++) { seed ^= (byte)(p >> (8 * i)); seed *= 1099511628211UL; }
        return seed;
    }

    /// <summary>A seed read as a bearing, radians.</summary>
    static double Angle(ulong seed) => (seed >> 11) * (1.0 / (1UL << 53)) * 2 * Math.PI;

    /// <summary>How long until the first scout: a fixed period when configured, 15 to 20 minutes when not.</summary>
    long FirstScoutDelay(CombatStore c) =>
        c.ScoutFirstSeconds ?? (long)(900UL + CombatSeed(c.ClockStart, c.ScoutCount, 1) % 301UL);

    /// <summary>
    /// Without a configured period, the gap is 1200 + seed % 1201, so 1200 to 2400 seconds; the
    /// trailing 2 keeps it apart from the first-scout draw.
    /// </summary>
    long NextScoutDelay(CombatStore c) => c.ScoutEverySeconds
        ?? (long)(1200UL + CombatSeed(c.ClockStart, c.ScoutCount, 2) % 1201UL);

    /// <summary>Runs the hostile side for one second: the scout clock, scouts, marks and raids.</summary>
    internal void Direct(CombatStore c)
    {
        var now = SimSeconds;

        var active = PlanetActive;
        if (active)
        {
            // After a long absence, the next scout is put off as if the cycle were starting.
            if (c.InactiveSince >= 0 && now - c.InactiveSince >= 900 && c.ClockStart >= 0)
                c.ScoutDue = Math.Max(c.ScoutDue, now + FirstScoutDelay(c));
            c.InactiveSince = -1;
        }
        else if (c.InactiveSince < 0) c.InactiveSince = now;

        // With nobody present and nothing in flight, there is no state to advance this second.
        if (!active && c.Raids.Count == 0 && c.Scouts.Count == 0 && c.Marks.Count == 0) return;

        // The cycle starts when something worth taking first exists.
        var raids = RaidsHere;
        if (raids && active && c.ClockStart < 0 && Quarries(c).Any())
        {
            c.ClockStart = now;
            c.ScoutDue = now + FirstScoutDelay(c);
        }
        if (raids && active && c.ClockStart >= 0 && c.Scouts.Count == 0 && now >= c.ScoutDue) LaunchScout(c, now);

        foreach (var scout in c.Scouts.ToList())
            if (now - scout.SpawnSecond >= ScoutCapSeconds)
                EndScout(c, scout, marked: false);
            else if (!_structures.ContainsKey(scout.Core) && !scout.Spoiled)
            {
                scout.Spoiled = true;
                scout.Phase = ScoutPhase.Egress;
            }

        // Marks first, so one that ripens this second undertakes before the raid engine looks.
        foreach (var mark in c.Marks.ToList())
        {
            // Marks on cores that are gone or are being rebuilt are dropped whether or not they
            // are due.
            if (!_structures.TryGetValue(mark.Core, out var core) || core.BuildRemaining > 0)
            {
                c.Marks.Remove(mark);
                continue;
            }
            if (now < mark.Due) continue;
            // While the planet is inactive, a due mark waits up to 600 seconds for a defender
            // before it lapses.
            if (!active) { if (now >= mark.Due + 600) c.Marks.Remove(mark); continue; }
            if (!raids) { c.Marks.Remove(mark); continue; }
            var result = LaunchRaid(c, mark, core, now);
            // Only an over-cap refusal keeps the mark. It is retried each second until
            // OverCapLapseSeconds have passed since the first refusal.
            if (result != LaunchResult.OverCap) { c.Marks.Remove(mark); continue; }
            if (mark.OverCapSince < 0) mark.OverCapSince = now;
            if (now - mark.OverCapSince >= OverCapLapseSeconds) c.Marks.Remove(mark);
        }

        Dictionary<int, List<int>>? targetable = null;
        foreach (var raid in c.Raids.ToList())
        {
            // A raid ends 600 seconds after launch, or 300 seconds after its first hit, whichever
            // comes first.
            if (now - raid.LaunchSecond >= 600
                || (raid.FirstHitSecond >= 0 && now - raid.FirstHitSecond >= 300))
            { EndRaid(c, raid, RaidEnd.TimedOut); continue; }

            // Targets are built once per second for all raided cores together, and only if some
            // raid survives to this point.
            targetable ??= TargetsByCore(c.Raids.Select(r => r.Core).ToHashSet());
            Candidates(raid, targetable);
            if (raid.Structures.Count == 0 && raid.Vehicles.Count == 0)
            { EndRaid(c, raid, RaidEnd.NothingLeft); continue; }

            // The field rebuilds when structures stood after it were built, debounced:
            // one set-piece wave should not pay for ten rebuilds.
            if (raid.Field is { } field && raid.FieldStructures != _state.NextStructureId)
            {
                // Only structures built since the last check are scanned; the watermark then
                // advances, so each structure is tested once.
                foreach (var later in _structures.Values.Where(s => s.Id >= raid.FieldStructures))
                    if (CellsOf(later.Id).Any(field.Contains)) { raid.FieldStale = true; break; }
                raid.FieldStructures = _state.NextStructureId;
            }
            if (raid.FieldStale && now - raid.FieldBuiltSecond >= FieldRebuildSeconds)
                BuildField(c, raid, now);
        }
    }
}
