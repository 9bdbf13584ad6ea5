/*
 * Keeps the research tree as one array indexed by the numeric TechId, and the techs a player knows
 * as a ulong bitmask. Bit and Knows turn ids into mask tests. LevelComplete and
 * HighestCompleteLevel judge levels by their non-elective entries. Available joins a tech's
 * prerequisite with a completion check of the level below for level-2+ branches.
 */
namespace ManKind.Sim.Simulation;

using ManKind.Sim.Terrain;

/// <summary>One unlock: its prerequisite, lab time, credit and resource cost, level, and whether it is elective.</summary>
public sealed record TechSpec(
    TechId Id,
    string Name,
    TechId Requires,
    long LabSeconds,
    long CostCredits,
    bool IsBranch,
    ResourceAmount[]? Resources = null,
    int Level = 1,
    bool Elective = false)
{
    /// <summary>Resource cost; empty when the spec lists none.</summary>
    public ResourceAmount[] CostResources => Resources ?? System.Array.Empty<ResourceAmount>();
}

/// <summary>The research tree, indexed by <see cref="TechId"/>.</summary>
public static class TechCatalog
{
    /// <summary>
    /// Get reads this array by position, so each entry must sit at the index equal to its TechId's
    /// numeric value; inserting or reordering entries without matching the enum makes lookups
    /// return the wrong spec.
    /// </summary>
    public static readonly TechSpec[] All =
    {
        new(TechId.None, "Core", TechId.None, 0, 0, true),
        new(
            TechId.SurfaceEngineering,
            "Surface Engineering",
            TechId.None,
            600,
            400,
            true),
        new(TechId.SensorMast, "Sensor Mast", TechId.SurfaceEngineering, 900, 200, false),
        new(
            TechId.HeavyGenerator,
            "Heavy Generator",
            TechId.SurfaceEngineering,
            1200,
            300,
            false,
            [ResourceAmount.Tons(ResourceType.Titanium, 10)]),
        new(TechId.LargeDepot, "Large Depot", TechId.SurfaceEngineering, 900, 250, false),
        new(
            TechId.VehicleBay,
            "Vehicle Bay",
            TechId.SurfaceEngineering,
            1200,
            280,
            false,
            [ResourceAmount.Tons(ResourceType.Titanium, 5), ResourceAmount.Tons(ResourceType.Copper, 10)]),
        new(
            TechId.FrontierEngineering,
            "Frontier Engineering",
            TechId.None,
            1800,
            1000,
            true,
            [ResourceAmount.Tons(ResourceType.Iridium, 10)],
            2),
        new(
            TechId.FissionReactor,
            "Fission Reactor",
            TechId.FrontierEngineering,
            2400,
            800,
            false,
            [ResourceAmount.Tons(ResourceType.Uranium, 10)],
            2),
        new(
            TechId.DeepExtractor,
            "Deep Extractor",
            TechId.FrontierEngineering,
            2400,
            800,
            false,
            [ResourceAmount.Tons(ResourceType.Iridium, 10)],
            2),
        new(
            TechId.GasSkimming,
            "Gas Skimming",
            TechId.FrontierEngineering,
            1800,
            600,
            false,
            [ResourceAmount.Tons(ResourceType.Iridium, 5)],
            2),
        new(
            TechId.HeavyLander,
            "Heavy Lander",
            TechId.FrontierEngineering,
            2400,
            1000,
            false,
            [ResourceAmount.Tons(ResourceType.Iridium, 10), ResourceAmount.Tons(ResourceType.Titanium, 10)],
            2),
        new(
            TechId.GatePermit,
            "Deep Gate Attunement",
            TechId.FrontierEngineering,
            3600,
            3000,
            false,
            [
                ResourceAmount.Tons(ResourceType.Hydrogen, 50),
                ResourceAmount.Tons(ResourceType.Iridium, 20),
                ResourceAmount.Tons(ResourceType.Uranium, 20),
            ],
            2),
        new(
            TechId.VoidEngineering,
            "Void Engineering",
            TechId.None,
            2400,
            1500,
            true,
            [ResourceAmount.Tons(ResourceType.Silver, 30), ResourceAmount.Tons(ResourceType.Iridium, 10)],
            3),
        new(
            TechId.BoreRig,
            "Bore Rig",
            TechId.VoidEngineering,
            3000,
            1500,
            false,
            [ResourceAmount.Tons(ResourceType.Gold, 30), ResourceAmount.Tons(ResourceType.Runnel, 5)],
            3),
        new(
            TechId.Strongroom,
            "Strongroom",
            TechId.VoidEngineering,
            2400,
            1000,
            false,
            [ResourceAmount.Tons(ResourceType.Silver, 40)],
            3),
        new(
            TechId.FarGatePermit,
            "Far Gate Attunement",
            TechId.VoidEngineering,
            5400,
            5000,
            false,
            [
                ResourceAmount.Tons(ResourceType.Silver, 30),
                ResourceAmount.Tons(ResourceType.Gold, 40),
                ResourceAmount.Tons(ResourceType.Runnel, 15),
                ResourceAmount.Tons(ResourceType.Hydrogen, 50),
            ],
            3),
        new(TechId.Habitat, "Habitat", TechId.SurfaceEngineering, 600, 150, false, [ResourceAmount.Tons(ResourceType.Concrete, 5)]),
        new(
            TechId.AssemblyPlant,
            "Assembly Plant",
            TechId.VehicleBay,
            900,
            250,
            false,
            [ResourceAmount.Tons(ResourceType.Polymer, 3)]),
        new(TechId.CommandCore, "Command Core", TechId.SurfaceEngineering, 540, 200, false),
        // Elective: never required for a level to complete.
        new(
            TechId.SentryTurret,
            "Armaments",
            TechId.SurfaceEngineering,
            600,
            150,
            false,
            [ResourceAmount.Tons(ResourceType.Titanium, 5)],
            1,
            true),
        new(
            TechId.FieldBattery,
            "Field Battery",
            TechId.SentryTurret,
            1200,
            300,
            false,
            [ResourceAmount.Tons(ResourceType.Titanium, 5), ResourceAmount.Tons(ResourceType.Polymer, 3)],
            1,
            true),
        new(
            TechId.Civics,
            "Civics",
            TechId.Habitat,
            1500,
            600,
            false,
            [ResourceAmount.Tons(ResourceType.Concrete, 10)],
            1,
            true),
    };

    /// <summary>
    /// Built once from All: each distinct Level, ascending. The table shown yields 1, 2, 3; Core
    /// contributes level 1 but is never counted as required.
    /// </summary>
    public static IReadOnlyList<int> Levels { get; } =
        All.Select(t => t.Level).Distinct().OrderBy(l => l).ToArray();

    /// <summary>
    /// No bounds check: an id outside the table throws IndexOutOfRangeException.
    /// </summary>
    public static TechSpec Get(TechId id) => All[(int)id];

    public static bool IsValid(TechId id) => id != TechId.None && (int)id < All.Length;

    /// <summary>
    /// The id is a shift count on a ulong, so the mask has room for ids 1 through 63; for example
    /// an id of value 3 gives 8. None maps to 0 so it sets no bit.
    /// </summary>
    public static ulong Bit(TechId id) => id == TechId.None ? 0UL : 1UL << (int)id;

    /// <summary>
    /// None counts as always known, which is what lets root techs (Requires = None) pass the
    /// prerequisite test in Available.
    /// </summary>
    public static bool Knows(ulong techs, TechId id) => id == TechId.None || (techs & Bit(id)) != 0;

    /// <summary>The non-elective techs at a level.</summary>
    public static IEnumerable<TechSpec> Required(int level) => All.Where(t => t.Level == level && t.Id != TechId.None && !t.Elective);

    /// <summary>
    /// True only when the level has at least one required tech and every one of them is set in the
    /// mask; elective techs and Core are ignored.
    /// </summary>
    public static bool LevelComplete(ulong techs, int level)
    {
        // Tracks whether the level had any required tech, so an empty level is not reported
        // complete.
        bool any = false;
        foreach (var t in Required(level))
        {
            any = true;
            if (!Knows(techs, t.Id))
            {
                // Stops at the first unknown required tech.
                return false;
            }
        }

        // False for a level with no required entries, e.g. level 4 in this table.
        return any;
    }

    /// <summary>Shorthands for levels 1-3.</summary>
    public static bool Tl1Complete(ulong techs) => LevelComplete(techs, 1);

    /// <summary>
    /// Level 2 is judged on its own entries only; this does not also require level 1.
    /// </summary>
    public static bool Tl2Complete(ulong techs) => LevelComplete(techs, 2);

    public static bool Tl3Complete(ulong techs) => LevelComplete(techs, 3);

    /// <summary>The highest level whose required techs are all known; 0 if none.</summary>
    public static int HighestCompleteLevel(ulong techs)
    {
        // Levels is ascending, so the last level passing the test is the highest; each level is
        // tested independently, so a higher level can count even if a lower one is incomplete.
        // LastOrDefault yields 0 when none pass.
        return Levels.LastOrDefault(l => LevelComplete(techs, l));
    }

    /// <summary>
    /// Answers only whether the tech may be started; it does not check whether the tech is already
    /// known.
    /// </summary>
    public static bool Available(ulong techs, TechId id)
    {
        // Throws for ids outside the table, as Get does.
        var s = Get(id);
        if (!Knows(techs, s.Requires))
        {
            return false;
        }

        // A branch above level 1 needs the previous level complete. Non-branch techs are unaffected.
        if (s.Level >= 2 && s.IsBranch)
        {
            // Example: Frontier Engineering (level 2 branch, requires None) opens only once all
            // level-1 required techs are known: Surface Engineering, Sensor Mast, Heavy Generator,
            // Large Depot, Vehicle Bay, Habitat, Assembly Plant and Command Core. Armaments, Field
            // Battery and Civics are elective and do not count.
            return LevelComplete(techs, s.Level - 1);
        }

        // Level-1 branches and all non-branch techs need only their prerequisite.
        return true;
    }
}
