using ManKind.Sim.Numerics;

namespace ManKind.Sim.Space;

/// <summary>A space camera: the point it looks at, its distance, pitch and yaw.</summary>
public readonly record struct CameraPose(Vec3d Target, double Distance, double Pitch, double Yaw)
{
    /// <summary>The eye: <see cref="Distance"/> back from the target, raised by the pitch, on the yaw's side (+Z at yaw 0).</summary>
    public Vec3d Position => Target + new Vec3d(Math.Sin(Yaw) * Math.Cos(Pitch), Math.Sin(Pitch), Math.Cos(Yaw) * Math.Cos(Pitch)) * Distance;
}
