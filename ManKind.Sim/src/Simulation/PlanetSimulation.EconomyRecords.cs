namespace ManKind.Sim.Simulation;

using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;

public sealed partial class PlanetSimulation
{
  /// <summary>Storage pool totals: what is stored and what is already reserved, by key.</summary>
  private sealed record PoolTotals(
    Dictionary<int, long> Storage, Dictionary<int, long> Reserved);

  /// <summary>What extraction handed out this tick: the rates, the shares per city core,
  /// and the pool totals.</summary>
  private sealed class ExtractionShares
  {
    /// <summary>
    /// Must be assigned before use; each array holds one rate per slot.
    /// </summary>
    public Dictionary<int, long[]> Rates = null!;
    /// <summary>
    /// Filled during extraction, so it starts empty rather than null.
    /// </summary>
    public readonly Dictionary<int, long[]> ByCore = new();
    /// <summary>
    /// Must be assigned before use.
    /// </summary>
    public PoolTotals Pools = null!;
  }

  /// <summary>A building's shift: the building, whether it has the power to run, and the
  /// city cores it works for.</summary>
  private sealed record ShiftPlan(
    StructureState Building, bool Runs, List<int> Cores);
}
