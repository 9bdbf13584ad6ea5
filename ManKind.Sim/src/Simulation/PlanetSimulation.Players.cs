using System.Collections.Immutable;
using ManKind.Sim.Grid;
using ManKind.Sim.Navigation;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;

namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    public UnitStore Units { get; } = new();

    public SimRules Rules { get; } = new();

    /// <summary>Per-player research completions since last broadcast: (playerId, tech).</summary>
    public List<(int PlayerId, TechId Tech)> PendingUnlocks { get; } = new();

    /// <summary>Per-player £ deltas from unit/charter payments since last broadcast: (playerId, credits).</summary>
    public List<(int PlayerId, long Credits)> PendingPayments { get; } = new();

    /// <summary>Per-player resource grams that arrived from another planet: (player, account, resource, grams).</summary>
    public List<(int PlayerId, string Account, ResourceType Resource, long Grams)> PendingShipments { get; } = new();

    /// <summary>Structures removed since the last broadcast.</summary>
    public List<int> PendingRemovals { get; } = new();

    private readonly Dictionary<int, PlayerState> _players = new();
    private readonly Dictionary<int, StructureState> _structures = new();
    private readonly Dictionary<int, List<CellId>> _structureCells = new();

    /// <summary>Per-player Haven marks since last query-result broadcast: (player, placed mark, Haven time in ms).</summary>
    public List<(int PlayerId, HavenMark Mark, long AtUnixMs)> PendingHavenMarks { get; } = new();

    /// <summary>Per-player tech completions with their true Haven times (ms), for result records.</summary>
    public List<(int PlayerId, TechId Tech, long AtUnixMs)> PendingUnlockTimes { get; } = new();

    /// <summary>Husked structures' ids.</summary>
    private readonly SortedSet<int> _husks = new();

    /// <summary>Cores husked since last broadcast, with their provenance; consumed by BuildResultRecords.</summary>
    public List<HuskRecord> PendingHusked { get; } = new();

    /// <summary>Cores exploded since last broadcast, with provenance; consumed by BuildResultRecords.</summary>
    public List<HuskRecord> PendingExploded { get; } = new();

    /// <summary>Fleet owners whose docked-bay view changed since last broadcast.</summary>
    public HashSet<int> PendingDockChanges { get; } = new();

    public UnitPlanner Planner { get; } = new();

    /// <summary>Plans that changed since last broadcast, by owner.</summary>
    public HashSet<int> PlansChanged { get; } = new();

    /// <summary>Plans that ended (Done/Aborted) since last broadcast.</summary>
    private readonly List<UnitPlan> _endedPlans = new();

    /// <summary>Recorded closing details since last save.</summary>
    public List<PlanAct> PendingPlanActs { get; } = new();

    private readonly Dictionary<int, HashSet<int>> _friends = new();
    public HashSet<int> PendingLinkChanges { get; } = new();

    /// <summary>Ships halted until they finish a departure flight.</summary>
    private readonly HashSet<int> _departingShips = new();

    public int HousingOf(int owner) => _structures.Values
        .Where(s => s.Owner == owner && s.BuildRemaining == 0).Sum(s => StructureCatalog.Get(s.Kind).Housing);
    public int FreeHousing(int owner) => _players.TryGetValue(owner, out var p) ? Math.Max(0, HousingOf(owner) - p.Settlers) : 0;

    /// <summary>Settlers bound as crew: structures, units, haul and lander routes, and rails.</summary>
    public int CrewsOf(int owner)
    {
        int crews = 0;
        foreach (var structure in _structures.Values.Where(s => s.Owner == owner)) crews += StructureCrews(structure);
        for (int i = 0; i < Units.Count; i++)
            if (Units.Owner[i] == owner && Units.Kind[i] != (byte)UnitKind.Generic)
                crews += UnitCatalog.Get((UnitKind)Units.Kind[i]).CrewSettlers;
        crews += _state.Routes.Count(r => r.Owner == owner) * UnitCatalog.Get(UnitKind.GroundHauler).CrewSettlers;
        crews += _state.LanderRoutes.Where(r => r.Owner == owner).Sum(r => LanderRouteCrew(r));
        crews += RailCrews(owner);
        return crews;
    }

    /// <summary>Crew a structure keeps assigned while operating; none while it stands by.</summary>
    public static int AssignedOperatingCrew(StructureState s) =>
        StructureCatalog.CanStandby(s.Kind) && s.Standby ? 0 : StructureCatalog.Get(s.Kind).CrewSettlers;

    private static int StructureCrews(StructureState s)
    {
        int crew = AssignedOperatingCrew(s);
        if (s.Queue is not null) crew += s.Queue.Sum(k => UnitCatalog.Get(k).CrewSettlers);
        if (s.Docked is not null) crew += s.Docked.Sum(d => UnitCatalog.Get(d.Kind).CrewSettlers);
        return crew;
    }

    /// <summary>Settlers in the hold of an idle ship landed within 150 m of the given point.</summary>
    private int HoldCrewNear(PlayerState p, Vec3d at) =>
        ShipIdle(p) && p.ShipLanded is CellId landed && Meters(Grid.CellCenter(landed), at) <= 150 ? p.Cargo.Settlers : 0;

    /// <summary>Takes crew from the settler pool first, the rest from the ship's hold.</summary>
    private static void SpendCrew(PlayerState p, int crew)
    {
        // The settler pool pays first, and only the rest comes out of the hold; the hold count can
        // go negative if the caller has not checked HoldCrewNear. Example: crew 5, pool 3 gives
        // pool 0 and hold minus 2.
        int fromPool = Math.Min(crew, p.Settlers);
        p.Settlers -= fromPool;
        p.Cargo.Settlers -= crew - fromPool;
    }

    /// <summary>New housing takes in settlers from the owner's idle, landed ship.</summary>
    private void HousingFinished(StructureState s)
    {
        TutorialStructureFinished(s);
        int housing = StructureCatalog.Get(s.Kind).Housing;
        // Only a finished housing structure takes settlers in, and only from a ship that is landed
        // and idle; a player away with no hull has no ship to unload.
        if (housing == 0 || !_players.TryGetValue(s.Owner, out var player) ||
            (player.ShipHull == 0 && player.Away) || !player.ShipLanded.HasValue || !ShipIdle(player))
            return;
        // Moves the fewest of hold settlers, the new building's housing and the owner's free
        // housing. Example: hold 10, housing 6, free 4 moves 4.
        int moved = Math.Min(player.Cargo.Settlers, Math.Min(housing, FreeHousing(s.Owner)));
        player.Cargo.Settlers -= moved;
        player.Settlers += moved;
    }

    /// <summary>Summoned surveys (research Q2.1); a settle request references these ids until claimed.</summary>
    private readonly Dictionary<int, PlanetSurvey> _surveys = new();
    /// <summary>Discovered sources; extraction references this record, never terrain coordinates.</summary>
    private readonly Dictionary<(int Owner, byte Resource, int Richness), SurveySource> _surveySources = new();
    private readonly Dictionary<int, IReadOnlyList<byte>> _surveyValues = new();
    private readonly Queue<int> _surveyValueOrder = new();
    private readonly Dictionary<int, int> _tutorialSurveyCursor = new();

    private PlanetSimulation(PlanetDefinition definition, PlanetTerrain terrain, PlanetSnapshot state)
    {
        Definition = definition;
        Terrain = terrain;
        _state = state;
        _state.ResourceLayout = terrain.ResourceLayout;
        _economyClockSimSeconds = state.SimSeconds;
        _havenPlanet = FactionCatalog.HomeWorldIndex(definition.Id);
        Occupancy = new OccupancyMap(terrain.Grid);
        Validator = new PlacementValidator(terrain, Occupancy);
        Nav = new NavGraph(terrain.Grid, i =>
            terrain.IsWalkable(CellId.FromIndex(i, terrain.Grid.N)) &&
            Occupancy.OwnerOf(CellId.FromIndex(i, terrain.Grid.N)) == 0);
        Units.Now = () => _state.SimSeconds;
        Movement = new MovementSystem(Nav, Units);
    }

    private double Meters(Vec3d a, Vec3d b) => (a - b).Length * Grid.Radius;

    public PlayerState AddPlayer(int id, string name, long credits, int settlers) // §5.1
    {
        var player = new PlayerState { Id = id, Name = name, Credits = credits, Settlers = settlers, LastVisitSimSeconds = SimSeconds };
        _players[id] = player;
        _state.Players.Add(player);
        return player;
    }

    public PlayerState? GetPlayer(int id) => _players.GetValueOrDefault(id);
    public StructureState? GetStructure(int id) => _structures.GetValueOrDefault(id); // observer, tests

    /// <summary>Cells a structure occupies (anchor + East + South + SE).</summary>
    public IReadOnlyList<CellId> CellsOf(int structureId) => _structureCells[structureId]; // observer, tests

    /// <summary>Lands the player here, merging their profile into this planet's player state.</summary>
    public PlayerState Arrive(PlayerProfile profile)
    {
        var player = GetPlayer(profile.Id) ?? AddPlayer(profile.Id, profile.Name, 0, 0);
        // Cargo and gift totals are kept only when the profile comes back from this same planet
        // under the cargo visit id this player already holds; any other arrival counts as a new
        // visit.
        bool sameVisit = player.CargoVisitEstablished
                         && profile.Location == Definition.Id
                         && player.CargoVisitId == profile.CargoVisitId; // D1.5
        // On the same visit the larger gift total is kept, so a profile that is behind the
        // planet's own count cannot lower it; on a new visit the profile's total is taken as it
        // stands.
        long carriedGift = sameVisit
            ? Math.Max(player.GiftCreditsReceived, profile.GiftCreditsReceived)
            : profile.GiftCreditsReceived;
        player.Name = profile.Name;
        // A new visit always takes the profile's balance; on the same visit only a revision at
        // least as new as the planet's may replace it, so an older profile cannot roll credits
        // back.
        if (!sameVisit || profile.CreditRevision >= player.CreditRevision)
            player.SetCreditBalance(profile.Credits, profile.CreditRevision, profile.GiftCreditsReceived); // D1.4
        player.ApplyGiftCredits(carriedGift);                      // D2.1/D2.2: gifts are idempotent
        player.Techs |= profile.Techs;
        if (profile.Introduction > player.TutorialIntroduction) player.TutorialIntroduction = profile.Introduction;
        player.TutorialAchievements |= profile.TutorialAchievements; // D3.5
        // This flag only ever turns on; once a ship hull exists here or the profile reports
        // migrated ships, the profile's cargo no longer overwrites the planet's.
        player.ShipMigrationKnown |= profile.ShipsMigrated || player.ShipHull > 0; // D4.9
        // A profile's cargo is copied in only at the start of a new visit and only before
        // migration, so goods already on this planet are not counted twice.
        if (!sameVisit && !player.ShipMigrationKnown)
            player.Cargo = profile.Cargo.Clone();
        player.CargoVisitId = profile.CargoVisitId; // D1.6
        player.CargoVisitEstablished = true;
        // The departing halt is cleared only while migration is unknown; a migrated player keeps
        // any halt set by their ship's own departure.
        if (!player.ShipMigrationKnown) SetShipDeparting(player.Id, false); // clear only known old halt
        // With no hull here, a player whose ships migrated or who is based on another world has no
        // landed or flying ship on this surface, and the version bump makes observers redraw
        // surface ships.
        if (player.ShipHull == 0 && (profile.ShipsMigrated || profile.Location != Definition.Id))
        {
            player.ShipLanded = null;
            player.ShipFlight = null;
            if (profile.ShipsMigrated) player.Cargo = new ShipCargo(); // departed home hull's goods
            SurfaceShipsVersion++;
        }
        // Research the late arrival already knew (PLANETS_PLAN §5.3): their target likewise ended.
        if (player.ResearchTarget != TechId.None &&
            (TechCatalog.Knows(player.Techs, player.ResearchTarget) || Withholds(player.ResearchTarget)))
            player.ResearchTarget = TechId.None;
        player.LastVisitSimSeconds = SimSeconds;
        SetAway(player.Id, false);
        // The mark and its settings ride between the worlds (PLANETS_PLAN §6.5).
        SetHavenState(player.Id, profile.Haven, profile.HavenGate, HavenNowUnixMs);
        return player;
    }

    public void SetAway(int playerId, bool away)
    {
        var player = GetPlayer(playerId);
        // A visitor may open this planet moments before their ship lands; presence changes during that
        // flight must wake the rendezvous classifier rather than leaving an idle ship to rediscover her.
        if (player is not null)
        {
            if (player.Away != away && player.ShipFlight is not null) SurfaceShipsVersion++;
            player.Away = away;
        }
    }

    public void MarkVisited(int playerId) // §3.5
    {
        var player = GetPlayer(playerId);
        if (player is not null) player.LastVisitSimSeconds = SimSeconds;
    }

    public CommandResult Dismantle(int owner, int structureId) // §4.2: salvage 50%
    {
        if (!_players.TryGetValue(owner, out var player)) return CommandResult.UnknownPlayer;
        if (!_structures.TryGetValue(structureId, out var structure)) return CommandResult.UnknownStructure;
        if (structure.Owner != owner) return CommandResult.NotOwner;
        // A core cannot go while anything else still belongs to it.
        if (StructureCatalog.IsCore(structure.Kind) &&
            _structures.Values.Any(x => x.CoreId == structure.Id && x.Id != structure.Id))
            return CommandResult.InvalidArgument;
        if (structure.Docked is { Count: > 0 }) return CommandResult.BayOccupied;
        if (CityDismantleRefuses(structure)) return CommandResult.HousingFull;

        // The displaced count is read before any removal, while the structure still counts toward
        // its city.
        int displaced = DisplacedBy(structure);
        var def = StructureCatalog.Get(structure.Kind);
        // Socket contents and the city share must be settled while the structure and its cells
        // still exist, so every refund step comes before RemoveStructure.
        DeliverOnDismantle(structure);                  // PLANETS_PLAN §3.3: what was in the sockets comes home
        // An unfinished frame returns its full cost; a husk or a structure under husk repair
        // returns nothing; anything else returns half. Example: cost 300 gives 150. Integer
        // division rounds down.
        player.Credits += structure.BuildRemaining > 0 ? def.CostCredits : IsHusk(structure) || structure.HuskRepair ? 0 : def.CostCredits * 50 / 100;
        RefundUnrestored(structure, toProfile: true);
        // Only crew assigned while operating returns to the pool, so a structure on standby gives
        // back nothing here.
        player.Settlers += AssignedOperatingCrew(structure); // §4.2: only assigned crew rejoins the pool
        if (displaced > 0)
        {
            // The core is looked up by CoreId; this assumes the core still exists whenever
            // displaced is above zero.
            _structures[structure.CoreId].City!.Residents -= displaced;
            player.Settlers += displaced;
        }
        ReturnCity(player, structure);                  // §4.5: its share of what the town built
        // Queued units are refunded: their credits and their crew.
        if (structure.Queue is not null) foreach (var k in structure.Queue)
        { player.Credits += UnitCatalog.Get(k).CostCredits; player.Settlers += UnitCatalog.Get(k).CrewSettlers; }
        RemoveStructure(structure);
        // This runs after removal so the civilian just dismantled no longer counts when
        // DissolveIfLast checks the core.
        if (StructureCatalog.IsCivilian(structure.Kind)) DissolveIfLast(structure.CoreId);
        return CommandResult.Ok;
    }

    private void RemoveStructure(StructureState s)
    {
        // A link cannot point at nothing: recall and unload first (PLANETS_PLAN D3.3).
        foreach (var r in _state.LanderRoutes.Where(r => r.Core == s.Id).ToList())
            EndLanderRoute(r, s.Anchor);
        foreach (var r in _state.Routes.Where(r => r.FromCore == s.Id || r.ToCore == s.Id).ToList())
            EndRoute(r, r.FromCore == s.Id ? r.ToCore : r.FromCore);
        var cells = _structureCells[s.Id];
        _structures.Remove(s.Id);
        _structureCells.Remove(s.Id);
        _state.Structures.Remove(s);
        // Cells are read before the structure's dictionary entry goes, then freed in occupancy and
        // navigation.
        Occupancy.Release(cells);
        Nav.Invalidate(cells);                 // removal only opens paths
        PendingRemovals.Add(s.Id);
        PendingLinkChanges.Remove(s.Id);
        _husks.Remove(s.Id);
        Orphan(s);                             // §3.2: gone — its ground needs planning again
    }

    /// <summary>30 s of handling plus the hauler's drive there and back.</summary>
    public int RoundTripSeconds(int fromCore, int toCore)
    {
        double meters = Meters(Grid.CellCenter(_structures[fromCore].Anchor), Grid.CellCenter(_structures[toCore].Anchor));
        // The distance is driven twice, there and back, and rounded up to whole seconds on top of
        // 30 s of handling. Example: 900 m at 10 m/s gives 30 + 180 = 210 s.
        return 30 + (int)Math.Ceiling(2 * meters / UnitCatalog.Get(UnitKind.GroundHauler).SpeedMetersPerSecond);
    }

    public (CommandResult Result, int RouteId) StartRoute(int owner, int haulerUnitId, int fromCore, int toCore, ResourceType resource)
    {
        int hi = Units.IndexOf(haulerUnitId);
        if (hi < 0 || Units.Owner[hi] != owner || Units.Kind[hi] != (byte)UnitKind.GroundHauler) return (CommandResult.InvalidArgument, 0);
        if (fromCore == toCore || (byte)resource >= ResourceTypes.Count || Loaded(hi) || Damaged(hi)) return (CommandResult.InvalidArgument, 0);
        foreach (var c in new[] { fromCore, toCore })
            if (!_structures.TryGetValue(c, out var cs) || !StructureCatalog.IsCore(cs.Kind) || cs.Owner != owner) return (CommandResult.NotOwner, 0);
        if (IsHusk(_structures[toCore])) return (CommandResult.InvalidArgument, 0); // nobody dumps at a wreck
        if (Meters(Units.Position[hi], Grid.CellCenter(_structures[fromCore].Anchor)) > ChaseMeters) return (CommandResult.OutOfRange, 0);
        // The town must be reachable before the hauler is committed (PLANETS_PLAN D3.2 #7 — "hauler unreachable").
        var dest = FreeCellsNear(_structures[toCore].Anchor, 1).FirstOrDefault(_structures[toCore].Anchor);
        // Reachability is tested from the hauler's current cell to the destination region before
        // the route is created, so a failure here leaves the hauler and the route list untouched.
        if (Nav.FindRegionPath(Grid.CellOf(Units.Position[hi]), dest) is null) return (CommandResult.OutOfRange, 0);
        var r = new HaulRouteState
        {
            Id = _state.NextRouteId++, Owner = owner, FromCore = fromCore, ToCore = toCore, Resource = resource,
            RoundTripSeconds = RoundTripSeconds(fromCore, toCore) // §4.4: the drive is stated, not modelled
        };
        _state.Routes.Add(r);
        // The hauler is taken out of movement once it is committed; EndRoute spawns a new vehicle
        // when the route ends.
        Movement.Remove(haulerUnitId);
        return (CommandResult.Ok, r.Id);
    }

    /// <summary>Recall: ends the route and puts the hauler back at its home core.</summary>
    public CommandResult RecallHauler(int owner, int routeId)
    {
        var r = _state.Routes.FirstOrDefault(x => x.Id == routeId);
        if (r is null) return CommandResult.UnknownStructure;
        if (r.Owner != owner) return CommandResult.NotOwner;
        EndRoute(r, r.FromCore);
        return CommandResult.Ok;
    }

    /// <summary>The system this world belongs to (§11; System 1 is Haven-only).</summary>
    public StarSystemDef System => StarSystems.ByPlanet(Definition.Id) ?? StarSystems.Haven;

    /// <summary>Zone gate (§8.3.1): whether this world's system allows the tech.</summary>
    public bool ZoneAllows(TechId tech) => StarSystems.ByPlanet(Definition.Id)?.Allows(tech) ?? true;
    public bool Withholds(TechId tech) => CityRules.Withholds(StarSystems.ByPlanet(Definition.Id), tech);

    public (CommandResult Result, int RouteId) StartLanderRoute(
        int owner, int landerUnitId, int coreId, LanderMode mode, ResourceType resource, string destination = "", int destinationCore = 0)
    {
        int li = Units.IndexOf(landerUnitId);
        if (li < 0 || Units.Owner[li] != owner || !UnitCatalog.IsLander((UnitKind)Units.Kind[li])) return (CommandResult.InvalidArgument, 0);
        if (!_structures.TryGetValue(coreId, out var core) || !StructureCatalog.IsCore(core.Kind) || core.Owner != owner)
            return (CommandResult.NotOwner, 0);
        if ((byte)resource >= ResourceTypes.Count || Loaded(li) || Damaged(li)) return (CommandResult.InvalidArgument, 0);
        if (mode is not LanderMode.Export and not LanderMode.Ship) return (CommandResult.InvalidArgument, 0);
        if (Meters(Units.Position[li], Grid.CellCenter(core.Anchor)) > ChaseMeters) return (CommandResult.OutOfRange, 0);
        if (mode == LanderMode.Export && !System.Trades(resource)) return (CommandResult.NotTraded, 0);
        // Destination checked now (PLANETS_PLAN §5.3): here, another finished, intact core of the owner;
        // elsewhere, another world of this system with no core named.
        if (mode == LanderMode.Ship && destination == Definition.Id ? !CanLandAt(owner, coreId, destinationCore) :
            mode == LanderMode.Ship && (!CanShipTo(destination) || destinationCore != 0)) return (CommandResult.OutOfRange, 0);

        // Export runs carry no destination, so any values the caller passed are cleared before
        // they are stored.
        if (mode == LanderMode.Export) { destination = ""; destinationCore = 0; }
        EndWaitingRouteOf(landerUnitId);                // the job starts now; an old wait is finished (PLANETS_PLAN D3.1)
        var r = new LanderRouteState
        {
            Id = _state.NextRouteId++, Owner = owner, Core = coreId, Kind = (UnitKind)Units.Kind[li],
            Mode = mode, Resource = resource, Destination = destination, DestinationCore = destinationCore,
            RunsUntil = mode == LanderMode.Export ? SimSeconds + Rules.ExportSeconds : 0
        };
        _state.LanderRoutes.Add(r);
        Movement.Remove(landerUnitId);                  // under the player's hands from here (§3.1)
        return (CommandResult.Ok, r.Id);
    }

    /// <summary>Any world of this system but this one (§8.2).</summary>
    private bool CanShipTo(string destination) => destination != Definition.Id &&
                                                  System.PlanetIds.Contains(destination);
    private bool CanLandAt(int owner, int fromCore, int toCore) =>
        toCore != fromCore && _structures.TryGetValue(toCore, out var core) && core.Owner == owner &&
        StructureCatalog.IsCore(core.Kind) && core.BuildRemaining == 0 && !IsHusk(core);

    public CommandResult RecallLander(int owner, int routeId)
    {
        var r = _state.LanderRoutes.FirstOrDefault(x => x.Id == routeId);
        if (r is null) return CommandResult.UnknownStructure;
        if (r.Owner != owner) return CommandResult.NotOwner;
        // The route's core is looked up directly; RemoveStructure ends a core's lander routes
        // before the core goes, so the core exists here.
        EndLanderRoute(r, _structures[r.Core].Anchor);
        return CommandResult.Ok;
    }

    private void EndLanderRoute(LanderRouteState r, CellId at)
    {
        _state.LanderRoutes.Remove(r);
        // An idle lander is not spawned again when its route ends.
        if (!r.Idle) SpawnVehicle(r.Owner, r.Kind, at);
    }

    /// <summary>Stores arriving goods in the owner's finished, intact cores, the receiving core first,
    /// up to their room; returns the grams taken.</summary>
    public long ReceiveShipment(int owner, ResourceType resource, long grams)
    {
        long remaining = grams;
        int first = GetPlayer(owner)?.ReceivingCore ?? 0;
        // The receiving core comes first and the rest follow in ascending id, so the same state
        // always fills cores in the same order; unfinished cores and husks take nothing.
        foreach (var s in _structures.Values.Where(x => x.Owner == owner && StructureCatalog.IsCore(x.Kind) && x.BuildRemaining == 0 && !IsHusk(x))
                                             .OrderBy(x => x.Id == first ? 0 : 1).ThenBy(x => x.Id))
        {
            long take = Math.Min(FreeGramsFor(s.Id, resource), remaining);
            s.StockGrams[(int)resource] += take;
            remaining -= take;
            // Stops once everything is stored; whatever no core had room for is not stored, and
            // only the grams taken are returned.
            if (remaining == 0) break;
        }
        // The tutorial mark is set only when at least one gram was stored.
        if (grams - remaining > 0) MarkStarterTutorial(owner, StarterTutorialAchievement.LanderDelivered); // D4.6
        return grams - remaining;
    }

    /// <summary>Ends a haul route and spawns the hauler at the given core.</summary>
    private void EndRoute(HaulRouteState r, int atCore)
    {
        _state.Routes.Remove(r);
        // With the core gone, the hauler spawns at a deterministic fallback cell (PLANETS_PLAN D3.5).
        CellId home;
        if (_structures.TryGetValue(atCore, out var city))
            home = city.Anchor;
        else
            home = Grid.CellOf(Grid.CellCenter(_structures.Values.FirstOrDefault()?.Anchor ?? default));
        SpawnVehicle(r.Owner, UnitKind.GroundHauler, home);
    }

    /// <summary>Folds one player's state back into their profile: credits, techs, cargo, their
    /// structure counts and stock on a home world, and their Haven mark and gate settings (PLANETS_PLAN §6.5).</summary>
    public void WriteBack(int playerId, PlayerProfile profile, Overview? overview = null) // PLANETS_PLAN §11.7
    {
        var p = GetPlayer(playerId);
        if (p is null) return;
        profile.SetCreditBalance(p.Credits, p.CreditRevision, p.GiftCreditsReceived); // D1.4
        profile.Techs |= p.Techs;
        ReadStarterTutorial(playerId, overview); // starter §27.2 evidence, read-only
        profile.TutorialAchievements |= p.TutorialAchievements; // D3.5
        // Cargo goes back to the profile only before any ship migration, the counterpart of the
        // copy in Arrive.
        if (!profile.ShipsMigrated && p.ShipHull == 0 && !p.ShipMigrationKnown) profile.Cargo = p.Cargo.Clone();
        profile.CargoVisitId = p.CargoVisitId;                  // D1.6
        // Structure counts and stock are written only on a home world; other planets leave these
        // profile entries unchanged.
        if (_havenPlanet >= 0)
        {
            int count = 0;
            long stock = 0;

            // When an overview is given, its structure list is used in place of this planet's live
            // structures.
            if (overview is not null)
            {
                var structs = overview.StructuresOf(playerId);
                for (int i = 0; i < structs.Count; i++) Add(structs[i]);
            }
            else foreach (var s in _structures.Values) if (s.Owner == playerId) Add(s);

            profile.HavenStructureCounts[_havenPlanet] = count;
            profile.HavenStockGrams[_havenPlanet] = stock;

            void Add(StructureState s)
            {
                // Every owned structure counts, including husks and unfinished frames; only the
                // stock is filtered.
                count++;
                // Landed stock only — §2.2: wrecks store nothing and an unfinished frame is not Haven's record.
                if (!IsHusk(s) && s.BuildRemaining == 0 && s.StockGrams is { } held)
                {
                    int area = StructureCatalog.Get(s.Kind).FootprintCells;
                    // Each stock value is scaled by 1000 and divided by the footprint area, with
                    // the long multiplication done first. Example: stock 5 on a 4-cell structure
                    // adds 1250.
                    for (int k = 0; k < held.Length; k++) stock += held[k] * 1000L / area;
                }
            }
        }
        profile.Haven = p.HavenRecord;
        profile.HavenGate = p.HavenGate;
    }
}
