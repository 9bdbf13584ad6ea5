/*
 * Holds one StructureSpec per StructureKind, plus the metre ranges used for docking, power and
 * stock links, cargo transfer, radar and build reach. Get looks a spec up by the kind's numeric
 * value, so each table row must sit at the position equal to its kind's value. The classification
 * helpers (core, power consumer, producer, source, parking, factory, civilian, activity) each read
 * one or two spec fields, so editing a row changes every classification derived from it.
 * BuilderReaches combines the ship-build flag with a range that depends on the builder's layer.
 * For example, a ground builder 55 m away reaches any site, while a ship 140 m away reaches only a
 * site whose spec sets ShipCanBuild. Grade turns a footprint's width and depth into a grading
 * budget of 60 per metre of the longer side.
 */
using ManKind.Sim.Placement;

namespace ManKind.Sim.Simulation;

/// <summary>
/// Build recipes and stats for every structure kind, indexed by <see cref="StructureKind"/>.
/// </summary>
public static class StructureCatalog
{
    /// <summary>Metric ton: stock, extraction and trucking are metered in grams (1 t = 1e6).</summary>
    public const long Ton = 1_000_000;

    /// <summary>Vehicle dock tolerance: within this distance and in the binding's layer, any size.</summary>
    public const double DockRangeMeters = 30;

    /// <summary>Largest surface grade between adjacent cells a driver climbs without stopping.</summary>
    public const int MaxGradeCmPerMeter = 30;

    /// <summary>Outpost sphere of influence: reach for tethering a stock, a feed or a power link.</summary>
    public const double StockLinkRangeMeters = 120;

    /// <summary>A box draws power only from a core whose sphere covers it.</summary>
    public const double PowerLinkRangeMeters = 120;

    /// <summary>Vehicle cargo transfer: within this distance, same layer.</summary>
    public const double ShipCargoRangeMeters = 120;

    /// <summary>Ship build/repair reach, for sites a ship is allowed to build.</summary>
    public const double ShipBuildRangeMeters = 150;

    /// <summary>Vehicle radar range: nearby enemy hulls are detected.</summary>
    public const double ShipRadarMeters = 200;

    /// <summary>Ground builder reach: within 60 m a ground vehicle may build or repair a site.</summary>
    public const double BuilderRangeMeters = 60;

    /// <summary>
    /// Whether a builder of this layer may build or repair this site: ground builders reach
    /// <see cref="BuilderRangeMeters"/>; ships reach <see cref="ShipBuildRangeMeters"/>, but only
    /// for sites whose spec allows ship building.
    /// </summary>
    public static bool BuilderReaches(bool isShip, StructureKind site, double meters)
        => (!isShip || Get(site).ShipCanBuild) && meters <= (isShip ? ShipBuildRangeMeters : BuilderRangeMeters);

    /// <summary>Costs are credits and resources as <see cref="ResourceAmount"/> amounts.</summary>
    public static readonly StructureSpec[] All =
    {
        new() { Kind = StructureKind.OutpostCore, BuildSeconds = 110, Name = "Outpost Core", Footprint = Grade(8, 8), RadarMeters = 150, CostCredits = 300, CrewSettlers = 4, PowerProduced = 160,
                StorageGrams = 800 * Ton, ShipCanBuild = true, Housing = 20, ParkingSlots = 3, Hp = 3000 },
        new() { Kind = StructureKind.Extractor, BuildSeconds = 50, Name = "Extractor", Footprint = Grade(4, 4), CostCredits = 150, CrewSettlers = 2, PowerUsed = 12, ExtractionGramsPerSecondAtFullIncidence = 15_000, ShipCanBuild = true, Hp = 400 },
        new() { Kind = StructureKind.Depot,     BuildSeconds = 70, Name = "Depot", Footprint = Grade(6, 4), CostCredits = 80, CrewSettlers = 2, StorageGrams = 1200 * Ton, ShipCanBuild = true, MaxPerCore = 2, Hp = 600 },            // two per outpost
        new() { Kind = StructureKind.Generator, BuildSeconds = 50, Name = "Generator", Footprint = Grade(4, 4), CostCredits = 90, CrewSettlers = 2, PowerProduced = 400, ShipCanBuild = true, Hp = 500 },
        new() { Kind = StructureKind.ResearchLab, BuildSeconds = 180, Name = "Research Lab", Footprint = Grade(6, 6), CostCredits = 650, CrewSettlers = 3, PowerUsed = 120, ShipCanBuild = true, Hp = 800 },
        new() { Kind = StructureKind.VehicleWorkshop, BuildSeconds = 240, Name = "Vehicle Workshop", Footprint = Grade(8, 6), CostCredits = 900, CrewSettlers = 6, PowerUsed = 30, ShipCanBuild = true, BuildRate = 1, BuildsSize = VehicleSize.Ground, PadRadiusMeters = 20, PadCapacity = 6, Hp = 1100 },
        new() { Kind = StructureKind.SensorMast, BuildSeconds = 180, Name = "Sensor Mast", Footprint = Grade(4, 4), RadarMeters = 600, CostCredits = 400, CrewSettlers = 2, PowerUsed = 40, Tech = TechId.SensorMast, Hp = 300,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 5), ResourceAmount.Tons(Terrain.ResourceType.Copper, 5) } },
        new() { Kind = StructureKind.HeavyGenerator, BuildSeconds = 280, Name = "Heavy Generator", Footprint = Grade(6, 6), CostCredits = 300, CrewSettlers = 3, PowerProduced = 1500, Tech = TechId.HeavyGenerator, Hp = 1500,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 10), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 10) } },
        new() { Kind = StructureKind.LargeDepot, BuildSeconds = 240, Name = "Large Depot", Footprint = Grade(8, 6), CostCredits = 300, CrewSettlers = 3, StorageGrams = 3000 * Ton, Tech = TechId.LargeDepot, Hp = 1500,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 15), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 20) } },
        new() { Kind = StructureKind.VehicleBay, BuildSeconds = 240, Name = "Vehicle Bay", Footprint = Grade(8, 8), CostCredits = 500, CrewSettlers = 3, PowerUsed = 40, Tech = TechId.VehicleBay, ParkingSlots = 8, MaxVehicleSize = VehicleSize.Lander, Hp = 1500,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 15), ResourceAmount.Tons(Terrain.ResourceType.Copper, 5), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 15) } },
        new() { Kind = StructureKind.FissionReactor, BuildSeconds = 480, Name = "Fission Reactor", Footprint = Grade(8, 8), CostCredits = 1500, CrewSettlers = 4, PowerProduced = 4000, Tech = TechId.FissionReactor, Hp = 2500,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 20), ResourceAmount.Tons(Terrain.ResourceType.Uranium, 10), ResourceAmount.Tons(Terrain.ResourceType.Iridium, 5) } },
        new() { Kind = StructureKind.DeepExtractor, BuildSeconds = 300, Name = "Deep Extractor", Footprint = Grade(6, 6), CostCredits = 900, CrewSettlers = 3, PowerUsed = 60, ExtractionGramsPerSecondAtFullIncidence = 45_000, Tech = TechId.DeepExtractor, Hp = 900,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iridium, 10), ResourceAmount.Tons(Terrain.ResourceType.Titanium, 15) } },
        new() { Kind = StructureKind.BoreRig, BuildSeconds = 420, Name = "Bore Rig", Footprint = Grade(6, 6), CostCredits = 1800, CrewSettlers = 4, PowerUsed = 150, ExtractionGramsPerSecondAtFullIncidence = 120_000, Tech = TechId.BoreRig, Hp = 1400,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Gold, 10), ResourceAmount.Tons(Terrain.ResourceType.Iridium, 10), ResourceAmount.Tons(Terrain.ResourceType.Runnel, 5) } },
        new() { Kind = StructureKind.Strongroom, BuildSeconds = 480, Name = "Strongroom", Footprint = Grade(8, 8), CostCredits = 1200, CrewSettlers = 2, StorageGrams = 6000 * Ton, Tech = TechId.Strongroom, Hp = 4000,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Silver, 30), ResourceAmount.Tons(Terrain.ResourceType.Iron, 40), ResourceAmount.Tons(Terrain.ResourceType.Rock, 60) } },
        new() { Kind = StructureKind.ProcessingPlant, BuildSeconds = 240, Name = "Processing Plant", Footprint = Grade(8, 4), CostCredits = 500, CrewSettlers = 3, PowerUsed = 100, Tech = TechId.SurfaceEngineering, Processes = true, Hp = 1000,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 10), ResourceAmount.Tons(Terrain.ResourceType.Copper, 5) } },
        new() { Kind = StructureKind.Habitat, BuildSeconds = 180, Name = "Habitat", Footprint = Grade(6, 4), CostCredits = 300, CrewSettlers = 1, PowerUsed = 20, Tech = TechId.Habitat, Housing = 40, Grows = true, Hp = 600,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 4), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 10), ResourceAmount.Tons(Terrain.ResourceType.Polymer, 2) } },
        new() { Kind = StructureKind.AssemblyPlant, BuildSeconds = 450, Name = "Assembly Plant", Footprint = Grade(10, 6), CostCredits = 1200, CrewSettlers = 8, PowerUsed = 80, Tech = TechId.AssemblyPlant, BuildRate = 2, BuildsSize = VehicleSize.Lander, PadRadiusMeters = 25, PadCapacity = 8, Hp = 2000,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 30), ResourceAmount.Tons(Terrain.ResourceType.Copper, 5), ResourceAmount.Tons(Terrain.ResourceType.Titanium, 6), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 25), ResourceAmount.Tons(Terrain.ResourceType.Polymer, 8) } },
        new() { Kind = StructureKind.CommandCore, BuildSeconds = 330, Name = "Command Core", Footprint = Grade(8, 8), RadarMeters = 150, CostCredits = 600, CrewSettlers = 8, PowerProduced = 480,
                StorageGrams = 1600 * Ton, Tech = TechId.CommandCore, Housing = 60, ParkingSlots = 9, MaxVehicleSize = VehicleSize.Lander, Hp = 5000,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 15), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 20) } },
        new() { Kind = StructureKind.SentryTurret, BuildSeconds = 150, Name = "Sentry Turret", Footprint = Grade(4, 4), RadarMeters = 160, CostCredits = 350, CrewSettlers = 2, PowerUsed = 40, Tech = TechId.SentryTurret, Hp = 750,
                Weapon = new ManKind.Sim.Combat.WeaponSpec(ManKind.Sim.Combat.WeaponTargets.Ground | ManKind.Sim.Combat.WeaponTargets.Air, 0, 150, 16, 2, 0, 0, 90, 0),
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 10), ResourceAmount.Tons(Terrain.ResourceType.Titanium, 4), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 8) } },
        new() { Kind = StructureKind.FieldBattery, BuildSeconds = 360, Name = "Field Battery", Footprint = Grade(6, 6), RadarMeters = 160, CostCredits = 900, CrewSettlers = 4, PowerUsed = 120, Tech = TechId.FieldBattery, Hp = 2000,
                Weapon = new ManKind.Sim.Combat.WeaponSpec(ManKind.Sim.Combat.WeaponTargets.Ground, 60, 400, 150, 10, 6, 250, 20, 2),
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 20), ResourceAmount.Tons(Terrain.ResourceType.Titanium, 8), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 20), ResourceAmount.Tons(Terrain.ResourceType.Polymer, 4) } },
        new() { Kind = StructureKind.City, BuildSeconds = 500, Name = "Freehold", Footprint = Grade(8, 6), CostCredits = 1600, CrewSettlers = 6, PowerUsed = 70, Tech = TechId.Civics, Hp = 2400,
                CityRole = CityRole.Core, ResidentCap = 480, Retired = true, // superseded by the housing/utilities split below
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 20), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 30), ResourceAmount.Tons(Terrain.ResourceType.Polymer, 6) } },
        new() { Kind = StructureKind.CityHousing, BuildSeconds = 520, Name = "Housing", Footprint = Grade(8, 8), CostCredits = 1100, CrewSettlers = 2, Tech = TechId.Civics, Hp = 1900,
                CityRole = CityRole.Housing, ResidentCap = 240,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 15), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 25), ResourceAmount.Tons(Terrain.ResourceType.Polymer, 4) } },
        new() { Kind = StructureKind.CityServices, BuildSeconds = 160, Name = "City Services", Footprint = Grade(6, 4), CostCredits = 400, CrewSettlers = 3, PowerUsed = 20, Tech = TechId.Civics, Hp = 550,
                CityRole = CityRole.Utilities,
                CostResources = new[] { ResourceAmount.Tons(Terrain.ResourceType.Iron, 8), ResourceAmount.Tons(Terrain.ResourceType.Copper, 2), ResourceAmount.Tons(Terrain.ResourceType.Concrete, 6) } },
    };

    /// <summary>
    /// Indexes the table directly by the kind's value, with no range check, so a kind at or past
    /// All.Length throws IndexOutOfRangeException. Every helper below except IsCore goes through
    /// this, so callers holding an unchecked kind should test IsValid first. The Retired Freehold
    /// row stays in the table because removing it would shift every later row onto the wrong kind.
    /// </summary>
    public static StructureSpec Get(StructureKind kind) => All[(byte)kind];
    /// <summary>
    /// This is the guard for Get: it compares against the table length, so it stays correct as rows
    /// are appended in enum order.
    /// </summary>
    public static bool IsValid(StructureKind kind) => (byte)kind < All.Length;
    /// <summary>
    /// Decides by kind alone, not by spec fields, so the two cores count as cores even though both
    /// also produce power (160 and 480) and store stock.
    /// </summary>
    public static bool IsCore(StructureKind kind) => kind is StructureKind.OutpostCore or StructureKind.CommandCore;
    /// <summary>
    /// Any positive PowerUsed makes a consumer. In the table this includes the Extractor (12), the
    /// Research Lab (120) and the Sentry Turret (40), for example.
    /// </summary>
    public static bool IsConsumer(StructureKind kind) => Get(kind).PowerUsed > 0;
    /// <summary>
    /// Cores are excluded even though their specs set PowerProduced. Among the rows shown, this
    /// leaves only the Generator (400), the Heavy Generator (1500) and the Fission Reactor (4000)
    /// as producers.
    /// </summary>
    public static bool IsProducer(StructureKind kind) => !IsCore(kind) && Get(kind).PowerProduced > 0;
    /// <summary>
    /// Counts both cores and non-core producers, which gives five source kinds in the table: the
    /// two cores and the three generators.
    /// </summary>
    public static bool IsSource(StructureKind kind) => IsCore(kind) || IsProducer(kind);
    /// <summary>
    /// A kind qualifies if it either draws or supplies non-core power. Because IsProducer excludes
    /// cores, a core is eligible only if its spec also sets PowerUsed. Rows such as the Depot or
    /// the Strongroom, which set neither power figure, cannot stand by.
    /// </summary>
    public static bool CanStandby(StructureKind kind) => IsConsumer(kind) || IsProducer(kind); // cores always-on
    /// <summary>
    /// Uses exactly the same test as CanStandby, so a kind that can stand by always has a power
    /// link and the reverse also holds.
    /// </summary>
    public static bool HasPowerLink(StructureKind kind) => IsConsumer(kind) || IsProducer(kind);
    /// <summary>
    /// Tests for a positive ParkingSlots. In the table, the Outpost Core (3), the Vehicle Bay (8)
    /// and the Command Core (9) set it.
    /// </summary>
    public static bool Parks(StructureKind kind) => Get(kind).ParkingSlots > 0;
    /// <summary>
    /// Tests for a positive BuildRate. In the table, the Vehicle Workshop (rate 1, builds Ground
    /// size) and the Assembly Plant (rate 2, builds Lander size) set it.
    /// </summary>
    public static bool IsFactory(StructureKind kind) => Get(kind).BuildRate > 0;

    /// <summary>Whether this is the civilization's civilian layer (government, not industry).</summary>
    public static bool IsCivilian(StructureKind kind) => Get(kind).CityRole is >= CityRole.Core and <= CityRole.Utilities;

    /// <summary>Resident space this building offers: only city housing carries residents.</summary>
    public static int ResidentSpace(StructureKind kind) => Get(kind).CityRole == CityRole.Housing ? Get(kind).ResidentCap : 0;

    /// <summary>What this kind does, for the player's surfaces. Power producers other than
    /// cores report <c>Supplying</c>.</summary>
    public static StructureActivity ActivityOf(StructureKind kind)
    {
        // The spec is fetched once for the flag and extraction tests; IsProducer and IsFactory
        // fetch it again on their own.
        var spec = Get(kind);
        // The order of tests decides any kind that matches more than one: first Processes, then
        // Grows, then extraction, then power production, then the research lab, then building. For
        // example, the Bore Rig has a positive extraction rate and reports Mining before its power
        // use matters. A core produces power, but IsProducer excludes it, so it does not report
        // Supplying and falls through toward None unless a later test matches.
        return spec.Processes ? StructureActivity.Processing
            : spec.Grows ? StructureActivity.Growing
            : spec.ExtractionGramsPerSecondAtFullIncidence > 0 ? StructureActivity.Mining
            : IsProducer(kind) ? StructureActivity.Supplying
            : kind == StructureKind.ResearchLab ? StructureActivity.Researching
            : IsFactory(kind) ? StructureActivity.Producing
            : StructureActivity.None;
    }

    // Every structure is a graded block, flat within its footprint; its grading budget is
    // 60 per metre of the longest side.
    private static FootprintSpec Grade(int width, int depth) => new(width, depth, 60 * Math.Max(width, depth));
}
