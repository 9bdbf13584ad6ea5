/*
 * Gives a feature's height offset along a unit direction, which is zero outside its footprint,
 * using chord distance in metres.
 */
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Terrain;

/// <summary>A bounded mound or crater stamped in tangent space before the terrain is graded
/// against its target coverage fractions.</summary>
public readonly record struct TerrainFeature(
    TerrainFeatureKind Kind,
    Vec3d Center,
    double RadiusMeters,
    double HeightMeters)
{
    public double OffsetMeters(Vec3d unitDirection, double planetRadius)
    {
        var localMetersSquared = (unitDirection - Center).LengthSquared * planetRadius * planetRadius;
        var radiusMetersSquared = RadiusMeters * RadiusMeters;
        if (localMetersSquared >= radiusMetersSquared) return 0;

        var local = localMetersSquared / radiusMetersSquared;
        if (Kind == TerrainFeatureKind.Hill) {
            var rim = 1 - local;
            // Hill profile (1 − d²/r²)³ gives full height at the centre and flattens to zero at
            // the edge.
            return HeightMeters * rim * rim * rim;
        }

        var ratio = Math.Sqrt(local);
        if (ratio <= 0.14) return 0;
        // Crater is zero inside 14 % of the radius, rises by smoothstep to the rim peak at 60 %,
        // then falls to zero. For example, ratio 0.37 gives t = 0.5 and half height.
        return HeightMeters * (ratio < 0.6 ? Smooth((ratio - 0.14) / 0.46) : Smooth((1 - ratio) / 0.4));
    }

    static double Smooth(double t) => t * t * (3 - 2 * t);
}
