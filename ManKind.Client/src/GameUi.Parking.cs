/*
 * Builds the Godot controls that list mines and parking areas, and supplies helpers for the
 * cargo-route part of the logistics panel. Each builder reads the player's view and the known
 * structures, adds text, pickers and buttons to a box, and sends clicks as commands on the client.
 * Text and button states that must track later views are given as closures, and buttons go into
 * _liveButtons with their text and blocked checks. Resource choices per parking slot and per route
 * vehicle are kept in _parkedResources and _routeResources, so a rebuilt panel keeps them.
 * OpenLogistics records a route vehicle and switches to the Colony tab, and FocusLogistics later
 * scrolls to that vehicle's control.
 */
using Godot;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManKind.Client {

/// <summary>The player interface, built on Godot Control nodes under one CanvasLayer, with a tab bar, lists,
/// buttons and live text.</summary>
public partial class GameUi : CanvasLayer {
	/// <summary>Lists each mine's resource, yield rating and rate, and offers a button for every resource
	/// the survey of its footprint finds.</summary>
	void BuildExtraction(VBoxContainer box, int? selectedId = null) {
		// With no selectedId every extractor is listed, otherwise only the one with that id; if
		// none match, nothing is added, not even the heading.
		PlayerView.ExtractorView[] extractions = _client.View.Extractors.Where(e => !selectedId.HasValue || e.Id == selectedId).ToArray();
		if (extractions.Length == 0) return;
		Heading(box, selectedId.HasValue ? "Extraction" : "Extractors");
		foreach (PlayerView.ExtractorView extraction in extractions) {
			// A mine is skipped when its structure record is unknown or no terrain is loaded,
			// because both the footprint and the rate need them.
			if (_client.Structures.GetValueOrDefault(extraction.Id) is not { } seen || Terrain is null) continue;
			int id = extraction.Id;
			// The closure finds the extractor by id in the latest view each time, so resource and
			// yield rating stay current, while seen.Kind is the value captured at build time.
			Live(box, () => {
				if (_client.View.Extractors.FirstOrDefault(m => m.Id == id) is not { } mine) return "Waiting for mine status";
				// With no resource the rate is 0. The rate is read as grams per second: 1000 shows
				// as 1 kg/s and, times 0.0036, as 3.6 t/h (3600 s over a million grams per tonne).
				long rate = mine.Resource is { } resource ? MiningFootprint.Rate(seen.Kind, resource, mine.Incidence) : 0;
				return $"#{id} · {mine.Resource?.ToString() ?? "nothing"} · {mine.Incidence}% yield rating\n{rate / 1000d:0.###} kg/s · {rate * 0.0036:0.###} t/h when operating";
			});
			HFlowContainer flow = new();
			box.AddChild(flow);
			// The mine's cells come from its anchor, the catalog footprint and its rotation, and
			// both survey paths below use this list.
			List<CellId> footprint = PlacementValidator.FootprintCells(Terrain.Grid, seen.Anchor, StructureCatalog.Get(seen.Kind).Footprint, seen.Rotation);
			// When ResourceKnowledge exists the survey goes through what the player knows; without
			// it the terrain is surveyed directly.
			IReadOnlyList<MiningFootprint.Yield> survey = ResourceKnowledge is { } knowledge
				? knowledge.Survey(footprint, seen.Kind)
				: MiningFootprint.Survey(Terrain, footprint, seen.Kind);
			if (ResourceKnowledge is { } partial && !partial.IsSurveyed(footprint)) Text(box, "Survey the whole mine footprint to see its available resources.", 0.65f);
			foreach (MiningFootprint.Yield choice in survey) {
				ResourceType resource = choice.Resource;
				Btn(flow, $"Mine {resource}", () => {
					// These checks run at click time: a panel built for one selected structure
					// ignores clicks once the selection has moved, and the mine must still exist
					// and belong to this player.
					if (selectedId is { } selected && SelectedStructureId != selected) return;
					if (!_client.Structures.TryGetValue(id, out RemoteStructure current) || current.Owner != PlayerId) return;
					Act($"extractor #{id} now mines {resource}", () => _client.SetExtraction(id, resource));
				}, extraction.Resource != resource);
			}
		}
	}

	/// <summary>
	/// Lists every parking area, or only the selected one, with its stock, buttons for docking,
	/// transfers, repair and receiving shipments, and undock, unload and load controls for each
	/// slot.
	/// </summary>
	void BuildParking(VBoxContainer box, int? selectedId = null) {
		PlayerView view = _client.View;
		PlayerView.ParkingView[] areas = view.Parking.Where(p => !selectedId.HasValue || p.Id == selectedId).ToArray();
		if (areas.Length == 0) return;
		Heading(box, "Parking");
		SpinBox parkedQuantity = null;
		// The tonne spinner appears only if some parked vehicle carries cargo. Its upper limit is
		// the largest capacity among all slots divided by T; for capacities of 0 and 20 t it is
		// 20.
		if (areas.Any(p => p.Slots.Any(d => UnitCatalog.CargoCapacity(d.Kind) > 0))) {
			long parkedCapacity = areas.SelectMany(p => p.Slots).Max(d => UnitCatalog.CargoCapacity(d.Kind));
			parkedQuantity = TonneQuantity(box, "ParkedCargoQuantity", _parkedCargoTonnes, parkedCapacity / T, value => _parkedCargoTonnes = value);
		}
		Text(box, selectedId.HasValue
			? "Transfer vehicles from the stationary ship within 120 m into these parking slots. Undock rolls a parked vehicle onto the surface. Dock nearby ground vehicles to store, transfer cargo or repair."
			: $"An Outpost Core parks {StructureCatalog.Get(StructureKind.OutpostCore).ParkingSlots} small vehicles; a Command Core {StructureCatalog.Get(StructureKind.CommandCore).ParkingSlots} and a Vehicle Bay {StructureCatalog.Get(StructureKind.VehicleBay).ParkingSlots}, Landers too. " +
			  "A factory whose pad is full parks what it builds in the colony's Bays, then its core (a Lander never in an Outpost Core).", selectedId.HasValue ? 0.65f : 0.6f);
		foreach (PlayerView.ParkingView area in areas) {
			int id = area.Id;
			if (_client.Structures.GetValueOrDefault(id) is not { } seen) continue; // no status, no totals
			StructureSpec spec = StructureCatalog.Get(seen.Kind);
			// A core holds its own stock; any other structure draws on the core named by
			// StockLink. Storage text, unloading and loading all use this pool.
			int pool = StructureCatalog.IsCore(seen.Kind) ? id : seen.StockLink;
			Text(box, $"{StructureName(seen.Kind)} #{id} · {area.Slots.Count}/{spec.ParkingSlots} parked" +
				(view.ReceivingCore == id ? " · receives shipments" : ""), 0.85f);
			Live(box, () => // own stock read live from the latest view, not a snapshot
				_client.View.Cores.FirstOrDefault(c => c.Id == pool) is { } stock ? StorageSummary(stock) : "");
			HFlowContainer flow = new();
			box.AddChild(flow);
			Btn(flow, "Dock vehicles within 30 m", () => DockNear(id), area.Slots.Count < spec.ParkingSlots);
			if (view.Cargo.Vehicles.Count > 0)
				ShipVehicleTransferButton(flow, id, $"ParkingTransferVehicles{id}", () => !selectedId.HasValue || SelectedStructureId == selectedId);
			// The repair cost adds each vehicle's cost from its kind and unpaid amount, and the
			// button appears only when the total is positive.
			long cost = area.Slots.Sum(d => Repair.VehicleCost(d.Kind, d.Unpaid));
			if (cost > 0) Btn(flow, $"Repair ({cost:N0} cr)", () => _client.RepairDocked(id));
			if (StructureCatalog.IsCore(seen.Kind) && view.ReceivingCore != id)
				Btn(flow, "Receive shipments here", () => _client.SetReceivingCore(id));
			for (int slotIndex = 0; slotIndex < area.Slots.Count; slotIndex++) {
				// The slot index is copied, because a for-loop variable is shared by every closure
				// made in the loop.
				int slot = slotIndex;
				PlayerView.DockedView d = area.Slots[slotIndex];
				long capacity = UnitCatalog.CargoCapacity(d.Kind);
				// Vehicles that cannot carry cargo get no cargo text; others show the load against
				// capacity, or that they are empty.
				string cargo = capacity == 0 ? ""
					: d.Grams > 0 ? $" · {Tons(d.Grams)} {d.Resource} of {Tons(capacity)}"
					: " · empty, carries " + Tons(capacity);
				Live(box, () => $"{UnitCatalog.Get(d.Kind).Name} in slot {slot + 1}, {Math.Max(0, UnitCatalog.Get(d.Kind).Hp - d.Damage)} / {UnitCatalog.Get(d.Kind).Hp} HP{cargo}");
				HFlowContainer transfers = new();
				box.AddChild(transfers);
				Btn(transfers, "Undock", () => _client.UndockUnit(id, slot));
				if (d.Grams > 0) {
					string ParkingUnloadText() => $"Unload {Tons(d.Grams)} {d.Resource}";
					// Unloading is blocked when the pool core is missing from the latest view or
					// has no free grams. The text and check go into _liveButtons so they can be
					// evaluated again later.
					bool ParkingUnloadBlocked() => _client.View.Cores.FirstOrDefault(c => c.Id == pool) is not { } stock || stock.FreeGrams <= 0;
					Button button = Btn(transfers, ParkingUnloadText(), () => _client.UnloadDocked(id, slot), !ParkingUnloadBlocked());
					button.Name = $"ParkedUnload{id}_{slot}";
					_liveButtons.Add((button, ParkingUnloadText, ParkingUnloadBlocked));
				}
				// Loading is offered only to a cargo carrier that is not full.
				if (capacity != 0 && d.Grams < capacity) {
					PlayerView.CoreView core = view.Cores.FirstOrDefault(c => c.Id == pool);
					if (core is not null) {
						// A vehicle already holding a resource can load only that one; an empty
						// one can take any stock of at least T grams (1 t), sorted by Res.
						ResourceType[] resources = d.Resource is { } loadedResource ? [loadedResource]
							: [.. Enumerable.Range(0, core.StockGrams.Length).Where(r => core.StockGrams[r] >= T)
								.Select(r => (ResourceType)r).OrderBy(Res)];
						if (resources.Length == 0) Text(box, "No resource with at least 1 t available to load.", 0.6f);
						else {
							var key = (id, slot);
							// The choice is kept per area and slot across rebuilds, and falls back
							// to the first option when the stored one is no longer offered.
							ResourceType chosen = _parkedResources.GetValueOrDefault(key, resources[0]);
							if (!resources.Contains(chosen)) chosen = resources[0];
							_parkedResources[key] = chosen;
							// load is declared before the picker so the picker's callback can
							// rename the button. Because chosen is captured, a new pick also
							// changes what the click loads and the live text.
							Button load = null;
							string ParkingLoadText() => $"Load {chosen}";
							bool ParkingLoadBlocked() => Qty(parkedQuantity) <= 0;
							ResourcePicker(box, $"ParkedResource{id}_{slot}", resources, chosen, selected => {
								chosen = selected;
								_parkedResources[key] = selected;
								if (load is { } button) button.Name = $"ParkedLoad{id}_{slot}_{selected}";
							}).Disabled = resources.Length == 1;
							// The amount is read from the spinner at click time, and the button is
							// blocked while there is no spinner or it is at zero.
							load = Btn(box, ParkingLoadText(), () => _client.LoadDocked(id, slot, chosen, Qty(parkedQuantity)), !ParkingLoadBlocked());
							load.Name = $"ParkedLoad{id}_{slot}_{chosen}";
							_liveButtons.Add((load, ParkingLoadText, ParkingLoadBlocked));
						}
					}
				}
			}
		}
	}

	string StorageSummary(PlayerView.CoreView core) {
		string stored = $"storage {Tons(core.StockGrams.Sum())} / {Tons(core.CapacityGrams)} · {Tons(core.ReservedGrams)} held · {Tons(core.FreeGrams)} usable";
		long foodGap = FoodGapOf(core);
		// The Food note never exceeds usable space: with 5 t free and a food gap of 8 t it names 5
		// t.
		return stored + (foodGap > 0 ? " (" + Tons(Math.Min(foodGap, core.FreeGrams)) + " of it for Food only)" : "");
	}

	(PlayerView.CoreView core, double metres)? NearestRouteCore(int unitId) {
		// Returns null when there is no terrain, or the unit is unknown or not the player's.
		if (Terrain is null || !_client.Units.TryGetValue(unitId, out RemoteUnit unit) || unit.Owner != PlayerId) return null;
		Vec3d position = _client.PositionOf(unit);
		// Only finished cores owned by the player count. Distance is the cell centre minus the
		// unit position, scaled by the grid radius; ties go to the lower id. An empty list yields
		// a default tuple whose core is null, which turns into null below.
		var nearest = _client.View.Cores
			.Where(c => _client.Structures.TryGetValue(c.Id, out RemoteStructure s) && s.Owner == PlayerId && s.Finished && StructureCatalog.IsCore(s.Kind))
			.Select(c => (core: c, metres: (Terrain.Grid.CellCenter(_client.Structures[c.Id].Anchor) - position).Length * Terrain.Grid.Radius))
			.OrderBy(x => x.metres).ThenBy(x => x.core.Id).FirstOrDefault();
		return nearest.core is null ? null : nearest;
	}

	/// <summary>
	/// True only on the surface with a view, for an owned lander or ground hauler (as asked for)
	/// that is not refused and lies within 60 m of a core; that core becomes the source.
	/// </summary>
	bool RouteSource(int unitId, bool lander, out PlayerView.CoreView source) {
		source = null;
		if (InSpace || Terrain is null || !_client.HasView ||
			!_client.Units.TryGetValue(unitId, out RemoteUnit unit) || unit.Owner != PlayerId ||
			(lander ? !UnitCatalog.IsLander(unit.Kind) : unit.Kind != UnitKind.GroundHauler) || Refused(unitId) is not null) return false;
		var nearest = NearestRouteCore(unitId);
		// The pattern also rejects null, so a vehicle with no core is no source.
		if (nearest is not { metres: <= 60d }) return false;
		source = nearest.Value.core;
		return true;
	}

	/// <summary>
	/// A destination must differ from the source, appear in the view's cores, and be a finished
	/// core owned by the player.
	/// </summary>
	bool RouteDestinationCore(int id, int source) => id != source && _client.View.Cores.Any(c => c.Id == id) &&
		_client.Structures.TryGetValue(id, out RemoteStructure structure) && structure.Owner == PlayerId &&
		structure.Finished && StructureCatalog.IsCore(structure.Kind);

	/// <summary>
	/// Joins the route vehicle ids, each owned hauler or lander with its nearest core and whether
	/// it is within 60 m, and each core's capacity, reserve and per-resource at-least-1-t flags.
	/// Ordering by id makes equal state give an equal string.
	/// </summary>
	string LogisticsSignature() => $"{_routeHaulerId}:{_routeLanderId}|" +
		string.Join(";", _client.Units.Values.Where(u => u.Owner == PlayerId && (u.Kind == UnitKind.GroundHauler || UnitCatalog.IsLander(u.Kind))).OrderBy(u => u.Id)
			.Select(u => NearestRouteCore(u.Id) is not { } n ? $"{u.Id}:{u.Kind}:none" : $"{u.Id}:{u.Kind}:{n.core.Id}:{n.metres <= 60d}")) + "|" +
		string.Join(";", _client.View.Cores.OrderBy(c => c.Id).Select(c => $"{c.Id}:{c.CapacityGrams}:{c.ReservedGrams}:{string.Join(',', c.StockGrams.Select(g => g >= T))}"));

	/// <summary>
	/// Each item's id is the resource's byte value. Selection events map the index back through the
	/// captured list, so the list must not change while the picker lives.
	/// </summary>
	static OptionButton ResourcePicker(Control box, string name, IReadOnlyList<ResourceType> resources, ResourceType selected, Action<ResourceType> changed) {
		OptionButton picker = new() { Name = name, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		for (int i = 0; i < resources.Count; i++) { picker.AddItem(Res(resources[i]), (byte)resources[i]); if (resources[i] == selected) picker.Select(i); }
		picker.ItemSelected += index => changed(resources[(int)index]);
		box.AddChild(picker);
		return picker;
	}

	/// <summary>
	/// Item ids are unit ids; when selected is not in the list, nothing is preselected here.
	/// </summary>
	static OptionButton VehiclePicker(Control box, string name, IReadOnlyList<RemoteUnit> vehicles, int selected, Action<int> changed) {
		Text(box, $"Choose vehicle · {vehicles.Count} available", 0.65f);
		OptionButton picker = new() { Name = name, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		for (int i = 0; i < vehicles.Count; i++) {
			RemoteUnit vehicle = vehicles[i];
			picker.AddItem($"{UnitCatalog.Get(vehicle.Kind).Name} #{vehicle.Id}", vehicle.Id);
			if (vehicle.Id == selected) picker.Select(i);
		}
		picker.ItemSelected += index => changed(vehicles[(int)index].Id);
		box.AddChild(picker);
		return picker;
	}

	void RefreshLogisticsPanel() {
		// Clears the stored Colony signature and resets _refresh; OpenLogistics calls this before
		// it switches to the Colony tab.
		_signatures.Remove("Colony");
		_refresh = 0;
	}

	void OpenLogistics(int unitId) {
		// Unowned units and kinds other than ground haulers and landers return here without
		// changing any state.
		if (!_client.Units.TryGetValue(unitId, out RemoteUnit unit) || unit.Owner != PlayerId) return;
		if (unit.Kind == UnitKind.GroundHauler) _routeHaulerId = unitId;
		else if (UnitCatalog.IsLander(unit.Kind)) _routeLanderId = unitId;
		else return;
		_logisticsFocusUnit = unitId;
		RefreshLogisticsPanel();
		SelectTab("Colony", false);
	}

	async void FocusLogistics(Control control, int unitId) {
		// Runs only for the unit OpenLogistics asked to focus, and clears the request so it runs
		// once.
		if (_logisticsFocusUnit != unitId) return;
		_logisticsFocusUnit = 0;
		SceneTree tree = GetTree();
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		// After two process frames the control may have been freed or the tab changed, so all of
		// this is checked again before scrolling.
		if (GodotObject.IsInstanceValid(control) && !control.IsQueuedForDeletion() && CurrentTab == "Colony" && control.IsVisibleInTree() &&
			_tabs.GetTabControl(_tabs.CurrentTab) is ScrollContainer logistics) logistics.EnsureControlVisible(control);
	}

	/// <summary>
	/// Messages in order of priority: a refusal, then no core, then too far away (the same 60 m as
	/// RouteSource), then the source core's storage.
	/// </summary>
	void RouteSourceLine(VBoxContainer box, int unitId) => Live(box, () => Refused(unitId) is { } refused ? $"Vehicle #{unitId}: {refused}." :
		NearestRouteCore(unitId) is not { core: var core, metres: var metres } next ? "No finished core available for this vehicle."
		: metres > 60 ? $"Drive vehicle #{unitId} within 60 m of a finished core ({metres:0} m away)."
		: $"Source: core #{core.Id} · {metres:0} m away · {StorageSummary(core)}");

	ResourceType? RouteResourcePicker(VBoxContainer box, int unitId, PlayerView.CoreView source, string name) {
		// Only resources with at least 1 t in the source are offered. With none, or no source, a
		// hint is shown and null is returned; otherwise the pick is remembered per unit.
		ResourceType[] resources = source is null ? [] : [.. Enumerable.Range(0, source.StockGrams.Length)
			.Where(r => source.StockGrams[r] >= T).Select(r => (ResourceType)r).OrderBy(Res)];
		if (resources.Length == 0) { Text(box, "Stock the source core with at least 1 t to configure a cargo route.", 0.65f); return null; }
		ResourceType selected = _routeResources.GetValueOrDefault(unitId, resources[0]);
		if (!resources.Contains(selected)) selected = resources[0];
		_routeResources[unitId] = selected;
		Text(box, "Cargo resource", 0.65f);
		ResourcePicker(box, name, resources, selected, value => _routeResources[unitId] = value);
		return selected;
	}
	/// <summary>The grams a tonne spinner asks for; nothing without a spinner.</summary>
	static long Qty(SpinBox box) => box is null ? 0 : (long)box.Value * T;
}
}
