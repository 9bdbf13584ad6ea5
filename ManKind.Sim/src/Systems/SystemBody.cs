using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Systems;

/// <summary>
/// Immutable record compared by value; non-gate bodies leave GateTo null, while GateFuel and
/// WakeTech still hold their defaults.
/// </summary>
public sealed record SystemBody(
    string Id,
    string Name,
    BodyKind Kind,
    Vec3d Position,                 // absolute position in the primary frame
    double Radius,
    string PlanetId = null,         // set for Planet bodies
    bool Landable = false,                  // planets: solid surface to land on
    string GateTo = null,           // Gate bodies: the system id it links to
    ResourceType GateFuel = ResourceType.Gas,   // the toll commodity
    TechId WakeTech = TechId.None);             // Gate bodies: the hyperdrive this wake demands
