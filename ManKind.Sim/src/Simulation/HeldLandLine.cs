namespace ManKind.Sim.Simulation;

/// <summary>One held land's line: the place, the line, the player and their name, the counts of
/// structures, cores, cells, scarce structures and scarce deposits, and the seconds the player has been away.</summary>
public sealed record HeldLandLine(string Place, string Line, int Player, string Name, int Structures, int Cores, int Cells, int ScarceStructures, int ScarceDeposits, long SecondsAway);
