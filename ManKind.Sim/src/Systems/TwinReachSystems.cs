/*
 * Builds the combined star-system list. Each catalog node either reuses its legacy definition or
 * gets a generated one with a star, a hearth planet and, for hubs, a station. Each catalog link
 * then gets a gate at each end that lacks one. Systems that a starting hub's gates lead to are
 * marked entry-closed. Legacy systems keep their order, and new nodes follow in catalog order.
 */
namespace ManKind.Sim.Systems;

using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

/// <summary>Twin galaxy: appends gate routes to the legacy cluster without changing the legacy system ids.</summary>
internal static class TwinReachSystems
{
    internal static IReadOnlyList<StarSystemDef> Build(IReadOnlyList<StarSystemDef> legacy)
    {
        var originals = legacy.ToDictionary(s => s.Id, StringComparer.Ordinal);
        var bodies = TwinReachPlanets.All.ToDictionary(p => p.Id, StringComparer.Ordinal);
        var systems = new Dictionary<string, StarSystemDef>(StringComparer.Ordinal);
        foreach (var node in TwinReachCatalog.Nodes)
        {
            // If a node has both hub flags set, the starting-hub role wins.
            var role = node.StartingHub ? NpcStationRole.StartingHub : node.PirateHub ? NpcStationRole.PirateHub : NpcStationRole.None;
            // Only ids absent from the legacy list are generated. The catalog must hold a matching
            // "<id>.hearth" planet, or the lookup throws.
            if (!originals.TryGetValue(node.Id, out var def))
            {
                var hearth = bodies[node.Id + ".hearth"];
                var list = new List<SystemBody> { new($"{node.Id}.star", node.Name, BodyKind.Star, Numerics.Vec3d.Zero, 10000), new(hearth.Id, hearth.DisplayName, BodyKind.Planet, new(0, 0, -80000), hearth.Radius, hearth.Id, true) };
                // The station is added last, so list[^1] below names it; systems without a role
                // get an empty station name.
                if (role != NpcStationRole.None) list.Add(new($"{node.Id}.station", node.Name + (node.PirateHub ? "" : " Station"), BodyKind.Station, new(0, 0, -32000), 1800));
                // Starting hubs share the legacy "haven" market and contract pool, so the legacy
                // list must contain "haven".
                var market = node.StartingHub ? originals["haven"].Market : node.PirateHub ? new HashSet<ResourceType> { ResourceType.Iron, ResourceType.Titanium, ResourceType.Gold, ResourceType.Copper, ResourceType.Iridium, ResourceType.Soil, ResourceType.Oil, ResourceType.Rock, ResourceType.Hydrogen, ResourceType.Gas } : (IReadOnlySet<ResourceType>)new HashSet<ResourceType>();
                // Tech level is 3 for deep space, 2 for frontier PvP and 1 otherwise; it later
                // chooses gate fuel.
                def = new(node.Id, node.Name, $"{node.Id}.space", role == NpcStationRole.None ? "" : list[^1].Name, list.AsReadOnly(), market, node.StartingHub ? originals["haven"].ContractPool : [], node.Zone == GalaxyZone.DeepSpace ? 3 : node.Zone == GalaxyZone.FrontierPvp ? 2 : 1)
                {
                    EntryTech = node.Zone == GalaxyZone.DeepSpace ? TechId.GatePermit : TechId.None,
                    StationBlurb = node.PirateHub ? "Blackwake fuel and frontier minerals. Deep space remains open to player combat." : node.StartingHub ? "Faction starter trade and travel fuel. Purchases enter personal station storage." : "No NPC station services in this system."
                };
            }
            // This applies to legacy and generated definitions alike. A starting hub's
            // FactionIndex must be 0, 1 or 2 to index the faction id array.
            systems.Add(node.Id, def with { Zone = node.Zone, Region = node.Id == "haven" ? SystemRegion.Haven : node.Zone is GalaxyZone.SharedPve or GalaxyZone.FactionStart ? SystemRegion.PvE : SystemRegion.PvP, GalaxyPosition = node.Position, FactionIndex = node.FactionIndex, ArmIndex = node.ArmIndex, StationRole = role, EntryClosed = def.EntryClosed, StationFactionId = node.StartingHub ? new[] { "haven", "hearthline", "wayfarer" }[node.FactionIndex!.Value] : node.PirateHub ? "blackwake" : null });
        }
        foreach (var link in TwinReachCatalog.Links)
        {
            var from = systems[link.From]; var to = systems[link.To];
            var existingFrom = from.Gates.FirstOrDefault(g => g.GateTo == to.Id); var existingTo = to.Gates.FirstOrDefault(g => g.GateTo == from.Id);
            // Both ends reuse an existing gate's fuel. Otherwise fuel is Hydrogen if either end is
            // tech level 3: tech 1 to 3 gives Hydrogen, and 1 to 2 gives Gas.
            var fuel = existingFrom?.GateFuel ?? existingTo?.GateFuel ?? (Math.Max(from.TechLevel, to.TechLevel) >= 3 ? ResourceType.Hydrogen : ResourceType.Gas);
            // Each iteration reads the current entries, so a repeated link finds its earlier gates
            // and adds nothing.
            if (existingFrom == null) systems[from.Id] = AppendGate(from, to, fuel);
            if (existingTo == null) systems[to.Id] = AppendGate(to, from, fuel);
        }
        var closedEntries = systems.Values
            .Where(s => s.StationRole == NpcStationRole.StartingHub).SelectMany(s => s.Gates)
            .Where(g => g.GateTo is not null).Select(g => g.GateTo!).ToHashSet(StringComparer.Ordinal);
        foreach (var id in closedEntries)
        {
            // A starting hub is never closed, even when another hub links to it.
            if (systems[id].StationRole == NpcStationRole.StartingHub) continue;
            systems[id] = systems[id] with { EntryClosed = true };
        }
        var haven = systems["haven"];
        // This fixed position overrides the spot GatePosition chose for haven's gate to
        // foundry-vale.
        systems[haven.Id] = haven with { Bodies = Array.AsReadOnly(haven.Bodies.Select(body => body.Id != "haven.twin-gate-foundry-vale" ? body : body with { Position = new(80000, 5000, 0) }).ToArray()) };
        return Array.AsReadOnly(legacy.Select(s => systems[s.Id]).Concat(TwinReachCatalog.Nodes.Where(n => !originals.ContainsKey(n.Id)).Select(n => systems[n.Id])).ToArray());
    }
    private static StarSystemDef AppendGate(StarSystemDef origin, StarSystemDef to, ResourceType fuel)
    {
        // The gate id is "<origin>.twin-gate-<destination>"; the radius is 1600 for Hydrogen gates
        // and 1200 for Gas gates.
        var gate = new SystemBody(origin.Id + ".twin-gate-" + to.Id, to.Name, BodyKind.Gate, GatePosition(origin), fuel == ResourceType.Hydrogen ? 1600 : 1200, GateTo: to.Id, GateFuel: fuel);
        return origin with { Bodies = Array.AsReadOnly(origin.Bodies.Append(gate).ToArray()) };
    }
    private static Numerics.Vec3d GatePosition(StarSystemDef origin)
    {
        var focus = origin.Station?.Position ?? Numerics.Vec3d.Zero;
        for (var ring = 2; ring <= 8; ring++)
        {
            var found = new List<Numerics.Vec3d>();
            for (var x = -ring; x <= ring; x++)
                for (var z = -ring; z <= ring; z++)
                {
                    // Ring r scans the whole (2r+1)² grid of 40000-spaced points at height 5000,
                    // so inner points are checked again.
                    var p = new Numerics.Vec3d(x * 40000d, 5000, z * 40000d);
                    // Distances ignore Y. The test is strict, so (80000, 5000, 0) on ring 2 is
                    // kept at exactly 80000.
                    if (FlatSquared(p, Numerics.Vec3d.Zero) < 80000d * 80000d) continue;
                    if (origin.Bodies.Any(body => FlatSquared(p, body.Position) < 40000d * 40000d)) continue;
                    if (origin.Station is { } station && FlatSquared(p, station.Position) < 70000d * 70000d) continue;
                    found.Add(p);
                }
            // The winner is the candidate farthest from its nearest existing gate; all candidates
            // tie when there are no gates. Ties go to the point closest to the station, then to
            // the lowest X and Z, which keeps the result deterministic.
            if (found.Count > 0) return found.OrderByDescending(p => origin.Gates.Select(g => FlatSquared(p, g.Position)).DefaultIfEmpty(double.MaxValue).Min()).ThenBy(p => FlatSquared(p, focus)).ThenBy(p => p.X).ThenBy(p => p.Z).First();
        }
        // This is reached only when ring 8 still has no clear point.
        throw new InvalidOperationException(origin.Id + ": no clear position for an appended galaxy gate");
    }
    private static double FlatSquared(Numerics.Vec3d a, Numerics.Vec3d b) => (a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z);
}
