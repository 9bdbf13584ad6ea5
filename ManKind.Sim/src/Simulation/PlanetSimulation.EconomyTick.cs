/*
 * Advances a planet's economy by whole seconds and handles landing and unloading of a player's
 * ship. Plan snapshots what is active: cores, powered labs and factories, builder jobs, routes,
 * landers, settled players and shifts, with every list sorted by id. AdvanceEconomy then
 * alternates between two kinds of advance. AdvanceQuiet applies a stretch of seconds in bulk when
 * nothing discrete can happen in it. StepSecond runs a single second in which something does
 * happen, and NextEventSecond works out how long each quiet stretch may be. The plan is rebuilt
 * only when a step reports a change.
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Navigation;
using ManKind.Sim.Numerics;
using ManKind.Sim.Station;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using System.Linq;
using System;
using System.Collections.Generic;
namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    /// <summary>
    /// Groups structures whose build is done by their CoreId; because it iterates in id order, each
    /// list comes out sorted by id.
    /// </summary>
    private Dictionary<int, List<StructureState>> FinishedByCore()
    {
        var m = new Dictionary<int, List<StructureState>>();
        foreach (var left in _structures.Values.OrderBy(x => x.Id))
            if (left.BuildRemaining == 0)
            {
                if (!m.TryGetValue(left.CoreId, out var list)) m[left.CoreId] = list = new List<StructureState>();
                list.Add(left);
            }
        return m;
    }

    /// <summary>
    /// A structure that is extracting nothing yields zero; otherwise the rate comes from its kind,
    /// resource and incidence.
    /// </summary>
    private static long ExtractionRate(StructureState m) => m.Extracting is ResourceType r
        ? MiningFootprint.Rate(m.Kind, r, m.Incidence) : 0;
    /// <summary>
    /// Passes zero as the third argument, which UnloadAll instead fills with the core's food gap.
    /// </summary>
    static long[] ExtractionSecond(long[] rate, long free) => ExtractionSecond(rate, free, 0);

    /// <summary>
    /// Keeps only the construction half of BuilderJobs, keyed by structure id with the crew
    /// progress per second as the value.
    /// </summary>
    public Dictionary<int, int> ConstructionCrews() => BuilderJobs().Item1;

    /// <summary>
    /// Every list is ordered by id, so the quiet and step passes touch objects in a stable order.
    /// </summary>
    private EconomyPlan Plan()
    {
        var power = PowerByGroup();
        var cores = EconomyByCore(power).ToList();
        // A structure counts as powered if any core's economy lists it.
        var powered = new HashSet<int>(cores.SelectMany(c => c.Powered));
        var labs = new Dictionary<int, int>();       //powered labs per player
        foreach (var m in _structures.Values)
            if (m.Kind == StructureKind.ResearchLab && powered.Contains(m.Id))
                labs[m.Owner] = labs.GetValueOrDefault(m.Owner) + 1;
        // Construction and repair keys are structure ids looked up in _structures below.
        var (construction, repairs) = BuilderJobs();
        var coreById = cores.ToDictionary(c => c.CoreId);
        var owners = new HashSet<int>();
        foreach (var s in _structures.Values) owners.Add(s.Owner);
        var finished = FinishedCoresByOwner();
        // Research only covers players with at least one powered lab whose target the zone allows
        // and who do not withhold it. Routes need both cores in the plan. Landers drop idle routes
        // and exports of resources the system does not trade.
        return new EconomyPlan
        {
            Cores = cores, CoreById = coreById,
            Research = _players.Values.OrderBy(p => p.Id)
                .Where(p => labs.ContainsKey(p.Id) && ZoneAllows(p.ResearchTarget)
                    && !Withholds(p.ResearchTarget))
                .Select(p => (p, labs[p.Id])).ToList(),
            Factories = _structures.Values
                .Where(s => StructureCatalog.IsFactory(s.Kind) && powered.Contains(s.Id))
                .OrderBy(s => s.Id).ToList(),
            Construction = construction.OrderBy(c => c.Key)
                .Select(c => (_structures[c.Key], c.Value)).ToList(),
            Repairs = repairs.OrderBy(c => c.Key)
                .Select(c => (_structures[c.Key], c.Value)).ToList(),
            Garages = _structures.Values.Where(s => s.Docked is {Count : > 0}
                && power.Running.Contains(s.Id)).OrderBy(s => s.Id).ToList(),
            Routes = _state.Routes.Where(r => coreById.ContainsKey(r.FromCore)
                && coreById.ContainsKey(r.ToCore)).OrderBy(r => r.Id).ToList(),
            Landers = _state.LanderRoutes.Where(r => !r.Idle && coreById.ContainsKey(r.Core)
                && (r.Mode != LanderMode.Export || System.Trades(r.Resource))).OrderBy(r => r.Id).ToList(),
            Settled = UsesHavenPermits ? _players.Values.Where(p => owners.Contains(p.Id)).OrderBy(p => p.Id).ToList()
                : new List<PlayerState>(),
            Plants = PlanShift(power, spec => spec.Processes, finished),
            Habitats = PlanShift(power, spec => spec.Grows, finished),
            Cities = PlanCities(power),
            Running = power.Running
        };
    }

    /// <summary>
    /// Loop example with 1000 seconds left and the next event 300 seconds away: 299 quiet seconds
    /// are applied, then one stepped second, leaving 700. An event 1 second away gives no quiet
    /// stretch at all. When nothing is due, NextEventSecond returns horizon + 1, so the whole span
    /// is quiet.
    /// </summary>
    public void AdvanceEconomy(long seconds)
    {
        if (seconds <= 0) return;
        ClearExpiredHaven();
        var plan = Plan();
        while (seconds > 0)
        {
            var quiet = Math.Min(seconds, NextEventSecond(plan, seconds) - 1);
            if (quiet > 0) { AdvanceQuiet(plan, quiet); seconds -= quiet; }
            if (seconds > 0)
            {
                // The same plan is reused until a step reports attention.
                if (StepSecond(plan)) plan = Plan();
                seconds--;
            }
        }
    }

    /// <summary>
    /// Returns the seconds until the next second that needs a full step, counting that step itself.
    /// A result of horizon + 1 means nothing is due within the horizon.
    /// </summary>
    long NextEventSecond(EconomyPlan plan, long horizon)
    {
        long next = horizon + 1;
        if (plan.Plants.Count > 0 || plan.Habitats.Count > 0 || plan.Cities.Count > 0)
            next = Math.Min(next, 600 - SimSeconds % 600);
        foreach (var (m, progress) in plan.Construction)
            next = Math.Min(next, Math.Max(1, (m.BuildRemaining + progress - 1) / progress));
        foreach (var (m, progress) in plan.Repairs)
            next = Math.Min(next, RepairEventSecond(m, progress));
        foreach (var r in plan.Routes)
            next = Math.Min(next, Math.Max(1, r.RoundTripSeconds - r.Progress));
        // Landers run a fixed 600-second cycle.
        foreach (var r in plan.Landers)
            next = Math.Min(next, Math.Max(1, 600 - r.Progress));
        foreach (var p in plan.Settled) next = Math.Min(next, HavenEventIn(p));
        next = HuskEventIn(next);
        next = SurfaceFlightEventIn(next);
        next = PersistentBoardEventIn(next);
        foreach (var (p, labs) in plan.Research)
        {
            if (p.ResearchTarget == TechId.None) continue;
            var left = TechCatalog.Get(p.ResearchTarget).LabSeconds - p.ResearchProgress[(byte)p.ResearchTarget];
            // Ceiling of the remaining lab seconds over the lab count: 100 left with 3 labs gives
            // 34.
            next = Math.Min(next, Math.Max(1, (left + labs - 1) / labs));
        }
        // an idle factory never sleeps away a second it could already be building in
        Dictionary<int, long> reserved = null;
        // An active job wakes when it finishes. A waiting job's wake time is estimated from the
        // time until the core's stock covers its cost.
        foreach (var factory in plan.Factories)
        {
            if (factory.Queue is not {Count : > 0} queue) continue;
            var unit = UnitCatalog.Get(queue[0]);
            if (factory.JobActive)
            {
                int rate = StructureCatalog.Get(factory.Kind).BuildRate;
                // Ceiling of the remaining build seconds over the structure's BuildRate.
                if (factory.JobProgress < unit.BuildSeconds)
                    next = Math.Min(next, (long)((unit.BuildSeconds - factory.JobProgress + rate - 1) / rate));
                else if (!PadFull(factory) || OverflowSlot(factory, queue[0], plan.Running) != null)
                    next = 1;             // the pad empties or the apron frees: a step the loop must take
            }
            else
            {
                var core = plan.CoreById[factory.CoreId];
                var bank = _structures[factory.CoreId];
                var stock = bank.StockGrams;
                // Built lazily and at most once per call, then shared by every waiting factory.
                if (reserved == null) reserved = ReservedByCore();
                // Free room is capacity minus all stock minus reserved grams, floored at zero.
                var space = Math.Max(0, core.CapacityGrams - stock.Sum() - reserved.GetValueOrDefault(factory.CoreId));
                var gap = FoodGap(core.CapacityGrams, bank.FoodReservePercent, stock[(int)ResourceType.Food]);
                // Starts at 1, so a job whose cost is already covered gets stepped on the next
                // second.
                long whenFits = 1;
                foreach (var cost in unit.CostResources)
                {
                    var need = cost.Grams - stock[(int)cost.Resource];
                    if (need <= 0) continue;
                    // Only food may fill the part of the free room that the food gap holds back.
                    var room = cost.Resource == ResourceType.Food ? space : Math.Max(0, space - gap);
                    var fill = room == 0 ? 0 : core.RateGramsPerSecond[(int)cost.Resource];
                    // A needed resource with no fill means the job can never start by extraction
                    // alone, so this factory sets no deadline.
                    if (fill == 0) { whenFits = long.MaxValue; break; }
                    // Ceiling of the missing grams over the fill rate: 500 short at 40 per second
                    // gives 13, and the slowest resource decides.
                    whenFits = Math.Max(whenFits, (need + fill - 1) / fill);
                }
                next = Math.Min(next, whenFits);
            }
        }
        var rails = NextRailsEvent();
        if (rails is long due) next = Math.Min(next, Math.Max(1, due - SimSeconds));
        return next;
    }

    /// <summary>
    /// Applies several seconds at once without completing anything. NextEventSecond keeps the
    /// stretch shorter than every completion, so no clamping is needed here.
    /// </summary>
    void AdvanceQuiet(EconomyPlan plan, long seconds)
    {
        Dictionary<int, long> reserved = null;
        foreach (var core in plan.Cores) Extract(core, seconds, ref reserved);
        foreach (var (p, labs) in plan.Research)
            if (p.ResearchTarget != TechId.None)
            {
                // Progress grows by lab count times seconds, the same amount the per-second step
                // would add.
                p.ResearchProgress[(byte)p.ResearchTarget] += labs * seconds;
                if (labs > 0 && seconds > 0) MarkStarterTutorial(p.Id, StarterTutorialAchievement.ResearchStarted);
            }
        // Progress is capped at BuildSeconds, so delivery of the unit is left to StepSecond.
        foreach (var factory in plan.Factories)
            if (factory.JobActive && factory.Queue is {Count : > 0} && factory.JobProgress
                < UnitCatalog.Get(factory.Queue[0]).BuildSeconds)
                factory.JobProgress = (int)Math.Min(UnitCatalog.Get(factory.Queue[0]).BuildSeconds,
                    factory.JobProgress + StructureCatalog.Get(factory.Kind).BuildRate * seconds);
        // This cannot go to zero: with 25 remaining at 10 per second, the quiet stretch is at most
        // 2 seconds, which leaves 5.
        foreach (var (site, crews) in plan.Construction) site.BuildRemaining -= (int)(crews * seconds);
        // Repairs mend 10 per crew per second.
        foreach (var (damaged, crews) in plan.Repairs) MendStructure(damaged, crews * 10 * seconds);
        foreach (var garage in plan.Garages) MendDocked(garage, seconds);
        foreach (var r in plan.Routes) r.Progress += (int)seconds;
        foreach (var r in plan.Landers) r.Progress += (int)seconds;
        _state.SimSeconds += seconds;
        AdvancePersistentSurfaceShips();
    }

    /// <summary>
    /// Runs exactly one second with all discrete effects. It returns true when something changed
    /// that the current plan no longer reflects.
    /// </summary>
    bool StepSecond(EconomyPlan plan)
    {
        var attention = false;
        Dictionary<int, long> reserved = null;
        foreach (var core in plan.Cores) Extract(core, 1, ref reserved);
        foreach (var (p, labs) in plan.Research)
        {
            if (p.ResearchTarget == TechId.None) continue;
            var t = p.ResearchTarget;
            p.ResearchProgress[(byte)t] += labs;
            if (labs > 0) MarkStarterTutorial(p.Id, StarterTutorialAchievement.ResearchStarted);
            // On completion the tech bit is set, the target is cleared and the unlock is queued.
            if (p.ResearchProgress[(byte)t] < TechCatalog.Get(t).LabSeconds) continue;
            p.Techs |= TechCatalog.Bit(t);
            p.ResearchTarget = TechId.None;
            PendingUnlocks.Add((p.Id, t));
            MarkStarterTutorial(p.Id, StarterTutorialAchievement.TechCompleted);
            RecordHavenResearch(p, t);
            if (TechCatalog.LevelComplete(p.Techs, 1)) MarkStarterTutorial(p.Id, StarterTutorialAchievement.Tl1Completed);
        }
        foreach (var factory in plan.Factories)
        {
            // A missing queue is treated as an empty one.
            var queue = factory.Queue ?? new List<UnitKind>();
            if (queue.Count == 0) continue;
            var unit = UnitCatalog.Get(queue[0]);
            if (!factory.JobActive)
            {
                var core = _structures[factory.CoreId];
                // the cost leaves the core the moment the job starts
                if (!HasStock(core, unit.CostResources)) continue;
                TakeStock(core, unit.CostResources);
                factory.JobActive = true;
                factory.JobProgress = 0;
            }
            if (factory.JobProgress < unit.BuildSeconds)
                factory.JobProgress = Math.Min(unit.BuildSeconds, factory.JobProgress + StructureCatalog.Get(factory.Kind).BuildRate);
            if (factory.JobProgress < unit.BuildSeconds) continue;
            // When the pad has room the unit spawns at the anchor; otherwise ParkOverflow tries to
            // place it. If both fail, the finished job stays and is retried the next second.
            var overflow = !PadFull(factory);
            if (overflow ? SpawnVehicle(factory.Owner, queue[0], factory.Anchor) > 0 : ParkOverflow(factory, queue[0], plan.Running))
            {
                if (queue[0] == UnitKind.GroundHauler) MarkStarterTutorial(factory.Owner, StarterTutorialAchievement.HaulerProduced);
                if (queue[0] == UnitKind.Lander) MarkStarterTutorial(factory.Owner, StarterTutorialAchievement.LanderProduced);
                // Only a ground builder spawned on the pad raises attention.
                attention |= overflow && queue[0] == UnitKind.GroundBuilder;
                queue.RemoveAt(0);
                factory.JobActive = false;
                factory.JobProgress = 0;
            }
        }
        foreach (var route in plan.Routes)
        {
            // Delivery happens once per round trip, and the counter then restarts.
            if (++route.Progress < route.RoundTripSeconds) continue;
            route.Progress = 0;
            // A husk destination still resets the trip but receives nothing.
            if (IsHusk(_structures[route.ToCore])) continue;
            var fromStock = _structures[route.FromCore].StockGrams;
            var toStock = _structures[route.ToCore].StockGrams;
            var free = FreeGramsFor(route.ToCore, route.Resource);
            // A trip moves at most 20,000,000 grams, further limited by the source stock and the
            // destination's free grams.
            var move = Math.Min(20000000L,
                Math.Min(fromStock[(int)route.Resource], free));
            fromStock[(int)route.Resource] -= move;
            toStock[(int)route.Resource] += move;
            route.MovedGrams += move;
            if (move > 0) MarkStarterTutorial(route.Owner, StarterTutorialAchievement.DeliveryCompleted);
        }
        foreach (var route in plan.Landers)
        {
            // The trade check is repeated every second, and an untraded export does not advance
            // its cycle.
            if (route.Mode == LanderMode.Export && !System.Trades(route.Resource)) continue;
            if (++route.Progress < 600) continue;
            route.Progress = 0;
            // "sending" is a Ship route with a destination core. "looped" is a Ship route without
            // one whose Destination CanShipTo accepts.
            var sending = route.Mode == LanderMode.Ship && route.DestinationCore != 0;
            var looped = route.Mode == LanderMode.Ship && !sending
                && CanShipTo(route.Destination);
            // Skipped when a sending route cannot land, when a Ship route is neither sending nor
            // looped, or when the mode is neither Ship nor Export.
            if (sending ? !CanLandAt(route.Owner, route.Core, route.DestinationCore)
                : route.Mode == LanderMode.Ship ? !looped : route.Mode != LanderMode.Export) continue;
            // An export whose RunsUntil is at or before the next second lands after this final
            // lift.
            var stays = route.Mode == LanderMode.Export && !(SimSeconds + 1 < route.RunsUntil);
            var stock = _structures[route.Core].StockGrams;
            var load = Math.Min(UnitCatalog.Get(route.Kind).LoadGrams, stock[(int)route.Resource]);
            // A core-to-core shipment carries no more than the destination can take.
            if (sending) load = Math.Min(load, FreeGramsFor(route.DestinationCore, route.Resource));
            if (load > 0) LiftLoad(route, stock, load, sending);
            if (stays)
            {
                LandWaiting(route);
                attention = true;
            }
        }
        foreach (var (site, crews) in plan.Construction)
        {
            // Clamped at zero because a step may overshoot the remaining work.
            site.BuildRemaining = Math.Max(0, site.BuildRemaining - crews);
            attention |= site.BuildRemaining == 0;
        }
        // Completion handlers run only after every site has advanced this second.
        foreach (var (site, _) in plan.Construction) if (site.BuildRemaining == 0)
        {
            Adopt(site);
            HousingFinished(site);
            TutorialStructureFinished(site);
        }
        foreach (var (damaged, crews) in plan.Repairs)
        {
            var wasDisabled = IsDisabled(damaged);
            MendStructure(damaged, crews * 10);
            // Attention is raised when a repair re-enables a structure or when it stops mending.
            attention |= wasDisabled && !IsDisabled(damaged) || !Mending(damaged);
        }
        foreach (var garage in plan.Garages) MendDocked(garage, 1);
        _state.SimSeconds += 1;
        attention |= AdvancePersistentSurfaceShips();
        // Checked after the clock advances, which matches the 600-second boundary in
        // NextEventSecond.
        if (SimSeconds % 600 == 0) ShiftBoundary(plan);
        attention |= DespawnDueHusks();
        attention |= ClearExpiredHaven();
        attention |= RailsSecond();
        attention |= ActPersistentBoards();
        return attention;
    }

    /// <summary>
    /// Takes the load from the core stock and sends it one of three ways. An export is turned into
    /// credits. When "home" is true, the load goes into the destination core. Otherwise it is
    /// queued as an outgoing shipment.
    /// </summary>
    void LiftLoad(LanderRouteState r, long[] stock, long load, bool home)
    {
        stock[(int)r.Resource] -= load;
        r.MovedGrams += load;
        if (r.Mode == LanderMode.Export)
        {
            // The price is applied per 1,000,000 grams: 2,000,000 grams at 500 pays 1000. Integer
            // division can round a small load down to zero, in which case no payment is queued.
            var paid = load * HavenStation.Prices[(int)r.Resource].Item2 / 1000000;
            r.EarnedCredits += paid;
            if (paid > 0)
            {
                MarkStarterTutorial(r.Owner, StarterTutorialAchievement.LanderDelivered);
                PendingPayments.Add((r.Owner, paid));
                EnqueueCargoDispatch(r.Owner, "", r.Resource, 0, paid);
            }
            return;
        }
        if (home)
        {
            _structures[r.DestinationCore].StockGrams[(int)r.Resource] += load;
            MarkStarterTutorial(r.Owner, StarterTutorialAchievement.DeliveryCompleted);
            MarkStarterTutorial(r.Owner, StarterTutorialAchievement.LanderDelivered);
            return;
        }
        PendingShipments.Add((r.Owner, r.Destination, r.Resource, load));
        EnqueueCargoDispatch(r.Owner, r.Destination, r.Resource, load, 0);
    }


    /// <summary>
    /// Adds extraction to a core's stock for the given seconds without exceeding capacity less
    /// reserved grams. Cores with a food reserve are handed entirely to ExtractWithReserve.
    /// </summary>
    void Extract(CoreEconomy e, long seconds, ref Dictionary<int, long> reserved)
    {
        long rate = 0;
        foreach (var value in e.RateGramsPerSecond) rate += value;
        if (rate == 0) return;
        var bank = _structures[e.CoreId];
        var stock = bank.StockGrams;
        int reservesFood = bank.FoodReservePercent;
        reserved ??= ReservedByCore();
        long full;
        long[] closing = null;
        if (reservesFood > 0)
        {
            long[] newly = new long[stock.Length];
            ExtractWithReserve(e.RateGramsPerSecond, stock, e.CapacityGrams,
                reserved.GetValueOrDefault(e.CoreId), reservesFood, seconds, newly);
            closing = newly;
            full = 0;
        }
        else
        {
            long space = Math.Max(0, e.CapacityGrams - stock.Sum() - reserved.GetValueOrDefault(e.CoreId));
            // Whole seconds that fit. With capacity 1000, stock 700, reserved 100 and rate 30, the
            // space is 200, so full is 6 and 180 grams are added.
            full = Math.Min(seconds, space / rate);
            for (var resource = 0; resource < stock.Length; resource++)
                stock[resource] += e.RateGramsPerSecond[resource] * full;
            if (full < seconds)
            {
                // The leftover room, 20 grams in that example, is split for one partial second;
                // the core is then full, so any later seconds add nothing.
                closing = ExtractionSecond(e.RateGramsPerSecond, space - rate * full);
                for (int resource = 0; resource < stock.Length; resource++) stock[resource] += closing[resource];
            }
        }
        // only a player in the tutorial cares whether the village has produced at all
        if (seconds > 0 && IsHaven && GetPlayer(bank.Owner) is
            {TutorialIntroduction : not StarterIntroduction.None} p
            && !p.TutorialAchievements.HasFlag(StarterTutorialAchievement.MiningProduced)
            && e.Powered.Any(id => GetStructure(id) is
                {Kind : StructureKind.Extractor, Extracting : ResourceType r}
                && ExtractionRate(GetStructure(id)) > 0 && (full > 0 || closing?[(int)r] > 0)))
            MarkStarterTutorial(bank.Owner, StarterTutorialAchievement.MiningProduced);
    }
    /// <summary>
    /// Checks run in order and the first failure is returned. Landing clears any flight and bumps
    /// SurfaceShipsVersion.
    /// </summary>
    public CommandResult LandShip(int owner, CellId cell)
    {
        if (!_players.TryGetValue(owner, out var player)) return CommandResult.UnknownPlayer;
        if (!HasShipHold(player)) return CommandResult.ShipNotLanded;
        if (IsShipDeparting(owner)) return CommandResult.Busy;
        if (player.ShipLanded != null) return CommandResult.ShipAlreadyLanded;
        if (!ValidShipCell(cell) || !Nav.IsWalkable(cell)) return CommandResult.InvalidPlacement;
        player.ShipLanded = cell;
        player.ShipFlight = null;
        ++SurfaceShipsVersion;
        if (player.ShipHull == 0) player.Away = false;
        // Only as many settlers disembark as there is free housing; the rest stay in the hold.
        int seat = Math.Min(player.Cargo.Settlers, FreeHousing(owner));
        player.Settlers += seat;
        player.Cargo.Settlers -= seat;
        UnloadAll(player);
        return CommandResult.Ok;
    }
    /// <summary>
    /// Clears the departing flag even for an unknown owner; landing and flight are cleared only for
    /// a known player.
    /// </summary>
    public void LiftOff(int owner)
    {
        SetShipDeparting(owner, false);
        if (_players.TryGetValue(owner, out var player))
        {
            player.ShipLanded = null;
            player.ShipFlight = null;
            ++SurfaceShipsVersion;
        }
    }
    public void ClearHold(int owner)
    { if (_players.TryGetValue(owner, out var p)) p.Cargo = new ShipCargo(); }
    /// <summary>
    /// Prefers the core found with the flag set to true, then falls back to the one found with it
    /// false; both searches stay within ScoutCircleMeters. Returns 0 when neither finds a core.
    /// </summary>
    int ShipCargoCore(int owner, CellId ship)
    {
        var center = Grid.CellCenter(ship);
        int reference = NearestCore(owner, center, PlanetSimulation.ScoutCircleMeters, true);
        return reference != 0 ? reference : NearestCore(owner, center, PlanetSimulation.ScoutCircleMeters, false);
    }

    /// <summary>
    /// Moves as much cargo as the nearby core's free grams and food gap allow; whatever does not
    /// fit stays in the hold.
    /// </summary>
    void UnloadAll(PlayerState p)
    {
        if (p.ShipLanded is not CellId ship) return;
        int core = ShipCargoCore(p.Id, ship);
        if (core == 0) return;
        var stock = _structures[core].StockGrams;
        var dealt = ExtractionSecond(p.Cargo.Grams, FreeGrams(core),
            FoodGap(CapacityOf(core), _structures[core].FoodReservePercent, stock[(int)ResourceType.Food]));
        for (int resource = 0; resource < stock.Length; resource++)
        {
            stock[resource] += dealt[resource];
            p.Cargo.Grams[resource] -= dealt[resource];
        }
    }
}
