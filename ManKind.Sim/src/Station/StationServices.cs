/*
 * Result records for contracts and gate-permit purchases, each carrying its cost or reward.
 */
namespace ManKind.Sim.Station;

using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

public sealed record Contract(int Id, ResourceType Resource, long Grams, long Reward);

public sealed record PermitPurchaseResult(CommandResult Result, HavenRecord? Record, long Cost);
