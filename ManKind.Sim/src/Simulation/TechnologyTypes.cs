/*
 * Declares byte-backed enums for technologies, structure kinds, processing recipes and unit kinds.
 * Values are implicit and sequential, so each member's number is its position, and reordering
 * changes any stored or transmitted value.
 */
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

/// <summary>Technologies in dependency order.</summary>
public enum TechId : byte
{
    None,
    SurfaceEngineering,
    SensorMast,
    HeavyGenerator,
    LargeDepot,
    VehicleBay,
    FrontierEngineering,
    FissionReactor,
    DeepExtractor,
    GasSkimming,
    HeavyLander,
    GatePermit,
    VoidEngineering,
    BoreRig,
    Strongroom,
    FarGatePermit,
    Habitat,
    AssemblyPlant,
    CommandCore,
    SentryTurret,
    FieldBattery,
    Civics,
}

public enum StructureKind : byte
{
    /// <summary>
    /// OutpostCore is zero, so a default StructureKind reads as OutpostCore rather than as an empty
    /// value.
    /// </summary>
    OutpostCore,
    Extractor,
    Depot,
    Generator,
    ResearchLab,
    VehicleWorkshop,
    SensorMast,
    HeavyGenerator,
    LargeDepot,
    VehicleBay,
    FissionReactor,
    DeepExtractor,
    BoreRig,
    Strongroom,
    ProcessingPlant,
    Habitat,
    AssemblyPlant,
    CommandCore,
    SentryTurret,
    FieldBattery,
    City,
    CityHousing,
    CityServices,
}

public enum Recipe : byte
{
    /// <summary>
    /// Concrete and Polymer are 0 and 1 here but 15 and 16 in ResourceType, so a cast between the
    /// two enums does not carry the meaning over.
    /// </summary>
    Concrete,
    Polymer,
}

public enum UnitKind : byte
{
    Generic,
    GroundBuilder,
    RoverScout,
    GroundHauler,
    Lander,
    HeavyLander,
    GunRover,
}
