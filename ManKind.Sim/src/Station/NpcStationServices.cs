/*
 * Decides which station services a system offers. Colonist buying, vehicle sales and permits need
 * a station with the StartingHub role, while contracts need any station with a non-empty contract
 * pool.
 */
using ManKind.Sim.Systems;

namespace ManKind.Sim.Station;

public static class NpcStationServices
{
    public static bool BuysColonists(StarSystemDef system)
        => system.HasStation && system.StationRole == NpcStationRole.StartingHub;

    public static bool BuysVehicles(StarSystemDef system)
        => system.HasStation && system.StationRole == NpcStationRole.StartingHub;

    public static bool HasContracts(StarSystemDef system)
        => system.HasStation && system.ContractPool.Count > 0;

    public static bool HasPermits(StarSystemDef system)
        => system.HasStation && system.StationRole == NpcStationRole.StartingHub;
}
