namespace ManKind.Sim.Simulation;

/// <summary>The answer to a planet-ship: its id, its owner and its hull.</summary>
public sealed record PlanetShipReceipt(string Id, int Owner, int Hull);
