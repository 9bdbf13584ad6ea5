/*
 * Mutable record of one haul route: owner, two core ids, resource, round-trip seconds, progress
 * and moved grams, all freely settable.
 */
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

public sealed class HaulRouteState
{
    public int Id { get; set; }
    public int Owner { get; set; }
    public int FromCore { get; set; }
    public int ToCore { get; set; }
    public ResourceType Resource { get; set; }
    public int RoundTripSeconds { get; set; }
    public int Progress { get; set; }
    public long MovedGrams { get; set; }
}
