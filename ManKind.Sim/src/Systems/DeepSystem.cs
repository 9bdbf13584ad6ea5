using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Systems;

/// <summary>
/// The Deep — the second system (ADR-059 §6, seating). Its scripted content: the
/// two shipped Deep bodies — Rime (ammonia ice giant, the flyable one) and Lode
/// (iron/silicate rock) — a deep-side station, the Far Gate, the lane to Redoubt, and the
/// return lane to Cinder. The galaxy chart knows where it SITS (ADR-068).
/// </summary>
public static class DeepSystem
{
    /// <summary>"gloam" — already in the galaxy graph as Cinder's leads-somewhere gate.</summary>
    public const string Id = "gloam";
    /// <summary>
    /// Keeps the same id-plus-".space" pattern as the Frontier environment.
    /// </summary>
    public const string SpaceEnvironmentId = "gloam.space";

    /// <summary>
    /// These bodies use positional arguments in the same order as FrontierSystem's named ones: Id,
    /// Name, Kind, Position, Radius, PlanetId, Landable, DestinationSystem, Resource, then an
    /// optional EntryTech. Only the Far Gate passes EntryTech (TechId.FarGatePermit); every other body
    /// takes the constructor default. The Far Gate's null destination makes it a gate that leads
    /// nowhere. The return gate names "cinder" as a literal, so it must track FrontierSystem.Id by
    /// hand.
    /// </summary>
    public static readonly IReadOnlyList<SystemBody> Bodies =
    [
        // 10 000 m star; a full gatejump from Cinder, a fuel checkpoint.
        new SystemBody("gloam.star", "Gloam", BodyKind.Star,
            Vec3d.Zero, 10000.0, null, false, null, ResourceType.Water),
        new SystemBody("gloam.rime", "Rime", BodyKind.Planet,
            new Vec3d(80000.0, 0.0, 0.0), DeepPlanets.Rime.Radius, DeepPlanets.Rime.Id, true, null, ResourceType.Water),
        // The Deep's frontier station — the ice ring's standard geometry (+X radial, ADR-033).
        new SystemBody("gloam.station", "Station Three", BodyKind.Station,
            new Vec3d(32000.0, 0.0, 0.0), 0.0, null, false, null, ResourceType.Water),
        // Named TBD-KNEAD-3 (ADR-047 ch.2J regime): no feasibility math for the btest leg.
        new SystemBody("gloam.lode", "Lode", BodyKind.Planet,
            new Vec3d(-80000.0, 0.0, -80000.0), DeepPlanets.Lode.Radius, DeepPlanets.Lode.Id, true, null, ResourceType.Water),
        // The way back (Cinder side 'deepgate'). ± Y offset for TRANSIT.
        new SystemBody("gloam.gate", "Gate to Cinder Reach", BodyKind.Gate,
            new Vec3d(-80000.0, 5000.0, 0.0), 1600.0, null, false, "cinder", ResourceType.Runnel),

        // The Far Gate (ADR-059 §7 addendum) — the frontier leg's opening, no destination yet.
        // Named TBD-KNEAD-3 (ADR-047: no feasibility math). Past the ADR-067 §4 SOFT wall.
        // Coarse filler value 18.0 → FINE 1800.0. It lifts +Y off the orbital plane like the other gates.
        new SystemBody("gloam.fargate", "Far Gate", BodyKind.Gate,
            new Vec3d(80000.0, 5000.0, 80000.0), 1800.0, null, false, null, ResourceType.Water,
            TechId.FarGatePermit),
        // The Redoubt leg (ADR-061 §1.3.1-A). +Z: Deep = -X/+X radial (Station Three at +X), +Y clear.
        new SystemBody("gloam.redoubtgate", "Gate to Redoubt Reach", BodyKind.Gate,
            new Vec3d(0.0, 5000.0, 80000.0), 1600.0, null, false, "redoubt", ResourceType.Runnel),
    ];
}
