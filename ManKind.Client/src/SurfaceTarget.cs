using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;

namespace ManKind.Client;

/// <summary>
/// A surface pick: the cell hit and, where a structure sits there, its anchor, id, kind and standing.
/// </summary>
public sealed record SurfaceTarget(
    TargetKind Kind,
    CellId Cell,
    CellId Anchor = default,
    int Id = 0,
    StructureKind Structure = default,
    bool Finished = false,
    bool Running = false,
    int FreeSlots = 0,
    int Unpaid = 0,
    double NearestUnselectedMeters = double.PositiveInfinity,
    string Name = "",
    bool ShipIdle = false,
    int FreeBerths = 0)
{
    /// <summary>
    /// A terrain pick anchors at the cell itself.
    /// </summary>
    public static SurfaceTarget Terrain(CellId cell) => new(TargetKind.Terrain, cell, cell);
    /// <summary>
    /// A single shared instance; as a record it is compared by value, not by reference.
    /// </summary>
    public static SurfaceTarget Nothing { get; } = new(TargetKind.Nothing, default);
}
