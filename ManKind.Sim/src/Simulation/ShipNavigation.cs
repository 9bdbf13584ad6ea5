/*
 * Positional record holding Techs, a haven, a gate, an early-accept flag and Request.
 */
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Simulation;

public sealed record ShipNavigation(
    ulong Techs,
    HavenRecord Haven,
    HavenGateRecord Gate,
    bool AcceptEarly,
    int Request);
