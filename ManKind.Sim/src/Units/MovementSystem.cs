using ManKind.Sim.Grid;
using ManKind.Sim.Navigation;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Units;

/// <summary>
/// Orders big enough to serve a whole crowd (a platoon, a convoy, an evacuation): the flow is
/// rebuilt over the corridor between the units' regions and the goal, so it stays small no matter
/// how much of the planet is open; units release individually just by having walked off it again.
/// </summary>
public sealed class MovementSystem
{
    private readonly NavGraph _nav;
    private readonly UnitStore _units;
    private readonly PlanetGrid _grid;

    /// A unit deflected this many ticks without any distance gained is released, so it stops
    /// being pushed around forever once the pack has settled past it.
    public const int StallReleaseTicks = 300;

    /// One goal with a corridor of regions around it. The terrain is sphere-aware (straight
    /// lines between two points of a sphere cross rock), so the corridor comes from regions
    /// rather than a grid line. A unit joins once its own region is on the corridor and it
    /// stands on the flow built over it.
    public sealed class MoveOrder
    {
        public int Id;
        public FlowField? Field = null;
        public CellId Goal;
        public int Members;
        public int ArriveSteps;

        /// Units that have released this order.
        public int Arrived;

        /// Where the goal cell is, for the last leg into it.
        public Vec3d GoalCenter;

        /// How far a marched unit has to be from this order's goal, in meters: tight enough that
        /// nobody stops in the middle, the open end when they are spread over several radii.
        public double ArrivalRadius(double separation) =>
            System.Math.Sqrt((Arrived + 1) * separation * separation / System.Math.PI) * 1.4 + separation;

        /// Whether a unit that stops gaining ground gives this order up.
        public bool ReleaseWhenStalled;
    }

    /// Everything that currently has a destination.
    public int ActiveOrders => _orders.Count;

    /// Units that have a destination and are not blocked. Recomputed each tick.
    public int MovingUnits { get; private set; }

    /// The order a unit is walking under (a destination, a guard post, ...), or null.
    public MoveOrder? GetOrder(int id) => _orders.GetValueOrDefault(id);

    private readonly Dictionary<int, MoveOrder> _orders = [];
    private int _nextOrder = 1;

    /// Diameter of a body, in meters. Bodies are pushed apart until none overlaps, so this is
    /// also the spacing a crowd keeps between two units once they stop.
    public double SeparationRadius { get; set; } = 1.6;

    public MovementSystem(NavGraph nav, UnitStore units)
    {
        _nav = nav;
        _units = units;
        _grid = nav.Grid;
    }

    /// <summary>
    /// Sends units to a cell. Units that cannot reach any region of the corridor, or do not
    /// stand on the flow built over it, are simply left where they are.
    ///
    /// <paramref name="releaseWhenStalled"/> tells a unit to give the order up when it
    /// stops making ground instead of waiting for the goal forever.
    /// </summary>
    public int IssueMove(IReadOnlyList<int> unitIds, CellId goal, bool releaseWhenStalled = false)
    {
        // Ids that no longer resolve to a unit are dropped before planning, so stale or removed
        // ids never reach the corridor or the member count.
        var (corridor, indices) = Corridors(unitIds.Select(_units.IndexOf).Where(i => i >= 0), goal);
        if (corridor.Count == 0) return -1;

        // The flow is built only over the corridor regions, so its size follows the group's paths
        // and not the open area of the planet.
        var field = FlowField.BuildWithin(_nav, goal, corridor);
        var order = new MoveOrder
        {
            Id = _nextOrder++,
            Field = field,
            Goal = goal,
            GoalCenter = _grid.CellCenter(goal),
            ReleaseWhenStalled = releaseWhenStalled,

            // Roughly how many cells a full crowd needs to settle around the goal: one and a
            // half times the radius of the disc it packs into.
            ArriveSteps = 1 + (int)System.Math.Ceiling(
                System.Math.Sqrt(indices.Count * SeparationRadius * SeparationRadius / System.Math.PI)
                * 1.5 / _grid.CellSize),
        };

        foreach (var i in indices)
        {
            // A unit that can reach the corridor but stands outside the flow built over it is left
            // on whatever order it had before.
            if (!field.Contains(_grid.CellOf(_units.Position[i]))) continue;

            // Any previous order is released first, so its member count drops and an emptied order
            // is removed before the unit joins this one.
            Release(i);
            _units.Order[i] = order.Id;
            _units.Stalled[i] = 0;
            // int.MaxValue means no step count reached yet, so the first measured distance always
            // counts as progress.
            _units.BestSteps[i] = int.MaxValue;
            order.Members++;
        }

        // An order nobody stands on is never stored, so every stored order has at least one
        // member.
        if (order.Members == 0) return -1;

        // The id stays consumed even when -1 is returned, so order ids are never reused.
        _orders[order.Id] = order;
        return order.Id;
    }

    /// <summary>
    /// The corridor of regions around a goal and the units that walk it: each unit's own
    /// region path to the goal with its neighbours for margin, and the units among the
    /// candidates that have such a path.
    /// </summary>
    private (HashSet<int> Corridor, List<int> Joined) Corridors(IEnumerable<int> indices, CellId goal)
    {
        var corridor = new HashSet<int>();
        var seen = new HashSet<int>();
        var members = new List<int>();

        foreach (var idx in indices)
        {
            var from = _grid.CellOf(_units.Position[idx]);
            var region = _nav.RegionOf(from);
            if (region < 0) continue; // Standing on a missing cell.

            // Only the first unit of each region pays for a region path search; later units from
            // the same region join on that result.
            if (seen.Add(region))
            {
                var path = _nav.FindRegionPath(from, goal);
                // With no path the region stays in seen, so a later unit from that region is added
                // to the members without a new search.
                if (path == null) continue;

                foreach (var r in path)
                {
                    corridor.Add(r);
                    // Neighbouring regions are added for margin, so a unit pushed slightly off its
                    // own path still stands on the flow.
                    foreach (var neighbor in _nav.GetRegion(r).Neighbors) corridor.Add(neighbor);
                }
            }

            members.Add(idx);
        }

        return (corridor, members);
    }

    /// <summary>
    /// Steps every unit with an order by <paramref name="dt"/> seconds: along its flow toward the
    /// goal at its speed, pushed off overlapping bodies. A unit releases on arriving, on settling
    /// against a member of its order that already stopped near the goal, on walking off the flow,
    /// or - when its order says so - on stalling.
    /// </summary>
    public void Tick(double dt)
    {
        int n = _grid.N;
        double radius = _grid.Radius;
        var buckets = new Dictionary<int, List<int>>();
        for (var i = 0; i < _units.Count; i++)
        {
            var idx = _grid.CellOf(_units.Position[i]).ToIndex(n);
            if (!buckets.TryGetValue(idx, out var bucket)) buckets[idx] = bucket = new List<int>(2);
            bucket.Add(i);
        }
        MovingUnits = 0;
        for (var i = 0; i < _units.Count; i++)
        {
            if (_units.Order[i] <= 0 || !_orders.TryGetValue(_units.Order[i], out var order)) continue;
            var pos = _units.Position[i];
            var cell = _grid.CellOf(pos);
            int steps = order.Field!.StepsToGoal(cell);
            if (steps < 0 || (order.GoalCenter - pos).Length * radius <= order.ArrivalRadius(SeparationRadius)
                || (steps <= order.ArriveSteps && BlockedAt(i, cell, order.Id, radius, n, buckets)))
            {
                Release(i);
                continue;
            }
            if (steps < _units.BestSteps[i]) { _units.BestSteps[i] = steps; _units.Stalled[i] = 0; }
            else if (++_units.Stalled[i] >= StallReleaseTicks && order.ReleaseWhenStalled) { Release(i); continue; }

            var target = order.Field.TryGetNext(cell, out var next) ? _grid.CellCenter(next) : order.GoalCenter;
            var heading = Tangent(target - pos, pos);
            if (heading.LengthSquared == 0) continue;
            var push = Vec3d.Zero;
            Repulse(i, cell.ToIndex(n), radius, buckets, ref push);
            for (var d = 0; d < 4; d++) Repulse(i, _grid.Neighbor(cell, (GridDir)d).ToIndex(n), radius, buckets, ref push);
            var way = heading.Normalized() + Tangent(push, pos);
            if (way.LengthSquared == 0) continue;
            var velocity = way.Normalized() * _units.Speed[i];
            // Never past the next waypoint in one step.
            var step = System.Math.Min(_units.Speed[i] * dt / radius, (target - pos).Length);
            var moved = (pos + way.Normalized() * step).Normalized();
            var movedCell = _grid.CellOf(moved);
            if (!_nav.IsWalkable(movedCell) || !order.Field.Contains(movedCell)) { _units.Velocity[i] = Vec3d.Zero; continue; }
            _units.Position[i] = moved;
            _units.Velocity[i] = velocity;
            MovingUnits++;
        }
        ResolveOverlaps(buckets);
    }

    /// <summary>
    /// Brings every flow field that spans any of the given cells in line with how the terrain is
    /// now, and lets go of units the new shape has cut off: the order keeps its goal (moved to
    /// the nearest walkable cell if it has turned to rock) and its corridor is rebuilt over the
    /// regions as they are.
    ///
    /// Call this whenever terrain changes, with the cells that changed: orders whose field
    /// spans none of them keep the flows they already have.
    /// </summary>
    public void Replan(IReadOnlyList<CellId> cells)
    {
        if (_orders.Count == 0) return;

        // Regions are rebuilt in place by the navigation, so a corridor is a flood over the
        // regions that are there now; units no longer on it are let go below. A goal that is now
        // rock walks to the nearest open cell instead of being let go.
        foreach (var order in _orders.Values.Where(o => cells.Any(o.Field!.Contains)).OrderBy(o => o.Id).ToList())
        {
            // If no walkable cell turns up within the bound, the goal is kept as it is and the
            // field is rebuilt towards it anyway.
            if (!_nav.IsWalkable(order.Goal))
                if (NearestWalkable(order.Goal) is { } nearest)
                {
                    order.Goal = nearest;
                    order.GoalCenter = _grid.CellCenter(nearest);
                }

            var unitIds = new List<int>();
            for (var i = 0; i < _units.Count; i++)
                if (_units.Order[i] == order.Id) unitIds.Add(i);

            var (corridor, members) = Corridors(unitIds, order.Goal);
            var field = corridor.Count > 0 ? FlowField.BuildWithin(_nav, order.Goal, corridor) : null;
            // With no corridor the old field is kept, but every unit is still released below
            // because field is null.
            if (field != null) order.Field = field; // Otherwise the order keeps what it had.

            foreach (var i in unitIds)
                if (field != null && field.Contains(_grid.CellOf(_units.Position[i])))
                {
                    // Units kept on the rebuilt flow get their progress tracking reset, as the
                    // step counts of the old field no longer compare.
                    _units.Stalled[i] = 0;
                    _units.BestSteps[i] = int.MaxValue;
                }
                else Release(i);
        }
    }

    /// <summary>The walkable cell nearest to a cell, found by a breadth-first walk over grid
    /// neighbours; null if none turns up within the search bound.</summary>
    internal CellId? NearestWalkable(CellId from)
    {
        var seen = new HashSet<CellId> { from };
        var queue = new Queue<CellId>();
        queue.Enqueue(from);

        // Bounded: a goal that has turned into rock, far from every component.
        Span<CellId> neighbors = stackalloc CellId[4];
        // The bound caps the search at 4096 visited cells; past that null is returned instead of
        // flooding the grid.
        while (queue.Count > 0 && seen.Count < 4096)
        {
            var cell = queue.Dequeue();
            if (_nav.IsWalkable(cell)) return cell;

            // Always four neighbours per cell, matching the stack buffer size.
            _grid.Neighbors(cell, neighbors);
            foreach (var n in neighbors)
                if (seen.Add(n))
                    queue.Enqueue(n);
        }
        return null;
    }

    /// <summary>Takes an existing unit off the simulation. Returns false if it does not exist.</summary>
    public bool Remove(int unitId)
    {
        var index = _units.IndexOf(unitId);
        if (index < 0) return false;

        // Released before removal so the order's member count drops while the index still names
        // this unit.
        Release(index);
        _units.RemoveAt(index);
        return true;
    }

    /// <summary>Stops the given units where they stand.</summary>
    public void Stop(IReadOnlyList<int> unitIds)
    {
        foreach (var id in unitIds)
        {
            var index = _units.IndexOf(id);
            // Only units that currently have an order are released, so idle units keep their
            // LastOrder and IdleSince.
            if (index >= 0 && _units.Order[index] > 0) Release(index);
        }
    }

    private void Release(int index)
    {
        // The unit is idle again from now on: let it go where it is.
        var orderId = _units.Order[index];
        if (orderId > 0)
        {
            _units.LastOrder[index] = orderId;
            _units.IdleSince[index] = _units.Now();
        }

        // Every release, at the goal or not, counts into Arrived, which widens ArrivalRadius for
        // the units still walking.
        if (orderId > 0 && _orders.TryGetValue(orderId, out var order))
        {
            order.Arrived++;
            if (--order.Members <= 0) _orders.Remove(orderId);
        }

        _units.Order[index] = -1;
        _units.Velocity[index] = Vec3d.Zero;
    }

    private void ResolveOverlaps(Dictionary<int, List<int>> oldBuckets)
    {
        int n = _units.Count, sphereN = _grid.N;
        // Positions are unit vectors, so the separation is divided by the planet radius to compare
        // in the same scale.
        double sep = SeparationRadius / _grid.Radius;

        // Bucketed by cell.
        var buckets = new Dictionary<int, List<int>>();
        for (var i = 0; i < n; i++)
        {
            var idx = _grid.CellOf(_units.Position[i]).ToIndex(sphereN);
            if (!buckets.TryGetValue(idx, out var bucket)) buckets[idx] = bucket = new List<int>(2);
            bucket.Add(i);
        }

        void Accumulate(int bucket, int i, Vec3d p, bool idle, ref Vec3d correction)
        {
            if (!buckets.TryGetValue(bucket, out var members)) return;
            foreach (var j in members)
            {
                if (j == i) continue;

                var delta = p - _units.Position[j];
                double d = delta.Length;

                // Neighbour buckets include bodies beyond the separation; only overlapping ones
                // add a push.
                if (d >= sep) continue; // The bucket holds more than the neighbour ring.

                if (d < sep * 1e-3)
                {
                    // Exactly on top of each other: keep it deterministic.
                    var (east, north) = PlanetGrid.TangentFrame(p);
                    // An angle fixed by the two indices only, in whole degrees from 0 to 359, so
                    // every run separates coincident bodies the same way.
                    double a = (i * 7919 + j * 104729) % 360 * (System.Math.PI / 180);
                    delta = east * DetMath.Cos(a) + north * DetMath.Sin(a);
                    // The lower index takes the opposite direction, so the two bodies move apart
                    // rather than together.
                    if (i < j) delta = -delta;
                    d = sep * 1e-3;
                    delta = delta * d;
                }

                // Two idle units leave each other be: only a moving unit pushes or is pushed.
                if (idle && _units.Order[j] <= 0) continue;

                // Each body takes half the overlap, so a pair that both move closes the gap in one
                // pass.
                correction += delta / d * ((sep - System.Math.Min(d, sep)) * 0.5);
            }
        }

        for (var i = 0; i < n; i++)
        {
            var p = _units.Position[i];
            var idle = _units.Order[i] <= 0;

            var cell = _grid.CellOf(p);
            var correction = Vec3d.Zero;
            Accumulate(cell.ToIndex(sphereN), i, p, idle, ref correction);
            for (var d = 0; d < 4; d++)
                Accumulate(_grid.Neighbor(cell, (GridDir)d).ToIndex(sphereN), i, p, idle, ref correction);

            if (correction.LengthSquared == 0) continue;

            // Renormalized to stay on the unit sphere after the push.
            var pos = (p + correction).Normalized();
            var placeCell = _grid.CellOf(pos);

            // Never push a unit off a walkable cell into one that cannot be flowed to.
            if (!_nav.IsWalkable(placeCell)) continue;

            // A moving unit stays on its own order's field: staying put is fine, the gap
            // closes between the units themselves.
            if (_orders.TryGetValue(_units.Order[i], out var order) && !order.Field!.Contains(placeCell)) continue;

            _units.Position[i] = pos;

            // An idle unit pushed into another cell counts as newly idle there.
            if (idle && placeCell != cell) _units.IdleSince[i] = _units.Now();
        }
    }

    private static Vec3d Tangent(Vec3d v, Vec3d up) => v - up * v.Dot(up);

    private bool BlockedAt(int self, CellId cell, int orderId, double radius, int n, Dictionary<int, List<int>> buckets)
    {
        // Ten percent wider than the separation, so a unit counts as blocked slightly before
        // touching a settled unit.
        double sep = SeparationRadius * 1.1 / radius;
        var p = _units.Position[self];

        bool Scan(int bucket)
        {
            if (!buckets.TryGetValue(bucket, out var members)) return false;
            foreach (var j in members)
                if (j != self && _units.Order[j] <= 0 && _units.LastOrder[j] == orderId
                    && (p - _units.Position[j]).Length < sep) return true;
            return false;
        }

        if (Scan(cell.ToIndex(n))) return true;
        for (var d = 0; d < 4; d++) if (Scan(_grid.Neighbor(cell, (GridDir)d).ToIndex(n))) return true;
        return false;
    }

    /// <summary>
    /// Adds the push away from every other body in a bucket that overlaps this one: linear in
    /// the depth of the overlap, a fixed unit vector for bodies exactly on top of each other.
    /// </summary>
    private void Repulse(
        int self, int bucket, double radius, Dictionary<int, List<int>> buckets, ref Vec3d push)
    {
        if (!buckets.TryGetValue(bucket, out var members)) return;
        var pos = _units.Position[self];
        var sep = SeparationRadius / radius;
        foreach (var j in members)
        {
            if (j == self) continue;
            var delta = pos - _units.Position[j];
            var d = delta.Length;
            if (d >= sep) continue;
            if (d < sep * 1e-3)
            {
                var (east, north) = PlanetGrid.TangentFrame(pos);
                double a = (self * 7919 + j * 104729) % 360 * (System.Math.PI / 180);
                delta = east * DetMath.Cos(a) + north * DetMath.Sin(a);
                if (self < j) delta = -delta;
                push += delta;
            }
            else
            {
                // Linear in how deep the overlap is: fades at the separation radius.
                push += delta / d * ((sep - d) / sep);
            }
        }
    }
}
