/*
 * Builds the logistics part of the game panel: lander routes between planets and cores of this
 * system, ground-hauler routes between cores, a survey of deposits inside radar coverage, and
 * processing-plant controls. Each Build method reads the `_client.View` snapshot and adds rows to
 * the given container. Labels and start buttons are registered in `_live` and `_liveButtons` with
 * closures that look the route or unit up again by id, so they keep updating without a rebuild.
 * Choices of vehicle, destination and resource are kept per unit in fields and dictionaries, and
 * each choice calls `RefreshLogisticsPanel` so the editors are rebuilt from the stored values.
 * Orders go through `Act` wrapping a `_client` call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

public partial class GameUi
{
    // ---- logistics: landers (orbital routes between planets of this system) -----

    private string LanderRouteText(PlayerView.LanderView x)
    {
        // Export routes show the station name, or a warning when the system has no station. A ship
        // route to a specific core shows "core #N". Otherwise the route names the destination
        // world, falling back to the raw destination id when `Worlds` has no entry.
        string dest = $"→ {(x.Mode == LanderMode.Export ? this.System.HasStation ? this.System.StationName : "station export unavailable · recall route" : x.DestinationCore != 0 ? $"core #{x.DestinationCore}" : Worlds.ById(x.Destination)?.DisplayName ?? x.Destination)}";
        string sale = x.Mode == LanderMode.Export ? $", earned {x.EarnedCredits:N0} cr" : "";
        // Progress counts toward 600 with integer division. For example, 150 shows "25%" and 599
        // shows "99%".
        string state = x.Idle ? "landed" : $"{100 * x.Progress / 600}%";
        return $"{UnitCatalog.Get(x.Kind).Name}: {x.Resource} from core #{x.Core} {dest} · {state} · moved {Tons(x.MovedGrams)}{sale}";
    }

    /// <summary>
    /// Lists running lander routes, then an editor for starting a new route with one of the
    /// player's landers.
    /// </summary>
    private void BuildLanders(VBoxContainer box)
    {
        var v = _client.View;
        Heading(box, "Landers (orbital routes)");
        if (v.Landers.Any(l => l.Mode == LanderMode.Export))
            Text(box, "An export route sells for 24 hours from its start or its last Reset, then its Lander lands at its core and waits for one.", 0.6f);
        // Export routes get their own row builder. Other routes get a label that re-reads the
        // lander by id on every live update and goes blank once the route disappears from the
        // view.
        foreach (var l in LandersSoonestFirst(v))
        {
            int id = l.Id;
            if (l.Mode == LanderMode.Export) { BuildExportRouteRow(box, id); continue; }
            var row = Row(box);
            var lab = new Label { CustomMinimumSize = new Vector2(310, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            row.AddChild(lab);
            _live.Add((lab, () => { var l = _client.View.Landers.FirstOrDefault(r => r.Id == id); return l == null ? "" : LanderRouteText(l); }));
            // Recall is sent as a route order with source core 0, empty destination and core 0.
            Btn(row, "Recall", () => Act("lander recalled", () => _client.LanderRoute(id, 0, LanderMode.Export, 0, "", 0)));
        }
        // The candidates are every lander-kind unit the player owns in `_client.Units`. No other
        // state is filtered here.
        var idle = _client.Units.Values.Where(u => u.Owner == PlayerId && UnitCatalog.IsLander(u.Kind)).ToList();
        // Without terrain or any core, only the explanation is shown. Its wording depends on
        // whether the system has a station.
        if (Terrain == null || v.Cores.Count == 0)
        {
            Text(box, this.System.HasStation ? "A Lander (Assembly Plant research; built at an Assembly Plant, or bought at the shipyard) lifts 30 t every 10 minutes from a core: sold at the station (credits arrive even while you're away) or landed at your core on another planet of this system." : "A Lander built at an Assembly Plant lifts 30 t every 10 minutes between your Cores in this system. There is no station export destination here.", 0.6f);
            return;
        }
        if (idle.Count == 0) { Text(box, $"No idle Lander here. Build one at an Assembly Plant or buy one at {HomeStationName}.", 0.6f); return; }
        idle = idle.OrderBy(u => u.Id).ToList();
        // Keeps the previously chosen lander while it is still a candidate. Otherwise it falls
        // back to the lowest id, so the choice stays stable across rebuilds.
        if (idle.All(u => u.Id != _routeLanderId)) _routeLanderId = idle[0].Id;
        var controls = new VBoxContainer { Name = "LanderRouteEditor" };
        box.AddChild(controls);
        // Picking a vehicle also makes it the focus unit, then rebuilds the panel so the editor
        // below follows the new choice.
        VehiclePicker(controls, "LanderVehicle", idle, _routeLanderId, id => { _routeLanderId = id; _logisticsFocusUnit = id; RefreshLogisticsPanel(); });
        var waiting = WaitingRouteOf(_routeLanderId);
        if (waiting != null) Text(controls, $"Waiting for export route #{waiting.Id}: a new route ends that one. Its Reset lifts it on its own route.", 0.6f);
        BuildLanderRouteEditor(controls, _routeLanderId);
        FocusLogistics(controls, _routeLanderId);
    }

    /// <summary>
    /// Lists deposits that overlap the player's radar circles, grouped by resource.
    /// </summary>
    private void BuildOfflineSurvey(VBoxContainer box)
    {
        Heading(box, "Survey");
        if (Terrain == null) return;
        Text(box, "Your radar covers 150 m around each core, 600 m around a Sensor Mast, 250 m around a Rover Scout and 200 m around your hovering ship. The resource overlay (R) only shows deposits inside it.", 0.6f);
        if (Radar.Count == 0) { Text(box, $"No radar coverage yet: move your ship to a surface destination.", 0.6f); return; }
        double radius = Terrain.Grid.Radius;
        // The gap is the straight-line distance between unit-sphere points scaled by the planet
        // radius, minus the radar range and the deposit's radius. A gap of zero or less means they
        // overlap. For example, a distance of 0.01 at radius 20000 is 200 m; minus 150 m of radar
        // and a 60 m deposit gives -10, so the deposit is kept. Results sort by resource, then
        // highest peak first.
        var deposits = Terrain.Deposits.Select(d => (d, gap: Radar.Min(r => (d.Center - r.Item1).Length * radius - r.Item2 - d.AngularRadius * radius))).Where(x => x.gap <= 0).OrderBy(x => x.d.Resource).ThenByDescending(x => x.d.Peak).ToList();
        if (deposits.Count == 0) { Text(box, "No deposits within radar range. Build a Sensor Mast, or drive a Rover Scout out to look.", 0.6f); return; }
        foreach (var group in deposits.GroupBy(x => x.d.Resource))
        {
            Heading(box, $"{group.Key}");
            // Shows at most four deposits per resource, the highest peaks because of the sort
            // above.
            foreach (var (d, _) in group.Take(4))
            {
                var row = Row(box);
                // Unlike the filter, this is the centre-to-centre distance to the nearest radar
                // centre. Range and deposit size are not subtracted.
                double gap = Radar.Min(r => (d.Center - r.Item1).Length) * radius;
                row.AddChild(new Label { Text = $"peak {d.Peak} · {d.AngularRadius * radius:0} m wide · {gap:0} m from your nearest radar", CustomMinimumSize = new Vector2(300, 0) });
                Vec3d where = d.Center;
                Btn(row, "Show", () => FocusRequested?.Invoke(where));
            }
        }
    }

    /// <summary>
    /// Lists ground-hauler routes, then an editor for starting a new one.
    /// </summary>
    private void BuildRoutes(VBoxContainer box)
    {
        var v = _client.View;
        Heading(box, "Haul routes");
        foreach (var r in v.Routes)
        {
            int id = r.Id;
            var row = Row(box);
            var lab = new Label { CustomMinimumSize = new Vector2(300, 0) };
            row.AddChild(lab);
            // Round-trip time is shown as minutes:seconds; 125 s reads "2:05". `Math.Max` keeps
            // the percentage from dividing by zero when the trip time is 0.
            _live.Add((lab, () => { var x = _client.View.Routes.FirstOrDefault(z => z.Id == id); return x == null ? "" : $"{x.Resource} #{x.FromCore}→#{x.ToCore} · trip {x.RoundTripSeconds / 60}:{x.RoundTripSeconds % 60:00} ({100 * x.Progress / Math.Max(1, x.RoundTripSeconds)}%) · moved {Tons(x.MovedGrams)}"; }));
            // Recall is sent as a haul route with all zero arguments.
            Btn(row, "Recall", () => Act("hauler recalled", () => _client.HaulRoute(id, 0, 0, 0)));
        }
        var idle = _client.Units.Values.Where(u => u.Owner == PlayerId && u.Kind == UnitKind.GroundHauler).ToList();
        // A haul route needs a source and a different destination, so fewer than two cores only
        // shows the explanation.
        if (Terrain == null || v.Cores.Count < 2) { Text(box, $"With two cores (either kind) and a Ground Hauler (workshop or {HomeStationName} shipyard), a hauler can shuttle 20 t loads between them, also while you're away.", 0.6f); return; }
        if (idle.Count == 0) { Text(box, $"No idle Ground Hauler. Build one at a Vehicle Workshop or an Assembly Plant, or buy one at {HomeStationName}.", 0.6f); return; }
        idle = idle.OrderBy(u => u.Id).ToList();
        // Same rule as for landers: keep the chosen hauler if still present, else use the lowest
        // id.
        if (idle.All(u => u.Id != _routeHaulerId)) _routeHaulerId = idle[0].Id;
        var controls = new VBoxContainer { Name = "HaulerRouteEditor" };
        box.AddChild(controls);
        VehiclePicker(controls, "HaulerVehicle", idle, _routeHaulerId, id => { _routeHaulerId = id; _logisticsFocusUnit = id; RefreshLogisticsPanel(); });
        BuildHaulerRouteEditor(controls, _routeHaulerId);
        FocusLogistics(controls, _routeHaulerId);
    }

    /// <summary>The start button's words: restart when the vehicle already runs a route.</summary>
    private string RouteStartText(int unitId, string what) =>
        !_client.Units.ContainsKey(unitId) ? $"The {what} is gone"
        : RouteSource(unitId, what == "lander", out _) ? $"Start {what} route" : $"Start {what} route (drive within 60 m of a core)";

    /// <summary>
    /// Source is the nearest core to the hauler. Destinations are every other core, remembered per
    /// unit in `_haulDestinations`.
    /// </summary>
    private void BuildHaulerRouteEditor(VBoxContainer box, int unitId)
    {
        RouteSourceLine(box, unitId);
        var near = NearestRouteCore(unitId);
        // Nothing more is built when the resource picker yields no value.
        if (!RouteResourcePicker(box, unitId, near?.core, "HaulerResource").HasValue) return;
        // When no core is near, `near` is null and no core is excluded.
        var destinations = _client.View.Cores.Where(c => c.Id != near?.core.Id).OrderBy(c => c.Id).ToArray();
        if (destinations.Length == 0) { Text(box, "Build another core to receive this hauler's cargo.", 0.65f); return; }
        // A stored destination that no longer exists is replaced by the lowest-id core. The result
        // is written back so the start order and the next rebuild agree.
        int destination = _haulDestinations.GetValueOrDefault(unitId, destinations[0].Id);
        if (destinations.All(c => c.Id != destination)) destination = destinations[0].Id;
        _haulDestinations[unitId] = destination;
        Text(box, "Destination core", 0.65f);
        var destinationSelect = new OptionButton { Name = "HaulerDestination", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        for (int i = 0; i < destinations.Length; i++)
        {
            destinationSelect.AddItem($"Core #{destinations[i].Id}", destinations[i].Id);
            if (destinations[i].Id == destination) destinationSelect.Select(i);
        }
        // Each item's id is its core id, so the selection maps straight back to a core.
        destinationSelect.ItemSelected += value => { _haulDestinations[unitId] = (int)destinationSelect.GetItemId((int)value); RefreshLogisticsPanel(); };
        box.AddChild(destinationSelect);
        string StartText() => RouteStartText(unitId, "hauler");
        // `destination` is fixed when the editor is built. The live button re-runs this check,
        // disabling start if the unit or that core vanishes.
        bool Blocked() => !_client.Units.ContainsKey(unitId) || _client.View.Cores.All(c => c.Id != destination);
        // The source core is recomputed at click time and sent as 0 when no core is near.
        void Start() => Act("hauler route started", () => _client.HaulRoute(unitId, NearestRouteCore(unitId)?.core.Id ?? 0, destination, _routeResources.GetValueOrDefault(unitId)));
        var start = Btn(box, StartText(), Start, !Blocked());
        start.Name = "StartHaulerRoute";
        _liveButtons.Add((start, StartText, Blocked));
    }

    private void BuildLanderRouteEditor(VBoxContainer box, int unitId)
    {
        RouteSourceLine(box, unitId);
        var near = NearestRouteCore(unitId);
        if (!RouteResourcePicker(box, unitId, near?.core, "LanderResource").HasValue || Terrain == null) return;
        // Destinations are ordered as the station export (only when the system has a station),
        // then the other planets, then the other cores on this planet. Planet entries carry core
        // 0.
        var destinations = new List<(string Text, LanderMode Mode, string Destination, int Core)>();
        if (this.System.HasStation)
            destinations.Add(($"Export to {this.System.StationName}", LanderMode.Export, "", 0));
        destinations.AddRange(this.System.PlanetIds.Where(p => p != Terrain.Definition.Id).Select(p => ("Ship to " + (Worlds.ById(p)?.DisplayName ?? p), LanderMode.Ship, p, 0)));
        destinations.AddRange(_client.View.Cores.Where(c => c.Id != near?.core.Id).OrderBy(c => c.Id).Select(c => ("Ship to Core #" + c.Id, LanderMode.Ship, Terrain.Definition.Id, c.Id)));
        if (destinations.Count == 0) { Text(box, "No other colony destination is available in this system.", 0.65f); return; }
        // The stored (mode, destination, core) choice is matched against the current list. If it
        // is missing, index 0 is used and stored back.
        var selected = _landerDestinations.GetValueOrDefault(unitId, (destinations[0].Mode, destinations[0].Destination, destinations[0].Core));
        int selectedIndex = destinations.FindIndex(x => x.Mode == selected.Item1 && x.Destination == selected.Item2 && x.Core == selected.Item3);
        if (selectedIndex < 0) selectedIndex = 0;
        selected = (destinations[selectedIndex].Mode, destinations[selectedIndex].Destination, destinations[selectedIndex].Core);
        _landerDestinations[unitId] = selected;
        Text(box, "Destination", 0.65f);
        var select = new OptionButton { Name = "LanderDestination", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // Item ids are list indices, read back into `destinations` when an item is selected.
        for (int i = 0; i < destinations.Count; i++) select.AddItem(destinations[i].Text, i);
        select.Select(selectedIndex);
        select.ItemSelected += value =>
        {
            var chosen = destinations[(int)select.GetItemId((int)value)];
            _landerDestinations[unitId] = (chosen.Mode, chosen.Destination, chosen.Core);
            RefreshLogisticsPanel();
        };
        box.AddChild(select);
        Live(box, () => $"Each trip lifts 30 t to {destinations.Find(x => x.Mode == selected.Item1 && x.Destination == selected.Item2 && x.Core == selected.Item3).Text}.");
        string StartText() => RouteStartText(unitId, "lander");
        // Start is blocked when the unit is gone or the target no longer exists. Export needs a
        // station, a core target needs that core in the view, and a planet target needs that
        // planet in the system.
        bool Blocked() => !_client.Units.ContainsKey(unitId) || !(selected.Item1 == LanderMode.Export ? this.System.HasStation : selected.Item3 != 0 ? _client.View.Cores.Any(c => c.Id == selected.Item3) : this.System.PlanetIds.Contains(selected.Item2));
        void Start() => Act("lander route started", () => _client.LanderRoute(unitId, NearestRouteCore(unitId)?.core.Id ?? 0, selected.Item1, _routeResources.GetValueOrDefault(unitId), selected.Item2, selected.Item3));
        var start = Btn(box, StartText(), Start, !Blocked());
        start.Name = "StartLanderRoute";
        _liveButtons.Add((start, StartText, Blocked));
    }

    /// <summary>
    /// Returns the reason a vehicle cannot take an order, or null when neither cargo nor damage is
    /// recorded. Cargo is reported before damage.
    /// </summary>
    private string Refused(int unitId)
    {
        if (_client.View.UnitCargo.ContainsKey(unitId)) return "loaded: park it at a core or a Vehicle Bay and unload it first";
        if (_client.View.UnitDamage.ContainsKey(unitId)) return "damaged: park it at a core or a Vehicle Bay and repair it first";
        return null;
    }

    /// <summary>
    /// Docks every owned non-Generic unit within 30 m of the structure's anchor cell, measured as
    /// the unit-sphere distance times the planet radius.
    /// </summary>
    private void DockNear(int structureId)
    {
        if (Terrain == null || !_client.Structures.TryGetValue(structureId, out var structure)) return;
        Vec3d at = Terrain.Grid.CellCenter(structure.Anchor);
        var ids = _client.Units.Values.Where(u => u.Owner == PlayerId && u.Kind != UnitKind.Generic && (_client.PositionOf(u) - at).Length * Terrain.Grid.Radius <= 30).Select(u => u.Id).ToArray();
        if (ids.Length == 0)
        {
            Log($"No vehicle of yours within 30 m of #{structureId}: drive one there first.");
            return;
        }
        // Every counted vehicle is ordered to dock in one plan, so they are parked at once.
        Act($"vehicles within 30 m parked at #{structureId}", () => _client.UnitOrder(ManKind.Sim.Units.PlanOp.Dock, 0, ids, [], structureId));
    }

    /// <summary>
    /// With `selectedId` the list is limited to that one plant, and the operating toggle is left
    /// out. Without it, every plant is listed with its toggle.
    /// </summary>
    private void BuildPlants(VBoxContainer box, int? selectedId = null)
    {
        var v = _client.View;
        if (v.Plants.Count == 0) return;
        Heading(box, "Processing Plants");
        // The recipe summary is built from `Recipes.All`, so it follows whatever recipes exist.
        // Each input lists its alternatives joined with "or".
        Text(box, "A batch every 10 minutes, on the planet's shift: " + string.Join("; ", Recipes.All.Select(r => $"{r.Name} takes {string.Join(" + ", r.Inputs.Select(i => Tons(i.Grams) + " of " + string.Join(" or ", i.AnyOf.Select(Res))))} and makes {Tons(r.OutputGrams)}")) + ". Inputs come from the plant's core, then from your other cores within 120 m; the output goes to its core.", 0.6f);
        foreach (var plant in v.Plants.Where(p => selectedId == null || p.Id == selectedId))
        {
            int id = plant.Id;
            Live(box, () =>
            {
                var x = _client.View.Plants.FirstOrDefault(p => p.Id == id);
                if (x == null) return "";
                int left = _client.View.ShiftSecondsLeft;
                // A held batch counts down with the view's shared `ShiftSecondsLeft`, the same
                // clock for every plant.
                string held = x.Batch is { } batch ? $"{Tons(Recipes.Get(batch).OutputGrams)} {Recipes.Get(batch).Name} due in {left / 60}:{left % 60:00}" : "nothing held";
                var status = _client.View.Statuses.GetValueOrDefault(id);
                return $"#{id} · {held} · next: {Recipes.Get(x.Recipe).Name}" + (status == StructureStatus.None ? "" : " · " + StatusText(status));
            });
            var row = Row(box);
            var lab = new Label { Text = $"#{id} next batch" };
            lab.Modulate = new Color(1, 1, 1, 0.55f);
            row.AddChild(lab);
            foreach (var spec in Recipes.All)
            {
                Recipe recipe = spec.Id;
                // Each recipe button is enabled only when it differs from the plant's recipe as
                // read when the row was built.
                Btn(row, spec.Name, () => Act($"#{id} makes {spec.Name} next", () => _client.SetRecipe(id, recipe)), plant.Recipe != recipe);
            }
            if (selectedId == null && _client.Structures.TryGetValue(id, out var structure))
                BuildOperatingToggle(row, structure, null);
        }
    }

    private static string StructureName(StructureKind kind) => StructureCatalog.Get(kind).Name;
}
