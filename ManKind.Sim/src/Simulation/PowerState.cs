namespace ManKind.Sim.Simulation;

using System.Collections.Frozen;

public sealed partial class PlanetSimulation
{
  /// <summary>A powered group's books for one moment: the head building, its owner, supply,
  /// demand and what is used.</summary>
  public sealed record GroupPower(int Head, int Owner, int Supply, int Demand, int Used);

  /// <summary>This tick's power picture: every group's books, and the set of groups that ran.</summary>
  public sealed record PowerState(
    IReadOnlyDictionary<int, GroupPower> Groups,
    IReadOnlySet<int> Running);
}
