using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;

namespace ManKind.Sim.Station;

/// <summary>
/// Hull storage rules for stations: each station stores up to
/// <see cref="StorageCap"/> hulls.
/// </summary>
public static class StationRules
{
    /// <summary>Hull storage slots per station.</summary>
    public const int StorageCap = 8;

    /// <summary>Hulls stored at a station.</summary>
    public static int Stored(PlayerProfile profile, string stationId) =>
        profile.StoredHulls.Count(h => h.StationId == stationId);

    /// <summary>True if the station exists and can accept one more hull.</summary>
    public static bool HasRoom(PlayerProfile profile, string stationId) =>
        StarSystems.All.Any(system => system.Station?.Id == stationId) && Stored(profile, stationId) < StorageCap;
}
