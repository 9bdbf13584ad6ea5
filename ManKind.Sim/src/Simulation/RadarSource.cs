/*
 * Immutable value record with byte constants for its Ship, Structure and Unit kinds.
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Simulation;

/// <summary>One live sensor position.</summary>
public readonly record struct RadarSource(int Owner, byte Kind, int Id, Vec3d Center, double Range)
{
    public const byte Ship = 0, Structure = 1, Unit = 2;
}
