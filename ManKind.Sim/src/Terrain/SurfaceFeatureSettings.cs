/*
 * Holds hill and crater counts, covered area fraction, feature heights and an optional layout
 * seed.
 */
namespace ManKind.Sim.Terrain;
public sealed record SurfaceFeatureSettings(int Hills, int Craters, double AreaFraction, double HillHeightMeters, double CraterRimHeightMeters, ulong LayoutSeed = 0);
