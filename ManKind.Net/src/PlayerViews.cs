using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using ManKind.Sim.Terrain;
using LiteNetLib.Utils;
using ManKind.Sim.Station;

using ManKind.Sim.Simulation;
namespace ManKind.Net;

// Builds what an authenticated player sees of the planet.
//
// The board read (overview) is taken once and shared by every view built
// through this instance; what differs per player is derived on each visit.
/// <summary>Per-player views over a <see cref="PlanetSimulation"/>.</summary>
public sealed class PlayerViews
{
    readonly PlanetSimulation _sim;

    public PlayerViews(PlanetSimulation sim) => _sim = sim;

    /// <summary>The shared board read, if anyone has asked yet.</summary>
    public PlanetSimulation.Overview? Overview => _overview;
    PlanetSimulation.Overview? _overview;

    /// <summary>
    /// The player's view of now — or null if there is no such player.
    /// <para>The view itself is always derived; only the board read is shared.</para>
    /// </summary>
    public PlayerView? Visit(int playerId, PlayerProfile profile)
    {
        // Every call marks the id as visited, including ids for which no player exists and null is
        // returned.
        _sim.MarkVisited(playerId);                 // liveness is marked before the existence check
        if (_sim.GetPlayer(playerId) == null) return null;
        // The overview is read on the first visit to an existing player and reused for every later
        // visit. Nothing in this class clears it.
        return PlayerView.FromPlanet(_sim, playerId, profile, _overview ??= _sim.ReadOverview());
    }
}
