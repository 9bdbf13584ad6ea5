using ManKind.Sim.Grid;

namespace ManKind.Client;

/// <summary>
/// What one surface place presently means -- the single decision the fleet order, the land
/// commander and the tile inspector all consume, so they cannot disagree about whether a place is
/// enemy territory, a cell belonging to nobody, a stationary target or an occupied destination.
/// </summary>
public readonly record struct SurfacePick(
    SurfacePickKind Kind,
    int Id = 0,
    int Owner = 0,
    CellId? Cell = null);
