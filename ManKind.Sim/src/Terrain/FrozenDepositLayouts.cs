namespace ManKind.Sim.Terrain;

/// <summary>
/// Deposit layouts frozen for a planet at one <see cref="PlanetDefinition.DepositLayoutVersion"/>, which
/// take precedence over generated deposits. A layout applies only to the definition it was recorded for
/// (same id, seed and layout version). This repository records none, so every planet generates its deposits.
/// </summary>
internal static class FrozenDepositLayouts
{
    private static readonly Dictionary<(string Id, ulong Seed, int Version), IReadOnlyList<Deposit>> Layouts = new();

    /// <summary>The frozen deposits for this definition, or null when none is recorded.</summary>
    public static IReadOnlyList<Deposit> Resolve(PlanetDefinition def) =>
        Layouts.TryGetValue((def.Id, def.Seed, def.DepositLayoutVersion), out var deposits) ? deposits : null;
}
