using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Simulation;

/// <summary>Breadth-first walk over the grid cells around a center point. A cell is inside
/// when its center lies within the range along the sphere; the walk goes on through
/// neighbors of cells within the range padded by two cell sizes.</summary>
public sealed class SphericalSurvey
{
    private readonly PlanetGrid _grid;
    private readonly Queue<CellId> _pending = [];
    private readonly HashSet<CellId> _seen = [];
    private readonly double _limitSquared;
    private readonly double _paddedSquared;

    public SphericalSurvey(PlanetGrid grid, Vec3d center, double rangeMeters)
    {
        ArgumentNullException.ThrowIfNull(grid);
        // A zero or non-finite center has no direction to normalize.
        if (!double.IsFinite(center.LengthSquared) || center.LengthSquared <= 0)
            throw new ArgumentOutOfRangeException(nameof(center));
        if (!double.IsFinite(rangeMeters) || rangeMeters <= 0)
            throw new ArgumentOutOfRangeException(nameof(rangeMeters));
        _grid = grid;
        Center = center.Normalized();
        RangeMeters = rangeMeters;
        // Chords on the unit sphere of the range and of the range padded by two cells.
        double limitChord = 2 * DetMath.Sin(Math.Min(Math.PI, rangeMeters / grid.Radius) / 2);
        double paddedChord = 2 * DetMath.Sin(Math.Min(Math.PI, (rangeMeters + 2 * grid.CellSize) / grid.Radius) / 2);
        _limitSquared = limitChord * limitChord;
        _paddedSquared = paddedChord * paddedChord;
        // Marked seen before queueing, so neighbors never queue the start cell again.
        _seen.Add(grid.CellOf(Center));
        _pending.Enqueue(grid.CellOf(Center));
    }

    public Vec3d Center { get; }
    public double RangeMeters { get; }
    public int VisitedCellCount { get; private set; }
    public bool IsComplete => _pending.Count == 0;

    /// <summary>Claims the next cell in the walk. <paramref name="inside"/> marks the cells
    /// whose centers lie within range; the rest belong to the padded walk alone.</summary>
    public bool Visit(out CellId cell, out bool inside)
    {
        // Assigned before the early return, as out parameters must be.
        inside = false;
        if (!_pending.TryDequeue(out cell)) return false;
        VisitedCellCount++;
        double distance = (_grid.CellCenter(cell) - Center).LengthSquared;
        inside = distance <= _limitSquared;
        // Cells past the limit but inside the padding still spread, reaching inside cells behind
        // them; beyond it the walk stops.
        if (distance <= _paddedSquared)
            for (int i = 0; i < 4; i++)
            {
                var next = _grid.Neighbor(cell, (GridDir)i);
                if (_seen.Add(next)) _pending.Enqueue(next);
            }
        return true;
    }
}
