using ManKind.Sim.Numerics;

namespace ManKind.Client;

#if UNUSED_DUPLICATE
/// <summary>What a pick ray hit.</summary>
public enum SpacePickKind : byte { None, Celestial, Ship, ArmTip, Plane }
#endif

/// <summary>
/// The outcome of one pick ray cast. <see cref="None"/> is the miss — a ray that met nothing is an
/// ordinary answer, not an error, which is why this carries no exception and no nullable-reference ceremony.
/// </summary>
public readonly record struct SpacePick(
    SpacePickKind Kind,
    int Body = -1,
    int Ship = 0,
    Vec3d? Plane = null,
    int Arm = -1)
{
    /// <summary>
    /// Body and Arm are -1 here, so default(SpacePick), which has zeros, does not equal None.
    /// </summary>
    public static readonly SpacePick None = new(SpacePickKind.None);
}
