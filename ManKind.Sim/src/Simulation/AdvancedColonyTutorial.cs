using System.Text.Json.Serialization;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

#if UNUSED_DUPLICATE
public enum AdvancedColonyStage : byte { None, Concrete, Polymer, HabitatGrowth, ProduceLander, LanderDelivery, FinishTl1, PrepareDeparture, Ready }
public enum AdvancedColonyBlocker : byte { None, ChoosePlanet, StartProduction, CompleteTl1, GatesClosed, LoadGateFuel, ReturnToHome, GraduationRequired, ExitGateLocked, PayDeparture, Undocking, InTransit }
#endif
/// <summary>Bounded read model — never carries the complete profile or economy.</summary>
public sealed record AdvancedColonyTutorialView(AdvancedColonyStage Stage, StarterTutorialAchievement Achievements, AdvancedColonyBlocker Blocker,
    string PlanetId = "", int PlantId = 0, int HabitatId = 0, int AssemblyId = 0, int LanderId = 0, int SecondsToShift = 0,
    int CompletedTl1Techs = 0, int RequiredTl1Techs = 0, string ExitSystemId = "", ResourceType Fuel = ResourceType.Gas, long FuelGrams = 0, long FuelRequiredGrams = 0, CommandResult GateReadiness = CommandResult.NoPath);
public static class AdvancedColonyTutorial
{
    /// <summary>The slice graduates only when all six authoritative milestones exist.</summary>
    public const StarterTutorialAchievement All = StarterTutorialAchievement.ConcreteProduced | StarterTutorialAchievement.PolymerProduced | StarterTutorialAchievement.SettlerGrown | StarterTutorialAchievement.LanderProduced | StarterTutorialAchievement.LanderDelivered | StarterTutorialAchievement.Tl1Completed;
    /// <summary>
    /// The first missing milestone decides the stage in a fixed order, even if later flags are
    /// already set.
    /// </summary>
    public static AdvancedColonyStage Stage(StarterIntroduction introduction, StarterTutorialAchievement achievements, bool departureReady = false)
    {
        if (StarterTutorial.Stage(introduction, achievements) != StarterTutorialStage.Complete) return AdvancedColonyStage.None;
        if (!achievements.HasFlag(StarterTutorialAchievement.ConcreteProduced)) return AdvancedColonyStage.Concrete;
        if (!achievements.HasFlag(StarterTutorialAchievement.PolymerProduced)) return AdvancedColonyStage.Polymer;
        if (!achievements.HasFlag(StarterTutorialAchievement.SettlerGrown)) return AdvancedColonyStage.HabitatGrowth;
        if (!achievements.HasFlag(StarterTutorialAchievement.LanderProduced)) return AdvancedColonyStage.ProduceLander;
        if (!achievements.HasFlag(StarterTutorialAchievement.LanderDelivered)) return AdvancedColonyStage.LanderDelivery;
        if (!achievements.HasFlag(StarterTutorialAchievement.Tl1Completed)) return AdvancedColonyStage.FinishTl1;
        return departureReady ? AdvancedColonyStage.Ready : AdvancedColonyStage.PrepareDeparture;
    }
    public static AdvancedColonyTutorialView? FromProfile(PlayerProfile profile, bool ignoreClosures = false)
    {
        var achievements = profile.TutorialAchievements;
        // TL1 counts as done from the known techs even when the stored milestone flag is not set
        // yet.
        if (TechCatalog.LevelComplete(profile.Techs, 1)) achievements |= StarterTutorialAchievement.Tl1Completed;
        // Returns null until the starter tutorial is complete. Departure readiness does not affect
        // that check.
        if (Stage(profile.Introduction, achievements) == AdvancedColonyStage.None) return null;
        var snapshot = StarSystems.Of(profile.Location); var haven = FactionCatalog.HomeFor(profile);
        // Gates with no target or an unknown target system are dropped. Systems without player
        // combat sort first (false before true), and the ordinal id gives a fixed order among
        // equals.
        var readiness = haven.Gates.Where(g => g.GateTo != null).Select(g => (Gate: g, System: StarSystems.ById(g.GateTo!))).Where(x => x.System != null).OrderBy(x => x.System!.PlayerCombatAllowed).ThenBy(x => x.System!.Id, StringComparer.Ordinal)
            .Select(x => (x.Gate, System: x.System!, Result: GateRules.CanTransit(profile, haven, x.System!, profile.Haven, profile.HavenGate, acceptEarly: false, ignoreClosures))).ToArray();
        // Prefer a gate that can be crossed now, then one that only lacks fuel, then any gate.
        // With no gates this stays the default tuple, whose System is null.
        var candidate = readiness.FirstOrDefault(x => x.Result == CommandResult.Ok); if (candidate.System == null) candidate = readiness.FirstOrDefault(x => x.Result == CommandResult.NotEnoughResources); if (candidate.System == null) candidate = readiness.FirstOrDefault();
        var bestGateResult = candidate.System == null ? CommandResult.NoPath : candidate.Result;
        var fuel = candidate.Gate?.GateFuel ?? ResourceType.Gas;
        var needed = candidate.System == null ? 0 : GateRules.FuelNeeded(haven, candidate.System);
        // Ready requires both a usable gate and the player being in the home system.
        var stage = Stage(profile.Introduction, achievements, bestGateResult == CommandResult.Ok && snapshot?.Id == haven.Id);
        // The when clauses are checked in order, so being away from home is reported before
        // missing fuel or graduation.
        var blocker = stage switch
        {
            AdvancedColonyStage.Concrete or AdvancedColonyStage.Polymer or AdvancedColonyStage.HabitatGrowth or AdvancedColonyStage.ProduceLander or AdvancedColonyStage.LanderDelivery => AdvancedColonyBlocker.ChoosePlanet,
            AdvancedColonyStage.FinishTl1 => AdvancedColonyBlocker.CompleteTl1,
            AdvancedColonyStage.PrepareDeparture when snapshot?.Id != haven.Id => AdvancedColonyBlocker.ReturnToHome,
            AdvancedColonyStage.PrepareDeparture when bestGateResult == CommandResult.NotEnoughResources => AdvancedColonyBlocker.LoadGateFuel,
            AdvancedColonyStage.PrepareDeparture when bestGateResult == CommandResult.GraduationRequired => AdvancedColonyBlocker.GraduationRequired,
            AdvancedColonyStage.PrepareDeparture => AdvancedColonyBlocker.GatesClosed, _ => AdvancedColonyBlocker.None };
        // The planet and facility fields stay empty in this view. Fuel on hand is read from cargo
        // using the fuel enum value as the index.
        return new(stage, achievements, blocker, "",0,0,0,0,0, TechCatalog.Required(1).Count(t => TechCatalog.Knows(profile.Techs,t.Id)), TechCatalog.Required(1).Count(), candidate.System?.Id ?? "", fuel, profile.Cargo.Grams[(int)fuel], needed, bestGateResult);
    }
}
public readonly record struct ResourceAmount(ResourceType Resource, long Grams)
{
    /// <summary>
    /// For example, 3 tons becomes 3,000,000 grams.
    /// </summary>
    public static ResourceAmount Tons(ResourceType r, long tons) => new(r, tons * 1_000_000);
}
public sealed class CargoDeparture
{
    public string Id { get; set; } = "";
    public string SourcePlanet { get; set; } = "";
    public PlayerProfile Profile { get; set; } = new();
    /// <summary>A positive recipient is a co-op credit gift, not a bounded item cargo transfer.</summary>
    public int CreditRecipient { get; set; }
    public long CreditAmount { get; set; }
    /// <summary>
    /// Derived from CreditRecipient, so it is not serialized. Zero or negative means an item cargo
    /// transfer.
    /// </summary>
    [JsonIgnore] public bool IsCreditGift => CreditRecipient > 0;
}
public sealed class CargoDispatch
{
    public string Id { get; set; } = "";
    public int Owner { get; set; }
    public string Planet { get; set; } = "";
    public ResourceType Resource { get; set; }
    public long Grams { get; set; }
    public long Credits { get; set; }
}
public sealed class CargoDeliveryClaim
{
    public string Id { get; set; } = "";
    public int Owner { get; set; }
    public string Planet { get; set; } = "";
    /// <summary>
    /// One entry per resource type, indexed by the resource value.
    /// </summary>
    public long[] Grams { get; set; } = new long[ResourceTypes.Count];
}
public sealed class CargoDeliveryReceipt
{
    public CargoDeliveryClaim Claim { get; set; } = new();
    public long[] Accepted { get; set; } = new long[ResourceTypes.Count];
}
