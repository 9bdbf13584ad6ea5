using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using System.Text.Json.Serialization;

namespace ManKind.Sim.Simulation;

/// <summary>One ship flying a direct-ship plan straight across the surface. Its heading turns toward the goal
/// at <see cref="SpeedMetersPerSecond"/> and it moves that far along that heading, drawn along a great
/// circle. The trig behind the turn is the shared <see cref="DetMath"/>, so two machines cannot disagree.</summary>
public sealed class SurfaceShipFlight
{
    /// <summary>Constant, with no engine stage yet feeding it.</summary>
    public const double SpeedMetersPerSecond = 20.0;

    /// <summary>World second of the last planet beat. Null until the first one.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? StartSecond { get; set; }

    /// <summary>The position at the last completed beat. Null until then.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vec3d? Start { get; set; }

    // Persisted as plain components.
    /// <summary>The heading, as a unit vector tangent to the sphere at the ship.</summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    [JsonIgnore]
    public Vec3d Direction => new(X, Y, Z);

    /// <summary>The cell being steered at.</summary>
    public CellId Goal { get; set; }

    /// <summary>
    /// Zero, NaN and infinite headings all fail. The squared length may stray 1e-6 from 1, which is
    /// roughly 5e-7 in length, so small rounding drift is still accepted.
    /// </summary>
    public static bool ValidDirection(Vec3d direction)
    {
        if (!double.IsFinite(direction.X) || !double.IsFinite(direction.Y) || !double.IsFinite(direction.Z))
            return false;
        double lengthSquared = direction.LengthSquared;
        return lengthSquared >= 0.999999 && lengthSquared <= 1.000001;
    }

    /// <summary>Advance along the sphere by an exact angle, clamping at the target. The direction lies in
    /// the tangent plane toward the target; when the target is straight ahead (or already reached) there is
    /// no such direction, so the ship settles on it rather than computing from a zero.</summary>
    public static Vec3d Advance(Vec3d from, Vec3d goal, double radians)
    {
        if (radians <= 0) return from;
        // AngleBetweenUnit expects from and goal to be unit vectors already.
        double angle = Vec3d.AngleBetweenUnit(from, goal);
        if (radians >= angle) return goal;

        // This removes the part of goal along from, leaving its direction in the tangent plane at
        // from.
        Vec3d tangent = goal - from * from.Dot(goal);
        // After the clamp above, a near-zero tangent can only mean goal is roughly opposite from.
        // There, every tangent direction is a great circle to it.
        tangent = tangent.LengthSquared < 1e-20
            ? PlanetGrid.TangentFrame(from).Item1  // any unit tangent
            : tangent.Normalized();
        // This rotates from toward the tangent by exactly radians along the great circle. Example:
        // pi/2 lands on the tangent itself. Normalizing absorbs rounding.
        return (from * DetMath.Cos(radians) + tangent * DetMath.Sin(radians)).Normalized();
    }
}
