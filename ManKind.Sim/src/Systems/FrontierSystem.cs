using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Systems;

/// <summary>
/// The Frontier system content pack (ADR-029 §4) — CODE-AUTHORED today, bundle-shaped tomorrow
/// (festival §11.3: a .mks system bundle replaces this class without an engine change). EIGHT bodies in one
/// coherent radial layout: the star, BOTH shipped planets (Ashfall + Glint — the planets ARE content),
/// the deep station, the gas world Maelstrom and THREE gates (one leads home to the Haven; the Deep Gate
/// leads to Gloam; Kestrel leads to the Rift — the §6 combat vertical) — local-layout DISTANCES only.
/// A gate's mouth is scaled to its METER radius on the societies map, NOT its world distance (ADR-057
/// §7) — so full galactic distances leave the system unreadable there; 16 000–80 000 m carries the
/// read — orrery, chase corridor, camera pull-back and the far gate marker all read the same
/// layout. Travel clock, physics and the chase are indifferent to distance scale. WHERE
/// the local system SITS in the galaxy is the separate galaxy chart (ADR-068).
/// </summary>
public static class FrontierSystem
{
    /// <summary>
    /// Other systems' gates name this value as their DestinationSystem; the Deep's home gate spells
    /// it out as the literal "cinder". Renaming it means changing that gate too, or the lane back
    /// here no longer matches.
    /// </summary>
    public const string Id = "cinder";
    /// <summary>
    /// Built as the system id plus ".space", the same pattern DeepSystem uses.
    /// </summary>
    public const string SpaceEnvironmentId = "cinder.space";

    /// <summary>
    /// Exactly one Station entry belongs here, because StarSystemDef.Station takes only the first
    /// body of that kind. Every Landable body needs a non-null PlanetId, since PlanetIds
    /// dereferences it with the null-forgiving operator. Planets and the gas world sit 80 000 m out
    /// on the orbital plane, and the station sits at 32 000 m on Ashfall's axis. The three gates
    /// are lifted 5 000 m in +Y, and Gates yields them in this list order. The Deep Gate points at
    /// DeepSystem.Id rather than a string literal, so it follows that constant if it is renamed.
    /// </summary>
    public static readonly IReadOnlyList<SystemBody> Bodies =
    [
        // Content scale roughly follows the fiction (ADR-036): star biggest; gates carry their ring
        // radius (festival §2.3). Stations are operating platforms — get_size returns 0 (they stay
        // tiny whatever Size says in JSON, so this number is documentation).
        new SystemBody(
            Id: "cinder.star", Name: "Cinder", Kind: BodyKind.Star,
            Position: Vec3d.Zero,
            Radius: 16000.0,
            PlanetId: null, Landable: false, GateTo: null,
            GateFuel: ResourceType.Water, WakeTech: TechId.None),

        // The shipped world — home.
        new SystemBody(
            Id: "cinder.ashfall", Name: "Ashfall", Kind: BodyKind.Planet,
            Position: new Vec3d(0.0, 0.0, -80000.0),
            Radius: FrontierPlanets.Ashfall.Radius,
            PlanetId: FrontierPlanets.Ashfall.Id, Landable: true, GateTo: null,
            GateFuel: ResourceType.Water, WakeTech: TechId.None),

        // The first deep station — the station IS a body in this list (ADR-029 §2 pivot).
        new SystemBody(
            Id: "cinder.station", Name: "Outpost Nine", Kind: BodyKind.Station,
            Position: new Vec3d(0.0, 0.0, -32000.0),
            Radius: 0.0,
            PlanetId: null, Landable: false, GateTo: null,
            GateFuel: ResourceType.Water, WakeTech: TechId.None),

        // The second planet — own context: rocky, cool, slow — a different depot economy.
        new SystemBody(
            Id: "cinder.glint", Name: "Glint", Kind: BodyKind.Planet,
            Position: new Vec3d(-80000.0, 0.0, 80000.0),
            Radius: FrontierPlanets.Glint.Radius,
            PlanetId: FrontierPlanets.Glint.Id, Landable: true, GateTo: null,
            GateFuel: ResourceType.Water, WakeTech: TechId.None),

        // The gas world (ADR-031 §1.5 skimmer objective).
        new SystemBody(
            Id: "cinder.maelstrom", Name: "Maelstrom", Kind: BodyKind.GasGiant,
            Position: new Vec3d(80000.0, 0.0, 80000.0),
            Radius: 11000.0,
            PlanetId: null, Landable: false, GateTo: null,
            GateFuel: ResourceType.Water, WakeTech: TechId.None),

        // Stargates (ADR-033). "Leads home" is CONTENT (festival §11.4). The rings sit 5 000 m off the
        // orbital plane for LEGIBILITY: each keeps its place in the scene.
        new SystemBody(
            Id: "cinder.gate", Name: "Gate to Haven", Kind: BodyKind.Gate,
            Position: new Vec3d(-80000.0, 5000.0, -80000.0),
            Radius: 1200.0,
            PlanetId: null, Landable: false, GateTo: "haven",
            GateFuel: ResourceType.Water, WakeTech: TechId.None),

        // The Deep leads somewhere now — Gloam (ADR-059 §6). Gloam's home gate leads back here.
        new SystemBody(
            Id: "cinder.deepgate", Name: "Deep Gate", Kind: BodyKind.Gate,
            Position: new Vec3d(80000.0, 5000.0, 0.0),
            Radius: 1600.0,
            PlanetId: null, Landable: false, GateTo: DeepSystem.Id,
            GateFuel: ResourceType.Runnel, WakeTech: TechId.None),

        // The first NON-HQ entry (ADR-061 §1.3.2) — Kestrel is a regular generated outskirts system
        // like any other. The COMBAT vertical's NPC interceptors keep Rift its gametype (ADR-067 §6).
        new SystemBody(
            Id: "cinder.kestrelgate", Name: "Gate to Kestrel Rift", Kind: BodyKind.Gate,
            Position: new Vec3d(0.0, 5000.0, 80000.0),
            Radius: 1200.0,
            PlanetId: null, Landable: false, GateTo: "kestrel",
            GateFuel: ResourceType.Water, WakeTech: TechId.None),
    ];
}
