/*
 * Drives the client's head-up text and its full-screen browse overlays: the galaxy map, the planet
 * and system browse view, and the PvP gate confirmation. Opening an overlay cancels drags and
 * turns off input on the live space or surface controllers. MaskBrowseBacking then records each
 * backing node's visibility in _browseVisibility and hides it. Closing goes through
 * RestoreBrowseBacking, which puts those values back and re-enables input according to the current
 * view state. Online, browse and gate requests become camera moves or ship orders sent through the
 * network client, and surface moves store a destination before submitting it.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Grid;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Net;

namespace ManKind.Client;

public partial class Main
{
	/// <summary>Game readout or the online player's own prompt.</summary>
	private void UpdateHud() {
		// Online players get a short, wrapped prompt instead of the diagnostic readout; the
		// debug-hud argument keeps the full readout.
		if (Online && !_args.ContainsKey("debug-hud")) {
			_hud.Position = new Vector2(16, 112);
			// Width is the viewport width less 540, clamped to 240–620: a 1280-wide view gives
			// 740, capped at 620; a 900-wide view gives 360; a 600-wide view gives 60, raised to
			// 240.
			_hud.Size = new Vector2(Mathf.Min(620, Mathf.Max(240, GetViewport().GetVisibleRect().Size.X - 540)), 0);
			_hud.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			var lines = new List<string>();
			// Reads as (Space or Leaving) and a loaded system view, because the pattern test binds
			// tighter than &&.
			if (_state is SpaceViewState.Space or SpaceViewState.Leaving && _system != null)
				lines.Add(_state == SpaceViewState.Leaving ? "Travelling..." :
					"Select a station, planet or ship for its orders.");
			else if (_state == SpaceViewState.Planet && _placement != null) {
				// A non-negative SelectedType indexes PlacementTool.Types; -1 means no structure
				// is being placed.
				if (_placement.SelectedType >= 0) {
					lines.Add("Place " + PlacementTool.Types[_placement.SelectedType].Name + " - T rotate - Esc cancel");
					// Being out of a constructor's reach is reported before any terrain result,
					// and a failed terrain result is reported before the overlay's command reason.
					if (!_placement.HoverBuildAllowed) lines.Add("Choose a site within reach of your selected constructor.");
					else if (_placement.HoverResult is { } result && result != PlacementResult.Ok)
						lines.Add(result switch {
							PlacementResult.NotLand => "Choose dry land for the footprint.",
							PlacementResult.Lava => "The footprint crosses lava.",
							PlacementResult.TooUneven => "Choose more level ground.",
							PlacementResult.Occupied => "The footprint is occupied.",
							PlacementResult.Excluded => "This site is reserved.",
							_ => "Choose another site.",
						});
					else {
						// The footprint fits here, so the only remaining blocker is the overlay's
						// command-level reason, if it has one.
						CommandResult? reason = _placement.GetNodeOrNull<PlacementOverlay>("Overlay")?.HoverReason;
						if (reason != null) lines.Add(GameUi.Describe((CommandResult)reason));
					}
				} else if (_selection?.MoveArmed == true) {
					lines.Add("Move units - click a destination - Esc cancel");
				} else if (_placement.ClickOverride != null) {
					lines.Add("Move ship - click a surface destination - Esc cancel");
				} else
					lines.Add("Click to select - drag to select units - right-click to order");
			}
			// The latest status message ends the prompt in every online view.
			if (!string.IsNullOrWhiteSpace(_status)) lines.Add(_status);
			_hud.Text = string.Join("\n", lines);
			// Nothing below runs online unless debug-hud was given.
			return;
		}
		// Diagnostic space readout, shown offline or with debug-hud.
		if (_state is SpaceViewState.Space or SpaceViewState.Leaving && _system != null) {
			var traffic = _system.Counts;
			string trafficWords = $"in flight {traffic.InFlight} · docked {traffic.Docked} · queued {traffic.Queued} · hover: {_system.HoverName}";
			// The network status is appended only while leaving online, which happens only in the
			// debug-hud readout.
			var lines = new List<string> { _system.StatusLine + (_state == SpaceViewState.Leaving && Online ? " · " + _net.Status : "") };
			// A blackout line, when present, goes above the status line.
			if (BlackoutLine() is { } loss) lines.Insert(0, loss);
			lines.Add($"{_starSystem.Name} · {trafficWords}");
			if (!Online) {
				var (loaded, total) = _system.Globes;
				lines.Add($"offline · globes {loaded}/{total} · FPS {Engine.GetFramesPerSecond():0}" + (_status.Length > 0 ? " · " + _status : ""));
			}
			_hud.Text = string.Join("\n", lines);
			return;
		}
		// Planet readout; _planetIndex selects the definition named in the title line.
		PlanetDefinition planet = Worlds.All[_planetIndex];
		var hudLines = new List<string>();
		// Online adds the player line and key hints; the move-ship hint replaces the hints while a
		// click override is armed.
		if (Online) {
			PlanetClient client = _net.Client;
			if (BlackoutLine() is { } loss) hudLines.Add(loss);
			hudLines.Add($"{_net.PlayerName} · {_net.Status} · units seen {client.Units.Count}");
			hudLines.Add(_placement?.ClickOverride != null
				? "MOVE SHIP: click a surface destination (Esc cancels)"
				: "drag to select · right-click: the order shown · Ctrl + right-click: move · L move ship · O depart to space · K links · Esc menu");
		}
		hudLines.Add($"{planet.DisplayName}  (radius {planet.Radius:0} m)  {_status}");
		// Cell, overlay and placement details need the surface, its renderer and the placement
		// tool all to be loaded.
		if (_surface != null && _renderer != null && _placement != null) {
			hudLines.Add($"chunks {_renderer.VisibleChunks}  building {_renderer.PendingBuilds}  FPS {Engine.GetFramesPerSecond():0}  zoom {_camera.Distance:0} m");
			// Overlay name precedence is mining survey, then ship survey, then the selected
			// overlay, else off.
			hudLines.Add("overlay: " + (_surface.MiningOverlay ? "mining survey (automatic)"
				: _surface.SurveyOverlay ? "ship survey" : _surface.Overlay?.ToString() ?? "off (R)"));
			if (_placement.HoverCell is CellId place) {
				PlanetTerrain surface = _surface.Terrain;
				// With a resource knowledge field, amounts come from what is known of this cell,
				// and a cell with no entry reads "not surveyed". Without a field, each distinct
				// deposit resource is sampled from the terrain at this cell, and only positive
				// incidences are listed.
				string onCell = _surface.ResourceKnowledge is { } field
					? (field.TryGet(place, out IReadOnlyList<byte> amounts)
						? string.Join("  ", Enumerable.Range(0, ResourceTypes.Count)
							.Where(r => amounts[r] > 0)
							.Select(r => $"{(ResourceType)r} {amounts[r]}"))
						: "not surveyed")
					: string.Join("  ", surface.Deposits
					.Select(d => d.Resource).Distinct()
					.Select(r => (type: r, amount: surface.Incidence(place, r)))
					.Where(x => x.amount > 0)
					.Select(x => $"{x.type} {x.amount}"));
				// Height is divided by 100 for the metre label, so a stored 1234 shows as 12.3 m.
				hudLines.Add($"cell {place}  height {surface.Height(place) / 100.0:0.0} m  {surface.FlagsOf(place)}  {onCell}");
			}
			if (_placement.SelectedType >= 0) {
				// A footprint that fits can still carry the overlay's reason, which is appended
				// after ", but".
				string reasons = _placement.HoverResult == PlacementResult.Ok &&
					_placement.GetNodeOrNull<PlacementOverlay>("Overlay")?.HoverReason is
					{ } reason ? ", but " + GameUi.Describe(reason) : "";
				hudLines.Add($"placing {PlacementTool.Types[_placement.SelectedType].Name} (rot {_placement.FootprintRotation}): {_placement.HoverResult}" + reasons);
			}
			if (_placement.GetNodeOrNull<PlacementOverlay>("Overlay")?.Legend is
				{ } legend) hudLines.Add(legend);
			// Key hints appear only when no structure type is selected; the Tab hint for the next
			// planet is offered offline only.
			if (_placement.SelectedType < 0)
				hudLines.Add(Online
					? "1–0 control groups (Ctrl stores) · R overlay · B where it fits · F orbit"
					: "1–0 control groups (Ctrl stores) · R overlay · B where it fits · Tab next planet · F orbit");
		}
		_hud.Text = string.Join("\n", hudLines);
	}

	/// <summary>Focus the loaded region or charted catalogue on the authored system graph.</summary>
	private void OpenGalaxy() {
		// Refuses while another overlay or menu is up, input is gated, a departure or load is
		// pending, a surface cut is active, or the view is unset or leaving.
		if (_galaxyMap != null || _mainMenu != null || InputGate.Blocked || _leavingFor >= 0 || _loading != null ||
			_cutSurface != null || _state is default(SpaceViewState) or SpaceViewState.Leaving) return;
		// Any open browse view is closed, which restores its backing, before the map masks the
		// backing again.
		ClosePlanetBrowse();
		_ui?.ClosePanel();
		_inspect.Close();
		// Focus and pending drags are dropped so that no half-finished gesture resumes under the
		// overlay or after it.
		GetViewport().GuiGetFocusOwner()?.ReleaseFocus();
		_camera.CancelDrag();
		_system?.CancelDrag();
		_selection?.CancelDrag();
		// Backing controllers stop taking input here; RestoreBrowseBacking turns them back on when
		// the map closes.
		if (_selection != null) _selection.Enabled = false;
		if (_placement != null) {
			_placement.SetProcess(false);
			_placement.SetProcessUnhandledInput(false);
		}
		SetOrbitCamera(false);
		if (_system != null) _system.InputEnabled = false;
		if (_ui != null) _ui.SetProcessUnhandledInput(false);

		// Layer 20 draws the map above canvas layers with lower numbers.
		_galaxyLayer = new CanvasLayer { Name = "GalaxyLayer", Layer = 20 };
		_galaxyMap = new GalaxyMapView { Name = "GalaxyMap" };
		// Gate state comes from the server's view when online; offline, GateRules computes it with
		// the fixed arguments shown.
		_galaxyMap.Initialize(_starSystem, (system, gate) => Online
			? HavenPresentation.GateState(_net.Client.View, system, gate)
			: GateRules.StateOf(0, system, gate, false));
		_galaxyMap.GateClosedOf = (system, gate) => Online
			? HavenPresentation.IsGateClosed(_net.Client.View, system, gate)
			: GateRules.IsClosed(system, gate, false);
		// Offline, every system may be browsed; online, only systems the client has charted.
		_galaxyMap.CanViewSystem = system => !Online || _net.Client.IsCharted(system.Id);
		// Travel is offered only online, in open space, with the selected hull present here and
		// the player's ship known.
		_galaxyMap.CanTravel = Online && _net.Client.HasView && _state == SpaceViewState.Space &&
			_net.Client.ShipHere(_net.Client.SelectedHull) && _net.Client.MyShip is not null;
		_galaxyMap.ViewSystemRequested += BrowseGalaxySystem;
		_galaxyMap.TravelRequested += TravelGalaxyGate;
		_galaxyMap.Closed += CloseGalaxy;
		AddChild(_galaxyLayer);
		_galaxyLayer.AddChild(_galaxyMap);
		_galaxyMap.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		MaskBrowseBacking();
		InterfaceAudio.Play(this, UiSound.MenuOpen);
	}

	/// <summary>Ship-here and the mutable interface lock can change while the overlay owns input.</summary>
	private void RefreshGalaxyContext() {
		if (_galaxyMap == null) return;
			// Same rule as in OpenGalaxy, plus the requirement that no departure is pending, since
			// _leavingFor can change while the map is open.
			_galaxyMap.CanTravel = Online && _net.Client.HasView && _state == SpaceViewState.Space &&
				_leavingFor < 0 && _net.Client.ShipHere(_net.Client.SelectedHull) && _net.Client.MyShip is not null;
		// Re-applies the input lock in case a backing controller was re-enabled while the map
		// owned input.
		SetOrbitCamera(false);
		if (_system != null) _system.InputEnabled = false;
		if (_selection != null) _selection.Enabled = false;
		if (_ui != null) _ui.SetProcessUnhandledInput(false);
	}

	/// <summary>
	/// Close with sound; used as the map's Closed handler.
	/// </summary>
	private void CloseGalaxy() => CloseGalaxyCore(true);

	private void CloseGalaxyCore(bool sound) {
		// The PvP dialog is dismissed even when the map is already gone, so a confirmation never
		// outlives the overlay.
		_pvpEntryDialog?.QueueFree();
		_pvpEntryDialog = null;
		if (_galaxyMap == null) return;
		// Clearing the field before freeing makes repeat calls return early; the map is a child of
		// the layer and is freed with it.
		_galaxyMap = null;
		_galaxyLayer?.QueueFree();
		_galaxyLayer = null;
		RestoreBrowseBacking();
		if (sound) InterfaceAudio.Play(this, UiSound.MenuClose);
	}

	/// <summary>Remote catalogue intent opens the detached fiction; self travel requests arrival separately.</summary>
	private void BrowseGalaxySystem(StarSystemDef target) {
		// Ignores requests once the map is closed, and ignores a target that is not the
		// catalogue's entry for its id.
		if (_galaxyMap == null || StarSystems.ById(target.Id) != target) return;
		CloseGalaxy();
		// Online, browsing moves the player camera to the target's space environment; offline, it
		// opens a browse view of that system.
		if (Online) MovePlayerCamera(target.SpaceEnvironmentId);
		else EnsurePlanetBrowse(target)?.OpenSystem();
	}

	private void TravelGalaxyGate(StarSystemDef target) {
		// Needs an online, unfrozen space view; gates that the server view does not show as open
		// are rejected below.
		if (_galaxyMap == null || !Online || !_net.Client.HasView || _state != SpaceViewState.Space ||
			_system is not { Frozen: false }) return;
		SystemBody? gate = GateRules.GateBetween(_starSystem, target);
		if (gate == null || HavenPresentation.GateState(_net.Client.View, _starSystem, gate) != GateState.Open) return;
		// The jump order addresses the gate by its index in the current system layout; a gate
		// missing from the layout sends nothing.
		int index = _system.Layout.IndexOf(gate.Id);
		if (index < 0) return;
		// The map closes only when an order is actually about to be sent.
		CloseGalaxy();
		Order(ShipOrder.Jump(index), "jumping to " + target.Name);
	}

	/// <summary>Ask once before handing the chosen Reservoir to the server. Client planning never creates an entry.</summary>
	private void AskPvpEntry(SystemView view, ShipOrder order, string words, bool acceptsEarlyGraduation) {
		// Allows only one dialog at a time, and only with a connection and an order body inside
		// the layout.
		if (_pvpEntryDialog != null || _net is not { } connection || order.Body < 0 || order.Body >= view.Layout.Bodies.Count) return;
		SystemBody gate = view.Layout.Bodies[order.Body].Body;
		// The target is the system that the ordered gate body leads to; an unknown target gets no
		// dialog.
		StarSystemDef target = StarSystems.ById(gate.GateTo);
		if (target == null) return;
		var dialog = new ConfirmationDialog {
			Name = "PvpEntryConfirmation",
			Title = "Enter PvP region?",
			OkButtonText = "Enter PvP",
			DialogText = target.Name + " is in the PvP region. Player combat is permitted there.\n" +
				"Later technology requires this region. Confirm to send your ship through the gate.",
		};
		_pvpEntryDialog = dialog;
		// On confirm, the order is sent again with pvpConfirmed, but only if the same connection
		// and system view are still current, the state is still space and no departure is pending;
		// otherwise the confirmation does nothing.
		_pvpEntryDialog.Confirmed += () => {
			_pvpEntryDialog = null;
			dialog.QueueFree();
			if (ReferenceEquals(_net, connection) && ReferenceEquals(_system, view) && _state == SpaceViewState.Space &&
				_leavingFor < 0) Order(order, words, false, acceptsEarlyGraduation: acceptsEarlyGraduation, pvpConfirmed: true);
		};
		// Cancel only frees the dialog, and no order is sent.
		_pvpEntryDialog.Canceled += () => {
			_pvpEntryDialog = null;
			dialog.QueueFree();
		};
		AddChild(_pvpEntryDialog);
		_pvpEntryDialog.PopupCentered();
	}

	/// <summary>Detach the current game scene into the neutral nursery fiction.</summary>
	private void BrowseSystem() {
		// Online, browsing is a camera move to the current system's space.
		if (Online) { MovePlayerCamera(_starSystem.SpaceEnvironmentId); return; }
		if (_mainMenu != null || _leavingFor >= 0 || _loading != null || _cutSurface != null ||
			_state is default(SpaceViewState) or SpaceViewState.Leaving) return;
		// Offline in space with no browse view open, the live system view switches to its overview
		// preset instead of opening a detached browse.
		if (_planetBrowse == null && _state == SpaceViewState.Space && _system != null) {
			_inspect.Close();
			_ui?.ClosePanel();
			_system.CameraPreset("overview");
			return;
		}
		EnsurePlanetBrowse()?.OpenSystem();
	}

	private void BrowsePlanet(string planetId, bool armMove = false) {
		if (Online) { MovePlayerCamera(planetId); return; }
		if (_mainMenu != null || _leavingFor >= 0 || _loading != null || _cutSurface != null ||
			_state is default(SpaceViewState) or SpaceViewState.Leaving) return;
		// Uses the same guards as BrowseSystem, then reuses or creates the browse view for the
		// current system and shows the planet.
		EnsurePlanetBrowse()?.OpenPlanet(planetId, armMove);
	}

	/// <summary>The host scene stays live; this neutral fiction and every controller it gates are temporary.</summary>
	private PlanetBrowseView EnsurePlanetBrowse(StarSystemDef target = null) {
		target ??= _starSystem;
		// A browse of the same system is reused; a browse of another system is closed and
		// replaced.
		if (_planetBrowse != null && _planetBrowse.System.Id == target.Id) return _planetBrowse;
		if (_planetBrowse != null) ClosePlanetBrowse();

		_ui?.ClosePanel();
		_inspect.Close();
		GetViewport().GuiGetFocusOwner()?.ReleaseFocus();
		_camera.CancelDrag();
		_system?.CancelDrag();
		_selection?.CancelDrag();
		if (_selection != null) _selection.Enabled = false;
		if (_placement != null) {
			// Unlike the galaxy map, browsing also drops a selected structure type and any click
			// override.
			_placement.SelectedType = -1;
			_placement.ClickOverride = null;
			_placement.SetProcess(false);
			_placement.SetProcessUnhandledInput(false);
		}
		SetOrbitCamera(false);
		if (_system != null) _system.InputEnabled = false;
		// Visibility is recorded before MaskBrowseBacking hides the nodes, so closing returns each
		// node to its previous state.
		foreach (Node3D node in new Node3D[] { _renderer, _placement, _ocean, _unitView, _shipView, _links, _system }) {
			if (node != null && GodotObject.IsInstanceValid(node)) _browseVisibility[node] = node.Visible;
		}

		_planetBrowse = new PlanetBrowseView {
			Name = "PlanetBrowse",
			System = target,
			PlayerId = _net?.PlayerId ?? 0,
			CanMoveShip = Online && target.Id == _starSystem.Id,
			GlobeDetail = GlobeDetail,
			ShipStateOf = BrowseShipState,
			GateStateOf = Online
				? (system, gate) => HavenPresentation.GateState(_net.Client.View, system, gate)
				: null,
			CanReturnToShip = () =>
				(_leavingFor < 0 && ((_state == SpaceViewState.Space && _system is { Frozen: false }) ||
					(_state == SpaceViewState.Planet && _loading == null && _renderer is { VisibleChunks: > 0 })))
		};
		_planetBrowse.Closed += ClosePlanetBrowse;
		_planetBrowse.GalaxyRequested += OpenGalaxy;
		_planetBrowse.SurfaceMoveRequested += QueueSurfaceMove;
		_planetBrowse.ColonyLandmarksRequested += RequestBrowseColonyLandmarks;
		AddChild(_planetBrowse);
		MaskBrowseBacking();
		return _planetBrowse;
	}

	private void RequestBrowseColonyLandmarks(string planetId) {
		if (_planetBrowse == null) return;
		// Offline, or before the welcome arrives, the planet gets an empty landmark list.
		if (!Online || _net?.Client.Welcome == null) {
			_planetBrowse.SetColonyLandmarks(planetId, Array.Empty<RemoteStructure>());
			return;
		}
		// Cached landmarks are shown at once, and then fresh ones are requested from the server.
		RefreshBrowseColonyLandmarks(planetId);
		_net.Client.RequestColonyLandmarks(planetId);
	}

	private void RefreshBrowseColonyLandmarks(string planetId) {
		if (_planetBrowse == null || _net == null || !_net.Client.HasColonyLandmarks(planetId)) return;
		// Each landmark spec becomes a RemoteStructure owned by the local player id, with its
		// rotation cast to int and the remaining fields set to zero or null.
		RemoteStructure[] landmarks = _net.Client.LandmarksFor(planetId).Select(spec =>
			new RemoteStructure(spec.Id, _net.PlayerId, spec.Kind, spec.Anchor, (int)spec.Rotation,
				spec.Finished, 0, 0, 0, null, 0)).ToArray();
		_planetBrowse.SetColonyLandmarks(planetId, landmarks);
	}

	/// <summary>The neutral camera is the only interactive presenter while its backing scene remains loaded.</summary>
	private void MaskBrowseBacking() {
		// Does nothing unless a browse view or the galaxy map is open.
		if (_planetBrowse == null && _galaxyMap == null) return;
		SetOrbitCamera(false);
		if (_system != null) _system.InputEnabled = false;
		if (_selection != null) _selection.Enabled = false;
		if (_placement != null) _placement.SetProcessUnhandledInput(false);
		if (_ui != null) _ui.SetProcessUnhandledInput(false);
		foreach (Node3D node in new Node3D[] { _renderer, _placement, _ocean, _unitView, _shipView, _links, _system }) {
			// Only nodes not yet recorded are saved, so masking a second time cannot overwrite a
			// saved visible state with the hidden one.
			if (node != null && GodotObject.IsInstanceValid(node) && !_browseVisibility.ContainsKey(node))
				_browseVisibility[node] = node.Visible;
		}
		foreach (Node3D node in _browseVisibility.Keys) {
			if (!GodotObject.IsInstanceValid(node)) continue;
			// System views are hidden through SetPresentationVisible rather than Visible.
			if (node is SystemView view) view.SetPresentationVisible(false);
			else node.Visible = false;
		}
		_sun.Visible = false;
		_hud.Visible = false;
		_miningCard.Visible = false;
		_card.Visible = false;
		_inspect.Visible = false;
		if (_selection != null) _selection.Visible = false;
		if (_ui != null) _ui.Visible = false;
		// Only the browse view supplies a camera; with the galaxy map alone, the current camera is
		// left as it is.
		Camera3D camera = _planetBrowse?.Camera;
		if (camera != null) camera.Current = true;
	}

	private void ClosePlanetBrowse() {
		if (_planetBrowse == null) return;
		PlanetBrowseView controller = _planetBrowse;
		// The field is cleared first, so any re-entry into this method returns at the guard.
		_planetBrowse = null;
		_travelCameraHeld = false;
		controller.CloseForHost();
		// Processing and input are switched off before the deferred free, so the controller does
		// no more work before it is removed.
		controller.SetProcess(false);
		controller.SetProcessUnhandledInput(false);
		controller.QueueFree();
		RestoreBrowseBacking();
	}

	private void RestoreBrowseBacking() {
		foreach (var (node, wasVisible) in _browseVisibility) {
			if (!GodotObject.IsInstanceValid(node)) continue;
			if (node is SystemView restored) restored.SetPresentationVisible(wasVisible);
			else node.Visible = wasVisible;
		}
		// Clearing the map lets the next mask record fresh states.
		_browseVisibility.Clear();
		// Input and cameras come back according to the view state: the orbit camera and surface
		// tools on a planet, or the system view's input and camera in space.
		if (_state == SpaceViewState.Planet) {
			_camera.Current = true;
			SetOrbitCamera(true);
			if (_placement != null) {
				_placement.SetProcess(true);
				_placement.SetProcessUnhandledInput(true);
			}
			if (_selection != null) {
				_selection.Enabled = true;
				_selection.Visible = true;
			}
		} else if (_state == SpaceViewState.Space && _system != null) {
			_system.InputEnabled = true;
			_system.Camera.Current = true;
		}
		// The HUD stays hidden when the game was started with hud=off.
		bool hudEnabled = _args.GetValueOrDefault("hud") != "off";
		_hud.Visible = hudEnabled;
		if (_ui != null) {
			_ui.Visible = true;
			_ui.SetProcessUnhandledInput(true);
		}
	}

	private void QueueSurfaceMove(string planetId, CellId cell) =>
		QueueTrackedSurfaceMove(planetId, cell, null);

	private int? QueueTrackedSurfaceMove(string planetId, CellId cell,
		Action<CommandResult> completed, Func<CommandResult, bool> quiet = null,
		Func<CommandResult, string> explain = null, bool selectShip = true) {
		// Returns null without calling the callback when offline, before the welcome, or for a
		// planet outside the current system.
		if (!Online || _net?.Client.Welcome == null || !_starSystem.PlanetIds.Contains(planetId)) return null;
		// A move on a planet other than the ship's reports NotHere to the callback.
		if (_net.Client.Welcome.PlanetId != planetId) {
			_ui?.Log("Go to the ship's planet before giving a surface move.");
			completed?.Invoke(CommandResult.NotHere);
			return null;
		}
		// The travel camera is held when the move came from an open browse view.
		_travelCameraHeld = _planetBrowse != null;
		// Any earlier destination is cancelled before this one is stored.
		CancelSurfaceDestination();
		_surfaceDestination = (planetId, cell);
		string here = _net.Client.Welcome.PlanetId;
		// Returns the id from SubmitSurfaceMove so the caller can track the command.
		if (here == planetId) return SubmitSurfaceMove(completed, quiet, explain, selectShip);
		BeginSurfaceTravel(StarSystems.IsSpace(here) ? planetId : _starSystem.SpaceEnvironmentId);
		return null;
	}

	/// <summary>Start one gameplay transition without spending the destination until confirmation.</summary>
	private void BeginSurfaceTravel(string environment) {
		if (_net == null || _surfaceDestination == null) return;
		// The target environment and the request id returned by Travel are stored in
		// _surfaceTravelStage and _surfaceTravelRequest, while _surfaceDestination stays set.
		_surfaceTravelStage = environment;
		_ui?.ActSpace("flying to selected surface destination", () => {
			int id = _net.Client.Travel(environment);
			_surfaceTravelRequest = id;
			return id;
		}, null, null);
	}
}
