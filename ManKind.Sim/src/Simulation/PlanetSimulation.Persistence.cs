namespace ManKind.Sim.Simulation;

using System.Runtime.InteropServices;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;

public sealed partial class PlanetSimulation
{
    public CommandResult LoadShip(int owner, int settlers, ResourceType resource,
        long grams, IReadOnlyList<int> unitIds)
    {
        // Every check returns before anything changes. A refused load leaves players, cores and
        // units untouched.
        if (!_players.TryGetValue(owner, out var player)) return CommandResult.UnknownPlayer;
        if (!HasShipHold(player) || player.ShipLanded is not { } at) return CommandResult.ShipNotLanded;
        if (!ShipIdle(player)) return CommandResult.Busy;
        if (settlers < 0 || grams < 0 || (byte)resource >= ResourceTypes.Count)
            return CommandResult.InvalidArgument;
        if (settlers > player.Settlers) return CommandResult.NotEnoughSettlers;
        // The hold holds 60 settlers at most, counting those already aboard.
        if (player.Cargo.Settlers + settlers > 60) return CommandResult.CargoFull;

        // Goods come from a core in range of the ship. The core is found
        // before any stock moves, and the range is to the ship, exactly as
        // for boarding a unit.
        var land = Grid.CellCenter(at);
        StructureState? fromCore = null;
        if (grams > 0)
        {
            // A core id of 0 means no core is in range.
            int coreId = ShipCargoCore(owner, at);
            if (coreId == 0) return CommandResult.NoCoreInRange;
            fromCore = _structures[coreId];
            if (fromCore.StockGrams[(int)resource] < grams) return CommandResult.NotEnoughResources;
            if (player.Cargo.FreeGrams < grams) return CommandResult.CargoFull;
        }

        // Duplicate ids are collapsed, so one unit cannot take two vehicle slots.
        var boarding = unitIds.Distinct().ToList();
        // The hold holds 4 vehicles at most.
        if (player.Cargo.Vehicles.Count + boarding.Count > 4)
            return CommandResult.CargoFull;
        // Every unit is checked before any boards, so a request that
        // fails on the last one has not already sent the first off.
        foreach (var id in boarding)
        {
            var index = Units.IndexOf(id);
            if (index < 0) return CommandResult.UnknownStructure;
            if (Units.Owner[index] != owner || Units.Kind[index] == 0)
                return CommandResult.NotOwner;
            if (Loaded(index) || Damaged(index)) return CommandResult.InvalidArgument;
            if (Meters(Units.Position[index], land) > BoardingRangeMeters)
                return CommandResult.NoPath;
        }

        player.Settlers -= settlers;
        player.Cargo.Settlers += settlers;
        if (fromCore is not null)
        {
            fromCore.StockGrams[(int)resource] -= grams;
            player.Cargo.Grams[(int)resource] += grams;
        }
        foreach (var id in boarding)
        {
            // Only the kind is kept in the hold. The unit's own row is not copied into cargo.
            player.Cargo.Vehicles.Add((UnitKind)Units.Kind[Units.IndexOf(id)]);
            // A boarding unit that was waiting for an export route ends
            // that wait first; Remove then drops it from movement.
            EndWaitingRouteOf(id);
            Movement.Remove(id);
        }
        return CommandResult.Ok;
    }

    public CommandResult UnloadShip(int owner, int settlers, ResourceType resource, long grams)
    {
        if (!_players.TryGetValue(owner, out var player)) return CommandResult.UnknownPlayer;
        if (!HasShipHold(player) || player.ShipLanded is not { } at) return CommandResult.ShipNotLanded;
        if (!ShipIdle(player)) return CommandResult.Busy;
        if (settlers < 0 || grams < 0 || (byte)resource >= ResourceTypes.Count)
            return CommandResult.InvalidArgument;
        if (settlers > player.Cargo.Settlers) return CommandResult.NotEnoughSettlers;
        // Settlers set down need free housing with the owner.
        if (settlers > FreeHousing(owner)) return CommandResult.HousingFull;
        if (grams > player.Cargo.Grams[(int)resource]) return CommandResult.NotEnoughResources;
        StructureState? undock = null;
        if (grams > 0)
        {
            int coreId = ShipCargoCore(owner, at);
            if (coreId == 0) return CommandResult.NoCoreInRange;
            undock = _structures[coreId];
            // The receiving core must have room for these grams of this resource.
            if (FreeGramsFor(coreId, resource) < grams) return CommandResult.CargoFull;
        }
        // As with loading, all checks come before any change.
        player.Cargo.Settlers -= settlers;
        player.Settlers += settlers;
        if (undock is not null)
        {
            player.Cargo.Grams[(int)resource] -= grams;
            undock.StockGrams[(int)resource] += grams;
        }
        return CommandResult.Ok;
    }

    public int SpawnUnit(int owner, Vec3d position, double speed,
        UnitKind kind = UnitKind.Generic)
        => Units.Add(owner, position, speed, (byte)kind);

    public CommandResult MoveUnits(int owner, IReadOnlyList<int> unitIds, CellId goal)
    {
        // An order id of 0 means none of the units are owned. A negative id means no goal could be
        // reached.
        int order = IssueOwned(owner, unitIds, goal, planLeg: false);
        if (order == 0) return CommandResult.UnknownStructure;
        if (order < 0) return CommandResult.NoPath;
        // A unit that took the new order leaves any plan it was following.
        foreach (var id in unitIds)
        {
            int i = Units.IndexOf(id);
            // A listed unit that did not take this order keeps its plan.
            if (i >= 0 && Units.Order[i] == order)
                LeavePlan(id, PlanEnd.Replaced);
        }
        return CommandResult.Ok;
    }

    /// <summary>Validate and issue move orders for owned units. Returns the
    /// Movement order id (0 = unknown/none owned, negative = refused);
    /// callers own order/plan bookkeeping.</summary>
    private int IssueOwned(int owner, IReadOnlyList<int> unitIds, CellId goal, bool planLeg)
    {
        // Unknown and foreign ids are dropped silently. The order goes to the remaining units.
        var targets = unitIds.Where(id =>
        {
            int i = Units.IndexOf(id);
            return i >= 0 && Units.Owner[i] == owner;
        }).ToList();
        if (targets.Count == 0) return 0;
        int order = -1;
        // Goals are tried in the order MoveGoals gives them. The first one Movement accepts is
        // used.
        foreach (var g in MoveGoals(goal))
            if ((order = Movement.IssueMove(targets, g, planLeg)) > 0)
                break;
        if (order <= 0) return -1;
        foreach (var id in targets)
        {
            int i = Units.IndexOf(id);
            // Only units that actually took the order get their idle clock reset to now.
            if (Units.Order[i] == order) Units.IdleSince[i] = SimSeconds;
        }
        return order;
    }

    public void TickMovement(double dt)
    {
        // Movement is stepped before ships and plans, so plans see this tick's positions.
        Movement.Tick(dt);
        TickSurfaceShips(dt);
        TickPlans();
    }

    /// <summary>The snapshot as it reads back from <see cref="SnapshotBytes"/>.</summary>
    public PlanetSnapshot Snapshot()
        => SnapshotSerializer.FromBytes(SnapshotBytes());

    /// <summary>
    /// Gathers the units' live fields and plans into the state and serializes it.
    /// </summary>
    public byte[] SnapshotBytes()
    {
        // The unit list is rebuilt from the live columns on every save. Stale entries from an
        // earlier save are cleared first.
        _state.Units.Clear();
        for (int i = 0; i < Units.Count; i++)
        {
            var p = Units.Position[i];
            _state.Units.Add(new()
            {
                Id = Units.Id[i],
                Owner = Units.Owner[i],
                X = p.X,
                Y = p.Y,
                Z = p.Z,
                Speed = Units.Speed[i],
                Kind = (UnitKind)Units.Kind[i],
                MoveGoal = Units.Order[i] > 0 ? Movement.GetOrder(Units.Order[i])?.Goal : null,
                CargoResource = Units.CargoResource[i] == 255
                    ? null : (ResourceType)Units.CargoResource[i],
                CargoGrams = Units.CargoGrams[i],
                Damage = Units.Damage[i],
                IdleSince = Units.IdleSince[i] == long.MaxValue ? null : Units.IdleSince[i],
            });
        }
        _state.Plans = SavePlans(_state.Units);
        _state.NextUnitId = Units.NextId;
        // The saved economy clock is the HAVEN clock at save time; the live
        // value is put back once the bytes are written.
        {
            // The live clock is swapped for the current clock only while the bytes are written.
            // The finally block puts it back even if serialization throws, so a failed save leaves
            // the state unchanged.
            long after = _state.EconomyClockUnixMs;
            _state.EconomyClockUnixMs = HavenNowUnixMs;
            try
            {
                return SnapshotSerializer.ToBytes(_state);
            }
            finally
            {
                _state.EconomyClockUnixMs = after;
            }
        }
    }

    /// <summary>
    /// Resume a world from a saved snapshot. This rebuilds the live state:
    /// players, structures re-registered with their ids, units and their
    /// movement orders, and the plans.
    /// </summary>
    public static PlanetSimulation Restore(
        PlanetDefinition definition,
        PlanetSnapshot snapshot,
        PlanetTerrain? terrain = null)
    {
        // Versions 1 to 4 can be read. Anything older or newer is refused before any state is
        // built.
        if (snapshot.Version < 1 || snapshot.Version > 4)
            throw new NotSupportedException($"snapshot version {snapshot.Version}");
        if (snapshot.PlanetId != definition.Id)
            throw new ArgumentException("snapshot is for another planet");

        // Saves before version 4 kept crews on standby structures. This flag lets those crews be
        // handed back further down.
        bool legacyTime = snapshot.Version < 4;
        // The snapshot is cloned, so the caller's object is never changed. The clone is then
        // stamped as version 4, because it is re-saved in the current form.
        var state = SnapshotSerializer.Clone(snapshot);
        state.Version = 4;
        var snapshotStructures = state.Structures.ToList();
        var snapshotUnits = state.Units.ToList();
        // Structures, players and units are cleared from the new state and added back one by one
        // below. Entries that get dropped or fixed up therefore never reach the live state.
        state.Structures.Clear();
        state.Players.Clear();
        state.Units.Clear();

        // Players come from a second clone, separate from the cloned state whose player list was
        // just cleared.
        var restoredPlayers = SnapshotSerializer.Clone(snapshot).Players;
        // With a saved resource layout, the terrain geometry is overlaid with that layout and
        // surveying is required. Without one, the full terrain is generated from the definition.
        if (snapshot.ResourceLayout is { } reserved)
            terrain = PrivateResourceLayouts.Apply(
                terrain ?? TerrainGenerator.GenerateGeometry(definition), reserved);
        else
            terrain ??= TerrainGenerator.Generate(definition);
        var simulation = new PlanetSimulation(definition, terrain, state);
        if (snapshot.ResourceLayout is not null)
            simulation.Rules.RequireSurvey = true;
        foreach (var player in restoredPlayers)
        {
            // Research progress saved with fewer techs is padded with zero slots, so every current
            // tech has an entry.
            if (player.ResearchProgress.Length < TechCatalog.All.Length)
            {
                var progress = player.ResearchProgress;
                Array.Resize(ref progress, TechCatalog.All.Length);
                player.ResearchProgress = progress;
            }
            // A negative last visit counts as a visit at the snapshot's own time.
            if (player.LastVisitSimSeconds < 0) player.LastVisitSimSeconds = snapshot.SimSeconds;
            // A saved flight that does not fit a landed hull on valid cells
            // is dropped.
            var sf = player.ShipFlight;
            if (sf is not null
                && (player.ShipLanded is not { } landed
                    || !simulation.ValidShipCell(landed)
                    || !simulation.ValidShipCell(sf.Goal)
                    || !SurfaceShipFlight.ValidDirection(sf.Direction)))
                player.ShipFlight = null;
            // Every restored player starts as away.
            player.Away = true;
            player.ShipMigrationKnown = player.ShipHull > 0;
            simulation.StartPersistentSurfaceFlight(player);
            simulation._players[player.Id] = player;
            state.Players.Add(player);
            // The rule's live-from time ends up as the latest gate time across all restored
            // players.
            simulation.Rules.HavenLiveFrom = Math.Max(
                simulation.Rules.HavenLiveFrom, player.HavenGate.LiveFrom);
        }

        foreach (var spec in snapshotStructures)
        {
            if (StructureCatalog.Get(spec.Kind).Retired)
            {
                // A retired structure is not restored; its people go back
                // to the owner's settlers.
                if (simulation.GetPlayer(spec.Owner) is { } owner)
                    owner.Settlers = checked(owner.Settlers
                        + (spec.City?.Residents ?? 0) + StructureCrews(spec));
                continue;
            }
            if (StructureCatalog.IsFactory(spec.Kind) && spec.Queue is null)
                spec.Queue = [];
            var def = StructureCatalog.Get(spec.Kind);
            // Before v4 a structure on standby kept its crew; that crew goes
            // back to the owner's settlers.
            if (!StructureCatalog.CanStandby(spec.Kind)) spec.Standby = false;
            else if (legacyTime && spec.Standby
                && simulation.GetPlayer(spec.Owner) is { } crewOwner)
                crewOwner.Settlers = checked(crewOwner.Settlers + def.CrewSettlers);
            // Damage is clamped first because the repair clamp uses it. For example, with Hp 50, a
            // saved damage of 80 and 90 left to repair, damage becomes 50 and repair left becomes
            // 50.
            spec.Damage = Math.Clamp(spec.Damage, 0, def.Hp);
            spec.RepairLeft = Math.Clamp(spec.RepairLeft, 0, spec.Damage);
            RestoreCity(spec);
            spec.FoodReservePercent = StructureCatalog.IsCore(spec.Kind)
                ? Math.Clamp(spec.FoodReservePercent, 0, 100)
                : 0;
            // Docked units get the same clamps, in the same order, against their own kind's Hp.
            foreach (var unit in spec.Docked ?? Enumerable.Empty<DockedUnit>())
            {
                unit.Damage = Math.Clamp(unit.Damage, 0, UnitCatalog.Get(unit.Kind).Hp);
                unit.RepairLeft = Math.Clamp(unit.RepairLeft, 0, unit.Damage);
            }
            // City members come back through AddStructure and then
            // EnforceCities resolves the saved links.
            simulation.AddStructure(spec,
                simulation.Validator.FootprintCells(spec.Anchor, def.Footprint, spec.Rotation));
        }

        // This must run after every structure is added, so saved city links can resolve to members
        // restored later in the loop.
        simulation.EnforceCities();

        var restoredByOrder = new Dictionary<CellId, List<int>>();
        // Held units come back through their plans, not as free units, and
        // plan members get no walk order of their own.
        var held = HeldIds(snapshot.Plans);
        // Units in this set come back free but are given no walk order, because their plan moves
        // them.
        var held2 = PlanMemberIds(snapshot.Plans);
        var heldUnits = new Dictionary<int, UnitState>();
        foreach (var unit in snapshotUnits)
        {
            if (held.Contains(unit.Id))
            {
                heldUnits[unit.Id] = unit;
                continue;
            }
            simulation.Units.Restore(unit.Id, unit.Owner,
                new Vec3d(unit.X, unit.Y, unit.Z), unit.Speed, -1, (byte)unit.Kind);
            int row = simulation.Units.IndexOf(unit.Id);
            simulation.Units.CargoResource[row] = unit.CargoResource is { } resource
                ? (byte)resource : (byte)255;
            simulation.Units.CargoGrams[row] = unit.CargoGrams;
            // Clamped to its own maximum so a unit saved under an
            // older rule with more health loads as the current one allows.
            simulation.Units.Damage[row] = (byte)unit.Kind < UnitCatalog.All.Length
                ? Math.Clamp(unit.Damage, 0, UnitCatalog.Get(unit.Kind).Hp) : 0;
            // A saved idle time later than the snapshot's clock is pulled back to it.
            // long.MaxValue means not idle.
            simulation.Units.IdleSince[row] = unit.IdleSince is { } idleSince
                ? Math.Min(idleSince, snapshot.SimSeconds) : long.MaxValue;
            // Units are grouped by saved goal, so each goal gets one shared order. This mirrors
            // how a single move command is issued.
            if (unit.MoveGoal is { } goal && !held2.Contains(unit.Id))
                (CollectionsMarshal.GetValueRefOrAddDefault(restoredByOrder, goal, out _)
                    ??= []).Add(unit.Id);
        }
        // The id counter is set after the explicit-id restores, so new units do not reuse saved
        // ids.
        simulation.Units.NextId = snapshot.NextUnitId;
        // Units restored inside a footprint are set down on a free cell.
        var outsidePieces = new Dictionary<int, int>();
        // Units are set down before their moves are reissued, so paths start from the cell where
        // each unit now stands.
        for (int u = 0; u < simulation.Units.Count; u++)
            simulation.SetDownOutside(u, outsidePieces);

        // Units that were moving get their saved goal again, one order per goal.
        foreach (var (goal, ids) in restoredByOrder)
            simulation.Movement.IssueMove(ids, goal, releaseWhenStalled: false);

        // Plans are restored after the free units and their orders, and the held units are handed
        // to them here.
        simulation.RestorePlans(snapshot.Plans, heldUnits);
        simulation.NormalizeHusks();
        simulation.NormalizeExportRoutes();
        return simulation;
    }

    /// <summary>
    /// Set a loaded unit down on the nearest cell with no building under it.
    /// </summary>
    private bool SetDownOutside(int i, Dictionary<int, int> pieces)
    {
        var from = Grid.CellOf(Units.Position[i]);
        int size = PieceSize(from, pieces);
        // Past this size the search is not tried, and the unit stays where it was.
        if (size >= 4096) return false;
        var cell = SetDownCell(from, LandOrBuilding,
            _ => true, x => PieceSize(x, pieces),
            size, i, null);
        if (cell is not { } down) return false;
        Units.Position[i] = Grid.CellCenter(down);
        Units.Velocity[i] = Vec3d.Zero;
        // A unit that was moved is marked as not idle.
        Units.IdleSince[i] = long.MaxValue;
        return true;
    }

    /// <summary>
    /// One value for everything the economy changes: players, structures,
    /// routes, export runs, units and held rail members. Marker values keep
    /// optional records apart from plain fields.
    /// </summary>
    public ulong EconomyHash()
    {
        // Fixed starting value for the hash. Every field is folded into it in a fixed order.
        ulong hash = 14695981039346656037UL;
        Ur(_state.SimSeconds, ref hash);
        // Players and structures are walked in id order, so the hash does not depend on dictionary
        // order.
        foreach (var player in _players.Values.OrderBy(p => p.Id))
        {
            Ur(player.Id, ref hash);
            Ur(player.Credits, ref hash);
            Ur(player.Settlers, ref hash);
            Ur((long)player.Techs, ref hash);
            Ur((byte)player.ResearchTarget, ref hash);
            Ur((long)player.ResearchPaid, ref hash);
            for (int i = 0; i < player.ResearchProgress.Length; i++)
            {
                // Slots past the fixed ones are hashed only when they hold
                // progress, together with their index.
                if (i < HashedResearchSlots) Ur(player.ResearchProgress[i], ref hash); else if (player.ResearchProgress[i] != 0)
                {
                    Ur(i, ref hash);
                    Ur(player.ResearchProgress[i], ref hash);
                }
            }
            Ur(player.Cargo.Settlers, ref hash);
            foreach (var g in player.Cargo.Grams) Ur(g, ref hash);
            foreach (var vehicle in player.Cargo.Vehicles) Ur((byte)vehicle, ref hash);
            Ur(player.ShipLanded?.ToIndex(Grid.N) ?? -1, ref hash);
            if (player.ShipHull > 0)
            {
                // The negative markers (-14 to -23) come before optional records. A present record
                // then cannot be confused with plain field values that happen to follow.
                Ur(-20, ref hash);
                Ur(player.ShipHull, ref hash);
                // A flight in progress is state: departure, goal and start.
                if (player.ShipFlight is { StartSecond: { } depart, Start: { } start } flying)
                {
                    Ur(-21, ref hash);
                    Ur(depart, ref hash);
                    Ur(flying.Goal.ToIndex(Grid.N), ref hash);
                    // Coordinates are hashed by their bit pattern, so any change in the double
                    // changes the hash.
                    Ur(BitConverter.DoubleToInt64Bits(start.X), ref hash);
                    Ur(BitConverter.DoubleToInt64Bits(start.Y), ref hash);
                    Ur(BitConverter.DoubleToInt64Bits(start.Z), ref hash);
                }
            }
        }
        foreach (var structure in _structures.Values.OrderBy(s => s.Id))
        {
            Ur(structure.Id, ref hash);
            Ur((byte)structure.Kind, ref hash);
            Ur(structure.CoreId, ref hash);
            Ur(structure.PowerLink, ref hash);
            Ur(structure.Standby ? 1 : 0, ref hash);
            Ur(structure.Incidence, ref hash);
            Ur(structure.BuildRemaining, ref hash);
            Ur((byte)structure.Recipe, ref hash);
            // The batch is stored as 1 plus its value, so 0 stays free to mean no batch.
            Ur(structure.Batch is { } order ? 1L + (byte)order : 0, ref hash);
            Ur((byte)structure.Stall, ref hash);
            Ur(structure.Damage, ref hash);
            Ur(structure.RepairLeft, ref hash);
            if (structure.StockGrams is not null)
                foreach (var g in structure.StockGrams) Ur(g, ref hash);
            if (structure.Queue is not null)
            {
                Ur(structure.Queue.Count, ref hash);
                foreach (var q in structure.Queue) Ur((byte)q, ref hash);
                // Job state only exists where a queue runs.
                Ur(structure.JobActive ? 1 : 0, ref hash);
                Ur(structure.JobProgress, ref hash);
            }
            if (structure.Docked is not null)
            {
                Ur(structure.Docked.Count, ref hash);
                foreach (var d in structure.Docked)
                {
                    Ur((byte)d.Kind, ref hash);
                    // Cargo uses the same offset by one, with 0 for no cargo.
                    Ur(d.CargoResource is { } cargoResource ? 1L + (byte)cargoResource : 0, ref hash);
                    Ur(d.CargoGrams, ref hash);
                    Ur(d.Damage, ref hash);
                    Ur(d.RepairLeft, ref hash);
                }
            }
            var city = structure.City;
            if (city is not null)
            {
                Ur(city.Residents, ref hash);
                Ur(city.Morale, ref hash);
                Ur(city.Supply, ref hash);
                Ur(city.GrowthCarry, ref hash);
                Ur(city.IncomeCarry, ref hash);
                Ur(city.DayCredits, ref hash);
            }
            // A zero reserve is skipped. Non-core structures, which restore to 0, add nothing to
            // the hash.
            if (structure.FoodReservePercent != 0)
                Ur(structure.FoodReservePercent, ref hash);
            if (structure.HuskEnds != 0)
            {
                Ur(-19, ref hash);
                Ur(structure.HuskEnds, ref hash);
            }
            if (structure.HuskRepair) Ur(-18, ref hash);
        }
        foreach (var route in _state.Routes)
        {
            Ur(route.Id, ref hash);
            Ur(route.FromCore, ref hash);
            Ur(route.ToCore, ref hash);
            Ur((byte)route.Resource, ref hash);
            Ur(route.Progress, ref hash);
            Ur(route.MovedGrams, ref hash);
        }
        foreach (var export in _state.LanderRoutes)
        {
            Ur(export.Id, ref hash);
            Ur(export.Core, ref hash);
            Ur((byte)export.Mode, ref hash);
            Ur((byte)export.Resource, ref hash);
            Ur(export.Progress, ref hash);
            Ur(export.MovedGrams, ref hash);
            Ur(export.EarnedCredits, ref hash);
            Ur(export.DestinationCore, ref hash);
            if (export.RunsUntil != 0)
            {
                Ur(-15, ref hash);
                Ur(export.RunsUntil, ref hash);
            }
            // A waiting route carries the unit that landed for it.
            if (export.Idle)
            {
                Ur(-14, ref hash);
                Ur(export.LandedUnit, ref hash);
            }
        }
        foreach (var player in _players.Values.OrderBy(p => p.Id))
        {
            Ur(player.LastVisitSimSeconds, ref hash);
            Ur(player.ReceivingCore, ref hash);
            Ur(player.HavenRecord.Cover, ref hash);
            Ur(player.HavenRecord.Tl1At, ref hash);
            Ur(player.HavenRecord.LeftAt, ref hash);
            Ur(player.HavenRecord.Credit, ref hash);
            Ur(player.HavenGate.LiveFrom, ref hash);
            Ur(player.HavenGate.ReopeningPlanned, ref hash);
            Ur(player.HavenGate.ReopenedAt, ref hash);
            // The exploded-structure record is hashed only where there is one.
            var armed = player.Exploded;
            if (armed is not null && armed.Count > 0)
            {
                Ur(-17, ref hash);
                Ur(armed.Count, ref hash);
                foreach (var a in armed)
                {
                    Ur(a.Id, ref hash);
                    Ur((byte)a.Kind, ref hash);
                    Ur(a.Anchor.ToIndex(Grid.N), ref hash);
                    Ur(a.Second, ref hash);
                }
            }
            if (player.ExplodedDropped != 0)
            {
                Ur(-16, ref hash);
                Ur(player.ExplodedDropped, ref hash);
            }
        }

        Ur(Units.Count, ref hash);
        for (int i = 0; i < Units.Count; i++)
        {
            Ur(Units.Id[i], ref hash);
            Ur(Units.Owner[i], ref hash);
            Ur(Units.Kind[i], ref hash);
            Ur(Units.CargoResource[i], ref hash);
            Ur(Units.CargoGrams[i], ref hash);
            Ur(Units.Damage[i], ref hash);
            Ur(Units.IdleSince[i], ref hash);
        }
        foreach (var held in RailMembers())
        {
            Ur(held.Id, ref hash);
            Ur(held.Owner, ref hash);
            Ur(held.Kind, ref hash);
            Ur(held.CargoResource, ref hash);
            Ur(held.CargoGrams, ref hash);
            Ur(held.Damage, ref hash);
        }
        var folded = (hash, 0);
        FoldReceipts(ShipDepartures, -22, ref folded);
        FoldReceipts(ShipArrivals, -23, ref folded);
        return folded.Item1;
    }

    /// <summary>Settlers an export route's vehicle needs while it runs;
    /// a waiting route needs none.</summary>
    public static int LanderRouteCrew(LanderRouteState r)
        => r.Idle ? 0 : UnitCatalog.Get(r.Kind).CrewSettlers;

    /// <summary>Seconds left on a timed run; zero for any other mode or a
    /// waiting route.</summary>
    public long RunsLeft(LanderRouteState r)
        => r.Mode != default || r.Idle ? 0 : Math.Max(0, r.RunsUntil - SimSeconds);

    /// <summary>The waiting export route whose landed unit this is, if any.</summary>
    public LanderRouteState? WaitingRouteOf(int unitId)
        => unitId <= 0 ? null : _state.LanderRoutes.FirstOrDefault(r => r.Idle && r.LandedUnit == unitId);

    private void EndWaitingRouteOf(int unitId)
    {
        // Ids of 0 or less never match a waiting route.
        if (unitId <= 0) return;
        _state.LanderRoutes.RemoveAll(r => r.Idle && r.LandedUnit == unitId);
    }

    private void LandWaiting(LanderRouteState r)
    {
        r.Idle = true;
        r.Progress = 0;
        // The route waits with a new vehicle spawned at its core, and its progress restarts from
        // zero.
        r.LandedUnit = SpawnVehicle(r.Owner, r.Kind, _structures[r.Core].Anchor);
    }

    /// <summary>
    /// Starts a timed export run again. A waiting route sends its landed
    /// vehicle off, which must be the owner's, free and near the core;
    /// a running one is extended. Returns the seconds the run has left.
    /// </summary>
    public (CommandResult, int) ResetExportRoute(int owner, int routeId)
    {
        var route = _state.LanderRoutes.FirstOrDefault(x => x.Id == routeId);
        if (route is null) return (CommandResult.UnknownStructure, 0);
        if (route.Owner != owner) return (CommandResult.NotOwner, 0);
        // Only the default mode is a timed run.
        if (route.Mode != default) return (CommandResult.InvalidArgument, 0);
        long until = SimSeconds + Rules.ExportSeconds;
        if (route.Idle)
        {
            int index = Units.IndexOf(route.LandedUnit);
            // A landed vehicle that is aboard a ship or damaged cannot be sent.
            if (index >= 0 && (Loaded(index) || Damaged(index))) return (CommandResult.InvalidArgument, 0);
            if (index < 0 || Units.Owner[index] != owner
                || !_structures.TryGetValue(route.Core, out var core)
                || Meters(Units.Position[index], Grid.CellCenter(core.Anchor)) > ChaseMeters)
                return (CommandResult.NoPath, 0);
            if (!System.Trades(route.Resource)) return (CommandResult.NotTraded, 0);
            // The vehicle leaves movement as it becomes the running route's vehicle.
            Movement.Remove(route.LandedUnit);
            route.Idle = false;
            route.LandedUnit = 0;
            route.Progress = 0;
            route.RunsUntil = until;
        }
        else route.RunsUntil = Math.Max(route.RunsUntil, until);
        // The seconds left are capped at int.MaxValue so a long run does not overflow the return
        // value.
        return (CommandResult.Ok, (int)Math.Min(int.MaxValue, route.RunsUntil - SimSeconds));
    }
}
