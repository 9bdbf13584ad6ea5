using ManKind.Sim.Numerics;

namespace ManKind.Sim.Space;

/// <summary>A ship's vertical column over a planet: the surface point she stands on and the top she climbs to.</summary>
public readonly record struct PlanetColumn(Vec3d Surface, Vec3d Top)
{
    /// <summary>The unit direction from the planet's centre to where the column meets the ground.</summary>
    public Vec3d EntryDirection { get; init; }
}
