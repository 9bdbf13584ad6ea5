/*
 * Byte-backed enumeration of seven explicitly numbered combat notice codes.
 */
namespace ManKind.Sim.Combat;

public enum CombatNoticeCode : byte
{
    ColonySpotted = 0,
    RaidInbound = 1,
    RaidDefeated = 2,
    RaidWithdrew = 3,
    StructureHusked = 4,
    VehicleDestroyed = 5,
    StructureExploded = 6,
}
