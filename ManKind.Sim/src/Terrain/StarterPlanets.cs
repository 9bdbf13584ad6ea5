/*
 * Defines three fixed planet definitions and exposes them together through All. Each pairs a
 * public terrain seed and surface settings with a resource richness table. Saved private layouts
 * record the id, seed, radius, cell size and the profile text of this table, so editing those on a
 * definition makes Validate reject its existing layouts.
 */
using ManKind.Sim.Simulation;

namespace ManKind.Sim.Terrain;

/// <summary>Visibly distinct starter worlds sharing one balance contract: a fertile home, an
/// industrial forge, and an isolated high-technology reserve.</summary>
public static class StarterPlanets
{
    /// <summary>Fertile testbed.</summary>
    public static readonly PlanetDefinition Cradle = new()
    {
        Id = "haven.cradle", DisplayName = "Cradle", Seed = 0x4352_4144_4C45_0001UL,
        Radius = 1000.0, LandFraction = 1.0, DepositLayoutVersion = 1,
        Biome = Biome.Barren,
        SurfaceFeatures = new(6, 3, 0.065, 14, 14),
        ReliefMeters = 3, Mountains = 0,
        Resources = new Dictionary<ResourceType, Richness>() { [ResourceType.Water] = Richness.Rich, [ResourceType.Food] = Richness.Medium,
            [ResourceType.Copper] = Richness.Poor, [ResourceType.Rock] = Richness.Poor },
    };

    /// <summary>Small and mineral-rich.</summary>
    public static readonly PlanetDefinition Kiln = new()
    {
        Id = "haven.kiln", DisplayName = "Kiln", Seed = 0x4B49_4C4E_0000_0002UL,
        Radius = 700.0, LandFraction = 1.0, DepositLayoutVersion = 1,
        Biome = Biome.Barren,
        SurfaceFeatures = new(3, 8, 0.085, 24, 17),
        ReliefMeters = 3, Mountains = 0,
        Resources = new Dictionary<ResourceType, Richness>() { [ResourceType.Water] = Richness.Poor, [ResourceType.Food] = Richness.Rich,
            [ResourceType.Copper] = Richness.Rich, [ResourceType.Runnel] = Richness.Poor,
            [ResourceType.Iridium] = Richness.Rich },
    };

    /// <summary>Rich in rare resources.</summary>
    public static readonly PlanetDefinition Shoal = new()
    {
        Id = "haven.shoal", DisplayName = "Shoal", Seed = 0x5348_4F41_4C00_0003UL,
        Radius = 1000.0, LandFraction = 1.0, DepositLayoutVersion = 1,
        Biome = Biome.Barren,
        SurfaceFeatures = new(2, 5, 0.07, 10, 17),
        ReliefMeters = 3, Mountains = 0, ContinentScale = 0.35,
        Resources = new Dictionary<ResourceType, Richness>() { [ResourceType.Water] = Richness.Medium, [ResourceType.Food] = Richness.Poor,
            [ResourceType.Copper] = Richness.Poor, [ResourceType.Rock] = Richness.Rich, [ResourceType.Runnel] = Richness.Rich },
    };

    /// <summary>
    /// Lists the definitions in declaration order. Kiln's radius of 700 gives an area factor of
    /// 0.49 in Generate, so a Rich resource there yields 5 deposits, against 10 on a world of
    /// radius 1000.
    /// </summary>
    public static IReadOnlyList<PlanetDefinition> All { get; } = [Cradle, Kiln, Shoal];
}
