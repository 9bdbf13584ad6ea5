/*
 * Great-circle helpers for positions stored as unit vectors, with metres scaled by a radius.
 * Bearing and Offset share one convention, measured from east toward north in PlanetGrid's tangent
 * frame, and Wrap folds angles into (-π, π].
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Combat;

public static class Sphere
{
    public static Vec3d Offset(Vec3d at, double bearing, double meters, double radius)
    {
        var (e, n) = PlanetGrid.TangentFrame(at);
        var angular = meters / radius;
        var direction = e * Math.Cos(bearing) + n * Math.Sin(bearing);
        return (at * Math.Cos(angular) + direction * Math.Sin(angular)).Normalized();
    }

    public static Vec3d OffsetChord(
        Vec3d at,
        double bearing,
        double chordMeters,
        double radius)
    {
        // Converts a chord to an arc length. The clamp makes any chord beyond the diameter yield
        // half a circumference; for example, chord 2R gives πR.
        var meters = 2.0 * radius * Math.Asin(Math.Min(1.0, chordMeters / (2.0 * radius)));
        return Offset(at, bearing, meters, radius);
    }

    public static double Bearing(Vec3d from, Vec3d to)
    {
        var (e, n) = PlanetGrid.TangentFrame(from);
        var d = to - from;
        return Math.Atan2(d.Dot(n), d.Dot(e));
    }

    public static Vec3d Heading(Vec3d from, Vec3d to)
    {
        var d = to - from;
        // Drops the radial part of d, leaving the direction along the surface. A target lying on
        // the same line as from gives zero.
        var tangent = d - from * d.Dot(from);
        var length = tangent.Length;
        return length > 1e-15 ? tangent / length : Vec3d.Zero;
    }

    public static Vec3d Toward(Vec3d from, Vec3d to, double meters, double radius)
    {
        var arcMeters = (to - from).Length * radius;
        if (arcMeters <= meters || arcMeters < 1e-9) return to;
        // A tangent step followed by renormalization covers slightly less arc than meters, so a
        // single step never passes the target.
        return (from + Heading(from, to) * (meters / radius)).Normalized();
    }

    /// <summary>
    /// The angle in degrees between two points of a sphere of <paramref name="radius"/> (or two unit
    /// directions, since the angle does not depend on scale), from atan2(|a×b|, a·b).
    /// </summary>
    public static double AngleBetween(Vec3d a, Vec3d b, double radius) =>
        Math.Atan2(a.Cross(b).Length, a.Dot(b)) * (180.0 / Math.PI);

    public static double Wrap(double a)
    {
        const double Tau = 2.0 * Math.PI;
        // The C# % operator keeps the dividend's sign, so the remainder lies in (-2π, 2π) before
        // the fold; for example, 3π/2 becomes -π/2.
        a %= Tau;
        if (a <= -Math.PI) a += Tau;
        else if (a > Math.PI) a -= Tau;
        return a;
    }
}
