/*
 * Builds a fixed set of barren rocky planet definitions and joins them with TwinReachPlanets.All
 * into one list. Rock fills in the terrain values the planets share. Supplies, Frontier and Deep
 * each build a new resource map on a common base, so no two planets share a dictionary. Static
 * initialisers run in textual order, so All must stay below the planet fields or it would capture
 * nulls.
 */
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Terrain;

public static class GalaxyPlanets
{
    /// <summary>
    /// Fixes biome, full land cover, 3 m relief and no mountains for every planet built here;
    /// fields not set keep PlanetDefinition's defaults, such as a cell size of 2.
    /// </summary>
    private static PlanetDefinition Rock(string id, string name, ulong seed,
        double radius, SurfaceFeatureSettings features,
        IReadOnlyDictionary<ResourceType, Richness> resources) => new()
    {
        Id=id, DisplayName=name, Seed=seed, Radius=radius,
        Biome=Biome.Barren, LandFraction=1, ReliefMeters=3, Mountains=0,
        SurfaceFeatures=features, Resources=resources
    };
    /// <summary>
    /// Starts from a base of five Rich metals and Medium gold, iridium and water, then raises the
    /// two arguments to Rich.
    /// </summary>
    private static Dictionary<ResourceType, Richness> Supplies(
        ResourceType metal, ResourceType supply)
    {
        var map = new Dictionary<ResourceType, Richness>
        {
            [ResourceType.Iron]=Richness.Rich, [ResourceType.Copper]=Richness.Rich,
            [ResourceType.Titanium]=Richness.Rich, [ResourceType.Uranium]=Richness.Rich,
            [ResourceType.Silver]=Richness.Rich, [ResourceType.Gold]=Richness.Medium,
            [ResourceType.Iridium]=Richness.Medium, [ResourceType.Water]=Richness.Medium
        };
        // The indexer overwrites rather than throws, so a key already in the base is allowed:
        // Supplies(Iron, Water) only lifts Water from Medium to Rich, and Supplies(Iron, Oil) adds
        // Oil.
        map[metal] = Richness.Rich; map[supply] = Richness.Rich;
        return map;
    }
    /// <summary>
    /// Base map plus Rich gas, with the given metal raised to Rich; for Peregrine, iridium goes
    /// from Medium to Rich.
    /// </summary>
    private static Dictionary<ResourceType, Richness> Frontier(
        ResourceType metal)
    {
        var map = Supplies(ResourceType.Iron, ResourceType.Gas);
        map[metal] = Richness.Rich;
        return map;
    }
    /// <summary>
    /// Base map plus Rich water and the given metal, with Runnel set to the caller's richness;
    /// Bastion gets Medium Runnel and Nocturne gets Poor.
    /// </summary>
    private static Dictionary<ResourceType, Richness> Deep(
        ResourceType metal, Richness runnel)
    {
        var map = Supplies(ResourceType.Iron, ResourceType.Water);
        map[metal] = Richness.Rich;
        map[ResourceType.Runnel] = runnel;
        return map;
    }

    public static readonly PlanetDefinition Alabaster = Rock(
        "serein.alabaster", "Alabaster", 0x5345_5245_414C_0008UL, 820,
        new(5, 4, 0.068, 15, 16, 0), Supplies(
            ResourceType.Iron, ResourceType.Water));
    public static readonly PlanetDefinition Cairn = Rock(
        "serein.cairn", "Cairn", 0x5345_5245_4341_0009UL, 560,
        new(3, 4, 0.072, 17, 14, 0), Supplies(
            ResourceType.Copper, ResourceType.Gas));
    public static readonly PlanetDefinition Ochre = Rock(
        "morrow.ochre", "Ochre", 0x4D4F_5252_4F43_0010UL, 760,
        new(7, 3, 0.075, 20, 18, 0), Supplies(
            ResourceType.Iron, ResourceType.Oil));
    public static readonly PlanetDefinition Mica = Rock(
        "morrow.mica", "Mica", 0x4D4F_5252_4D49_0011UL, 620,
        new(4, 5, 0.066, 14, 17, 0), Supplies(
            ResourceType.Titanium, ResourceType.Water));
    public static readonly PlanetDefinition Saffron = Rock(
        "amber.saffron", "Saffron", 0x414D_4245_5341_0012UL, 880,
        new(5, 6, 0.082, 22, 20, 0), Supplies(
            ResourceType.Copper, ResourceType.Oil));
    public static readonly PlanetDefinition Umber = Rock(
        "amber.umber", "Umber", 0x414D_4245_554D_0013UL, 500,
        new(3, 3, 0.070, 15, 15, 0), Supplies(
            ResourceType.Titanium, ResourceType.Gas));
    public static readonly PlanetDefinition Peregrine = Rock(
        "kestrel.peregrine", "Peregrine", 0x4B45_5354_5045_0014UL, 780,
        new(6, 4, 0.080, 23, 19, 0), Frontier(ResourceType.Iridium));
    public static readonly PlanetDefinition Talon = Rock(
        "kestrel.talon", "Talon", 0x4B45_5354_5441_0015UL, 540,
        new(2, 5, 0.073, 16, 17, 0), Frontier(ResourceType.Uranium));
    public static readonly PlanetDefinition Bastion = Rock(
        "redoubt.bastion", "Bastion", 0x5245_444F_4241_0016UL, 840,
        new(7, 4, 0.085, 25, 21, 0), Deep(ResourceType.Silver, Richness.Medium));
    public static readonly PlanetDefinition Nocturne = Rock(
        "redoubt.nocturne", "Nocturne", 0x5245_444F_4E4F_0017UL, 580,
        new(3, 5, 0.078, 18, 18, 0), Deep(ResourceType.Gold, Richness.Poor));

    /// <summary>
    /// The ten planets here come first, in this order, followed by the TwinReach entries.
    /// </summary>
    public static IReadOnlyList<PlanetDefinition> All { get; } =
        [Alabaster, Cairn, Ochre, Mica, Saffron, Umber,
         Peregrine, Talon, Bastion, Nocturne, ..TwinReachPlanets.All];
}
