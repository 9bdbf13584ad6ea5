/*
 * Builds a per-player snapshot and moves it over the network with LiteNetLib. FromProfile fills it
 * from a saved profile alone, and FromPlanet fills it from a live planet simulation. The
 * ApplyStation, ApplyGatePolicy and ApplyHaven methods then layer on station, gate and haven data;
 * each returns the same instance so the calls can be chained. Write emits a fixed required block
 * followed by optional trailers, each marked by a tag byte or owned by its own codec. Read
 * consumes them in exactly the same order, using AvailableBytes and PeekByte so that a shorter
 * packet simply leaves the later parts at their defaults.
 */
using System.Linq;

namespace ManKind.Net;

using ManKind.Sim.Systems;
using ManKind.Sim.Grid;
using ManKind.Sim.Terrain;
using ManKind.Sim.Simulation;
using ManKind.Sim.Station;
using LiteNetLib.Utils;

/// <summary>
/// A mutable bag of public fields. The factories and Apply methods fill it, and Write and Read
/// convert it to and from bytes, so any field added here needs matching steps in both Write and
/// Read, at the same position.
/// </summary>
public sealed class PlayerView
{
    // Home world this faction was founded on. Derived from the catalog
    // rather than stored, so the persisted shape never drifts from it.
    public string HomeSystemId => FactionCatalog.HomeFor(FactionId).Id;
    /// <summary>
    /// Write emits this only when it is non-empty, and throws if FactionCatalog does not know the
    /// id; Read applies the same check.
    /// </summary>
    public string FactionId = ""; // empty for data predating factions
    public long Credits;
    public int Settlers;
    public ulong Techs;
    public TechId ResearchTarget;
    /// <summary>
    /// Sized to the tech catalog here. Read sizes it to the larger of the sent count and the
    /// catalog length, so a shorter packet leaves the trailing entries at zero.
    /// </summary>
    public long[] ResearchProgress = new long[TechCatalog.All.Length];
    public int ResearchLabs;
    /// <summary>
    /// FromProfile stores p.Cargo.Clone(), while FromPlanet assigns the player's Cargo value as it
    /// is.
    /// </summary>
    public ShipCargo Cargo = new();
    /// <summary>
    /// Null when no landing cell is set. On the wire a bool comes first, and the cell follows only
    /// when that bool is true.
    /// </summary>
    public CellId? ShipLanded;
    /// <summary>
    /// Sent only as the 0xa6 trailer, and only when true.
    /// </summary>
    public bool ShipMoving;
    public List<CoreView> Cores = [];
    public List<WorkshopView> Workshops = [];
    public List<ExtractorView> Extractors = [];
    public List<ConstructionView> Constructions = [];
    public List<Contact> Contacts = [];
    public List<RouteView> Routes = [];
    public List<LanderView> Landers = [];
    /// <summary>
    /// Keyed by structure id. Write sends the entries sorted by key, so the byte order does not
    /// depend on the order of insertion.
    /// </summary>
    public Dictionary<int, StructureStatus> Statuses = [];
    public List<GroupView> Groups = [];
    public List<PlantView> Plants = [];
    public List<ParkingView> Parking = [];
    // Cargo of on-world units (haulers, landers, ships), by unit id, since
    // only structures show their holds on the panel.
    public Dictionary<int, (ResourceType, long)> UnitCargo = [];
    /// <summary>
    /// FromPlanet adds an entry only for structures with Damage or RepairLeft above zero.
    /// </summary>
    public Dictionary<int, StructureHealth> Damage = [];
    /// <summary>
    /// FromPlanet adds an entry only for units whose Damage is above zero.
    /// </summary>
    public Dictionary<int, int> UnitDamage = [];
    /// <summary>
    /// One entry for each core in Cores whose FoodReservePercent is above zero. It travels with
    /// City in the last trailer.
    /// </summary>
    public List<FoodReserveView> FoodReserves = [];
    public StarterIntroduction Introduction;
    /// <summary>
    /// Its Advanced part is sent in a separate trailer, and Read accepts it only on top of a
    /// completed starter tutorial.
    /// </summary>
    public StarterTutorialView? Tutorial;
    public CityView? City;
    /// <summary>
    /// Written by GatePolicyView.Write after the tutorial trailer, and read back by
    /// GatePolicyView.ReadOptional at the same point.
    /// </summary>
    public System.Nullable<GatePolicyView> GatePolicy;
    /// <summary>
    /// The first of the trailers. When it is null but a later trailer follows, Write sends an empty
    /// HavenView in its place.
    /// </summary>
    public HavenView? Haven;
    public StationAccountView? StationAccount;
    public int Skimmers;
    public long SkimmedGrams;
    /// <summary>
    /// FromPlanet copies this from sim.SecondsToShift.
    /// </summary>
    public int ShiftSecondsLeft;
    // Roof over the population and how many of them can crew something.
    // Published even when nobody is homeless so the panel's split is always
    // theirs and never something it has to infer.
    public int Housing, Crews;
    // The receiving core while CargoToVehicle is open, echoed so the panel
    // needn't track it. Zero = the prompt is closed.
    public int ReceivingCore;

    /// <summary>
    /// Replaces StationAccount with one derived from the profile and star system, and returns this
    /// for chaining.
    /// </summary>
    public PlayerView ApplyStation(PlayerProfile profile, ManKind.Sim.Systems.StarSystemDef system)
    {
        StationAccount = StationAccountView.FromProfile(profile, system);
        return this;
    }

    /// <summary>
    /// Sets GatePolicy. When a profile is given and the tutorial has an Advanced part, it also
    /// recomputes that part against the new gate.
    /// </summary>
    public PlayerView ApplyGatePolicy(bool requested, HavenGateRecord gate,
        PlayerProfile? profile = null)
    {
        GatePolicy = GatePolicyView.From(requested, gate);
        var advanced = Tutorial?.Advanced;
        if (profile is not null && advanced is not null)
        {
            // The advanced tutorial is recomputed from a clone of the profile, overlaid with this
            // view's techs, cargo and tutorial achievements and with the new gate.
            var policyProjection = profile.Clone();
            policyProjection.Techs = Techs;
            policyProjection.Cargo = Cargo;
            policyProjection.TutorialAchievements = Tutorial!.Achievements;
            policyProjection.HavenGate = gate;
            var refreshed = AdvancedColonyTutorial.FromProfile(policyProjection,
                GatePolicy.Value.TestClosuresOpen);
            // When the refreshed stage is not Ready, the blocker, ids and SecondsToShift are taken
            // from the previous Advanced view, and only the rest comes from the refresh.
            if (refreshed is { Stage: not AdvancedColonyStage.Ready }) refreshed = refreshed with
            {
                Blocker = advanced.Blocker, PlanetId = advanced.PlanetId,
                PlantId = advanced.PlantId, HabitatId = advanced.HabitatId,
                AssemblyId = advanced.AssemblyId, LanderId = advanced.LanderId,
                SecondsToShift = advanced.SecondsToShift
            }; // Progress/state comes from the just-applied saved profile above.
            // If the refresh returned null, Advanced becomes null and the existing achievements
            // are kept.
            Tutorial = Tutorial with
            {
                Achievements = refreshed?.Achievements ?? Tutorial.Achievements,
                Advanced = refreshed
            };
        }
        return this;
    }

    /// <summary>
    /// Replaces Haven. The nowUnixMs value and the contactGraduated predicate are passed straight
    /// to HavenView.FromProfile.
    /// </summary>
    public PlayerView ApplyHaven(PlayerProfile profile, HavenRecord record,
        HavenGateRecord gate, long nowUnixMs,
        Func<int, bool> contactGraduated)
    {
        Haven = HavenView.FromProfile(profile, record, gate, nowUnixMs, contactGraduated);
        return this;
    }

    /// <summary>
    /// A view with no planet data, so every structure and unit list stays empty. Contacts is copied
    /// into a new list, and SkimmedGrams is evaluated at nowUnixMs, which defaults to 0.
    /// </summary>
    public static PlayerView FromProfile(PlayerProfile p, long nowUnixMs = 0) => new()
    {
        Credits = p.Credits,
        Techs = p.Techs,
        Cargo = p.Cargo.Clone(),
        Contacts = p.Contacts.ToList(),
        Introduction = p.Introduction,
        FactionId = p.FactionId,
        Tutorial = StarterTutorial.FromProfile(p),
        Skimmers = p.Skimmers,
        SkimmedGrams = HavenStation.SkimmedGrams(p, nowUnixMs),
    };

    /// <summary>
    /// Reads the live simulation. Profile-only fields fall back to empty values when profile is
    /// null: no contacts, StarterIntroduction.None, an empty faction id and zero skimmers.
    /// </summary>
    public static PlayerView FromPlanet(PlanetSimulation sim, int playerId,
        PlayerProfile? profile = null, PlanetSimulation.Overview? overview = null)
    {
        // The sim player supplies credits, settlers, research, cargo, the ship state and the
        // receiving core.
        var p = sim.GetPlayer(playerId);
        // Derived readouts in one shared fold rather than a fresh pass per
        // stat.
        overview ??= sim.ReadOverview();
        // ResearchProgress is an array copy, so later changes to the sim's array do not reach this
        // view. ShipMoving is true while a flight exists or the ship is departing.
        var v = new PlayerView
        {
            Contacts = profile?.Contacts.ToList() ?? [],
            Introduction = profile?.Introduction ?? StarterIntroduction.None,
            FactionId = profile?.FactionId ?? "",
            Credits = p.Credits,
            Settlers = p.Settlers,
            Techs = p.Techs,
            ResearchTarget = p.ResearchTarget,
            ResearchProgress = (long[])p.ResearchProgress.Clone(),
            Cargo = p.Cargo,
            ShipLanded = p.ShipLanded,
            ShipMoving = p.ShipFlight is not null || sim.IsShipDeparting(p.Id),
            Tutorial = sim.ReadStarterTutorial(playerId, overview),
            Statuses = sim.Statuses(playerId, overview),
        };
        // The set of powered structure ids. It decides the Powered flag of workshops and
        // extractors and whether a research lab is counted.
        var powered = overview.Powered;
        v.ShiftSecondsLeft = sim.SecondsToShift;
        v.Housing = sim.HousingOf(playerId, overview);
        v.Crews = sim.CrewsOf(playerId, overview);

        // One GroupView per group in the overview, holding its head id and its supply, demand and
        // used figures.
        foreach (var g in overview.GroupsOf(playerId))
            v.Groups.Add(new GroupView(g.Head, g.Supply, g.Demand, g.Used));
        // Each core's stock array is copied from its structure. ReservedGrams is 0 for a core that
        // has no entry in overview.Reserved.
        foreach (var c in overview.CoresOf(playerId))
            v.Cores.Add(new CoreView(c.CoreId, c.CapacityGrams, c.PowerAvailable,
                c.PowerDemand, (long[])sim.GetStructure(c.CoreId).StockGrams.Clone(),
                c.RateGramsPerSecond,
                // Staged, not drawn down.
                overview.Reserved.GetValueOrDefault(c.CoreId)));
        // Every lander the player owns, whether or not it has landed.
        foreach (var l in overview.LandersOf(playerId))
            v.Landers.Add(new LanderView(l.Id, l.Core, l.Kind, l.Mode, l.Resource,
                l.Destination, l.Progress, l.MovedGrams, l.EarnedCredits,
                l.DestinationCore, (int)Math.Min(int.MaxValue, sim.RunsLeft(l)),
                l.Idle, l.LandedUnit));
        // Echoes the player's receiving core, which is 0 while the prompt is closed.
        v.ReceivingCore = p.ReceivingCore;
        // u indexes the parallel arrays in sim.Units. Entries are keyed by the unit's Id rather
        // than by the index u.
        foreach (var u in overview.UnitsOf(playerId))
        {
            // CargoResource is stored numerically and cast back to ResourceType here.
            if (sim.Units.CargoGrams[u] > 0)
                v.UnitCargo[sim.Units.Id[u]] =
                    ((ResourceType)sim.Units.CargoResource[u], sim.Units.CargoGrams[u]);
            if (sim.Units.Damage[u] > 0) v.UnitDamage[sim.Units.Id[u]] = sim.Units.Damage[u];
        }

        // Skimmers is left at 0 when there is no profile.
        if (profile is not null)
        {
            v.Skimmers = profile.Skimmers;
        }

        // One RouteView per route, copied field by field from the overview.
        foreach (var r in overview.RoutesOf(playerId))
            v.Routes.Add(new RouteView(r.Id, r.FromCore, r.ToCore, r.Resource,
                r.RoundTripSeconds, r.Progress, r.MovedGrams));
        // One scan classifies both. A structure being built is a design on
        // the ground, not running infrastructure, and needs to read as
        // such.
        var builders = overview.ConstructionCrews;
        // Crews per structure id. Structures with no entry show 0 builders.
        var repairing = overview.RepairCrews;
        // The health entry is made first, so a structure that is still under construction can
        // carry damage too.
        foreach (var s in overview.StructuresOf(playerId))
        {
            // For example, a structure with Damage 0 and RepairLeft 0 gets no entry. HuskLeft is
            // clamped to int.MaxValue before the cast to int.
            if (s.Damage > 0 || s.RepairLeft > 0) v.Damage[s.Id] =
                new StructureHealth(s.Damage, s.RepairLeft,
                    repairing.GetValueOrDefault(s.Id),
                    (int)Math.Min(int.MaxValue, sim.HuskLeft(s)), s.HuskRepair);
            // A structure under construction is listed only in Constructions. The continue skips
            // the checks below, where a finished structure joins Workshops, Extractors or the lab
            // count, at most one of them, in that order of precedence.
            if (s.BuildRemaining > 0)
            {
                v.Constructions.Add(new ConstructionView(s.Id, s.Kind, s.BuildRemaining,
                    builders.GetValueOrDefault(s.Id)));
                continue;
            }
            // A workshop's job rides along with it: what it is making and how
            // far along that is, read live off the structure's own state at
            // send time. The client animates between packets.
            if (StructureCatalog.IsFactory(s.Kind))
                v.Workshops.Add(new WorkshopView(s.Id, powered.Contains(s.Id),
                    s.JobActive, s.JobProgress, new List<UnitKind>(s.Queue ?? [])));
            else if (StructureCatalog.Get(s.Kind).ExtractionGramsPerSecondAtFullIncidence > 0)
                v.Extractors.Add(new ExtractorView(s.Id, s.Extracting, s.Incidence,
                    powered.Contains(s.Id)));
            else if (s.Kind == StructureKind.ResearchLab && powered.Contains(s.Id))
                v.ResearchLabs++;
            // This check stands apart from the chain above, so a processing structure gets a
            // PlantView whatever else it was classified as.
            if (StructureCatalog.Get(s.Kind).Processes)
                v.Plants.Add(new PlantView(s.Id, s.Recipe, s.Batch));
            // Hauler hangars always carry their `Docked`; anything that is
            // not a hangar, a core included, is null and left out as before.
            if (s.Docked is not null) v.Parking.Add(new ParkingView(s.Id,
                s.Docked.Select(d => new DockedView(d.Kind, d.CargoResource,
                    d.CargoGrams, d.Damage, d.RepairLeft)).ToList()));
        }
        // The city after all of the above, so its own structure reads can
        // never disagree with what this frame just sent.
        var city = sim.ReadCity(playerId, overview);
        // City stays null when ReadCity returns no value.
        if (city is { } ci) v.City = CityView.From(ci);
        // The loop runs over v.Cores, so reserves are reported only for cores this view already
        // lists.
        foreach (var c in v.Cores)
        {
            // A core whose structure lookup returns null is skipped.
            var core = sim.GetStructure(c.Id);
            if (core is not null && core.FoodReservePercent > 0)
                v.FoodReserves.Add(new FoodReserveView(c.Id, core.FoodReservePercent));
        }

        return v;
    }

    /// <summary>
    /// FreeGrams example: capacity 1000, stock summing to 600 and 300 reserved gives 100. With 500
    /// reserved it gives max(0, -100), which is 0.
    /// </summary>
    public sealed record CoreView(int Id, long CapacityGrams, int PowerAvailable,
        int PowerDemand, long[] StockGrams, long[] RateGramsPerSecond,
        /// <summary>
        /// Staged against this core by landers in flight, not drawn out.
        /// </summary>
        long ReservedGrams = 0)
    {
        /// <summary>What the core can still take once spoken for.</summary>
        public long FreeGrams => Math.Max(0,
            CapacityGrams - StockGrams.Sum() - ReservedGrams);
    }
    /// <summary>
    /// Queue length goes over the wire as a single byte.
    /// </summary>
    public sealed record WorkshopView(int Id, bool Powered, bool JobActive, int JobProgress,
        List<UnitKind> Queue);
    /// <summary>
    /// A null Resource is encoded as byte.MaxValue, and Incidence is sent as a byte.
    /// </summary>
    public sealed record ExtractorView(int Id, ResourceType? Resource, int Incidence,
        bool Powered);
    /// <summary>
    /// Builders is clamped to 255 when it is written.
    /// </summary>
    public sealed record ConstructionView(int Id, StructureKind Kind, int Remaining,
        int Builders);
    /// <summary>
    /// The trailing parameters have defaults, but Write always sends all of them.
    /// </summary>
    public sealed record LanderView(int Id, int Core, UnitKind Kind, LanderMode Mode,
        ResourceType Resource, string Destination, int Progress, long MovedGrams, long EarnedCredits,
        int DestinationCore = 0, int RunsLeft = 0, bool Idle = false, int LandedUnit = 0);
    public sealed record RouteView(int Id, int FromCore, int ToCore, ResourceType Resource,
        int RoundTripSeconds, int Progress, long MovedGrams);
    /// <summary>
    /// Slots holds the units docked at the structure with this Id. Its count is sent as a byte.
    /// </summary>
    public sealed record ParkingView(int Id, List<DockedView> Slots);
    /// <summary>
    /// Example: Damage 10 with RepairLeft 4 gives Repairing true and Unpaid 6. RepairLeft 15 gives
    /// Unpaid 0, because the min caps it at Damage.
    /// </summary>
    public sealed record DockedView(UnitKind Kind, ResourceType? Resource, long Grams,
        int Damage = 0, int RepairLeft = 0)
    {
        /// <summary>Some of the damage is already being repaired.</summary>
        public bool Repairing => Math.Min(RepairLeft, Damage) > 0;
        /// <summary>How much of `Damage` no repair covers yet.</summary>
        public int Unpaid => Damage - Math.Min(RepairLeft, Damage);
    }
    /// <summary>
    /// Builders is clamped to 255 on the wire, and HuskRepair travels as a 0 or 1 byte.
    /// </summary>
    public sealed record StructureHealth(int Damage, int RepairLeft, int Builders,
        // Points still in the hole with nothing assigned against it. When
        // set the structure is a husk.
        int HuskLeft = 0, bool HuskRepair = false)
    {
        public bool IsHusk => HuskLeft > 0;
    }
    public sealed record GroupView(int Head, int Supply, int Demand, int Used);
    /// <summary>
    /// Batch is encoded as 0 when null and as its value plus one otherwise.
    /// </summary>
    public sealed record PlantView(int Id, Recipe Recipe, Recipe? Batch);

    /// <summary>
    /// The field order here is the wire format. Every Put must have a matching Get at the same
    /// position in Read.
    /// </summary>
    public void Write(NetDataWriter w)
    {
        w.Put(Credits);
        w.Put(Settlers);
        w.Put(Techs);
        w.Put((byte)ResearchTarget);
        // A length byte comes first, followed by one long per entry.
        w.Put((byte)ResearchProgress.Length);
        foreach (var r in ResearchProgress) w.Put(r);
        w.Put((byte)ResearchLabs);
        w.Put(Cargo.Settlers);
        // Sent as a length byte followed by the longs; GetLongs reads it back.
        PutLongs(w, Cargo.Grams);
        w.Put((byte)Cargo.Vehicles.Count);
        foreach (var k in Cargo.Vehicles) w.Put((byte)k);
        // A presence flag, then the cell only when it is present.
        w.Put(ShipLanded.HasValue);
        if (ShipLanded.HasValue) Codec.PutCell(w, ShipLanded.Value);
        // Every list is prefixed with its count as a ushort.
        w.Put((ushort)Cores.Count);
        foreach (var c in Cores)
        {
            w.Put(c.Id);
            w.Put(c.CapacityGrams);
            w.Put(c.PowerAvailable);
            w.Put(c.PowerDemand);
            PutLongs(w, c.StockGrams);
            PutLongs(w, c.RateGramsPerSecond);
            w.Put(c.ReservedGrams);
        }
        w.Put((ushort)Workshops.Count);
        foreach (var m in Workshops)
        {
            w.Put(m.Id);
            w.Put(m.Powered);
            w.Put(m.JobActive);
            w.Put(m.JobProgress);
            w.Put((byte)m.Queue.Count);
            foreach (var k in m.Queue) w.Put((byte)k);
        }
        w.Put((ushort)Extractors.Count);
        foreach (var e in Extractors)
        {
            w.Put(e.Id);
            // byte.MaxValue stands for "no resource".
            w.Put(e.Resource.HasValue ? (byte)e.Resource.Value : byte.MaxValue);
            w.Put((byte)e.Incidence);
            w.Put(e.Powered);
        }
        w.Put((ushort)Constructions.Count);
        foreach (var c in Constructions)
        {
            w.Put(c.Id);
            w.Put((byte)c.Kind);
            w.Put(c.Remaining);
            // Caps the builder count to fit one byte.
            w.Put((byte)Math.Min(255, c.Builders));
        }
        w.Put((ushort)Contacts.Count);
        foreach (var c in Contacts)
        {
            w.Put(c.PlayerId);
            w.Put(c.Name);
            w.Put((byte)c.Relation);
        }
        w.Put((ushort)Routes.Count);
        foreach (var r in Routes)
        {
            w.Put(r.Id);
            w.Put(r.FromCore);
            w.Put(r.ToCore);
            w.Put((byte)r.Resource);
            w.Put(r.RoundTripSeconds);
            w.Put(r.Progress);
            w.Put(r.MovedGrams);
        }
        w.Put((ushort)Landers.Count);
        foreach (var l in Landers)
        {
            w.Put(l.Id);
            w.Put(l.Core);
            w.Put((byte)l.Kind);
            w.Put((byte)l.Mode);
            w.Put((byte)l.Resource);
            w.Put(l.Destination);
            w.Put(l.Progress);
            w.Put(l.MovedGrams);
            w.Put(l.EarnedCredits);
            w.Put(l.DestinationCore);
            w.Put(l.RunsLeft);
            w.Put(l.Idle);
            w.Put(l.LandedUnit);
        }
        w.Put(Skimmers);
        w.Put(SkimmedGrams);
        w.Put((ushort)Statuses.Count);
        // Sorted by key, so two views with equal contents produce identical bytes.
        foreach (var (id, status) in Statuses.OrderBy(x => x.Key))
        {
            w.Put(id);
            w.Put((byte)status);
        }
        w.Put((ushort)Groups.Count);
        foreach (var g in Groups)
        {
            w.Put(g.Head);
            w.Put(g.Supply);
            w.Put(g.Demand);
            w.Put(g.Used);
        }
        w.Put(ShiftSecondsLeft);
        w.Put((ushort)Plants.Count);
        foreach (var p in Plants)
        {
            w.Put(p.Id);
            w.Put((byte)p.Recipe);
            // Plus-one encoding: a null Batch becomes 0, and a Recipe with value 2 becomes 3. Read
            // subtracts 1 again.
            w.Put((byte)(p.Batch.HasValue ? 1 + (int)p.Batch.Value : 0));
        }
        w.Put(Housing);
        w.Put(Crews);
        w.Put((ushort)Parking.Count);
        foreach (var s in Parking)
        {
            w.Put(s.Id);
            w.Put((byte)s.Slots.Count);
            foreach (var d in s.Slots)
            {
                w.Put((byte)d.Kind);
                // The same plus-one encoding, so 0 means no cargo resource.
                w.Put((byte)(d.Resource.HasValue ? 1 + (int)d.Resource.Value : 0));
                w.Put(d.Grams);
                w.Put(d.Damage);
                w.Put(d.RepairLeft);
            }
        }
        w.Put((ushort)UnitCargo.Count);
        // Sorted by unit id for a deterministic byte order.
        foreach (var (id, (res, grams)) in UnitCargo.OrderBy(x => x.Key))
        {
            w.Put(id);
            w.Put((byte)res);
            w.Put(grams);
        }
        w.Put(ReceivingCore);
        w.Put((byte)Introduction);
        w.Put((ushort)Damage.Count);
        foreach (var (id, h) in Damage.OrderBy(x => x.Key))
        {
            w.Put(id);
            w.Put(h.Damage);
            w.Put(h.RepairLeft);
            // Builders is clamped to one byte, and HuskRepair is written as 0 or 1.
            w.Put((byte)Math.Min(255, h.Builders));
            w.Put(h.HuskLeft);
            w.Put(h.HuskRepair ? (byte)1 : (byte)0);
        }
        w.Put((ushort)UnitDamage.Count);
        foreach (var (id, d) in UnitDamage.OrderBy(x => x.Key))
        {
            w.Put(id);
            w.Put(d);
        }
        // Haven writes itself first among the trailers, sized by the contact count.
        Haven?.Write(w, Contacts.Count);
        // Omitted when absent. The panel's City toggle simply never lights.
        var hasCity = City is not null || FoodReserves.Count > 0;
        // Every later trailer sits behind the Haven section, so an empty one
        // stands in whenever any of them follows.
        if (Haven is null && (ShipMoving || Tutorial is not null || GatePolicy.HasValue ||
            StationAccount is not null || !string.IsNullOrEmpty(FactionId) || hasCity))
            new HavenView { ContactGraduated = new bool[Contacts.Count] }.Write(w, Contacts.Count);
        // A pending surface-flight marker (0xa6) is additive and omitted when
        // false so an ordinary idle frame stays byte-identical to a pre-flight
        // client.
        if (ShipMoving)
        {
            // The 0xa6 tag followed by a bool. Read rejects any flag byte above 1.
            w.Put((byte)0xa6);
            w.Put(true);
        }
        // First-colony tutorial mode/progress (0xa7), after flight.
        if (Tutorial is { } tu)
        {
            // The 0xa7 tag, then stage, achievements as a ushort, blocker, the planet string and
            // five ids. Read checks the lengths and ranges of each of these.
            w.Put((byte)0xa7);
            w.Put((byte)tu.Stage); w.Put((ushort)tu.Achievements);
            w.Put((byte)tu.Blocker);
            w.Put(tu.PlanetId); w.Put(tu.CoreId); w.Put(tu.MineId);
            w.Put(tu.LabId); w.Put(tu.WorkshopId); w.Put(tu.HaulerId);
        }
        // GatePolicy and StationAccount each write their own optional trailer, in the same order
        // in which Read calls their ReadOptional.
        GatePolicy?.Write(w);
        StationAccount?.Write(w);
        // Only a faction id that FactionCatalog knows is sent. An unknown one throws rather than
        // producing a packet that Read would reject.
        if (!string.IsNullOrEmpty(FactionId))
        {
            if (FactionCatalog.ById(FactionId) is null)
                throw new InvalidDataException("Unknown starting faction.");
            // The 0xab tag, then the id string.
            w.Put((byte)0xab);
            w.Put(FactionId);
        }
        // The advanced tutorial trailer is written only when the starter tutorial carries one.
        if (Tutorial?.Advanced is { } at) AdvancedColonyTutorialCodec.Write(w, at);
        // Always the last trailer. It is written when there is a city or any food reserve.
        if (hasCity) CityViewCodec.Write(w, City, FoodReserves);
    }

    /// <summary>
    /// Mirrors Write. The required block is read unconditionally, then each trailer is read only if
    /// bytes remain and its tag or codec matches, in Write's order.
    /// </summary>
    public static PlayerView Read(NetDataReader r)
    {
        // Object initializers evaluate from left to right, so these four reads follow the wire
        // order.
        var v = new PlayerView { Credits = r.GetLong(), Settlers = r.GetInt(), Techs = r.GetULong(), ResearchTarget = (TechId)r.GetByte() };
        // Padding to the catalog length keeps indexing by tech safe when the sender had fewer
        // entries.
        int levels = r.GetByte(); v.ResearchProgress = new long[Math.Max(levels, TechCatalog.All.Length)];
        for (int i = 0; i < levels; i++) v.ResearchProgress[i] = r.GetLong();
        v.ResearchLabs = r.GetByte();
        // GetLongs pads Grams to at least ResourceTypes.Count entries.
        v.Cargo = new ShipCargo { Settlers = r.GetInt(), Grams = GetLongs(r) };
        int kinds = r.GetByte();
        for (int i = 0; i < kinds; i++) v.Cargo.Vehicles.Add((UnitKind)r.GetByte());
        // The cell is read only when the presence flag is true.
        if (r.GetBool()) v.ShipLanded = Codec.GetCell(r);
        // The constructor arguments are evaluated from left to right, which matches the order in
        // which Write put the core fields.
        int n = r.GetUShort();
        for (int i = 0; i < n; i++)
            v.Cores.Add(new CoreView(r.GetInt(), r.GetLong(), r.GetInt(), r.GetInt(),
                GetLongs(r), GetLongs(r), r.GetLong()));
        int m = r.GetUShort();
        for (int i = 0; i < m; i++)
        {
            // Each workshop reads its id, powered flag, job flags and progress, then its queue
            // length byte.
            var id = r.GetInt(); var powered = r.GetBool();
            var jobActive = r.GetBool(); var jobProgress = r.GetInt();
            var queued = r.GetByte();
            var queue = new List<UnitKind>(queued);
            for (int k = 0; k < queued; k++) queue.Add((UnitKind)r.GetByte());
            v.Workshops.Add(new WorkshopView(id, powered, jobActive, jobProgress, queue));
        }
        int e = r.GetUShort();
        for (int i = 0; i < e; i++)
        {
            // A resource byte of byte.MaxValue decodes back to null.
            var id = r.GetInt(); var resource = r.GetByte();
            var incidence = r.GetByte(); var ownerPowered = r.GetBool();
            v.Extractors.Add(new ExtractorView(id,
                resource == byte.MaxValue ? null : (ResourceType)resource,
                incidence, ownerPowered));
        }
        // The last byte of each construction is the clamped builder count.
        int c = r.GetUShort();
        for (int i = 0; i < c; i++)
            v.Constructions.Add(new ConstructionView(r.GetInt(), (StructureKind)r.GetByte(), r.GetInt(), r.GetByte()));

        int ct = r.GetUShort();
        for (int i = 0; i < ct; i++)
            v.Contacts.Add(new Contact(r.GetInt(), r.GetString(), (Relation)r.GetByte()));
        int ro = r.GetUShort();
        for (int i = 0; i < ro; i++)
            v.Routes.Add(new RouteView(r.GetInt(), r.GetInt(), r.GetInt(), (ResourceType)r.GetByte(),
                r.GetInt(), r.GetInt(), r.GetLong()));
        int lc = r.GetUShort();
        for (int i = 0; i < lc; i++)
            v.Landers.Add(new LanderView(r.GetInt(), r.GetInt(), (UnitKind)r.GetByte(),
                (LanderMode)r.GetByte(), (ResourceType)r.GetByte(), r.GetString(), r.GetInt(), r.GetLong(), r.GetLong(),
                r.GetInt(), r.GetInt(), r.GetBool(), r.GetInt()));
        v.Skimmers = r.GetInt();
        v.SkimmedGrams = r.GetLong();
        int s = r.GetUShort();
        // A repeated id overwrites the earlier entry rather than failing.
        for (int i = 0; i < s; i++) v.Statuses[r.GetInt()] = (StructureStatus)r.GetByte();
        int g = r.GetUShort();
        for (int i = 0; i < g; i++) v.Groups.Add(new GroupView(r.GetInt(), r.GetInt(), r.GetInt(), r.GetInt()));
        v.ShiftSecondsLeft = r.GetInt();
        int pl = r.GetUShort();
        for (int i = 0; i < pl; i++)
        {
            var id = r.GetInt(); var recipe = (Recipe)r.GetByte(); var b = r.GetByte();
            // Reverses the plus-one encoding: b of 0 gives null, and b of 3 gives Recipe 2.
            v.Plants.Add(new PlantView(id, recipe, b == 0 ? null : (Recipe)(b - 1)));
        }
        v.Housing = r.GetInt();
        v.Crews = r.GetInt();
        int p = r.GetUShort();
        for (int i = 0; i < p; i++)
        {
            var id = r.GetInt();
            int slotN = r.GetByte();
            var slots = new List<DockedView>(slotN);
            for (int k = 0; k < slotN; k++)
            {
                // res of 0 means no cargo; otherwise res minus 1 is the ResourceType.
                var kind = (UnitKind)r.GetByte(); var res = r.GetByte();
                slots.Add(new DockedView(kind, res == 0 ? null : (ResourceType)(res - 1),
                    r.GetLong(), r.GetInt(), r.GetInt()));
            }
            v.Parking.Add(new ParkingView(id, slots));
        }
        int uc = r.GetUShort();
        for (int i = 0; i < uc; i++)
            v.UnitCargo[r.GetInt()] = ((ResourceType)r.GetByte(), r.GetLong());
        v.ReceivingCore = r.GetInt();
        v.Introduction = (StarterIntroduction)r.GetByte();
        // The final byte of each entry holds HuskRepair, and only its lowest bit is tested.
        int dc = r.GetUShort();
        for (int i = 0; i < dc; i++)
            v.Damage[r.GetInt()] = new StructureHealth(r.GetInt(), r.GetInt(), r.GetByte(), r.GetInt(),
                (r.GetByte() & 1) != 0);
        int ud = r.GetUShort();
        for (int i = 0; i < ud; i++) v.UnitDamage[r.GetInt()] = r.GetInt();
        // Write always puts a Haven, real or empty, ahead of any later trailer, so the tags that
        // follow line up after this read.
        if (r.AvailableBytes > 0) v.Haven = HavenView.Read(r, v.Contacts.Count);
        // Pending surface-flight marker (0xa6), additive and read-tolerant.
        // Tag + 1 value byte.
        if (r.AvailableBytes > 0 && r.PeekByte() == 0xa6)
        {
            // Consumes the tag that was only peeked.
            r.GetByte();
            // The value byte must be present after the tag.
            if (r.AvailableBytes < 1) throw new InvalidDataException("Truncated surface-flight state.");
            var flag = r.GetByte();
            // Only 0 and 1 are accepted.
            if (flag > 1) throw new InvalidDataException("Invalid surface-flight state.");
            v.ShipMoving = flag != 0;
        }
        // Starter tutorial (0xa7), additive and read-tolerant. Bad bytes are
        // rejected as a packet problem rather than constructing a view whose
        // enum tags or context are invalid.
        if (r.AvailableBytes > 0 && r.PeekByte() == 0xa7)
        {
            // Consumes the 0xa7 tag.
            r.GetByte();
            // Four bytes cover the stage byte, the two-byte achievements and the blocker byte.
            if (r.AvailableBytes < 4) throw new InvalidDataException("Truncated starter tutorial state.");
            var stage = (StarterTutorialStage)r.GetByte();
            var achievements = (StarterTutorialAchievement)r.GetUShort();
            var blocker = (StarterTutorialBlocker)r.GetByte();
            // Undefined enum values are rejected here, before any view is built.
            if (!(Enum.IsDefined(stage) && Enum.IsDefined(blocker)))
                throw new InvalidDataException("Invalid starter tutorial state.");
            // Reader errors inside this block are rethrown as InvalidDataException, so a malformed
            // context surfaces as a packet error.
            try
            {
                // At least two bytes must remain before the planet string is read.
                if (r.AvailableBytes < 2) throw new InvalidDataException("Truncated starter tutorial planet.");
                // The planet id is read with a maximum length of 128.
                var planet = r.GetString(128);
                // Twenty bytes cover the five four-byte ids that follow.
                if (r.AvailableBytes < 20) throw new InvalidDataException("Truncated starter tutorial context.");
                var core = r.GetInt(); var mine = r.GetInt(); var lab = r.GetInt();
                var workshop = r.GetInt(); var hauler = r.GetInt();
                // Any negative id marks the context as invalid.
                if (core < 0 || mine < 0 || lab < 0 || workshop < 0 || hauler < 0)
                    throw new InvalidDataException("Invalid starter tutorial context.");
                // Advanced is null here and is attached later, after its own trailer has been
                // checked.
                v.Tutorial = new StarterTutorialView(stage, achievements, blocker, planet,
                    core, mine, lab, workshop, hauler, null);
            }
            catch (Exception x) when (x is InvalidOperationException or ArgumentException or
                IndexOutOfRangeException) { throw new InvalidDataException("Malformed starter tutorial context.", x); }
        }
        // Reads the gate policy trailer if present; otherwise the value is left without one.
        v.GatePolicy = GatePolicyView.ReadOptional(r, true);
        // The station account trailer, read in the same position Write put it.
        v.StationAccount = StationAccountView.ReadOptional(r);
        // Optional starting faction. Old packets omit it and keep the empty
        // default.
        if (r.AvailableBytes > 0 && r.PeekByte() == 0xab)
        {
            // Consumes the 0xab tag.
            r.GetByte();
            try
            {
                // At least two bytes must remain before the faction string.
                if (r.AvailableBytes < 2) throw new InvalidDataException("Truncated starting faction.");
                // The faction id is read with a maximum length of 20 and must then be known to
                // FactionCatalog.
                v.FactionId = r.GetString(20);
                if (FactionCatalog.ById(v.FactionId) is null)
                    throw new InvalidDataException("Unknown starting faction.");
            }
            catch (Exception x) when (x is InvalidOperationException or ArgumentException or
                IndexOutOfRangeException) { throw new InvalidDataException("Malformed starting faction.", x); }
        }
        // Null when no advanced tutorial trailer follows.
        var advanced = AdvancedColonyTutorialCodec.ReadOptional(r);
        if (advanced is not null)
        {
            // Accepted only on top of a completed first colony with the same
            // achievements.
            if (v.Tutorial?.Stage != StarterTutorialStage.Complete ||
                v.Tutorial.Achievements != advanced.Achievements)
                throw new InvalidDataException(
                    "Advanced tutorial has no matching completed first-colony context.");
            // The advanced part is attached only after the check above has passed.
            v.Tutorial = v.Tutorial with { Advanced = advanced };
        }
        // Additive city overlay, last so all optional trailers remain
        // packet-order stable.
        var city = CityViewCodec.ReadOptional(r, v.Cores.Count);
        // Deconstructs the city trailer into City and FoodReserves at once. The reader is given
        // the core count.
        if (city is { } cv) (v.City, v.FoodReserves) = cv;
        return v;
    }

    /// <summary>
    /// Writes a length byte followed by each long.
    /// </summary>
    static void PutLongs(NetDataWriter w, long[] a)
    {
        w.Put((byte)a.Length);
        foreach (var v in a) w.Put(v);
    }

    /// <summary>
    /// Example: n of 3 with ResourceTypes.Count of 5 gives a five-entry array whose last two
    /// entries are 0. When n exceeds the count, the array takes length n.
    /// </summary>
    static long[] GetLongs(NetDataReader r)
    {
        var n = r.GetByte();
        var a = new long[Math.Max(n, ResourceTypes.Count)];
        for (int i = 0; i < n; i++) a[i] = r.GetLong();
        return a;
    }

}
