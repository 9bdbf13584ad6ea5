/*
 * Declares byte-backed enums for space traffic: lanes, route legs, orders, plan endings, removal
 * reasons, route status, ship state, station parts and traffic events. Each defaults to its first
 * member, so LaneKind and StationPart default to None while ShipState defaults to Docked.
 */
namespace ManKind.Sim.Space;

public enum LaneKind : byte
{
    None,
    In,
    Out,
    Overflow,
}

public enum LegKind : byte
{
    Wait,
    Cruise,
    Brake,
    Climb,
    Descend,
    Dip,
    Glide,
    BayIn,
    BayOut,
    Land,
    Ascend,
    GateIn,
    GateOut,
    CollarIn,
    CollarOut,
}

public enum OrderKind : byte
{
    Dock,
    Undock,
    Hold,
    MoveTo,
    Land,
    Jump,
    Park,
    DockAt,
    SurfaceDestination,
}

/// <summary>
/// ManKind.Sim.Units declares another PlanEnd with different members, so code that imports both
/// namespaces must qualify the name.
/// </summary>
public enum PlanEnd : byte
{
    Docked,
    Holding,
    Departing,
}

public enum RemovalReason : byte
{
    LoggedOut,
    Landed,
    Gated,
    Replaced,
    Departed,
}

public enum RouteStatus : byte
{
    Ok,
    Escaped,
    Fallback,
    NoRoute,
}

public enum ShipState : byte
{
    Docked,
    Berthed,
    WaitingToUndock,
    Undocking,
    Cruising,
    Approaching,
    Queued,
    Docking,
    Holding,
    Landing,
    Transiting,
    Arriving,
    InGap,
    Jumping,
    MarkRemoval,
}

public enum StationPart : byte
{
    None,
    Hub,
    Arm,
    Collar,
    Gap,
}

public enum TrafficEventKind : byte
{
    ArrivedAtLane,
    Docked,
    LandStarting,
    ReachedPlanet,
    GateStarting,
    ReachedGate,
    Held,
    OrderDropped,
    Quarantined,
}
