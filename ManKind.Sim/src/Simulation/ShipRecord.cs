using ManKind.Sim.Grid;

namespace ManKind.Sim.Simulation;

/// <summary>A player's ship handed to a planet: owner, hull, cargo and the cell she lands on.</summary>
public sealed record ShipRecord(int Owner, int Hull, string Name, ShipCargo Cargo, CellId? SurfaceCell = null);

/// <summary>One owner's buildings on a planet, as colony landmarks.</summary>
public sealed record OwnedColonyLandmarks(int Owner, IReadOnlyList<ColonyLandmark> Buildings);
