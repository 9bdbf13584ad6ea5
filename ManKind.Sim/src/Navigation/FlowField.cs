using ManKind.Sim.Grid;

namespace ManKind.Sim.Navigation;

/// <summary>
/// Steps to a goal cell over the walkable cells of a set of regions (a breadth-first flood from the
/// goal across 4-neighbours). Holds only the cells it reaches, so its size follows the corridor.
/// </summary>
public sealed class FlowField
{
    private readonly PlanetGrid _grid;
    private readonly Dictionary<int, int> _steps = new();

    private FlowField(PlanetGrid grid, CellId goal)
    {
        _grid = grid;
        Goal = goal;
    }

    public CellId Goal { get; }

    /// <summary>Floods from <paramref name="goal"/> over walkable cells whose region is in <paramref name="regions"/> (the goal always counts).</summary>
    public static FlowField BuildWithin(NavGraph nav, CellId goal, IReadOnlySet<int> regions)
    {
        var grid = nav.Grid;
        var field = new FlowField(grid, goal);
        int n = grid.N;
        var queue = new Queue<CellId>();
        field._steps[goal.ToIndex(n)] = 0;
        queue.Enqueue(goal);
        Span<CellId> around = stackalloc CellId[4];
        while (queue.Count > 0)
        {
            var c = queue.Dequeue();
            int next = field._steps[c.ToIndex(n)] + 1;
            grid.Neighbors(c, around);
            foreach (var nb in around)
            {
                int idx = nb.ToIndex(n);
                if (field._steps.ContainsKey(idx) || !nav.IsWalkable(nb) || !regions.Contains(nav.RegionOfIndex(idx))) continue;
                field._steps[idx] = next;
                queue.Enqueue(nb);
            }
        }
        return field;
    }

    public bool Contains(CellId cell) => _steps.ContainsKey(cell.ToIndex(_grid.N));

    /// <summary>Steps from <paramref name="cell"/> to the goal; -1 where the field does not reach.</summary>
    public int StepsToGoal(CellId cell) => _steps.TryGetValue(cell.ToIndex(_grid.N), out int s) ? s : -1;

    /// <summary>The neighbour one step nearer the goal (the first in neighbour order); false on the goal or off the field.</summary>
    public bool TryGetNext(CellId cell, out CellId next)
    {
        next = cell;
        int here = StepsToGoal(cell);
        if (here <= 0) return false;
        Span<CellId> around = stackalloc CellId[4];
        _grid.Neighbors(cell, around);
        foreach (var nb in around)
            if (StepsToGoal(nb) == here - 1) { next = nb; return true; }
        return false;
    }
}
