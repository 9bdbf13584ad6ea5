/*
 * Models resource deposits as circular caps on a sphere and defines four barren planets as fixed
 * data in two groups, each with an All list. A deposit scores a direction by how near it lies to
 * the deposit centre.
 */
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Terrain;

public readonly record struct Deposit(ResourceType Resource, Vec3d Center, double AngularRadius, int Peak)
{
    // Peak at the centre, falling off to zero at the radius.
    public int IncidenceAt(Vec3d dir)
    {
        // The dot product is the cosine of the angle between centre and direction when both are
        // unit vectors, so larger means closer to the centre.
        var angular = Center.Dot(dir);
        // 1 − r²/2 is the small-angle approximation of cos r, the cosine at the deposit rim; r =
        // 0.2 gives 0.98.
        var edge = 1 - (AngularRadius * AngularRadius) / 2;
        if (angular <= edge) return 0;
        // t runs from 0 at the centre to 1 at the rim, linear in 1 − cosine; with edge 0.98 and
        // dot 0.99, t = 0.5.
        var t = (1 - angular) / (1 - edge);
        var value = Peak * (1 - t);
        // Rounds up so any positive value counts as at least 1, and subtracts 1e-9 so a value a
        // rounding error above an integer is not bumped up. Peak 10 gives 8 at t = 0.25 and 5 at t
        // = 0.5.
        return value <= 0 ? 0 : (int)System.Math.Ceiling(value - 1e-9);
    }
}

public static class FrontierPlanets
{
    /// <summary>
    /// Ashfall is the only planet here that sets ContinentScale; the others leave it unset.
    /// </summary>
    public static readonly PlanetDefinition Ashfall = new()
    {
        Id = "cinder.ashfall",
        DisplayName = "Ashfall",
        Seed = 4707185502112710660UL,
        Biome = Biome.Barren,
        Radius = 900,
        LandFraction = 1,
        DepositLayoutVersion = 1,
        ReliefMeters = 3,
        Mountains = 0,
        SurfaceFeatures = new(10, 3, 0.085, 23, 15, 0UL),
        ContinentScale = 0.9,
        Resources = new Dictionary<ResourceType, Richness>()
        {
            [ResourceType.Iron] = Richness.Poor,
            [ResourceType.Oil] = Richness.Rich,
            [ResourceType.Food] = Richness.Medium,
            [ResourceType.Gas] = Richness.Poor,
            [ResourceType.Rock] = Richness.Poor,
            [ResourceType.Runnel] = Richness.Rich,
        },
    };

    public static readonly PlanetDefinition Glint = new()
    {
        Id = "cinder.glint",
        DisplayName = "Glint",
        Seed = 5137561875688456197UL,
        Biome = Biome.Barren,
        Radius = 600,
        LandFraction = 1,
        DepositLayoutVersion = 1,
        ReliefMeters = 3,
        Mountains = 0,
        SurfaceFeatures = new(2, 6, 0.075, 19, 20, 0UL),
        Resources = new Dictionary<ResourceType, Richness>()
        {
            [ResourceType.Oil] = Richness.Rich,
            [ResourceType.Food] = Richness.Poor,
            [ResourceType.Rock] = Richness.Medium,
            [ResourceType.Gas] = Richness.Rich,
        },
    };

    /// <summary>
    /// This order is kept when Worlds.All concatenates the groups.
    /// </summary>
    public static IReadOnlyList<PlanetDefinition> All { get; } = [Ashfall, Glint];
}

public static class DeepPlanets
{
    public static readonly PlanetDefinition Rime = new()
    {
        Id = "gloam.rime",
        DisplayName = "Rime",
        Seed = 5929355343158050822UL,
        Biome = Biome.Barren,
        Radius = 800,
        LandFraction = 1,
        DepositLayoutVersion = 1,
        ReliefMeters = 3,
        Mountains = 0,
        SurfaceFeatures = new(5, 4, 0.065, 12, 12, 0UL),
        Resources = new Dictionary<ResourceType, Richness>()
        {
            [ResourceType.Oil] = Richness.Medium,
            [ResourceType.Food] = Richness.Rich,
            [ResourceType.Soil] = Richness.Rich,
            [ResourceType.Water] = Richness.Medium,
        },
    };

    public static readonly PlanetDefinition Lode = new()
    {
        Id = "gloam.lode",
        DisplayName = "Lode",
        Seed = 5498688733186097159UL,
        Biome = Biome.Barren,
        Radius = 650,
        LandFraction = 1,
        DepositLayoutVersion = 1,
        ReliefMeters = 3,
        Mountains = 0,
        SurfaceFeatures = new(7, 3, 0.08, 25, 18, 0UL),
        Resources = new Dictionary<ResourceType, Richness>()
        {
            [ResourceType.Oil] = Richness.Rich,
            [ResourceType.Food] = Richness.Medium,
            [ResourceType.Rock] = Richness.Poor,
            [ResourceType.Iridium] = Richness.Rich,
            [ResourceType.Water] = Richness.Poor,
        },
    };

    public static IReadOnlyList<PlanetDefinition> All { get; } = [Rime, Lode];
}
