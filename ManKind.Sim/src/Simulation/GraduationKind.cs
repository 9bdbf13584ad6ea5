namespace ManKind.Sim.Simulation;

/// <summary>Which graduation kind a player is considering.</summary>
public enum GraduationKind : byte
{
    /// <summary>
    /// Zero value, so an unset kind reads as New.
    /// </summary>
    New,
    Tl1,
    Early,
    Reopening,
}
