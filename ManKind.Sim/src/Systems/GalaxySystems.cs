/*
 * Static body lists for the systems beyond Haven, one list per system, built from three helpers
 * that put planets and stations on the y = 0 orbital plane and raise gates above it. Each gate
 * carries a destination system id and a fuel; GalaxyLayout.BuildConnections walks these gates and
 * throws unless the destination lists a gate back with the same fuel.
 */
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Systems;

/// <summary>
/// Galaxy bodies beyond Haven: each system is authored off the constellations
/// in <c>docs/lore/Star Atlas - Metropolis Edition (1999)*.jpg</c>, with Haven
/// as its faithful anchor (<c>docs/galaxy.md</c>). Every gate names its
/// destination body, so a transit is logical rather than duration-derived —
/// the same Haven↔Shoal gate hook, generalized. Ids are namespaced per system
/// (<c>serein.havengate</c>); planet surfaces travel as trailing planet defs.
/// </summary>
public static class GalaxySystems
{
    /// <summary>
    /// The body reuses the planet definition's id and radius and passes that id on again, so the
    /// system body and its surface share one id.
    /// </summary>
    private static SystemBody Planet(PlanetDefinition planet, double x, double z) =>
        new(planet.Id, planet.DisplayName, BodyKind.Planet, new Vec3d(x, 0, z), planet.Radius, planet.Id, true);

    /// <summary>
    /// The id is always the system id plus ".station", so each system gets one station id; radius
    /// is 0.
    /// </summary>
    private static SystemBody Station(string system, string name, double x, double z) =>
        new(system + ".station", "", BodyKind.Station, new Vec3d(x, 0, z), 0);

    /// <summary>
    /// Gates sit 5000 units above the plane, and their radius follows the fuel: Hydrogen gives
    /// 1600, anything else (Gas by default) gives 1200.
    /// </summary>
    private static SystemBody Gate(string id, string name, double x, double z,
        string destination, ResourceType fuel = ResourceType.Gas) =>
        new(id, name, BodyKind.Gate, new Vec3d(x, 5000, z),
            fuel == ResourceType.Hydrogen ? 1600 : 1200, GateTo: destination, GateFuel: fuel);

    /// <summary>
    /// The Morrow and Amber gates here pair with morrow.sereingate and amber.sereingate, all on the
    /// default Gas fuel, so their connections match.
    /// </summary>
    public static readonly IReadOnlyList<SystemBody> SereinBodies = new SystemBody[]
    {
        new("serein.star", "Serein", BodyKind.Star, Vec3d.Zero, 11000),
        Planet(GalaxyPlanets.Alabaster, -80000, 0),
        Station("serein", "Serein Station", -32000, 0),
        Planet(GalaxyPlanets.Cairn, 0, +80000),
        Gate("serein.havengate", "Gate to Haven", +80000, -80000, "haven"),
        Gate("serein.morrowgate", "Gate to Morrow Field", -80000, -80000, "morrow"),
        Gate("serein.ambergate", "Gate to Amber March", +80000, 0, "amber"),
    };

    /// <summary>
    /// Morrow and Amber also link directly, so Serein, Morrow and Amber form a triangle of Gas
    /// gates.
    /// </summary>
    public static readonly IReadOnlyList<SystemBody> MorrowBodies = new SystemBody[]
    {
        new("morrow.star", "Morrow", BodyKind.Star, Vec3d.Zero, 13000),
        Planet(GalaxyPlanets.Ochre, +80000, 0),
        Station("morrow", "Field Station", +32000, 0),
        Planet(GalaxyPlanets.Mica, 0, -80000),
        Gate("morrow.sereingate", "Gate to Serein", -80000, 0, "serein"),
        Gate("morrow.ambergate", "Gate to Amber March", -80000, +80000, "amber"),
    };

    public static readonly IReadOnlyList<SystemBody> AmberBodies = new SystemBody[]
    {
        new("amber.star", "Amber", BodyKind.Star, Vec3d.Zero, 14000),
        Planet(GalaxyPlanets.Saffron, 0, +80000),
        Station("amber", "March Station", 0, +32000),
        Planet(GalaxyPlanets.Umber, +80000, 0),
        Gate("amber.sereingate", "Gate to Serein", -80000, -80000, "serein"),
        Gate("amber.morrowgate", "Gate to Morrow Field", +80000, -80000, "morrow"),
    };

    /// <summary>
    /// Zephyr is built directly rather than through Planet, since it is a GasGiant with no planet
    /// definition.
    /// </summary>
    public static readonly IReadOnlyList<SystemBody> KestrelBodies = new SystemBody[]
    {
        new("kestrel.star", "Kestrel", BodyKind.Star, Vec3d.Zero, 15000),
        Planet(GalaxyPlanets.Peregrine, 0, +80000),
        Station("kestrel", "Rift Station", 0, +32000),
        Planet(GalaxyPlanets.Talon, 0, -80000),
        new SystemBody("kestrel.zephyr", "Zephyr", BodyKind.GasGiant,
            new Vec3d(+80000, 0, +80000), 10000),
        Gate("kestrel.cindergate", "Gate to Cinder Reach", -80000, -80000, "cinder"),
        Gate("kestrel.redoubtgate", "Gate to Redoubt Reach", +80000, 0, "redoubt", ResourceType.Hydrogen),
    };

    /// <summary>
    /// Redoubt's kestrelgate passes Hydrogen explicitly to match kestrel.redoubtgate; with the Gas
    /// default the fuel check in BuildConnections would throw.
    /// </summary>
    public static readonly IReadOnlyList<SystemBody> RedoubtBodies = new SystemBody[]
    {
        new("redoubt.star", "Redoubt", BodyKind.Star, Vec3d.Zero, 9000),
        Planet(GalaxyPlanets.Bastion, -80000, 0),
        Station("redoubt", "Redoubt Station", -32000, 0),
        Planet(GalaxyPlanets.Nocturne, +80000, 0),
        Gate("redoubt.kestrelgate", "Gate to Kestrel Rift", -80000, +80000, "kestrel", ResourceType.Hydrogen),
        Gate("redoubt.gloamgate", "Gate to Gloam Verge", +80000, +80000, "gloam", ResourceType.Hydrogen),
    };
}
