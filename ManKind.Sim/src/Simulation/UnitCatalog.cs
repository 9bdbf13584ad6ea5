/*
 * Holds one UnitSpec per UnitKind, indexed by the kind's integer value, together with hauler and
 * lander constants. Get indexes the table directly, while IsMilitary, IsBuildable and
 * CargoCapacity first compare the kind against the table length and return false or zero for kinds
 * past the end. Hauler cargo comes from HaulerLoadGrams rather than from its spec row, which sets
 * no LoadGrams. Landers carry their own LoadGrams: 30 t for the Lander and 80 t for the Heavy
 * Lander.
 */
namespace ManKind.Sim.Simulation;

using ManKind.Sim.Combat;
using ManKind.Sim.Terrain;

/// <summary>Data-driven static unit specifications.</summary>
public static class UnitCatalog
{
    /// <summary>
    /// Rows must follow UnitKind order because Get uses the kind's value as the index. The Gun
    /// Rover is the only row with a Weapon and the only one without a ShipyardPrice.
    /// </summary>
    public static readonly UnitSpec[] All =
    {
        new() { Kind = UnitKind.Generic, Name = "Test unit", SpeedMetersPerSecond = 6.0, Hp = 100 },
        new()
        {
            Kind = UnitKind.GroundBuilder,
            Name = "Ground Builder",
            SpeedMetersPerSecond = 5.0,
            CostCredits = 250,
            CrewSettlers = 2,
            BuildSeconds = 300,
            ShipyardPrice = 900,
            Hp = 350,
            CostResources = [ResourceAmount.Tons(ResourceType.Iron, 12), ResourceAmount.Tons(ResourceType.Copper, 4)],
        },
        new()
        {
            Kind = UnitKind.RoverScout,
            Name = "Rover Scout",
            SpeedMetersPerSecond = 12.0,
            RadarMeters = 250,
            CostCredits = 150,
            CrewSettlers = 1,
            BuildSeconds = 200,
            ShipyardPrice = 500,
            Hp = 150,
            CostResources = [ResourceAmount.Tons(ResourceType.Iron, 6)],
        },
        new()
        {
            Kind = UnitKind.GroundHauler,
            Name = "Ground Hauler",
            SpeedMetersPerSecond = 7.0,
            CostCredits = 200,
            CrewSettlers = 1,
            BuildSeconds = 240,
            ShipyardPrice = 700,
            Hp = 250,
            CostResources = [ResourceAmount.Tons(ResourceType.Iron, 10)],
        },
        new()
        {
            Kind = UnitKind.Lander,
            Name = "Lander",
            Size = VehicleSize.Lander,
            SpeedMetersPerSecond = 8.0,
            CostCredits = 400,
            CrewSettlers = 2,
            BuildSeconds = 300,
            ShipyardPrice = 2500,
            Hp = 450,
            Tech = TechId.AssemblyPlant,
            LoadGrams = 30_000_000,
            CostResources = [ResourceAmount.Tons(ResourceType.Iron, 15), ResourceAmount.Tons(ResourceType.Titanium, 6), ResourceAmount.Tons(ResourceType.Polymer, 4)],
        },
        new()
        {
            Kind = UnitKind.HeavyLander,
            Name = "Heavy Lander",
            Size = VehicleSize.Lander,
            SpeedMetersPerSecond = 7.0,
            CostCredits = 1200,
            CrewSettlers = 3,
            BuildSeconds = 480,
            ShipyardPrice = 4000,
            Hp = 900,
            Tech = TechId.HeavyLander,
            LoadGrams = 80_000_000,
            CostResources = [ResourceAmount.Tons(ResourceType.Iron, 20), ResourceAmount.Tons(ResourceType.Iridium, 10), ResourceAmount.Tons(ResourceType.Titanium, 10)],
        },
        new()
        {
            Kind = UnitKind.GunRover,
            Name = "Gun Rover",
            IsMilitary = true,
            SpeedMetersPerSecond = 8.0,
            RadarMeters = 100,
            CostCredits = 320,
            CrewSettlers = 3,
            BuildSeconds = 270,
            Hp = 500,
            Tech = TechId.SentryTurret,
            CostResources = [ResourceAmount.Tons(ResourceType.Iron, 10), ResourceAmount.Tons(ResourceType.Titanium, 4)],
            Weapon = new(
                WeaponTargets.Ground,
                MinMeters: 0,
                MaxMeters: 120,
                Damage: 14,
                IntervalSeconds: 2,
                ShellSpeed: 120),
        },
    };

    /// <summary>
    /// There is no range check here, so a kind past the end of the table throws; the other helpers
    /// check the length first.
    /// </summary>
    public static UnitSpec Get(UnitKind kind) => All[(int)kind];

    /// <summary>
    /// Among the rows shown, only the Gun Rover sets IsMilitary. Kinds past the table return false
    /// instead of throwing.
    /// </summary>
    public static bool IsMilitary(UnitKind kind) => (int)kind < All.Length && Get(kind).IsMilitary;

    /// <summary>
    /// Every in-range kind except Generic counts as buildable. This test does not look at Tech, so
    /// research-gated units such as the Lander still pass it.
    /// </summary>
    public static bool IsBuildable(UnitKind kind) => (int)kind < All.Length && kind != UnitKind.Generic;

    /// <summary>Cargo capacity for a cargo-bearing unit; 0 for units without a bin.</summary>
    public static long CargoCapacity(UnitKind k) =>
        k == UnitKind.GroundHauler ? HaulerLoadGrams : (int)k < All.Length ? Get(k).LoadGrams : 0;

    /// <summary>
    /// Decides by kind, not by the Size field, although both kinds listed here also set Size to
    /// Lander.
    /// </summary>
    public static bool IsLander(UnitKind k) => k is UnitKind.Lander or UnitKind.HeavyLander;

    /// <summary>
    /// A round trip is 600 seconds, which is ten minutes.
    /// </summary>
    public const int LanderRoundTripSeconds = 600;

    /// <summary>A hauler's crane bin.</summary>
    public const long HaulerLoadGrams = 20_000_000;

    /// <summary>Seconds to lift a load onto a hauler or off again.</summary>
    public const int HaulerHandlingSeconds = 30;
}
