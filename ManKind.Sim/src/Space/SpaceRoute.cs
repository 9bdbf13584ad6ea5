using ManKind.Sim.Numerics;

namespace ManKind.Sim.Space;

/// <summary>
/// One computed pass through space. <see cref="Points"/> run from where the leg began to the
/// finish, at flight level (y is 5000), through every bend; any escape points out of an
/// object come first. <see cref="Status"/> says how the planner ended: <see cref="RouteStatus.Ok"/>,
/// <see cref="RouteStatus.Escaped"/> when the start sat inside an object,
/// <see cref="RouteStatus.Fallback"/> when the graph could not serve the endpoints or the
/// destination had to be left through an exit point, and <see cref="RouteStatus.NoRoute"/>,
/// with no points, when an endpoint is not usable. <see cref="Length"/> is the flat distance
/// along the same points.
/// </summary>
public sealed class SpaceRoute
{
    /// <summary>The path when there is none: no points, and says so.</summary>
    internal static readonly SpaceRoute None = new(RouteStatus.NoRoute, []);

    /// <summary>
    /// Length sums only the x and z steps, so y (the flight level) never adds to it; with fewer
    /// than two points it is 0.
    /// </summary>
    internal SpaceRoute(RouteStatus status, Vec3d[] points)
    {
        Status = status;
        Points = points;
        var d = 0.0;
        // Example: points at (0,0), (3,4) and (3,10) give 5 + 6 = 11.
        for (var i = 1; i < points.Length; i++) d += Flat.Length(points[i].X - points[i-1].X, points[i].Z - points[i-1].Z);
        Length = d;
    }

    /// <summary>How the bounded planner ended; <see cref="RouteStatus.Fallback"/> is an anomaly, never an empty path.</summary>
    public RouteStatus Status { get; }

    /// <summary>True when the planner found a bounded path; false only for <see cref="RouteStatus.NoRoute"/>.</summary>
    public bool Found => Status is not RouteStatus.NoRoute;
    /// <summary>
    /// Holds the array the constructor was given. Routes built by SpaceRouter have at least two
    /// points, because a lone point is doubled.
    /// </summary>
    public IReadOnlyList<Vec3d> Points { get; }

    /// <summary>Travellable distance - straight segments between the bend points, never the endpoints' straight line once there are bends.</summary>
    public double Length { get; }

    /// <summary>Bend points between the endpoints; 0 is a direct leg.</summary>
    public int Bends => Math.Max(0, Points.Count - 2);
}
