using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ManKind.Net;
using ManKind.Net.Update;
using Godot;
using ManKind.Sim.Systems;
using ManKind.Sim.Space;
using ManKind.Sim.Terrain;
using ManKind.Sim.Simulation;

namespace ManKind.Client;

public partial class Main : Node3D
{
    /// <summary>Starts the offline view of the star system with this id, or of the haven when no system has it, with its local traffic set up from the command line. The camera, focus and inspection switches apply only where no place was given for the player.</summary>
    private void StartOfflineSpace(string which, SpacePlace you = null)
    {
        StarSystemDef system = StarSystems.All.FirstOrDefault(s => s.Id == which) ?? StarSystems.Haven;
        _starSystem = system;
        _viewClock = 0;
        ClearPlanet();
        SpaceLayout layout = SpaceLayout.Of(system);
        // --traffic counts the other ships as given. --ships counts the player too, so one is
        // taken off and the result floored at zero: --ships=5 gives 4 and --ships=0 gives 0. With
        // neither switch there are 32. Either value must be a whole number or int.Parse throws.
        int ships = _args.TryGetValue("traffic", out string count) ? int.Parse(count)
            : _args.TryGetValue("ships", out string demo) ? System.Math.Max(0, int.Parse(demo) - 1) : 32;
        ulong seed = ulong.Parse(_args.GetValueOrDefault("seed", "1"));
        bool offline = you == null;
        (int startNear, bool belowCrossing) = you == null ? OfflineTraffic.BerthOf(_args.GetValueOrDefault("you")) : (-2, false);
        int collarCap = _args.TryGetValue("class4", out string b) && int.TryParse(b, out int bb) ? System.Math.Max(0, bb) : 0;
        // A place passed in is kept; only when there is none is one built from --you.
        you ??= OfflineTraffic.YouFrom(layout, _args.GetValueOrDefault("you"));
        // The traffic check builds its own traffic, prints each problem and quits before any view
        // exists, so none of the view switches below matter for it.
        if (_args.TryGetValue("traffic-check", out string within))
        {
            // The horizon is 600 s when the value is missing or not a number. It is read with the
            // invariant culture, so "1.5" means the same on every machine.
            double horizon = double.TryParse(within, NumberStyles.Float, CultureInfo.InvariantCulture, out double hh) ? hh : 600;
            foreach (string problem in SpaceViewChecks.Traffic(new OfflineTraffic(system, ships, seed, you, collarCap, startNear, belowCrossing), horizon)) GD.Print(problem);
            GetTree().Quit(0);
            return;
        }
        OfflineTraffic traffic = new(system, ships, seed, you, collarCap, startNear, belowCrossing);
        if (startNear != -2 && belowCrossing)
            GD.Print($"--you={_args["you"]}: {(traffic.Traffic.StateOf(1, traffic.Tick) == ShipState.Berthed ? "berthed" : "NOT berthed")} at tick {traffic.Tick} ({(traffic.Tick - 1000) / LeavingTimeoutSeconds:0.0} s)");
        if (offline && _args.TryGetValue("advance", out string seconds))
            traffic.FastForward(double.Parse(seconds, CultureInfo.InvariantCulture));
        if (offline && _args.TryGetValue("advance-until", out string until))
        {
            // The split is at the first '+' only. "land+2.5" waits for the moment "land" and then
            // runs 2.5 s further; without '+' nothing more is run.
            string[] name = until.Split('+', 2);
            double more = name.Length > 1 ? double.Parse(name[1], CultureInfo.InvariantCulture) : 0;
            System.Func<OfflineTraffic, bool> moment = OfflineTraffic.Moment(name[0]);
            if (moment == null) GD.PrintErr($"--advance-until={name[0]}: drop:collar|hub:<k>, slide:collar:<k>, berth:collar:<k>, enter:hub:<k>, leave:collar|hub:<k>, climb:<gap>, queue:collar|hub:<k>[:n], land, takeoff, jump or arrive (each may end :you or :class4)");
            else if (traffic.AdvanceUntil(moment, 900)) { traffic.FastForward(more); GD.Print($"--advance-until={until}: tick {traffic.Tick} ({(traffic.Tick - 1000) / LeavingTimeoutSeconds:0.0} s), ship {traffic.MomentShip}"); }
            else GD.PrintErr($"--advance-until={name[0]}: not within 900 s");
        }
        // Pause, advance, viewer and the camera switches only act in an offline run without a
        // given place.
        traffic.Paused = offline && _args.ContainsKey("pause");
        _offline = traffic;
        // The old view is freed before the new one takes its place, so two views never stay in the
        // tree.
        _system?.QueueFree();
        // The viewer is player 1 unless --viewer is a whole number.
        int viewer = offline && _args.TryGetValue("viewer", out string seat) && int.TryParse(seat, out int player) ? player : 1;
        _system = new SystemView { System = system, MyPlayerId = viewer, Source = traffic,
            Entry = you.Kind,
            GateStateOf = b => GateRules.IsClosed(system, b, true) ? GateState.Locked : GateState.Open, GlobeDetail = GlobeDetail, DrawGlobes = GlobesOn,
            PlaceholderStation = PlaceholderStation };
        WireView(_system);
        if (Vec2Arg("mouse") is Vector2 touched) _system.MouseOverride = touched;
        if (_args.ContainsKey("ctrl")) _system.CtrlOverride = true;
        if (Vec2Arg("ghost") is Vector2 pointed) _system.GhostOverride = pointed;
        traffic.YouLanded += planet => GetTree().CreateTimer(0.8).Timeout += () => ArriveAt(planet);
        // Traffic tracing is reset before the switch. A --you of class4 jumps to open space;
        // anything else returns to the haven.
        traffic.YouJumped += to => GetTree().CreateTimer(0.8).Timeout += () => { traffic.TraceReset(); SwitchSystem(_args.GetValueOrDefault("you") == "class4" ? to : StarSystems.Haven); };
        AddChild(_system);
        EnterSpaceState();
        // A given place means a real arrival, so the debug switches below are skipped.
        if (!offline) return;
        if (_args.TryGetValue("space-cam", out string preset))
        {
            // dock:moment is turned into the bay the moment ship is in. In other presets "moment"
            // becomes the ship's id, so follow:moment becomes follow:17 for ship 17.
            string resolved = preset == "dock:moment" ? MomentDock(traffic) : preset.Replace("moment", traffic.MomentShip.ToString());
            if (!_system.CameraPreset(resolved)) GD.PrintErr($"--space-cam={preset}: start, dock:collar <k>, dock:hub <k>, dock:moment, follow[:<id>|:moment] or overview");
        }
        // Focus uses zoom 26 unless --zoom is a number.
        if (_args.TryGetValue("focus", out string target)) _system.Focus(target, Arg("zoom") ?? 26);
        if (_args.ContainsKey("zoom") || _args.ContainsKey("pitch") || _args.ContainsKey("yaw")) _system.Pose(Arg("zoom"), Arg("pitch"), Arg("yaw"));
        if (_args.TryGetValue("inspect", out string body))
        {
            int named = _system.BodyNamed(body);
            // A body name wins over a ship number. "moment" is replaced by the moment ship's id
            // first, and anything else clears the card.
            Inspect(named >= 0 ? new SpacePick(SpacePickKind.Body, named) : int.TryParse(body.Replace("moment", traffic.MomentShip.ToString()), out int ship) ? new SpacePick(SpacePickKind.Ship, -1, Ship: ship) : SpacePick.None);
        }

        float? Arg(string flag) =>
            _args.TryGetValue(flag, out string text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : null;
    }

    /// <summary>What <c>--space-cam=dock:moment</c> watches: the moment's ship, aimed at the one bay it is actually INSIDE and still using — from the lane and feeder it is on, not from a guess about which end it came in on, which a ship that has moved on leaves wrong.</summary>
    private static string MomentDock(OfflineTraffic traffic)
    {
        // When the moment ship is not in traffic, the unresolved preset is returned and the camera
        // rejects it.
        if (!traffic.Ships.TryGetValue(traffic.MomentShip, out RemoteShip ship)) return "dock:moment";
        FlightPlan held = ship.Plan;
        LaneRef lane = SpaceLayout.LaneOf(held.Lane);
        // A spoke lane gives its own station part, and a cargo lane gives the feeder it is on.
        // Only a back bay of the collar or hub yields a dock point; any other part keeps the plain
        // preset.
        StationPart part = lane.Kind == LaneKind.In ? lane.Part
            : lane.Kind == LaneKind.Out ? held.Feeder : StationPart.None;
        return part == StationPart.Collar || part == StationPart.Hub
            ? $"dock:{new DockPoint(part, lane.Index)}" : "dock:moment";
    }

    /// <summary>A switch given as two numbers, <c>x,y</c>; null when it is missing or is not two numbers.</summary>
    private Vector2? Vec2Arg(string flag)
    {
        if (!_args.TryGetValue(flag, out string text)) return null;
        string[] parts = text.Split(',');
        if (parts.Length != 2
            || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return null;
        return new Vector2(x, y);
    }

    private void WireView(SystemView view)
    {
        view.SurfaceSelectionEnabled = false;
        view.Ordered += Order;
        view.SelectionChanged += (selected, armed) => _ui?.SetSpaceShipSelection(selected, armed);
        view.Inspected += Inspect;
        view.SurfaceViewRequested += id => BrowsePlanet(id, false);
        view.InspectionOpen = () => _inspect.Visible;
        view.Said += line => { if (Online) _ui?.Log(line); else _status = line; };
        if (Online)
        {
            view.Cargo = r => _net.Client.View.Cargo.Grams[(byte)r];
        }
        _inspect.SocialEnabled = Online;
        _inspect.Haven = Online ? () => _net.Client.View.Haven : null;
        _inspect.GateView = Online ? () => _net.Client.View : null;
        _inspect.Cargo = Online ? r => _net.Client.View.Cargo.Grams[(byte)r] : null;
        _inspect.Close();
    }

    private void Order(ShipOrder order, string words) => Order(order, words, false);

    private void Order(ShipOrder order, string words, bool confirmed, bool acceptsEarlyGraduation = false, bool pvpConfirmed = false)
    {
        SystemView view = _system;
        // Orders are dropped while the view is frozen or not in space state.
        if (view == null || view.Frozen || _state != SpaceViewState.Space) return;
        StarSystemDef destination;
        // Station-bound orders are dropped where the layout has no station.
        if (!view.Layout.HasStation && order.Kind is (OrderKind.Dock or OrderKind.Undock or OrderKind.Park or OrderKind.DockAt or OrderKind.SurfaceDestination)) return;
        // Offline orders are answered at once, and the result goes to the status line rather than
        // the server.
        if (_offline != null)
        {
            CommandResult result = _offline.Order(order);
            _status = result == CommandResult.Ok ? "✓ " + words : "✗ " + words + ": " + GameUi.Describe(result);
            return;
        }
        if (_net == null || _ui == null) return;
        // Any pending surface destination is cancelled before the order is weighed, even if it is
        // then dropped or refused.
        CancelSurfaceDestination();
        destination = order.Kind == OrderKind.Jump && order.Body >= 0 && order.Body < view.Layout.Bodies.Count && view.Layout.Bodies[order.Body].Body.GateTo is { } gateTo ? StarSystems.ById(gateTo) : null;
        // A sail goes on only toward a known system whose gate the server view shows open;
        // otherwise it is dropped silently.
        if (order.Kind == OrderKind.Jump && !(_net.Client.HasView && destination != null && HavenPresentation.GateState(_net.Client.View, view.System, view.Layout.Bodies[order.Body].Body) == GateState.Open)) return;
        // Entering the PvP system asks once before anything is spent.
        if (!confirmed && !pvpConfirmed && destination != null && destination.Region == SystemRegion.PvP && view.System.Region != SystemRegion.PvP)
        {
            AskPvpEntry(view, order, words, acceptsEarlyGraduation);
            return;
        }
        bool havenJump = destination != null && GateRules.IsHavenExit(view.System, destination);
        if (!acceptsEarlyGraduation && havenJump && HavenPresentation.NeedsEarlyConfirmation(_net.Client.View, view.Layout.System, destination))
        {
            AskEarlyGraduation(order, words, confirmed, pvpConfirmed);
            return;
        }
        // Confirming "Go home" re-enters with confirmed set, which also skips the PvP question on
        // that pass.
        if (!confirmed && NoWayBack(view.Layout, order, _net.Client.View) is { } warning)
        {
            ConfirmationDialog dialog = new() { Title = "Go home?", DialogText = warning, OkButtonText = "Go home" };
            // The dialog is freed on either answer.
            dialog.Confirmed += () => { dialog.QueueFree(); Order(order, words, true, acceptsEarlyGraduation, pvpConfirmed); };
            dialog.Canceled += dialog.QueueFree;
            AddChild(dialog);
            dialog.PopupCentered();
            return;
        }
        _ui.ActSpace(words, () => SendOrder(order, acceptsEarlyGraduation), Explain(view.Layout, order, () => _net.Client.View),
            result =>
            {
                // When the server refuses the vessel on a haven exit, the early-graduation
                // question is asked after the fact and the order is sent again if the player
                // agrees.
                if (result == CommandResult.GraduationRequired && havenJump && !acceptsEarlyGraduation)
                    AskEarlyGraduation(order, words, confirmed, pvpConfirmed);
            });
    }

    private void AskEarlyGraduation(ShipOrder order, string words, bool confirmed, bool pvpConfirmed)
    {
        if (_net == null || _ui == null) return;
        // The server's haven clock is used when known, so the date matches the server and not the
        // local clock.
        long now = _net.Client.View.Haven?.NowUnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        OrderEstimate estimate = _ui.Estimate?.Invoke(order) ?? default;
        // Ticks become milliseconds through the tick rate, falling back to LeavingTimeoutSeconds.
        // For example, 300 ticks at 20 per second add 15000 ms. A failed or negative estimate uses
        // now.
        long at = estimate.Result == CommandResult.Ok && estimate.Ticks >= 0
            ? Graduation.Add(now, (long)(estimate.Ticks / (_ui.TickRate?.Invoke() ?? LeavingTimeoutSeconds) * 1000)) : now;
        _ui.ConfirmEarlyGraduation(() => Order(order, words, confirmed, true, pvpConfirmed), at);
    }

    /// <summary>
    /// The warning before sailing through a gate whose way back is closed. Null when nothing
    /// is at stake: an order that is not about a gate, a gate back that is open, or the haven's
    /// reopened gate leading home.
    /// </summary>
    private static string NoWayBack(SpaceLayout layout, ShipOrder order, PlayerView authority = null)
    {
        if (order.Kind != OrderKind.Jump || order.Body < 0 || order.Body >= layout.Bodies.Count) return null;
        StarSystemDef destination = layout.Bodies[order.Body].Body.GateTo is { } name ? StarSystems.ById(name) : null;
        if (destination == null) return null;
        // The reopened haven gate leading to the player's home faction system gives no warning
        // even if the gate rules still call it closed.
        if (authority?.Haven?.Live == true && authority.Haven.GateReopened
                && destination.Id == FactionCatalog.HomeFor(authority.FactionId).Id
                && GateRules.IsHavenExit(destination, layout.System)) return null;
        // The server view, when given, decides whether the way back is closed; local rules are
        // used only without it.
        bool gateClosed = GateRules.GateBetween(destination, layout.System) is { } gate
                && (authority != null ? HavenPresentation.IsGateClosed(authority, destination, gate) : GateRules.IsClosed(destination, gate));
        if (!gateClosed) return null;
        return $"The gate back to {layout.System.Name} is closed for now. Your colonies beyond it wait for you and do not decay. Go home?";
    }

    /// <summary>The words for a gate refusal, where the world there is known from here. Null for an order that is not about a gate. The authority, when given, is the client's own view and is asked instead of the local gate rules.</summary>
    private static System.Func<CommandResult, string> Explain(SpaceLayout layout, ShipOrder order, System.Func<PlayerView> authority = null)
    {
        if (order.Kind != OrderKind.Jump || order.Body < 0 || order.Body >= layout.Bodies.Count) return null;
        SystemBody gate = layout.Bodies[order.Body].Body;
        if (gate.GateTo == null || StarSystems.ById(gate.GateTo) is not { } to) return null;
        long need = GateRules.FuelNeeded(layout.System, to);
        // The integer division drops the remainder, so 2,500,000 shows as 2 t.
        return r => r switch
        {
            CommandResult.NotEnoughResources => $"not enough {gate.GateFuel}: carry {need / 1000000} t to set off",
            CommandResult.TechLocked => (authority?.Invoke() is { } view ? HavenPresentation.IsGateClosed(view, layout.System, gate) : GateRules.IsClosed(layout.System, gate))
                ? "the gate to " + to.Name + " is closed for now"
                : "the gate to " + to.Name + " is closed to you",
            _ => null,
        };
    }

    /// <summary>Offline, the player's ship has landed: the planet it landed on is loaded behind the frozen view.</summary>
    private void ArriveAt(string planet)
    {
        int index = Worlds.All.ToList().FindIndex(w => w.Id == planet);
        if (index < 0 || _state != SpaceViewState.Space) return;
        _state = SpaceViewState.Leaving;
        LoadPlanet(index);
    }

    /// <summary>Offline, the player's ship went through a gate: the system it leads to starts with the ship arriving at its gate back to the one it left.</summary>
    private void SwitchSystem(StarSystemDef system) => StartOfflineSpace(system.Id, GateRules.GateBetween(system, _starSystem) is { } back ? SpacePlace.AtGate(back.Id) : null);

    private void Inspect(SpacePick pick)
    {
        if (_system == null) return;
        if (pick.Kind == SpacePickKind.None)
        {
            // The close sound plays only when a card was actually open.
            if (_inspect.Visible) InterfaceAudio.Play(this, UiSound.MenuClose);
            _inspect.Close();
        }
        else if (Online && pick.Kind == SpacePickKind.Body && _system.Layout.Bodies[pick.Body].Body.Kind == BodyKind.Station)
        {
            // Online, a picked station opens the Station tab instead of the card.
            _inspect.Close();
            _ui?.SelectTab("Station", false);
        }
        else _inspect.Show(_system, pick);
    }

    private void EnterSpaceState()
    {
        _state = SpaceViewState.Space;
        SetOrbitCamera(false);
        if (_system != null) _system.InputEnabled = true;
    }

    private void SetOrbitCamera(bool on)
    {
        _camera.SetProcess(on);
        _camera.SetProcessUnhandledInput(on);
    }

    private (ShipOrder, string)? AutoFlyOrder(string name)
    {
        if (_system == null) return null;
        int body = _system.BodyNamed(name);
        if (body >= 0 && _system.OrderFor(body, -1) is { } order) return order;
        GD.PrintErr($"--auto-fly={name}: not a landable planet, the station or an open gate of {_starSystem.Name}");
        return null;
    }

    /// <summary>Sends an order to the server: a travel for the station, a planet or a gate, a space order for everything else.</summary>
    private int SendOrder(ShipOrder order, bool acceptsEarlyGraduation = false)
    {
        PlanetClient net = _net.Client;
        SpaceLayout layout = SpaceLayout.Of(_starSystem);
        switch (order.Kind)
        {
            // A dock order without a station falls to the default case and is sent as a park.
            case OrderKind.Dock when _starSystem.Station != null:
                return net.Travel(_starSystem.Station.Id, false);
            case OrderKind.Land:
                return net.Travel(layout.Bodies[order.Body].Body.PlanetId, false);
            case OrderKind.Jump:
                return net.Travel(StarSystems.ById(layout.Bodies[order.Body].Body.GateTo).SpaceEnvironmentId, acceptsEarlyGraduation);
            case OrderKind.MoveTo:
                return net.SpaceOrder(SpaceOp.MoveTo, (float)order.X, (float)order.Z);
            case OrderKind.Hold:
                return net.SpaceOrder(SpaceOp.Hold);
            case OrderKind.Undock:
                return net.SpaceOrder(SpaceOp.Undock);
            case OrderKind.DockAt:
                return net.SpaceOrder(SpaceOp.DockAt, order.Body);
            case OrderKind.SurfaceDestination:
                return net.SpaceOrder(SpaceOp.SurfaceDestination, order.Body);
            default:
                return net.SpaceOrder(SpaceOp.Park);
        }
    }

    /// <summary>
    /// Globes are drawn unless --globes is exactly "off".
    /// </summary>
    private bool GlobesOn => _args.GetValueOrDefault("globes") != "off";

    /// <summary>
    /// Detail is 96 unless given; a value that is not a whole number throws.
    /// </summary>
    private int GlobeDetail => _args.TryGetValue("globe-detail", out string d) ? int.Parse(d) : 96;
    private bool PlaceholderStation => _args.GetValueOrDefault("station") == "placeholder";

    /// <summary>
    /// Starts the settings service, once. A headless run, a screenshot run or one of the scripted switches does not apply
    /// the player's saved video settings, and a settings path that names no file ends such a run.
    /// </summary>
    private void StartSettings()
    {
        if (_settingsStarted) return;
        _settingsStarted = true;
        // Any switch starting with "shot", a listed scripted switch or a headless display counts
        // as scripted.
        bool scripted = DisplayServer.GetName() == "headless"
            || _args.Keys.Any(k => k.StartsWith("shot") || Array.IndexOf(ScriptedSwitches, k) >= 0);
        string path = SettingsPathFrom(_args, out string problem);
        if (problem != null)
        {
            GD.PrintErr($"Settings: {problem}");
            // Only a scripted run quits on a bad path. A player's run goes on with the defaults
            // and saves nothing.
            if (scripted) GetTree().Quit(2);
        }
        GameSettings.Start(path, _args.ContainsKey("default-settings"), !scripted, GetWindow());
        GD.Print("Settings: " + (path == null ? "none, nothing is read or written"
            : path.StartsWith("user://") ? ProjectSettings.GlobalizePath(path) : path)
            + (_args.ContainsKey("default-settings") ? " (the defaults, --default-settings)" : "")
            + (scripted ? "; a scripted run: the saved video settings are not applied" : ""));
    }

    /// <summary>
    /// The device's received notices go to the same folder the settings file is in, so the folder override used for the settings file keeps a test run from touching the player's own.
    /// </summary>
    private static string HavenNoticesPath()
    {
        string settings = GameSettings.FilePath;
        // Without a settings file there is no place for notices either.
        if (settings == null) return null;
        string folder = Path.GetDirectoryName(settings.StartsWith("user://") || settings.StartsWith("res://") ? ProjectSettings.GlobalizePath(settings) : settings);
        return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "haven-notices.txt");
    }

    /// <summary>
    /// Which file the settings file is read from and written to. Defaults to <c>user://settings.cfg</c>;
    /// <c>--settings-path</c> replaces it — an absolute path is used as given, a <c>user://</c> or <c>res://</c> one as the engine
    /// names it — so several builds on one machine keep their own settings, and an empty or bare <c>--settings-path</c> says so
    /// rather than quietly falling back to the default where the test meant to stop the player's saved settings being replaced.
    /// </summary>
    public static string SettingsPathFrom(IReadOnlyDictionary<string, string> args, out string problem)
    {
        problem = null;
        if (!args.TryGetValue("settings-path", out string raw)) return "user://settings.cfg";
        string path = raw.Trim();
        // A bare --settings-path arrives as "true" and is treated like an empty one.
        if (raw == "true" || path.Length == 0)
        {
            problem = "--settings-path names no file: the defaults are used and nothing is saved (user://settings.cfg is neither read nor written)";
            return null;
        }
        // A relative path is made absolute against the current directory, so a later change of
        // directory does not move the file.
        return path.StartsWith("user://") || path.StartsWith("res://") ? path : Path.GetFullPath(path);
    }

    /// <summary>Tells the settings service whether the application has focus and applies the audio settings again.</summary>
    public override void _Notification(int what)
    {
        // Only application focus changes matter here; window focus inside the game does not.
        if (what != NotificationApplicationFocusIn && what != NotificationApplicationFocusOut) return;
        GameSettings.WindowFocused = what == NotificationApplicationFocusIn;
        GameSettings.Current.ApplyAudio();
    }

    /// <summary>The game files service: an exported build checks its files against the trusted release record, an editor run uses the development form. A restart carries over the engine's own arguments, the user arguments and the menu's switches (<see cref="MenuSwitches"/>).</summary>
    private static GameFiles Files => _gameFiles ??= Start();

    private static GameFiles Start()
    {
        // The "template" feature marks an exported build, whose files sit beside the executable.
        GameFiles files = OS.HasFeature("template")
            ? new GameFiles(Path.GetDirectoryName(OS.GetExecutablePath()), ReleaseVerifier.Trusted)
            : GameFiles.Development();
        files.Describe = MainMenu.NoAnswer;
        files.ProcessId = OS.GetProcessId();
        files.RestartArguments = (gateway, pin, user) => GameFiles.RestartArgumentsFrom(
            GameFiles.EngineArgumentsOf(UpdateProcess.OwnCommandLine()), OS.GetCmdlineUserArgs(),
            MenuSwitches, gateway, pin, user);
        // The game ends itself a moment later, on the main thread.
        files.Quit = () => Callable.From(() =>
        {
            SceneTree tree = (SceneTree)Engine.GetMainLoop();
            // The 0.8 s delay lets the current frame finish before the tree quits.
            tree.CreateTimer(0.8).Timeout += () => tree.Quit();
        }).CallDeferred();
        files.Logged += line => GD.Print($"Game files: {line}");
        files.Start();
        return files;
    }
}
