namespace ManKind.Sim.Systems;

/// <summary>
/// A playable side of the war (<c>docs/systems.md</c> §16). The bundled slice
/// carries Haven, Hearthline and Wayfarer — each owns one home.
/// </summary>
public sealed record FactionDef(string Id, string Name, string HomeSystemId)
{
    /// <summary>
    /// Resolved from the id on each access rather than stored, so the record holds only the id.
    /// </summary>
    public StarSystemDef HomeSystem => StarSystems.ById(HomeSystemId);
}

public static class FactionCatalog
{
    public const string HavenId = "haven", HearthlineId = "hearthline", WayfarerId = "wayfarer";

    public static IReadOnlyList<FactionDef> All { get; } = Array.AsReadOnly(new[]
    {
        new FactionDef(HavenId, "Haven", "haven"),
        new FactionDef(HearthlineId, "Hearthline", "hearthline"),
        new FactionDef(WayfarerId, "Wayfarer", "wayfarer"),
    });

    /// <summary>Authored home worlds — the spawn anchors beside zone 0 (§14).</summary>
    public static IReadOnlyList<string> HomeWorlds { get; } =
        Array.AsReadOnly(new[] { "haven.cradle", "haven.kiln", "haven.shoal", "hearthline.hearth", "wayfarer.hearth" });

    /// <summary>
    /// Returns the position in HomeWorlds, or -1 when the planet is not an authored home world.
    /// </summary>
    public static int HomeWorldIndex(string planetId)
    {
        for (var i = 0; i < HomeWorlds.Count; i++) if (HomeWorlds[i] == planetId) return i;
        return -1;
    }

    /// <summary>
    /// Exact, case-sensitive match on Id; null when no side has that id.
    /// </summary>
    public static FactionDef? ById(string factionId) =>
        All.FirstOrDefault(f => f.Id == factionId);

    /// <summary>Forward compatibility: unknown side defaults to Haven.</summary>
    public static StarSystemDef HomeFor(string factionId) => (ById(factionId) ?? All[0]).HomeSystem;

    /// <summary>
    /// Same fallback as the string overload: an unknown FactionId resolves to Haven's home.
    /// </summary>
    public static StarSystemDef HomeFor(Simulation.PlayerProfile profile) => HomeFor(profile.FactionId);
}
