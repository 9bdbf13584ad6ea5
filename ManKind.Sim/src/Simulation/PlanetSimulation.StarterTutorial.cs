/*
 * Builds the starter tutorial view for one owner and provides small helpers used elsewhere in the
 * class. On the haven planet, ReadStarterTutorial first records achievements from the current
 * world: finished structures, research progress, completed techs, survey results, and a rolling
 * scan for a valid extractor site. It then derives the stage from the introduction and the
 * achievements, and picks one representative core, extractor, lab, workshop and hauler. Finally,
 * local functions turn the stage into the first unmet blocker. The remaining helpers update tuple
 * accumulators passed by ref: counting cities, testing cell clearance, folding values into a hash,
 * and testing capacity fits.
 */
using System.Buffers;
using System.Collections.Frozen;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

/// <summary>
/// The world of one planet: its definition, terrain, grid, validator and state, with the systems
/// that run it.
/// </summary>
public sealed partial class PlanetSimulation
{
    /// <summary>
    /// Returns null when the player is missing or has no introduction. The overview is read only
    /// when the caller passes none, so a caller that already holds one avoids a second read.
    /// Achievements are marked only when IsHaven is true.
    /// </summary>
    public StarterTutorialView? ReadStarterTutorial(int owner, Overview? overview = null)
    {
        var player = GetPlayer(owner);
        if (player is null || player.TutorialIntroduction == StarterIntroduction.None) return null;
        overview ??= ReadOverview();
        var structures = overview.StructuresOf(owner);
        if (IsHaven)
        {
            foreach (var s in structures)
                if (s.BuildRemaining == 0) TutorialStructureFinished(s);
            if (player.ResearchProgress.Skip(1).Any(seconds => seconds > 0))
                MarkStarterTutorial(owner, StarterTutorialAchievement.ResearchStarted);
            if (TechCatalog.All.Skip(1).Any(t => IsResearched(owner, t.Id)))
                MarkStarterTutorial(owner, StarterTutorialAchievement.TechCompleted);
            var survey = Survey(owner);
            if (survey.Count > 0) MarkStarterTutorial(owner, StarterTutorialAchievement.Surveyed);
            if (!player.TutorialAchievements.HasFlag(StarterTutorialAchievement.SiteFound))
            {
                // An existing extractor earns SiteFound when its cells are surveyed and its
                // extraction rate is positive.
                foreach (var s in structures.Where(s => s.Kind == StructureKind.Extractor))
                    if (IsSurveyed(owner, CellsOf(s.Id)) && ExtractionRate(s) > 0)
                    {
                        MarkStarterTutorial(owner, StarterTutorialAchievement.SiteFound);
                        break;
                    }
            }
            // The flag is read again so that a site found by an existing extractor skips this
            // scan.
            if (!player.TutorialAchievements.HasFlag(StarterTutorialAchievement.SiteFound) && survey.Count > 0)
            {
                // Each call scans up to 256 known cells from a per-owner cursor, taken modulo the
                // count in case the survey shrank. Example with 600 cells: the cursor goes 0, 256,
                // 512. If the third call returns 88 cells, 512+88 is at least 600, so the cursor
                // wraps to 0.
                var index = _tutorialSurveyCursor.GetValueOrDefault(owner) % survey.Count;
                var cells = survey.KnownCellsFrom(index, 256);
                _tutorialSurveyCursor[owner] = index + cells.Count >= survey.Count ? 0 : index + cells.Count;
                var footprint = StructureCatalog.Get(StructureKind.Extractor).Footprint;
                foreach (var cell in cells)
                {
                    // Each known cell is tried as an extractor anchor. It counts only if every
                    // footprint cell is surveyed, placement validates as Ok, and at least one
                    // mining yield is above zero.
                    var anchor = Validator.FootprintCells(cell, footprint);
                    if (!IsSurveyed(owner, anchor) ||
                        Validator.Validate(anchor, footprint) is not PlacementResult.Ok ||
                        !MiningFootprint.Survey(Terrain,
                                anchor,
                                StructureKind.Extractor).Any(y => y.GramsPerSecond > 0)) continue;
                    MarkStarterTutorial(owner, StarterTutorialAchievement.SiteFound);
                    break;
                }
            }
        }
        // The stage is computed after the marks above, so achievements earned in this call already
        // count.
        var stage = StarterTutorial.Stage(player.TutorialIntroduction,
            player.TutorialAchievements);
        // A finished core is preferred; otherwise any core is used, even one still under
        // construction.
        var core = structures.FirstOrDefault(s => StructureCatalog.IsCore(s.Kind) && s.BuildRemaining == 0) ??
                   structures.FirstOrDefault(s => StructureCatalog.IsCore(s.Kind));
        // Sorting by false-first keys puts finished structures ahead of unfinished ones, and then
        // those absent from Powered ahead of powered ones.
        var extractor = structures.Where(s => s.Kind == StructureKind.Extractor).OrderBy(s => s.BuildRemaining > 0)
                                  .ThenBy(s => overview.Powered.Contains(s.Id)).FirstOrDefault();
        var lab = structures.Where(s => s.Kind == StructureKind.ResearchLab).OrderBy(s => s.BuildRemaining > 0)
                            .ThenBy(s => overview.Powered.Contains(s.Id)).FirstOrDefault();
        // The workshop also prefers one whose queue holds a GroundHauler, because that key is
        // false for such queues. Ties go to the lowest Id.
        var workshop = structures.Where(s => StructureCatalog.IsFactory(s.Kind)).OrderBy(s => s.BuildRemaining > 0)
                                  .ThenBy(s => overview.Powered.Contains(s.Id))
                                  .ThenBy(s => s.Queue?.Contains(UnitKind.GroundHauler) != true).ThenBy(s => s.Id)
                                  .FirstOrDefault();
        // Stays 0 when the owner has no GroundHauler; otherwise it holds the first one found in
        // unit order.
        var hauler = 0;
        for (var i = 0; i < Units.Count; i++)
            if (Units.Owner[i] == owner && Units.Kind[i] == (byte)UnitKind.GroundHauler)
            {
                hauler = Units.Id[i];
                break;
            }
        var blocker = stage switch
        {
            StarterTutorialStage.Survey => StarterTutorialBlocker.SurveyGround,
            StarterTutorialStage.FindSite => StarterTutorialBlocker.FindDeposit,
            StarterTutorialStage.BuildCore => BuildingStageBlocker(),
            StarterTutorialStage.PoweredMining => PoweredMiningBlocker(),
            StarterTutorialStage.BuildLab or StarterTutorialStage.FirstResearch or StarterTutorialStage
                .FinishResearch => ResearchStageBlocker(),
            StarterTutorialStage.BuildWorkshop or StarterTutorialStage
                .ProduceHauler => FactoryProductionStageBlocker(),
            StarterTutorialStage.FirstDelivery => _state.Routes.Count > 0 ||
                                                  _state.LanderRoutes.Count > 0
                ? StarterTutorialBlocker.DeliveryInProgress
                : StarterTutorialBlocker.ConfigureDelivery,
            _ => StarterTutorialBlocker.None
        };
        // Away from the haven, every stage except BuildCore, PoweredMining and Complete is blocked
        // on choosing a planet.
        if (!IsHaven && stage is not (StarterTutorialStage.BuildCore or StarterTutorialStage.PoweredMining
                or StarterTutorialStage.Complete))
            blocker = StarterTutorialBlocker.ChoosePlanet;
        // When the advanced tutorial view exists, its achievements replace the player's own in the
        // result.
        var advanced = ReadAdvancedColonyTutorial(owner, overview);
        return new StarterTutorialView(stage, advanced?.Achievements ?? player.TutorialAchievements, blocker,
            Definition.Id, core?.Id ?? 0, extractor?.Id ?? 0, lab?.Id ?? 0, workshop?.Id ?? 0, hauler,
            advanced);

        // Each stage's first unmet step, read from the picked structure and its status.
        StructureStatus Status(StructureState s) => Statuses(owner, overview).GetValueOrDefault(s.Id);
        StarterTutorialBlocker BuildingStageBlocker() =>
            core is null ? StarterTutorialBlocker.PlaceCore
            : core.BuildRemaining > 0 ? StarterTutorialBlocker.CoreConstruction : StarterTutorialBlocker.None;
        StarterTutorialBlocker PoweredMiningBlocker()
        {
            if (extractor is null) return StarterTutorialBlocker.PlaceMine;
            if (extractor.BuildRemaining > 0) return StarterTutorialBlocker.MineConstruction;
            var status = Status(extractor);
            if (status.HasFlag(StructureStatus.PowerUnlinked)) return StarterTutorialBlocker.MineUnlinked;
            if (status.HasFlag(StructureStatus.Unpowered)) return StarterTutorialBlocker.MineUnpowered;
            if (status.HasFlag(StructureStatus.StorageFull)) return StarterTutorialBlocker.MineStorageFull;
            return ExtractionRate(extractor) > 0 ? StarterTutorialBlocker.None : StarterTutorialBlocker.MineNoResource;
        }
        StarterTutorialBlocker ResearchStageBlocker()
        {
            if (lab is null) return StarterTutorialBlocker.PlaceLab;
            if (lab.BuildRemaining > 0) return StarterTutorialBlocker.LabConstruction;
            var status = Status(lab);
            if (status.HasFlag(StructureStatus.PowerUnlinked)) return StarterTutorialBlocker.LabUnlinked;
            if (status.HasFlag(StructureStatus.Unpowered)) return StarterTutorialBlocker.LabUnpowered;
            return player.ResearchTarget == TechId.None ? StarterTutorialBlocker.SelectResearch : StarterTutorialBlocker.ResearchInProgress;
        }
        StarterTutorialBlocker FactoryProductionStageBlocker()
        {
            if (workshop is null) return StarterTutorialBlocker.PlaceWorkshop;
            if (workshop.BuildRemaining > 0) return StarterTutorialBlocker.WorkshopConstruction;
            var status = Status(workshop);
            if (status.HasFlag(StructureStatus.PowerUnlinked)) return StarterTutorialBlocker.WorkshopUnlinked;
            if (status.HasFlag(StructureStatus.Unpowered)) return StarterTutorialBlocker.WorkshopUnpowered;
            // A null or empty queue means no hauler has been asked for yet.
            if (workshop.Queue is not { Count: > 0 } queue) return StarterTutorialBlocker.QueueHauler;
            if (!workshop.JobActive) return StarterTutorialBlocker.FactoryResources;
            // A front job whose progress has reached its build time but whose pad is full reports
            // FactoryPadFull rather than production.
            return workshop.JobProgress >= UnitCatalog.Get(queue[0]).BuildSeconds && PadFull(workshop)
                ? StarterTutorialBlocker.FactoryPadFull : StarterTutorialBlocker.HaulerInProduction;
        }
    }

    /// <summary>Whether the owner knows the tech.</summary>
    bool IsResearched(int owner, TechId tech) => GetPlayer(owner) is { } p && TechCatalog.Knows(p.Techs, tech);

    /// <summary>
    /// A shared empty set that can be handed out wherever no ids are running.
    /// </summary>
    static readonly IReadOnlySet<int> NoneRunning = new HashSet<int>();

    /// <summary>
    /// Every structure raises the count, but only core structures with stock bins add their grams
    /// to the stock total.
    /// </summary>
    static void CollectCity(StructureState s, ref
        (int structures, long stock) a)
    {
        a.structures++;
        if (s.StockGrams is { } bins && StructureCatalog.IsCore(s.Kind))
            foreach (var g in bins) a.stock += g;
    }

    /// <summary>
    /// A cell is free when no unit, other than the one at index ignoreUnit, lies within clear of
    /// its center, and no taken cell's center does either. A distance exactly equal to clear counts
    /// as free.
    /// </summary>
    bool Free(CellId c, ref
        (int clear, IReadOnlyList<CellId>? taken, int ignoreUnit) a)
    {
        var p = Grid.CellCenter(c);
        for (var i = 0; i < Units.Count; i++)
            if (i != a.ignoreUnit && (Units.Position[i] - p).Length < a.clear)
                return false;
        if (a.taken is not null)
            foreach (var t in a.taken)
                if ((Grid.CellCenter(t) - p).Length < a.clear)
                    return false;
        return true;
    }

    static void Fold(long v, ref (ulong h, int entries) a)
    {
        unchecked
        {
            // The value is xor-ed in and then multiplied, with unchecked wrap-around, so the
            // result depends on the order of the folds.
            a.h = (a.h ^ (ulong)v) * 1099511628211UL;
        }
    }

    static void FoldReceipts(IReadOnlyList<PlanetShipReceipt> receipts, long marker,
                             ref (ulong h, int entries) a)
    {
        // An empty list folds nothing, not even its marker.
        if (receipts.Count == 0) return;
        Fold(marker, ref a);
        Fold(receipts.Count, ref a);
        // Ordinal ordering by Id makes the hash independent of list order. Folding the Id length
        // before its characters keeps adjacent ids from running together.
        foreach (var r in receipts.OrderBy(r => r.Id, StringComparer.Ordinal))
        {
            Fold(r.Owner, ref a);
            Fold(r.Hull, ref a);
            Fold(r.Id.Length, ref a);
            foreach (var c in r.Id) Fold(c, ref a);
        }
    }

    /// <summary>
    /// Tests whether j batches fit, each costing total from free, with food refilling the gap.
    /// Example: free 1000, total 100, j 3 gives 700; gap 50 and food 20 give restore 0; before 300
    /// fits 700, food 20 fits 400, and after must not exceed 380.
    /// </summary>
    static bool Fits(long j, ref
        (long free, long total, long gap, long food, long before, long after) a)
    {
        var free = a.free - a.total * j;
        var restore = Math.Max(0L, a.gap - a.food * j);
        if (a.before > 0 && a.before > free - restore) return false;
        if (a.food > 0 && a.food > free - a.before) return false;
        if (a.after > 0 && a.after > free - a.before - a.food - Math.Max(0L, restore - a.food))
            return false;
        return true;
    }

    /// <summary>
    /// Creates the owner's list on first use, then appends the item.
    /// </summary>
    internal static void Bucket<T>(Dictionary<int, List<T>> into, int owner, T item)
    {
        if (!into.TryGetValue(owner, out var b)) into[owner] = b = [];
        b.Add(item);
    }

    /// <summary>
    /// Cap is the smaller of the space and the size limit for the service count.
    /// </summary>
    sealed record CityPlan(StructureState Core, int Space, int Services)
    {
        public int Cap => Math.Min(Space, CityRules.SizeLimit(Services));
    }

    public readonly record struct CityReadout(int Id, int Residents, int Cap, int Morale, int Target, int Supply,
                                              long FoodInReach, long MealGrams, int ResidentSpace, int SizeLimit);

    /// <summary>One core's supply account.</summary>
    public sealed partial record CoreEconomy(int CoreId, long CapacityGrams, long StoredGrams, int PowerAvailable,
                                             int PowerDemand, long[] RateGramsPerSecond, HashSet<int> Powered);
}
