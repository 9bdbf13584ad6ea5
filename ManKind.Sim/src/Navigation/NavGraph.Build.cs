using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Navigation;

public sealed partial class NavGraph
{
    /// <summary>
    /// Recomputes the regions of sector <paramref name="s"/>: its old regions are freed (and dropped
    /// from their neighbours), then every 4-connected set of walkable cells inside the sector becomes
    /// one region with its cell count, unit-direction centroid and one of its cells.
    /// </summary>
    private void BuildRegions(int s)
    {
        foreach (int id in _sectorRegions[s])
        {
            var old = _regions[id];
            foreach (int n in old.Neighbors) _regions[n].Neighbors.Remove(id);
            old.Neighbors.Clear();
            old.Alive = false;
            _freeIds.Push(id);
        }
        _sectorRegions[s].Clear();

        var b = SectorBounds(s);
        int n0 = Grid.N;
        for (int j = b.j0; j < b.j1; j++)
        for (int i = b.i0; i < b.i1; i++)
        {
            int idx = new CellId(b.Face, i, j).ToIndex(n0);
            _cellRegion[idx] = _walkable(idx) ? int.MaxValue : -1;   // MaxValue: walkable, not yet assigned
        }

        Span<CellId> nb = stackalloc CellId[4];
        var stack = new Stack<CellId>();
        for (int j = b.j0; j < b.j1; j++)
        for (int i = b.i0; i < b.i1; i++)
        {
            var start = new CellId(b.Face, i, j);
            if (_cellRegion[start.ToIndex(n0)] != int.MaxValue) continue;
            int id = AllocRegion(s);
            var r = _regions[id];
            r.AnyCell = start.ToIndex(n0);
            var sum = Vec3d.Zero;
            _cellRegion[r.AnyCell] = id;
            stack.Push(start);
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                r.CellCount++;
                sum += Grid.CellCenter(c);
                Grid.Neighbors(c, nb);
                foreach (var n in nb)
                {
                    if (n.Face != b.Face || n.I < b.i0 || n.I >= b.i1 || n.J < b.j0 || n.J >= b.j1) continue;
                    int ni = n.ToIndex(n0);
                    if (_cellRegion[ni] != int.MaxValue) continue;
                    _cellRegion[ni] = id;
                    stack.Push(n);
                }
            }
            r.Centroid = sum.Normalized();
        }
    }

    /// <summary>Relinks the regions of sector <paramref name="s"/> to every region they touch across the sector's rim.</summary>
    private void BuildEdges(int s)
    {
        foreach (int id in _sectorRegions[s])
        {
            foreach (int n in _regions[id].Neighbors) _regions[n].Neighbors.Remove(id);
            _regions[id].Neighbors.Clear();
        }
        var b = SectorBounds(s);
        int n0 = Grid.N;
        Span<CellId> nb = stackalloc CellId[4];
        for (int j = b.j0; j < b.j1; j++)
        for (int i = b.i0; i < b.i1; i++)
        {
            if (i != b.i0 && i != b.i1 - 1 && j != b.j0 && j != b.j1 - 1) continue;
            var c = new CellId(b.Face, i, j);
            int r = _cellRegion[c.ToIndex(n0)];
            if (r < 0) continue;
            Grid.Neighbors(c, nb);
            foreach (var n in nb)
            {
                int nr = _cellRegion[n.ToIndex(n0)];
                if (nr < 0 || nr == r || nr == int.MaxValue) continue;
                _regions[r].Neighbors.Add(nr);
                _regions[nr].Neighbors.Add(r);
            }
        }
    }
}
