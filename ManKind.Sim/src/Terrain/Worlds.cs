/*
 * Joins every planet group into one list and looks planets up by id or name.
 */
namespace ManKind.Sim.Terrain;

/// The worlds a colony can live on.
public static class Worlds
{
    public static IReadOnlyList<PlanetDefinition> All { get; } = [.. StarterPlanets.All,
        .. FrontierPlanets.All, .. DeepPlanets.All, .. GalaxyPlanets.All];

    /// <summary>
    /// Returns the first match in All order, or the default value when none matches.
    /// </summary>
    public static PlanetDefinition ById(string id) => All.FirstOrDefault(p => p.Id == id);

    public static PlanetDefinition ByName(string name)
        => All.FirstOrDefault(p => p.DisplayName.Equals(name, StringComparison.OrdinalIgnoreCase));
}
