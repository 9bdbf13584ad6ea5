/*
 * Runs player ships on the planet surface: departure and arrival receipts, Board plans that wait
 * for a ship to come to rest, unloading cargo vehicles into parking structures, surface glides,
 * the radar-driven survey of cells, and starter-tutorial flags. Ships with a positive hull glide
 * on a seconds-based schedule fixed by a start direction and start second, while the others are
 * stepped each tick by elapsed time; both move at 20 per second in units of Grid.Radius.
 * SurfaceShipsVersion is bumped whenever a landing cell or flight changes. Marking a ship as
 * departing freezes its glide and makes it busy for moves, transfers and boarding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Grid;
using ManKind.Sim.Navigation;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;

namespace ManKind.Sim.Simulation;
public sealed partial class PlanetSimulation {
	/// <summary>
	/// Returns Ok at once when a receipt with the same id, owner and hull is already recorded, so a
	/// repeated seal changes nothing. Otherwise it zeroes the hull, lifts off, empties the cargo
	/// and records the receipt until AcknowledgeShipDeparture removes it.
	/// </summary>
	public CommandResult SealShipDeparture(int owner, int hull, string receipt) {
		if (ShipDepartures.Any(r => r.Id == receipt && r.Owner == owner && r.Hull == hull))
			return CommandResult.Ok;
		// The replay check comes first, so resending a sealed receipt after the ship has gone
		// still reports Ok instead of ShipNotLanded.
		if (string.IsNullOrWhiteSpace(receipt) || !HasShipHere(owner, hull)) return CommandResult.ShipNotLanded;
		PlayerState? player = GetPlayer(owner);
		player!.ShipHull = 0;
		// Once this is set, PersistentBoard treats this owner's Board plans as waiting plans.
		player.ShipMigrationKnown = true;
		LiftOff(owner);
		player.Cargo = new ShipCargo();
		(_state.ShipDepartures ??= new()).Add(new(receipt, owner, hull));
		return CommandResult.Ok;
	}
	public void AcknowledgeShipDeparture(string receipt) {
		_state.ShipDepartures?.RemoveAll(r => r.Id == receipt);
		// An emptied list is dropped back to null, and an unknown receipt changes nothing.
		if (_state.ShipDepartures?.Count == 0) _state.ShipDepartures = null;
	}
	public void AcknowledgeShipArrival(string receipt) {
		_state.ShipArrivals?.RemoveAll(r => r.Id == receipt);
		if (_state.ShipArrivals?.Count == 0) _state.ShipArrivals = null;
	}
	private bool PersistentBoard(UnitPlan plan) {
		return plan.Op == PlanOp.Board && GetPlayer(plan.Owner) is { ShipMigrationKnown: true };
	}
	private void StartPersistentBoardWait(UnitPlan plan) {
		// Only the first busy sighting stamps WaitSince; later calls keep the original start so
		// the timeout is not pushed back.
		if (plan.State == PlanState.ActPending && PersistentBoard(plan) &&
			GetPlayer(plan.Owner) is { ShipHull: > 0 } player && !ShipIdle(player))
			if (plan.WaitSince < 0) plan.WaitSince = SimSeconds;
	}
	/// <summary>
	/// Gives the seconds until a waiting Board plan next needs attention. It returns 1 when a plan
	/// must be handled now (ship gone, ship idle or wait not stamped); otherwise it returns the
	/// remaining wait, at least 1. For example, with a lapse of 300, WaitSince 100 and SimSeconds
	/// 250, the result is min(next, 150).
	/// </summary>
	private long PersistentBoardEventIn(long next) {
		foreach (UnitPlan plan in Planner.All) {
			if (plan.State != PlanState.ActPending || !PersistentBoard(plan)) continue;
			PlayerState player = GetPlayer(plan.Owner)!;
			if (player.ShipHull <= 0 || player.ShipLanded is null || ShipIdle(player) || plan.WaitSince < 0)
				return 1;
			next = Math.Min(next, Math.Max(1,
				OverCapLapseSeconds - (SimSeconds - plan.WaitSince)));
		}
		return next;
	}

	private bool ActPersistentBoards() {
		bool changed = false;
		// Iterates a copy, because plans are ended or changed inside the loop.
		foreach (UnitPlan plan in Planner.All.ToArray()) {
			if (plan.State != PlanState.ActPending || !PersistentBoard(plan)) continue;
			PlayerState player = GetPlayer(plan.Owner)!;
			if (player.ShipHull <= 0 || player.ShipLanded is null) {
				EndPlan(plan, PlanEnd.ShipGone); changed = true; continue;
			}
			if (!ShipIdle(player)) {
				if (plan.WaitSince < 0) {
					// A flying ship backdates the wait to its flight's start second; otherwise the
					// wait counts from one second ago, never below zero.
					plan.WaitSince = player.ShipFlight?.StartSecond ?? Math.Max(0, SimSeconds - 1);
					changed = true;
				} else if (SimSeconds - plan.WaitSince >= OverCapLapseSeconds) {
					EndPlan(plan, PlanEnd.ShipWait); changed = true;
				}
				continue;
			}
			// The ship is idle again, so the wait resets and a later busy spell starts a fresh
			// timeout.
			plan.WaitSince = -1;
			CellId goal = (CellId)player.ShipLanded;
			List<int> onMap = OnMap(plan);
			if (goal != plan.LegGoal && !AllInRange(plan, onMap)) {
				plan.State = PlanState.Running; plan.Next = plan.Points.Count;
				if (plan.OnRails) EnterRails(plan);
				else if (!IssueLeg(plan, goal, onMap) && Planner.Get(plan.Id) == plan) EndPlan(plan, PlanEnd.NoWay);
				MarkPlansChanged(plan.Owner);
			} else ActOnArrival(plan, PlansAttended);
			changed = true;
		}
		return changed;
	}
	public (CommandResult Result, int Count) TransferShipVehicles(
			int owner, int structureId, UnitKind? requestedKind = null) {
		// Returns the result with the number of vehicles docked. Checks run in order from player,
		// ship state, landing and structure to range, power, cargo, tech, size and slots, and the
		// first failure is returned with a count of 0.
		if (!_players.TryGetValue(owner, out PlayerState? player))
			return (CommandResult.UnknownPlayer, 0);
		if (!HasShipHold(player))
			return (CommandResult.ShipNotLanded, 0);
		// A hull-0 ship whose owner is away is busy, and so is any ship that is flying or
		// departing.
		if ((player.ShipHull == 0 && player.Away) || !ShipIdle(player))
			return (CommandResult.Busy, 0);
		if (player.ShipLanded is not { } landed)
			return (CommandResult.ShipNotLanded, 0);
		if (!_structures.TryGetValue(structureId, out StructureState? structure))
			return (CommandResult.UnknownStructure, 0);
		if (structure.Owner != owner) return (CommandResult.NotOwner, 0);
		if (!StructureCatalog.Parks(structure.Kind)) return (CommandResult.InvalidArgument, 0);
		// Distance is measured between the centres of the landing cell and the structure's anchor
		// cell.
		if (Meters(Grid.CellCenter(landed), Grid.CellCenter(structure.Anchor)) > ScoutCircleMeters)
			return (CommandResult.OutOfRange, 0);
		if (!ParkingRuns(structure))
			return (CommandResult.NotRunning, 0);
		// Cargo must hold between 1 and 4 vehicles, and every one must be buildable, even when
		// only one kind is requested.
		if (player.Cargo.Vehicles.Count is 0 or > 4 ||
				player.Cargo.Vehicles.Any(kind => !UnitCatalog.IsBuildable(kind)))
			return (CommandResult.InvalidArgument, 0);
		if (requestedKind is { } selectedKind) {
			if (!UnitCatalog.IsBuildable(selectedKind) || !player.Cargo.Vehicles.Contains(selectedKind))
				return (CommandResult.InvalidArgument, 0);
		}
		// A requested kind moves a single vehicle; with no request, every cargo vehicle is a
		// candidate.
		UnitKind[] selectedKinds = requestedKind is { } selected ? [selected] : player.Cargo.Vehicles.ToArray();
		List<UnitKind> eligible = selectedKinds.Where(kind => ZoneAllows(UnitCatalog.Get(kind).Tech)).ToList();
		if (eligible.Count == 0)
			return (CommandResult.TechLocked, 0);
		var parking = StructureCatalog.Get(structure.Kind);
		var compatible = eligible.Where(kind => UnitCatalog.Get(kind).Size <= parking.MaxVehicleSize).ToList();
		if (compatible.Count == 0)
			return (CommandResult.ClassTooLarge, 0);
		int occupied = structure.Docked?.Count ?? 0;
		// Docking is all or nothing. With 3 slots, 2 already docked and 2 compatible vehicles, 2 +
		// 2 > 3 gives HangarFull and nothing moves.
		if (occupied + compatible.Count > parking.ParkingSlots)
			return (CommandResult.HangarFull, 0);
		structure.Docked ??= [];
		foreach (UnitKind kind in compatible) structure.Docked.Add(new() { Kind = kind });
		if (requestedKind is { } selectedKind2) player.Cargo.Vehicles.Remove(selectedKind2);
		else player.Cargo.Vehicles.RemoveAll(kind => ZoneAllows(UnitCatalog.Get(kind).Tech) &&
			UnitCatalog.Get(kind).Size <= parking.MaxVehicleSize);
		PendingDockChanges.Add(structure.Id);
		return (CommandResult.Ok, compatible.Count);
	}
	/// <summary>
	/// Flood-fills across every cell held by the same occupant as the goal and collects the
	/// walkable cells touching that footprint, in breadth-first order. The list is empty for an
	/// invalid or unoccupied goal. Each cell is examined once, so a cell that is not walkable is
	/// never revisited.
	/// </summary>
	public List<CellId> CellsBeside(CellId goal) {
		var neighbours = new List<CellId>();
		if (!ValidShipCell(goal)) return neighbours;
		int body = Occupancy.OwnerOf(goal);
		if (body <= 0) return neighbours;
		var seen = new HashSet<CellId> { goal };
		var queue = new Queue<CellId>();
		queue.Enqueue(goal);
		// One four-cell buffer is reused for every dequeued cell.
		Span<CellId> buffer = stackalloc CellId[4];
		while (queue.Count > 0) {
			CellId cell = queue.Dequeue();
			Grid.Neighbors(cell, buffer);
			foreach (CellId next in buffer) {
				if (!seen.Add(next)) continue;
				if (Occupancy.OwnerOf(next) == body) queue.Enqueue(next);
				else if (Nav.IsWalkable(next)) neighbours.Add(next);
			}
		}
		return neighbours;
	}
	/// <summary>
	/// A free or invalid goal is its own only target; an occupied one yields the cells around its
	/// occupant.
	/// </summary>
	private IReadOnlyList<CellId> MoveGoals(CellId goal) => !ValidShipCell(goal) || Occupancy.IsFree(goal)
		? new[] { goal }
		: CellsBeside(goal);
	public bool IsShipDeparting(int owner) => _departingShips.Contains(owner);
	public void SetShipDeparting(int owner, bool departing) {
		PlayerState? player = GetPlayer(owner);
		if (player is null) return;
		// A ship with a positive hull that is gliding when it starts departing is set down on the
		// cell under its current direction.
		if (departing && player.ShipHull > 0 && player.ShipFlight is { } flight) {
			player.ShipLanded = Grid.CellOf(flight.Direction);
			player.ShipFlight = null;
			SurfaceShipsVersion++;
		}
		if (departing) _departingShips.Add(owner); else _departingShips.Remove(owner);
	}
	private bool ShipIdle(PlayerState player) => HasShipHold(player) &&
		player.ShipFlight is null && !IsShipDeparting(player.Id);
	public long SurfaceShipsVersion {get;private set;}
	private bool ValidShipCell(CellId cell) => (int)cell.Face < 6 && cell.I >= 0 && cell.J >= 0 && cell.I < Grid.N && cell.J < Grid.N;
	/// <summary>Where a hull stands or glides — its surface direction at this instant, else &lt;c&gt;null&lt;/c&gt;.</summary>
	public Vec3d? ShipPosition(int owner) {
		PlayerState? player = GetPlayer(owner);
		// A glide reports its current direction; a landed ship reports its cell centre; a ship not
		// landed or without a hold gives null.
		return player is { ShipLanded: CellId landed } && HasShipHold(player) ? player.ShipFlight?.Direction ?? Grid.CellCenter(landed) : null;
	}
	/// <summary>Lands a hull, or glides it from where it stands; a hull on the move re-aims at the new goal from its own bearing.</summary>
	public CommandResult MoveShip(int owner, CellId goal) {
		if (!_players.TryGetValue(owner, out PlayerState? player)) return CommandResult.UnknownPlayer;
		if (!HasShipHold(player)) return CommandResult.ShipNotLanded;
		if ((player.ShipHull == 0 && player.Away) || IsShipDeparting(owner)) return CommandResult.Busy;
		if (!ValidShipCell(goal)) return CommandResult.InvalidPlacement;
		// For a landed ship, an occupied goal is moved to the first cell beside its occupant. If
		// there is no such cell the goal stays as given and must still pass the walkable check.
		if (player.ShipLanded is not null && !Occupancy.IsFree(goal)) {
			List<CellId>? beside = CellsBeside(goal);
			if (beside is { Count: >=1 }) goal = beside[0];
		}
		if (!Nav.IsWalkable(goal)) return CommandResult.InvalidPlacement;
		// A ship with no landing cell is placed by LandShip rather than gliding.
		if (player.ShipLanded is null) return LandShip(owner, goal);
		Vec3d offset = ShipPosition(owner)!.Value;
		// An arrival snaps to the pad's exact coordinate so cell comparisons never miss a few bits.
		if ((offset - Grid.CellCenter(goal)).Length * Grid.Radius < 1e-3) {player.ShipLanded = goal;player.ShipFlight=null;}
		else {
			player.ShipFlight = new() { X = offset.X,Y = offset.Y,Z = offset.Z,Goal = goal}; // gliding from here to there
			// A new flight has no start second, so a positive-hull ship re-anchors its schedule
			// here at the current second and direction.
			StartPersistentSurfaceFlight(player);
		}
		SurfaceShipsVersion++;
		return CommandResult.Ok;
	}
	private void TickSurfaceShips(double dt) {
		// Handles only ships with a hull of zero or less whose owner is present; positive hulls
		// follow the seconds-based path.
		if (!double.IsFinite(dt) || dt <= 0) return;
		foreach (PlayerState player in _players.Values) {
			if (player.ShipHull > 0 || player.Away || !HasShipHold(player) ||
					IsShipDeparting(player.Id) || player.ShipFlight is not { } flight) continue;
			Vec3d target = Grid.CellCenter(flight.Goal);
			// The step angle is 20 * dt / Radius; with a radius of 1000 and dt of 0.5 that is 0.01
			// radians. Arrival is recognised only when Advance returns exactly the target.
			Vec3d arrived = SurfaceShipFlight.Advance(flight.Direction, target, 20.0 * dt / Grid.Radius);
			if (arrived == target) {
				player.ShipLanded = flight.Goal;
				player.ShipFlight = null;
				SurfaceShipsVersion++;
			} else {
				flight.X = arrived.X; flight.Y = arrived.Y; flight.Z = arrived.Z;
			}
		}
	}

	private void StartPersistentSurfaceFlight(PlayerState player) {
		if (player.ShipHull <= 0 || player.ShipFlight is not { } flight) return;
		// The start is reset when the start second is missing, negative or in the future, or when
		// the start direction is absent or invalid.
		if (!flight.StartSecond.HasValue || flight.StartSecond < 0 || flight.StartSecond > SimSeconds ||
				flight.Start is not { } start || !SurfaceShipFlight.ValidDirection(start)) {
			flight.StartSecond = SimSeconds;
			flight.Start = flight.Direction;
		}
	}
	private long SurfaceFlightArrival(SurfaceShipFlight flight) {
		Vec3d start = flight.Start ?? flight.Direction;
		// With an arc of 0.05 radians and a radius of 1000, 50 / 20 = 2.5 rounds up to 3 seconds.
		// A zero arc still takes 1 second.
		long seconds = Math.Max(1, (long)Math.Ceiling(
			Vec3d.AngleBetweenUnit(start, Grid.CellCenter(flight.Goal)) * Grid.Radius / 20.0));
		// Overflow of the arrival second throws instead of wrapping.
		return checked(flight.StartSecond!.Value + seconds);
	}
	private long SurfaceFlightEventIn(long next) {
		foreach (PlayerState player in _players.Values) {
			if (player.ShipHull <= 0 || player.ShipFlight is not { StartSecond: not null } flight ||
					IsShipDeparting(player.Id)) continue;
			// Each flight's wake-up is its remaining time, at least 1 second.
			next = Math.Min(next, Math.Max(1, SurfaceFlightArrival(flight) - SimSeconds));
		}
		return next;
	}
	private bool AdvancePersistentSurfaceShips() {
		bool changed = false;
		foreach (PlayerState player in _players.Values) {
			if (player.ShipHull <= 0 || player.ShipFlight is not { StartSecond: not null } flight ||
					flight.Start is not { } start || IsShipDeparting(player.Id)) continue;
			Vec3d target = Grid.CellCenter(flight.Goal);
			// Arrival is decided by the scheduled second, not by comparing positions.
			if (SimSeconds >= SurfaceFlightArrival(flight)) {
				player.ShipLanded = flight.Goal; player.ShipFlight = null;
				SurfaceShipsVersion++; changed = true;
				continue;
			}
			// The position is recomputed from the fixed start each time, so it depends only on
			// elapsed seconds and not on how often this runs.
			Vec3d arrived = SurfaceShipFlight.Advance(start, target,
				Math.Max(0, SimSeconds - flight.StartSecond!.Value) * 20.0 / Grid.Radius);
			flight.X = arrived.X; flight.Y = arrived.Y; flight.Z = arrived.Z;
		}
		return changed;
	}
	internal int SurveyValueCacheCount => _surveyValues.Count;
	public PlanetSurvey Survey(int owner) {
		// A cached survey is returned before the owner check, so the check applies only to first
		// creation.
		if (_surveys.TryGetValue(owner, out PlanetSurvey? survey)) return survey;
		if (owner <= 0) throw new ArgumentOutOfRangeException(nameof(owner));
		// SingleOrDefault throws if two stored states share an owner.
		PlanetSurveyState? state = _state.Surveys.SingleOrDefault(s => s.Owner == owner);
		if (state is null) {state = new PlanetSurveyState { Owner = owner };
			_state.Surveys.Add(state);
		}
		survey = new(Grid, state, Terrain.ResourceLayoutId);
		_surveys.Add(owner, survey);
		return survey;
	}
	/// <summary>
	/// An empty cell list is never reported as surveyed.
	/// </summary>
	public bool IsSurveyed(int owner, IReadOnlyList<CellId> cells) => cells.Count > 0 && cells.All(Survey(owner).Contains);
	public IReadOnlyList<byte> SurveyIncidences(int owner, CellId cell) {
		// The cache is keyed by cell alone, so this per-owner check is what keeps one owner from
		// reading values cached for another. Resource types missing from the definition read as 0.
		if (!Survey(owner).Contains(cell)) throw new InvalidOperationException("The owner has not surveyed this cell.");
		int index = cell.ToIndex(Grid.N);
		if (!_surveyValues.TryGetValue(index, out IReadOnlyList<byte>? values)) {
			byte[] buffer = new byte[ResourceTypes.Count];
			Terrain.CopyIncidences(cell, buffer);
			for (int type = 0; type < buffer.Length; type++)
				if (!Definition.Resources.ContainsKey((ResourceType)type)) buffer[type] = 0;
			values = Array.AsReadOnly(buffer);
			// When full, the cache drops the oldest inserted cell first.
			if (_surveyValues.Count >= SurveyValueCacheCapacity) _surveyValues.Remove(_surveyValueOrder.Dequeue());
			_surveyValues.Add(index, values);
			_surveyValueOrder.Enqueue(index);
		}
		return values;
	}
	internal IEnumerable<RadarSource> ForEachRadar(Func<PlayerState, bool> include, PowerState? power = null) {
		// Players and then structures are visited in id order, so radar order is the same on every
		// run.
		foreach (PlayerState player in _players.Values.OrderBy(p => p.Id)) {
			if (!include(player)) continue;
			// A landed ship sees around its landing cell.
			if (player.ShipHull > 0 && player.ShipLanded is { } landed)
				yield return new(player.Id, RadarSource.Ship, player.ShipHull, Grid.CellCenter(landed), StructureCatalog.ShipRadarMeters);
			var scout = UnitCatalog.Get(UnitKind.RoverScout);
			for (int i = 0; i < Units.Count; i++)
				if (Units.Owner[i] == player.Id && Units.Kind[i] == (byte)UnitKind.RoverScout && Units.Damage[i] < scout.Hp)
					yield return new(player.Id, RadarSource.Unit, Units.Id[i], Units.Position[i], scout.RadarMeters);
			// A radar structure counts once built, not a husk, and - when power is given - running.
			foreach (StructureState structure in _structures.Values.OrderBy(s => s.Id))
				if (structure.Owner == player.Id && structure.BuildRemaining == 0 && !IsHusk(structure) &&
						(power is null || StructureCatalog.IsCore(structure.Kind) || power.Running.Contains(structure.Id)) &&
						StructureCatalog.Get(structure.Kind).RadarMeters is > 0 and var range)
					yield return new(player.Id, RadarSource.Structure, structure.Id, Grid.CellCenter(structure.Anchor), range);
		}
	}

	/// <summary>Keeps a survey source for a live radar; a fresh sweep starts when it stands somewhere its last one did not cover.</summary>
	private void Observe(RadarSource radar) {
		var key = (radar.Owner, radar.Kind, radar.Id);
		if (!_surveySources.TryGetValue(key, out SurveySource? source))
			_surveySources[key] = source = new SurveySource { Owner = radar.Owner, Center = radar.Center, Range = radar.Range };
		// A radar that moves mid-sweep keeps sweeping its old centre. A new sweep starts only when
		// the radar is idle and stands away from its last completed centre.
		if (source.Work is null && source.CompletedCenter != radar.Center) {
			source.Center = source.CapturedCenter = radar.Center;
			source.Range = radar.Range;
			source.Work = new SphericalSurvey(Grid, radar.Center, radar.Range);
		}
	}

	/// <summary>Claims this step's bounded share of survey work and retains the remainder in a
	/// deterministic round-robin queue.</summary>
	public int StepSurveys(int candidateBudget = 4096) {
		if (candidateBudget <= 0) throw new ArgumentOutOfRangeException(nameof(candidateBudget));
		var active = new HashSet<(int Owner, byte Kind, int Id)>();
		foreach (RadarSource radar in ForEachRadar(player => !player.Away)) {
			active.Add((radar.Owner, (byte)radar.Kind, radar.Id));
			Observe(radar);
		}
		foreach ((int owner, byte kind, int id) in _surveySources.Keys.Where(key => !active.Contains(key)).ToArray())
			_surveySources.Remove((owner, kind, id));
		SurveySource[] sources = _surveySources
			.OrderBy(p => p.Key.Item1).ThenBy(p => p.Key.Item2).ThenBy(p => p.Key.Item3)
			.Select(p => p.Value)
			.Where(s => s.Work is not null)
			.ToArray();
		if (sources.Length == 0) return 0;
		int visited = 0;
		int emptyTurns = 0;
		// The source count can shrink between calls, so the saved cursor is wrapped into range.
		_surveyCursor %= sources.Length;
		// The loop stops when the budget is spent, or after a full pass in which every source had
		// no work.
		while (visited < candidateBudget && emptyTurns < sources.Length) {
			SurveySource source = sources[_surveyCursor];
			_surveyCursor = (_surveyCursor + 1) % sources.Length;
			SphericalSurvey? work = source.Work;
			if (work is null) { emptyTurns++; continue; }
			emptyTurns = 0;
			int window = Math.Min(64, candidateBudget - visited);
			for (int i = 0; i < window; i++) {
				if (!work.Visit(out CellId cell, out bool affected)) break;
				visited++;
				if (affected) Survey(source.Owner).Discover(cell);
			}
			if (work.IsComplete) {
				// The completed centre is the one captured when the sweep began, not the radar's
				// current position.
				source.CompletedCenter = source.CapturedCenter;
				source.Work = null;
			}
		}
		return visited;
	}
	private void MarkStarterTutorial(int owner, StarterTutorialAchievement achievement) {
		// Flags are set only on a haven for players with an introduction, and OR-ing makes repeats
		// harmless.
		if (!IsHaven || GetPlayer(owner) is not { TutorialIntroduction:
			not StarterIntroduction.None } player) return;
		player.TutorialAchievements |= achievement;
	}
	private void TutorialStructureFinished(StructureState structure) {
		// One structure can set more than one flag.
		if (StructureCatalog.IsCore(structure.Kind))
			MarkStarterTutorial(structure.Owner, StarterTutorialAchievement.CoreBuilt);
		if (structure.Kind == StructureKind.ResearchLab)
			MarkStarterTutorial(structure.Owner, StarterTutorialAchievement.LabBuilt);
		if (StructureCatalog.IsFactory(structure.Kind))
			MarkStarterTutorial(structure.Owner, StarterTutorialAchievement.WorkshopBuilt);
	}
}
