using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Systems;

/// <summary>
/// The catalog of systems the sim simulates, and the gates that connect them. Each
/// system is an environment (a Tiled file); bodies marked <c>Gate=&lt;env&gt;</c> are
/// the links — objects a character walks onto, exactly like a station. In the Haven
/// the link is the civilian gate; further out, gates strip down: open beacons, warp
/// rings, and finally a rail mouth any hull can punch through.
///
/// Ships move through here: thrusters leave the surface and coast in space, and the
/// gate is the transit verb. World-boundary edges (the mass-space clip) remain
/// reserved for when there are multiple Havens — more known space, not more systems
/// inside it.
/// </summary>
public static class StarSystems
{
    /// <summary>The Haven: where a new character or ship is spawned, and the only
    /// system with stations — refuel and trade. Fixed prices; storage-to-storage.</summary>
    private static readonly StarSystemDef LegacyHaven;

    private static readonly StarSystemDef LegacyCinder, LegacyGloam, LegacySerein,
        LegacyMorrow, LegacyAmber, LegacyKestrel, LegacyRedoubt;

    /// <summary>All systems, ids unique; index 0 is the Haven every snapshot defaults
    /// to.</summary>
    public static IReadOnlyList<StarSystemDef> All { get; }

    /// <summary>
    /// These indexed accessors assume All keeps the order of the array passed to
    /// TwinReachSystems.Build, with Haven at 0 through Redoubt at 7. Reordering that array silently
    /// repoints every accessor.
    /// </summary>
    public static StarSystemDef Haven => All[0];
    public static StarSystemDef Cinder => All[1];
    public static StarSystemDef Gloam => All[2];
    public static StarSystemDef Serein => All[3];
    public static StarSystemDef Morrow => All[4];
    public static StarSystemDef Amber => All[5];
    public static StarSystemDef Kestrel => All[6];
    public static StarSystemDef Redoubt => All[7];

    /// <summary>
    /// The first system with a matching id wins, and null is returned when none matches. Ids are
    /// unique, so order doesn't matter.
    /// </summary>
    public static StarSystemDef? ById(string id) => All.FirstOrDefault(s => s.Id == id);
    public static StarSystemDef? BySpaceEnvironment(string envId) =>
        All.FirstOrDefault(s => s.SpaceEnvironmentId == envId);
    /// <summary>
    /// A planet id is matched against each system's PlanetIds, and the first containing system is
    /// returned.
    /// </summary>
    public static StarSystemDef? ByPlanet(string planetId) =>
        All.FirstOrDefault(s => s.PlanetIds.Contains(planetId));

    /// <summary>The system an environment id names, whether it's a system's space or
    /// one of its bodies — `observe system` accepts either.</summary>
    public static StarSystemDef? Of(string envId) =>
        BySpaceEnvironment(envId) ?? ByPlanet(envId);

    /// <summary>
    /// Only a system's space environment counts. Body environments return false.
    /// </summary>
    public static bool IsSpace(string envId) => BySpaceEnvironment(envId) != null;

    /// <summary>Does this system lie beyond a closed gate? Computed by BFS from the
    /// StartingHub stations through gates into systems whose entry isn't closed.</summary>
    public static bool BeyondClosedGate(StarSystemDef system)
    {
        // The search starts from every StartingHub system. A root counts as reached even if its
        // own entry is closed. If no system has that role, every system reports as beyond a closed
        // gate.
        var roots = All.Where(s => s.StationRole == NpcStationRole.StartingHub).ToArray();
        // Ordinal comparison matches the == id lookups used in ById.
        var reached = roots.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        var frontier = new Queue<StarSystemDef>(roots);
        while (frontier.Count > 0)
        {
            var cur = frontier.Dequeue();
            foreach (var g in cur.Gates)
            {
                // A gate with no GateTo, or whose GateTo names no catalog id, leads nowhere and is
                // skipped.
                var next = g.GateTo != null ? ById(g.GateTo) : null;
                // A closed entry stops the search at that system, so anything reachable only
                // through it stays unreached. reached.Add returns false for a system already seen,
                // which keeps cycles between gates from looping.
                if (next != null && !next.EntryClosed && reached.Add(next.Id))
                    frontier.Enqueue(next);
            }
        }
        return !reached.Contains(system.Id);
    }

    static StarSystems()
    {
        // The Haven (Arc II slice 2): the same 168×104 yard as every other
        // station module, centred on the world origin (where new profiles
        // and characters start) — Habitat left-of-centre clear of them, the
        // Yard the rest of the left half, the Merchant's Berth the whole
        // right half. The old thirteen-body hall docs/config.json described
        // is gone; the gates stay at the innermost radii they held, and the
        // Rail Mouth sits at the right edge. Coordinates are relative to
        // StationMapData.Sky (docs/map-scale-plan.md step 1) with (0,0) the
        // Habitat Cell's centre. RescueBeacon and its Workshop are retired:
        // the Iron rated-spec is one of the slice's own Yard jobs,
        // perma-wipe is off, and Haven-side rescue returns in slice 3b with
        // the Fighter.
        LegacyHaven = new StarSystemDef(
            "haven", "Haven", "haven.space", "Haven Station",
            StarterSystem.Bodies,
            new HashSet<ResourceType>
            {
                // Iron/Titanium/Water/Gas: slice 3a — the home yard buys back
                // what the ladder is built from. Copper for wiring (3b) and
                // Oil for motors; the sim half of StationEconomy.Yard.
                ResourceType.Iron, ResourceType.Iron,
                ResourceType.Copper, ResourceType.Copper,
                ResourceType.Titanium, ResourceType.Titanium,
                ResourceType.Food, ResourceType.Water, ResourceType.Oil, ResourceType.Gas,
            },
            // Sell fills ask slots in the order given: StationEconomy.Yard's
            // Claws two-per-kind list — Iron, Copper, Titanium.
            new[] { ResourceType.Iron, ResourceType.Iron,
                    ResourceType.Copper, ResourceType.Copper,
                    ResourceType.Titanium, ResourceType.Titanium,
                    ResourceType.Food, ResourceType.Water, ResourceType.Oil, ResourceType.Gas },
            TechLevel: 1)
        {
            // Haven is the only system given trade sets and a station blurb promising services.
            // Every other system has empty buy and sell lists.
            Region = SystemRegion.Haven,
            GalaxyPosition = new GalaxyPosition(0.5, 0.5),
            StationBlurb = "Fixed prices per tonne for starter goods and travel fuel. Purchases enter your station storage; load them onto a docked ship. Frontier and deep-space goods are not traded here.",
        };

        // Cinder and Serein start with EntryClosed = true. That lock lifts only through
        // ignoreClosures, or through a reopened Haven gate for Haven destinations.
        LegacyCinder = new StarSystemDef("cinder", "Cinder Reach", "cinder.space", "Reach Station",
            FrontierSystem.Bodies,
            new HashSet<ResourceType>(),
            Array.Empty<ResourceType>(),
            TechLevel: 2)
        {
            Region = SystemRegion.PvP, // the Forge: claims with ≥ 0.5% Iron forge and play (claim-plan.md).
            GalaxyPosition = new GalaxyPosition(0.68, 0.5), EntryClosed = true,
            StationBlurb = "No station services in this system.",
        };

        // Gloam and Redoubt require GatePermit. That EntryTech replaces the tech-level rule in
        // CanEnter.
        LegacyGloam = new StarSystemDef("gloam", "Gloam Verge", "gloam.space", "Verge Station",
            DeepSystem.Bodies,
            new HashSet<ResourceType>(),
            Array.Empty<ResourceType>(),
            TechLevel: 3)
        {
            Region = SystemRegion.PvP, // The Hole: deep rated-PvP space (claim-plan.md).
            GalaxyPosition = new GalaxyPosition(0.82, 0.75), EntryTech = TechId.GatePermit,
            StationBlurb = "No station services in this system.",
        };

        // The Twin Reaches (galaxy-map-localization.md): two mirrored ladders
        // off Serein Station, one steering PvE, one PvP. Pure data — the
        // systems host gates, anchors, and the shared deployment map like any
        // other; the profile hookup is the next slice.
        //
        // The backbone axiom prices out claiming a rung early (Serein pays
        // tuned-just-below the scanner ladder), and the Settlement Act names
        // what a planted flag buys (claim-plan.md §5.2, S3) — the flag itself
        // is earned, not poured, so planning ahead for its boons is how it's
        // earned.
        LegacySerein = new StarSystemDef("serein", "Serein", "serein.space", "Serein Station",
            GalaxySystems.SereinBodies,
            new HashSet<ResourceType>(),
            Array.Empty<ResourceType>(),
            TechLevel: 1)
        {
            Region = SystemRegion.PvE, // Arena Succor pad; near-zone claims only (claim-plan.md).
            GalaxyPosition = new GalaxyPosition(0.31, 0.5), EntryClosed = true,
            StationBlurb = "No station services in this system.",
        };

        LegacyMorrow = new StarSystemDef("morrow", "Morrow Field", "morrow.space", "Field Station",
            GalaxySystems.MorrowBodies,
            new HashSet<ResourceType>(),
            Array.Empty<ResourceType>(),
            TechLevel: 1)
        {
            Region = SystemRegion.PvE, // Arena Succor pad; near-zone claims only (claim-plan.md).
            GalaxyPosition = new GalaxyPosition(0.15, 0.25),
            StationBlurb = "No station services in this system.",
        };

        LegacyAmber = new StarSystemDef("amber", "Amber March", "amber.space", "March Station",
            GalaxySystems.AmberBodies,
            new HashSet<ResourceType>(),
            Array.Empty<ResourceType>(),
            TechLevel: 1)
        {
            Region = SystemRegion.PvE, // Arena Succor pad; near-zone claims only (claim-plan.md).
            GalaxyPosition = new GalaxyPosition(0.15, 0.75),
            StationBlurb = "No station services in this system.",
        };

        LegacyKestrel = new StarSystemDef("kestrel", "Kestrel Rift", "kestrel.space", "Rift Station",
            GalaxySystems.KestrelBodies,
            new HashSet<ResourceType>(),
            Array.Empty<ResourceType>(),
            TechLevel: 2)
        {
            Region = SystemRegion.PvP, // the Forge: claims with ≥ 0.5% Iron forge and play (claim-plan.md).
            GalaxyPosition = new GalaxyPosition(0.82, 0.25),
            StationBlurb = "No station services in this system.",
        };

        LegacyRedoubt = new StarSystemDef("redoubt", "Redoubt Reach", "redoubt.space", "Redoubt Station",
            GalaxySystems.RedoubtBodies,
            new HashSet<ResourceType>(),
            Array.Empty<ResourceType>(),
            TechLevel: 3)
        {
            Region = SystemRegion.PvP, // The Hole: deep rated-PvP space (claim-plan.md).
            GalaxyPosition = new GalaxyPosition(0.96, 0.5), EntryTech = TechId.GatePermit,
            StationBlurb = "No station services in this system.",
        };

        // The order of this array fixes the indices used by the Haven..Redoubt accessors above.
        All = TwinReachSystems.Build(new[]
        { LegacyHaven, LegacyCinder, LegacyGloam, LegacySerein, LegacyMorrow,
          LegacyAmber, LegacyKestrel, LegacyRedoubt });
    }

}

/// <summary>
/// The gate rules as code: transit between gated systems burns fuel of the gate's kind
/// from the profile's cargo, tech and closed entries can lock a gate, and the Haven
/// record governs the exits out of a starting Haven.
/// </summary>
public static class GateRules
{
    /// <summary>What one gate transit burns: a cruiser tank — 5 tonnes (docs/config.json
    /// `startingShip.fuelGrams`, mirrored here).</summary>
    public const long FuelGrams = 5_000_000;

    /// <summary>Whether <paramref name="to"/> is a Haven -> other-system destination
    /// (any gated exit from a starting Haven).</summary>
    public static bool IsHavenDestination(StarSystemDef to) =>
        StarSystems.All.Where(s => s.StationRole == NpcStationRole.StartingHub)
            .Any(s => s.Gates.Any(g => g.GateTo == to.Id));

    /// <summary>Whether this exit leaves Haven: Lab, Serein, or another Haven.</summary>
    public static bool IsHavenExit(StarSystemDef from, StarSystemDef to) =>
        from.StationRole == NpcStationRole.StartingHub && GateBetween(from, to) != null;

    /// <summary>Any Haven exit closed?</summary>
    public static bool HavenExitsClosed =>
        StarSystems.All.Where(s => s.StationRole == NpcStationRole.StartingHub)
            .SelectMany(s => s.Gates)
            .Where(g => g.GateTo != null)
            .Any(g => StarSystems.ById(g.GateTo!) is { } dest && dest.EntryClosed);

    /// <summary>Destination open under the Haven record. LiveFrom == 0 falls through
    /// to the tech-only <see cref="CanEnter(ulong, StarSystemDef, bool)"/>. A Haven
    /// destination opens once the gate has reopened and the record has graduated
    /// (or an early graduation is accepted); any other destination follows the
    /// tech-only rule, honouring closures only until the gate has reopened.</summary>
    public static bool CanEnter(ulong techs, StarSystemDef to,
        HavenRecord record, HavenGateRecord gate, bool acceptEarly = false,
        bool ignoreClosures = false)
    {
        // A LiveFrom of 0 means the Haven record isn't live, so the decision falls back to tech
        // alone.
        if (gate.LiveFrom == 0)
            return CanEnter(techs, to, ignoreClosures);
        if (!IsHavenDestination(to))
            return CanEnter(techs, to, ignoreClosures && gate.ReopenedAt > 0);
        // Haven destinations ignore tech entirely. They need a reopened gate plus either
        // graduation or an accepted early graduation.
        return gate.ReopenedAt > 0 && (Graduation.Of(record, gate, long.MaxValue).Graduated || acceptEarly);
    }

    /// <summary>Per-body gate state under the Haven record — the HUD's named
    /// state (docs/map-scale-plan.md step 3). LiveFrom == 0 falls through
    /// to the tech-only rule.</summary>
    public static GateState StateOf(ulong techs, StarSystemDef system, SystemBody body,
        HavenRecord record, HavenGateRecord gate, bool ignoreClosures = false)
    {
        if (gate.LiveFrom == 0)
            return StateOf(techs, system, body, ignoreClosures);
        if (body.GateTo == null)
            return StateOf(techs, system, body);
        var dest = StarSystems.ById(body.GateTo);
        if (dest == null) return GateState.Dormant;
        // Haven exits pass acceptEarly: true, so the HUD shows Open whenever an early graduation
        // could be accepted, even if the player hasn't accepted one.
        if (IsHavenExit(system, dest))
            return CanEnter(techs, dest, record, gate, acceptEarly: true, ignoreClosures) ? GateState.Open : GateState.Locked;
        // A reopened gate lifts closures only toward Haven destinations, unless the caller also
        // asks to ignore closures.
        bool reopened = gate.ReopenedAt > 0 && (ignoreClosures || IsHavenDestination(dest));
        if (IsClosed(system, body, reopened))
            return GateState.Locked;
        // Going to the same or a lower tech level is always open once the link isn't closed. Only
        // an upward step asks CanEnter.
        return dest.TechLevel <= system.TechLevel || CanEnter(techs, dest, reopened)
            ? GateState.Open : GateState.Locked;
    }

    public static CommandResult CanTransit(PlayerProfile profile,
        StarSystemDef from, StarSystemDef to, HavenRecord record,
        HavenGateRecord gate, bool acceptEarly = false,
        bool ignoreClosures = false)
    {
        var g = GateBetween(from, to);
        if (g == null) return CommandResult.NoPath;
        if (gate.LiveFrom == 0)
        {
            // With no live record this is the same tech-only gate state the HUD shows.
            if (StateOf(profile.Techs, from, g, ignoreClosures) != GateState.Open)
                return CommandResult.TechLocked;
        }
        else if (IsHavenExit(from, to))
        {
            // An unreopened Haven exit reports TechLocked rather than GraduationRequired.
            // GraduationRequired means only that the gate is open and the record hasn't qualified.
            if (gate.ReopenedAt == 0) return CommandResult.TechLocked;
            if (!CanEnter(profile.Techs, to, record, gate, acceptEarly, ignoreClosures))
                return CommandResult.GraduationRequired;
        }
        else
        {
            bool reopened = gate.ReopenedAt > 0 && (ignoreClosures || IsHavenDestination(to));
            if (IsClosed(from, g, reopened))
                return CommandResult.TechLocked;
            // This mirrors StateOf: the tech check runs only when stepping up a tech level.
            if (to.TechLevel > from.TechLevel && !CanEnter(profile.Techs, to, reopened))
                return CommandResult.TechLocked;
        }
        // Cargo is indexed by the gate's fuel resource cast to int, so each gate burns its own
        // kind. The required amount is FuelNeeded, which doubles at Haven exits and on upward
        // steps.
        return profile.Cargo.Grams[(int)g.GateFuel] < FuelNeeded(from, to)
            ? CommandResult.NotEnoughResources : CommandResult.Ok;
    }

    public static CommandResult Transit(PlayerProfile profile,
        StarSystemDef from, StarSystemDef to, HavenRecord record,
        HavenGateRecord gate, bool acceptEarly = false,
        bool ignoreClosures = false)
    {
        // Every check runs before any cargo changes, so a failed transit leaves the profile
        // untouched.
        var result = CanTransit(profile, from, to, record, gate, acceptEarly, ignoreClosures);
        if (result == CommandResult.Ok)
            profile.Cargo.Grams[(int)GateBetween(from, to)!.GateFuel] -= FuelGrams;
        return result;
    }

    /// <summary>The gate that leads from <paramref name="from"/> to
    /// <paramref name="to"/>, or null if the two aren't directly linked.</summary>
    public static SystemBody? GateBetween(StarSystemDef from, StarSystemDef to) =>
        from.Gates.FirstOrDefault(g => g.GateTo == to.Id);

    /// <summary>A system's own state, independent of any outbound link: entry needs an
    /// open (or ignored) closure and the system's entry tech, or else the previous tech
    /// level complete. This is what the Gates console shows — its status is about *this*
    /// system, not which way the player is facing.</summary>
    public static bool CanEnter(ulong techs, StarSystemDef to, bool ignoreClosures = false)
    {
        // A closure blocks entry unless ignored. An explicit EntryTech overrides the level rule.
        // Otherwise levels 0 and 1 are free, and level N needs level N-1 complete; for example, a
        // level-3 system needs level 2 complete.
        if ((!to.EntryClosed || ignoreClosures) && (to.EntryTech != TechId.None
            ? TechCatalog.Knows(techs, to.EntryTech) : to.TechLevel < 2
                ? true : TechCatalog.LevelComplete(techs, to.TechLevel - 1)))
            return true;
        return false;
    }

    public static bool IsClosed(StarSystemDef system, SystemBody gate, bool ignoreClosures = false)
    {
        // A closed destination locks the link only on a Haven exit or an upward tech step.
        // Reaching a closed system from an equal or higher level is not blocked here.
        if (!ignoreClosures && gate.GateTo is { } destId && StarSystems.ById(destId) is { EntryClosed: true } destination)
            return IsHavenExit(system, destination) || destination.TechLevel > system.TechLevel;
            return false;
    }

    /// <summary>A gate's state from tech alone: an unlinked body is awake once its wake
    /// tech is known and dormant otherwise; a link to an unknown system is dormant; a
    /// closed link is locked; otherwise it is open unless the destination's tech level
    /// is ahead and its entry isn't earned.</summary>
    public static GateState StateOf(ulong techs, StarSystemDef system, SystemBody gate,
        bool ignoreClosures = false)
    {
        // A body with no link is never Open or Locked. It is Awake once its WakeTech is known;
        // with WakeTech None it stays Dormant.
        if (gate.GateTo == null)
            return gate.WakeTech != TechId.None && TechCatalog.Knows(techs, gate.WakeTech)
                ? GateState.Awake : GateState.Dormant;
        var dest = StarSystems.ById(gate.GateTo);
        // A link naming an id not in the catalog reads as Dormant, not Locked.
        if (dest == null) return GateState.Dormant;                                           // nowhere to go
        if (IsClosed(system, gate, ignoreClosures))
            return GateState.Locked;
        // Same-or-lower tech level is open regardless of entry tech. Only an upward step consults
        // CanEnter.
        return dest.TechLevel <= system.TechLevel || CanEnter(techs, dest, ignoreClosures)
            ? GateState.Open : GateState.Locked;
    }

    /// <summary>Gate fuel needed for this link: 10 tonnes at the Haven exits and into a
    /// higher tech level, 5 tonnes otherwise.</summary>
    public static long FuelNeeded(StarSystemDef from, StarSystemDef to) =>
        (IsHavenExit(from, to) || to.TechLevel > from.TechLevel) ? FuelGrams * 2 : FuelGrams;

    /// <summary>Gated transit: the source system has a gate to the target the profile can
    /// use, and the cargo holds enough of the gate's fuel. The demo/testing
    /// one-off may set ignoreClosures; normal live play never does, and
    /// posting the TollPaid claim is <see cref="Transit(PlayerProfile,
    /// StarSystemDef, StarSystemDef, bool, bool)"/>'s caller's business
    /// (mk sim jump).</summary>
    public static CommandResult CanTransit(PlayerProfile p,
        StarSystemDef from, StarSystemDef to, bool ignoreClosures = false,
        bool acceptsEarlyGraduation = false)
    {
        // Once the Haven gate record is live (or a score or early graduation exists)
        // the Haven-record rule above governs; otherwise the tech-only rule below.
        if (p.HavenGate.LiveFrom > 0 || acceptsEarlyGraduation || p.Haven.Score > 0)
            return CanTransit(p, from, to, p.Haven, p.HavenGate, acceptsEarlyGraduation, ignoreClosures);
        var g = GateBetween(from, to);
        if (g == null) return CommandResult.NoPath;
        // Any state other than Open, including Dormant or Awake, is reported as TechLocked.
        if (StateOf(p.Techs, from, g, ignoreClosures) != GateState.Open) return CommandResult.TechLocked;
        if (p.Cargo.Grams[(int)g.GateFuel] < FuelNeeded(from, to)) return CommandResult.NotEnoughResources;
        return CommandResult.Ok;
    }

    public static CommandResult Transit(PlayerProfile p,
        StarSystemDef from, StarSystemDef to, bool ignoreClosures = false,
        bool acceptsEarlyGraduation = false)
    {
        // Checks run first, and fuel is taken only on Ok. GateBetween is non-null on that path.
        var result = CanTransit(p, from, to, ignoreClosures, acceptsEarlyGraduation);
        if (result == CommandResult.Ok)
            p.Cargo.Grams[(int)GateBetween(from, to)!.GateFuel] -= FuelGrams;
        return result;
    }
}
