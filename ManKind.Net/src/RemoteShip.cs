using ManKind.Sim.Space;
using ManKind.Sim.Simulation;

namespace ManKind.Net;

/// <summary>
/// A space-table row: a ship's last known appearance to a client that never runs its
/// simulation. Deliberately small: the few fields a displaying client needs, and nothing
/// that would let it pretend to command a ship it is only showing.
/// </summary>
public sealed record RemoteShip(string Name, FlightPlan Plan, ushort Version, int Hull = 1)
{
    /// <summary>The owner's hull kind, for appearance only.</summary>
    public HullKind Kind => Plan.Kind;

    /// <summary>The owner's hull size, for appearance only.</summary>
    public HullSize Size => Plan.Size;
}
