/*
 * Converts vectors between the simulation's Vec3d and Godot's Vector3; going to Godot narrows
 * doubles to float.
 */
using ManKind.Sim.Numerics;
using Godot;

namespace ManKind.Client;

public static class Conv
{
    public static Vector3 ToGd(this Vec3d v) => new((float)v.X, (float)v.Y, (float)v.Z);
    public static Vec3d ToSim(this Vector3 v) => new(v.X, v.Y, v.Z);
}
