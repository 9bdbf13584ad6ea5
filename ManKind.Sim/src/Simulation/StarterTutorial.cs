/*
 * Works out a player's current starter-tutorial stage from their introduction state and
 * achievement flags, then wraps it in a view. Stage checks the achievements in a fixed order and
 * returns the first one missing, so a later flag has no effect until every earlier one is set.
 * FromProfile calls Stage and returns null when there is no tutorial. Otherwise it fetches the
 * advanced colony view from the profile to supply progress and the chained next view.
 */
namespace ManKind.Sim.Simulation;

/// <summary>A persistent first-colony checklist.</summary>
public static class StarterTutorial
{
    /// <summary>
    /// These are the ten flags Stage checks, and with every one set and the introduction finished,
    /// Stage returns Complete.
    /// </summary>
    public const StarterTutorialAchievement All =
        StarterTutorialAchievement.Surveyed | StarterTutorialAchievement.SiteFound |
        StarterTutorialAchievement.CoreBuilt | StarterTutorialAchievement.MiningProduced |
        StarterTutorialAchievement.LabBuilt | StarterTutorialAchievement.ResearchStarted |
        StarterTutorialAchievement.TechCompleted | StarterTutorialAchievement.WorkshopBuilt |
        StarterTutorialAchievement.HaulerProduced | StarterTutorialAchievement.DeliveryCompleted;

    /// <summary>
    /// All plus six further achievements, none of which Stage itself ever checks.
    /// </summary>
    public const StarterTutorialAchievement KnownAll =
        All |
        StarterTutorialAchievement.ConcreteProduced | StarterTutorialAchievement.PolymerProduced |
        StarterTutorialAchievement.SettlerGrown | StarterTutorialAchievement.LanderProduced |
        StarterTutorialAchievement.LanderDelivered | StarterTutorialAchievement.Tl1Completed;

    public static StarterTutorialStage Stage(StarterIntroduction introduction,
        StarterTutorialAchievement achievements)
    {
        // The introduction states are checked before any achievement, so flags earned early cannot
        // skip CollectBuilder or Undock.
        if (introduction == StarterIntroduction.None) return StarterTutorialStage.None;
        if (introduction == StarterIntroduction.CollectBuilder) return StarterTutorialStage.CollectBuilder;
        if (introduction == StarterIntroduction.Undock) return StarterTutorialStage.Undock;
        // Each check returns the stage of the first missing flag in checklist order. For example,
        // with Surveyed and CoreBuilt set but SiteFound unset, the result is FindSite.
        if (!achievements.HasFlag(StarterTutorialAchievement.Surveyed)) return StarterTutorialStage.Survey;
        if (!achievements.HasFlag(StarterTutorialAchievement.SiteFound)) return StarterTutorialStage.FindSite;
        if (!achievements.HasFlag(StarterTutorialAchievement.CoreBuilt)) return StarterTutorialStage.BuildCore;
        if (!achievements.HasFlag(StarterTutorialAchievement.MiningProduced)) return StarterTutorialStage.PoweredMining;
        if (!achievements.HasFlag(StarterTutorialAchievement.LabBuilt)) return StarterTutorialStage.BuildLab;
        if (!achievements.HasFlag(StarterTutorialAchievement.ResearchStarted)) return StarterTutorialStage.FirstResearch;
        if (!achievements.HasFlag(StarterTutorialAchievement.TechCompleted)) return StarterTutorialStage.FinishResearch;
        if (!achievements.HasFlag(StarterTutorialAchievement.WorkshopBuilt)) return StarterTutorialStage.BuildWorkshop;
        if (!achievements.HasFlag(StarterTutorialAchievement.HaulerProduced)) return StarterTutorialStage.ProduceHauler;
        if (!achievements.HasFlag(StarterTutorialAchievement.DeliveryCompleted)) return StarterTutorialStage.FirstDelivery;
        return StarterTutorialStage.Complete;
    }
    public static StarterTutorialView FromProfile(PlayerProfile profile)
    {
        StarterTutorialStage stage = Stage(profile.Introduction, profile.TutorialAchievements);
        // When there is no tutorial, callers get null rather than an empty view.
        if (stage == StarterTutorialStage.None) return null;
        AdvancedColonyTutorialView next = AdvancedColonyTutorial.FromProfile(profile, false);
        // Progress comes from the advanced view's achievements when that view exists, and falls
        // back to the profile's own flags when it is null.
        StarterTutorialAchievement progress = next?.Achievements ?? profile.TutorialAchievements;
        // Every stage from Survey through ProduceHauler counts as choosing. FirstDelivery,
        // Complete and the introduction stages do not.
        bool choosing = stage is StarterTutorialStage.Survey or
            StarterTutorialStage.FindSite or StarterTutorialStage.BuildCore or
            StarterTutorialStage.PoweredMining or StarterTutorialStage.BuildLab or
            StarterTutorialStage.FirstResearch or StarterTutorialStage.FinishResearch or
            StarterTutorialStage.BuildWorkshop or StarterTutorialStage.ProduceHauler;
        // Choosing stages are blocked on picking a planet and FirstDelivery on configuring the
        // delivery. Any other stage, Complete for example, has no blocker.
        StarterTutorialBlocker blocker = choosing ? StarterTutorialBlocker.ChoosePlanet :
            stage == StarterTutorialStage.FirstDelivery ? StarterTutorialBlocker.ConfigureDelivery :
            StarterTutorialBlocker.None;
        // The string and five numeric fields are left empty and zero here, and the advanced view
        // rides along as next even when it is null.
        return new StarterTutorialView(stage, progress, blocker, "", 0, 0, 0, 0, 0, next);
    }
}
