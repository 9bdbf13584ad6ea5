using ManKind.Sim.Terrain;

namespace ManKind.Sim.Systems;

/// <summary>Galaxy-map coordinates in light-years; equirectangular projection onto the map frame.</summary>
public readonly record struct GalaxyPosition(double X, double Y);

/// <summary>One routed connection. Origin end is below (spawn system), destination end above.</summary>
public readonly record struct GalaxyConnection(string From, string To, ResourceType Fuel);

/// <summary>
/// The walkable cluster graph. A connection derives from matching gate pairs
/// (the origin system lists it below, the other above) — one definition drives
/// map lines, autorouting, and the player's gate choice. Light-years from
/// <c>docs/lore/3001-NCE_galactic-cluster...</c>; the six systems sit on their
/// reconstructed relative layout, not the in-system constellation pattern.
/// </summary>
public static class GalaxyLayout
{
    /// <summary>
    /// Built once with the class. A gate inconsistency throws here and surfaces as a
    /// TypeInitializationException on first use of GalaxyLayout.
    /// </summary>
    public static IReadOnlyList<GalaxyConnection> Connections { get; } = BuildConnections();

    private static IReadOnlyList<GalaxyConnection> BuildConnections()
    {
        var result = new List<GalaxyConnection>();
        var seen = new HashSet<(string, string)>();
        foreach (var system in StarSystems.All)
            foreach (var gate in system.Gates)
            {
                // Bodies without a destination take no part in routing.
                if (gate.GateTo is null) continue;
                var other = StarSystems.ById(gate.GateTo)
                    ?? throw new InvalidOperationException($"{gate.Id}: unknown gate destination '{gate.GateTo}'");
                // SingleOrDefault also throws if two gates in the other system lead back here, so
                // each linked pair has exactly one gate per side, and both ends must carry the
                // same fuel.
                var back = other.Gates.SingleOrDefault(g => g.GateTo == system.Id);
                if (back is null || back.GateFuel != gate.GateFuel)
                    throw new InvalidOperationException($"{gate.Id}: missing matching return gate");
                // An ordinal-sorted key merges A→B and B→A into one connection. From is whichever
                // end comes first in StarSystems.All.
                var key = string.CompareOrdinal(system.Id, other.Id) < 0
                    ? (system.Id, other.Id) : (other.Id, system.Id);
                if (seen.Add(key)) result.Add(new GalaxyConnection(system.Id, other.Id, gate.GateFuel));
            }
        return result.AsReadOnly();
    }

    /// <summary>Breadth-first shortest route, inclusive of both ends; empty if unknown or unreachable.</summary>
    public static IReadOnlyList<StarSystemDef> Route(string fromId, string toId)
    {
        var from = StarSystems.ById(fromId); var to = StarSystems.ById(toId);
        if (from is null || to is null) return Array.Empty<StarSystemDef>();
        // This also serves as the visited set. An id is recorded only on first discovery, which in
        // breadth-first order means fewest hops. When from equals to, the route has one element.
        var previous = new Dictionary<string, string?> { [from.Id] = null };
        var queue = new Queue<StarSystemDef>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (current.Id == to.Id)
            {
                var route = new List<StarSystemDef>();
                // Walks parent links back from the destination to the start, whose parent is null,
                // and then reverses them.
                for (string? id = to.Id; id is not null; id = previous[id]) route.Add(StarSystems.ById(id));
                route.Reverse();
                return route.AsReadOnly();
            }
            foreach (var gate in current.Gates)
            {
                var next = gate.GateTo is null ? null : StarSystems.ById(gate.GateTo);
                if (next is not null && previous.TryAdd(next.Id, current.Id)) queue.Enqueue(next);
            }
        }
        return Array.Empty<StarSystemDef>();
    }

    /// <summary>The gate through which a Transit leaves <paramref name="from"/> toward <paramref name="destination"/>.</summary>
    public static SystemBody? GateToward(StarSystemDef from, StarSystemDef destination)
    {
        // Returns null when both systems are the same or the destination is unknown or
        // unreachable.
        var route = Route(from.Id, destination.Id);
        return route.Count > 1
            ? from.Gates.FirstOrDefault(g => g.GateTo == route[1].Id)
            : null;
    }
}
