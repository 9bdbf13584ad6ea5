using ManKind.Sim.Combat;
using ManKind.Sim.Placement;

namespace ManKind.Sim.Simulation;

/// <summary>A structure's purchase terms and occupied footprint (structures.kdl).</summary>
public sealed record StructureSpec
{
    /// <summary>
    /// Every initializer must set Kind, Name and Footprint. Members without a default below are
    /// left at zero, false or null.
    /// </summary>
    public required StructureKind Kind { get; init; }
    public required string Name { get; init; }
    public required FootprintSpec Footprint { get; init; }
    /// <summary>Cells the footprint covers.</summary>
    public int FootprintCells => Footprint.Width * Footprint.Depth;
    /// <summary>What a site of this structure is bid at and bought upon — the refurbishment fee floor (§9.5).</summary>
    public long CostCredits { get; init; }
    /// <summary>What constructing it draws out of the site's city stock, per §7.9.4. Husk repair is priced in these materials as well as in credits.</summary>
    public ResourceAmount[] CostResources { get; init; } = Array.Empty<ResourceAmount>();
    public int CrewSettlers { get; init; }
    public int PowerProduced { get; init; }
    public int PowerUsed { get; init; }
    public long StorageGrams { get; init; }
    public long ExtractionGramsPerSecondAtFullIncidence { get; init; }
    public TechId Tech { get; init; }
    public bool ShipCanBuild { get; init; }
    /// <summary>
    /// A structure with no build time given takes 60 seconds, not zero.
    /// </summary>
    public int BuildSeconds { get; init; } = 60;
    public double RadarMeters { get; init; }
    /// <summary>A mineral processor (§6).</summary>
    public bool Processes { get; init; }
    public int MaxPerCore { get; init; }
    /// <summary>Persons this structure sustains, summed over the city's completed structures against its resident population (structures.kdl).</summary>
    public int Housing { get; init; }
    public bool Grows { get; init; }
    public int ParkingSlots { get; init; }
    /// <summary>
    /// Defaults to VehicleSize.Ground when unset.
    /// </summary>
    public VehicleSize MaxVehicleSize { get; init; } = VehicleSize.Ground;
    public int BuildRate { get; init; }
    public VehicleSize BuildsSize { get; init; }
    public double PadRadiusMeters { get; init; }
    public int PadCapacity { get; init; }
    /// <summary>Structure hit points.</summary>
    public int Hp { get; init; }
    /// <summary>Null for a structure that cannot return fire — structures.kdl: no <c>attack</c> row for it.</summary>
    public WeaponSpec? Weapon { get; init; }
    public CityRole CityRole { get; init; }
    public int ResidentCap { get; init; }
    public int CityCovers { get; init; }
    public bool Retired { get; init; }
}
