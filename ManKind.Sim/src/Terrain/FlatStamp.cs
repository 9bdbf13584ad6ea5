/*
 * Pairs a centre point with a radius in metres; PlanetDefinition keeps a list of these as Stamps.
 */
namespace ManKind.Sim.Terrain;

using ManKind.Sim.Numerics;

public readonly record struct FlatStamp(Vec3d Center, double RadiusMeters);
