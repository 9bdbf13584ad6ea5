/*
 * Defines the whole-planet save shape for JSON: version, clocks, id counters, cargo and ship
 * records, surveys, players, structures, units, routes, lander routes, resource layout and plans.
 * Most lists start empty, while the ship receipt lists and Plans start null and are dropped from
 * the output while null.
 */
using System.Text.Json.Serialization;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

public sealed class PlanetSnapshot
{
    /// <summary>
    /// A new snapshot is stamped with this value through the Version initializer. A deserialized
    /// one keeps the Version its JSON carried, because the setter runs after the initializer.
    /// </summary>
    public const int CurrentVersion = 4;

    public int Version { get; set; } = CurrentVersion;
    public string PlanetId { get; set; } = "";
    public long SimSeconds { get; set; }
    public long EconomyClockUnixMs { get; set; }
    /// <summary>
    /// The id counters start at 1, not 0, in every fresh snapshot.
    /// </summary>
    public int NextStructureId { get; set; } = 1;
    public int NextUnitId { get; set; } = 1;
    public int NextRouteId { get; set; } = 1;
    public long NextCargoDispatch { get; set; } = 1;
    public List<CargoDeparture> CargoDepartures { get; set; } = new();
    public List<CargoDispatch> CargoDispatches { get; set; } = new();

    public List<CargoDeliveryReceipt> CargoDeliveryReceipts { get; set; } = new();
    public List<PlanetSurveyState> Surveys { get; set; } = new();
    /// <summary>
    /// There is no initializer here, so this list, ShipArrivals and Plans stay null until they are
    /// assigned; readers must expect null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<PlanetShipReceipt> ShipDepartures { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<PlanetShipReceipt> ShipArrivals { get; set; }

    public List<PlayerState> Players { get; set; } = new();
    public List<StructureState> Structures { get; set; } = new();
    public List<UnitState> Units { get; set; } = new();
    public List<HaulRouteState> Routes { get; set; } = new();
    public List<LanderRouteState> LanderRoutes { get; set; } = new();
    public PrivateResourceLayout ResourceLayout { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<UnitPlanState> Plans { get; set; }
}
