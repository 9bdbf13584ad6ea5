/*
 * Drives the client's per-frame work and its keyboard shortcuts. _UnhandledInput handles M and
 * Escape first, then planet-view keys, but only when no map is open, the input gate is clear and a
 * surface is loaded. _Process advances prefetching and takes a finished background world load,
 * either starting a cut from a still-open system view or showing the planet directly. It also
 * times out a pending Leaving and refreshes light, online state, level of detail and HUD.
 * Command-line arguments add capture modes (title shot, recording, screenshot, self-checks, frame
 * timing) that quit the program when done. UpdateLight blends the sun through a cut using Turn,
 * and MeasureFps keeps its samples in fields across frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ManKind.Client;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using Godot;

namespace ManKind.Client;

public partial class Main : Node3D
{
    public override void _UnhandledInput(InputEvent e)
    {
        // While the galaxy map or planet browser is open, every key is ignored here, including M
        // and Escape.
        if (_galaxyMap != null || _planetBrowse != null)
        {
            return; // maps own input while open
        }
        // Only a fresh press opens the galaxy; key repeat and a blocked input gate are ignored.
        if (e is InputEventKey mapKey && mapKey.Pressed && !mapKey.Echo && mapKey.Keycode == Key.M && !InputGate.Blocked)
        {
            OpenGalaxy();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Escape is consumed even when it only closes an open panel, so a second press is needed
        // to reach the menu.
        if (e is InputEventKey esc && esc.Pressed && !esc.Echo && esc.Keycode == Key.Escape && CanOpenEscMenu)
        {
            GetViewport().SetInputAsHandled();
            if (_ui?.PanelOpen == true)
            {
                _ui.ClosePanel();
                return;
            }
            OpenEscMenu();
            return;
        }

        // This check comes after Escape, so Escape still works while the gate is blocked.
        if (InputGate.Blocked)
        {
            return;
        }

        if (e is not InputEventKey key || !key.Pressed || key.Echo || _surface is null || _state != SpaceViewState.Planet)
        {
            return;
        }
        // A server-owned world never flies off from under its own players: the menu owns the way back.
        if (Online && key.Keycode == Key.Tab)
        {
            return;
        }
        switch (key.Keycode)
        {
            case Key.F:
                // Re-aims at the current focus from 2.3 planet radii while keeping the heading; a
                // radius of 100 gives a distance of 230.
                _camera.LookAtDirection(_camera.Focus, _surface.Radius * 2.3f, _camera.Heading);
                break;
            case Key.R:
                // Cycle through what is actually here — read back from the chunks that have come in — rather
                // than one chosen type, which would mostly find empty ground.
                var known = _surface.ResourceKnowledge;
                // With survey knowledge, this keeps resource types with a positive amount in any
                // known cell, in enum order. Without it, it uses the distinct deposit resources,
                // sorted.
                var found = known != null
                    ? [.. Enumerable.Range(0, ManKind.Sim.Simulation.ResourceTypes.Count).Select(r => (ResourceType)r)
                        .Where(r => known.Cells.Any(pair => pair.Value[(int)r] > 0))]
                    : (from d in _surface.Terrain.Deposits select d.Resource).Distinct().OrderBy(r => r).ToList();
                // Steps through the found list and then to -1, which clears the overlay; with
                // three types the presses give 0, 1, 2, -1, 0. An empty list always gives -1.
                _overlayIndex = _overlayIndex + 1 >= found.Count ? -1 : _overlayIndex + 1;
                SetManualResourceOverlay(_overlayIndex >= 0 ? found[_overlayIndex] : null);
                break;
            case Key.U:
                if (Online && _placement?.HoverCell is CellId spawnAt)
                {
                    _net!.Client.SpawnUnits(8, spawnAt, 6f);
                }
                break;
            case Key.G:
                // Needs a selected ship or units, no building type chosen, no click override and a
                // hovered cell.
                if (Online && _selection is { ShipSelected: true } or { Selected.Count: > 0 }
                    && _placement is { SelectedType: < 0, ClickOverride: null } p
                    && p.HoverCell is CellId goalOfMove)
                {
                    _selection.ForceMoveAt(goalOfMove);
                }
                break;
            case Key.L:
                if (Online)
                {
                    EnterSurfaceMoveMode();
                }
                break;
            case Key.K:
                if (Online)
                {
                    // The flag flips even when no links node exists; it is pushed to the node only
                    // if that node is still a valid instance.
                    _showLinks = !_showLinks;
                    if (_links != null && GodotObject.IsInstanceValid(_links))
                    {
                        _links.ShowAll = _showLinks;
                    }
                }
                break;
            case Key.O:
                if (Online)
                {
                    _net!.Client.Travel(_starSystem.SpaceEnvironmentId, false, 0);
                }
                break;
            case Key.Tab:
                // Offline only, since Tab returned earlier when online; the index wraps, so with 4
                // worlds index 3 goes to 0.
                LoadPlanet((_planetIndex + 1) % Worlds.All.Count);
                break;
        }
    }
    /// <summary>
    /// False while a valid main menu exists or the Escape menu is already open.
    /// </summary>
    private bool CanOpenEscMenu => (_mainMenu == null || !GodotObject.IsInstanceValid(_mainMenu)) && !_esc!.IsOpen;

    private void OpenEscMenu()
    {
        // Drags on the camera, system view and selection are cancelled first so none continues
        // under the menu.
        _camera.CancelDrag();
        _system?.CancelDrag();
        _selection?.CancelDrag();
        _esc!.Open();
    }
    public override void _Process(double delta)
    {
        Prefetch();
        // A cut in progress finishes once its capture has been drawn, or after CaptureMostFrames frames
        // without it; until then a finished load waits.
        if (_cutSurface != null && (_captureDrawn || ++_captureWaited > CaptureMostFrames))
        {
            FinishCut();
        }
        else if (_loading is { IsCompleted: true } done && _cutSurface == null)
        {
            _loading = null;
            // On failure the status carries the base exception's message. If a system view was
            // being left, it is freed and the state reset to None, since no world is left to cut
            // to.
            if (done.IsFaulted)
            {
                _status = "Generation failed: " + done.Exception?.GetBaseException().Message;
                GD.PrintErr(_status);
                if (_state == SpaceViewState.Leaving && _system != null)
                {
                    _system.QueueFree();
                    _system = null;
                    _state = SpaceViewState.None;
                }
            }
            else if (_planetBrowse == null && _galaxyMap == null && _state == SpaceViewState.Leaving
                     && _system is { } leavingSystem && GodotObject.IsInstanceValid(leavingSystem))
            {
                // A cut is used only when no map is open and the system view being left is still
                // valid; every other success shows the planet directly.
                BeginCut(done.Result);
            }
            else
            {
                OnPlanetReady(done.Result);
            }
        }
        UpdateCut(delta);

        // A Leaving that no Welcome follows within LeavingTimeoutSeconds ends as a lost connection.
        if (_leavingFor >= 0 && (_leavingFor += delta) > LeavingTimeoutSeconds && Online)
        {
            // The timer runs only while _leavingFor is non-negative. The addition inside the
            // condition grows it every frame even offline, but the connection is dropped only
            // online.
            ConnectionLost(
                $"no Welcome {LeavingTimeoutSeconds:0} s after the Redirect ({_net!.Client.LastDisconnectReason ?? "no answer"})",
                "Connection lost while travelling: " + "log in again");
        }
        // The sun only lights the planet view.
        _sun.Visible = _planetBrowse == null && _galaxyMap == null && _state == SpaceViewState.Planet;
        UpdateLight();
        if (Online)
        {
            UpdateResourceSurvey(_net!.Client);
        }
        // The `&&` binds tighter than `||`: LOD updates with no map open, or whenever the travel
        // camera is held.
        if (_planetBrowse == null && _galaxyMap == null || _travelCameraHeld)
        {
            _renderer?.UpdateLod(_camera, delta);
        }
        if (Online)
        {
            UpdateOnline(delta);
        }
        if (_ui is { } panelGate && _net is NetSession)
        {
            // Only a NetSession gets this; the panel learns whether the player's ship is in an
            // orbit transition.
            panelGate.ShipOrbitTransition = _net.Client.ShipTransition(_net.PlayerId) != null;
        }
        _cameraReportTimer += delta;
        ReportPlayerCamera();
        RefreshTravelCamera();
        UpdateMiningView();
        UpdateHud();
        UpdateCards();
        MaskBrowseBacking();
        RefreshGalaxyContext();

        // A title-screen shot: taken once the menu has been up past the hold and its status has stayed
        // settled for a quarter of a second, or after eight seconds at the latest.
        if (_mainMenu != null && _args.TryGetValue("shot-login", out var menuShot) && !_shotTaken)
        {
            // Each step is capped at 0.1 s so one long frame cannot run the clock out.
            _menuShotClock += Math.Min(delta, 0.1);
            if (_menuShotClock > CutHoldSeconds)
            {
                // Any unsettled frame resets this to zero, so the quarter second must be unbroken.
                _menuShotSettled = _mainMenu.StatusSettled ? _menuShotSettled + Math.Min(delta, 0.1) : 0;
                if (_menuShotSettled > 0.25 || _menuShotClock > 8)
                {
                    _shotTaken = true;
                    SaveShot(menuShot);
                    GetTree().Quit(0);
                }
            }
        }

        if (_surface != null || _system != null)
        {
            _viewClock += delta;
        }
        // An absent --wait means 0; the value is parsed with the invariant culture, so "1.5" reads
        // the same in any locale.
        var wait = _args.TryGetValue("wait", out var waitText) ? double.Parse(waitText, CultureInfo.InvariantCulture) : 0;
        // Offline, either a settled terrain renderer or a settled system view counts as ready;
        // online, only the renderer does, and idle adds a settled online space view.
        var ready = !Online
            ? _renderer?.Settled == true || (_system?.Settled == true)
            : _renderer?.Settled == true;
        var idle = ready || (Online && _state == SpaceViewState.Space && _system?.Settled == true);

        // Once recording starts, _recordedFor > 0 keeps it going every frame even if the view
        // stops being idle. Files are numbered frame0000.png, frame0001.png and so on.
        if (_args.TryGetValue("record", out var dir)
            && (_recordedFor > 0 || (idle && _viewClock > wait)))
        {
            var seconds = double.Parse(_args.GetValueOrDefault("seconds", "10"), CultureInfo.InvariantCulture);
            Directory.CreateDirectory(dir);
            using (var frame = GetViewport().GetTexture().GetImage())
            {
                frame.SavePng(Path.Combine(dir, $"frame{_recorded++:0000}.png"));
            }
            _recordedFor += delta;
            if (_recordedFor > seconds)
            {
                GD.Print($"Recorded {_recorded} frames to {dir}");
                GetTree().Quit(0);
            }
        }
        // Online, auto-move must have happened and 4.5 s passed, auto-build needs 5.0 s, otherwise
        // 2.0 s.
        var cameraReady = _viewClock > wait && !_camera.Gliding
            && (!Online || (_args.ContainsKey("auto-move") ? _autoMoved && _envTimer > 4.5
                : _args.ContainsKey("auto-build") ? _autoBuilt && _envTimer > 5.0 : _envTimer > 2.0));
        var notWorking = _placement?.GetNodeOrNull<PlacementOverlay>("Overlay") is not { Working: true };

        if (_args.TryGetValue("shot", out var shotPath) && !_shotTaken && ready && cameraReady && notWorking)
        {
            // The counter is never reset, so the shot comes on the 13th frame on which all
            // conditions held. With --fps set, MeasureFps quits instead.
            if (++_settledFrames > 12)
            {
                _shotTaken = true;
                using (var frame = GetViewport().GetTexture().GetImage())
                {
                    frame.SavePng(shotPath);
                }
                GD.Print($"Saved screenshot {shotPath} ({(_renderer != null ? $"{_renderer.VisibleChunks} chunks" : "space")}) {_status}");
                if (_args.ContainsKey("place") && _placement != null)
                {
                    GD.Print("place=" + _placement.TryPlace());
                }
                if (!_args.ContainsKey("fps"))
                {
                    GetTree().Quit(0);
                }
            }
        }

        // Offline, in space: --auto-fly gives the ship one order once the view has been up for a second.
        if (!Online && _state == SpaceViewState.Space && _system != null && _offline != null
            && !_autoFlown && _viewClock > 1.0 && _args.TryGetValue("auto-fly", out var flyStage))
        {
            _autoFlown = true;
            // _autoFlown is set first, so the order is tried only once even when no order is
            // returned.
            if (AutoFlyOrder(flyStage) is (ShipOrder order, string label))
            {
                Order(order, label, true);
            }
        }

        // View self-checks — see SpaceViewChecks.
        if (_args.ContainsKey("space-check") && !_spaceChecked && _system is { Settled: true } && _viewClock > 0.5)
        {
            _spaceChecked = true;
            foreach (var line in SpaceViewChecks.Run(_system))
            {
                GD.Print(line);
            }
            // With a shot also requested, the program stays up to take it.
            if (!_args.ContainsKey("shot"))
            {
                GetTree().Quit(0);
            }
        }

        // Frame times are measured once the view is ready, and after the shot if one was asked for.
        if (_args.TryGetValue("fps", out var fpsArg) && ready && cameraReady
            && (!_args.ContainsKey("shot") || _shotTaken))
        {
            MeasureFps(fpsArg);
        }
    }

    private void UpdateLight()
    {
        // The light's direction follows the camera.
        var home = _camera.Focus * 1.0f + _camera.Heading * -0.6f;
        var toLight = (home + _camera.Heading.Cross(_camera.Focus) * -0.5f).Normalized();
        // The hold weight matters only while a cut light exists; once it reaches zero, the cut
        // light and cut air are dropped.
        var hold = _cutLight != null ? _camera.HoldWeight : 0f;
        if (hold <= 0 && (_cutLight != null || _cutAir != null))
        {
            DropCutLight();
        }
        var light = toLight;

        // During a cut the light turns from the old world's sun to this one's as the hold weight falls.
        if (_cutLight is { } cut)
        {
            // At hold 1 the light is the old sun's direction, at hold 0 this world's. At hold 0.25
            // it is three quarters of the way to toLight, with energy, colour, ambient and air
            // density blended by the same weight.
            light = Turn(cut.From, toLight, 1f - hold);
            _sun.LightEnergy = Mathf.Lerp(SunEnergy, cut.Energy, hold);
            _sun.LightColor = Colors.White.Lerp(cut.Colour, hold);
            _env.AmbientLightEnergy = Mathf.Lerp(AmbientEnergy, 0.4f, hold);
            _cutAirMaterial?.SetShaderParameter("density", _cutAirDensity * hold);
        }
        else
        {
            _sun.LightEnergy = SunEnergy;
            _sun.LightColor = Colors.White;
            _env.AmbientLightEnergy = AmbientEnergy;
        }
        // Looking along a direction needs an up vector not parallel to it, so Focus replaces
        // Heading when the two are within |dot| 0.99.
        var up = Mathf.Abs(light.Dot(_camera.Heading)) < 0.99f ? _camera.Heading : _camera.Focus;
        _sun.LookAtFromPosition(light * 10f, Vector3.Zero, up);
    }

    private static Vector3 Turn(Vector3 a, Vector3 b, float t)
    {
        // Either end of t returns an endpoint exactly.
        if (t <= 0)
        {
            return a;
        }
        if (t >= 1)
        {
            return b;
        }
        if (a.Dot(b) > -0.999f)
        {
            return a.Slerp(b, t).Normalized();
        }
        // Slerp is undefined for opposite directions: route over the pole instead.
        var axis = a.Cross(Mathf.Abs(a.X) < 0.9f ? Vector3.Right : Vector3.Up).Normalized();
        return a.Rotated(axis, Mathf.Pi * t).Normalized();
    }

    private void MeasureFps(string arg)
    {
        // A missing, unparseable or negative argument gives 8 seconds.
        var seconds = double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s >= 0 ? s : 8;
        var now = Time.GetTicksUsec();
        // Calls 2 to 60 only record timestamps. The first sample comes on call 61, as the interval
        // since call 60.
        if (_fpsFrames++ == 0)
        {
            // Stop throttling: a cap at the display refresh would measure the monitor instead of the game.
            DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
            Engine.MaxFps = 0;
        }
        else if (_fpsFrames > 60)
        {
            // The first frames are swapchain and shader warm-up, not the game.
            _frameMs.Add((now - _lastFrameUsec) / 1000.0);
            _fpsTotalMs += _frameMs[^1];
        }
        _lastFrameUsec = now;

        // Nothing is reported until the sampled frames add up to the requested time.
        if (_fpsTotalMs < seconds * 1000 || _frameMs.Count == 0)
        {
            return;
        }
        var frameMs = _frameMs.OrderBy(ms => ms).ToList();
        // The index is floor(count × 0.99), always below count; with 500 frames it is 495, the
        // sixth slowest.
        var onePercentLowMs = frameMs[(int)(frameMs.Count * 0.99)];   // the slowest 1% of frames
        // The average is frames per total milliseconds, times 1000; 1000 / ms turns a frame time
        // into frames per second.
        GD.Print($"FPS {_frameMs.Count / _fpsTotalMs * 1000:0} average, {1000 / onePercentLowMs:0} 1% low, "
            + $"worst frame {frameMs[^1]:0.00} ms, {_frameMs.Count} frames, {RenderingServer.GetCurrentRenderingMethod()}");
        GetTree().Quit(0);
    }

    /// <summary>A move order for the selected units, or for all of your own when none are selected.</summary>
    private void SendOwnUnits(CellId goal)
    {
        // The selection is copied into a new list. Without one, every unit the player owns is
        // taken, and nothing is sent when the list is empty.
        var ids = _selection is { Selected.Count: > 0 } ? new List<int>(_selection.Selected)
            : [.. _net!.Client.Units.Values.Where(u => u.Owner == _net.PlayerId).Select(u => u.Id)];
        if (ids.Count > 0)
        {
            _net!.Client.MoveUnits(ids, goal);
        }
    }
}
