using ManKind.Sim.Grid;

namespace ManKind.Sim.Simulation;

/// <summary>
/// The walkable ground around a footprint, split into the pieces the footprint would leave apart.
/// Each piece is flooded up to a budget of cells; a piece under the budget that is not the largest
/// is walled in by the footprint.
/// </summary>
public sealed class GroundSplit
{
    private readonly Dictionary<CellId, int> _piece;
    private readonly List<int> _sizes;
    private readonly int _main, _budget;

    private GroundSplit(Dictionary<CellId, int> piece, List<int> sizes, int main, int budget) =>
        (_piece, _sizes, _main, _budget) = (piece, sizes, main, budget);

    /// <summary>The split the footprint makes; null when it walls nothing in.</summary>
    public static GroundSplit? Of(PlanetGrid grid, Func<CellId, bool> walkable, IReadOnlyCollection<CellId> footprint, int budget = 4096)
    {
        var wall = footprint.ToHashSet();
        var piece = new Dictionary<CellId, int>();
        var sizes = new List<int>();
        var around = new CellId[4];
        var near = new CellId[4];
        foreach (var c in footprint)
        {
            grid.Neighbors(c, around);
            foreach (var start in around)
            {
                if (wall.Contains(start) || piece.ContainsKey(start) || !walkable(start)) continue;
                int id = sizes.Count, size = 0;
                var queue = new Queue<CellId>();
                piece[start] = id;
                queue.Enqueue(start);
                while (queue.Count > 0 && size < budget)
                {
                    var x = queue.Dequeue();
                    size++;
                    grid.Neighbors(x, near);
                    foreach (var nb in near)
                        if (!wall.Contains(nb) && !piece.ContainsKey(nb) && walkable(nb)) { piece[nb] = id; queue.Enqueue(nb); }
                }
                sizes.Add(queue.Count > 0 ? budget : size);
            }
        }
        int main = 0;
        for (int i = 1; i < sizes.Count; i++) if (sizes[i] > sizes[main]) main = i;
        bool any = false;
        for (int i = 0; i < sizes.Count; i++) any |= i != main && sizes[i] < budget;
        return any ? new GroundSplit(piece, sizes, main, budget) : null;
    }

    /// <summary>Whether the cell stands on a piece the footprint cuts off.</summary>
    public bool WalledIn(CellId cell) => _piece.TryGetValue(cell, out int id) && id != _main && _sizes[id] < _budget;

    /// <summary>Cells of the piece the cell stands on (capped at the budget); null off every piece.</summary>
    public int? SizeOf(CellId cell) => _piece.TryGetValue(cell, out int id) ? _sizes[id] : null;
}
