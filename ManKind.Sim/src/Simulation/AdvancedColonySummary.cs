/*
 * Declares byte-backed enums for the Advanced Start colony: the stage it has reached and the
 * blocker that holds it there. Both begin with None at zero, so a default-initialised field reads
 * as None.
 */
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

/// <summary>Lifecycle stage of the Advanced Start colony.</summary>
public enum AdvancedColonyStage : byte
{
    None,
    Concrete,
    Polymer,
    HabitatGrowth,
    ProduceLander,
    LanderDelivery,
    FinishTl1,
    PrepareDeparture,
    /// <summary>
    /// Values are implicit, so Ready is 8; adding a stage in the middle would shift every later
    /// number.
    /// </summary>
    Ready,
}

/// <summary>One prerequisite gate on the path toward the Tier 1 gate
/// graduation.</summary>
public enum AdvancedColonyBlocker : byte
{
    None,
    ChoosePlanet,
    PlacePlant,
    PlantConstruction,
    PlantUnlinked,
    PlantUnpowered,
    SelectConcreteRecipe,
    SelectPolymerRecipe,
    ProcessingInputs,
    ProcessingStorageFull,
    ProcessingInProgress,
    ResearchHabitat,
    PlaceHabitat,
    HabitatConstruction,
    HabitatUnlinked,
    HabitatUnpowered,
    HabitatHousingFull,
    HabitatFoodWater,
    GrowthInProgress,
    ResearchAssemblyPlant,
    PlaceAssemblyPlant,
    AssemblyConstruction,
    AssemblyUnlinked,
    AssemblyUnpowered,
    QueueLander,
    FactoryResources,
    FactoryPadFull,
    LanderInProduction,
    ConfigureLanderDelivery,
    LanderDeliveryInProgress,
    CompleteTl1,
    ReturnToHome,
    LoadGateFuel,
    GatesClosed,
    GraduationRequired,
}
