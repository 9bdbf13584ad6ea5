using ManKind.Sim.Grid;
using ManKind.Sim.Navigation;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;

namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    /// <summary>
    /// Raise a building. Validated against the grid, terrain, occupancy AND a link to
    /// a finished foundation; refusal leaves <c>Occupancy</c> and every player
    /// counter untouched, i.e. nothing on planet changes.
    /// A single cost charge is taken for the whole footprint, never per cell - a
    /// marker that never lands must not be able to draw down the colony.
    /// Returns the id of the structure created, or zero on refusal.
    /// </summary>
    public (CommandResult, int) PlaceStructure(int owner, StructureKind kind,
                                               CellId anchor, int rotation = 0)
    {
        // No player, nothing to pay with. Without this the committed patch below would
        // run against null for an empty id and turn a refusal into an exception.
        if (!_players.TryGetValue(owner, out var player)) return (CommandResult.UnknownPlayer, 0);

        // Past the catalogue's end a kind is an undefined enum value - a cast, never
        // null - and would mint a zero-cost structure that consumes a crew slot and
        // occupies cells without ever presenting. Retired kinds are refused likewise.
        if (!StructureCatalog.IsValid(kind) || StructureCatalog.Get(kind).Retired)
            return (CommandResult.InvalidArgument, 0);
        // Keeps only the low two bits, so any rotation, even a negative one, falls in 0..3. For
        // example, 5 becomes 1 and -1 becomes 3.
        rotation &= 3;

        var spec = StructureCatalog.Get(kind);
        // Research gates every structure that carries a tech; the authority refuses
        // what the clients never offer.
        if (!TechCatalog.Knows(player.Techs, spec.Tech) || !ZoneAllows(spec.Tech))
            return (CommandResult.TechLocked, 0);

        // The settlement rule, checked before anything costs. A refusal that leaves
        // occupancy and the player's counters untouched is how this whole class is kept.
        var cityRefusal = CityPlacement(kind);
        if (cityRefusal != CommandResult.Ok) return (cityRefusal, 0);
        var havenRefusal = HavenPlacement(player);
        if (havenRefusal != CommandResult.Ok) return (havenRefusal, 0);

        if (player.Credits < spec.CostCredits) return (CommandResult.NotEnoughCredits, 0);

        // People are a reservation, not a charge: the colony total does not move when
        // a structure goes up, only the settlers HELD idle do. The ship's settlers are
        // reserved at the landing spot (HoldCrewNear) - reserving against the whole
        // reported cargo would let other reservations lean on a crew no structure is
        // actually built next to.
        var shipCrew = player.ShipLanded != null && ShipIdle(player) ? player.Cargo.Settlers : 0;
        // This is an early, coarse check against the colony total plus an idle landed ship's
        // cargo. The binding crew check is the local one further down.
        if (player.Settlers + shipCrew < spec.CrewSettlers) return (CommandResult.NotEnoughSettlers, 0);

        var cells = Validator.FootprintCells(anchor, spec.Footprint, rotation);
        var fit = Validator.Validate(cells, spec.Footprint);
        if (fit != PlacementResult.Ok) return (CommandResult.InvalidPlacement, 0);

        // A unit on a cell stops counting as free and the factory would occupy ground
        // a vehicle still reports standing on. The client cannot see ground it does not
        // hold, so it cannot refuse early - a guess it gets wrong presents as a building
        // that will not go where it is put.
        if (InTheWay(cells, out var setDown)) return (CommandResult.VehicleInTheWay, 0);

        // Built on survey, not on the rock: the outline holds until the survey team has
        // been there.
        if (Rules.RequireSurvey && !IsSurveyed(owner, cells))
            return (CommandResult.Unsurveyed, 0);

        // An extractor lands on the richest ore its footprint touches.
        ResourceType? extracting = null;
        int incidence = 0;
        if (spec.ExtractionGramsPerSecondAtFullIncidence > 0)
        {
            var best = MiningFootprint.Richest(Terrain, cells);
            extracting = best.resource;
            incidence = best.incidence;
        }
        // An extractor over ground with nothing to mine is refused.
        if (spec.ExtractionGramsPerSecondAtFullIncidence > 0 && extracting == null)
            return (CommandResult.NoDeposit, 0);

        // Scarcity is a max-share rule, never a whole-planet claim: no colony may hold
        // more structures over a scarce deposit than its share. Evaluated before the
        // link is paid for, because refusing here must cost nothing.
        if (!WithinScarceShare(owner, cells)) return (CommandResult.DepositShareFull, 0);

        // The haven's titanium share is enforced by the authority at placement too,
        // not only by the client.
        if (!WithinHavenTitaniumShare(owner, kind, cells))
            return (CommandResult.DepositShareFull, 0);

        var at = Grid.CellCenter(anchor);
        // With construction required, a builder must stand near the site.
        if (Rules.RequireBuilder && !HasBuilderNear(player, at, spec))
            return (CommandResult.NoBuilderInRange, 0);

        // Counted where the crew will actually have to stand. The whole colony cannot
        // reserve what the ground under a landed ship holds: eight settlers aboard, two
        // here and five a planet away satisfies a five-crew spec by the totals and then
        // fails at finish, because the spawn rule reserves per-kind around the ship and
        // SpendCrew takes local before it takes the ship and never crosses the planet at
        // all.
        if (player.Settlers + HoldCrewNear(player, at) < spec.CrewSettlers)
            return (CommandResult.NotEnoughSettlers, 0);

        // Modules must go into something. No core, nothing to own, nothing to link to -
        // and no free-floating roof, which is the state that turned out to read as the
        // factory simply not existing.
        int coreId = 0;
        // When this is non-null it holds the ship cargo and pad stock arrays themselves.
        // TakeInTurn later writes into those arrays in place.
        List<long[]>? returned = null;
        if (!StructureCatalog.IsCore(kind))
        {
            if (StructureCatalog.IsCivilian(kind))
            {
                // A settlement stands on its own grounds. Any pad will do - including one
                // still abroad, which is exactly who a second city gets raised from - but
                // it must have room: the district's population cap is its bed count.
                var (refusal, city) = CivilianCore(owner, at);
                if (refusal != CommandResult.Ok) return (refusal, 0);
                coreId = city;
            }
            else coreId = NearestCore(owner, at);
            // Zero is the "none" id here, from NearestCore or CivilianCore alike.
            if (coreId == 0) return (CommandResult.NoCoreInRange, 0);
            if (LinkFull(kind, coreId)) return (CommandResult.LinkFull, 0);
            // Paid from the link's stock; refused before anything is committed if the
            // stock falls short.
            if (!HasStock(_structures[coreId], spec.CostResources)) return (CommandResult.NotEnoughResources, 0);
        }
        else if (spec.CostResources.Length > 0)
        {
            // A core has no link to pay from. The cost is drawn stock by stock instead:
            // the landed ship's cargo first, then every pad in range, until it is covered.
            // A single shortfall refuses before anything is committed.
            returned = CorePayers(player, at);
            if (!Covers(returned, spec.CostResources)) return (CommandResult.NotEnoughResources, 0);
        }

        var patch = new StructureState
        {
            // The id is claimed only once every gate above has passed.
            Id = _state.NextStructureId++,
            Owner = owner, Kind = kind, Anchor = anchor, Rotation = rotation, CoreId = coreId,
            BuildRemaining = Rules.RequireBuilder ? spec.BuildSeconds : 0,

            // Drawn where the core is.
            PowerLink = AutoPowerLink(owner, kind, at),
        };

        if (StructureCatalog.IsCore(kind))
        {
            // A core is its own link and holds its own stock.
            patch.CoreId = patch.Id;
            // Sized to every resource type, so indexing by (int)Resource stays in range for any
            // valid resource.
            patch.StockGrams = new long[ResourceTypes.Count];
        }

        if (spec.ExtractionGramsPerSecondAtFullIncidence > 0)
        {
            // The extractor keeps the ore and incidence of the richest cell its
            // footprint touches, not of the anchor the placer happened to aim at.
            patch.Extracting = extracting;
            patch.Incidence = incidence;
        }
        if (StructureCatalog.IsFactory(kind))
        {
            // Factories start with an empty build queue.
            patch.Queue = new List<UnitKind>();
        }
        if (StructureCatalog.IsCivilian(kind))
        {
            // A district seeds its own roster and its claim in one pass, so the player's
            // city exists from the moment the first house is spoken for and never before.
            FoundCity(_structures[coreId]);
        }

        // Taken at commit, from the link's own stock.
        if (coreId != 0) TakeStock(_structures[coreId], spec.CostResources);
        // Taken where the covers check read them. Their own entries, so a pad outside
        // the core's range - or on the other planet entirely - is never drawn on.
        if (returned != null) TakeInTurn(returned, spec.CostResources);
        // Credits are charged only here, after every refusal is behind us. That is what makes a
        // refusal free.
        player.Credits -= spec.CostCredits;
        SpendCrew(player, spec.CrewSettlers);
        // Set down before the foundation joins the world, so the displaced units stand
        // clear of the cells it is about to occupy.
        if (setDown != null)
        {
            foreach (var (unit, spot) in setDown)
            {
                // Set-down spots were checked against this same state, so nothing has moved
                // between the check and these moves.
                Units.Position[unit] = Grid.CellCenter(spot);
                Units.Velocity[unit] = Vec3d.Zero;
                // Restarting the idle clock gives a displaced unit a fresh yield window, so the
                // next building cannot displace it again straight away.
                Units.IdleSince[unit] = SimSeconds;
            }
        }
        // One write commits identity, dictionary and presentation together - see
        // AddStructure.
        AddStructure(patch, cells);
        // The first raise settles the doctrine. Written before anything can
        // finish below - a module that completes on this very tick reads the
        // city it joined through the same flag.
        BeginStarterPermit(player);
        // Built on a rule that does not tick, done from the moment it is raised.
        if (patch.BuildRemaining == 0)
        {
            // Adopt and HousingFinished run only for structures that need no build time. Anything
            // else finishes later on its own build timer.
            Adopt(patch);
            // A house is occupied from the moment it stands.
            HousingFinished(patch);
        }
        return (CommandResult.Ok, patch.Id);
    }

    /// <summary>
    /// True when a unit that has not yet sat idle past the yield window stands on any
    /// cell the footprint needs, or on ground the footprint would wall in. A unit idle
    /// past the window is not an obstacle: it gets a set-down cell instead, returned in
    /// <paramref name="setDown"/>; when no such cell can be found the placement is
    /// blocked.
    /// </summary>
    private bool InTheWay(List<CellId> cells, out List<(int Unit, CellId Spot)> setDown)
    {
        setDown = null;
        // With no units there is nothing to displace, and setDown stays null. The caller reads
        // that null as "nothing to move".
        if (Units.Count == 0) return false;

        var footprint = new HashSet<CellId>(cells);
        // The walkable ground the footprint would cut off, if any.
        var split = GroundSplit.Of(Grid, Nav.IsWalkable, cells);
        // Region sizes measured so far, shared by every unit this call displaces.
        Dictionary<int, int>? pieces = null;
        for (int i = 0; i < Units.Count; i++)
        {
            var cell = Grid.CellOf(Units.Position[i]);
            bool onFootprint = footprint.Contains(cell);
            // Off the footprint and not walled in by it: not in the way.
            if (!onFootprint && (split == null || !split.WalledIn(cell)))
                continue;

            // A unit with recent orders keeps the immunity it always had.
            if (!LongIdle(i)) return true;

            // Idle past the window - sitting on the cell, or standing somewhere the
            // footprint walls in - is not the obstacle any more; it is set down elsewhere.
            pieces ??= new Dictionary<int, int>();
            var victim = cell;
            // Ground walled in by the footprint only counts as escaped onto a piece strictly
            // larger than the one the unit stands on now. A unit on the footprint itself has no
            // piece left, so any walkable piece at all will do.
            int larger = onFootprint ? 0 : split!.SizeOf(cell)!.Value;
            int me = i;
            // Cells already handed to earlier units in this same call are passed on, so that two
            // displaced units never land on one spot or inside each other's clearance.
            var setDownSoFar = setDown?.ConvertAll(m => m.Spot);
            var spot = SetDownCell(victim,
                x => Nav.IsWalkable(x) || footprint.Contains(x),
                x => !footprint.Contains(x),
                x => split?.SizeOf(x) ?? PieceSize(x, pieces),
                larger, me, setDownSoFar);
            // One idle unit with nowhere to go blocks the whole placement. The set-downs gathered
            // so far are never applied, because the caller refuses as soon as this returns true.
            if (spot == null) return true;

            (setDown ??= new()).Add((i, (CellId)spot));
        }
        return false;
    }

    /// <summary>True when sitting idle past the yield window at this instant.</summary>
    public bool LongIdle(int index)
    {
        var yields = YieldsAt(index);
        return yields != null && yields <= SimSeconds;
    }

    /// <summary>The instant a settled vehicle stops holding before a builder may displace it.</summary>
    public long? YieldsAt(int index)
    {
        long window = Rules.IdleVehicleYieldSeconds;
        long since = Units.IdleSince[index];
        // long.MaxValue in IdleSince marks a unit that has never had its idle clock started. A
        // unit with a live order, or a window of zero or less, never yields, so it always stays an
        // obstacle.
        if (window <= 0 || Units.Order[index] > 0 || since == long.MaxValue) return null;
        // Clamps at long.MaxValue instead of letting since + window wrap to a negative instant,
        // which would read as already past and yield at once. With since = long.MaxValue - 5 and a
        // window of 10, the result is long.MaxValue.
        return since > long.MaxValue - window ? long.MaxValue : since + window;
    }

    /// <summary>Seconds until <see cref="YieldsAt"/>, for the reports that explain a refusal.</summary>
    public long? YieldsInSeconds(int index)
    {
        var at = YieldsAt(index);
        // Never negative. A unit that is already past its window reports zero seconds.
        return at is long s ? Math.Max(0, s - (long)SimSeconds) : null;
    }

    /// <summary>
    /// Stamps the idle clock on every vehicle that does not have one. A save predates
    /// the clock, so every unit in a loaded world is idle and unstamped - without this
    /// they would all count as settled from the first tick, and the two rules it feeds
    /// switch on then: building displaces idle ground, and defence engages idle units.
    /// </summary>
    public int StartIdleClocks()
    {
        int stamped = 0;
        for (int i = 0; i < Units.Count; i++)
            if (Units.IdleSince[i] == long.MaxValue)
            {
                Units.IdleSince[i] = SimSeconds;
                stamped++;
            }
        return stamped;
    }

    /// <summary>
    /// Size of the walkable region this cell belongs to, walked over the navigation
    /// regions and their neighbours, stopping at the big-enough bound. Memoised for
    /// every region walked, so later cells of the same ground cost a lookup.
    /// </summary>
    private int PieceSize(CellId cell, Dictionary<int, int> known)
    {
        int start = Nav.RegionOf(cell);
        // A negative region means the cell is not on walkable ground, which counts as a piece of
        // size zero. That size can never beat any "larger" bound.
        if (start < 0) return 0;
        if (known.TryGetValue(start, out int size)) return size;

        const int big = 4096;
        var walked = new List<int> { start };
        var seen = new HashSet<int> { start };
        int chosen = 0;
        // The walk stops once the running total reaches the bound, so a huge continent costs about
        // 4096 cells' worth of regions and not the whole graph. Any region walked by then is
        // recorded as the capped size, even when the ground beyond it is bigger.
        for (int i = 0; i < walked.Count && chosen < big; i++)
        {
            var region = Nav.GetRegion(walked[i]);
            chosen += region.CellCount;
            foreach (int n in region.Neighbors)
                if (seen.Add(n)) walked.Add(n);
        }
        size = Math.Min(chosen, big);
        // Every region reached gets the same size, so a later cell on the same ground is answered
        // with one lookup and no second walk.
        foreach (int r in walked) known[r] = size;
        return size;
    }

    /// <summary>
    /// Where a unit disturbed standing on <paramref name="from"/> sets down - searched
    /// breadth first, nearest cells first. A free cell on ground big enough is taken at
    /// once; otherwise the free cell on the biggest piece larger than
    /// <paramref name="larger"/> is kept, or none.
    /// </summary>
    private CellId? SetDownCell(CellId from, Func<CellId, bool> through, Func<CellId, bool> allowed,
        Func<CellId, int> pieceSize, int larger, int ignoreUnit = -1,
        IReadOnlyCollection<CellId>? taken = null)
    {
        // Clearance a set-down cell keeps from every unit and from cells already handed out.
        double clear = 2.0 / Grid.Radius;
        // Clearance is measured as a straight distance between cell centres. 2.0 / Grid.Radius
        // keeps the same gap in angle whatever the planet's radius is.
        bool free(CellId c)
        {
            if (taken != null && taken.Contains(c)) return false;
            // Water and ground too hot for the biome are walls - the same shared rule the
            // navigator walks by - and never take a unit.
            if (!Nav.IsWalkable(c)) return false;
            var p = Grid.CellCenter(c);
            for (int i = 0; i < Units.Count; i++)
                if (i != ignoreUnit &&
                    (Units.Position[i] - p).Length < clear) return false;
            foreach (var t in taken ?? Array.Empty<CellId>())
                if ((Grid.CellCenter(t) - p).Length < clear) return false;
            return true;
        }

        // A piece this big is ground enough to set down on outright.
        const int cap = 4096;
        var seen = new HashSet<CellId> { from };
        var queue = new Queue<CellId>();
        queue.Enqueue(from);
        Span<CellId> buffer = stackalloc CellId[4];
        CellId? chosen = null;
        // Starting the best size at "larger" means a candidate must be strictly bigger than the
        // piece being escaped. A search that finds nothing bigger returns null.
        int bestSize = larger;
        // Caps the breadth-first search at 20000 visited cells. A search that would otherwise
        // flood a whole planet ends with whatever it has chosen so far.
        while (queue.Count > 0 && seen.Count < 20000)
        {
            var cell = queue.Dequeue();
            if (Nav.IsWalkable(cell) && allowed(cell) && free(cell))
            {
                int size = pieceSize(cell);
                // Ground this big is taken at once. Because the search runs breadth first, that is
                // the nearest such cell, and the rest of the search is skipped.
                if (size >= cap) return cell;
                if (size > bestSize)
                {
                    chosen = cell;
                    bestSize = size;
                }
            }
            Grid.Neighbors(cell, buffer);
            foreach (var n in buffer)
                if (seen.Add(n) && through(n)) queue.Enqueue(n);
        }
        return chosen;
    }

    /// <summary>
    /// Occupied cells count as passable here, so a spawn search that starts inside a factory's
    /// footprint can walk out of it onto open ground.
    /// </summary>
    private bool LandOrBuilding(CellId c)
        => Terrain.IsWalkable(c) || !Occupancy.IsFree(c);

    /// <summary>
    /// Will one more of this kind still fit on its core? The foundation's refusal
    /// shares it, so the ghost's warning and the command it predicts can never presume
    /// a different limit.
    /// </summary>
    public bool LinkFull(StructureKind kind, int coreId)
    {
        int cap = StructureCatalog.Get(kind).MaxPerCore;
        // A cap of zero or less means no limit for this kind.
        if (cap <= 0) return false;
        int linked = _structures.Values.Count(x => x.Kind == kind && x.CoreId == coreId);
        return linked >= cap;
    }

    /// <summary>
    /// True when every scarce deposit the footprint touches still leaves this colony its
    /// share of that deposit.
    /// </summary>
    private bool WithinScarceShare(int owner, IReadOnlyList<CellId> cells)
    {
        foreach (var claim in Terrain.ScarceClaims(cells))
        {
            int held = 0;
            foreach (var st in _structures.Values)
            {
                if (st.Owner != owner) continue;
                var foot = StructureCatalog.Get(st.Kind).Footprint;
                var theirs = Terrain.ScarceClaims(Validator.FootprintCells(st.Anchor, foot, st.Rotation));
                if (!theirs.Contains(claim)) continue;
                // Each of the colony's own structures over the claim counts once. Reaching the
                // share refuses, so with a share of 2 one structure already there allows the new
                // one and two refuse it.
                if (++held >= Rules.ScarceDepositShare)
                    return false;
            }
        }
        return true;
    }

    private bool Touches(Deposit d, IReadOnlyList<CellId> cells)
        => cells.Any(c => d.IncidenceAt(Grid.CellCenter(c)) > 0);

    public bool HasBuilderNear(PlayerState player, Vec3d at, StructureSpec spec)
    {
        // A landed, idle ship builds what the spec lets it build - the ship is the
        // truck that is already there. It counts only within its range of the site;
        // a ship that never landed has no cell and builds nothing.
        bool throwaway = spec.ShipCanBuild && ShipIdle(player)
            && player.ShipLanded is { } landed
            && Meters(Grid.CellCenter(landed), at) <= 150.0;
        // A near, idle, landed ship is enough, and then no settler is needed.
        if (throwaway) return true;
        for (int i = 0; i < Units.Count; i++)
            if (Units.Owner[i] == player.Id && Units.Kind[i] == (byte)UnitKind.GroundBuilder &&
                Meters(Units.Position[i], at) <= ChaseMeters)
                return true;
        return false;
    }

    /// <summary>
    /// Points an extractor at a resource. Refused past the end of the resource list,
    /// and - when survey is required - on ground the owner has not surveyed.
    /// </summary>
    public CommandResult SetExtraction(int owner, int structureId, ResourceType resource)
    {
        if (!_structures.TryGetValue(structureId, out var s) ||
            StructureCatalog.Get(s.Kind).ExtractionGramsPerSecondAtFullIncidence == 0)
            return CommandResult.UnknownStructure;
        if (s.Owner != owner) return CommandResult.NotOwner;
        // Casts past the end of the resource list are refused before any stock array is indexed
        // with them.
        if ((int)resource >= ResourceTypes.Count) return CommandResult.InvalidArgument;
        // Picking the ore is acting on the deposit, and under survey the pool's
        // composition is not known until the ground is surveyed.
        if (Rules.RequireSurvey && !IsSurveyed(owner, CellsOf(s.Id)))
            return CommandResult.Unsurveyed;

        s.Extracting = resource;
        // Mirrors what placement computes: the painted cells can be richer in this ore
        // than the anchor the old incidence was sampled over.
        s.Incidence = MiningFootprint.Incidence(Terrain, CellsOf(s.Id), resource);
        return CommandResult.Ok;
    }

    /// <summary>
    /// <i>cells</i> is a list the caller built and handed over, kept in the cache as it
    /// is. That is why no caller hands over <c>CellsOf</c>, which would alias the live
    /// structure into the cache.
    /// </summary>
    private void AddStructure(StructureState s, List<CellId> cells)
    {
        // A parking structure starts with an empty dock list; every other kind keeps
        // the null it always had.
        if (StructureCatalog.Parks(s.Kind))
            s.Docked ??= new List<DockedUnit>();
        // Overwrites rather than asserts: EnforceClaim replaces an entry
        // wholesale, and a collision is an id the caller already owns rather
        // than a second structure appearing.
        _structures[s.Id] = s;
        _structureCells[s.Id] = cells;
        _state.Structures.Add(s);
        Occupancy.Occupy(cells, s.Id);
        // The ground the structure stands on is no longer what navigation recorded.
        Nav.Invalidate(cells);
        Movement.Replan(cells);
    }

    /// <summary>
    /// The nearest core of the player within range of a point, or zero; ties go to the
    /// lower id. Husks never count, and with <paramref name="finishedOnly"/> neither do
    /// cores still being built.
    /// </summary>
    public int NearestCore(int owner, Vec3d at, double range = 120.0, bool finishedOnly = false)
    {
        int found = 0;
        double best = range;
        foreach (var s in _structures.Values)
        {
            if (!StructureCatalog.IsCore(s.Kind) || s.Owner != owner) continue;
            if (finishedOnly && s.BuildRemaining > 0) continue;
            if (IsHusk(s)) continue;

            double d = Meters(Grid.CellCenter(s.Anchor), at);
            // The range itself is the starting best, so a core beyond range never wins. Ties go to
            // the lower id, which keeps the choice the same on every client whatever order the
            // dictionary yields.
            if (d < best || (d == best && found != 0 && s.Id < found))
            {
                best = d;
                found = s.Id;
            }
        }
        return found;
    }

    private static bool HasStock(StructureState core, ResourceAmount[] cost)
    {
        foreach (var c in cost)
            if (core.StockGrams[(int)c.Resource] < c.Grams) return false;
        return true;
    }

    private static void TakeStock(StructureState core, ResourceAmount[] cost)
    {
        foreach (var c in cost) core.StockGrams[(int)c.Resource] -= c.Grams;
    }

    /// <summary>
    /// Everything available to pay a core at a spot, cargo first: a landed idle ship's
    /// cargo, then the player's finished cores inside the scout circle - a pad is not a
    /// buffer a rival may draw on. Distance-sorted, ties by id, so every client agrees
    /// on the order.
    /// </summary>
    private List<long[]> CorePayers(PlayerState p, Vec3d at)
    {
        var payers = new List<long[]>();
        // A landed ship pays like any pad - its pool is its cargo. The ship in orbit
        // cannot: it is not at the build.
        if (ShipIdle(p) && p.ShipLanded is { } landed
            && Meters(Grid.CellCenter(landed), at) <= 150.0)
            payers.Add(p.Cargo.Grams);
        payers.AddRange(_structures.Values
            .Where(x => x.Owner == p.Id && StructureCatalog.IsCore(x.Kind) && x.BuildRemaining == 0)
            .Select(x => (X: x, Dist: Meters(Grid.CellCenter(x.Anchor), at)))
            .Where(x => x.Dist <= ScoutCircleMeters)
            .OrderBy(x => x.Dist).ThenBy(x => x.X.Id)
            .Select(x => x.X.StockGrams));
        return payers;
    }

    private static bool Covers(List<long[]> payers, ResourceAmount[] cost)
        => cost.All(c => payers.Sum(g => g[(int)c.Resource]) >= c.Grams);

    /// <summary>
    /// Draws a cost turn by turn, each payer giving all it can until the cost is covered.
    /// </summary>
    private static void TakeInTurn(List<long[]> payers, ResourceAmount[] cost)
    {
        foreach (var c in cost)
        {
            long left = c.Grams;
            foreach (var g in payers)
            {
                // A payer gives at most what it holds, so no stock goes negative. Later payers are
                // asked only for what is still left.
                long took = Math.Min(left, g[(int)c.Resource]);
                g[(int)c.Resource] -= took;
                left -= took;
            }
        }
    }

    public long CapacityOf(int coreId)
    {
        // A core that is missing or unfinished has no capacity. Modules still being built add
        // nothing either.
        if (!_structures.TryGetValue(coreId, out var core) || core.BuildRemaining > 0) return 0;
        long cap = 0;
        foreach (var s in _structures.Values)
            if (s.CoreId == coreId && s.BuildRemaining == 0)
                cap += StructureCatalog.Get(s.Kind).StorageGrams;
        return cap;
    }

    // ------------------------------------------------- RESEARCH --------

    public CommandResult StartResearch(int owner, TechId tech)
    {
        // No player - nothing to pay with, and the payment below reads the player.
        if (!_players.TryGetValue(owner, out var p)) return CommandResult.UnknownPlayer;
        if (!TechCatalog.IsValid(tech)) return CommandResult.InvalidArgument;
        var spec = TechCatalog.Get(tech);
        if (TechCatalog.Knows(p.Techs, tech)) return CommandResult.AlreadyKnown;
        // Techs the zone does not allow, or that are withheld, stay locked here as
        // well as in the offer list.
        if (!ZoneAllows(tech) || Withholds(tech))
            return CommandResult.TechLocked;

        // Prerequisites are checked at command time.
        if (!TechCatalog.Available(p.Techs, tech)) return CommandResult.TechLocked;

        // Payment is remembered per tech in a bit. Switching away from a tech and back costs
        // nothing the second time.
        if ((p.ResearchPaid & TechCatalog.Bit(tech)) == 0)
        {
            if (p.Credits < spec.CostCredits) return CommandResult.NotEnoughCredits;
            StructureState core = null!;
            if (spec.CostResources.Length > 0)
            {
                // Dictionary values arrive in insertion order, which is not determinism -
                // the lowest id that can pay is taken.
                core = _structures.Values
                    .Where(x => StructureCatalog.IsCore(x.Kind) && x.Owner == owner && x.BuildRemaining == 0)
                    .OrderBy(x => x.Id)
                    .FirstOrDefault(x => HasStock(x, spec.CostResources))!;
                // The credits have not been taken yet, so refusing here costs nothing.
                if (core == null) return CommandResult.NotEnoughResources;
            }
            p.Credits -= spec.CostCredits;
            if (core != null) TakeStock(core, spec.CostResources);
            p.ResearchPaid |= TechCatalog.Bit(tech);
        }
        p.ResearchTarget = tech;
        return CommandResult.Ok;
    }

    public CommandResult QueueVehicle(int owner, int factoryId, UnitKind kind)
    {
        if (!_players.TryGetValue(owner, out var p)) return CommandResult.UnknownPlayer;
        if (!_structures.TryGetValue(factoryId, out var f) || !StructureCatalog.IsFactory(f.Kind))
            return CommandResult.UnknownStructure;
        if (f.Owner != owner) return CommandResult.NotOwner;
        if (!UnitCatalog.IsBuildable(kind)) return CommandResult.InvalidArgument;

        var spec = UnitCatalog.Get(kind);
        if (!TechCatalog.Knows(p.Techs, spec.Tech) || !ZoneAllows(spec.Tech))
            return CommandResult.TechLocked;

        // Factories are not fungible - each one builds only up to its own class.
        if (spec.Size > StructureCatalog.Get(f.Kind).BuildsSize)
            return CommandResult.ClassTooLarge;

        f.Queue ??= new List<UnitKind>();
        // A full queue is refused rather than clamped.
        if (f.Queue.Count >= 8) return CommandResult.QueueFull;

        if (p.Credits < spec.CostCredits) return CommandResult.NotEnoughCredits;
        // Crew are reserved up front, counted where the factory stands.
        if (p.Settlers + HoldCrewNear(p, Grid.CellCenter(f.Anchor)) < spec.CrewSettlers)
            return CommandResult.NotEnoughSettlers;
        p.Credits -= spec.CostCredits;
        // Crew and credits are taken when a vehicle is queued, not when it is built.
        SpendCrew(p, spec.CrewSettlers);
        f.Queue.Add(kind);
        return CommandResult.Ok;
    }

    private bool PadFull(StructureState factory)
    {
        var spec = StructureCatalog.Get(factory.Kind);
        var pad = Grid.CellCenter(factory.Anchor);
        int parked = 0;
        for (int i = 0; i < Units.Count; i++)
            if (Meters(Units.Position[i], pad) <= spec.PadRadiusMeters)
                if (++parked >= spec.PadCapacity) return true;
        return false;
    }

    /// <summary>
    /// Free walkable cells nearest an anchor, for units whose foundation cell is
    /// occupied (trucks, spawning settlers). Breadth-first and bounded, so the
    /// per-second cost is the spots consumed plus one ring, not the whole graph.
    /// </summary>
    public List<CellId> FreeCellsNear(CellId start, int count)
    {
        var found = new List<CellId>(count);
        var seen = new HashSet<CellId> { start };
        var queue = new Queue<CellId>();
        queue.Enqueue(start);
        Span<CellId> buffer = stackalloc CellId[4];
        double clear = 2.0 / Grid.Radius;

        // Bounded like SetDownCell at 20000 visited cells, so an anchor surrounded by occupied
        // ground returns fewer cells than asked for.
        while (queue.Count > 0 && found.Count < count && seen.Count < 20000)
        {
            var c = queue.Dequeue();
            if (Nav.IsWalkable(c))
            {
                var at = Grid.CellCenter(c);
                bool taken = false;
                for (int i = 0; i < Units.Count && !taken; i++)
                    taken = (Units.Position[i] - at).Length < clear;
                // Cells already found are kept apart from each other too, so a request for several
                // spots returns cells that are spaced out.
                foreach (var f in found)
                    taken |= (Grid.CellCenter(f) - at).Length < clear;
                if (!taken) found.Add(c);
            }

            Grid.Neighbors(c, buffer);
            foreach (var n in buffer)
                if (seen.Add(n)) queue.Enqueue(n);
        }
        return found;
    }

    /// <summary>
    /// A unit is born on a free cell near <paramref name="near"/>, not one a living unit
    /// still stands on - a fresh one inside a working crew jams the pack at exactly the
    /// moment the queue needs it to work. Falls back to the nearest free cell, and to
    /// the anchor itself when there is none.
    /// </summary>
    private int SpawnVehicle(int owner, UnitKind kind, CellId near)
    {
        var pieces = new Dictionary<int, int>();
        var chosen = SetDownCell(near, LandOrBuilding, _ => true,
            x => PieceSize(x, pieces), larger: 0);
        // If no free cell turns up on a piece of any size, the nearest free cell is used. If there
        // is still none, the unit is placed on the anchor itself, so a spawn never fails.
        var cell = chosen ?? (FreeCellsNear(near, 1) is { Count: > 0 } free ? free[0] : near);
        return Units.Add(owner, Grid.CellCenter(cell), UnitCatalog.Get(kind).SpeedMetersPerSecond, (byte)kind);
    }
}
