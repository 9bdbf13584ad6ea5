namespace ManKind.Sim.Simulation;

/// <summary>One production plan's visit to the due list: which plan, which op it
/// ran, the verdict, the count, whether a player was attended when it occurred,
/// and whether a standing shelter sheltered it.</summary>
public readonly record struct PlanAct(int Owner, int Plan, ManKind.Sim.Units.PlanOp Op, CommandResult Result, int Count, bool Attended, bool Shelter = false);
