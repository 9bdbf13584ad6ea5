/*
 * Immutable per-cell terrain reading: height in whole centimetres, with flag bits exposed as
 * booleans.
 */
using ManKind.Sim.Grid;

namespace ManKind.Sim.Terrain;

public readonly record struct TerrainSample(CellId Cell, int HeightCm, CellFlags Flags)
{
    /// <summary>
    /// For example, 250 cm gives 2.5 m.
    /// </summary>
    public double HeightMeters => HeightCm / 100d;
    public bool IsLand => (Flags & CellFlags.Land) != 0;
    public bool IsLava => (Flags & CellFlags.Lava) != 0;
    public bool IsSteep => (Flags & CellFlags.Steep) != 0;
}
