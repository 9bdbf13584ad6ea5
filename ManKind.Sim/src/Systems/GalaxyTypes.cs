/*
 * Declares byte-backed enums for galaxy bodies, zones, gate states, NPC station roles and system
 * regions. Defaults are the first member, so an unset body reads as Star and an unset gate reads
 * as Open.
 */
namespace ManKind.Sim.Systems;

public enum BodyKind : byte
{
    Star,
    Planet,
    GasGiant,
    Station,
    Gate,
    NavigationAnchor,
    Asteroid,
    AsteroidBelt,
    Ringworld,
    HullShell,
    CompanySphere,
    Washpaper,
}

public enum GalaxyZone : byte
{
    SharedPve,
    FactionStart,
    FrontierPvp,
    DeepSpace,
}

public enum GateState : byte
{
    Open,
    Locked,
    Dormant,
    Awake,
    Unreachable,
}

public enum NpcStationRole : byte
{
    None,
    StartingHub,
    PirateHub,
}

public enum SystemRegion : byte
{
    Haven,
    PvE,
    PvP,
}
