namespace ManKind.Sim.Simulation;

using System.Collections.Immutable;
using ManKind.Sim.Terrain;

public sealed partial class PlanetSimulation
{
  /// <summary>A planet's whole simulated economy at one moment, named for what it holds:
  /// power groups, per-core economy, structures, and how much of each reserve is already spoken for.
  /// A caller asking about a core, a player or a kind of structure reads it back without another pass.</summary>
  public sealed class Overview
  {
    /// <summary>
    /// Collections are stored as passed, not copied; the caller must not change them after handing
    /// them over.
    /// </summary>
    internal Overview(
      PlanetSimulation.PowerState power,
      List<PlanetSimulation.CoreEconomy> cores,
      HashSet<int> powered,
      HashSet<int> fullCores,
      HashSet<int> foodOnlyCores,
      Dictionary<int, int> constructionCrews,
      Dictionary<int, int> repairCrews,
      Dictionary<int, List<StructureState>> structures,
      Dictionary<int, List<PlanetSimulation.CoreEconomy>> coresByOwner,
      Dictionary<int, List<PlanetSimulation.GroupPower>> groups,
      Dictionary<int, List<int>> units,
      Dictionary<int, List<HaulRouteState>> routes,
      Dictionary<int, List<LanderRouteState>> landers,
      IReadOnlyDictionary<int, long> reserved)
    {
      Power = power;
      Cores = cores;
      Powered = powered;
      FullCores = fullCores;
      FoodOnlyCores = foodOnlyCores;
      ConstructionCrews = constructionCrews;
      RepairCrews = repairCrews;
      // The per-owner maps stay private so callers only reach them through the lookups below,
      // which never return null.
      _structures = structures;
      _cores = coresByOwner;
      _groups = groups;
      _units = units;
      _routes = routes;
      _landers = landers;
      Reserved = reserved;
    }

    public PlanetSimulation.PowerState Power { get; }
    public IReadOnlyList<PlanetSimulation.CoreEconomy> Cores { get; }
    /// <summary>
    /// Exposed through read-only interfaces, though they are the caller's mutable sets underneath.
    /// </summary>
    public IReadOnlySet<int> Powered { get; }
    public IReadOnlySet<int> FullCores { get; }
    public IReadOnlySet<int> FoodOnlyCores { get; }

    /// <summary>Whether the given core's storage counts as full for the given mined resource,
    /// judged against this moment's full and food-only cores.</summary>
    public bool StorageFullFor(int coreId, ResourceType? mining) =>
      PlanetSimulation.StorageFullFor(coreId, mining, FullCores, FoodOnlyCores);

    /// <summary>
    /// Reserve amounts held back, by key; not copied from the caller.
    /// </summary>
    public IReadOnlyDictionary<int, long> Reserved { get; }
    /// <summary>
    /// Crew counts keyed by int id, held as passed.
    /// </summary>
    public IReadOnlyDictionary<int, int> ConstructionCrews { get; }
    public IReadOnlyDictionary<int, int> RepairCrews { get; }

    private readonly Dictionary<int, List<StructureState>> _structures;
    private readonly Dictionary<int, List<PlanetSimulation.CoreEconomy>> _cores;
    private readonly Dictionary<int, List<PlanetSimulation.GroupPower>> _groups;
    private readonly Dictionary<int, List<int>> _units;
    private readonly Dictionary<int, List<HaulRouteState>> _routes;
    private readonly Dictionary<int, List<LanderRouteState>> _landers;

    /// <summary>
    /// Shared empty lists returned for owners with no entry, so a miss allocates nothing and yields
    /// an empty list rather than null.
    /// </summary>
    private static readonly IReadOnlyList<StructureState> NoStructures = [];
    private static readonly IReadOnlyList<PlanetSimulation.CoreEconomy> NoCores = [];
    private static readonly IReadOnlyList<PlanetSimulation.GroupPower> NoGroups = [];
    private static readonly IReadOnlyList<int> NoUnits = [];
    private static readonly IReadOnlyList<HaulRouteState> NoRoutes = [];
    private static readonly IReadOnlyList<LanderRouteState> NoLanders = [];

    /// <summary>Every building <c>owner</c> holds, in state order.</summary>
    public IReadOnlyList<StructureState> StructuresOf(int owner) =>
      _structures.TryGetValue(owner, out var all) ? all : NoStructures;

    /// <summary>Every city core <c>owner</c> claims, in state order.</summary>
    public IReadOnlyList<PlanetSimulation.CoreEconomy> CoresOf(int owner) =>
      _cores.TryGetValue(owner, out var all) ? all : NoCores;

    /// <summary>Every powered group whose core <c>owner</c> commands.</summary>
    public IReadOnlyList<PlanetSimulation.GroupPower> GroupsOf(int owner) =>
      _groups.TryGetValue(owner, out var all) ? all : NoGroups;

    /// <summary>Every ground vehicle <c>owner</c>'s structures host, in state order.</summary>
    public IReadOnlyList<int> UnitsOf(int owner) =>
      _units.TryGetValue(owner, out var all) ? all : NoUnits;

    /// <summary>Every haul route <c>owner</c> advances, in state order.</summary>
    public IReadOnlyList<HaulRouteState> RoutesOf(int owner) =>
      _routes.TryGetValue(owner, out var all) ? all : NoRoutes;

    /// <summary>Every lander route <c>owner</c> deploys, in state order.</summary>
    public IReadOnlyList<LanderRouteState> LandersOf(int owner) =>
      _landers.TryGetValue(owner, out var all) ? all : NoLanders;
  }
}
