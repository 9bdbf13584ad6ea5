/*
 * Splits the planet grid into square sectors of up to SectorSize cells per side, keeps a region id
 * for each cell and a list of region ids for each sector, and searches for region paths with A*
 * over region centroids. The constructor builds regions for every sector before building any
 * edges, and Invalidate keeps that order. Invalidate rebuilds regions only in touched sectors, but
 * rebuilds edges in those sectors and in sectors adjacent to them. Region slots are recycled
 * through a free-id stack rather than removed from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Navigation;

public sealed partial class NavGraph
{
    public const int SectorSize = 16;

    private readonly Func<int, bool> _walkable;
    private readonly int _sectorsPerEdge;
    /// <summary>
    /// Indexed by flat cell index; a negative entry marks a cell that IsWalkable reports as not
    /// walkable.
    /// </summary>
    private readonly int[] _cellRegion;
    private readonly List<int>[] _sectorRegions;
    private readonly List<Region> _regions = new();
    /// <summary>
    /// AllocRegion pops these ids before it grows _regions, so ids stay stable list positions.
    /// </summary>
    private readonly Stack<int> _freeIds = new();
    /// <summary>
    /// Filled on the first SectorCenter call and then reused.
    /// </summary>
    private Vec3d[]? _sectorCenters;

    public PlanetGrid Grid { get; }

    /// <summary>
    /// Instances are reused when their id is recycled, so the fields are reassigned rather than
    /// constructed fresh.
    /// </summary>
    public sealed class Region
    {
        public int Id;
        public int Sector;
        public bool Alive;
        public int CellCount;
        public Vec3d Centroid;
        public int AnyCell;
        public readonly HashSet<int> Neighbors = new();
    }

    public NavGraph(PlanetGrid grid, Func<int, bool> walkable)
    {
        Grid = grid;
        _walkable = walkable;
        // Ceiling division: with N=40 there are 3 sectors per edge, and the last one is 8 cells
        // wide.
        _sectorsPerEdge = (grid.N + SectorSize - 1) / SectorSize;
        _cellRegion = new int[grid.CellCount];
        _sectorRegions = new List<int>[6 * _sectorsPerEdge * _sectorsPerEdge];
        for (int s = 0; s < _sectorRegions.Length; s++) _sectorRegions[s] = new List<int>();

        for (int s = 0; s < _sectorRegions.Length; s++) BuildRegions(s);
        for (int s = 0; s < _sectorRegions.Length; s++) BuildEdges(s);
    }

    /// <summary>
    /// Scans the whole list, skipping slots that are not Alive.
    /// </summary>
    public int RegionCount => _regions.Count(r => r.Alive);
    public int SectorCount => _sectorRegions.Length;
    public Region GetRegion(int id) => _regions[id];
    public int RegionOf(CellId c) => _cellRegion[c.ToIndex(Grid.N)];
    public int RegionOfIndex(int cellIndex) => _cellRegion[cellIndex];
    public bool IsWalkable(CellId c) => _cellRegion[c.ToIndex(Grid.N)] >= 0;

    /// <summary>
    /// Same ordering as CellId.ToIndex, at sector granularity. With N=40, the cell (face 2, I=17,
    /// J=35) falls in sector (2*3+2)*3+1 = 25.
    /// </summary>
    public int SectorOf(CellId c) =>
        ((int)c.Face * _sectorsPerEdge + c.J / SectorSize) * _sectorsPerEdge + c.I / SectorSize;

    /// <summary>
    /// Cheap partial rebuild: recompute regions for every sector that intersects
    /// <paramref name="cells"/>, and edges for those sectors and their neighbours.
    /// </summary>
    public void Invalidate(IEnumerable<CellId> cells)
    {
        var dirty = new HashSet<int>();
        foreach (var c in cells) dirty.Add(SectorOf(c));
        var edgeDirty = new HashSet<int>(dirty);
        // Adds sectors across every boundary, including ones on other faces, because their edges
        // may point at regions that were just rebuilt.
        foreach (var s in dirty) edgeDirty.UnionWith(NeighborSectors(s));

        foreach (var s in dirty) BuildRegions(s);
        foreach (var s in edgeDirty) BuildEdges(s);
    }

    public Vec3d SectorCenter(int s)
    {
        if (_sectorCenters == null)
        {
            var centres = new Vec3d[_sectorRegions.Length];
            for (int k = 0; k < centres.Length; k++)
            {
                var b = SectorBounds(k);
                // Uses the lattice corner midway across the sector. For the partial sector
                // spanning I 32..40, that is corner 36.
                centres[k] = Grid.CornerDirection(b.Face, (b.i0 + b.i1) / 2, (b.j0 + b.j1) / 2);
            }
            _sectorCenters = centres;
        }
        return _sectorCenters[s];
    }

    /// <summary>Enumerate sectors whose centre is within <paramref name="radiusMeters"/> of <paramref name="center"/>.</summary>
    public List<int> SectorsWithin(Vec3d center, double radiusMeters)
    {
        // Pads the radius by 1.5 sector widths and converts it to an angle. For unit vectors the
        // chord length never exceeds the angle, so the test leans toward including sectors.
        double ang = (radiusMeters + SectorSize * Grid.CellSize * 1.5) / Grid.Radius;
        var result = new List<int>();
        for (int s = 0; s < _sectorRegions.Length; s++)
            if ((SectorCenter(s) - center).Length <= ang) result.Add(s);
        return result;
    }

    private HashSet<int> NeighborSectors(int s)
    {
        var b = SectorBounds(s);
        var result = new HashSet<int>();
        Span<CellId> nb = stackalloc CellId[4];
        for (int j = b.j0; j < b.j1; j++)
        for (int i = b.i0; i < b.i1; i++)
        {
            // Only cells on the sector's border ring can have a neighbour in another sector.
            if (i != b.i0 && i != b.i1 - 1 && j != b.j0 && j != b.j1 - 1) continue;
            Grid.Neighbors(new CellId(b.Face, i, j), nb);
            foreach (var n in nb)
            {
                int so = SectorOf(n);
                if (so != s) result.Add(so);
            }
        }
        return result;
    }

    private (CubeFace Face, int i0, int j0, int i1, int j1) SectorBounds(int s)
    {
        int per2 = _sectorsPerEdge * _sectorsPerEdge;
        int f = s / per2;
        int rem = s % per2;
        int sj = rem / _sectorsPerEdge, si = rem % _sectorsPerEdge;
        int i0 = si * SectorSize, j0 = sj * SectorSize;
        // Upper bounds are exclusive and clamped so the last sector on an edge can be narrower.
        return ((CubeFace)f, i0, j0, Math.Min(Grid.N, i0 + SectorSize), Math.Min(Grid.N, j0 + SectorSize));
    }

    // ---------------------------- regions -------------------------------------
    private int AllocRegion(int sector)
    {
        int id;
        if (_freeIds.Count > 0)
        {
            id = _freeIds.Pop();
        }
        else
        {
            id = _regions.Count;
            _regions.Add(new Region { Id = id });
        }
        var r = _regions[id];
        r.Sector = sector;
        r.Alive = true;
        r.CellCount = 0;
        // Centroid and AnyCell are not reset here and keep any earlier values.
        r.Neighbors.Clear();
        _sectorRegions[sector].Add(id);
        return id;
    }

    // ---------------------------- queries -------------------------------------
    /// <summary>Region sequence from <paramref name="start"/>'s region to <paramref name="goal"/>'s region, or null.</summary>
    public List<int>? FindRegionPath(CellId start, CellId goal)
    {
        int a = RegionOf(start), b = RegionOf(goal);
        // A negative region means that endpoint is not walkable.
        if (a < 0 || b < 0) return null;
        if (a == b) return new List<int> { a };

        var goalC = _regions[b].Centroid;
        // Uses chord length between centroids, the same measure as the edge costs. Because it
        // obeys the triangle inequality, the heuristic stays consistent.
        double Heur(int r) => (_regions[r].Centroid - goalC).Length * Grid.Radius;

        var open = new PriorityQueue<int, double>();
        var g = new Dictionary<int, double> { [a] = 0 };
        var came = new Dictionary<int, int>();
        open.Enqueue(a, Heur(a));
        while (open.TryDequeue(out var cur, out _))
        {
            if (cur == b)
            {
                var path = new List<int> { cur };
                while (came.TryGetValue(cur, out cur)) path.Add(cur);
                path.Reverse();
                return path;
            }
            double gc = g[cur];
            var cc = _regions[cur].Centroid;
            foreach (int nb in _regions[cur].Neighbors)
            {
                double ng = gc + (_regions[nb].Centroid - cc).Length * Grid.Radius;
                // Older queue entries are not removed, so a region can be dequeued again, but
                // relaxing from it then finds nothing cheaper.
                if (g.TryGetValue(nb, out double old) && old <= ng) continue;
                g[nb] = ng;
                came[nb] = cur;
                open.Enqueue(nb, ng + Heur(nb));
            }
        }
        // Reached when the goal region is not connected to the start region.
        return null;
    }
}
