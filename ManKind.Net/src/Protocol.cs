/*
 * Defines the byte-sized codes and shared constants of a message protocol. MsgType tags each
 * message kind, and SpaceOp, SocialOp, StationOp, HostileRemoval and TableUpdate give further
 * small code sets. Protocol holds a version number, a connection key string, the channel count and
 * the traffic channel index, and numeric thresholds for keyframes, stopping and velocity
 * smoothing.
 */
using System;

namespace ManKind.Net;

/// <summary>
/// Backed by byte, so each value fits in one byte; every value is written out so the numbering
/// stays fixed if members are reordered.
/// </summary>
public enum HostileRemoval : byte
{
    Killed = 0,
    Withdrew = 1,
    Left = 2,
    OutOfView = 3,
    WreckDespawned = 4,
    WreckOutOfView = 5,
}

/// <summary>
/// Every value is written out explicitly, and 14 is not assigned, so a byte of 14 matches no named
/// member.
/// </summary>
public enum MsgType : byte
{
    Hello = 1,
    Welcome = 2,
    View = 3,
    PlaceStructure = 4,
    MoveUnits = 5,
    SpawnUnits = 6,
    CommandResult = 7,
    UnitKeyframes = 8,
    UnitsRemoved = 9,
    Structures = 10,
    PlayerState = 11,
    Redirect = 12,
    Travel = 13,
    SetExtraction = 15,
    StartResearch = 16,
    QueueVehicle = 17,
    LandShip = 18,
    LoadShip = 19,
    UnloadShip = 20,
    StationTrade = 21,
    Contracts = 22,
    LandedShips = 23,
    Chat = 24,
    Social = 25,
    Dismantle = 26,
    Relink = 27,
    HaulRoute = 28,
    StructuresRemoved = 29,
    LanderRoute = 30,
    Construction = 31,
    SpaceOrder = 32,
    SpaceTraffic = 33,
    SpaceClock = 34,
    SetStandby = 35,
    SetRecipe = 36,
    DockUnit = 37,
    UndockUnit = 38,
    LoadDocked = 39,
    UnloadDocked = 40,
    SetReceivingCore = 41,
    RepairStructure = 42,
    RepairDocked = 43,
    MoveShip = 44,
    SurfaceShips = 45,
    SurveyCells = 46,
    ColonyLandmarksRequest = 47,
    ColonyLandmarks = 48,
    SurfaceTransitions = 49,
    TransferShipVehicles = 50,
    Hostiles = 51,
    CombatEvents = 52,
    CombatNotice = 53,
    UnitOrder = 54,
    UnitPlans = 55,
    CitySettlers = 56,
    SetFoodReserve = 57,
    ResetExportRoute = 58,
    CameraTo = 59,
    CameraAt = 60,
    FleetView = 61,
    SpaceRoster = 62,
}

public enum SpaceOp : byte
{
    Undock = 0,
    Hold = 1,
    MoveTo = 2,
    Resync = 3,
    Park = 4,
    DockAt = 5,
    SurfaceDestination = 6,
}

public enum SocialOp : byte
{
    SetRelation = 0,
    GiveCredits = 1,
}

public enum StationOp : byte
{
    Sell = 0,
    Buy = 1,
    BuySettlers = 2,
    BuyVehicle = 3,
    Fulfill = 4,
    BuySkimmer = 5,
    CollectHydrogen = 6,
    LoadStarterBuilder = 7,
    BuyPermit = 8,
    StoreGoods = 9,
    TakeGoods = 10,
    LoadColonists = 11,
    UnloadColonists = 12,
    LoadVehicle = 13,
    UnloadVehicle = 14,
}

/// <summary>
/// Values are implicit (Consistent 0, Inconsistent 1, Ignored 2), so inserting a member before
/// another renumbers it.
/// </summary>
public enum TableUpdate : byte { Consistent, Inconsistent, Ignored }

public static class Protocol
{
    /// <summary>
    /// Declared as ushort, so it ranges from 0 to 65535.
    /// </summary>
    public const ushort Version = 20;
    public const string ConnectionKey = "lawless-frontier-10";
    public const byte ChannelCount = 2;
    public const byte TrafficChannel = 1;
    public const double KeyframeErrorMeters = 0.5;
    public const double StoppedSpeed = 0.05;
    public const double VelocitySmoothing = 0.25;
}
