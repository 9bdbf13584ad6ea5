using System;
using ManKind.Net;
using ManKind.Sim.Space;

namespace ManKind.Client;

/// <summary>
/// The dock state of the player's own ship, as the space view reads it.
/// </summary>
public static class StationServices
{
    /// <summary>The ship is docked.</summary>
    public static bool Docked(PlanetClient client) => client.IsDocked;

    /// <summary>The dock has been confirmed.</summary>
    public static bool Open(PlanetClient client) => client.IsDockConfirmed;

    public static bool Leaving(PlanetClient client)
    {
        RemoteShip? own = client.MyShip;
        // The space tick is floored to the whole tick it falls in. With no own ship, the ship is
        // never reported as leaving.
        return own != null && SpaceTraffic.StateOf(own.Plan, (long)Math.Floor(client.SpaceTickNow)) is ShipState.WaitingToUndock or ShipState.Undocking;
    }
}
