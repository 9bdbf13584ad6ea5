/*
 * Pairs one anchor cell with an array of placement results for it.
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Placement;

public readonly record struct PlacementSurveyCell(CellId Anchor, PlacementResult[] Results);
