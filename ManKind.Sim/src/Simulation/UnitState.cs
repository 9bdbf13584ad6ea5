/*
 * Mutable record of one unit: owner, kind, double-precision position and speed, an optional move
 * goal and cargo, damage, and an optional idle-since time.
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

public sealed class UnitState
{
    public int Id { get; set; }
    public int Owner { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public double Speed { get; set; }
    public UnitKind Kind { get; set; }
    public CellId? MoveGoal { get; set; }
    public ResourceType? CargoResource { get; set; }
    public long CargoGrams { get; set; }
    public int Damage { get; set; }
    public long? IdleSince { get; set; }
}
