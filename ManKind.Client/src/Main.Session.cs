/*
 * Runs the client's online session: StartOnline creates the network session, wires its events and
 * command-line options, and shows the login menu. Each arrival in a new environment goes through
 * OnEnvironmentEntered, which resets per-environment state and then builds either a space view or
 * a planet surface, reusing prefetched ground when it matches. OnLeaving freezes the space view
 * while travel is pending. Disconnects and leaving to the menu go through TearDown, which frees
 * the views and disconnects before ShowMainMenu builds a fresh menu. Shared fields such as _state,
 * _leavingFor, _mainMenu and _loading carry the session's phase between these handlers.
 */
using Godot;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ManKind.Client;
public partial class Main : Node3D
{
	private void StartOnline()
	{
		PlanetGlobe.PrepareSketches(Worlds.All);
		_esc.Online = true;
		// Only the presence of the fault-redirect argument matters; its value is ignored.
		_net = new NetSession { FaultRedirects = _args.ContainsKey("fault-redirect") };
		if (_args.TryGetValue("net-blackout", out var blackout))
		{
			try
			{
				_net.Client.Blackout = NetBlackout.Parse(blackout);
				GD.Print(_net.Client.Blackout.Describe());
			}
			catch (FormatException e)
			{
				// A malformed blackout spec prints the parser's message and asks the tree to quit
				// with exit code 2; this method still runs on past the catch.
				GD.PrintErr(e.Message);
				GetTree().Quit(2);
			}
		}
		AddChild(_net);
		_net.EnvironmentEntered += OnEnvironmentEntered;
		_net.Client.CommandCompleted += SurfaceMoveCompleted;
		_net.Client.ColonyLandmarksChanged += RefreshBrowseColonyLandmarks;
		_net.Client.ColonyLandmarksFailed += (planet, result) =>
			_planetBrowse?.SetColonyLandmarksError(planet, "Colony references unavailable: " + result);
		_net.Leaving += OnLeaving;
		_net.Disconnected += OnDisconnected;
		// Each menu handler copies _mainMenu to a local and checks it is still valid and in the
		// tree, because ShowMainMenu and OnEnvironmentEntered free and replace that menu.
		_net.LoginFailed += (reason, files) =>
		{
			var menu = _mainMenu;
			if (menu != null && IsInstanceValid(menu) && menu.IsInsideTree())
				menu.LoginFailed(reason, files);
		};
		_net.FactionSelectionRequired += () =>
		{
			var menu = _mainMenu;
			if (menu != null && IsInstanceValid(menu) && menu.IsInsideTree())
				menu.RequireFactionSelection();
		};
		_net.LoginSucceeded += name =>
		{
			// The roster cache is configured before the menu records the login.
			ConfigureRosterCache();
			var menu = _mainMenu;
			if (menu != null && IsInstanceValid(menu) && menu.IsInsideTree())
				menu.RecordSuccessfulLogin(name);
		};
		ShowMainMenu(_args.GetValueOrDefault("user", ""));
		// The route is comma-separated with empty entries dropped, so "a,,b" enqueues "a" then
		// "b".
		foreach (var stop in _args.GetValueOrDefault("route", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
			_route.Enqueue(stop);
		if (_args.TryGetValue("password", out var password))
			_mainMenu!.CallDeferred(MainMenu.MethodName.AutoSubmit, password, _args.ContainsKey("register"));
		if (_args.TryGetValue("script-input", out var script))
		{
			// The scripted driver gets lambdas instead of values, so every read sees the current
			// state, and each returns null whenever its object does not apply to the current state
			// (for example, View while the space view is frozen).
			AddChild(new ScriptedInput
			{
				Script = script,
				Client = _net.Client,
				View = () => _state == SpaceViewState.Space && _system is { Frozen: false } view && IsInstanceValid(view) ? view : null,
				Ui = () => _ui,
				OrbitView = () => _state == SpaceViewState.Planet ? _camera : null,
				OnPlanet = () => _state == SpaceViewState.Planet && _surface != null && _renderer is { Settled: true }
					&& _cutSurface == null && _cutFrame == null && !_camera.Gliding,
				Leaving = () => _state == SpaceViewState.Leaving
					|| _state == SpaceViewState.Planet && (_leavingFor >= 0 || _cutFrame != null || _camera.Gliding)
					|| _state == SpaceViewState.None && _loading != null && _mainMenu == null,
				Shot = SaveShot,
				Menu = () => _esc.IsOpen ? _esc.Root : _mainMenu != null && IsInstanceValid(_mainMenu) ? _mainMenu : null,
				ShowingMainMenu = () => _mainMenu != null && IsInstanceValid(_mainMenu) ? _mainMenu : null,
				StartAtMenu = !_args.ContainsKey("password"),
				Files = () => _gameFiles,
				Placement = () => _state == SpaceViewState.Planet && _placement != null && IsInstanceValid(_placement) ? _placement : null,
				Selection = () => _state == SpaceViewState.Planet && _selection != null && IsInstanceValid(_selection) ? _selection : null,
				OrdersSettled = () => OrdersSettled,
			});
		}
	}

	/// <summary>
	/// Frees any previous menu and builds a new one. Gateway and pin come from the last submitted
	/// login, then from arguments, then from the built-in local default and an empty pin.
	/// </summary>
	private void ShowMainMenu(string user, string? lost = null)
	{
		if (_mainMenu != null && IsInstanceValid(_mainMenu))
			_mainMenu.QueueFree();
		_esc.Close(false);
		string gateway = _lastGateway ?? _args.GetValueOrDefault("gateway", "http://127.0.0.1:8080");
		string pin = _lastPin ?? _args.GetValueOrDefault("pin", "");
		var preferences = LoginPreferences.Load(gateway, pin, _args.ContainsKey("default-settings"));
		_mainMenu = new MainMenu
		{
			Name = "MainMenu",
			Gateway = gateway,
			Pin = pin,
			UserName = !_args.ContainsKey("password") && preferences.UserName.Length != 0 ? preferences.UserName : user,
			Preferences = preferences,
			ScriptedFactionId = _args.GetValueOrDefault("faction"),
			Files = Files,
		};
		_mainMenu.Submitted += (url, enteredPin, name, enteredPassword, register) =>
		{
			// Gateway and pin are remembered so that a menu rebuilt after a disconnect, and the
			// ReleaseWatch created on arrival, use what was last entered.
			_lastGateway = url;
			_lastPin = enteredPin;
			_net!.Login(url, enteredPin, name, enteredPassword, register, Files.Report, _mainMenu.SelectedFactionId);
		};
		_mainMenu.QuitRequested += () => GetTree().Quit(0);
		_menuLayer.AddChild(_mainMenu);
		// While the menu shows, the release watch is dropped and the HUD and game UI are hidden.
		_watch?.QueueFree();
		_watch = null;
		_hud.Visible = false;
		if (_ui != null)
			_ui.Visible = false;
		if (lost != null)
			_mainMenu.ShowStatus(lost, true);
	}

	/// <summary>
	/// Returns the session to no environment: overlays, travel, the cut, pending orders and combat
	/// are reset, and the space view is freed. Planet-only nodes are freed only in the Planet
	/// state.
	/// </summary>
	private void TearDown()
	{
		CloseGalaxyCore(false);
		ClosePlanetBrowse();
		CancelSurfaceDestination();
		_esc.Close(false);
		// -1 means no travel is pending; other code tests _leavingFor >= 0.
		_leavingFor = -1;
		EndCut();
		_loading = null;
		_ui?.ForgetPending();
		ResetOrders();
		ResetCombat();
		_ui?.ResetHavenNotices();
		if (_system != null)
		{
			_system.QueueFree();
			_system = null;
		}
		if (_state == SpaceViewState.Planet)
		{
			ClearPlanet();
			_unitView?.QueueFree();
			_unitView = null;
			_selection?.QueueFree();
			_selection = null;
			SetOrbitCamera(false);
		}
		// _state becomes None before Disconnect, so any Disconnected event handled afterwards
		// returns early in OnDisconnected.
		_state = SpaceViewState.None;
		_net!.Client.Disconnect();
	}

	/// <summary>
	/// Logs the part of message before its first colon plus the reason; for example, the default
	/// message gives "Connection lost while travelling: " followed by why. Every caller passes a
	/// message that contains a colon.
	/// </summary>
	private void ConnectionLost(string why, string message = "Connection lost while travelling: log in again")
	{
		TearDown();
		GD.PrintErr(message.Substring(0, message.IndexOf(':')) + ": " + why);
		// The current player name pre-fills the login, and message shows as an error status.
		ShowMainMenu(_net!.PlayerName, message);
	}

	private void LeaveToMainMenu()
	{
		if (!Online)
		{
			MenuOnly = true;
			_esc.Close(true);
			GD.Print("Main menu: the offline view is left; the scene reloads as the main menu");
			Error error = GetTree().ChangeSceneToFile(string.IsNullOrEmpty(SceneFilePath) ? "res://Main.tscn" : SceneFilePath);
			if (error != Error.Ok)
				GD.PrintErr($"Main menu: the scene could not be reloaded ({error})");
			return;
		}
		string player = _net!.PlayerName;
		// The description is gathered before TearDown, which resets _leavingFor, the cut and
		// _loading. A typical log entry reads "planet, in the landing cut".
		var where = new List<string> { _state.ToString().ToLowerInvariant() };
		if (_leavingFor >= 0)
			where.Add("a Redirect followed");
		if (_cutSurface != null || _cutFrame != null)
			where.Add("in the landing cut");
		if (_loading != null)
			where.Add("a planet generating");
		if (_prefetch.HasValue)
			where.Add(_prefetch.Value.Item1 + "'s ground prefetched");
		TearDown();
		GD.Print($"Main menu: {player} left the game ({string.Join(", ", where)})");
		ShowMainMenu(player);
	}

	private void OnDisconnected(string reason)
	{
		// Once torn down, or while a space departure is in progress, a dropped connection is not
		// reported as lost.
		if (_state is SpaceViewState.None or SpaceViewState.Leaving)
			return;
		// A pending redirect is checked first, because _leavingFor can be set while still on a
		// planet.
		if (_leavingFor >= 0)
		{
			ConnectionLost("the connection a Redirect sent us on ended before its Welcome (" + reason + ")", "Connection lost while travelling: log in again");
			return;
		}
		if (_state == SpaceViewState.Space)
		{
			ConnectionLost("the connection ended in space (" + reason + ")", "Connection lost: log in again");
			return;
		}
		ConnectionLost($"the connection ended on {_net!.Client.Welcome?.PlanetId} ({reason})", "Connection lost: log in again");
	}

	/// <summary>A newer release was published while playing: said in the log, once per release (GameFiles keeps count).</summary>
	private void OnReleaseNoticed(WelcomeInfo welcome, string notice)
	{
		GD.Print($"Release notice on {welcome.PlanetId}: {notice}");
		_ui?.Log(notice);
	}

	/// <summary>Online, a gate's state is what the server's view of this player says of it.</summary>
	private GateState SpaceGateState(StarSystemDef system, SystemBody gate) =>
		HavenPresentation.GateState(_net!.Client.View, system, gate);

	/// <summary>
	/// The UI is created once and reused for every environment, so its handlers are wired only once
	/// and read _state, _selection and _placement at the time they fire.
	/// </summary>
	private GameUi EnsureUi()
	{
		if (_ui != null)
			return _ui;
		_ui = new GameUi { PlayerId = _net!.PlayerId, NoticesSeen = new HavenNoticesSeen(HavenNoticesPath()) };
		AddChild(_ui);
		_ui.Initialize(_net.Client);
		_ui.ResourceKnowledge = _net.Client.ResourceKnowledge;
		_ui.SurveyRequested += () => SetResourceSurveyOverlay(true);
		_ui.SelectedSurveyRequested += BeginSelectedResourceSurvey;
		_ui.SurveyOverlayRequested += SetResourceSurveyOverlay;
		_ui.SelectShipRequested += () =>
		{
			if (_state == SpaceViewState.Space)
			{
				_system?.SelectOwnShip();
				return;
			}
			if (_state != SpaceViewState.Planet || _selection == null)
				return;
			// Clears any armed build type and surface-move click handler before selecting, so the
			// next click is not taken as a placement.
			if (_placement != null)
			{
				_placement.SelectedType = -1;
				_placement.ClickOverride = null;
			}
			_selection.SelectOwnShip();
		};
		_ui.SelectOwnedUnitRequested += id =>
		{
			if (_state != SpaceViewState.Planet || _selection == null)
				return;
			if (_placement != null)
			{
				_placement.SelectedType = -1;
				_placement.ClickOverride = null;
			}
			// The camera turns only when the selection succeeded and the unit is known, and it
			// keeps its current distance and heading.
			if (_selection.SelectOwnedUnit(id) && _net.Client.Units.TryGetValue(id, out var unit))
				_camera.LookAtDirection(Conv.ToGd(_net.Client.PositionOf(unit)).Normalized(), _camera.Distance, _camera.Heading);
		};
		_ui.SelectOwnedStructureRequested += id =>
		{
			if (_state != SpaceViewState.Planet || _selection == null)
				return;
			if (_placement != null)
			{
				_placement.SelectedType = -1;
				_placement.ClickOverride = null;
			}
			// Structures are located by their anchor cell's centre, which needs the loaded surface
			// grid.
			if (_selection.SelectOwnedStructure(id) && _surface != null && _net.Client.Structures.TryGetValue(id, out var structure))
				_camera.LookAtDirection(Conv.ToGd(_surface.Grid.CellCenter(structure.Anchor)).Normalized(), _camera.Distance, _camera.Heading);
		};
		_ui.BuildSelected += kind =>
		{
			// Building starts only when a placement node exists and both the selection and the UI
			// allow it; any drag in progress is cancelled first.
			if (_placement == null || _selection?.CanBuild != true || !_ui.CanBuildFromSelection)
				return;
			_selection.CancelDrag();
			_placement.SelectedType = kind;
			_placement.ClickOverride = null;
		};
		_ui.ClearSelectionRequested += () =>
		{
			if (_placement != null)
			{
				_placement.SelectedType = -1;
				_placement.ClickOverride = null;
			}
			_selection?.ClearSelection();
			_system?.ClearSelection();
		};
		_ui.PlanSelectionRequested += op =>
		{
			// If PlanButton refuses the op, nothing is logged; otherwise a hint is shown for the
			// armed op.
			if (_selection == null || _state != SpaceViewState.Planet || !_selection.PlanButton(op))
				return;
			if (_selection.PlanArmed is { } armed)
				_ui.Log(armed == PlanOp.Guard
					? "Click the post to guard. Esc cancels."
					: "Click the unit to " + (armed == PlanOp.Follow ? "follow" : "escort") + ": yours, or a mutual Friend's. Esc cancels.");
		};
		_ui.MoveSelectionRequested += () =>
		{
			if (_state == SpaceViewState.Space)
			{
				_system?.ArmMove();
				return;
			}
			if (_selection == null || _state != SpaceViewState.Planet)
				return;
			_selection.ArmMoveOrder();
			// The hint is logged only when arming actually took effect.
			if (_selection.MoveArmed)
				_ui.Log(_selection.ShipSelected
					? "Click a surface destination for your ship. Esc cancels."
					: "Click a destination for the selected units. Esc cancels.");
		};
		_ui.LandModeRequested += EnterSurfaceMoveMode;
		_ui.BrowseSystemRequested += BrowseSystem;
		_ui.BrowseGalaxyRequested += OpenGalaxy;
		_ui.BrowsePlanetRequested += id => BrowsePlanet(id, false);
		_ui.CameraToRequested += MovePlayerCamera;
		_ui.SelectSpaceShipRequested += () => _system?.SelectOwnShip();
		_ui.TravelRequested += id =>
		{
			// Planet ids open the planet browser with the travel flag set instead of travelling at
			// once; space ids cancel any surface destination and then travel.
			if (!StarSystems.IsSpace(id))
			{
				BrowsePlanet(id, true);
				return;
			}
			CancelSurfaceDestination();
			_ui.Act("leaving to orbit", () => _net.Client.Travel(id, false, 0));
		};
		_ui.SpaceOrderRequested += Order;
		_ui.Estimate = order =>
		{
			var view = _system;
			// No estimate is available while the space view is missing, frozen or freed.
			if (view == null || view.Frozen || !IsInstanceValid(view))
				return null;
			return view.Estimate(order);
		};
		_ui.TickRate = () =>
		{
			var view = _system;
			if (view == null || !IsInstanceValid(view))
				return 10.0;
			return view.TickRate;
		};
		_ui.FocusRequested += dir =>
			_camera.LookAtDirection(Conv.ToGd(dir).Normalized(), _camera.Distance, _camera.Heading);
		return _ui;
	}

	private void EnterSurfaceMoveMode()
	{
		// Only works on a planet with a current Welcome. The override reads the planet id when the
		// click happens and returns true to consume that click.
		if (_placement == null || _net?.Client.Welcome == null || _state != SpaceViewState.Planet)
			return;
		_selection?.CancelDrag();
		_placement.SelectedType = -1;
		_placement.ClickOverride = cell =>
		{
			QueueSurfaceMove(_net.Client.Welcome.PlanetId, cell);
			return true;
		};
		_ui?.ClosePanel();
		_ui?.Log("Click a surface destination. The construction ship will hover there. Esc cancels.");
	}

	private void OnEnvironmentEntered(WelcomeInfo w)
	{
		// While the travel camera is held, the galaxy and planet browsers stay open across the
		// arrival.
		if (!_travelCameraHeld)
		{
			CloseGalaxyCore(false);
			ClosePlanetBrowse();
		}
		_envTimer = 0;
		_arrivedAt = 0;
		_leavingFor = -1;
		_routeSent = false;
		// Automation flags are cleared so that the automatic steps can run again in each
		// environment.
		_autoSpawned = _autoMoved = _autoShipLanded = _autoBuilt = _aimed = false;
		_structuresShown.Clear();
		_husksShown.Clear();
		_events.Reset();
		_unitView?.QueueFree();
		_unitView = null;
		_shipView?.QueueFree();
		_shipView = null;
		_selection?.ClearSelection();
		_selection?.QueueFree();
		_selection = null;
		_ui?.SetSelection(Array.Empty<int>(), null, false);
		if (_mainMenu != null)
		{
			_mainMenu.QueueFree();
			_mainMenu = null;
		}
		// One ReleaseWatch is kept per login; ShowMainMenu frees it.
		if (_watch == null)
		{
			_watch = new ReleaseWatch { Name = "ReleaseWatch", Files = Files, Gateway = _lastGateway ?? "", Pin = _lastPin ?? "" };
			_watch.Noticed += notice => OnReleaseNoticed(w, notice);
			AddChild(_watch);
		}
		// The HUD is hidden only when the hud argument is exactly "off".
		_hud.Visible = _args.GetValueOrDefault("hud") != "off";
		_hud.Position = new Vector2(16, 112);
		var ui = EnsureUi();
		ui.Visible = true;
		ui.PlayerId = _net!.PlayerId;
		ui.ServerKey = _net.GatewayUrl;
		// An id with no known star system falls back to Haven.
		_starSystem = StarSystems.Of(w.PlanetId) ?? StarSystems.Haven;
		ui.System = _starSystem;
		_radarKey = null;
		if (StarSystems.IsSpace(w.PlanetId))
		{
			ClearPlanet();
			_loading = null;
			DropPrefetch();
			ui.SurveyPlacement = null;
			ui.SetMode(true, null);
			_system?.QueueFree();
			var layout = SpaceLayout.Of(_starSystem);
			// With no entry kind, the enum's default value is used.
			SpacePlaceKind entry = _net.Client.EntryKind.GetValueOrDefault();
			Vec3d? focus = null;
			// Arriving from a planet focuses on the top of that planet's column for this player.
			// Arriving by gate focuses on the gate between the new and previous systems. Otherwise
			// focus stays null.
			switch (entry)
			{
				case SpacePlaceKind.Planet when _lastPlanetId != null && layout.PlanetOf(_lastPlanetId) is { } planet:
					focus = planet.Column(_net.PlayerId).Top;
					break;
				case SpacePlaceKind.Gate when _lastSystem != null && GateRules.GateBetween(_starSystem, _lastSystem) is { } body && layout.GateOf(body.Id) is { } gate:
					focus = gate.Centre;
					break;
			}
			// A local copy is captured, so the gate-state lambda keeps this system even after
			// _starSystem changes.
			var system = _starSystem;
			_system = new SystemView
			{
				System = system,
				MyPlayerId = _net.PlayerId,
				Source = new OnlineSpaceSource(_net.Client),
				Entry = entry,
				EntryFocus = focus,
				GateStateOf = body => SpaceGateState(system, body),
				GlobeDetail = GlobeDetail,
				DrawGlobes = GlobesOn,
				PlaceholderStation = PlaceholderStation,
				AutomaticFlightCamera = false,
			};
			WireView(_system);
			if (Vec2Arg("mouse") is { } mouse)
				_system.MouseOverride = mouse;
			if (_args.ContainsKey("ctrl"))
				_system.CtrlOverride = true;
			AddChild(_system);
			EnterSpaceState();
			RestorePlayerCamera(w);
			_starterShipSelectionPending = true;
			if (_planetBrowse != null && _planetBrowse.System.Id == _starSystem.Id)
				_planetBrowse.UseSpaceSource(new OnlineSpaceSource(_net.Client));
			if (_args.TryGetValue("space-cam", out var preset) && !_system.CameraPreset(preset))
				GD.PrintErr("--space-cam=" + preset + ": start, dock:collar <k>, dock:hub <k>, follow[:<id>] or overview");
			_lastSystem = _starSystem;
			_lastPlanetId = null;
			_status = "";
			ContinueSurfaceMove(w.PlanetId);
			string? spaceRequested = _planetBrowse?.RequestedPlanetId;
			if (spaceRequested != null)
				RequestBrowseColonyLandmarks(spaceRequested);
			MaskBrowseBacking();
			return;
		}
		_lastPlanetId = w.PlanetId;
		_lastSystem = _starSystem;
		// Only a live space view is freed here; a frozen view left by OnLeaving stays in place.
		if (_system is { Frozen: false })
		{
			_system.QueueFree();
			_system = null;
		}
		// For an id not found in Worlds.All, a status is set and no ground is loaded.
		int index = Worlds.All.ToList().FindIndex(p => p.Id == w.PlanetId);
		if (index < 0)
		{
			_status = "unknown planet " + w.PlanetId;
			return;
		}
		LoadPlanet(index);
		ContinueSurfaceMove(w.PlanetId);
		string? requested = _planetBrowse?.RequestedPlanetId;
		if (requested != null)
			RequestBrowseColonyLandmarks(requested);
	}

	private void OnLeaving()
	{
		if (_selection != null)
		{
			_selection.ClearSelection();
			_selection.Enabled = false;
		}
		if (_placement != null)
		{
			_placement.SelectedType = -1;
			_placement.ClickOverride = null;
		}
		ResetResourceSurveyOverlay();
		CloseGalaxyCore(false);
		ClosePlanetBrowse();
		_ui?.ForgetPending();
		ResetOrders();
		ResetCombat();
		// Zero marks travel as pending. Only a live space view is frozen and switches the state to
		// Leaving; a planet stays in the Planet state.
		_leavingFor = 0;
		if (_state != SpaceViewState.Space || _system == null)
			return;
		_system.Freeze();
		_state = SpaceViewState.Leaving;
	}

	/// <summary>
	/// Frees every planet-surface node and drops _surface; _selection itself is only cleared, not
	/// freed.
	/// </summary>
	private void ClearPlanet()
	{
		_selection?.ClearSelection();
		ResetResourceSurveyOverlay();
		EndCut();
		DropCutLight();
		_renderer?.QueueFree();
		_renderer = null;
		if (_ui != null)
			_ui.SurveyPlacement = null;
		_placement?.QueueFree();
		_placement = null;
		_ocean?.QueueFree();
		_ocean = null;
		_shipView?.QueueFree();
		_shipView = null;
		_surface = null;
		_miningCard.Visible = false;
	}

	/// <summary>
	/// Reuses generated ground when a live or dropped prefetch is for the same planet and did not
	/// fault; otherwise it generates on a worker thread, producing geometry only when online.
	/// </summary>
	private void LoadPlanet(int index)
	{
		ClearPlanet();
		_planetIndex = index;
		var def = Worlds.All[index];
		ulong doneMs = 0;
		(string PlanetId, Task<PlanetSurface> Task, ulong Started)? baked = null;
		if (_prefetch is { } prefetch && prefetch.Item1 == def.Id && !prefetch.Item2.IsFaulted)
		{
			baked = prefetch;
			// Only a live prefetch has a recorded finish time. A dropped one leaves doneMs at 0,
			// so the log falls back to the task's status.
			doneMs = _prefetchDoneMs;
			_prefetch = null;
		}
		else if (_prefetchDropped is { } dropped && dropped.Item1 == def.Id && !dropped.Item2.IsFaulted)
		{
			baked = dropped;
			_prefetchDropped = null;
		}
		if (baked is { } ready)
		{
			DropPrefetch();
			_loading = ready.Task;
			ulong now = Time.GetTicksMsec();
			// Example: started at 1000 ms, done at 4500 ms and now 6000 ms gives "in 3.50 s, 1.5 s
			// before this".
			GD.Print("Landing on " + def.DisplayName + ": its ground was generated during the flight, "
				+ (doneMs > 0
					? $"in {(doneMs - ready.Started) / 1000d:0.00} s, {(now - doneMs) / 1000d:0.0} s before this"
					: ready.Task.IsCompleted
						? $"started {(now - ready.Started) / 1000d:0.0} s ago and done"
						: $"started {(now - ready.Started) / 1000d:0.0} s ago and not finished yet"));
		}
		else
		{
			DropPrefetch();
			bool geometryOnly = Online;
			_loading = Task.Run(() => new PlanetSurface(geometryOnly ? TerrainGenerator.GenerateGeometry(def) : TerrainGenerator.Generate(def)));
		}
		// No "Generating" status is shown if the ground is already done or the view is leaving.
		_status = _loading.IsCompleted || _state == SpaceViewState.Leaving ? "" : "Generating " + def.DisplayName + "…";
	}
}
