using System.Text.Json.Serialization;

namespace ManKind.Sim.Simulation;

/// <summary>What the starter tutorial shows: its stage, achievements and blocker, and the
/// ids of the starter planet and buildings.</summary>
public sealed record StarterTutorialView(
    StarterTutorialStage Stage,
    StarterTutorialAchievement Achievements,
    StarterTutorialBlocker Blocker,
    string PlanetId = "",
    int CoreId = 0,
    int MineId = 0,
    int LabId = 0,
    int WorkshopId = 0,
    int HaulerId = 0,
    AdvancedColonyTutorialView? Advanced = null);
