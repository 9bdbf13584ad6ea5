using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Systems;

/// <summary>
/// Static description of one star system (ADR-029) — data, nothing that runs during play. One system
/// is one star's warp volume; the chart (ADR-034 §2) is the set of these plus the gates between them.
/// The world's <see cref="World.Bodies"/> carry the LANDABLE planets of the CURRENT
/// system; this def carries FULL content for that same system — ALL of its bodies (incl. non-landable
/// belts/gates), the one station, the trade table. Changing system = replacing that body set wholesale
/// through the gate-jump path (<see cref="World.SetActiveSystemForTest"/>); the def NEVER becomes part
/// of the live world. Only the CURRENT system's def is compiled and interrogated at once.
/// </summary>
public sealed record StarSystemDef(
    string Id,
    string Name,
    string SpaceEnvironmentId,
    /// <summary>Station proper noun knead-three hand-names (ADR-026); home civil to this register.</summary>
    string StationName,
    /// <summary>Every body of this system, stations and gates included (order irrelevant).</summary>
    IReadOnlyList<SystemBody> Bodies,
    IReadOnlySet<ResourceType> Market,
    IReadOnlyList<ResourceType> ContractPool,
    int TechLevel)
{
    /// <summary>The galaxy chart region this system lies in (ADR-037 §2) — every def belongs to one.</summary>
    public SystemRegion Region { get; init; } = SystemRegion.Haven;
    /// <summary>The system's galaxy coordinates (galaxy-build sets them).
    /// The single source of system layout — the chart, the system map and the travel distances all read it
    /// (ADR-068 §1); there is no authored neighbour list left to fall out of step with it.</summary>
    public GalaxyPosition GalaxyPosition { get; init; }
    /// <summary>The §1.8 zone this system belongs to — the join key between the chart and the galaxy-kernel
    /// profiles (<see cref="ManKind.Sim.Galaxy.ZoneProfiles"/>). Galaxy-build sets it.</summary>
    public GalaxyZone Zone { get; init; }
    /// <summary>The procgen faction (0..7) holding sovereignty over this system's zone (ADR-068 §3 —
    /// region is addressing, the faction layer is authority). Null = CONTESTED (uninhabited, or no owner);
    /// null start factions are contested until conquered. Per-system truth, authored at stamp time
    /// (knead-three) or seeded from the <see cref="Zone"/> baseline (galaxy-build).</summary>
    public int? FactionIndex { get; init; }
    /// <summary>The galaxy arm (0-2, ADR-068 §4) this system's zone lies on, mirrored from zoning by
    /// knead-three so lathe hulls tint by arm without runtime chart plumbing. Null = pre-overlay bundles.</summary>
    public int? ArmIndex { get; init; }
    /// <summary>The station's institutional character (ADR-077 §1). <see cref="NpcStationRole.Hub"/>
    /// lets a system hold any number of stations (knead-three's multi-station); the other
    /// NPC roles are at most one per system (ADR-034 §2) — the one station IS that role.</summary>
    public NpcStationRole StationRole { get; init; }
    /// <summary>
    /// The faction whose tech level the STORY MINIGAME stamps this system's market from (ADR-077 §4), for
    /// the three faction roles — e.g. a Redoubt Yard rolls at <c>"red-vane"</c>'s level. Null = the
    /// system's own <see cref="TechLevel"/> (hub; the three hand-built systems).
    /// </summary>
    public string? StationFactionId { get; init; }
    /// <summary>Hostilities (missile lock, weapon fire) permitted here (ADR-034 §1) — the interior radius,
    /// i.e. PvP regions, whose gates are travel belts that count (ADR-037 §2). Derived, not authored.</summary>
    public bool PlayerCombatAllowed => Region == SystemRegion.PvP;

    /// <summary>§2 research gate (ADR-067): the LOWEST director-owned <see cref="TechId"/> this system is
    /// entered through. Carried so the geodesic-drift wrapper chase (a non-Travel consumer) enforces the
    /// SAME research gate as a jump.
    /// Director-OWNED: knead-three MUST stamp this field explicitly for its systems (build VERIFY fails
    /// loud otherwise) — hand-content must never silently depend on the default.
    /// The pre-ADR-067 GalaxyBundle surface (tests hand-building GalaxyBundles, e.g.
    /// tools/image/BodyImageTool.cs) omits it; tests don't run research, so the default is harmless THERE.</summary>
    public TechId EntryTech { get; init; }

    /// <summary>Whether the §4 deep-handler's hard ceiling closes this system (ADR-067): set for a system
    /// TAGGED <c>hard.*</c> in the body catalog; everything else false.
    /// Director-OWNED — knead-three MUST stamp this field explicitly for its systems (build VERIFY fails
    /// loud otherwise); the pre-ADR-067 GalaxyBundle surface omits it (no §4 handler runs in those tests).</summary>
    public bool EntryClosed { get; init; }

    /// <summary>The star of THIS system whose gravity well the skimmer ref drops deep into (ADR-075,
    /// ADR-067 v2) — the star orbiting at the system's DEEPEST orbital depth, found at stamp time
    /// (knead-three); null = no orbiting star (pre-principal override bundles) — the skimmer guard
    /// falls back to the "a star is a star" ≥10 000 track km rule.</summary>
    public string? SkimmerGiant { get; init; }

    /// <summary>Short descriptive text for the station; empty when none is authored.</summary>
    public string StationBlurb { get; init; } = "";

    /// <summary>The station body, or null in a world that has none (ADR-077 §1).</summary>
    public SystemBody? Station => Bodies.FirstOrDefault(b => b.Kind == BodyKind.Station);
    /// <summary>Whether this system has a station — <see cref="Station"/> non-null. A bundle-built system
    /// may have none; the cockpit falls back to its `system_static.json` authoring (mirrors
    /// <see cref="World.HasStation"/>).</summary>
    public bool HasStation => Station != null;
    /// <summary>The system's stargates, in either direction (ADR-034 §2) — the grammar's "every region
    /// mouths onto lanes" (ADR-068 §7) is its blood: two stampers forgetting a mouth is a level-build
    /// FAIL, not a crash. Order is the bundle's.</summary>
    public IEnumerable<SystemBody> Gates => Bodies.Where(b => b.Kind == BodyKind.Gate);
    /// <summary>LANDABLE planets only — the valid launch/land targets (NPCs, trades) and the system
    /// images' planet passes. NEVER any catalog (ADR-029).</summary>
    public IEnumerable<string> PlanetIds => Bodies.Where(b => b.Landable).Select(b => b.PlanetId!);

    /// <summary>Whether the station buys/sells this resource.</summary>
    public bool Trades(ResourceType r) => HasStation && Market.Contains(r);

    /// <summary>Whether this system's tech level permits a thing gated by
    /// <paramref name="tech"/> (ADR-053 ladder) — the station-yard day-two shelf filter.</summary>
    public bool Allows(TechId tech) => TechCatalog.Get(tech).Level <= TechLevel;
}
