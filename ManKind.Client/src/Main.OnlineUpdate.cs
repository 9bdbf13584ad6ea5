using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;

namespace ManKind.Client;

/// <summary>
/// Top-level scene: picks Online (planet server) vs Offline (own planet) and wires the view.
/// </summary>
public partial class Main : Node3D
{
    void UpdateOnline(double delta)
    {
        var client = _net.Client;
        _envTimer += delta;
        if (client.Faults != _faultsSeen)
        {
            _faultsSeen = client.Faults;
            GD.PrintErr($"PlanetClient fault #{client.Faults}: {client.LastFault}");   // a crash in the studio, visible, not silent
        }
        // Because "and" binds tighter than "or", this reads Space, or Contact with a system view
        // present and print-log set. That matches how the pattern is used elsewhere in this class.
        if (_state is SpaceViewState.Space or SpaceViewState.Contact && _system != null && _args.ContainsKey("print-log"))
        {
            var line = _system.StatusLine;
            if (!string.IsNullOrEmpty(line))
            {
                // Stripping the "· m:ss" part means a line that differs only in its clock does not
                // print again.
                var key = Regex.Replace(line, " · \\d+:\\d\\d", "");   // pacing time stays out of the log — only real events
                if (key != _printedLine)
                {
                    _printedLine = key;
                    GD.Print($"[ship {_envTimer:0.0}s] {line}");
                }
            }
        }
        // A dock clears both flags, so the next waypoint is sent on the following frame.
        if (_routeWaitDock && _state == SpaceViewState.Space && client.IsDocked)
        {
            _routeWaitDock = false;
            _routeSent = false;
            // The last waypoint restarts the arrival clock, so the space-view gestures below run there.
            if (_route.Count == 0)
            {
                _arrivedAt = _envTimer;   // begins the selecting gesture, exactly like a spawn arrival
            }
        }
        // While a route is pending or a dock is awaited, nothing below runs: no gestures and no
        // surface updates.
        if (_route.Count > 0 || _routeWaitDock)
        {
            // Only one waypoint is in flight at a time. _routeSent stays set until the dock
            // arrives or the next environment is entered.
            if (_route.Count > 0 && _envTimer > CutHoldSeconds && !_routeSent)
            {
                _routeSent = true;
                var next = _route.Dequeue();
                // A waypoint that is a station id waits for the dock. Any other waypoint leaves
                // _routeSent set until its environment is entered (OnEnvironmentEntered clears it).
                _routeWaitDock = StarSystems.All.Any(s => s.Station?.Id == next);
                // undock → cut glide → orbit → travel: the same actions a player clicks.
                _ui?.ActSpace("travel to " + next, () => client.Travel(next, false));
            }
            return;
        }
        // Test gestures in the space view, timed from the arrival.
        if (_state is SpaceViewState.Space or SpaceViewState.Contact)
        {
            // Contact gets past the state check above but does nothing here. Only the plain space
            // view runs the gestures.
            if (_state != SpaceViewState.Space) return;
            var elapsed = _envTimer - _arrivedAt;
            if (_args.TryGetValue("auto-fly", out var route) && !_autoFlown && elapsed > 1)
            {
                _autoFlown = true;
                if (AutoFlyOrder(route) is { } order)
                {
                    Order(order.Item1, order.Item2, true);
                }
            }
            // A chat message proves the relay is alive end to end.
            if (_args.TryGetValue("auto-chat", out var chatLine) && !_autoChatted && elapsed > 1)
            {
                _autoChatted = true;
                client.SendChat(chatLine);
            }
            if (_args.TryGetValue("tab", out var tab) && elapsed > 0.5) _ui?.SelectTab(tab);
            if (_args.ContainsKey("auto-buy") && !_autoBought && elapsed > 1 && client.Contracts != null && client.IsDockConfirmed)
            {
                _autoBought = true;
                _ui?.RunStationDemoPurchases();
            }
            if (_args.TryGetValue("shot-system", out var shot) && !_systemShot)
            {
                var moments = (_args.GetValueOrDefault("shot-system-at", "2.5"))
                    .Split(',').Select(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : CutGlideSeconds).ToList();
                // Moments are taken in list order, one per frame at most. A moment earlier than
                // the one before it is taken as soon as its turn comes.
                if (_systemShots < moments.Count && elapsed > moments[_systemShots])
                {
                    // With several moments, each file gets its time added before the extension.
                    // For example, shot.png at 2.5 becomes shot_2.5s.png.
                    var path = moments.Count == 1 ? shot : $"{Path.ChangeExtension(shot, null)}_{moments[_systemShots].ToString(CultureInfo.InvariantCulture)}s{Path.GetExtension(shot)}";
                    SaveShot(path);
                    if (++_systemShots == moments.Count)
                    {
                        _systemShot = true;
                        // The app quits only when no landing or planet shot is still to come.
                        if (!_args.ContainsKey("auto-land") && !_args.ContainsKey("shot")) GetTree().Quit(0);
                    }
                }
            }
            if (_args.TryGetValue("auto-land", out var land) && !_autoLanded && elapsed > CutGlideSeconds)
            {
                _autoLanded = true;
                var body = _starSystem.Bodies.FirstOrDefault(b => b.Name.Equals(land, StringComparison.OrdinalIgnoreCase));
                if (_args.TryGetValue("shot-space", out var spaceShot)) SaveShot(spaceShot);
                if (body?.PlanetId != null) _ui?.ActSpace("flying to " + body.Name, () => client.Travel(body.PlanetId));
            }
            return;
        }
        // Everything below needs a planet surface, a placement and the server's welcome.
        if (_surface == null || _placement == null || client.Welcome == null) return;

        SelectArrivedSurfaceShip(client);
        PollOrders();
        UpdateCombat(client, delta);
        // The link view is recreated if Godot has freed it, for example together with a rebuilt
        // placement.
        if (_links == null || !GodotObject.IsInstanceValid(_links))
        {
            _links = new LinkView
            {
                Client = client,
                PlayerId = _net.PlayerId,
                Surface = _surface,
                Placement = _placement,
                Camera = _camera,
                SelectedStructure = () => _selection?.SelectedStructureId,
                ShowAll = _showLinks || _args.ContainsKey("links"),
            };
            _placement.AddChild(_links);
        }
        // Structures the server no longer has: a shown husk explodes, then the model goes.
        var gone = _structuresGone;
        gone.Clear();
        foreach (var id in _placement.RemoteIds)
            if (!client.Structures.ContainsKey(id)) gone.Add(id);
        // A structure can be tracked as shown without having a remote model in the placement. This
        // second pass catches those ids, and the Contains check keeps each id from being added
        // twice.
        foreach (var id in _structuresShown.Keys)
            if (!client.Structures.ContainsKey(id) && !gone.Contains(id)) gone.Add(id);
        foreach (var id in gone)
        {
            // Only a structure last seen as a husk explodes where it stood. For any other vanished
            // structure the model simply goes.
            if (_husksShown.Remove(id, out var husk)) PlayHuskExplosion(id, husk.Item1, husk.Item2);
            _structuresShown.Remove(id);
            _placement.RemoveRemoteStructure(id);
        }
        foreach (var remote in client.Structures.Values)
        {
            // A changed Finished flag re-adds the model. This swaps the unfinished look for the
            // finished one under the same id.
            if (!_structuresShown.TryGetValue(remote.Id, out var shownFinished) || shownFinished != remote.Finished)
            {
                _structuresShown[remote.Id] = remote.Finished;
                _placement.AddRemoteStructure((byte)remote.Kind, remote.Anchor, remote.Rotation, remote.Id, remote.Finished, remote.Owner == _net.PlayerId);
            }
        }
        _events.Update(client, _surface.Grid, Time.GetTicksMsec() / 1000.0);
        foreach (var remote in client.Structures.Values)
        {
            // State, parts, parking and husk looks only apply to finished structures. Unfinished
            // ones keep the plain model added above.
            if (!remote.Finished) continue;
            var state = remote.Public;
            _placement.ShowState(remote.Id, state);
            if (StructureCatalog.IsValid(remote.Kind) && StructureCatalog.ActivityOf(remote.Kind) == StructureActivity.Producing)
                _placement.ShowRollouts(remote.Id, _events.Rollouts(remote.Id));
            if (remote.Docked != null) _placement.ShowParking(remote.Id, remote.Kind, remote.Docked, _events.Docks(remote.Id).Item1);
            // The drum turns with the structure's state.
            if (remote.Kind == StructureKind.ProcessingPlant)
            {
                var drum = _placement.Part(remote.Id, "Drum");
                if (drum != null) StructureModels.TurnPlaceholderDrum(drum, state, delta);
            }
            // The crane moves while the plant is busy.
            if (remote.Kind == StructureKind.AssemblyPlant)
            {
                var hook = _placement.Part(remote.Id, "Crane");
                if (hook != null) StructureModels.MoveCrane(hook, state.Busy, delta);
            }
            // Husk look: repair state and countdown come from the owner's own damage view.
            var health = remote.Owner == _net.PlayerId ? client.View.Damage.GetValueOrDefault(remote.Id) : null;
            _placement.ShowHusk(remote.Id, remote.Husk,
                remote.Husk && health?.HuskRepair == true,
                remote.Husk && health is { IsHusk: true } ? HuskLook.Countdown(health.HuskLeft) : null);
            // The anchor and kind are remembered so that the explosion can still be placed after
            // the server has dropped the structure.
            if (remote.Husk) _husksShown[remote.Id] = (remote.Anchor, remote.Kind);
            else _husksShown.Remove(remote.Id);
        }
        // Detection domes, rebuilt only when a radar source changes: key of rounded positions and radii.
        if (_radarKey == null || (_radarTimer += delta) > 0.25)
        {
            _radarTimer = 0;
            UpdateRadar(client);
        }

        // Precise camera for screenshots: deterministic aim at a cell (relative to the ship) with a fixed zoom.
        if (_args.TryGetValue("aim", out var aim) && !_aimed && client.View.ShipLanded is { } ship && _envTimer > 2)
        {
            _aimed = true;
            var parts = aim.Split(',');
            // A missing or unreadable part counts as 0, so an empty aim lands on the ship's own
            // cell.
            var off = (parts.Length > 0 && int.TryParse(parts[0], out var a0) ? a0 : 0, parts.Length > 1 && int.TryParse(parts[1], out var b0) ? b0 : 0);
            // The cell is clamped to 0..N-1 on each axis, so the aim never leaves the grid.
            var cell = ship with { I = Math.Clamp(ship.I + off.Item1, 0, _surface.Grid.N - 1), J = Math.Clamp(ship.J + off.Item2, 0, _surface.Grid.N - 1) };
            var dir = Conv.ToGd(_surface.Grid.CellCenter(cell));
            _placement.ForcedAimDirection = dir;
            if (_args.TryGetValue("type", out var t) && int.TryParse(t, out var ty)) _placement.SelectedType = ty;
            _camera.LookAtDirection(dir, float.Parse(_args.GetValueOrDefault("zoom", "180"), CultureInfo.InvariantCulture), Vector3.Up);
        }
        // Test: land the ship at the spawn hint shortly after arrival.
        if (_args.ContainsKey("auto-ship-land") && !_autoShipLanded && _envTimer > 1 && client.HasView && client.View.ShipLanded == null)
        {
            _autoShipLanded = true;
            _ui?.Act("landed", () => client.LandShip(client.Welcome.SpawnHint));
        }
        // Test: build near the landed ship.
        if (_args.ContainsKey("auto-build") && !_autoBuilt)
            if (client.View.ShipLanded is { } shipCell && _envTimer > CutHoldSeconds)
            {
                _autoBuilt = true;
                AutoBuild(shipCell);
            }
        // Research starts only after the auto-build has been sent.
        if (_args.ContainsKey("auto-research") && _autoBuilt && !_autoResearched && _envTimer > 3)
        {
            _autoResearched = true;
            _ui?.Act("research Surface Engineering", () => client.StartResearch(TechId.SurfaceEngineering));
        }
        static void Mouse(Vector2 m, bool pressed)
        {
            var ev = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed };
            ev.Position = m;
            ev.GlobalPosition = m;
            Input.ParseInputEvent(ev);
        }
        if (_args.TryGetValue("tab", out var shotTab) && _envTimer > 0.5)
            _ui?.SelectTab(shotTab, _args.GetValueOrDefault("scroll") == "end");
        // Test: selecting our units by a drag in the viewport (the mouse handling itself, not just the selection API).
        if (_args.ContainsKey("auto-select") && !_autoSelected && client.Units.Count > 0 && _envTimer > 2)
        {
            _autoSelected = true;
            var vp = GetViewport().GetVisibleRect().Size;
            Mouse(vp * 0.2f, true);
            var mv = new InputEventMouseMotion { Position = vp * 0.7f, GlobalPosition = vp * 0.7f };
            Input.ParseInputEvent(mv);
            Mouse(vp * 0.7f, false);
        }
        // Test scaffolding: autonomous units, so the test can order one for movement.
        if (_args.TryGetValue("auto-spawn", out var spawnCount) && !_autoSpawned && _envTimer > 1)
        {
            _autoSpawned = true;
            // The count is split into messages of at most 200. For example, 450 is sent as 200,
            // 200 and 50. A count of zero or less sends nothing.
            for (var left = int.Parse(spawnCount); left > 0; left -= 200)   // at most 200 units per message
                client.SpawnUnits(Math.Min(200, left), client.Welcome.SpawnHint, 6f);
        }
        if (_args.ContainsKey("auto-move") && _autoSpawned && !_autoMoved && client.Units.Count > 0 && _envTimer > CutGlideSeconds)
        {
            _autoMoved = true;
            _marchTimer = 0;
            // The target is 20 cells past the spawn in I, capped at the last cell.
            var to = client.Welcome.SpawnHint with { I = Math.Min(_surface.N - 1, client.Welcome.SpawnHint.I + 20) };
            SendOwnUnits(to);
        }
        // Bench: with --bench the order keeps flipping ±20 cells every 8 s instead of stopping at arrival.
        if (_args.ContainsKey("bench") && _autoMoved && (_marchTimer += delta) > 8)
        {
            _marchTimer = 0;
            _marchOut = !_marchOut;
            var to = client.Welcome.SpawnHint with { I = Math.Clamp(client.Welcome.SpawnHint.I + (_marchOut ? -20 : 20), 0, _surface.N - 1) };
            SendOwnUnits(to);
        }
    }

    /// <summary>Ship markers on the surface: online they follow the server's ships, offline they neither move nor travel.</summary>
    ShipView NewShipView(PlanetSurface surface, Func<IReadOnlyDictionary<int, CellId>> landed, Func<int, CellId, int?> siteOf, int me)
    {
        var view = new ShipView
        {
            Landed = landed,
            SiteOf = siteOf,
            FrameOf = id => _placement?.SiteFrame(id),
            WorkOf = id => _placement?.SiteWork(id),
            Camera = _camera,
            DirectionOf = Online
                ? owner => _net.Client.ShipPositionOf(owner, surface.Grid)
                : _ => null,
            IsMoving = Online
                ? owner => _net.Client.ShipMoving(owner) && (!_net.Client.SurfaceShips.TryGetValue(owner, out var s) || !s.State.Paused)
                : _ => false,
            DestinationOf = Online
                ? owner => _net.Client.SurfaceShips.TryGetValue(owner, out var s) ? s.State.Goal : null
                : _ => null,
            TransitionOf = Online
                ? owner => _net.Client.ShipTransition(owner) is { } tr ? (tr.ElapsedSeconds, tr.DurationSeconds, tr.Ascending) : null
                : _ => null,
        };
        AddChild(view);
        view.Initialize(surface, me);
        return view;
    }

    /// <summary>Radar domes of every own source whose radar is not offline. The fingerprint skips the rebuild while
    /// nothing changed.</summary>
    void UpdateRadar(ManKind.Net.PlanetClient client)
    {
        if (_surface == null) return;
        var grid = _surface.Grid;
        var domes = new List<(Vec3d center, double radiusMeters)>();
        foreach (var structure in client.Structures.Values)
            if (structure.Owner == _net.PlayerId && structure.Finished &&
                StructureCatalog.Get(structure.Kind).RadarMeters > 0 &&
                (client.View.Statuses.GetValueOrDefault(structure.Id) & (StructureStatus.Unpowered | StructureStatus.Disabled)) == 0)
                domes.Add((grid.CellCenter(structure.Anchor), StructureCatalog.Get(structure.Kind).RadarMeters));
        foreach (var unit in client.Units.Values)
            if (unit.Owner == _net.PlayerId) domes.Add((client.PositionOf(unit), UnitCatalog.Get(unit.Kind).RadarMeters));
        // The ship adds a fixed 200 m dome wherever it is.
        if (client.ShipPositionOf(_net.PlayerId, grid) is { } own) domes.Add((own, 200)); // the ship's body: large detection
        // Dividing by the grid radius turns 25 m into the units of the dome centers. On a 2500 m
        // radius grid the step is 0.01, so a center moving by less than about 12.5 m rounds to the
        // same key.
        var resolution = 25.0 / grid.Radius;     // 25 m snap
        var key = _radarScratch;
        key.Clear();
        foreach (var (center, radius) in domes)
        {
            key.Add((long)Math.Round(center.X / resolution));
            key.Add((long)Math.Round(center.Y / resolution));
            key.Add((long)Math.Round(center.Z / resolution));
            // The radius goes in by its exact bits, not rounded. Any change in a source's radar
            // range forces a rebuild even when no center moved.
            key.Add(BitConverter.DoubleToInt64Bits(radius));
        }
        // The key holds four longs per dome in list order. Equal keys mean the same domes in the
        // same order, so the surface, the UI list and the overlays keep what they have.
        if (_radarKey != null && key.SequenceEqual(_radarKey)) return;
        // The key is copied because _radarScratch is cleared and refilled on every call. Storing
        // the scratch list itself would make the next comparison always equal.
        _radarKey = new List<long>(key);
        _surface.SetRadar(domes);
        // The UI is given the same list instance that the surface draws.
        if (_ui != null) _ui.Radar = domes;   // scan/follow verdicts test the same stored list the rings show
        // Without a knowledge map the overlays depend on the domes: redraw them.
        if (_surface.ResourceKnowledge == null && (_surface.Overlay != null || _surface.MiningOverlay || _surface.SurveyOverlay))
            _renderer?.Invalidate();
    }

    /// <summary>
    /// The auto-build test: the colony's first building, an outpost core, goes on the first cell, in
    /// widening rings around the landed ship, where the placement tool says it fits.
    /// </summary>
    void AutoBuild(CellId shipCell)
    {
        if (_net == null || _placement == null || _surface == null) return;
        const StructureKind kind = StructureKind.OutpostCore;
        int type = StructureCatalog.All.Select((s, i) => (s.Kind, i)).First(t => t.Kind == kind).i;
        var seen = new HashSet<CellId> { shipCell };
        var ring = new List<CellId> { shipCell };
        for (int step = 0; step < 8 && ring.Count > 0; step++)
        {
            var next = new List<CellId>();
            foreach (var cell in ring)
                foreach (var dir in Enum.GetValues<GridDir>())
                    if (_surface.Grid.Neighbor(cell, dir) is var n && seen.Add(n)) next.Add(n);
            foreach (var cell in next)
                if (_placement.CanPlace(cell, type))
                {
                    _ui?.Act("auto-build " + StructureCatalog.Get(kind).Name, () => _net.Client.PlaceStructure(kind, cell));
                    return;
                }
            ring = next;
        }
        _ui?.Log("auto-build: no room for an outpost core near the ship");
    }

    void SaveShot(string path)
    {
        using (var img = GetViewport().GetTexture().GetImage())   // the view texture of this scene's main viewport
            img.SavePng(path);
        GD.Print($"Saved screenshot {path} {(_state is SpaceViewState.Space or SpaceViewState.Contact && _system != null ? _system.StatusLine : _status)}");
    }

    /// <summary>Space-state cards follow the system view while it is shown; otherwise they are refreshed with none.</summary>
    void UpdateCards()
    {
        SystemView ship = _state is SpaceViewState.Space or SpaceViewState.Contact && _system != null && GodotObject.IsInstanceValid(_system) ? _system : null;
        _card.Refresh(ship);
        _inspect.Refresh(ship);
        // The inspector sits 12 px below the card so the two never overlap.
        if (ship != null && _card.Visible) _inspect.OffsetTop = _card.Position.Y + _card.Size.Y + 12;
    }

    /// <summary>Net blackout (test harness): a network window right now and its machine-readable resume notice, or null.</summary>
    string BlackoutLine()
    {
        var session = _net?.Client.Blackout;
        if (session == null || session.Seconds is not { } seconds) return null;
        var i = session.WindowAt(seconds);
        // The resume time is the end of the current window minus the elapsed seconds. For example,
        // a window ending at 30 s, seen at 27.5 s, shows 2.5 s.
        return i < 0 ? null : $"NETWORK BLACKOUT (test switch --net-blackout): back in {session.Windows[i].End - seconds:0.0} s";
    }

    void UpdateMiningView()
    {
        // The overlay is on only for a valid structure type that extracts. A negative SelectedType
        // means nothing is chosen.
        var on = _state == SpaceViewState.Planet && _placement is { SelectedType: >= 0 } sel &&
                 sel.SelectedType < StructureCatalog.All.Length &&
                 StructureCatalog.Get((StructureKind)sel.SelectedType).ExtractionGramsPerSecondAtFullIncidence > 0;
        if (_ui != null) _ui.MiningSurveyActive = on;
        // Toggling the overlay and invalidating the renderer happen only when the state changes,
        // not every frame.
        if (_surface != null && _surface.MiningOverlay != on)
        {
            _surface.SetMiningOverlay(on);
            _renderer?.Invalidate();
        }
        // The card hides while chat is being edited or the HUD is hidden, even when the overlay is
        // on.
        if (on && _hud.Visible && _ui?.ChatEditing != true && _placement?.GetNodeOrNull<PlacementOverlay>("Overlay") is { } overlay)
            _miningCard.Refresh(overlay);
        else _miningCard.Visible = false;
    }
}
