/*
 * Declares enums for the starter tutorial: an achievement bit set, a linear stage, a blocker
 * naming what holds progress, and a short introduction stage. Achievements use one bit per member,
 * from bit 0 through bit 15, which fills the 16-bit ushort exactly.
 */
namespace ManKind.Sim.Simulation;

[Flags]
public enum StarterTutorialAchievement : ushort
{
    /// <summary>
    /// Zero means nothing achieved; members combine with bitwise OR, so Surveyed | SiteFound is 3.
    /// </summary>
    None = 0,
    Surveyed = 1 << 0,
    SiteFound = 1 << 1,
    CoreBuilt = 1 << 2,
    MiningProduced = 1 << 3,
    LabBuilt = 1 << 4,
    ResearchStarted = 1 << 5,
    TechCompleted = 1 << 6,
    WorkshopBuilt = 1 << 7,
    HaulerProduced = 1 << 8,
    DeliveryCompleted = 1 << 9,
    ConcreteProduced = 1 << 10,
    PolymerProduced = 1 << 11,
    SettlerGrown = 1 << 12,
    LanderProduced = 1 << 13,
    LanderDelivered = 1 << 14,
    /// <summary>
    /// Bit 15 is the top bit of a ushort (32768), so no further flag fits without a wider
    /// underlying type.
    /// </summary>
    Tl1Completed = 1 << 15,
}

public enum StarterTutorialStage : byte
{
    None,
    CollectBuilder,
    Undock,
    Survey,
    FindSite,
    BuildCore,
    PoweredMining,
    BuildLab,
    FirstResearch,
    FinishResearch,
    BuildWorkshop,
    ProduceHauler,
    FirstDelivery,
    Complete,
}

public enum StarterTutorialBlocker : byte
{
    None,
    ChoosePlanet,
    SurveyGround,
    FindDeposit,
    PlaceCore,
    CoreConstruction,
    PlaceMine,
    MineConstruction,
    MineUnlinked,
    MineUnpowered,
    MineStorageFull,
    MineNoResource,
    PlaceLab,
    LabConstruction,
    LabUnlinked,
    LabUnpowered,
    SelectResearch,
    ResearchInProgress,
    PlaceWorkshop,
    WorkshopConstruction,
    WorkshopUnlinked,
    WorkshopUnpowered,
    QueueHauler,
    FactoryResources,
    FactoryPadFull,
    HaulerInProduction,
    ConfigureDelivery,
    DeliveryInProgress,
}

/// <summary>
/// Shares names with the first StarterTutorialStage members, but Complete is 3 here and 13 there,
/// so a numeric cast between the two enums does not map Complete.
/// </summary>
public enum StarterIntroduction : byte
{
    None,
    CollectBuilder,
    Undock,
    Complete,
}
