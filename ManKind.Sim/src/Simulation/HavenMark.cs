namespace ManKind.Sim.Simulation;

/// <summary>A persistent mark that this player has once completed a starting
/// Haven.</summary>
public enum HavenMark : byte
{
    /// <summary>
    /// Members are numbered from zero, so Tl1At is the default mark.
    /// </summary>
    Tl1At,

    LeftAt,

    Tl1Part,
}
