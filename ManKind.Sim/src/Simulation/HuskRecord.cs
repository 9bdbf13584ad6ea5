
namespace ManKind.Sim.Simulation;

/// <summary>One buckled structure's record: the second Main2 completed, the structure's id
/// and kind, and the owner who held the title.</summary>
public readonly record struct HuskRecord(long Second, int Id, StructureKind Kind, int Owner);
