using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

/// <summary>What a producible unit is: the truck, or the Military option of the unit factory.</summary>
#if UNUSED_DUPLICATE
public enum UnitKind : byte { Truck, Tank, Siege, RocketTrooper }
#endif

/// <summary>Vehicle size classes for bay/parking fit (workshop=ground, assembly=lander).</summary>
#if UNUSED_DUPLICATE
public enum VehicleSize : byte { Ground, Lander, Ship }
#endif

/// <summary>Stats for a producible unit kind.</summary>
public sealed record UnitSpec
{
    /// <summary>
    /// Kind and Name are required members, so any object initializer that omits them fails to
    /// compile.
    /// </summary>
    public required UnitKind Kind { get; init; }
    public required string Name { get; init; }
    public bool IsMilitary { get; init; }
    /// <summary>
    /// Speed is in metres per second.
    /// </summary>
    public double SpeedMetersPerSecond { get; init; }
    public long CostCredits { get; init; }
    /// <summary>
    /// Defaults to an empty array so that callers can loop over it without a null check. Record
    /// equality compares this array by reference, not by its contents.
    /// </summary>
    public ResourceAmount[] CostResources { get; init; } = Array.Empty<ResourceAmount>();
    public int CrewSettlers { get; init; }
    public int BuildSeconds { get; init; }
    public TechId Tech { get; init; }

    /// <summary>Shipyard purchase price.</summary>
    public long ShipyardPrice { get; init; }

    /// <summary>Lading mass in grams (trucks).</summary>
    public long LoadGrams { get; init; }

    /// <summary>Detection range for nearby enemy vehicles.</summary>
    public double RadarMeters { get; init; } = 60;

    /// <summary>Size class for bay fit (workshop=ground, assembly=lander, ship=side yard).</summary>
    public VehicleSize Size { get; init; } = VehicleSize.Ground;

    /// <summary>Hull hit points.</summary>
    public int Hp { get; init; }

    /// <summary>Armament; null when the unit is unarmed.</summary>
    public ManKind.Sim.Combat.WeaponSpec? Weapon { get; init; }
}
