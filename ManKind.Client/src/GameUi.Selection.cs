/*
 * Keeps the surface selection panel in step with the client's state and builds the building
 * management page. RefreshSelection runs every frame: it prunes units that died or changed owner,
 * structures that vanished and a ship that left, then rewrites title, status and hint. It rebuilds
 * the order buttons only when a signature of the selection changes. In space it hands the work to
 * the space selection instead. SelectionDetailSignature and BuildSelectionDetails back the
 * Selection page that _Process rebuilds, and the properties and events below connect the panel to
 * the rest of the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;
using ManKind.Net;

namespace ManKind.Client;

/// <summary>
/// The surface selection overlay and the building management details. Every
/// live value polls the shared client state while the game runs.
/// </summary>
public partial class GameUi : CanvasLayer
{
	void RefreshSelection()
	{
		if (_selectionPanel == null)
			return;
		// The workforce line is hidden by default and shown again only for a selected building of
		// one's own.
		_selectionWorkforce.Visible = false;
		if (InSpace)
		{
			RefreshSpaceSelection();
			return;
		}
		_selectionPanel.Visible = true;
		// A death leaves the selection: never select what is no longer there.
		_selectedUnits.RemoveWhere(id => !_client.Units.TryGetValue(id, out var u) || u.Owner != PlayerId);
		if (SelectedStructureId is int dyingId && !_client.Structures.ContainsKey(dyingId))
			SelectedStructureId = null;
		// The plumbline lifts off, or settles, without selecting anything: the panel
		// must stop offering construction to a ship that left.
		if (ShipSelected && !_client.View.ShipLanded.HasValue && !_client.View.ShipMoving)
			ShipSelected = false;
		var building = SelectedStructureId is int structureId ? _client.Structures.GetValueOrDefault(structureId) : null;
		var mine = building?.Owner == PlayerId;
		// The order buttons are rebuilt only when this signature changes, so a
		// pressed button is not replaced before its press is delivered. The
		// signature covers the ship's vehicle stock, of which the panel shows
		// (and orders from) a prefix.
		var routePoints = SelectedRoutePoints();
		// A lander route is looked up only for a single selected unit.
		var selectedLander = _selectedUnits.Count == 1 ? WaitingRouteOf(_selectedUnits.First()) : null;
		// Whether the route can be reset is part of the key, so the Reset button's enabled state
		// follows it.
		var orderSignature = $"{string.Join(',', _selectedUnits.OrderBy(x => x))}|{building?.Id}|{building?.Kind}|{mine}|{ShipSelected}|{CanBuildFromSelection}|{ShipOrbitTransition}|{ShipVehiclesSignature()}|{routePoints >= 2}|{selectedLander?.Id}:{selectedLander != null && ResetRefusal(selectedLander) == null}";

		if (building != null)
		{
			var species = StructureCatalog.Get(building.Kind);
			_selectionTitle.Text = $"{species.Name.ToUpperInvariant()} / #{building.Id}";
			if (!mine)
			{
				// A foreign building shows its owner number and a caption but no hit points.
				_selectionStatus.Text = $"Pilot {building.Owner} · {BuildingSelectionStatus.Of(building, PlayerId, 0).Caption}";
			}
			else
			{
				var health = _client.View.Damage.GetValueOrDefault(building.Id);
				var damage = health?.Damage ?? 0;
				var structureStatus = _client.View.Statuses.GetValueOrDefault(building.Id);
				var construction = _client.ConstructionOf(building.Id);
				// Finished husks show their countdown and finished buildings their summary. An
				// unfinished one with no construction record reads "Under construction"; otherwise
				// a fraction of 0.4 with 3 builders reads "Construction 40% · 3 builders".
				var state = building.Finished
					? health is { IsHusk: true }
						? $"Husk: explodes in {HuskLook.Countdown(health.HuskLeft)}{(health.HuskRepair ? " · bought back" : "")}"
						: BuildingSelectionStatus.Of(building, PlayerId, structureStatus, _client.View.Settlers).Summary
					: construction == null
						? "Under construction"
						: $"Construction {construction.Value.Fraction * 100:0}% · {construction.Value.Builders} builders";
				// Remaining HP is clamped at zero when damage exceeds the species' maximum.
				_selectionStatus.Text = $"{Math.Max(0, species.Hp - damage):N0} / {species.Hp:N0} HP · {state}";
				_selectionWorkforce.Visible = true;
				_selectionWorkforce.Text = StructureWorkforceSummary(building);
			}
			_selectionHint.Text = mine
				? "Manage this building's operations, cargo and connections."
				: "Select one of your own buildings to issue orders.";
		}
		else if (ShipSelected && _selectedUnits.Count > 0)
		{
			// The count adds one for the Plumbline itself.
			_selectionTitle.Text = $"{_selectedUnits.Count + 1} UNITS SELECTED";
			var shipCondition = ShipOrbitTransition ? "ship transferring to orbit"
				: _client.View.ShipMoving ? "ship flying" : "ship hovering";
			_selectionStatus.Text = $"Plumbline + {_selectedUnits.Count} ground unit{(_selectedUnits.Count == 1 ? "" : "s")} · {shipCondition}"
				+ (CanBuildFromSelection ? "\nConstruction orders available" : "");
			_selectionHint.Text = "Right-click: the order the cursor names (move, dock, board) · Ctrl + right-click: move there · Shift + right-click: a waypoint (vehicles only) · Shift-drag adds.";
		}
		else if (ShipSelected)
		{
			_selectionTitle.Text = "PLUMBLINE / CONSTRUCTION SHIP";
			var activity = ShipOrbitTransition ? "Orbit transfer · construction and cargo paused"
				: (_client.View.ShipMoving ? "Flying · 20 m/s" : "Hovering") + " · surveying within 200 m · construction within 150 m";
			// Hold grams are divided by 1,000,000 and shown with one decimal against 200.
			_selectionStatus.Text = activity
				+ $"\nHold {_client.View.Cargo.TotalGrams / 1_000_000.0:0.#} / 200 t"
				+ $" · {_client.View.Cargo.Vehicles.Count} vehicle{(_client.View.Cargo.Vehicles.Count == 1 ? "" : "s")} aboard";
			_selectionHint.Text = ShipOrbitTransition
				? "The ship is leaving the surface. Camera navigation remains available."
				: "Right-click to fly, or a garage to unload · Ctrl + right-click: fly there · Survey and Build while hovering.";
		}
		else if (_selectedUnits.Count > 0)
		{
			_selectionTitle.Text = _selectedUnits.Count == 1
				? $"{UnitCatalog.Get(_client.Units[_selectedUnits.First()].Kind).Name.ToUpperInvariant()} / #{_selectedUnits.First()}"
				: $"{_selectedUnits.Count} UNITS SELECTED";
			if (_selectedUnits.Count == 1)
			{
				var id = _selectedUnits.First();
				var unitSpec = UnitCatalog.Get(_client.Units[id].Kind);
				// The cargo tuple carries the resource first and its grams second.
				var carrying = _client.View.UnitCargo.TryGetValue(id, out var basket)
					? $" / {Tons(basket.Item2)} {basket.Item1}" : "";
				// A unit absent from the damage map counts as undamaged.
				_selectionStatus.Text = $"{Math.Max(0, unitSpec.Hp - _client.View.UnitDamage.GetValueOrDefault(id)):N0} / {unitSpec.Hp:N0} HP / {unitSpec.SpeedMetersPerSecond} m/s{carrying}"
					+ (HasGroundBuilder ? "\nConstruction and repair within 60 m" : "")
					+ (WaitingRouteOf(id) is { } waiting ? $"\n{WaitingLine(waiting)}" : "");
			}
			else _selectionStatus.Text = HasGroundBuilder ? "Construction ready / build and repair within 60 m" : "Ground unit orders ready";
			if (SelectedPlanLine() is { } plan) _selectionStatus.Text += "\n" + plan;
			_selectionHint.Text = "Right-click: the order the cursor names (move, dock, board, repair) · Ctrl + right-click: move there · Shift + right-click: a waypoint · Shift-click adds · Ctrl + 1–0 stores a group, 1–0 recalls it.";
		}
		else
		{
			_selectionTitle.Text = "SURFACE COMMAND";
			_selectionStatus.Text = "Select a unit, building or your hovering ship.";
			_selectionHint.Text = "Construction orders appear when a Ground Builder or construction ship is selected.";
		}
		// The texts above change every frame; the buttons below are replaced only when the key
		// differs, so a click is not lost to a rebuild.
		if (_selectionOrderKey == orderSignature)
			return;
		_selectionOrderKey = orderSignature;
		foreach (var child in _selectionOrders.GetChildren(false))
		{
			_selectionOrders.RemoveChild(child);
			child.QueueFree();
		}
		// Cleared here and set again only if a Build button is created below.
		_buildOrder = null;
		if (_selectedUnits.Count > 0 || ShipSelected)
			Btn(_selectionOrders, "Move", () => MoveSelectionRequested?.Invoke(),
				_selectedUnits.Count > 0 || !ShipOrbitTransition);
		if (_selectedUnits.Count > 0)
		{
			// Patrol needs at least two route points.
			Btn(_selectionOrders, "Patrol", () => PlanSelectionRequested?.Invoke(PlanOp.Patrol),
				routePoints >= 2).Name = "SelectedPatrol";
			Btn(_selectionOrders, "Follow", () => PlanSelectionRequested?.Invoke(PlanOp.Follow), true)
				.Name = "SelectedFollow";
			Btn(_selectionOrders, "Escort", () => PlanSelectionRequested?.Invoke(PlanOp.Escort), true)
				.Name = "SelectedEscort";
			Btn(_selectionOrders, "Guard", () => PlanSelectionRequested?.Invoke(PlanOp.Guard), true)
				.Name = "SelectedGuard";
			Btn(_selectionOrders, "Stop", () => PlanSelectionRequested?.Invoke(PlanOp.Stop), true)
				.Name = "SelectedStop";
		}
		if (CanBuildFromSelection)
			_buildOrder = Btn(_selectionOrders, "Build", () => SelectTab("Build", false), true);
		if (_selectedUnits.Count == 1 && _client.Units.TryGetValue(_selectedUnits.First(), out var orderedUnit))
		{
			var selectedId = orderedUnit.Id;
			if (orderedUnit.Kind == UnitKind.GroundHauler)
				Btn(_selectionOrders, "Haul route", () => OpenLogistics(selectedId), true)
					.Name = "SelectedHaulRoute";
			else if (UnitCatalog.IsLander(orderedUnit.Kind))
			{
				// A route that cannot be reset shows its button disabled, with the
				// reason as its tooltip.
				if (selectedLander != null)
				{
					var routeId = selectedLander.Id;
					// A null refusal means the reset is allowed; otherwise the same text becomes
					// the tooltip.
					var reset = Btn(_selectionOrders, "Reset", () => ResetExportRoute(routeId),
						ResetRefusal(selectedLander) == null);
					reset.Name = "SelectedLanderReset";
					reset.TooltipText = ResetRefusal(selectedLander)
						?? "Lift it off on its export route again: it runs 24 hours from now.";
				}
				Btn(_selectionOrders, "Orbital route", () => OpenLogistics(selectedId), true)
					.Name = "SelectedLanderRoute";
			}
		}
		if (ShipSelected)
		{
			Btn(_selectionOrders, "Survey", ShowSelectedResourceSurvey, true)
				.Name = "SelectedShipSurvey";
			Btn(_selectionOrders, "Cargo hold", () => SelectTab("Ship", false), true);
			ShipVehicleOrders(_selectionOrders, "SelectedShip", true);
			// Leaving for orbit is disabled while a transfer is already under way.
			Btn(_selectionOrders, "Leave to orbit", () => TravelRequested?.Invoke(System.SpaceEnvironmentId),
				!ShipOrbitTransition).Name = "SelectedShipLeaveOrbit";
		}
		if (mine && building != null)
		{
			if (building.Kind == StructureKind.ResearchLab)
				Btn(_selectionOrders, "Research", () => SelectTab("Research", false), true);
			// Workshops and assembly plants offer vehicle production; other buildings with parking
			// slots offer cargo instead.
			if (building.Kind is StructureKind.VehicleWorkshop or StructureKind.AssemblyPlant)
				Btn(_selectionOrders, "Produce vehicles", () => SelectTab("Selection", false), true);
			else if (StructureCatalog.Get(building.Kind).ParkingSlots > 0)
				Btn(_selectionOrders, "Cargo & vehicles", () => SelectTab("Selection", false), true);
			Btn(_selectionOrders, "Manage building", () => SelectTab("Selection", false), true);
		}
		if (_selectedUnits.Count > 0 || building != null || ShipSelected)
			Btn(_selectionOrders, "Clear selection", () =>
			{
				ClearSelectionRequested?.Invoke();
				// The local selection is cleared as well as the request being raised.
				SetSelection([], null, false);
			}, true);
		// A Build tab the selection can no longer use, or a Selection tab with no building, is
		// closed.
		if ((CurrentTab == "Build" && !CanBuildFromSelection)
			|| (CurrentTab == "Selection" && building == null))
			ClosePanel();
	}

	string SelectionDetailSignature()
	{
		// With nothing selected, or with a structure that has vanished, the signature is fixed.
		if (SelectedStructureId is not int id || !_client.Structures.TryGetValue(id, out var building))
			return "none";
		var view = _client.View;
		var parking = view.Parking.FirstOrDefault(p => p.Id == id);
		var workshop = view.Workshops.FirstOrDefault(w => w.Id == id);
		var plant = view.Plants.FirstOrDefault(p => p.Id == id);
		var extractor = view.Extractors.FirstOrDefault(e => e.Id == id);
		// Damage enters net of pending repair, together with husk and buy-back flags, so a repair
		// step or a husking repaints the panel.
		return string.Concat(
			// The colony's knowledge of the map is part of the signature, so a new
			// survey repaints the panel.
			$"{building}|{ResourceKnowledge?.LayoutId}:{ResourceKnowledge?.Revision}|{extractor?.Resource}:{extractor?.Incidence}|{view.Techs}|{view.ReceivingCore}|{view.Statuses.GetValueOrDefault(id)}|{view.Damage.GetValueOrDefault(id)?.Damage - view.Damage.GetValueOrDefault(id)?.RepairLeft}:{view.Damage.GetValueOrDefault(id)?.IsHusk}:{view.Damage.GetValueOrDefault(id)?.HuskRepair}|{workshop?.Queue.Count}|{plant?.Recipe}|{plant?.Batch}|",
			string.Join(',', _client.Structures.Values.OrderBy(x => x.Id).Select(x => $"{x.Id}:{x.StockLink}:{x.PowerLink}:{x.Finished}")),
			"|",
			parking == null ? "" : string.Join(',', parking.Slots.Select(d => $"{d.Kind}:{d.Resource}:{d.Grams}:{d.Unpaid}")),
			"|",
			// The ship's vehicles: a freighter filling or discharging must repaint
			// the cargo panel while its tab stays open.
			ShipVehiclesSignature(),
			"|",
			string.Join(';', view.Cores.Select(c => $"{c.Id}:{c.CapacityGrams}:{c.ReservedGrams}:{string.Join(',', c.StockGrams.Select(g => g >= T))}")));
	}


	void BuildSelectionDetails(VBoxContainer box)
	{
		// A missing or foreign building gets only a prompt.
		if (SelectedStructureId is not int id || !_client.Structures.TryGetValue(id, out var building)
			|| building.Owner != PlayerId)
		{
			Text(box, "Select one of your buildings to manage its operations.", 0.85f);
			return;
		}
		BuildWorkforceDetails(box, building);
		// The city panel appears only for a finished core that the view names as the city.
		if (StructureCatalog.IsCore(building.Kind) && building.Finished && _client.View.City?.Id == id)
			BuildCity(box, id);
		if (building.Finished)
			BuildFoodReserve(box, building);
		if (building.Kind is StructureKind.VehicleWorkshop or StructureKind.AssemblyPlant)
			BuildWorkshops(box, id);
		if (building.Kind == StructureKind.ProcessingPlant)
			BuildPlants(box, id);
		if (building.Kind == StructureKind.ResearchLab)
			Btn(box, "Open research", () => SelectTab("Research", false), true);
		BuildExtraction(box, id);
		BuildParking(box, id);
		if (StructureCatalog.IsCore(building.Kind))
		{
			Heading(box, "Colony inventory");
			// The closure looks the core up by id every frame. It lists only resources in stock,
			// says "Storage empty" when there are none, and says "Core under construction" while
			// the core is absent from the view.
			Live(box, () => _client.View.Cores.FirstOrDefault(c => c.Id == id) is { } core
				? StorageSummary(core) + "\n" +
				  string.Join("\n", Enum.GetValues<ResourceType>().Where(r => core.StockGrams[(int)r] > 0)
					.Select(r => $"{r}  {Tons(core.StockGrams[(int)r])}")
					.DefaultIfEmpty("Storage empty"))
				: "Core under construction");
		}
		BuildStructureList(box, id);
	}

	public bool MiningSurveyActive { get; set; }

	/// <summary>
	/// True only while the chat input exists and is visible.
	/// </summary>
	public bool ChatEditing => _chatInput != null && _chatInput.Visible;

	public PlanetTerrain Terrain { get; set; }

	public bool InSpace { get; set; }

	public event Action<Vec3d> FocusRequested;

	public int PlayerId { get; set; }

	public event Action<int> BuildSelected;
	public event Action LandModeRequested;
	public event Action<string> TravelRequested;
	public event Action BrowseSystemRequested;
	public event Action BrowseGalaxyRequested;
	public event Action<string> BrowsePlanetRequested;
	public event Action<ShipOrder, string> SpaceOrderRequested;

	/// <summary>
	/// Eta and OrderBtn treat a null delegate and a null estimate alike, as no estimate.
	/// </summary>
	public Func<ShipOrder, OrderEstimate?> Estimate { get; set; }

	/// <summary>
	/// When this is null, Eta falls back to 10.
	/// </summary>
	public Func<double> TickRate { get; set; }

	/// <summary>
	/// False in any system without a station, before the client is asked.
	/// </summary>
	bool Docked => System.HasStation && StationServices.Docked(_client);

	/// <summary>
	/// True when the ship's plan size, taken as an integer, exceeds 2; false with no ship.
	/// </summary>
	bool NoCollar => _client.MyShip is { } ship && (int)ship.Plan.Size > 2;

	/// <summary>
	/// Services count as open only in a system with a station.
	/// </summary>
	bool ServicesOpen => System.HasStation && StationServices.Open(_client);

	bool Leaving => StationServices.Leaving(_client);
}
