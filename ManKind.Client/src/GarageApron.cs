using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
namespace ManKind.Client;

/// <summary>One occupied apron slot is the readable 3D vehicle itself. Bottom
/// centre rests on the ground/roof.</summary>
public static class GarageApron
{
    public readonly record struct Stand(
        Vec3d Centre, Vec3d Out, double Across, double Height, double Along, double Scale);

    public const int Slots = 3;
    public const double Pitch = 1.5;
    public const double Width = 1.3;
    public const double Length = 2.0;
    public const double RoofHeight = 0.20;

    /// <summary>One authored body by hull class.</summary>
    public static Vec3d Body(UnitKind kind) => UnitCatalog.Get(kind).Size <= VehicleSize.Ground
        ? new(2.4, Width, Pitch) : new(3.2, 1.8, 2.2);
    /// <summary>Centres three bays: the middle one and one pitch to either side.</summary>
    public static double Offset(int slot) => slot switch { 0 => 0, 1 => Pitch, 2 => -Pitch, _ => double.NaN };

    public static Stand? At(Vec3d entry, Vec3d interior, int slot, UnitKind kind, double modelScale = 1)
    {
        // The negated comparison also rejects a NaN scale.
        if (slot is < 0 or >= Slots || !(modelScale > 0) || double.IsInfinity(modelScale)) return null;
        var normal = new Vec3d(entry.X - interior.X, 0, entry.Z - interior.Z);
        // Entry and interior at the same horizontal spot give no facing.
        if (normal.LengthSquared < 0.000001) return null;
        normal = normal.Normalized();
        var across = normal.Cross(Vec3d.UnitY);
        var body = Body(kind);
        // Preserve hull class, not imported mesh radius: every same-class
        // asset fits the same launch envelope.
        var siteScale = System.Math.Min(1d, System.Math.Min(Width / body.Z, Length / body.X)) * modelScale;
        var along = body.Z * siteScale;
        var height = body.Y * siteScale;
        var wide = body.X * siteScale;
        // Lifting by half the height puts the bottom centre at entry height.
        return new(entry + across * (Offset(slot) * modelScale) + Vec3d.UnitY * (height / 2), normal,
            along, height, wide, siteScale);
    }
}
