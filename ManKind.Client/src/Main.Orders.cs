using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Units;
using ManKind.Net;
using PlanEnd = ManKind.Sim.Units.PlanEnd;

namespace ManKind.Client;

public partial class Main
{
	private void ContinueSurfaceMove(string environment)
	{
		if (_surfaceDestination is not { } target)
			return;
		// A stage that differs from the one expected means travel went somewhere else, so the
		// whole destination is dropped.
		if (environment != _surfaceTravelStage)
		{
			CancelSurfaceDestination();
			return;
		}
		// The previous hop's request is answered, so it is cleared before the next move or hop may
		// set a new one.
		_surfaceTravelRequest = null;
		if (environment == target.Environment)
		{
			SubmitSurfaceMove(selectShip: true);
			return;
		}
		// Only the home system's space stage may go on to the target world; any other stage
		// cancels the trip.
		if (StarSystems.IsSpace(environment) && environment == _starSystem.SpaceEnvironmentId)
			BeginSurfaceTravel(target.Environment);
		else
			CancelSurfaceDestination();
	}

	private int? SubmitSurfaceMove(
		Action<CommandResult>? completed = null,
		Func<CommandResult, bool>? quiet = null,
		Func<CommandResult, string?>? explain = null,
		bool selectShip = true)
	{
		if (_surfaceDestination is not { } target || _net is null)
			return null;
		// The destination is consumed before the send; the focus is kept only when the ship will
		// arrive on a different world than the one displayed.
		_surfaceDestination = null;
		_surfaceTravelStage = null;
		_surfaceFocus = _surface?.Terrain.Definition.Id == target.Environment ? null : target;
		_selectSurfaceShip = selectShip;
		// With no UI nothing is sent, but the destination is already cleared, so the move is
		// abandoned and not retried.
		if (_ui is null)
			return null;
		int? request = null;
		_ui.Act("moving ship to selected surface position", () =>
		{
			int queued = _net.Client.MoveShip(target.Cell);
			_surfaceTravelRequest = queued;
			request = queued;
			return queued;
		}, completed, quiet, explain);
		return request;
	}

	private void SurfaceMoveCompleted(int request, CommandResult result, int _)
	{
		// Answers to older requests, and accepted answers, are ignored; only a refusal of the
		// current request cancels the trip.
		if (request != _surfaceTravelRequest || result == CommandResult.Ok)
			return;
		CancelSurfaceDestination();
	}

	private void CancelSurfaceDestination()
	{
		_surfaceFocus = _surfaceDestination = null;
		_surfaceTravelRequest = null;
		_surfaceTravelStage = null;
		_selectSurfaceShip = false;
	}

	private CellId SurfaceArrivalFocus(CellId fallback, PlanetSurface surface)
	{
		// The stored focus applies only to the world it was meant for, and is used once.
		if (_surfaceFocus is not { } target || target.Environment != surface.Terrain.Definition.Id)
			return fallback;
		_surfaceFocus = null;
		return target.Cell;
	}

	private void SelectArrivedSurfaceShip(PlanetClient client)
	{
		if (!_selectSurfaceShip || client.View.ShipLanded is null || _selection is null)
			return;
		// The flag stays set until selection succeeds, so later arrivals keep trying.
		if (_selection.SelectOwnShip())
			_selectSurfaceShip = false;
	}

	/// <summary>The order loop's clock — Godot's monotonic one, so a clock stepped backwards
	/// mid-session cannot stall it.</summary>
	private static double OrderClock => Time.GetTicksMsec() / 1000.0;

	/// <summary>No order is waiting on the server, and none is still owed to it: nothing has been
	/// sent (the grid is checked each tick), nothing is airborne, and nothing is queued. is-idle
	/// reads these as a set and must always match.</summary>
	private bool OrdersSettled => _orders.Settled && !_shiftRoute.InFlight && _shiftRoute.Pending.Count == 0;

	/// <summary>
	/// Line-by-line validation negotiates against ground that has not arrived yet, so the first
	/// contact must be the whole finished set, and the rest must queue behind it rather than
	/// cancel it — Add is the established plan op for exactly that. Non-queueing validation after a
	/// complete cost-free rejection deliberately reacquires its snapshot so the player may edit his
	/// plan; the queued add therefore still reaches the server after rejected placeholders.
	/// </summary>
	private void SurfaceOrdered(SurfaceOrder order)
	{
		if (!Online || _net is null || order.Steps.Count == 0)
			return;
		HookPlans(_net.Client);
		if (order.Extends)
		{
			var first = order.Steps[0];
			// An extending order queues its first step as a route addition ahead of the chain,
			// using the first point when there is one and the goal otherwise; any other order
			// drops the queued route.
			_shiftRoute.Add(first.Units, first.Op, first.Points is { Length: > 0 } ? first.Points[0] : first.Goal, first.Target);
		}
		else
			_shiftRoute.Reset();
		// Structure checks are taken from the live client at the moment of the check, not from a
		// copy made when the order starts.
		_orders.StructureSeen = id => _net.Client.Structures.ContainsKey(id);
		_orders.Start(order, OrderClock);
		if (_orders.Unresolved)
			_ui?.Log(StillSaving);
		PollOrders();
	}

	/// <summary>The order loop's clock arm: send the chain's next step when its time comes, and
	/// keep saying so while the last one is still unknown. Idle call when there is no chain, no
	/// world, or no server — so the caller need not ask.</summary>
	private void PollOrders()
	{
		if (_net is null) return;
		HookPlans(_net.Client);
		var now = OrderClock;
		if (_orders.Due(now) is { } step)
			SendStep(step, now);
		// The notice is logged only when the unresolved state turns on, never on every poll, and
		// the flag lets the next rise log it again.
		if (_orders.Unresolved != _ordersUnresolvedSaid)
		{
			// The relief lands in the same frame the order does, and says nothing of its own.
			_ordersUnresolvedSaid = _orders.Unresolved;
			if (_ordersUnresolvedSaid)
				_ui?.Log(StillSaving);
		}
	}

	/// <summary>Every reason to forget what was saying has to do the same two things.</summary>
	private void ResetOrders()
	{
		_orders.Reset();
		_shiftRoute.Reset();
		_ordersUnresolvedSaid = false;
	}

	/// <summary>Subscribed once per connection, for the life of the world: <c>AttackDone</c> above
	/// is built for holding a clock open, and a plan's end is the same fact carried fleet-wide. A
	/// guard that keeps a raid out of harm's way or one ship finishing a Follow says so without the
	/// one question an attack cannot: for every plan the answer is redundant with what the player
	/// just did or just saw, and said here once, from one place.</summary>
	private void HookPlans(PlanetClient client)
	{
		// Handlers are attached only once per client instance; a new client, as after a reconnect,
		// gets its own fresh subscriptions.
		if (_plansHooked == client)
			return;
		_plansHooked = client;
		client.CommandCompleted += (request, result, value) => _shiftRoute.Answered(request, result, value);
		client.PlansReceived += table =>
		{
			foreach (var plan in table.Where(p => p.State == PlanState.Ended))
			{
				var words = PlanEndWords(plan);
				if (words != null)
					_ui?.Log(words);
			}
		};
	}

	private static string? PlanEndWords(PlanRecord plan)
	{
		var noun = plan.Op switch
		{
			PlanOp.Waypoints => "Route",
			PlanOp.Patrol => "Patrol",
			PlanOp.Follow => "Follow",
			PlanOp.Dock => "Dock",
			PlanOp.Board => "Board",
			PlanOp.Escort => "Escort",
			PlanOp.Guard => "Guard",
			PlanOp.Attack => "Attack",
			_ => "Plan",
		};
		// A gone attack target is checked before the general switch, so Attack never receives the
		// generic "unit it kept with" wording.
		if (plan.Op == PlanOp.Attack && plan.End == PlanEnd.TargetGone)
			return "Attack over: its target is gone";
		return plan.End switch
		{
			// A second attack on the same unit — the shot loop's end, and no news anybody wants.
			PlanEnd.Replaced => null,
			PlanEnd.Refused => $"{noun} on arrival: {plan.Refusal}",
			PlanEnd.Done => plan.Op switch { PlanOp.Dock => "Docked on arrival", PlanOp.Board => "Boarded on arrival", _ => $"{noun} done" },
			PlanEnd.Sheltered => "Guard sheltered: every vehicle parked out of the raid's way (undock them when it is over)",
			PlanEnd.Stopped => $"{noun} stopped",
			PlanEnd.MembersGone => $"{noun} ended: its vehicles left the map",
			PlanEnd.TargetGone => $"{noun} ended: the unit it kept with is gone",
			PlanEnd.AllianceEnded => $"{noun} ended: no longer mutual Friends",
			PlanEnd.NoWay => $"{noun} ended: no way to what is left of it",
			PlanEnd.ShipGone => "Board ended: the ship left",
			PlanEnd.ShipWait => "Board ended: the ship kept flying",
			PlanEnd.TargetLost => "Attack ended: no radar of yours has seen its target for 10 s",
			_ => $"{noun} ended",
		};
	}

	/// <summary>
	/// One step, resolved against the ground it will run on now rather than the ground the batch
	/// was authored against: a unit that was boarded or plugged in since the order is omitted, and
	/// a step with nothing left to do is not sent at all — the chain moves on. A step that was
	/// simply sent is walked forward by <see cref="PollOrders"/>; one that was not is left at its
	/// place to retry.
	/// </summary>
	private void SendStep(OrderStep step, double now)
	{
		var client = _net!.Client;
		var interrupt = step.Kind == StepKind.MoveShip;
		var what = interrupt ? "MoveShip" : What(step);
		int request = 0;
		bool retrying = false;
		CommandResult answer = CommandResult.Ok;
		// Whatever ui.Act reports comes back on the exact instant it already answered — gating
		// anything on it would take out every order after the first (the 0096 lesson); a refusal
		// seen here is the step's authoritative answer, so one that did not arrive leaves it owed.
		if (step.Kind == StepKind.MoveShip)
		{
			// A ship move goes through the tracked surface path instead of ui.Act, and when no
			// request id comes back the step stays in place to be retried.
			if (QueueTrackedSurfaceMove(
				    client.Welcome!.PlanetId,
				    step.Goal,
				    Confirmed,
				    Resubmit,
				    OrderNotice,
				    selectShip: false) is { } movementRequest)
			{
				request = movementRequest;
				_orders.Sent(request, now);
			}
			else
				_orders.NotSent();
			return;
		}
		if (_ui is null)
		{
			_orders.NotSent();
			return;
		}
		RouteOrder? waypoint = null;
		if (step.Kind == StepKind.Waypoint)
		{
			// A waypoint step takes the next queued route order; with none queued the step is not
			// sent and stays owed.
			waypoint = _shiftRoute.Next();
			if (waypoint is null)
			{
				_orders.NotSent();
				return;
			}
		}
		Func<int> send = step.Kind switch
		{
			StepKind.MoveUnits => () => client.MoveUnits(step.Units, step.Goal),
			StepKind.DockUnit => () => client.DockUnit(step.Units[0], step.Target),
			StepKind.DockNear => () => client.UnitOrder(PlanOp.Dock, 0, step.Units, Array.Empty<CellId>(), step.Target),
			StepKind.LoadShip => () => client.LoadShip(0, default, 0, step.Units, step.Target),
			StepKind.TransferShipVehicles => () => client.TransferShipVehicles(step.Target),
			StepKind.RepairStructure => () => client.RepairStructure(step.Target),
			StepKind.Attack => () => client.Attack(step.Units, new CombatRef(CombatRefKind.Stray, step.Target)),
			StepKind.UnitOrder or StepKind.SetPolicy => () => client.UnitOrder(step.Op, 0, step.Units, step.Points ?? Array.Empty<CellId>(), step.Target),
			StepKind.Waypoint => () => client.UnitOrder(waypoint!.Op, waypoint.Plan, waypoint.Units, waypoint.Points, waypoint.Target),
			_ => throw new ArgumentOutOfRangeException(nameof(step), step.Kind, null),
		};
		if (waypoint is not null)
			what = WaypointWords(waypoint);
		// request is assigned inside the send callback, so Confirmed reads whatever id the send
		// produced.
		_ui.Act(what, () => request = send(), Confirmed, Resubmit, OrderNotice);
		if (waypoint is not null)
			_shiftRoute.Sent(request, waypoint);
		// The step is in flight until its answer reaches Confirmed, so the chain sends nothing else.
		_orders.Sent(request, now);
		return;

		// The step stays pending and the queue stays held while its order is still retrying — or
		// has not been told anything yet: a second order racing two that are pending on the server
		// would resolve against ground that has not been built yet, which is exactly what the
		// chain exists to prevent.
		void Confirmed(CommandResult result)
		{
			answer = result;
			// A rejection drops the step rather than leaving it owed, so the chain moves past it.
			if (result == CommandResult.NotHere)
				_orders.Dropped();
			else if (request != 0 && (retrying || !Applied(request)))
				_orders.Sent(request, now);
		}

		// Backpressure is resent by the chain after its backoff, so it logs nothing.
		bool Resubmit(CommandResult result) => result == CommandResult.RateLimited;

		// The chain's own refusals read as such; anything else keeps the usual words.
		string OrderNotice(CommandResult result) =>
			result == CommandResult.Busy ? "the other side is busy: the order stops here" : null;

		// Hands the step's answer to the chain; it advances, backs off for a resend, or stops.
		bool Applied(int id)
		{
			_orders.Answered(id, answer, OrderClock);
			return true;
		}
	}

	/// <summary>The step's resolved plan op, named for whatever just happened. What the player
	/// sees is what the step did, which is rarely what they typed: the transfer is what a backed-up
	/// shift becomes once the ship has reached it, and a third of its steps are the deposits and
	/// loads the transfer turns out to owe.</summary>
	private string What(OrderStep step)
	{
		var client = _net!.Client;
		var name = client.Structures.TryGetValue(step.Target, out var structure)
			? StructureCatalog.Get(structure.Kind).Name
			: $"#{step.Target}";
		var noun = $"{step.Units.Length} vehicle{(step.Units.Length == 1 ? "" : "s")}";
		return step.Kind switch
		{
			StepKind.MoveUnits => $"{step.Units.Length} unit(s) moving",
			StepKind.DockUnit => $"{(client.Units.TryGetValue(step.Units[0], out var unit) ? UnitCatalog.Get(unit.Kind).Name : "vehicle")} #{step.Units[0]} parked in {name}",
			StepKind.DockNear => $"vehicles within {30.0:0} m parked in {name}",
			StepKind.LoadShip => $"{step.Units.Length} vehicle(s) boarded",
			StepKind.TransferShipVehicles => $"hold unloaded into {name}",
			StepKind.RepairStructure => $"repair of {name} ordered",
			StepKind.Attack => $"{noun} attacking the {(client.Hostiles.TryGetValue(step.Target, out var hostile) ? HostileCatalog.Get(hostile.Kind).Name : "Stray")}",
			// The plan op decides the words, not the path: an unparked ground vehicle's order
			// leaves on MoveUnits too, and "on a route" is a lie for the one a player just used on
			// the working-vehicle list.
			StepKind.UnitOrder or StepKind.SetPolicy => step.Op switch
			{
				PlanOp.Dock => $"{noun} on their way to park in {name}",
				PlanOp.Board => $"{noun} on their way to board the ship",
				PlanOp.Patrol => $"{noun} patrolling {step.Points?.Length ?? 0} points",
				PlanOp.Follow => $"{noun} following #{step.Target}",
				PlanOp.Escort => $"{noun} escorting #{step.Target}",
				PlanOp.Guard => $"{noun} guarding a post",
				PlanOp.Stop => $"{noun} stopped",
				_ => $"{noun} on a route",
			},
			_ => step.Kind.ToString(),
		};
	}

	/// <summary>A waypoint says what it adds and what the combination becomes — "a waypoint added"
	/// over attack #41 and "a waypoint added, then attack #41" are the same sentence about
	/// different worlds, and the second is the one that gets read.</summary>
	private string WaypointWords(RouteOrder order)
	{
		var adds = order.Points.Length == 1 ? "a waypoint" : $"{order.Points.Length} waypoints";
		var becomes = order.Op switch
		{
			PlanOp.Dock => _net!.Client.Structures.TryGetValue(order.Target, out var structure) ? ", then park in " + StructureCatalog.Get(structure.Kind).Name : ", then park",
			PlanOp.Board => ", then board the ship",
			_ => "",
		};
		return order.Points.Length == 0 ? $"route ends{becomes}" : $"{adds} added{becomes}";
	}

	/// <summary>Place this instance's fork-private file under <c>user://</c>, alongside settings.
	/// Without an explicit path ManKindClient.Roster falls back to configuration and Godot's
	/// mutable <c>user://</c>, which is external process-global state.</summary>
	private void ConfigureRosterCache()
	{
		if (_net is null || GameSettings.FilePath is not { } settings) return;
		var path = settings.StartsWith("user://", StringComparison.Ordinal) ||
			settings.StartsWith("res://", StringComparison.Ordinal)
			? ProjectSettings.GlobalizePath(settings)
			: settings;
		// The folder name is the uppercase hex SHA-256 of the gateway URL, 64 characters, so each
		// gateway gets its own roster cache and any URL is a valid path segment.
		var gateway = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
			System.Text.Encoding.UTF8.GetBytes(_net.GatewayUrl)));
		_net.Client.RosterCacheDirectory = Path.Combine(Path.GetDirectoryName(path)!, "space-rosters", gateway);
	}

	private void MovePlayerCamera(string environment)
	{
		if (!Online || _net?.Client.Welcome is not { } welcome || _leavingFor >= 0)
			return;
		if (welcome.PlanetId == environment)
		{
			// Going home retires everything the detour broke: the galaxy placed the world's
			// children beside it, and the planet's pickables raised their limits to answer
			// for them. Shutting hands the orbital child back and lowers both — here is
			// where the traveller looks again.
			CloseGalaxyCore(false);
			ClosePlanetBrowse();
			return;
		}
		ReportPlayerCamera(force: true);
		_followedHull = null;
		if (_ui is not null)
			_ui.FollowDestination = null;
		_ui?.Act($"viewing {Worlds.ById(environment)?.DisplayName ?? StarSystems.BySpaceEnvironment(environment)?.Name ?? environment}", () => _net.Client.CameraTo(environment));
	}

	private void ReportPlayerCamera(bool force = false)
	{
		// Without force, reports are spaced at least half a second apart; the timer is reset only
		// once a report actually goes through.
		if (!Online || _net?.Client.Welcome is not { } welcome || _leavingFor >= 0 || (!force && _cameraReportTimer < 0.5))
			return;
		_cameraReportTimer = 0;
		if (_starterShipSelectionPending && _net.Client.HasView && _net.Client.MyShip is not null)
		{
			_starterShipSelectionPending = false;
			if (_net.Client.View.Introduction != StarterIntroduction.CollectBuilder)
				_system?.SelectOwnShip();
		}
		_followedHull = _state == SpaceViewState.Space && _system?.CameraState.Following is not null
			? _net.Client.SelectedHull
			: null;
		if (_ui is not null)
		{
			var hull = _followedHull;
			var following = hull is { } identity ? _net.Client.Fleet.FirstOrDefault(ship => ship.Hull == identity) : null;
			_ui.FollowDestination = following is not null && following.Environment != welcome.PlanetId
				? following.Environment : null;
		}
		CellId? cell = null;
		// A frozen system is still arriving, so its camera pose is not reported until it thaws.
		if (_state == SpaceViewState.Space && _system is { Frozen: false } flying)
		{
			_net.Client.CameraAt(new(welcome.PlanetId, flying.CameraPose, null, 0));
			return;
		}
		if (_state == SpaceViewState.Planet && _surface is not null && _camera is not null)
		{
			cell = _surface.Grid.CellOf(_camera.Focus.ToSim());
			// The view radius is twice and a half the camera distance, held between 120 and 1500:
			// a distance of 100 asks for 250, one of 20 asks for 120, one of 800 asks for 1500.
			_net.Client.SendView(cell.Value, Math.Clamp(_camera.Distance * 2.5f, 120f, 1500f));
			_net.Client.CameraAt(new(welcome.PlanetId, null, cell.Value, _camera.Distance));
		}
	}

	/// <summary>Leaving a world stores its framing in the character model. The saved pose is a
	/// request for the renderer to resolve on entry — widening a stale band rather than writing
	/// derived state back into the movement model.</summary>
	private void RestorePlayerCamera(WelcomeInfo welcome)
	{
		// A place saved for another world is ignored.
		if (welcome.CameraPlace is not { } place || place.Environment != welcome.PlanetId) return;
		// Orbit has no safe apply path while the system is still arriving; mutating it here would
		// be undone by its freeze when the requested place has been checked in on time. Only the
		// ground view can legally be framed before that warmup.
		if (_system is { Frozen: false } system && place.Space is { } pose)
		{
			system.CameraState.Set(pose);
			return;
		}
		if (_surface is not null && place.PlanetCell is { } cell)
		{
			_camera!.StopGlide();
			// A stored radius of zero or less falls back to 180.
			_camera.LookAtDirection(Conv.ToGd(_surface.Grid.CellCenter(cell)), place.Radius > 0 ? place.Radius : 180);
		}
	}

	/// <summary>Both homes may predate the current snapshot, so every generation path turns on in one
	/// place — the planet's other renderers learn a surface has knowledge only through this line.</summary>
	/// <remarks>
	/// Null means "no map of what is known" (offline, or nothing heard yet), which is exactly what
	/// the renderer treats as "everything known". This is a screen-only pin: the S key re-pins but
	/// leaves gameplay using <see cref="PlanetSurface.Resource"/>.
	/// </remarks>
	private void AttachResourceKnowledge(PlanetSurface surface)
		=> surface.ResourceKnowledge = Online ? _net.Client.ResourceKnowledge : null;

	/// <summary>Enter or leave the no-live-source survey pin. Entering only requests an overlay:
	/// the card and legend appear when the selected object provides current live radar survey data.
	/// Offline and not-yet-heard-surveyduration-0 give a persistent reason; ordinary radar remains the default overlay.</summary>
	private void SetResourceSurveyOverlay(bool active)
	{
		// The overlay is not changed while browsing a planet, so the browse view is unaffected.
		if (_surface is null || _planetBrowse is not null) return;
		EnsureSurveyOverlayState();
		_surveyOverlayState.SetManual(active);
		if (active)
			CancelPlacementForSurvey();
		ApplySurveyOverlayState();
	}

	private void BeginSelectedResourceSurvey()
	{
		if (_surface is null || _planetBrowse is not null) return;
		EnsureSurveyOverlayState();
		_surveyOverlayState.ResumeSelection();
		CancelPlacementForSurvey();
		ApplySurveyOverlayState();
	}

	/// <summary>Selection survey and placement both listen to the same map click. Entering
	/// survey must not leave one armed: clicking and moving the colony would still mutate it.</summary>
	private void CancelPlacementForSurvey()
	{
		if (_placement is not null)
		{
			_placement.SelectedType = -1;
			_placement.ClickOverride = null;
		}
	}

	private void EnsureSurveyOverlayState()
	{
		// Overlay state belongs to one surface; on a new surface it is reset from that surface's
		// current overlay flag.
		if (ReferenceEquals(_surveyOverlaySurface, _surface))
			return;
		_surveyOverlaySurface = _surface;
		_surveyOverlayState.Reset(_surface?.SurveyOverlay ?? false);
	}

	private void ApplySurveyOverlayState()
	{
		if (_surface is null)
			return;
		var active = _surveyOverlayState.Active;
		// The renderer is invalidated only on a real change, since SetSurveyOverlay runs on every
		// selection update.
		var changed = _surface.SurveyOverlay != active;
		_surface.SetSurveyOverlay(active);
		if (_ui is not null)
			_ui.SurveyOverlayActive = active;
		if (changed)
			_renderer?.Invalidate();
	}

	private void SetManualResourceOverlay(ResourceType? resource)
	{
		if (_surface is null)
			return;
		EnsureSurveyOverlayState();
		// A manual resource overlay replaces the survey overlay, so the manual survey request is
		// turned off.
		_surveyOverlayState.SetManual(false);
		_surface.SetOverlay(resource);
		if (_ui is not null)
			_ui.SurveyOverlayActive = false;
		_renderer?.Invalidate();
	}

	private void SurfaceSelectionChanged(
		PlanetClient client,
		int playerId,
		IReadOnlyCollection<int> units,
		int? structure,
		bool ship)
	{
		_ui?.SetSelection(units, structure, ship);
		SetSelectionSurveyOverlay(client, playerId, units, ship);
	}

	private void SetSelectionSurveyOverlay(
		PlanetClient client,
		int playerId,
		IReadOnlyCollection<int> units,
		bool ship)
	{
		if (_surface is null)
			return;
		EnsureSurveyOverlayState();
		var hasOperationalSurveyer = ship && client.ShipPositionOf(playerId, _surface.Grid) is not null
			|| units.Any(id => client.Units.TryGetValue(id, out var unit) &&
			                  unit.Owner == playerId &&
			                  (int)unit.Kind < UnitCatalog.All.Length &&
			                  UnitCatalog.Get(unit.Kind) is { RadarMeters: > 0 } spec &&
			                  client.View.UnitDamage.GetValueOrDefault(id) < spec.Hp);
		_surveyOverlayState.Select(hasOperationalSurveyer);
		ApplySurveyOverlayState();
	}

	private void ResetResourceSurveyOverlay()
	{
		// Falls back to the last surveyed surface so its overlay is still cleared after the
		// current surface is gone.
		var surface = _surface ?? _surveyOverlaySurface;
		if (surface is not null)
		{
			var changed = surface.SurveyOverlay || surface.MiningOverlay;
			surface.SetSurveyOverlay(false);
			surface.SetMiningOverlay(false);
			if (changed)
				_renderer?.Invalidate();
		}
		_surveyOverlaySurface = null;
		_surveyOverlayState.Reset();
		if (_ui is not null)
		{
			_ui.SurveyOverlayActive = false;
			_ui.MiningSurveyActive = false;
		}
		if (_miningCard is not null)
			_miningCard.Visible = false;
	}

	private void UpdateResourceSurvey(PlanetClient client)
	{
		if (_surface is null)
			return;
		var knowledge = client.ResourceKnowledge;
		_surface.ResourceKnowledge = knowledge;
		if (_selection is not null)
		{
			var welcome = client.Welcome;
			// Player id prefers the welcome, then the UI, then 0.
			SetSelectionSurveyOverlay(client, welcome?.PlayerId ?? _ui?.PlayerId ?? 0,
				_selection.Selected, _selection.ShipSelected);
		}
		if (_ui is not null)
		{
			_ui.ResourceKnowledge = knowledge;
			_ui.SurveyOverlayActive = _surface.SurveyOverlay;
			// Hover inspection is skipped while the pointer is over a GUI control.
			if (GetViewport().GuiGetHoveredControl() is null)
				_ui.InspectSurveyCell(_placement?.HoverCell);
		}
	}

	private void RetainTravelCamera()
	{
		if (_planetBrowse is not null || _galaxyMap is not null)
		{
			_travelCameraHeld = true;
			return;
		}
		if (_state == SpaceViewState.Planet && _surface is not null && _renderer is not null)
		{
			var surface = _surface;
			var renderer = _renderer;
			var camera = _camera!;
			var ocean = _ocean;
			var colonies = _net?.Client.Structures.Values;
			var browse = EnsurePlanetBrowse();
			if (browse is null)
				return;
			// The renderer and ocean are handed to the browse view, so they are taken out of
			// browse visibility and the main scene gets a fresh, inactive orbit camera.
			_browseVisibility.Remove(renderer);
			if (ocean is not null) _browseVisibility.Remove(ocean);
			browse.AdoptPlanet(surface, renderer, camera, ocean);
			browse.SetColonyLandmarks(surface.Terrain.Definition.Id,
				[.. colonies ?? Enumerable.Empty<RemoteStructure>()]);
			_renderer = null;
			_ocean = null;
			_camera = new OrbitCamera { Current = false };
			AddChild(_camera);
			// Leaving the planet is deferred so the browse does not reopen inside the camera's own
			// signal.
			_camera.LeavePlanetRequested += () => Callable.From(BrowseSystem).CallDeferred();
			SetOrbitCamera(false);
			_travelCameraHeld = true;
		}
		else if (_state == SpaceViewState.Space && _system is not null)
		{
			var pose = _system.CameraPose;
			// The frozen source keeps the system view fixed at the current draw tick during
			// travel.
			var source = _system.Source.Freeze(_system.DrawTick);
			var browse = EnsurePlanetBrowse();
			browse?.OpenSystemAt(pose, source);
			_travelCameraHeld = _planetBrowse is not null;
		}
	}

	private void RefreshTravelCamera()
	{
		if (!_travelCameraHeld || _planetBrowse is null || _net?.Client.Welcome is not { } welcome)
			return;
		// The view is handed back only once the arrived world is settled, loaded, and the same
		// planet the browse is showing; otherwise the hold remains.
		if (_state == SpaceViewState.Planet && _renderer is { Settled: true } && _loading is null &&
		    _surface?.Terrain.Definition.Id == welcome.PlanetId && _planetBrowse.DisplayedPlanetId == welcome.PlanetId &&
		    _planetBrowse.Camera is OrbitCamera browse)
		{
			_camera!.StopGlide();
			_camera.LookAtDirection(browse.Focus, browse.Distance, browse.Heading);
			ClosePlanetBrowse();
		}
		else if (_state == SpaceViewState.Space && _planetBrowse.RequestedPlanetId is null &&
		         _planetBrowse.System.Id == _starSystem.Id && _system is not null &&
		         _planetBrowse.SystemCameraPose is { } pose)
		{
			_system.CameraState.Set(pose);
			ClosePlanetBrowse();
		}
	}
}
