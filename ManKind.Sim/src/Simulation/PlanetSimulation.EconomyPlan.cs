namespace ManKind.Sim.Simulation;

using System.Collections.Immutable;
using ManKind.Sim.Terrain;

public sealed partial class PlanetSimulation
{
  /// <summary>The per-core economy of a planet's city core: how its store fills and how far it may run.</summary>
  public sealed partial record CoreEconomy : IEquatable<PlanetSimulation.CoreEconomy>;

  /// <summary>
  /// One tick of building-powered planning: the cores, the research, the factories, the
  /// construction projects, the repairs, the garages, the routes and the plants, habitats and
  /// cities, next to the set of power groups that ran.
  /// </summary>
  private sealed class EconomyPlan
  {
    /// <summary>
    /// Every field starts as null and must be assigned before the plan is read; the null-forgiving
    /// initialisers silence the compiler only.
    /// </summary>
    public List<CoreEconomy> Cores = null!;
    /// <summary>
    /// The same cores as the list, keyed by core id for direct lookup.
    /// </summary>
    public Dictionary<int, CoreEconomy> CoreById = null!;
    /// <summary>
    /// Each research entry pairs the player's state with the core it draws on.
    /// </summary>
    public List<(PlayerState Storage, int CoreId)> Research = null!;
    public List<StructureState> Factories = null!;
    /// <summary>
    /// Construction and repairs each carry the core that pays for the building.
    /// </summary>
    public List<(StructureState Building, int CoreId)> Construction = null!;
    public List<(StructureState Building, int CoreId)> Repairs = null!;
    public List<StructureState> Garages = null!;
    public List<HaulRouteState> Routes = null!;
    public List<LanderRouteState> Landers = null!;
    public List<PlayerState> Settled = null!;
    public List<ShiftPlan> Plants = null!;
    public List<ShiftPlan> Habitats = null!;
    public List<CityPlan> Cities = null!;
    /// <summary>
    /// The power groups that ran this tick; read-only so the plan cannot change it.
    /// </summary>
    public IReadOnlySet<int> Running = null!;
  }
}
