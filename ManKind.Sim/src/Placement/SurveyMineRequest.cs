using ManKind.Sim.Terrain;

namespace ManKind.Sim.Placement;

/// <summary>A survey mine request.</summary>
public readonly record struct SurveyMineRequest(ResourceType Resource, int Count);
