using ManKind.Sim.Numerics;

namespace ManKind.Sim.Space;

/// <summary>
/// Builds the route every leg delivers along over the waypoint graph, around the obstacle
/// discs of the layout. A start inside an object escapes it along the outward ray from its
/// centre, up to four times, and the route keeps its true start. A destination inside an
/// object is reached through the exit point on its outward ray. Every disc but the ignored
/// ones blocks a leg between points.
/// </summary>
public static class SpaceRouter
{
    /// <summary>Largest usable coordinate; its square stays finite.</summary>
    public const double MaxCoordinate = 1e150;

    /// <summary>Mask bit for the gate's own disc; none for no gate or a negative disc.</summary>
    public static int IgnoreMask(SpaceGate? gate) => gate is not null && gate.Disc >= 0 ? 1 << gate.Disc : 0;

    /// <summary>
    /// Only the gate's own disc is ignored, so the path may cross that ring while every other disc
    /// still blocks.
    /// </summary>
    public static SpaceRoute Route(SpaceLayout layout, Vec3d from, Vec3d to,
        SpaceGate? ignoreGate) => Route(layout, from, to, IgnoreMask(ignoreGate));

    /// <summary>
    /// Returns a bounded path and never a silent miss. When the graph search finds nothing,
    /// or an endpoint cannot be escaped, the points so far and then the straight line to the
    /// goal are returned flagged <see cref="RouteStatus.Fallback"/> (an anomaly to log); a
    /// destination left through an exit point is flagged the same. Endpoints that are not
    /// finite or lie beyond <see cref="MaxCoordinate"/> return <see cref="SpaceRoute.None"/>.
    /// </summary>
    public static SpaceRoute Route(SpaceLayout layout, Vec3d from, Vec3d to,
        int ignoreMask = 0)
    {
        // Checked before any squaring. At 1e150 a square is 1e300, and the sum of two squares
        // still stays finite.
        if (!(Usable(from.X) && Usable(from.Z) && Usable(to.X) && Usable(to.Z))) return SpaceRoute.None;
        var dl = layout.Obstacles;

        // A start inside an object leaves it along the outward ray from its centre; each
        // exit point becomes part of the route, which stays anchored at the real start.
        double sx = from.X, sz = from.Z;
        // The real start, lifted to flight level, is always the first point, even when escape
        // points follow it.
        var pushed = new List<Vec3d> { new(from.X, SpaceScale.FlightLevel, from.Z) };
        var escapeStatus = RouteStatus.Ok;
        // At most four escapes. Each escape leaves only the lowest-indexed disc that holds the
        // point, so overlapping discs take one turn each. If the point is still inside after the
        // fourth, the straight fallback below is used.
        for (var escapeAttempt = 0; escapeAttempt < 4; escapeAttempt++)
        {
            // Ignored discs are masked out, so a start inside one of them needs no escape.
            var mask = RouteGraph.InsideMask(dl, sx, sz) & ~ignoreMask;
            if (mask == 0) break;
            var obj = dl[LowestBit(mask)];
            var px = sx - obj.X; var pz = sz - obj.Z;
            var pn = Flat.Length(px, pz);
            if (pn > 0) { px /= pn; pz /= pn; } else { px = 1; pz = 0; }   // dead centre: any outward ray is as good
            // The exit point is 1 m past the rim. Example: a centre at (0,0) with radius 3000 and
            // a start at (10,0) exits at (3001,0).
            sx = obj.X + px * (obj.Radius + 1.0); sz = obj.Z + pz * (obj.Radius + 1.0);
            pushed.Add(new Vec3d(sx, SpaceScale.FlightLevel, sz));
            escapeStatus = RouteStatus.Escaped;
        }

        // The goal, lifted to flight level, is the last point of every route, fallbacks included.
        var tgtL = new Vec3d(to.X, SpaceScale.FlightLevel, to.Z);
        // Still inside after the escapes: no graph node can serve this start.
        if ((RouteGraph.InsideMask(dl, sx, sz) & ~ignoreMask) != 0) return Straight(pushed, tgtL);

        // A destination inside an object is reached through its outward exit point, once.
        var gx = to.X; var gz = to.Z; bool arrivalExits = false;
        {
            var mask = RouteGraph.InsideMask(dl, gx, gz) & ~ignoreMask;
            if (mask != 0)
            {
                var obj = dl[LowestBit(mask)];
                var px = gx - obj.X; var pz = gz - obj.Z;
                var pn = Flat.Length(px, pz);
                if (pn > 0) { px /= pn; pz /= pn; } else { px = 1; pz = 0; }
                gx = obj.X + px * (obj.Radius + 1.0); gz = obj.Z + pz * (obj.Radius + 1.0);
                // If the exit point lands in another disc, the graph is not tried and the route
                // goes straight.
                if ((RouteGraph.InsideMask(dl, gx, gz) & ~ignoreMask) != 0) return Straight(pushed, tgtL); else arrivalExits = true;
            }
        }
        // The search runs between the escaped start and the moved goal, not between the raw
        // endpoints.
        var pts = Shortest(layout, sx, sz, gx, gz, ignoreMask);
        if (pts is null) return Straight(pushed, tgtL);
        foreach (var i in pts) pushed.Add(layout.Routes.Nodes[i]);
        // The exit point comes just before the goal, so the last stretch runs back along the
        // outward ray.
        if (arrivalExits) pushed.Add(new Vec3d(gx, SpaceScale.FlightLevel, gz));
        pushed.Add(tgtL);
        // An arrival exit outranks Escaped: the route is flagged Fallback even though the graph
        // found a path.
        return new SpaceRoute(arrivalExits ? RouteStatus.Fallback : escapeStatus, Dedupe(pushed));
    }

    /// <summary>Fallback: the points so far, then straight to the goal.</summary>
    private static SpaceRoute Straight(List<Vec3d> pushed, Vec3d goal) { pushed.Add(goal); return new SpaceRoute(RouteStatus.Fallback, Dedupe(pushed)); }
    private static Vec3d[] Dedupe(List<Vec3d> pushed)
    {
        var seq = new List<Vec3d>(pushed.Count);
        // Only consecutive repeats are dropped, such as a waypoint that equals an exit point.
        // Equal points further apart stay.
        foreach (var p in pushed) if (seq.Count == 0 || seq[^1] != p) seq.Add(p);
        if (seq.Count == 1) seq.Add(seq[0]);   // from == to: one projected point is not a leg
        return seq.ToArray();
    }

    /// <summary>
    /// Shortest path from the start (node 0) to the goal (node 1) through the graph's
    /// waypoints (nodes 2 and up); the waypoint indices in order, or null when the goal
    /// cannot be reached.
    /// </summary>
    private static List<int>? Shortest(SpaceLayout layout, double sx, double sz, double gx, double gz, int ignore)
    {
        var g = layout.Routes;
        var dl = layout.Obstacles;
        // Index 0 is the start, 1 is the goal, and k + 2 is waypoint k, hence v = n + 2.
        int n = g.NodeCount, v = n + 2;
        var dist = new double[v]; var prev = new int[v]; var done = new bool[v];
        // A waypoint inside an object never opens; the endpoints always do.
        var open = new bool[v]; var fromStart = new bool[v]; var toGoal = new bool[v];
        for (int i = 0; i < v; i++) { dist[i] = double.PositiveInfinity; prev[i] = -1; }
        open[0] = open[1] = true;
        for (int k = 0; k < n; k++)
        {
            var np = g.Nodes[k];
            open[k + 2] = (g.InsideMask(k) & ~ignore) == 0;                             // the endpoints and every safe waypoint; unsafe nodes never open
            // Edges from the start and into the goal are tested against the discs here, once per
            // waypoint. Edges between waypoints use the graph's stored blockers.
            fromStart[k + 2] = open[k + 2] && (RouteGraph.BlockerMask(dl, sx, sz, np.X, np.Z) & ~ignore) == 0;
            toGoal[k + 2] = open[k + 2] && (RouteGraph.BlockerMask(dl, np.X, np.Z, gx, gz) & ~ignore) == 0;
        }
        bool direct = (RouteGraph.BlockerMask(dl, sx, sz, gx, gz) & ~ignore) == 0;
        dist[0] = 0;
        while (true)
        {
            int u = -1;
            // A linear scan picks the nearest unsettled open node, so the search costs O(v²). On
            // ties the lower index wins.
            for (int i = 0; i < v; i++) if (!done[i] && open[i] && !double.IsPositiveInfinity(dist[i]) && (u < 0 || dist[i] < dist[u])) u = i;
            if (u < 0) return null;                                 // nothing reachable is open any more
            if (u == 1) break; done[u] = true;                      // the goal is final once selected
            // t starts at 1, so the start is never entered again.
            for (int t = 1; t < v; t++)
            {
                if (done[t] || !open[t] || t == u) continue;
                double w;
                if (u == 0)
                    if (t == 1) { if (!direct) continue; w = Flat.Length(gx - sx, gz - sz); }
                    else if (!fromStart[t]) continue; else w = Flat.Length(g.Nodes[t - 2].X - sx, g.Nodes[t - 2].Z - sz);
                else if (t == 1)
                    if (!toGoal[u]) continue; else w = Flat.Length(gx - g.Nodes[u - 2].X, gz - g.Nodes[u - 2].Z);
                else { if ((g.Blockers(u - 2, t - 2) & ~ignore) != 0) continue; w = g.Length(u - 2, t - 2); }

                var alt = dist[u] + w;
                if (alt < dist[t]) { dist[t] = alt; prev[t] = u; }
            }
        }
        var path = new List<int>();
        // Walks back from the goal and stops at index 0, so neither endpoint enters the list. A
        // direct hop from start to goal gives an empty list.
        for (int cur = prev[1]; cur > 0; cur = prev[cur]) path.Add(cur - 2);
        path.Reverse();                                             // node indices, as in g.Nodes
        return path;
    }

    /// <summary>
    /// One flat flight along a direction until an obstacle disc is hit: a planar ray against
    /// each disc, grown by a tenth of a metre. Positive infinity when nothing lies ahead, or
    /// when the direction or start has no finite, normalisable value; 0 when the start is
    /// already inside a disc.
    /// </summary>
    public static double FreeDistance(SpaceLayout layout, Vec3d from, Vec3d direction, int ignoreMask = 0)
    {
        var dx = direction.X; var dz = direction.Z; var n = Flat.Length(dx, dz);
        // n > 0 also rejects NaN, because every comparison with NaN is false.
        if (!(n > 0 && double.IsFinite(n) && double.IsFinite(from.X) && double.IsFinite(from.Z))) return double.PositiveInfinity;
        dx /= n; dz /= n;
        double closest = double.PositiveInfinity;
        var discs = layout.Obstacles;
        for (int i = 0; i < discs.Count; i++)
        {
            // << binds tighter than &, so this tests bit i.
            if ((ignoreMask & 1 << i) != 0) continue;                  // an ignored disc - every other disc still counts
            double r = discs[i].Radius + 0.1;                                   // a tenth of a metre of margin
            double px = from.X - discs[i].X, pz = from.Z - discs[i].Z;
            // c < 0 only when the start lies strictly inside the grown circle; a start on the rim
            // (c == 0) is not inside.
            double c = px * px + pz * pz - r * r;
            if (c < 0) return 0;                                                // already inside a solid: blocked at once
            // Example: start (-10,0), direction (1,0), a disc at the origin with radius 4.9, so r
            // = 5. Then c = 75, b = -10, disc = 25 and t = 10 - 5 = 5.
            double b = px * dx + pz * dz;
            double disc = b * b - c;
            if (b >= 0 || disc < 0) continue;                                   // behind the ray, or beside it
            double t = -b - Math.Sqrt(disc);                                    // the nearer crossing; t < 0 cannot follow c >= 0
            if (t >= 0 && t < closest) closest = t;
        }
        return closest;
    }

    private static bool Usable(double v) => double.IsFinite(v) && Math.Abs(v) <= MaxCoordinate;

    private static int LowestBit(int mask)
    {
        // Gives 0 for an empty mask; every caller here passes a non-zero mask.
        for (var bit = 0; bit < 32; bit++) if ((mask & 1 << bit) != 0) return bit;
        return 0;
    }
}
