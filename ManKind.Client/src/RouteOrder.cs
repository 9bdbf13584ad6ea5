using ManKind.Sim.Grid;
using ManKind.Sim.Units;

namespace ManKind.Client;

/// <summary>
/// One route request's parts: the plan operation, the plan it extends,
/// the units it orders, the points it carries and the target of its end.
/// </summary>
public sealed record RouteOrder(PlanOp Op, int Plan, int[] Units, CellId[] Points, int Target);
