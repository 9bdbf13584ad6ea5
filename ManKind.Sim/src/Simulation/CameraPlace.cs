using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;

namespace ManKind.Sim.Simulation;

/// <summary>Where the player camera currently is, across the whole multi-environment session.</summary>
public sealed record CameraPlace(string Environment, CameraPose? Space = null,
    CellId? PlanetCell = null, float Radius = 0f);
