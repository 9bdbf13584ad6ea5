/*
 * Derives readouts and state changes for one planet from shared state: the structure map, the
 * player map, the snapshot held in _state, and a combat store that is created on first use.
 * Several areas are covered: colony landmark capture, the advanced colony tutorial, cargo
 * departures and receipts, the city lifecycle, and combat damage. For tutorial readouts, the
 * player's state is turned into a profile, and each tutorial stage is then mapped to its first
 * unmet step. City work runs through PlanCities, which builds per-core room totals that CityShift
 * consumes; EnforceCities and RestoreCity keep stored city values within their rules. Combat
 * damage is first collected by QueueDamage and only applied later, in one deterministic pass by
 * SettleDamage.
 */
using ManKind.Sim.Combat;
using ManKind.Sim.Terrain;
using ManKind.Sim.Numerics;
using ManKind.Sim.Grid;
using ManKind.Sim.Systems;

namespace ManKind.Sim.Simulation;

/// <summary>
/// The whole simulated world for one planet.
/// </summary>
public sealed partial class PlanetSimulation
{
    /// <summary>Aim tolerance, three degrees.</summary>
    private const double AimToleranceRadians = 0.05235987755982988;
    public const int DismantleRefundPercent = 50;
    /// <summary>
    /// Holds the cargo lists, the lander routes and the NextCargoDispatch counter that the members
    /// below read and change in place.
    /// </summary>
    private readonly PlanetSnapshot _state;
    public const double BoardingRangeMeters = 40d;
    public const int MaxQueue = 8;
    private long _economyClockSimSeconds;
    public const int HashedResearchSlots = 21;
    private const int FoodSlot = 3;
    private readonly int _havenPlanet;
    public const string ColonyLine = "colony";
    public const int ExplodedKept = 32;
    private long _planTicks;
    private const int MaxPendingPlanReports = 1024;
    public const int NoPowerLink = -1;
    public const long ScoutFirstBase = 900L;
    public const long ScoutFirstSpread = 300L;
    public const long ScoutEveryBase = 1200L;
    public const long ScoutEverySpread = 1200L;
    public const long RaidDelayBase = 120L;
    public const long RaidDelaySpread = 120L;
    public const long EmptySpellSeconds = 900L;
    public const long ScoutCapSeconds = 180L;
    public const double ScoutFixSeconds = 15d;
    public const double ScoutCircleMeters = 120d;
    public const double SpawnMeters = 450d;
    public const long QuarryRestSeconds = 2400L;
    public const long RaidCapSeconds = 600L;
    public const long RaidAfterFirstHitSeconds = 300L;
    public const long MarkLapseSeconds = 600L;
    public const long OverCapLapseSeconds = 60L;
    public const int StrayCap = 400;
    public const double RaidReachMeters = 200d;
    public const double GroundSpawnMeters = 100d;
    public const double ChaseMeters = 60d;
    public const double KiteCircleMeters = 15d;
    public const long FieldRebuildSeconds = 10L;
    public const long MediumRaidGrams = 400000000L;
    public const long LargeRaidGrams = 1600000000L;
    internal const int SurveyValueCacheCapacity = 65536;
    private int _surveyCursor;

    /// <summary>
    /// Groups the structures by owner in ascending owner order, and sorts each group by id, so the
    /// result does not depend on dictionary order. Rotation is masked to its low two bits (a
    /// rotation of 5 is stored as 1), and a landmark counts as finished only when BuildRemaining is
    /// zero.
    /// </summary>
    public IReadOnlyList<OwnedColonyLandmarks> CaptureColonyLandmarks() =>
        Array.AsReadOnly(_structures.Values.GroupBy(s => s.Owner).OrderBy(g => g.Key)
            .Select(g => new OwnedColonyLandmarks(g.Key, Array.AsReadOnly(g.OrderBy(s => s.Id).Select(s =>
                new ColonyLandmark(s.Id, s.Kind, s.Anchor, (byte)(s.Rotation & 3), s.BuildRemaining == 0)).ToArray())))
            .ToArray());

    /// <summary>Marks the starter tutorial's processing achievements for produced output.</summary>
    private void TutorialProcessedOutput(int owner, ResourceType output, long grams)
    {
        // A zero or negative amount marks nothing, so an empty production pass never counts toward
        // the tutorial.
        if (grams <= 0) return;
        // Only concrete and polymer output count; every other resource falls through without
        // marking anything.
        if (output == ResourceType.Concrete)
            MarkStarterTutorial(owner, StarterTutorialAchievement.ConcreteProduced);
        if (output == ResourceType.Polymer)
            MarkStarterTutorial(owner, StarterTutorialAchievement.PolymerProduced);
    }

    /// <summary>The advanced colony tutorial as seen from this planet's saved state.</summary>
    public AdvancedColonyTutorialView? ReadAdvancedColonyTutorial(int owner, Overview? overview = null)
    {
        PlayerState? player = GetPlayer(owner);
        // Returns null both for unknown owners and for players who have no tutorial introduction.
        if (player == null || player.TutorialIntroduction == StarterIntroduction.None) return null;
        // Reading the tutorial can change state: on the haven, completing tech level 1 marks the
        // TL1 achievement before the view is built.
        if (IsHaven && TechCatalog.LevelComplete(player.Techs, 1)) MarkStarterTutorial(owner, StarterTutorialAchievement.Tl1Completed);
        // FactionId is the faction whose home system is the star system holding this planet, or an
        // empty string when no faction matches.
        var profile = new PlayerProfile { Id = owner, Location=Definition.Id,
            Introduction = player.TutorialIntroduction,
            FactionId = ManKind.Sim.Systems.FactionCatalog.All.FirstOrDefault(f => f.HomeSystemId == ManKind.Sim.Systems.StarSystems.Of(Definition.Id)?.Id)?.Id ?? "",
            TutorialAchievements=player.TutorialAchievements, Techs = player.Techs, Cargo = player.Cargo,
            Haven = player.HavenRecord, HavenGate = player.HavenGate };
        AdvancedColonyTutorialView? view = AdvancedColonyTutorial.FromProfile(profile);
        if (view == null) return null;
        // An overview passed in by the caller is reused; otherwise one is read here.
        overview ??= ReadOverview();
        var structures = overview.StructuresOf(owner);
        // The Polymer stage checks for the polymer recipe; any other stage checks for concrete,
        // though only the Concrete and Polymer stages use the recipe.
        Recipe recipe = view.Stage == AdvancedColonyStage.Polymer
            ? Recipe.Polymer : Recipe.Concrete;
        StructureState? plant = Built(StructureKind.ProcessingPlant);
        StructureState? habitat = Built(StructureKind.Habitat);
        StructureState? assembly = Built(StructureKind.AssemblyPlant);
        // Takes the first lander the owner has, in unit index order; the id stays 0 when the owner
        // has none.
        int lander = 0;
        for (int i = 0; i < Units.Count; i++) if (Units.Owner[i] == owner && Units.Kind[i] == (int)UnitKind.Lander)
        {
            lander = Units.Id[i];
            break;
        }
        AdvancedColonyBlocker blocker;
        // Stages that have no check of their own keep the blocker the view already carries.
        blocker = view.Stage switch {
            AdvancedColonyStage.Concrete or AdvancedColonyStage.Polymer => AdvancedBlocker(StructureKind.ProcessingPlant, recipe),
            AdvancedColonyStage.HabitatGrowth => HabitatGrowthBlocker(),
            AdvancedColonyStage.ProduceLander => LanderProductionBlocker(),
            AdvancedColonyStage.LanderDelivery => LanderDeliveryBlocker(),
            _ => view.Blocker
        };
        // Off the haven, only the departure and TL1 stages report their own blocker. Every
        // other stage reports ChoosePlanet.
        if (!IsHaven && view.Stage is not AdvancedColonyStage.PrepareDeparture and not AdvancedColonyStage.FinishTl1)
            blocker = AdvancedColonyBlocker.ChoosePlanet;
        // Returns a copy of the view through a with-expression; any missing structure reports id
        // 0.
        return view with { Blocker = blocker, PlanetId = Definition.Id, PlantId = plant?.Id ?? 0,
            HabitatId = habitat?.Id ?? 0, AssemblyId = assembly?.Id ?? 0, LanderId = lander,
            SecondsToShift = SecondsToShift };

        // The owner's structure of a kind, a finished one first; each stage's first unmet step.
        StructureState? Built(StructureKind kind) =>
            structures.Where(s => s.Kind == kind).OrderBy(s => s.BuildRemaining > 0).ThenBy(s => s.Id).FirstOrDefault();
        // An id with no computed status yields the default enum value, so none of the checked
        // flags test as set.
        StructureStatus Status(StructureState s) => Statuses(owner, overview).GetValueOrDefault(s.Id);
        // Checks are ordered, and the first unmet step is reported. A plant that is both unlinked
        // and on the wrong recipe therefore reports PlantUnlinked, and storage is checked only
        // after inputs.
        AdvancedColonyBlocker AdvancedBlocker(StructureKind kind, Recipe wanted)
        {
            if (plant is null) return AdvancedColonyBlocker.PlacePlant;
            if (plant.BuildRemaining > 0) return AdvancedColonyBlocker.PlantConstruction;
            var status = Status(plant);
            if (status.HasFlag(StructureStatus.PowerUnlinked)) return AdvancedColonyBlocker.PlantUnlinked;
            if (status.HasFlag(StructureStatus.Unpowered)) return AdvancedColonyBlocker.PlantUnpowered;
            if (plant.Recipe != wanted)
                return wanted == Recipe.Concrete ? AdvancedColonyBlocker.SelectConcreteRecipe : AdvancedColonyBlocker.SelectPolymerRecipe;
            if (status.HasFlag(StructureStatus.InputsMissing)) return AdvancedColonyBlocker.ProcessingInputs;
            return status.HasFlag(StructureStatus.StorageFull) ? AdvancedColonyBlocker.ProcessingStorageFull
                : AdvancedColonyBlocker.ProcessingInProgress;
        }
        AdvancedColonyBlocker HabitatGrowthBlocker()
        {
            // Research comes before placement, so a player who lacks the habitat tech is told to
            // research it even when a habitat exists.
            if (!TechCatalog.Knows(player.Techs, TechId.Habitat)) return AdvancedColonyBlocker.ResearchHabitat;
            if (habitat is null) return AdvancedColonyBlocker.PlaceHabitat;
            if (habitat.BuildRemaining > 0) return AdvancedColonyBlocker.HabitatConstruction;
            var status = Status(habitat);
            if (status.HasFlag(StructureStatus.PowerUnlinked)) return AdvancedColonyBlocker.HabitatUnlinked;
            if (status.HasFlag(StructureStatus.Unpowered)) return AdvancedColonyBlocker.HabitatUnpowered;
            // A growth pause is reported as a food and water shortage; with no pause, growth is
            // shown as running.
            return status.HasFlag(StructureStatus.GrowthPaused) ? AdvancedColonyBlocker.HabitatFoodWater
                : AdvancedColonyBlocker.GrowthInProgress;
        }
        AdvancedColonyBlocker LanderProductionBlocker()
        {
            if (!TechCatalog.Knows(player.Techs, TechId.AssemblyPlant)) return AdvancedColonyBlocker.ResearchAssemblyPlant;
            if (assembly is null) return AdvancedColonyBlocker.PlaceAssemblyPlant;
            if (assembly.BuildRemaining > 0) return AdvancedColonyBlocker.AssemblyConstruction;
            var status = Status(assembly);
            if (status.HasFlag(StructureStatus.PowerUnlinked)) return AdvancedColonyBlocker.AssemblyUnlinked;
            if (status.HasFlag(StructureStatus.Unpowered)) return AdvancedColonyBlocker.AssemblyUnpowered;
            // A null queue and an empty queue both fail this pattern; only a lander at the head of
            // the queue passes.
            if (assembly.Queue is not { Count: > 0 } queue || !UnitCatalog.IsLander(queue[0])) return AdvancedColonyBlocker.QueueLander;
            if (!assembly.JobActive) return AdvancedColonyBlocker.FactoryResources;
            // Reports a full pad only when the job's progress has reached the lander's build time
            // and the pad is full. Before that point, production is shown as ongoing.
            return assembly.JobProgress >= UnitCatalog.Get(queue[0]).BuildSeconds && PadFull(assembly)
                ? AdvancedColonyBlocker.FactoryPadFull : AdvancedColonyBlocker.LanderInProduction;
        }
        AdvancedColonyBlocker LanderDeliveryBlocker() =>
            _state.LanderRoutes.Any(r => r.Owner == owner) ? AdvancedColonyBlocker.LanderDeliveryInProgress
                : AdvancedColonyBlocker.ConfigureLanderDelivery;
    }

    /// <summary>
    /// These expose the snapshot's own lists, so callers that add or remove entries change the
    /// planet's state directly.
    /// </summary>
    public List<CargoDeparture> CargoDepartures => _state.CargoDepartures;
    public List<CargoDispatch> CargoDispatches => _state.CargoDispatches;
    public List<CargoDeliveryReceipt> CargoDeliveryReceipts => _state.CargoDeliveryReceipts;

    /// <summary>
    /// Ids join the planet id to a counter stored in _state. Each call advances the counter, so ids
    /// on one planet do not repeat while that counter only grows.
    /// </summary>
    private void EnqueueCargoDispatch(int owner, string planet, ResourceType resource, long grams, long credits) =>
        CargoDispatches.Add(new() { Id = $"{Definition.Id}:lander:{_state.NextCargoDispatch++}",
            Owner = owner, Planet = planet, Resource = resource, Grams = grams, Credits = credits });

    public void FinishCargoDeparture(CargoDeparture departure)
    {
        // Credit gifts skip lift-off, hold clearing and the away flag; they are only removed from
        // the list.
        if (!departure.IsCreditGift) { LiftOff(departure.Profile.Id); ClearHold(departure.Profile.Id); }
        if (!departure.IsCreditGift) SetAway(departure.Profile.Id, true);
        // Removal matches by Id, so every entry sharing that id goes.
        CargoDepartures.RemoveAll(d => d.Id == departure.Id);
    }

    public void AbortCargoDeparture(CargoDeparture departure)
    {
        // Credits are refunded only while the departure is still listed, so a departure that was
        // already finished or aborted is not paid back again. The checked addition throws on
        // overflow.
        if (departure.IsCreditGift && CargoDepartures.Any(d => d.Id == departure.Id)
            && GetPlayer(departure.Profile.Id) is { } player)
            player.Credits = checked(player.Credits + departure.CreditAmount);
        CargoDepartures.RemoveAll(d => d.Id == departure.Id);
    }

    public void ReceiveCargoClaim(CargoDeliveryClaim claim)
    {
        // Claims for other planets are ignored, and so is any claim whose id already has a
        // receipt, which makes repeated deliveries of one claim harmless.
        if (claim.Planet != Definition.Id
            || CargoDeliveryReceipts.Any(r => r.Claim.Id == claim.Id)) return;
        // Indexed by the resource type's byte value. Claim entries beyond the resource count are
        // ignored, as are entries the claim lacks.
        var accepted = new long[ResourceTypes.Count];
        for (int r = 0; r < Math.Min(claim.Grams.Length, accepted.Length); r++)
            if (claim.Grams[r] > 0) accepted[r] = ReceiveShipment(claim.Owner, (ResourceType)(byte)r, claim.Grams[r]);
        // A receipt is written only when something was accepted, so a claim that was wholly
        // refused can be received again later.
        if (accepted.Any(g => g > 0))
            CargoDeliveryReceipts.Add(new() { Claim = claim, Accepted = accepted });
    }

    /// <summary>True on a world in the faction starting zone, where civilian
    /// structures are refused.</summary>
    private bool InFactionWard =>
        (ManKind.Sim.Systems.StarSystems.ByPlanet(Definition.Id)?.Zone)
        == ManKind.Sim.Systems.GalaxyZone.FactionStart;

    /// <summary>A core structure that carries a city.</summary>
    private static bool IsCityCore(StructureState s) =>
        StructureCatalog.IsCore(s.Kind) && s.City != null;

    /// <summary>The lowest-id city core a player owns.</summary>
    public StructureState? CityCoreOf(int owner) => CityCoreIn(_structures.Values, owner);

    /// <summary>The lowest-id city core a player owns within a given structure view.</summary>
    private static StructureState? CityCoreIn(IEnumerable<StructureState> structures, int owner)
    {
        // A single scan keeps the lowest id seen, so the result does not depend on enumeration
        // order.
        StructureState? best = null;
        foreach (var s in structures)
            if (s.Owner == owner && IsCityCore(s) && (best == null || s.Id < best.Id)) best = s;
        return best;
    }

    /// <summary>Civilian kinds are refused inside the faction ward.</summary>
    private CommandResult CityPlacement(StructureKind kind) =>
        StructureCatalog.IsCivilian(kind) && InFactionWard ? CommandResult.CityWarded : CommandResult.Ok;
    /// <summary>A civilian's core: the city's own, or failing that the nearest core
    /// the owner has within the scout circle's reach.</summary>
    private (CommandResult, int) CivilianCore(int owner, ManKind.Sim.Numerics.Vec3d at)
    {
        // When the owner has a city, its core is the only candidate. A husked core gives
        // NotRunning, and a core beyond the circle gives OutOfRange even if another core is
        // nearer.
        StructureState? city = CityCoreOf(owner);
        if (city != null) return IsHusk(city) ? (CommandResult.NotRunning, 0)
            : Meters(Grid.CellCenter(city.Anchor), at) <= ScoutCircleMeters ? (CommandResult.Ok, city.Id)
            : (CommandResult.OutOfRange, 0);
        // With no city, the nearest core within ScoutCircleMeters is used; a result of 0 means
        // none was found.
        int core = NearestCore(owner, at, ScoutCircleMeters, false);
        return core == 0 ? (CommandResult.NoCoreInRange, 0) : (CommandResult.Ok, core);
    }

    /// <summary>Places a city on a core and raises its food reserve to what a full
    /// city needs for the core's storage capacity.</summary>
    private void FoundCity(StructureState core)
    {
        // A core that already has a city is left untouched, so calling this again changes nothing.
        if (core.City != null) return;
        core.City = CityState.Placed();
        // An unfinished core uses its catalog storage, while a finished one uses its current
        // capacity from CapacityOf.
        long capacity = core.BuildRemaining > 0
            ? StructureCatalog.Get(core.Kind).StorageGrams : CapacityOf(core.Id);
        // Max keeps any higher reserve that is already set.
        core.FoodReservePercent = Math.Max(core.FoodReservePercent,
            CityRules.FullCityReservePercent(capacity));
    }

    /// <summary>Removing the last civilian structure dissolves the city; its
    /// residents return to the owner's hold. The core itself stays.</summary>
    private void DissolveIfLast(int coreId)
    {
        if (!_structures.TryGetValue(coreId, out var c) || c.City == null) return;
        // Any civilian structure still tied to the core keeps the city alive.
        foreach (var s in _structures.Values)
            if (s.CoreId == coreId && StructureCatalog.IsCivilian(s.Kind)) return;
        // Residents go back only if the owner's player record exists; the city is cleared either
        // way.
        if (_players.TryGetValue(c.Owner, out var owner)) ReturnCity(owner, c);
        c.City = null;
        // The stall is reset because CityShift may have set InputsMissing on the core.
        c.Stall = StructureStatus.None;
    }

    /// <summary>One core's resident space and size limit from its running utility rooms,
    /// in a single pass over the given structures.</summary>
    private static (int Cap, int Limit) CityCaps(IEnumerable<StructureState> structures,
        int coreId, IReadOnlySet<int> running)
    {
        // Resident space counts every finished civilian structure under the core, but the officer
        // count includes only utility rooms that appear in the running set.
        int cap = 0, officers = 0;
        foreach (var s in structures)
        {
            if (s.CoreId != coreId || s.BuildRemaining > 0 || !StructureCatalog.IsCivilian(s.Kind)) continue;
            cap += StructureCatalog.ResidentSpace(s.Kind);
            if (StructureCatalog.Get(s.Kind).CityRole == CityRole.Utilities && running.Contains(s.Id)) officers++;
        }
        return (cap, CityRules.SizeLimit(officers));
    }

    /// <summary>Total resident space under one core, counting only finished
    /// civilian structures.</summary>
    private int ResidentSpaceOf(int coreId) => CityCaps(_structures.Values, coreId, NoneRunning).Cap;

    /// <summary>Every standing city with its resident space and running utility-room
    /// count, in one pass over the structures rather than a scan per core.</summary>
    private List<CityPlan> PlanCities(PowerState power)
    {
        // Built in a single pass over the structures, keyed by core id.
        var rooms = new Dictionary<int, (int Cap, int Officers)>();
        foreach (var s in _structures.Values)
        {
            if (!StructureCatalog.IsCivilian(s.Kind) || s.BuildRemaining > 0) continue;
            // The tuple is a value type, so changing r does nothing to the dictionary until it is
            // written back below.
            var r = rooms.GetValueOrDefault(s.CoreId);
            r.Cap += StructureCatalog.ResidentSpace(s.Kind);
            if (StructureCatalog.Get(s.Kind).CityRole == CityRole.Utilities && power.Running.Contains(s.Id)) r.Officers++;
            rooms[s.CoreId] = r;
        }
        var plans = new List<CityPlan>();
        // Only finished city cores are planned, in ascending id order. A core with no finished
        // civilians gets a zero cap and zero officers.
        foreach (var core in _structures.Values
            .Where(x => IsCityCore(x) && x.BuildRemaining == 0).OrderBy(x => x.Id))
        {
            var c = rooms.GetValueOrDefault(core.Id);
            plans.Add(new CityPlan(core, c.Cap, c.Officers));
        }
        return plans;
    }

    /// <summary>One city's feeding, morale, departure and growth pass for a shift.</summary>
    private void CityShift(CityPlan plan)
    {
        var core = plan.Core;
        CityState c = core.City!;
        // A city with no residents clears its stall and stops here, which also avoids dividing by
        // zero in the supply calculation.
        if (c.Residents == 0) { core.Stall = StructureStatus.None; return; }
        int people = c.Residents;
        // The indexer throws if the owner has no player record.
        PlayerState player = _players[core.Owner];
        var stock = core.StockGrams!;
        // The food reserve feeds residents at 15,000g a head; the rest go hungry this shift.
        int fed = (int)Math.Min(people, stock[FoodSlot] / 15000L);
        stock[FoodSlot] -= fed * 15000L;
        c.Supply = (int)((long)fed * 1000L / people);
        core.Stall = fed < people ? StructureStatus.InputsMissing : StructureStatus.None;
        // Morale chases the service level, rising at most 12 and falling at most 30 points a shift.
        int expected = 700 * c.Supply / 1000;
        c.Morale = c.Morale < expected ? Math.Min(expected, c.Morale + 12)
            : Math.Max(expected, c.Morale - 30);
        if (fed < people)
        {
            // Below 250 morale, an eighth of the unfed (rounded up) leave for the hold.
            if (c.Morale < 250)
            {
                // Rounds the unfed count over 8 upward: 3 unfed gives 1 leaving, and 9 unfed gives
                // 2.
                int leaving = (people - fed + 8 - 1) / 8;
                c.Residents -= leaving;
                player.Settlers = checked(player.Settlers + leaving);
            }
        }
        else
        {
            // Growth accrues residents * 4 * morale points, up to 2 residents a shift.
            c.GrowthCarry += (long)people * 4 * c.Morale;
            int grown = (int)Math.Min(c.GrowthCarry / 1000000L, 2L);
            c.GrowthCarry %= 1000000L;
            if (grown == 0) return;
            // Growth fills room up to plan.Cap, not the size limit. The surplus goes to the hold
            // only up to free housing, and any rest is dropped.
            int added = Math.Min(grown, Math.Max(0, plan.Cap - c.Residents));
            c.Residents += added;
            if (grown > added) player.Settlers += Math.Min(grown - added, FreeHousing(core.Owner));
        }
    }

    /// <summary>Move settlers between a city and the hold. Inward needs enough
    /// settlers and nearby hold crew, and room in the city; outward needs free
    /// housing.</summary>
    public CommandResult MoveSettlers(int owner, int structureId, int count)
    {
        // Any id that is not a city core gives UnknownStructure, even when the structure exists.
        if (!_structures.TryGetValue(structureId, out var s) || !IsCityCore(s)) return CommandResult.UnknownStructure;
        var city = s.City!; if (s.Owner != owner) return CommandResult.NotOwner;
        if (!_players.TryGetValue(owner, out var p)) return CommandResult.UnknownPlayer;
        // A count of zero, or an unfinished core, is refused; the sign of count picks the
        // direction.
        if (count == 0 || s.BuildRemaining > 0) return CommandResult.InvalidArgument;
        if (count > 0)
        {
            // The sum is done in long so that a large count or settler total cannot overflow int.
            if ((long)p.Settlers + HoldCrewNear(p, Grid.CellCenter(s.Anchor)) < count) return CommandResult.NotEnoughSettlers;
            (int cap, int limit) = CityCaps(_structures.Values, s.Id, PowerByGroup().Running);
            if ((long)city.Residents + count > Math.Min(cap, limit)) return CommandResult.HousingFull;
            SpendCrew(p, count);
            city.Residents += count;
        }
        else
        {
            // Negating in long keeps int.MinValue from overflowing.
            long outward = -(long)count;
            if (outward > city.Residents) return CommandResult.InvalidArgument;
            if (outward > FreeHousing(owner)) return CommandResult.HousingFull;
            city.Residents -= (int)outward; p.Settlers += (int)outward;
        }
        return CommandResult.Ok;
    }

    /// <summary>The residents who would lose their place if this structure's
    /// resident space went away.</summary>
    private int DisplacedBy(StructureState s)
    {
        int space = StructureCatalog.ResidentSpace(s.Kind);
        if (space == 0 || s.BuildRemaining > 0
            || !_structures.TryGetValue(s.CoreId, out var core) || core.City == null) return 0;
        // Example: with 12 residents, 15 resident space, and this structure giving 5 of it, 12 -
        // (15 - 5) = 2 residents are displaced.
        return Math.Max(0, core.City.Residents - (ResidentSpaceOf(core.Id) - space));
    }

    /// <summary>Whether a dismantle would displace settlers with nowhere
    /// to go.</summary>
    private bool CityDismantleRefuses(StructureState s) =>
        IsCityCore(s)
            ? s.City!.Residents > Math.Max(0, FreeHousing(s.Owner) - (s.BuildRemaining == 0 ? StructureCatalog.Get(s.Kind).Housing : 0))
            : DisplacedBy(s) > FreeHousing(s.Owner);

    /// <summary>A lost city's residents come back into the hold, whole.</summary>
    private static void ReturnCity(PlayerState p, StructureState s)
    {
        var city = s.City; if (city == null) return;
        // The checked addition throws rather than wrapping if the settler count would overflow.
        p.Settlers = checked(p.Settlers + city.Residents);
        city.Residents = 0;
    }

    /// <summary>Drops city data from a non-core and clamps a restored city's values.</summary>
    private static void RestoreCity(StructureState s)
    {
        // Only cores keep city data. Values are then clamped into range: morale and supply to 0 to
        // 1000, growth carry to just below the one-million step, income carry to 0 to 999, and day
        // credits up to the day cap.
        if (!StructureCatalog.IsCore(s.Kind)) { s.City = null; return; }
        CityState? city = s.City; if (city == null) return;
        city.Residents = Math.Max(0, city.Residents);
        city.Morale = Math.Clamp(city.Morale, 0, 1000);
        city.Supply = Math.Clamp(city.Supply, 0, 1000);
        city.GrowthCarry = Math.Clamp(city.GrowthCarry, 0L, 999999L);
        city.IncomeCarry = Math.Clamp(city.IncomeCarry, 0L, 999L);
        city.DayCredits = Math.Clamp(city.DayCredits, 0L, CityRules.DayCap());
    }

    /// <summary>Each owner keeps one city, the lowest-id core that still has civilian
    /// structures; its residents are capped at its standing resident space, and
    /// everyone else returns to the hold.</summary>
    private void EnforceCities()
    {
        var carrying = new HashSet<int>(); // owners whose city is already kept
        // The list is built before any city is cleared, and cores are visited in ascending id
        // order, so each owner keeps their lowest-id core that still has civilians.
        foreach (var core in _structures.Values.Where(IsCityCore).OrderBy(x => x.Id).ToList())
        {
            var player = _players.GetValueOrDefault(core.Owner);
            var city = core.City!;
            // The civilian check runs before carrying.Add, so a core with no civilians never
            // claims the owner's one kept city.
            if (!_structures.Values.Any(x => x.CoreId == core.Id && StructureCatalog.IsCivilian(x.Kind))
                || !carrying.Add(core.Owner))
            { if (player != null) ReturnCity(player, core); core.City = null; core.Stall = StructureStatus.None; continue; }
            // A kept core that is unfinished holds no residents; otherwise residents are capped at
            // the resident space, and the excess returns to the hold.
            int keep = core.BuildRemaining > 0 ? 0 : Math.Min(city.Residents, ResidentSpaceOf(core.Id));
            if (player != null) player.Settlers = checked(player.Settlers + city.Residents - keep);
            city.Residents = keep;
        }
    }

    /// <summary>The city-tab reading for one owner.</summary>
    public CityReadout? ReadCity(int owner, Overview? overview = null)
    {
        // With an overview, only the owner's structures and the overview's power state are used;
        // without one, the live structures and freshly computed power are used.
        IEnumerable<StructureState> structures = overview == null ? _structures.Values : overview.StructuresOf(owner);
        var core = CityCoreIn(structures, owner);
        if (core?.City is not CityState city) return null;
        (int cap, int cap1) = CityCaps(structures, core.Id, overview?.Power.Running ?? PowerByGroup().Running);
        // Reports the room as the smaller of the two caps, then both caps separately. Expected
        // morale and the food need are derived the same way as in CityShift, at 15,000g per
        // resident.
        return new CityReadout(core.Id, city.Residents, Math.Min(cap, cap1), city.Morale,
            700 * city.Supply / 1000, city.Supply,
            core.StockGrams?[FoodSlot] ?? 0,
            city.Residents * 15000L,
            cap, cap1);
    }

    /// <summary>
    /// The store is created on first access; until then _combat stays null, so CombatLive and
    /// Queued can read without creating it.
    /// </summary>
    public ManKind.Sim.Combat.CombatStore Combat => _combat ??= new ManKind.Sim.Combat.CombatStore();
    private ManKind.Sim.Combat.CombatStore? _combat;
    public bool CombatLive => _combat is { } c && (c.Raids.Count > 0 || c.Scouts.Count > 0 || c.Shells.Count > 0 || AttackLive);
    /// <summary>Queue an accepted damage instance for deterministic settlement.</summary>
    internal void QueueDamage(in DamageEvent e)
    {
        // Damage of zero or less is dropped.
        if (e.Hp <= 0) return;
        var store = Combat;
        store.Pending.Add(e);
        // The slot is part of the key only for docked targets; other targets use slot 0, so their
        // hits merge per target.
        var key = (e.Target, e.Id, e.Target == DamageTarget.Docked ? e.Slot : 0);
        // A running total lets Queued read pending damage without scanning the list.
        store.PendingSum[key] = store.PendingSum.GetValueOrDefault(key) + e.Hp;
    }

    /// <summary>Damage already queued against a target.</summary>
    internal long Queued(DamageTarget target, int id) =>
        _combat?.PendingSum.GetValueOrDefault((target, id, 0)) ?? 0;

    /// <summary>End-of-pass settlement of all queued damage, with husk and loss notices.</summary>
    public IReadOnlyList<ManKind.Sim.Combat.SettledDamage> SettleDamage()
    {
        var c = _combat;
        // With nothing pending, a shared empty array is returned.
        if (c?.Pending is not { Count: > 0 }) return Array.Empty<ManKind.Sim.Combat.SettledDamage>();
        // Total the hits per target in sorted order; the first hit's source is kept.
        var work = new SortedDictionary<(DamageTarget, int, int), (long Total, int Source, byte Kind)>();
        foreach (var e in c.Pending)
        {
            // Damage from a player source is counted as a fault and dropped when player combat is
            // off; a source owner of zero always passes.
            if (e.SourceOwner != 0 && !System.PlayerCombatAllowed) { c.Faults++; continue; }
            var key = (e.Target, e.Id, e.Target == DamageTarget.Docked ? e.Slot : 0);
            (long Total, int Source, byte Kind) cur = work.GetValueOrDefault(key, (0L, e.SourceOwner, e.SourceKind));
            work[key] = (cur.Total + e.Hp, cur.Source, cur.Kind);
        }
        // The queue and the sums are cleared before any damage is applied, so nothing carries over
        // into the next pass.
        c.Pending.Clear();
        c.PendingSum.Clear();
        var feed = new List<ManKind.Sim.Combat.SettledDamage>(work.Count);
        foreach (var ((t, id, slot), (total, source, kind)) in work)
        {
            // Owner, prior disabled state and location are read before ApplyDamage, so notices use
            // the values from before the damage.
            int owner = OwnerOf(t, id);
            bool previousBuild = t == DamageTarget.Structure && _structures.TryGetValue(id, out var stateBefore)
                && IsDisabled(stateBefore);
            var (cell, code) = Where(t, id);
            // Totals are clamped to int.MaxValue before being applied and reported.
            var result = ApplyDamage(new DamageEvent(t, id, slot, (int)Math.Min(int.MaxValue, total), source, kind));
            feed.Add(new ManKind.Sim.Combat.SettledDamage(SimSeconds, t, id, slot,
                (int)Math.Min(int.MaxValue, total), result, owner));
            c.Record(feed[^1]);
            // A husk notice is sent only when the structure was not already disabled before this
            // pass.
            if (result == DamageResult.Husked && !previousBuild)
            {
                Notify(c, owner, new(CombatNoticeCode.StructureHusked, SimSeconds, id, code, cell, 0));
                PendingHusked.Add(new HuskRecord(SimSeconds, id,
                    (StructureKind)(byte)code, owner));
                // The husk list is kept within 4096 entries by CombatStore.Bound.
                ManKind.Sim.Combat.CombatStore.Bound(PendingHusked, 4096);
            }
            else if (result == DamageResult.Destroyed)
                Notify(c, owner, new(CombatNoticeCode.VehicleDestroyed, SimSeconds, id, code, cell, 0));
        }
        return feed;
    }
}
