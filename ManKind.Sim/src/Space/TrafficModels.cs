using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;

namespace ManKind.Sim.Space;

/// <summary>What the owner ordered the ship to do.</summary>
#if UNUSED_DUPLICATE
public enum OrderKind { Dock, Undock, MoveTo, Land, Jump, Hold, Park, DockAt }
#endif

/// <summary>An accepted ship order.</summary>
public readonly record struct ShipOrder(OrderKind Kind, int Body = -1, double X = 0, double Z = 0)
{
    /// <summary>
    /// Orders with no target keep the defaults Body = -1 and X = Z = 0.
    /// </summary>
    public static ShipOrder Dock => new(OrderKind.Dock);
    public static ShipOrder Undock => new(OrderKind.Undock);
    public static ShipOrder Hold => new(OrderKind.Hold);
    /// <summary>
    /// MoveTo carries its point in X and Z and leaves Body at -1. Land, Jump and DockAt carry their
    /// index in Body.
    /// </summary>
    public static ShipOrder MoveTo(double x, double z) => new(OrderKind.MoveTo, X: x, Z: z);
    public static ShipOrder Land(int planetBody) => new(OrderKind.Land, planetBody);
    public static ShipOrder Jump(int gateBody) => new(OrderKind.Jump, gateBody);
    public static ShipOrder Park => new(OrderKind.Park);
    public static ShipOrder DockAt(int collar) => new(OrderKind.DockAt, collar);

    /// <summary>Resolves the map's place names against this system's layout: its own system's
    /// station is Dock, a planet is Land, another system reached through a gate is Jump;
    /// anything else carries nothing (null).</summary>
    public static ShipOrder? Travel(SpaceLayout layout, string destination)
    {
        // The station is checked first, so a name that matches both the station and a planet
        // resolves to Dock.
        if (layout.System.Station is not null && destination == layout.System.Station.Id) return Dock;
        if (layout.PlanetOf(destination) is { } planet) return Land(planet.Index);
        var target = StarSystems.BySpaceEnvironment(destination);
        // A jump needs a different system, a gate rule linking the two systems, and that gate
        // present in this layout. If any of these is missing, the result is null.
        if (target is not null && target != layout.System
            && GateRules.GateBetween(layout.System, target) is { } gate
            && layout.GateOf(gate.Id) is { } jump)
            return Jump(jump.Index);
        return null;   // nothing to carry
    }
}

/// <summary>
/// One traffic event for a player's ship; <see cref="Result"/> is set on refusals and pauses.
/// </summary>
public readonly record struct TrafficEvent(uint Tick, int PlayerId, TrafficEventKind Kind, int Body = -1, CommandResult Result = CommandResult.Ok, int Tag = 0);

/// <summary>Why a ship has ceased to exist.</summary>
public readonly record struct ShipRemoval(int PlayerId, RemovalReason Reason);

/// <summary>Current counts of ships in flight, docked and queued.</summary>
public readonly record struct TrafficCounts(int InFlight, int Docked, int Queued);
