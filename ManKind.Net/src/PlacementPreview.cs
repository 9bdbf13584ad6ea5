using ManKind.Sim.Navigation;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Net;

/// <summary>
/// The client's copy of the host's placement rules, so the placement ghost shows the answer the host will give.
/// The host still re-checks every order itself.
/// </summary>
public sealed class PlacementPreview
{
    public const int TintWallBudget = 128;

    private readonly PlayerView _view;
    private readonly int _playerId;
    private readonly PlanetTerrain _terrain;
    private readonly PlacementValidator _validator;
    private readonly Sim.Grid.PlanetGrid _grid;
    private readonly KnownResourceMap _resourceKnowledge;
    private readonly RemoteStructure[] _structures;

    /// <summary>Core centres, with each core's id.</summary>
    private readonly (Sim.Numerics.Vec3d At, int Id)[] _cores;

    /// <summary>The player's cores that have burnt down to husks.</summary>
    private readonly HashSet<int> _huskCores;
    private readonly Sim.Numerics.Vec3d[] _builders;
    private readonly Sim.Numerics.Vec3d? _ship;
    private readonly HashSet<Sim.Grid.CellId> _vehicleCells;
    private readonly StarSystemDef _system;

    /// <summary>The terrain's scarce deposits, resolved once (see <see cref="WithinScarceShare"/>).</summary>
    private readonly Deposit[] _scarce;

    /// <summary>
    /// Caches per deposit whether the player's share is already used up; the structure list is
    /// fixed for this preview's life, so the answer never goes stale.
    /// </summary>
    private readonly Dictionary<Deposit, bool> _shareFull = new();
    private readonly int _wallBudget;

    private static readonly int ScarceShare = new SimRules().ScarceDepositShare;

    public PlacementPreview(PlayerView view, IEnumerable<RemoteStructure> structures,
        IEnumerable<(int Owner, UnitKind Kind, Sim.Numerics.Vec3d At, bool Walks)> units,
        string planetId, int playerId, PlanetTerrain terrain, PlacementValidator validator,
        int wallBudget = int.MaxValue, KnownResourceMap resourceKnowledge = null)
    {
        _wallBudget = wallBudget;
        _resourceKnowledge = resourceKnowledge;
        _view = view;
        _playerId = playerId;
        _terrain = terrain;
        _validator = validator;
        var grid = _grid = terrain.Grid;
        _structures = structures.ToArray();
        // Husk cores stay in this list so a city's burnt core yields NotRunning rather than
        // OutOfRange.
        _cores = _structures.Where(s => s.Owner == playerId && StructureCatalog.IsCore(s.Kind))
            .Select(s => (grid.CellCenter(s.Anchor), s.Id)).ToArray();
        _huskCores = _structures.Where(s => s.Owner == playerId && s.Husk && StructureCatalog.IsCore(s.Kind))
            .Select(s => s.Id).ToHashSet();
        var snapshot = units.ToArray();
        _builders = snapshot.Where(u => u.Owner == playerId && u.Kind == UnitKind.GroundBuilder).Select(u => u.At).ToArray();

        // Cells held by units on the ground: a footprint must not bury or wall them in
        _vehicleCells = snapshot.Where(u => u.Walks).Select(u => grid.CellOf(u.At)).ToHashSet();
        // A moving ship counts as absent, so it neither builds nor lends its cargo or crew.
        _ship = view.ShipMoving ? null : view.ShipLanded is { } cell ? grid.CellCenter(cell) : null;
        _system = planetId is not null ? StarSystems.ByPlanet(planetId) : null;
        _scarce = terrain.Deposits.Where(d => ResourceTypes.IsScarce(d.Resource)).ToArray();
    }

    /// <summary>Builds a preview from the client's current state.</summary>
    public static PlacementPreview Of(PlanetClient client, int playerId, PlanetTerrain terrain, PlacementValidator validator, int wallBudget = int.MaxValue) =>
        new(client.View, client.Structures.Values,
            client.Units.Values.Select(u => (u.Owner, u.Kind, client.PositionOf(u), client.Counts(u))),
            client.Welcome?.PlanetId, playerId, terrain, validator, wallBudget,
            // The surveyed map answers only where a survey is required or a layout is known; otherwise the terrain does
            !(!client.ResourceSurveyRequired && client.ResourceKnowledge.LayoutId.Length == 0) ? client.ResourceKnowledge : null);

    /// <summary>
    /// Positions are unit-sphere vectors, so scaling by the planet radius gives chord distance in
    /// metres.
    /// </summary>
    private double Meters(Sim.Numerics.Vec3d a, Sim.Numerics.Vec3d b) => (a - b).Length * _grid.Radius;

    /// <summary>
    /// The mean incidence of a resource over the cells: from the surveyed map when there is one (zero where it is not
    /// surveyed), otherwise from the terrain itself.
    /// </summary>
    private int Incidence(IReadOnlyList<Sim.Grid.CellId> cells, ResourceType resource)
    {
        if (_resourceKnowledge is null) return MiningFootprint.Incidence(_terrain, cells, resource);
        // An empty footprint or one with any unsurveyed cell reads as zero, never as the terrain's
        // value.
        if (cells.Count == 0 || !_resourceKnowledge.IsSurveyed(cells)) return 0;
        var amounts = cells.Sum(cell => _resourceKnowledge.Incidence(cell, resource));
        // Rounds the mean up, so any surveyed trace counts as present: amounts 5 over 3 cells
        // gives (5 + 2) / 3 = 2, not 1.
        return (int)((amounts + cells.Count - 1) / cells.Count);
    }

    /// <summary>0 when the order would succeed now; otherwise the same error the host would return.</summary>
    public CommandResult Check(StructureKind kind, Sim.Grid.CellId anchor, int rotation, PlacementResult ground)
    {
        if (!StructureCatalog.IsValid(kind) || StructureCatalog.Get(kind).Retired) return CommandResult.InvalidArgument;
        // Keeps only the low two bits, so any rotation, negative ones included, maps to a quarter
        // turn 0 to 3.
        rotation &= 3;
        var spec = StructureCatalog.Get(kind);
        var view = _view;

        if (!TechCatalog.Knows(view.Techs, spec.Tech) || _system?.Allows(spec.Tech) == false) return CommandResult.TechLocked;
        // Civilian buildings are not allowed in the faction ward
        if (_system is { Zone: GalaxyZone.FactionStart } && StructureCatalog.IsCivilian(kind)) return CommandResult.CityWarded;
        if (_system?.Id == StarSystems.Haven.Id && view.Haven is { } cover && cover.Live)
        {
            if (cover.Graduated) return CommandResult.Graduated;
            // Zero end time means no cover deadline is set.
            if (cover.EndOfCoverUnixMs > 0 && cover.NowUnixMs >= cover.EndOfCoverUnixMs) return CommandResult.NoPermit;
        }

        if (view.Credits < spec.CostCredits) return CommandResult.NotEnoughCredits;
        // An early settlers test that counts ship cargo wherever the ship is landed; the
        // distance-aware test after the builder check is the stricter one.
        if (view.Settlers + (_ship.HasValue ? view.Cargo.Settlers : 0) < spec.CrewSettlers) return CommandResult.NotEnoughSettlers;
        if (ground != PlacementResult.Ok) return CommandResult.InvalidPlacement;

        // One footprint computation feeds every footprint question below
        List<Sim.Grid.CellId> footprint = null;
        // Built lazily so checks that return earlier never compute the footprint.
        List<Sim.Grid.CellId> Footprint() => footprint ??= _validator.FootprintCells(anchor, spec.Footprint, rotation);
        // A unit may neither stand in the footprint nor be walled in by it
        if (_vehicleCells.Count > 0)
        {
            if (Footprint().Any(_vehicleCells.Contains)) return CommandResult.VehicleInTheWay;
            // Only free walkable cells count as open ground; the wall budget bounds the flood
            // search, and a null split means no enclosure was found.
            var split = GroundSplit.Of(_grid, c => _terrain.IsWalkable(c) && _validator.IsFree(c), Footprint(), _wallBudget);
            if (split is not null && _vehicleCells.Any(split.WalledIn)) return CommandResult.VehicleInTheWay;
        }
        if (_resourceKnowledge is not null && !_resourceKnowledge.IsSurveyed(Footprint())) return CommandResult.Unsurveyed;
        if (spec.ExtractionGramsPerSecondAtFullIncidence > 0
            && (_resourceKnowledge is not null
                ? _resourceKnowledge.Survey(Footprint(), kind).Count == 0
                : !MiningFootprint.HasDeposit(_terrain, Footprint()))) return CommandResult.NoDeposit;
        // A scarce deposit takes only a limited number of the player's structures
        if (_scarce.Length > 0 && !WithinScarceShare(Footprint())) return CommandResult.DepositShareFull;
        // On Haven, an extractor over titanium is refused once the player already has the shared
        // limit of titanium extractors.
        if (_system?.Id == StarSystems.Haven.Id && kind == StructureKind.Extractor
            && Incidence(Footprint(), ResourceType.Titanium) > 0
            && _structures.Count(s => s.Owner == _playerId && s.Kind == StructureKind.Extractor
                && Incidence(_validator.FootprintCells(s.Anchor, StructureCatalog.Get(s.Kind).Footprint, s.Rotation), ResourceType.Titanium) > 0)
                >= new SimRules().HavenTitaniumShare)
            return CommandResult.DepositShareFull;

        var at = _grid.CellCenter(anchor);
        // The landed ship builds only for kinds it is allowed to build, within 150 m of the
        // anchor's centre; otherwise a builder must be within 60 m.
        if (!(spec.ShipCanBuild && _ship is { } sv && Meters(sv, at) <= 150)
            && !_builders.Any(b => Meters(b, at) <= 60)) return CommandResult.NoBuilderInRange;
        // Settlers aboard count only when the landed ship is within 150 m, matching the ship's
        // build range.
        var aboard = _ship is { } near && Meters(near, at) <= 150 ? view.Cargo.Settlers : 0;
        if (view.Settlers + aboard < spec.CrewSettlers) return CommandResult.NotEnoughSettlers;

        if (StructureCatalog.IsCore(kind))
        {
            // A core with no resource cost needs no nearby stock and succeeds here, skipping the
            // core-link checks below.
            if (spec.CostResources.Length == 0) return CommandResult.Ok;
            var shipNear = _ship is { } landed && Meters(landed, at) <= 150;
            // Every own core within 120 m pools its stock, together with the ship's cargo if it is
            // near; each resource must be covered by the sum.
            var inRange = _cores.Where(c => Meters(c.At, at) <= 120).Select(c => c.Id).ToHashSet();
            // Only cores listed in both the structures and the view contribute; a core missing
            // from either adds nothing.
            var pools = view.Cores.Where(c => inRange.Contains(c.Id)).Select(c => c.StockGrams).ToList();
            if (shipNear) pools.Add(view.Cargo.Grams);
            return spec.CostResources.All(c => pools.Sum(g => g[(int)c.Resource]) >= c.Grams) ? CommandResult.Ok : CommandResult.NotEnoughResources;
        }

        // A civilian building goes to the city's own core, which must stand and be in range
        CityView city;
        int core;
        if (StructureCatalog.IsCivilian(kind) && (city = view.City) is not null)
        {
            var link = _cores.FirstOrDefault(c => c.Id == city.Id);
            if (_huskCores.Contains(city.Id)) return CommandResult.NotRunning;
            // An Id of 0 means the city's core was not among the player's cores, so FirstOrDefault
            // returned the default entry.
            if (link.Id == 0 || Meters(link.At, at) > 120) return CommandResult.OutOfRange;
            core = link.Id;
        }
        else
        {
            // Picks the nearest standing core in range, ties broken by the lower id so every
            // client and the host choose the same one; 0 when none.
            core = _cores.Where(c => !_huskCores.Contains(c.Id) && Meters(c.At, at) <= 120)
                .OrderBy(c => Meters(c.At, at)).ThenBy(c => c.Id).Select(c => c.Id).FirstOrDefault();
        }
        if (core == 0) return CommandResult.NoCoreInRange;
        // Counts structures of this kind linked to the chosen core from any owner, up to the
        // per-core cap.
        if (spec.MaxPerCore > 0 && _structures.Count(s => s.Kind == kind && s.StockLink == core) >= spec.MaxPerCore) return CommandResult.LinkFull;
        // The building is paid from its core's stock
        if (spec.CostResources.Length > 0)
        {
            var stock = view.Cores.FirstOrDefault(c => c.Id == core)?.StockGrams;
            // A core missing from the view is treated as having no stock.
            if (stock is null || spec.CostResources.Any(c => stock[(int)c.Resource] < c.Grams))
                return CommandResult.NotEnoughResources;
        }
        return CommandResult.Ok;
    }

    private bool Touches(Deposit d, IReadOnlyList<Sim.Grid.CellId> cells)
    {
        foreach (var cell in cells)
            if (d.IncidenceAt(_grid.CellCenter(cell)) > 0) return true;
        return false;
    }

    private bool WithinScarceShare(IReadOnlyList<Sim.Grid.CellId> cells)
    {
        foreach (var d in _scarce)
        {
            if (!Touches(d, cells)) continue;
            // Counting the player's structures on a deposit recomputes every footprint, so it runs
            // once per deposit and is reused across later checks.
            if (!_shareFull.TryGetValue(d, out var full))
                _shareFull[d] = full = _structures.Count(s => s.Owner == _playerId && StructureCatalog.IsValid(s.Kind)
                    && Touches(d, _validator.FootprintCells(s.Anchor, StructureCatalog.Get(s.Kind).Footprint, s.Rotation))) >= ScarceShare;
            if (full) return false;
        }
        return true;
    }
}
