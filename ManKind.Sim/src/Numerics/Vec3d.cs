namespace ManKind.Sim.Numerics;

/// <summary>Immutable 3-vector of doubles. Uses only +,-,*,/, Sqrt and <see cref="DetMath"/>, so results are bit-stable.</summary>
public readonly record struct Vec3d(double X, double Y, double Z)
{
    public static readonly Vec3d Zero = new(0, 0, 0);
    public static readonly Vec3d UnitX = new(1, 0, 0);
    public static readonly Vec3d UnitY = new(0, 1, 0);

    public double LengthSquared => X * X + Y * Y + Z * Z;
    public double Length => Math.Sqrt(LengthSquared);

    /// <summary>Unit vector along this one; the zero vector stays zero.</summary>
    public Vec3d Normalized()
    {
        double l = Length;
        return l > 0 ? this / l : Zero;
    }

    public double Dot(Vec3d o) => X * o.X + Y * o.Y + Z * o.Z;
    public Vec3d Cross(Vec3d o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

    /// <summary>Angle in radians between two unit vectors, via atan2(|a×b|, a·b) (accurate at small angles).</summary>
    public static double AngleBetweenUnit(Vec3d a, Vec3d b) => DetMath.Atan2(a.Cross(b).Length, a.Dot(b));

    public static Vec3d operator +(Vec3d a, Vec3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3d operator -(Vec3d a, Vec3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3d operator -(Vec3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3d operator *(Vec3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3d operator *(double s, Vec3d a) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3d operator /(Vec3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
}
