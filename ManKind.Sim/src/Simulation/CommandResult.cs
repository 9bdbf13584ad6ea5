/*
 * Declares byte-backed result codes returned by commands, plus small enums for link kind, vehicle
 * size and lander mode. CommandResult values are implicit and sequential, so each member's number
 * is its position: NotCharted is 43 and Pending is 44.
 */
namespace ManKind.Sim.Simulation;

public enum CommandResult : byte
{
    /// <summary>
    /// Ok is zero, so a default CommandResult reads as success.
    /// </summary>
    Ok,
    UnknownPlayer,
    NotEnoughCredits,
    NotEnoughSettlers,
    InvalidPlacement,
    NoCoreInRange,
    UnknownStructure,
    NotOwner,
    NoPath,
    InvalidArgument,
    TechLocked,
    AlreadyKnown,
    NotEnoughResources,
    NoBuilderInRange,
    ShipNotLanded,
    ShipAlreadyLanded,
    CargoFull,
    QueueFull,
    NoSuchContract,
    ContractDone,
    NotDocked,
    NotTraded,
    DepositShareFull,
    Busy,
    HangarFull,
    NoDeposit,
    OutOfRange,
    LinkFull,
    HousingFull,
    ClassTooLarge,
    BayOccupied,
    NotRunning,
    RateLimited,
    VehicleInTheWay,
    NoPermit,
    Graduated,
    GraduationRequired,
    TradeRestricted,
    GiftLimit,
    Unsurveyed,
    CityWarded,
    CityLimit,
    NotHere,
    NotCharted,
    // Client-side outcomes and refusals of the order chain, last so wire values keep their meaning.
    Pending,
    Failed,
    OrderUnresolved,
    AlreadyInitializedForBodyId,
    DependencyMissing,
    UnsupportedForCurrentPhase,
}

public enum LinkKind : byte
{
    Stock,
    Power,
}

public enum VehicleSize : byte
{
    /// <summary>
    /// Starts at 1, so a zero VehicleSize matches no named size.
    /// </summary>
    Ground = 1,
    Lander = 2,
}

public enum LanderMode : byte
{
    Export,
    Ship,
}
