using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;

namespace ManKind.Sim.Space;

/// <summary>A dock the camera can be put at: a hub mouth or a collar, by arm index; written "hub:2", "collar:1".</summary>
public readonly record struct DockPoint(StationPart Part, int Index)
{
    public static DockPoint Collar(int k) => new(StationPart.Collar, k);
    public bool IsValid => Part is StationPart.Hub or StationPart.Collar && Index >= 0 && Index < StationGeometry.ArmCount;
    public override string ToString() => (Part == StationPart.Collar ? "collar:" : "hub:") + Index;
}

/// <summary>Where a ray met the station: <see cref="T"/> metres along it, on the hub or on arm <see cref="Index"/>.</summary>
public readonly record struct StationPick(double T, StationPart Part, int Index);

/// <summary>What the space view asks of a layout: camera poses, picks and label places.</summary>
public sealed partial class SpaceLayout
{
    /// <summary>Closest and farthest camera distances the view allows.</summary>
    public const double NearestCamera = 8000, FarthestCamera = 1.2e6;

    /// <summary>The view on entering: the station (or the star) from above at a working distance.</summary>
    public CameraPose StartCamera => new(CameraTarget((Station ?? (SpaceBody)Bodies.FirstOrDefault(b => b.Body.Kind == BodyKind.Star))?.Centre ?? Vec3d.Zero, 40000, 0.9), 40000, 0.9, Station?.Yaw ?? 0);

    /// <summary>The whole play area from high above.</summary>
    public CameraPose OverviewCamera => new(CameraTarget(Vec3d.Zero, FarthestCamera, 1.2), Math.Min(FarthestCamera, Math.Max(NearestCamera, BoundsHalfSide * 2.2)), 1.2, 0);

    /// <summary>The out-lanes' climbs (one per gap; hub k and collar k leave by the same one).</summary>
    public IReadOnlyList<StationHub> Climbs => Hubs;

    /// <summary>Where the station's label hangs: <see cref="StationGeometry.LabelAnchor"/> in space metres.</summary>
    public Vec3d LabelAnchor => Station?.ToSpace(StationGeometry.LabelAnchor) ?? Vec3d.Zero;

    /// <summary>The index of the body with this id, -1 for none.</summary>
    public int IndexOf(string id)
    {
        for (int i = 0; i < Bodies.Count; i++) if (Bodies[i].Body.Id == id) return i;
        return -1;
    }

    /// <summary>The point a camera looks at for a focus on the ground grid: up at flight level, where ships fly.</summary>
    public static Vec3d CameraTarget(Vec3d focus, double distance, double pitch) => new(focus.X, SpaceScale.FlightLevel, focus.Z);

    /// <summary>A close view of a ship at <paramref name="at"/>.</summary>
    public static CameraPose FollowCamera(Vec3d at, double yaw) => new(at, 14000, 0.6, yaw);

    /// <summary>A close view of a dock, looking in from outside the station.</summary>
    public CameraPose DockCamera(DockPoint dock)
    {
        if (Station is null || !dock.IsValid) return StartCamera;
        var at = dock.Part == StationPart.Collar ? Collars[dock.Index].Face : Hubs[dock.Index].Mouth;
        var outward = at - Station.Centre;
        return new(at, NearestCamera, 0.5, Math.Atan2(outward.X, outward.Z));
    }

    /// <summary>The pose for a wanted focus, distance, pitch and yaw, drawn back as far as needed to keep the eye out of every body.</summary>
    public CameraPose Camera(Vec3d focus, double distance, double pitch, double yaw)
    {
        var target = CameraTarget(focus, distance, pitch);
        var back = new Vec3d(Math.Sin(yaw) * Math.Cos(pitch), Math.Sin(pitch), Math.Cos(yaw) * Math.Cos(pitch));
        foreach (var body in Bodies)
        {
            double keep = body.AllowanceRadius + SpaceScale.Clearance;
            if (body.Radius <= 0 || (target + back * distance - body.Centre).Length >= keep) continue;
            // Farthest root of |target + back·d - centre| = keep.
            var off = target - body.Centre;
            double b = off.Dot(back), c = off.LengthSquared - keep * keep, disc = b * b - c;
            if (disc >= 0) distance = Math.Max(distance, -b + Math.Sqrt(disc));
        }
        return new(target, Math.Min(distance, FarthestCamera), pitch, yaw);
    }

    /// <summary>As <see cref="Camera(Vec3d,double,double,double)"/>, with the yaw it came to this frame.</summary>
    public (CameraPose Pose, double Yaw) Camera(Vec3d focus, double distance, double pitch, double yaw, double delta) =>
        (Camera(focus, distance, pitch, yaw), yaw);

    /// <summary>As above for an eased turn from <paramref name="wasYaw"/>; the yaw is already limited by the caller.</summary>
    public (CameraPose Pose, double Yaw) Camera(Vec3d focus, double distance, double pitch, double yaw, double wasYaw, double delta) =>
        (Camera(focus, distance, pitch, yaw), yaw);

    /// <summary>
    /// The nearest hit of a ray (unit <paramref name="direction"/>) on the station's hub drum or arms, every face
    /// grown by <paramref name="grow"/> metres; null on a miss or with no station.
    /// </summary>
    public StationPick? StationPickHit(Vec3d origin, Vec3d direction, double grow)
    {
        if (Station is null) return null;
        double s = SpaceScale.StationScale, g = grow / s, c = Math.Cos(Station.Yaw), n = Math.Sin(Station.Yaw);
        var p = (origin - Station.Centre) / s;
        // Into the model frame: the inverse of StationFrame.Turn.
        var o = new Vec3d(p.X * c - p.Z * n, p.Y, p.X * n + p.Z * c);
        var d = new Vec3d(direction.X * c - direction.Z * n, direction.Y, direction.X * n + direction.Z * c);
        StationPick? best = null;
        void Take(double? t, StationPart part, int index)
        {
            if (t is { } v && (best is null || v * s < best.Value.T)) best = new StationPick(v * s, part, index);
        }
        // The hub: a drum about +Y.
        Take(Drum(o, d, StationGeometry.HubDrumRadius + g, StationGeometry.HubBottom - g, StationGeometry.HubTop + g), StationPart.Hub, -1);
        for (int k = 0; k < StationGeometry.ArmCount; k++)
        {
            var u = StationGeometry.ArmAxis(k);
            var w = new Vec3d(-u.Z, 0, u.X);
            Take(Slabs([(o.Dot(u), d.Dot(u), -g, StationGeometry.ArmTipRadius + g),
                (o.Dot(w), d.Dot(w), -StationGeometry.ArmHalfWidth - g, StationGeometry.ArmHalfWidth + g),
                (o.Y, d.Y, StationGeometry.ArmBottom - g, StationGeometry.ArmTop + g)]), StationPart.Arm, k);
        }
        return best;
    }

    static double? Slabs((double O, double D, double Lo, double Hi)[] axes, double near = 0, double far = double.MaxValue)
    {
        foreach (var (o, d, lo, hi) in axes)
        {
            if (Math.Abs(d) < 1e-12) { if (o < lo || o > hi) return null; continue; }
            double a = (lo - o) / d, b = (hi - o) / d;
            near = Math.Max(near, Math.Min(a, b));
            far = Math.Min(far, Math.Max(a, b));
        }
        return near <= far ? near : null;
    }

    static double? Drum(Vec3d o, Vec3d d, double r, double bottom, double top)
    {
        double a = d.X * d.X + d.Z * d.Z, b = o.X * d.X + o.Z * d.Z, c = o.X * o.X + o.Z * o.Z - r * r;
        double near = 0, far = double.MaxValue;
        if (a < 1e-12) { if (c > 0) return null; }
        else
        {
            double disc = b * b - a * c;
            if (disc < 0) return null;
            near = Math.Max(near, (-b - Math.Sqrt(disc)) / a);
            far = (-b + Math.Sqrt(disc)) / a;
        }
        return Slabs([(o.Y, d.Y, bottom, top)], near, far);
    }
}

public partial class SpaceBody
{
    /// <summary>The drawn radius with room for the relief above it: what cues and belts keep clear of.</summary>
    public double AllowanceRadius => Radius * (1 + SpaceScale.ReliefAllowance);
    /// <summary>The pick circle: a gate's ring width, any other body its radius widened by <see cref="SpaceScale.PickMargin"/>.</summary>
    public double PickRadius => Body.Kind == BodyKind.Gate ? SpaceScale.GatePickRadius : Radius * SpaceScale.PickMargin;
    /// <summary>The station is picked by its shape (<see cref="SpaceLayout.StationPickHit"/>), not by a sphere.</summary>
    public bool PickIsVolume => Body.Kind == BodyKind.Station;
}

public sealed partial class StationCollar
{
    /// <summary>The approach, entry and berth of a medium hull, as <see cref="Queue"/> uses.</summary>
    public Vec3d Approach => ApproachFor(HullSize.Medium);
    public Vec3d Entry => EntryFor(HullSize.Medium);
    public Vec3d Berth => BerthFor(HullSize.Medium);
}
