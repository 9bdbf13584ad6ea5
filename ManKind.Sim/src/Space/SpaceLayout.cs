using System.Runtime.CompilerServices;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;

namespace ManKind.Sim.Space;

/// <summary>
/// One star system laid out for flight: its bodies in the order of <see cref="StarSystemDef.Bodies"/>,
/// the station frame with its hubs and collars, the landable planets, the gates, the obstacle discs
/// at flight level and the waypoint graph around them. Lanes: 0-2 collar in-lanes, 3-5 hub in-lanes,
/// 6-8 out-lanes; 253 and 254 are the dock and park overflow families.
/// </summary>
public sealed partial class SpaceLayout
{
    private static readonly ConditionalWeakTable<StarSystemDef, SpaceLayout> Cache = new();

    /// <summary>The layout of a system, built once per def.</summary>
    public static SpaceLayout Of(StarSystemDef system) => Cache.GetValue(system, s => new SpaceLayout(s));

    public StarSystemDef System { get; }
    public IReadOnlyList<SpaceBody> Bodies { get; }
    public StationFrame Station { get; }
    public bool HasStation => Station is not null;
    public IReadOnlyList<StationHub> Hubs { get; }
    public IReadOnlyList<StationCollar> Collars { get; }
    public IReadOnlyList<SpacePlanet> Planets { get; }
    public IReadOnlyList<SpaceGate> Gates { get; }
    /// <summary>The solid discs at flight level, at most 31 (one mask bit each).</summary>
    public IReadOnlyList<ObstacleDisc> Obstacles { get; }
    public RouteGraph Routes { get; }
    /// <summary>Half the side of the square play area, centred on the origin.</summary>
    public double BoundsHalfSide { get; }

    public SpaceLayout(StarSystemDef system)
    {
        System = system;
        var bodies = new List<SpaceBody>();
        var planets = new List<SpacePlanet>();
        var gates = new List<SpaceGate>();
        var discs = new List<ObstacleDisc>();
        var star = system.Bodies.FirstOrDefault(b => b.Kind == BodyKind.Star)?.Position ?? Vec3d.Zero;
        var stationBody = system.Station;
        var hubCentre = stationBody?.Position ?? star;
        double extent = 0;
        for (int i = 0; i < system.Bodies.Count; i++)
        {
            var b = system.Bodies[i];
            extent = Math.Max(extent, Math.Max(Math.Abs(b.Position.X), Math.Abs(b.Position.Z)));
            SpaceBody body;
            if (b == stationBody) body = Station = new StationFrame(i, b, star);
            else if (b.Kind == BodyKind.Planet && b.Landable) planets.Add((SpacePlanet)(body = new SpacePlanet(i, b)));
            else if (b.Kind == BodyKind.Gate)
            {
                int disc = discs.Count < 31 ? discs.Count : -1;
                if (disc >= 0) discs.Add(new ObstacleDisc(b.Position.X, b.Position.Z, SpaceScale.GateDiscRadius));
                gates.Add((SpaceGate)(body = new SpaceGate(i, b, hubCentre, disc)));
            }
            else body = new SpaceBody(i, b);
            // Bodies tall enough to reach the flight level block it (stations are flown over).
            if (b.Kind is BodyKind.Star or BodyKind.GasGiant or BodyKind.Planet && discs.Count < 31
                && b.Position.Y + body.Radius + SpaceScale.Clearance > SpaceScale.FlightLevel)
                discs.Add(new ObstacleDisc(b.Position.X, b.Position.Z, body.Radius + SpaceScale.Clearance));
            bodies.Add(body);
        }
        Bodies = bodies;
        Planets = planets;
        Gates = gates;
        Obstacles = discs;
        Hubs = Station is null ? [] : Enumerable.Range(0, StationGeometry.ArmCount).Select(k => new StationHub(Station, k)).ToArray();
        Collars = Station is null ? [] : Enumerable.Range(0, StationGeometry.ArmCount).Select(k => new StationCollar(Station, k)).ToArray();
        BoundsHalfSide = extent + SpaceScale.BoundsMargin;
        Routes = new RouteGraph(discs);
    }

    public static LaneRef LaneOf(byte lane) => lane switch
    {
        < 3 => new LaneRef(LaneKind.In, StationPart.Collar, lane),
        < 6 => new LaneRef(LaneKind.In, StationPart.Hub, lane - 3),
        < 9 => new LaneRef(LaneKind.Out, StationPart.Gap, lane - 6),
        253 or 254 => new LaneRef(LaneKind.Overflow, StationPart.None, -1),
        _ => LaneRef.None,
    };

    /// <summary>Queue positions of an in-lane: 24 at a collar, 4 at a hub, none elsewhere.</summary>
    public static int PositionsOf(int lane) => lane switch
    {
        >= 0 and < 3 => StationGeometry.CollarQueuePositions,
        >= 3 and < 6 => StationGeometry.HubQueuePositions,
        _ => 0,
    };

    public SpacePlanet PlanetOf(string id) => Planets.FirstOrDefault(p => p.Body.PlanetId == id || p.Body.Id == id);
    public SpaceGate GateOf(string id) => Gates.FirstOrDefault(g => g.Body.Id == id);

    public bool IsInsideBounds(double x, double z) => Math.Abs(x) <= BoundsHalfSide && Math.Abs(z) <= BoundsHalfSide;

    /// <summary>
    /// The point at flight level a ship may be sent to for (x, z): clamped into the bounds and pushed
    /// out of any obstacle disc (<paramref name="moved"/> then says so). False when x or z is not finite.
    /// </summary>
    public bool TryTarget(double x, double z, out Vec3d target, out bool moved)
    {
        target = default;
        moved = false;
        if (!double.IsFinite(x) || !double.IsFinite(z)) return false;
        double cx = Math.Clamp(x, -BoundsHalfSide, BoundsHalfSide), cz = Math.Clamp(z, -BoundsHalfSide, BoundsHalfSide);
        moved = cx != x || cz != z;
        for (int attempt = 0; attempt < 4; attempt++)
        {
            int mask = RouteGraph.InsideMask(Obstacles, cx, cz);
            if (mask == 0) break;
            var d = Obstacles[global::System.Numerics.BitOperations.TrailingZeroCount(mask)];
            double px = cx - d.X, pz = cz - d.Z, n = Flat.Length(px, pz);
            if (n > 0) { px /= n; pz /= n; } else { px = 1; pz = 0; }
            cx = d.X + px * (d.Radius + SpaceScale.PushOutMargin);
            cz = d.Z + pz * (d.Radius + SpaceScale.PushOutMargin);
            moved = true;
        }
        target = FlightPlan.Quantise(new Vec3d(cx, SpaceScale.FlightLevel, cz));
        return true;
    }

    /// <summary>A ship's picket on the overflow ring about the station, 137.5° apart per ship id.</summary>
    public Vec3d OverflowPoint(int shipId)
    {
        var c = Station?.Centre ?? Vec3d.Zero;
        double angle = (int)((uint)shipId * (uint)SpaceScale.OverflowStepTenths % 3600u) * (DetMath.Pi / 1800);
        return FlightPlan.Quantise(new Vec3d(c.X + SpaceScale.OverflowRadius * DetMath.Cos(angle), SpaceScale.FlightLevel,
            c.Z + SpaceScale.OverflowRadius * DetMath.Sin(angle)));
    }

    /// <summary>A holding place just outside the station's keep-out, on the side away from the star; in a
    /// system with no station, where a station would stand.</summary>
    public SpacePlace NearStationHold
    {
        get
        {
            var star = Bodies.FirstOrDefault(b => b.Body.Kind == BodyKind.Star)?.Centre ?? Vec3d.Zero;
            var anchor = Station?.Centre ?? star + new Vec3d(SpaceScale.StationStarDistance, 0, 0);
            double dx = anchor.X - star.X, dz = anchor.Z - star.Z, n = Flat.Length(dx, dz);
            if (n > 0) { dx /= n; dz /= n; } else { dx = 1; dz = 0; }
            double r = SpaceScale.KeepOutRadius + SpaceTraffic.HoldMargin;
            return SpacePlace.HoldingAt(anchor.X + dx * r, anchor.Z + dz * r);
        }
    }
}

/// <summary>One body of a layout at its index; <see cref="Radius"/> is the drawn radius.</summary>
public partial class SpaceBody
{
    public SpaceBody(int index, SystemBody body)
    {
        Index = index;
        Body = body;
        Centre = body.Position;
        Radius = SpaceScale.Radius(body);
    }

    public int Index { get; }
    public SystemBody Body { get; }
    public Vec3d Centre { get; }
    public double Radius { get; }
}

/// <summary>A solid disc in the flight plane.</summary>
public readonly record struct ObstacleDisc(double X, double Z, double Radius);

/// <summary>A landable planet; each player lands in one of six 60° sectors, at 0.6 of the drawn radius from the centre.</summary>
public sealed class SpacePlanet : SpaceBody
{
    public SpacePlanet(int index, SystemBody body) : base(index, body) { }

    public double ColumnRadius => SpaceScale.ColumnRadiusFraction * Radius;

    public PlanetColumn Column(int playerId)
    {
        double angle = (((playerId % 6) + 6) % 6) * SpaceScale.ColumnSector;
        double x = Centre.X + ColumnRadius * DetMath.Cos(angle), z = Centre.Z + ColumnRadius * DetMath.Sin(angle);
        // On the sphere, √(1 − 0.6²) = 0.8 of the radius above the centre.
        double up = Math.Sqrt(Radius * Radius - ColumnRadius * ColumnRadius);
        var surface = FlightPlan.Quantise(new Vec3d(x, Centre.Y + up, z));
        return new PlanetColumn(surface, FlightPlan.Quantise(new Vec3d(x, SpaceScale.FlightLevel, z))) { EntryDirection = (surface - Centre).Normalized() };
    }
}

/// <summary>A gate ring, facing the station (or the star); ships leave it along <see cref="Axis"/> to <see cref="Front"/>.</summary>
public sealed class SpaceGate : SpaceBody
{
    public SpaceGate(int index, SystemBody body, Vec3d faces, int disc) : base(index, body)
    {
        double dx = faces.X - Centre.X, dz = faces.Z - Centre.Z, n = Flat.Length(dx, dz);
        Axis = n > 0 ? new Vec3d(dx / n, 0, dz / n) : Vec3d.UnitX;
        Front = FlightPlan.Quantise(Centre + Axis * SpaceScale.GateFront);
        Disc = disc;
    }

    public Vec3d Axis { get; }
    public Vec3d Front { get; }
    /// <summary>The gate's own obstacle disc index, -1 for none.</summary>
    public int Disc { get; }
}

/// <summary>
/// The station body and its model frame: model metres (<see cref="StationGeometry"/>) are scaled by
/// <see cref="SpaceScale.StationScale"/>, turned by <see cref="Yaw"/> about the up axis and set at the centre.
/// Arm 0 points 54° off the direction to the star.
/// </summary>
public sealed class StationFrame : SpaceBody
{
    private readonly double _cos, _sin;

    public StationFrame(int index, SystemBody body, Vec3d star) : base(index, body)
    {
        double sx = star.X - Centre.X, sz = star.Z - Centre.Z, n = Flat.Length(sx, sz);
        if (n > 0) { sx /= n; sz /= n; } else { sx = 1; sz = 0; }
        double ax = sx * SpaceScale.StarTurnCos - sz * SpaceScale.StarTurnSin;
        double az = sx * SpaceScale.StarTurnSin + sz * SpaceScale.StarTurnCos;
        Yaw = DetMath.Atan2(-az, ax);
        _cos = DetMath.Cos(Yaw);
        _sin = DetMath.Sin(Yaw);
    }

    /// <summary>Turn about +Y taking model +X to arm 0's direction in space.</summary>
    public double Yaw { get; }

    /// <summary>A model-frame direction in space (unscaled).</summary>
    public Vec3d Turn(Vec3d v) => new(v.X * _cos + v.Z * _sin, v.Y, -v.X * _sin + v.Z * _cos);

    /// <summary>A model-frame point in space metres.</summary>
    public Vec3d ToSpace(Vec3d model) => Centre + Turn(model) * SpaceScale.StationScale;
}

/// <summary>Hub mouth k (between arm k and arm k+1), in space metres.</summary>
public sealed class StationHub
{
    public StationHub(StationFrame f, int k)
    {
        Index = k;
        Mouth = f.ToSpace(StationGeometry.HubMouth(k));
        Axis = f.Turn(StationGeometry.GapAxis(k));
        OutDirection = f.Turn(StationGeometry.HubOutDirection(k));
        BerthIn = f.ToSpace(StationGeometry.HubBerthIn(k));
        BerthOut = f.ToSpace(StationGeometry.HubBerthOut(k));
        Entry = f.ToSpace(StationGeometry.HubEntry(k));
        Approach = f.ToSpace(StationGeometry.HubApproach(k));
        ApproachLow = Approach - new Vec3d(0, FlightRules.HubGlideDepth, 0);
        Exit = f.ToSpace(StationGeometry.Exit(k));
        Climb = f.ToSpace(StationGeometry.Climb(k));
        Queue = Enumerable.Range(0, StationGeometry.HubQueuePositions).Select(n => f.ToSpace(StationGeometry.HubQueue(k, n))).ToArray();
    }

    public int Index { get; }
    public int InLane => 3 + Index;
    public int OutLane => 6 + Index;
    public Vec3d Mouth { get; }
    /// <summary>Outward unit axis of the mouth.</summary>
    public Vec3d Axis { get; }
    public Vec3d OutDirection { get; }
    public Vec3d BerthIn { get; }
    public Vec3d BerthOut { get; }
    public Vec3d Entry { get; }
    public Vec3d Approach { get; }
    public Vec3d ApproachLow { get; }
    public Vec3d Exit { get; }
    public Vec3d Climb { get; }
    /// <summary>Queue positions at flight level; position 0 is the approach.</summary>
    public IReadOnlyList<Vec3d> Queue { get; }
}

/// <summary>The collar berth at the tip of arm k, in space metres; it leaves by the out-lane of hub k.</summary>
public sealed partial class StationCollar
{
    private readonly StationFrame _frame;

    public StationCollar(StationFrame f, int k)
    {
        _frame = f;
        Index = k;
        Face = f.ToSpace(StationGeometry.CollarFace(k));
        Heading = f.Turn(StationGeometry.CollarHeading(k));
        Exit = f.ToSpace(StationGeometry.Exit(k));
        Climb = f.ToSpace(StationGeometry.Climb(k));
        Queue = Enumerable.Range(0, StationGeometry.CollarQueuePositions).Select(n => QueueFor(HullSize.Medium, n)).ToArray();
    }

    public int Index { get; }
    public int InLane => Index;
    public int OutLane => 6 + Index;
    public Vec3d Face { get; }
    public Vec3d Heading { get; }
    public Vec3d Exit { get; }
    public Vec3d Climb { get; }
    /// <summary>Queue positions for a medium hull.</summary>
    public IReadOnlyList<Vec3d> Queue { get; }

    public Vec3d BerthFor(HullSize hullSize) => _frame.ToSpace(StationGeometry.CollarBerth(Index, hullSize));
    public Vec3d EntryFor(HullSize hullSize) => _frame.ToSpace(StationGeometry.CollarEntry(Index, hullSize));
    public Vec3d ApproachFor(HullSize hullSize) => _frame.ToSpace(StationGeometry.CollarApproach(Index, hullSize));
    public Vec3d ApproachLowFor(HullSize hullSize) => ApproachFor(hullSize) - new Vec3d(0, FlightRules.GlideDepth, 0);
    public Vec3d QueueFor(HullSize hullSize, int position) =>
        ApproachFor(hullSize) + _frame.Turn(StationGeometry.CollarQueueStep(Index)) * (SpaceScale.StationScale * position);
}

/// <summary>Flat (x, z) geometry of the flight plane.</summary>
public static class Flat
{
    public static double Length(double dx, double dz) => Math.Sqrt(dx * dx + dz * dz);

    /// <summary>Distance from (px, pz) to the segment from (ax, az) to (bx, bz).</summary>
    public static double SegmentDistance(double px, double pz, double ax, double az, double bx, double bz)
    {
        double dx = bx - ax, dz = bz - az, l2 = dx * dx + dz * dz;
        double t = l2 > 0 ? Math.Clamp(((px - ax) * dx + (pz - az) * dz) / l2, 0, 1) : 0;
        return Length(px - (ax + t * dx), pz - (az + t * dz));
    }
}

/// <summary>
/// Waypoints around the obstacle discs (eight per disc, on an octagon whose sides clear the disc by
/// ten metres) with each edge's blocking discs and length precomputed.
/// </summary>
public sealed class RouteGraph
{
    private readonly int[] _inside;
    private readonly int[,] _blockers;
    private readonly double[,] _length;

    public RouteGraph(IReadOnlyList<ObstacleDisc> discs)
    {
        var nodes = new List<Vec3d>();
        foreach (var d in discs)
        {
            double r = (d.Radius + 10) / DetMath.Cos(DetMath.Pi / 8);
            for (int i = 0; i < 8; i++)
            {
                double a = i * DetMath.QuarterPi;
                nodes.Add(new Vec3d(d.X + r * DetMath.Cos(a), SpaceScale.FlightLevel, d.Z + r * DetMath.Sin(a)));
            }
        }
        Nodes = nodes;
        int n = nodes.Count;
        _inside = new int[n];
        _blockers = new int[n, n];
        _length = new double[n, n];
        for (int u = 0; u < n; u++)
        {
            _inside[u] = InsideMask(discs, nodes[u].X, nodes[u].Z);
            for (int t = 0; t < n; t++)
            {
                _blockers[u, t] = BlockerMask(discs, nodes[u].X, nodes[u].Z, nodes[t].X, nodes[t].Z);
                _length[u, t] = Flat.Length(nodes[t].X - nodes[u].X, nodes[t].Z - nodes[u].Z);
            }
        }
    }

    public IReadOnlyList<Vec3d> Nodes { get; }
    public int NodeCount => Nodes.Count;
    public int InsideMask(int node) => _inside[node];
    public int Blockers(int from, int to) => _blockers[from, to];
    public double Length(int from, int to) => _length[from, to];

    /// <summary>Bit i set where (x, z) lies strictly inside disc i.</summary>
    public static int InsideMask(IReadOnlyList<ObstacleDisc> discs, double x, double z)
    {
        int mask = 0;
        for (int i = 0; i < discs.Count && i < 32; i++)
        {
            double dx = x - discs[i].X, dz = z - discs[i].Z;
            if (dx * dx + dz * dz < discs[i].Radius * discs[i].Radius) mask |= 1 << i;
        }
        return mask;
    }

    /// <summary>Bit i set where the segment from (ax, az) to (bx, bz) passes strictly inside disc i.</summary>
    public static int BlockerMask(IReadOnlyList<ObstacleDisc> discs, double ax, double az, double bx, double bz)
    {
        int mask = 0;
        for (int i = 0; i < discs.Count && i < 32; i++)
            if (Flat.SegmentDistance(discs[i].X, discs[i].Z, ax, az, bx, bz) < discs[i].Radius) mask |= 1 << i;
        return mask;
    }
}
