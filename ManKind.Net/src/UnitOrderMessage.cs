/*
 * Holds one plan operation on units and points, defaulting to an unconfirmed unit target.
 */
using ManKind.Sim.Combat; using ManKind.Sim.Grid; using ManKind.Sim.Units;
namespace ManKind.Net;
public sealed record UnitOrderMessage(PlanOp Op,int Plan,int[] Units,CellId[] Points,int Target,CombatRefKind TargetKind=CombatRefKind.Unit,bool Confirmed=false);
