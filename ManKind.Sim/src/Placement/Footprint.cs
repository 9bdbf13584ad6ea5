using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Placement;

/// <param name="MaxHeightRangeCm">Maximum difference between the lowest and highest cell in the footprint.</param>
public readonly record struct FootprintSpec(int Width, int Depth, int MaxHeightRangeCm);

/// <summary>Dense cell→structure map; 0 free.</summary>
public sealed class OccupancyMap
{
    /// <summary>
    /// This is indexed by CellId.ToIndex. 0 means free, so a stored structure id is always
    /// positive.
    /// </summary>
    private readonly int[] _owner;
    private readonly int _n;

    public OccupancyMap(PlanetGrid grid)
    {
        _n = grid.N;
        _owner = new int[grid.CellCount];
    }

    public int OwnerOf(CellId c) => _owner[c.ToIndex(_n)];
    public bool IsFree(CellId c) => _owner[c.ToIndex(_n)] == 0;

    /// <summary>
    /// Existing owners are overwritten without a check, so callers test freedom first, as Validate
    /// does. Release likewise clears regardless of owner.
    /// </summary>
    public void Occupy(IEnumerable<CellId> cells, int structureId)
    {
        // An id of 0 would read back as free.
        if (structureId <= 0) throw new ArgumentOutOfRangeException(nameof(structureId));
        foreach (var c in cells) _owner[c.ToIndex(_n)] = structureId;
    }

    public void Release(IEnumerable<CellId> cells)
    {
        foreach (var c in cells) _owner[c.ToIndex(_n)] = 0;
    }
}

public sealed class PlacementValidator
{
    private readonly PlanetTerrain _terrain;
    private readonly OccupancyMap _occupancy;
    // (center, radius in meters) per exclusion zone.
    private readonly List<(Vec3d Center, double RadiusMeters)> _exclusions = new();

    public PlacementValidator(PlanetTerrain terrain, OccupancyMap occupancy)
    {
        _terrain = terrain;
        _occupancy = occupancy;
    }

    public PlanetGrid Grid => _terrain.Grid;
    public bool IsFree(CellId c) => _occupancy.IsFree(c);

    /// <summary>A zone around a center where nothing may be placed.</summary>
    public void AddExclusion(Vec3d center, double radiusMeters) =>
        _exclusions.Add((center.Normalized(), radiusMeters));

    /// <param name="rotation">An odd turn swaps the footprint to depth-by-width; it stays cell-aligned.</param>
    public List<CellId> FootprintCells(CellId anchor, FootprintSpec spec, int rotation = 0) =>
        FootprintCells(_terrain.Grid, anchor, spec, rotation);

    /// <summary>The cells a footprint occupies from an anchor and a turn, without any saved state:
    /// exactly what every placement check uses, so a preview cannot disagree with the action. When
    /// the footprint does not fit within the anchor's own face, the shape is laid along the anchor's
    /// tangent axes instead, with overlapping cells collapsed.</summary>
    public static List<CellId> FootprintCells(PlanetGrid grid, CellId anchor, FootprintSpec spec, int rotation = 0)
    {
        int wCells = spec.Width, dCells = spec.Depth;
        if ((rotation & 1) == 1) (wCells, dCells) = (dCells, wCells);
        var cells = new List<CellId>(wCells * dCells);
        // This is the fast path when the whole rectangle stays on the anchor's face. Example: N =
        // 16, I = 14, width 3 gives 17 > 16, so the tangent path is taken.
        if (anchor.I + wCells <= grid.N && anchor.J + dCells <= grid.N)
        {
            for (int tj = 0; tj < dCells; tj++)
                for (int ti = 0; ti < wCells; ti++)
                    cells.Add(anchor with { I = anchor.I + ti, J = anchor.J + tj });
            return cells;
        }
        var p = grid.CellCenter(anchor);
        var ti2 = grid.CellCenter(grid.Neighbor(anchor, GridDir.PlusI)) - p;
        var tj2 = grid.CellCenter(grid.Neighbor(anchor, GridDir.PlusJ)) - p;
        // These project both one-cell steps onto the tangent plane at p, treating the cell center
        // as a unit vector.
        var e = ti2 - p * ti2.Dot(p);
        var n = tj2 - p * tj2.Dot(p);
        var seen = new HashSet<CellId>();
        for (int tj = 0; tj < dCells; tj++)
        for (int ti = 0; ti < wCells; ti++)
        {
            // CellOf maps each flat offset back to a cell. Near seams two offsets can land in one
            // cell, so the list may hold fewer than w*d cells.
            var c = grid.CellOf(p + e * ti + n * tj);
            if (seen.Add(c)) cells.Add(c);
        }
        return cells;
    }

    public PlacementResult Validate(CellId anchor, FootprintSpec spec, int rotation = 0) =>
        Validate(FootprintCells(anchor, spec, rotation), spec);

    public PlacementResult Validate(IReadOnlyList<CellId> cells, FootprintSpec spec)
    {
        int min = int.MaxValue, max = int.MinValue;
        // Checks run per cell in order, so only the first failing cell's first reason is reported:
        // land, then lava, then occupancy.
        foreach (var c in cells)
        {
            var f = _terrain.FlagsOf(c);
            if ((f & CellFlags.Land) == 0) return PlacementResult.NotLand;
            if ((f & CellFlags.Lava) != 0) return PlacementResult.Lava;
            if (!_occupancy.IsFree(c)) return PlacementResult.Occupied;
            int h = _terrain.Height(c);
            if (h < min) min = h;
            if (h > max) max = h;
        }
        // The range is strict. Example: heights 90, 100 and 130 give 40 cm, which passes a limit
        // of 40.
        if (max - min > spec.MaxHeightRangeCm) return PlacementResult.TooUneven;

        foreach (var (center, radiusMeters) in _exclusions)
        {
            // This uses cos t ≈ 1 - t²/2 with t = radius / planet radius. Example: 1000 m on a 1e6
            // m radius gives minDot = 1 - 5e-7. Any cell center inside that cap is excluded.
            double minDot = 1.0 - radiusMeters / Grid.Radius * (radiusMeters / Grid.Radius) / 2.0;
            foreach (var c in cells)
                if (Grid.CellCenter(c).Dot(center) > minDot) return PlacementResult.Excluded;
        }

        return PlacementResult.Ok;
    }
}
