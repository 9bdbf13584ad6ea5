using System;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Grid;

/// <summary>
/// World-space frame of one cube face: the outward normal and the two in-plane axes
/// along which the gnomonic coordinates <c>(x, y)</c> increase.
/// A unit direction <c>d</c> lies on this face iff <c>d · Normal &gt; 0</c> and its
/// projection <c>d / (d · Normal)</c> has <c>|x| ≤ 1</c> and <c>|y| ≤ 1</c>.
/// </summary>
public readonly record struct FaceBasis(Vec3d Normal, Vec3d U, Vec3d V)
{
    /// <summary>
    /// Indexed by (int)CubeFace, so the order must match the enum. Each row satisfies U × V =
    /// Normal.
    /// </summary>
    public static readonly FaceBasis[] All =
    {
        new(new Vec3d( 1, 0, 0), new Vec3d(0, 1, 0), new Vec3d(0, 0, 1)), // PosX
        new(new Vec3d(-1, 0, 0), new Vec3d(0, 0, 1), new Vec3d(0, 1, 0)), // NegX
        new(new Vec3d( 0, 1, 0), new Vec3d(0, 0, 1), new Vec3d(1, 0, 0)), // PosY
        new(new Vec3d( 0,-1, 0), new Vec3d(1, 0, 0), new Vec3d(0, 0, 1)), // NegY
        new(new Vec3d( 0, 0, 1), new Vec3d(1, 0, 0), new Vec3d(0, 1, 0)), // PosZ
        new(new Vec3d( 0, 0,-1), new Vec3d(0, 1, 0), new Vec3d(1, 0, 0)), // NegZ
    };

    public static FaceBasis Of(CubeFace face) => All[(int)face];

    /// <summary>Face whose cube plane the direction passes through.</summary>
    public static CubeFace FaceOf(Vec3d d)
    {
        // Ties go to X, then Y, then Z, and a zero component picks the positive face, so edges and
        // corners get exactly one owner.
        double ax = Math.Abs(d.X), ay = Math.Abs(d.Y), az = Math.Abs(d.Z);
        if (ax >= ay && ax >= az) return d.X >= 0 ? CubeFace.PosX : CubeFace.NegX;
        if (ay >= az)             return d.Y >= 0 ? CubeFace.PosY : CubeFace.NegY;
        return d.Z >= 0 ? CubeFace.PosZ : CubeFace.NegZ;
    }
}
