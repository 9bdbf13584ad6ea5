/*
 * Holds the fixed body list of the haven starter system, with lookup by planet id and the list of
 * enterable environments, plus record types for galaxy nodes and links.
 */
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Systems;

/// <summary>
/// Haven starter system bodies, with lookup by planet id and the list of playable environments.
/// </summary>
public static class StarterSystem
{
    public const string Id = "haven";
    public const string SpaceEnvironmentId = "haven.space";

    /// <summary>
    /// FirstOrDefault gives null when no body matches; a null id matches the star first, since only
    /// planets carry a planet id.
    /// </summary>
    public static SystemBody ByPlanetId(string planetId) => Bodies.FirstOrDefault(b => b.PlanetId == planetId);

    /// <summary>
    /// Space always leads, then landable bodies in list order: Cradle, Kiln, Shoal.
    /// </summary>
    public static IEnumerable<string> Environments() =>
        new[] { SpaceEnvironmentId }.Concat(Bodies.Where(b => b.Landable).Select(b => b.PlanetId));

    /// <summary>
    /// Only the two gates set the last argument, to cinder and serein.
    /// </summary>
    public static readonly IReadOnlyList<SystemBody> Bodies =
    [
        new("haven.star", "Haven", BodyKind.Star, Vec3d.Zero, 12_000, null, false, null),
        new("haven.cradle", "Cradle", BodyKind.Planet, new Vec3d(-80_000, 0, 0), StarterPlanets.Cradle.Radius, StarterPlanets.Cradle.Id, true, null),
        new("haven.station", "Haven Station", BodyKind.Station, new Vec3d(-32_000, 0, 0), 300, null, false, null),
        new("haven.kiln", "Kiln", BodyKind.Planet, new Vec3d(-80_000, 0, 80_000), StarterPlanets.Kiln.Radius, StarterPlanets.Kiln.Id, true, null),
        new("haven.shoal", "Shoal", BodyKind.Planet, new Vec3d(0, 0, -80_000), StarterPlanets.Shoal.Radius, StarterPlanets.Shoal.Id, true, null),
        new("haven.bellows", "Bellows", BodyKind.GasGiant, new Vec3d(80_000, 0, 80_000), 9_000, null, false, null),
        new("haven.gate", "PvP Gate to Cinder Reach", BodyKind.Gate, new Vec3d(80_000, 5_000, -80_000), 1_200, null, false, "cinder"),
        new("haven.pvegate", "PvE Gate to Serein", BodyKind.Gate, new Vec3d(-80_000, 5_000, -80_000), 1_200, null, false, "serein")
    ];
}

/// <summary>
/// Faction and arm indexes are nullable ints, so a node may belong to neither.
/// </summary>
public sealed record TwinReachNode(string Key, string Id, string Name, GalaxyZone Zone, GalaxyPosition Position, int? FactionIndex, int? ArmIndex, bool StartingHub, bool PirateHub);
public readonly record struct TwinReachLink(string From, string To);
