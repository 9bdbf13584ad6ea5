/*
 * Builds the ship-hold vehicle transfer controls and the workforce panels for this part of the
 * game UI. BuildShipVehicleTransfers lists the player's parking buildings and, while the hold
 * carries vehicles, adds a kind selector, a transfer button and a hint for each one.
 * ShipVehicleTransferBlocker gives the first reason a transfer cannot happen, or null, and both
 * the button's enabled state and its hint read it. Buttons added to _liveButtons carry label and
 * disabled callbacks, so they follow client state without a rebuild. The workforce helpers read
 * free settlers and standby flags from the client view and send standby toggles whose results are
 * turned into messages through _pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Simulation;

namespace ManKind.Client {
public partial class GameUi {
	/// <summary>
	/// Checks run in a fixed order, so the player sees the most basic obstacle first: ship
	/// location, movement, ownership, construction, running state, distance, cargo, selection,
	/// parking state and then capacity. Null comes back only when every check passes.
	/// </summary>
	string ShipVehicleTransferBlocker(int building, UnitKind? selectedKind = null) {
		if (InSpace || Terrain is null || _client.View.ShipLanded is not { } shipCell) return "Move the ship to this planet first.";
		if (ShipOrbitTransition || _client.View.ShipMoving || _client.ShipMoving(PlayerId)) return "Wait for the ship to finish moving.";
		if (!_client.Structures.TryGetValue(building, out var s) || s.Owner != PlayerId || !StructureCatalog.Parks(s.Kind)) return "Choose your own parking building.";
		if (!s.Finished) return "Finish the parking building first.";
		if (!s.Public.Running) return "The parking building must be running.";
		// The distance between the two cell centers is multiplied by Grid.Radius, and that product
		// is compared with the 120 m limit.
		if ((Terrain.Grid.CellCenter(s.Anchor) - Terrain.Grid.CellCenter(shipCell)).Length * Terrain.Grid.Radius > 120) return "Move the ship within 120 m of this building.";
		int count = ShipVehicleTransferCount(building);
		if (count == 0) return "No compatible vehicles aboard.";
		// The selection is checked only when a kind is passed. ShipVehicleTransferEnabled passes
		// none, so the button's enabled state does not depend on the chosen kind.
		if (selectedKind is { } selected && !ShipVehicleTransferKinds(building).Contains(selected)) return "The selected vehicle is no longer aboard.";
		var parking = _client.View.Parking.FirstOrDefault(p => p.Id == building);
		// If a building passes the earlier checks but has no parking entry in the view yet, this
		// reports waiting instead of treating the building as empty.
		if (parking is null) return "Waiting for the building's parking state.";
		// For example, with 4 slots, 3 parked vehicles give 3 + 1 = 4 and the transfer passes,
		// while 4 parked vehicles give 5 > 4 and it is blocked.
		int capacity = StructureCatalog.Get(s.Kind).ParkingSlots;
		// Only the one vehicle a transfer moves is tested against free slots, since only one
		// leaves per click.
		if (parking.Slots.Count + 1 > capacity) return "Parking is full; roll out a parked vehicle first.";
		return null;
	}
	/// <summary>
	/// The closure captures selectedKind, and ItemSelected updates it, so a click always sends the
	/// latest choice. The choice is also stored in _shipTransferKinds under this building's id.
	/// </summary>
	void ShipVehicleTransferButton(Control box, int building, string name, Func<bool>? canAct = null) {
		var kinds = ShipVehicleTransferKinds(building);
		var selectedKind = ShipVehicleTransferKind(building);
		if (kinds.Length > 0) {
			var selector = new OptionButton { Name = name + "Kind" };
			// Each item's id is the UnitKind cast to int, so the selection handler reads the kind
			// back through GetItemId rather than the list index.
			for (int i = 0; i < kinds.Length; i++) selector.AddItem($"{UnitCatalog.Get(kinds[i]).Name} ({_client.View.Cargo.Vehicles.Count(k => k == kinds[i])} aboard)", (int)kinds[i]);
			// The selector is disabled when only one kind is aboard, because there is nothing to
			// choose.
			selector.Select(Array.IndexOf(kinds, ShipVehicleTransferKind(building))); selector.Disabled = kinds.Length == 1;
			selector.ItemSelected += item => { selectedKind = (UnitKind)(int)selector.GetItemId((int)item); _shipTransferKinds[building] = selectedKind; };
			box.AddChild(selector);
		}
		// canAct is evaluated at click time, and a false result stops the click before Act sends
		// the transfer.
		var transfer = Btn(box, ShipVehicleTransferLabel(building), () => { if (canAct is not null && !canAct()) return; Act("One vehicle begins transfer into the selected parking building's shed", () => _client.TransferShipVehicles(building, selectedKind)); }, ShipVehicleTransferEnabled(building));
		transfer.Name = name;
		// The live entry pairs a label callback with a disabled callback, which is the inverse of
		// ShipVehicleTransferEnabled.
		_liveButtons.Add((transfer, () => ShipVehicleTransferLabel(building), () => !ShipVehicleTransferEnabled(building)));
	}
	string ShipVehicleTransferLabel(int building) =>
		ShipVehicleTransferKinds(building).Length == 0 ? "No vehicle aboard to transfer"
			: $"Transfer a {UnitCatalog.Get(ShipVehicleTransferKind(building)).Name} into #{building}";
	/// <summary>A transfer is enabled when <see cref="ShipVehicleTransferBlocker"/> finds nothing in its way.</summary>
	bool ShipVehicleTransferEnabled(int building) => ShipVehicleTransferBlocker(building) is null;
	void BuildShipVehicleTransfers(Control box) {
		// Sorting by Id keeps the garage list in a stable order across rebuilds.
		var garages = _client.Structures.Values.Where(s => s.Owner == PlayerId && StructureCatalog.Parks(s.Kind)).OrderBy(s => s.Id).ToArray();
		if (garages.Length == 0) Text(box, "Build an Outpost Core with the ship first. Its garage receives vehicles from the hold; Undock then rolls them onto the surface.");
		foreach (var garage in garages) {
			int id = garage.Id;
			Text(box, $"{StructureName(garage.Kind)} #{id} · parks {VehicleSizes.UpTo(StructureCatalog.Get(garage.Kind).MaxVehicleSize)}", .85f);
			var row = new HFlowContainer(); box.AddChild(row);
			// The transfer row and hint appear only while the hold has vehicles. The hint shows
			// the current blocker and falls back to the instructions once nothing blocks.
			if (_client.View.Cargo.Vehicles.Count > 0) { ShipVehicleTransferButton(row, id, $"ShipHoldTransferVehicles{id}"); Live(box, () => ShipVehicleTransferBlocker(id) ?? "Transfer one selected vehicle into parking, then open this garage and Undock it."); }
			// The Selection tab opens only if the request actually made this garage the selected
			// structure.
			Btn(row, "Open garage", () => { SelectOwnedStructureRequested?.Invoke(id); if (SelectedStructureId == id) SelectTab("Selection", false); }).Name = $"ShipHoldOpenGarage{id}";
		}
	}
	void SelectGroundBuilder() {
		// The anchor is the ship's position, or else the landed cell's center. It is null when
		// there is no terrain or when neither position is known.
		Sim.Numerics.Vec3d? anchor = Terrain is null ? null : _client.ShipPositionOf(PlayerId, Terrain.Grid) ?? (_client.View.ShipLanded is { } cell ? Terrain.Grid.CellCenter(cell) : null);
		// This picks the nearest owned Ground Builder, with ties broken by Id. Without an anchor
		// every distance counts as 0, so the lowest Id wins.
		var engineer = _client.Units.Values.Where(u => u.Owner == PlayerId && u.Kind == UnitKind.GroundBuilder).OrderBy(u => anchor is null ? 0 : (_client.PositionOf(u) - anchor.Value).Length).ThenBy(u => u.Id).FirstOrDefault();
		if (engineer is not null) SelectOwnedUnitRequested?.Invoke(engineer.Id);
	}
	void ShipVehicleOrders(Control box, string name, bool transferLink = true) {
		if (transferLink && _client.View.Cargo.Vehicles.Count > 0) Btn(box, "Transfer vehicles…", () => SelectTab("Ship", false)).Name = name + "TransferVehicles";
		if (_client.Units.Values.Any(u => u.Owner == PlayerId && u.Kind == UnitKind.GroundBuilder)) Btn(box, "Select Ground Builder", SelectGroundBuilder).Name = name + "SelectBuilder";
	}
	string SurfaceWorkforceSummary() => $"{_client.View.Settlers:N0} free workers · {_client.View.Crews:N0} assigned";
	string StructureWorkforceSummary(RemoteStructure structure) {
		int required = StructureCatalog.Get(structure.Kind).CrewSettlers;
		// The Standby flag is checked before construction state. A structure with no status entry
		// gets the default value, so it is not treated as Off.
		string state = _client.View.Statuses.GetValueOrDefault(structure.Id).HasFlag(StructureStatus.Standby)
			? $"Off · 0/{required} workers assigned"
			: structure.Finished
				? $"{required}/{required} workers assigned"
				: $"{required} workers reserved for construction";
		return $"{state} · {_client.View.Settlers:N0} free on planet";
	}
	string StructureWorkforceReadiness(RemoteStructure structure) {
		if (!structure.Finished) return "Finish construction before turning this building on or off.";
		if (!StructureCatalog.CanStandby(structure.Kind)) return "This building keeps its assigned crew.";
		int required = StructureCatalog.Get(structure.Kind).CrewSettlers;
		bool off = _client.View.Statuses.GetValueOrDefault(structure.Id).HasFlag(StructureStatus.Standby);
		if (!off) return "Turn off to return its operating workers to the planet's free pool.";
		// For example, a building that needs 5 workers with 3 free settlers gets the insufficient
		// message and stays Off.
		return _client.View.Settlers >= required
			? $"Ready to turn on: {required} workers needed / {_client.View.Settlers:N0} free on planet."
			: $"Insufficient workers: {required} needed / {_client.View.Settlers:N0} free on planet. The building stays Off until its full crew is available.";
	}
	void BuildOperatingToggle(Control row, RemoteStructure structure, Func<bool>? canAct = null) {
		if (!StructureCatalog.CanStandby(structure.Kind)) return;
		int id = structure.Id;
		bool off = _client.View.Statuses.GetValueOrDefault(id).HasFlag(StructureStatus.Standby);
		var button = Btn(row, off ? "Turn on" : "Turn off", () => {
			// Ownership and completion are checked again at click time, because the structure may
			// have changed or disappeared since the button was built.
			if (canAct?.Invoke() == false || !_client.Structures.TryGetValue(id, out var current) || current.Owner != PlayerId || !current.Finished) return;
			bool currentlyOff = _client.View.Statuses.GetValueOrDefault(id).HasFlag(StructureStatus.Standby);
			int needed = StructureCatalog.Get(current.Kind).CrewSettlers;
			// The command id returned by SetStandby keys the pending entry. Only NotEnoughSettlers
			// produces an extra message, built from the crew size captured at the moment of the
			// click.
			_pending[_client.SetStandby(id, !currentlyOff)] = new Pending($"#{id} turned {(currentlyOff ? "on" : "off")}", false, result => result == CommandResult.NotEnoughSettlers ? $"Insufficient workers: {needed} needed / {_client.View.Settlers:N0} free on planet. Building stays Off. Unload colonists into housing or turn off another staffed building first." : null);
		}, structure.Finished);
		button.Name = $"OperatingToggle{id}";
		button.TooltipText = StructureWorkforceReadiness(structure);
		// Besides returning the label, this callback refreshes the tooltip. If the structure is
		// gone, the button keeps its current text.
		_liveButtons.Add((button, () => {
			if (!_client.Structures.TryGetValue(id, out var current)) return button.Text;
			button.TooltipText = StructureWorkforceReadiness(current);
			return _client.View.Statuses.GetValueOrDefault(id).HasFlag(StructureStatus.Standby) ? "Turn on" : "Turn off";
		}, () => canAct?.Invoke() == false || !_client.Structures.TryGetValue(id, out var current) || current.Owner != PlayerId || !current.Finished));
	}
	void BuildWorkforceDetails(VBoxContainer box, RemoteStructure structure) {
		Heading(box, "Workforce");
		Live(box, () => StructureWorkforceSummary(structure)).Name = "BuildingWorkforceAssigned";
		Live(box, SurfaceWorkforceSummary).Name = "BuildingWorkforceAvailable";
		Live(box, () => StructureWorkforceReadiness(structure)).Name = "BuildingWorkforceReadiness";
		// The toggle row is added only for buildings that can go on standby.
		if (StructureCatalog.CanStandby(structure.Kind)) { var row = new HFlowContainer(); box.AddChild(row); BuildOperatingToggle(row, structure); }
		Text(box, "Turning a producing building off releases its operating crew; turning it on needs its entire crew free on this planet. Colonists aboard the ship are not used for restarting.");
		if (StructureCatalog.IsFactory(structure.Kind)) Text(box, "Vehicle orders and parked vehicles keep their own reserved crews when the factory turns off. Queued work and production progress are preserved.");
	}
	void BuildColonyWorkforce(VBoxContainer box) {
		Heading(box, "Workforce");
		Live(box, SurfaceWorkforceSummary).Name = "ColonyWorkforceSummary";
		// This shows free colonists against housing capacity, along with the colonists still in
		// the ship's cargo.
		Live(box, () => $"Housing: {_client.View.Settlers:N0}/{_client.View.Housing:N0} free colonists · {_client.View.Cargo.Settlers:N0} colonists aboard");
		Text(box, "Free colonists staff buildings and vehicles. Turn off a producing building to free its operating workers; turn it on when its full crew is free on this planet. Cores, passive storage, queued vehicles and parked vehicles keep their crews. Housing holds free colonists. Recruit at a starting station or grow colonists in a supplied Habitat.");
	}
}
}
