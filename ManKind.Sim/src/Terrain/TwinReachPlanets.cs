/*
 * Builds one barren planet definition for each catalog node outside the legacy set once, at class
 * initialization. Every varying property comes from a hash of the node id: that seed picks size,
 * surface feature settings and which resources are rich, with extra rich resources in frontier and
 * deep-space zones.
 */
using ManKind.Sim.Systems;

namespace ManKind.Sim.Terrain;

/// <summary>
/// Twin Reach surface bodies, one per catalog system, with seeded size, surface features
/// and resource richness.
/// </summary>
public static class TwinReachPlanets
{
    // Older hand-authored systems are left out of the projected bodies.
    private static readonly HashSet<string> LegacySystems = new(StringComparer.Ordinal)
    {
        "haven", "cinder", "gloam", "serein", "morrow", "amber", "kestrel", "redoubt"
    };

    /// <summary>
    /// The list keeps the catalog's node order, and legacy ids are matched case-sensitively.
    /// </summary>
    public static IReadOnlyList<PlanetDefinition> All { get; } = Array.AsReadOnly(
        TwinReachCatalog.Nodes.Where(n => !LegacySystems.Contains(n.Id)).Select(Create).ToArray());

    private static PlanetDefinition Create(TwinReachNode node)
    {
        var seed = StableSeed(node.Id);
        var resources = new Dictionary<ResourceType, Richness>
        {
            [ResourceType.Rock] = Richness.Medium,
            [ResourceType.Iron] = Richness.Rich,
            [ResourceType.Copper] = Richness.Medium,
            [ResourceType.Oil] = Richness.Medium,
            [ResourceType.Soil] = Richness.Poor,
            [ResourceType.Water] = Richness.Poor
        };
        var concealed = new[] { ResourceType.Iron, ResourceType.Copper, ResourceType.Oil, ResourceType.Gas, ResourceType.Titanium };
        // Seed modulo 5 promotes one concealed resource to Rich; seed 7 gives index 2, Oil, while
        // Gas or Titanium are added only when picked.
        resources[concealed[seed % (ulong)concealed.Length]] = Richness.Rich;
        // Seed bit 0 chooses Iridium or Uranium, and bits 1 and 2 below drive the deep-space
        // choices.
        if (node.Zone is GalaxyZone.FrontierPvp or GalaxyZone.DeepSpace)
            resources[(seed & 1) == 0 ? ResourceType.Iridium : ResourceType.Uranium] = Richness.Rich;
        if (node.Zone == GalaxyZone.DeepSpace)
        {
            resources[(seed & 2) == 0 ? ResourceType.Silver : ResourceType.Gold] = Richness.Rich;
            resources[ResourceType.Runnel] = (seed & 4) == 0 ? Richness.Medium : Richness.Poor;
        }

        // Radius spans 250 to 314 because seed modulo 65 ranges 0 to 64.
        return new PlanetDefinition
        {
            Id = node.Id + ".hearth",
            DisplayName = node.Name + " Stone",
            // Stable by canonical system id, never collection order, so adding/removing
            // a node changes only that node's projected body.
            Seed = seed,
            Radius = 250 + seed % 65,
            CellSize = 2d,
            Biome = Biome.Barren,
            LandFraction = 1d,
            ReliefMeters = 3,
            Mountains = 0,
            SurfaceFeatures = new SurfaceFeatureSettings(
                2 + (int)(seed % 3),
                2 + (int)((seed >> 4) % 3),
                0.065 + seed % 21 * 0.001,
                9 + seed % 4,
                8 + ((seed >> 3) % 4),
                0),
            Resources = resources
        };
    }

    /// <summary>
    /// 64-bit FNV-1a over a prefixed id, so a given id yields the same seed in every run, unlike
    /// string.GetHashCode.
    /// </summary>
    private static ulong StableSeed(string id)
    {
        // Lets the multiply wrap modulo 2^64 instead of throwing in a checked build.
        unchecked
        {
            var hash = 14695981039346656037UL;
            foreach (var c in $"outer-accord.twin-reach.v1.{id}")
            {
                // Each UTF-16 char is XORed in whole, not byte by byte.
                hash ^= c;
                hash *= 1099511628211UL;
            }
            return hash;
        }
    }
}
