/*
 * Builds the vehicle factory, construction ship and colony pages of the command panel from the
 * client's PlayerView. Each Build method appends headings, texts, buttons and Live labels to a
 * VBoxContainer. Live labels and the _liveButtons entries re-run their lambdas against
 * _client.View later, so they look data up again by id instead of keeping objects captured at
 * build time. ShipSignature condenses the ship state that decides the ship page's layout into a
 * string. Cargo moves go through ShipCargoCore, which picks the nearest finished owned core within
 * 120 m, and through ActTransaction calls to LoadShip and UnloadShip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

public partial class GameUi : CanvasLayer
{
    /// <summary>The Factories list: which structures may build vehicles and what they cost.</summary>
    private void BuildWorkshops(VBoxContainer box, int? selectedId = null)
    {
        var view = _client.View;
        Heading(box, "Factories");
        // With no factory yet, only the help text appears and no cost table is built.
        if (view.Workshops.Count == 0)
        {
            Text(box, "Build a Vehicle Workshop near your core for builders, haulers and scouts, or, "
                + "once researched, an Assembly Plant: twice as fast, and the only factory "
                + "that builds Landers. Vehicles are paid in credits and crew "
                + "when queued, and in resources from the core when work starts.", 0.6f);
            return;
        }
        // One list of buildable units feeds both every factory's button row and the cost table at
        // the end.
        var units = UnitCatalog.All.Where(u => UnitCatalog.IsBuildable(u.Kind)).ToList();
        // With selectedId set, only that structure's factory section is shown, for example from
        // its selection details.
        foreach (var workshop in view.Workshops.Where(w => selectedId is null || w.Id == selectedId.Value))
        {
            int id = workshop.Id;
            // An unknown structure, or one with an invalid kind, is treated as a Vehicle Workshop.
            var structure = _client.Structures.TryGetValue(id, out var current)
                && StructureCatalog.IsValid(current.Kind) ? current.Kind : StructureKind.VehicleWorkshop;
            var spec = StructureCatalog.Get(structure);
            string name = $"{(structure == StructureKind.VehicleWorkshop ? "Workshop" : spec.Name)} #{id}";
            Live(box, () =>
            {
                // Re-found by id on each refresh; an empty line means the factory no longer
                // exists.
                var w = _client.View.Workshops.FirstOrDefault(s => s.Id == id);
                if (w is null) return "";
                if (!w.Powered) return $"{name}: no power";
                if (w.Queue.Count == 0) return $"{name}: idle";
                var current = UnitCatalog.Get(w.Queue[0]);
                // Three states: the job hasn't started; progress reached the build time but the
                // finished vehicle has nowhere to go; or a percentage by integer division, for
                // example 45 of 60 s gives 75%.
                string progress = !w.JobActive
                    ? "waiting for resources"
                    : w.JobProgress >= current.BuildSeconds ? "pad full; no free slot of its size in a Bay or the core"
                    : $"{100 * w.JobProgress / current.BuildSeconds}%";
                // Lists the queued vehicles after the one in progress, or "empty" when that
                // vehicle is the only one.
                return $"{name}: {current.Name} {progress} · queue "
                    + $"{string.Join(", ", w.Queue.Skip(1).Select(k => UnitCatalog.Get(k).Name).DefaultIfEmpty("empty"))}";
            });
            var row = new HFlowContainer();
            row.AddThemeConstantOverride("h_separation", 6);
            row.AddThemeConstantOverride("v_separation", 4);
            box.AddChild(row);
            foreach (var unit in units)
            {
                // Sizes are compared as integers, so a factory builds every size up to and
                // including its BuildsSize.
                bool allowed = (int)unit.Size <= (int)spec.BuildsSize;
                Btn(row, $"+ {unit.Name}{(allowed ? "" : " (Assembly Plant only)")}", () => Act($"queued {unit.Name}",
                    () => _client.QueueVehicle(id, unit.Kind)),
                    enabled: allowed && TechCatalog.Knows(view.Techs, unit.Tech));
            }
        }
        // One spec per distinct factory kind the player has, sorted by kind, to show a build time
        // for each kind.
        var rates = view.Workshops.Select(w => _client.Structures.TryGetValue(w.Id, out var s)
                && StructureCatalog.IsValid(s.Kind) ? s.Kind : StructureKind.VehicleWorkshop)
            .Distinct().OrderBy(k => k).Select(k => StructureCatalog.Get(k)).ToList();
        Text(box, string.Join("\n", units.Select(u =>
        {
            var possible = rates.Where(f => (int)u.Size <= (int)f.BuildsSize)
                .Select(f => Duration((u.BuildSeconds + f.BuildRate - 1) / f.BuildRate)
                    + (rates.Count > 1 ? $" ({(f.Kind == StructureKind.VehicleWorkshop ? "Workshop" : f.Name)})" : ""))
                .DefaultIfEmpty("Assembly Plant only");
            return $"{u.Name}: {u.CostCredits} cr{Costs(u.CostResources)} · crew {u.CrewSettlers} · "
                + $"{string.Join(", ", possible)} · {u.SpeedMetersPerSecond} m/s";
        })), 0.6f);
    }

    /// <summary>
    /// The signature changes when anything that alters the ship page's layout changes. This
    /// includes location, landing and movement, the introduction stage, the core count, which
    /// resources are aboard or stocked at T grams or more, the ship's vehicles, and each core's
    /// capacity and reservation.
    /// </summary>
    private string ShipSignature()
    {
        var view = _client.View;
        var stocked = view.Cores.SelectMany(c => Enumerable.Range(0, c.StockGrams.Length)
            .Where(r => c.StockGrams[r] >= T)).Distinct();
        var aboard = Enumerable.Range(0, view.Cargo.Grams.Length).Where(r => view.Cargo.Grams[r] > 0);
        return $"{_client.ShipHere(_client.SelectedHull)}|{view.ShipLanded}|{view.ShipMoving}|{ShipOrbitTransition}|{view.Introduction}|{view.Cores.Count}|"
            + $"{string.Join(",", stocked)}|{string.Join(",", aboard)}|{ShipVehiclesSignature()}|"
            + string.Join(';', view.Cores.Select(c => $"{c.Id}:{c.CapacityGrams}:{c.ReservedGrams}"));
    }

    /// <summary>The construction ship tab: ship state, where the ship can go, orbit transfers,
    /// settlers, vehicle boarding and cargo transfers with the nearest finished core.</summary>
    private void BuildShip(VBoxContainer box)
    {
        var view = _client.View;
        Heading(box, "Plumbline · construction ship");
        // Orders apply only to a ship in this environment; otherwise the page offers only a route
        // to Fleet.
        if (!_client.ShipHere(_client.SelectedHull))
        {
            Text(box, "Your ship is in another environment. Go to it from Fleet to give ship orders.", 0.85f);
            Btn(box, "Open Fleet", () => SelectTab("Fleet", false), true);
            return;
        }
        Text(box, "Unarmed. Hovers above the surface and builds starter structures within 150 m when stationary.", 0.85f);
        // In orbit, the page offers only landing and leaving and returns before any surface
        // controls.
        if (view.ShipLanded is null)
        {
            Text(box, "In orbit. Choose a surface destination to move the ship there. Vehicles stay aboard until transferred into an owned parking building. Arrival moves settlers into free housing and unloads resources into your nearest finished core within 120 m. The ship remains hovering.", 0.7f);
            Btn(box, "Move to surface…",
                () => LandModeRequested?.Invoke(), true);
            Btn(box, "Leave to orbit",
                () => TravelRequested?.Invoke(System.SpaceEnvironmentId), true);
            return;
        }
        // The or-pattern applies to Introduction alone, so the hint appears when there are no
        // cores and the introduction is None or Complete.
        if (view.Cores.Count == 0 && view.Introduction is StarterIntroduction.None or StarterIntroduction.Complete)
            Text(box, "Select the ship, choose Build and finish an Outpost Core nearby. Transfer your Ground Builder into its garage, then Undock it to start independent ground construction.", 0.85f);
        // Vehicles whose tech the current system disallows are marked as unable to transfer here.
        Live(box, () => $"{(_client.View.ShipMoving ? "Flying · 20 m/s" : "Hovering")}. Aboard: "
            + $"{_client.View.Cargo.Settlers} settlers, {string.Join(", ", _client.View.Cargo.Vehicles.Select(k => UnitCatalog.Get(k).Name + (System.Allows(UnitCatalog.Get(k).Tech) ? "" : " (cannot transfer in " + System.Name + ")")).DefaultIfEmpty("no vehicles"))}");
        Btn(box, "Move destination…", () => LandModeRequested?.Invoke(), !ShipOrbitTransition);
        Heading(box, "Ground vehicles");
        Text(box, "Vehicles stay in the hold. Transfer them into a finished owned Core or compatible parking building within 120 m, then select that building and Undock. Select the Ground Builder and use Build within 60 m; it keeps working while the ship explores or transports cargo.", 0.7f);
        ShipVehicleOrders(box, "ShipHold", false);
        BuildShipVehicleTransfers(box);
        // While the ship moves or transfers orbit, the workforce, boarding and cargo sections are
        // left out until it arrives.
        if (view.ShipMoving || ShipOrbitTransition) { Text(box, "Cargo transfers and construction resume when the ship reaches its destination.", 0.75f); return; }
        Heading(box, "Colonists and workforce");
        Live(box, () =>
        {
            var v = _client.View;
            // Free housing is clamped at zero, so overcrowding never shows a negative count.
            int roomy = Math.Max(0, v.Housing - v.Settlers);
            return $"Free workers {v.Settlers:N0} · assigned on planet {v.Crews:N0}\n"
                + $"Housing {v.Settlers:N0}/{v.Housing:N0} · {v.Cargo.Settlers:N0} colonists aboard · {roomy:N0} housing free\n"
                + $"Next shift in {v.ShiftSecondsLeft / 60}:{v.ShiftSecondsLeft % 60:00}";
        });
        var people = Row(box);
        Btn(people, "Unload into housing", () =>
        {
            var v = _client.View;
            // Only as many settlers as fit are moved: 8 aboard with housing 20 and 15 settlers
            // moves 5.
            int count = Math.Min(v.Cargo.Settlers, Math.Max(0, v.Housing - v.Settlers));
            if (count == 0) Log(v.Cargo.Settlers == 0 ? "No settlers aboard."
                : "No housing free: build a Habitat, or keep them aboard to crew buildings near the ship.");
            else ActTransaction($"{count} settlers moved into housing", () =>
                _client.UnloadShip(count, ResourceType.Water, 0, 0));
        }, enabled: true);
        Btn(people, "Load 5 settlers", () =>
            ActTransaction("5 settlers boarded", () => _client.LoadShip(5, ResourceType.Water, 0, null, 0)),
            enabled: true);
        Btn(box, "Board vehicles within 40 m", () =>
        {
            // Needs a landed ship and loaded terrain to measure distances.
            if (_client.View.ShipLanded is not { } ship || Terrain is null) return;
            var here = Terrain.Grid.CellCenter(ship);
            var near = _client.Units.Values
                .Where(u => u.Owner == PlayerId && u.Kind != UnitKind.Generic
                    && (_client.PositionOf(u) - here).Length * Terrain.Grid.Radius <= 40).ToList();
            // Each vehicle that Refused gives a reason for is left behind, and that reason is
            // logged.
            foreach (var blocked in near.Where(u => Refused(u.Id) is not null))
                Log($"{UnitCatalog.Get(blocked.Kind).Name} #{blocked.Id} stays: {Refused(blocked.Id)}.");
            // At most four vehicles board per press.
            var ids = near.Where(u => Refused(u.Id) is null).Select(u => u.Id).Take(4).ToList();
            // "No vehicles" is logged only when none are in range; if all were refused, their
            // reasons are already in the log.
            if (ids.Count == 0) { if (near.Count == 0) Log("No vehicles near the ship."); return; }
            ActTransaction($"{ids.Count} vehicle(s) boarded", () => _client.LoadShip(0, ResourceType.Water, 0, ids, 0));
        }, enabled: true);
        Heading(box, "Cargo ↔ nearest finished core");
        TonneQuantity(box, "ShipCargoQuantity", _shipCargoTonnes, 200, n => _shipCargoTonnes = n);
        Live(box, () =>
        {
            var core = ShipCargoCore();
            return core is null ? "No finished owned core within 120 m. Move closer to transfer cargo."
                : $"Core #{core.Id} · {StorageSummary(core)}";
        });
        // Rows appear for resources that are aboard or held at T grams or more in any core; this
        // list is fixed when the page is built.
        foreach (var resource in Enum.GetValues<ResourceType>()
            .Where(r => view.Cargo.Grams[(int)r] > 0
                || view.Cores.Any(c => c.StockGrams[(int)r] >= T)))
        {
            // The core amount reads 0 when no core is currently in range.
            Live(box, () => $"{Res(resource)} · {Tons(_client.View.Cargo.Grams[(int)resource])} aboard · {Tons(ShipCargoCore()?.StockGrams[(int)resource] ?? 0)} in core");
            var row = new HFlowContainer();
            box.AddChild(row);
            ShipCargoButton(row, resource, true);
            ShipCargoButton(row, resource, false);
            ShipCargoButton(row, resource, false, all: true);
        }
        Btn(box, "Leave to orbit",
            () => TravelRequested?.Invoke(System.SpaceEnvironmentId), true);
    }

    /// <summary>Core currently in the ship's cargo area, when the ship has reached its destination
    /// and stopped moving.</summary>
    private PlayerView.CoreView ShipCargoCore()
    {
        if (InSpace || Terrain is null || _client.View.ShipLanded is not { } ship
            || _client.View.ShipMoving || _client.ShipMoving(PlayerId)) return null;
        var here = Terrain.Grid.CellCenter(ship);
        var nearest = _client.Structures.Values
            .Where(s => s.Owner == PlayerId && s.Finished && StructureCatalog.IsCore(s.Kind))
            .Select(s => (Id: s.Id, Distance: (Terrain.Grid.CellCenter(s.Anchor) - here).Length * Terrain.Grid.Radius))
            .Where(s => s.Distance < 120)
            .OrderBy(s => s.Distance).ThenBy(s => s.Id).FirstOrDefault();
        // With no core in range, FirstOrDefault yields the default tuple whose Id is 0, which is
        // treated as none found.
        return nearest.Id == 0 ? null : _client.View.Cores.FirstOrDefault(c => c.Id == nearest.Id);
    }

    /// <summary>
    /// One of three buttons per resource: load from the core, unload the chosen tonnes, or unload
    /// everything of that resource aboard.
    /// </summary>
    private void ShipCargoButton(Control row, ResourceType resource, bool load, bool all = false)
    {
        var button = Btn(row, Label(), Act, Enabled());
        button.Name = $"Ship{(load ? "Load" : all ? "UnloadAll" : "Unload")}{resource}";
        // The button is registered with its label and disabled-state functions so both refresh as
        // the view changes.
        _liveButtons.Add((button, Label, () => !Enabled()));
        string Label()
        {
            var state = _client.View;
            var core = ShipCargoCore();
            if (core is null) return load ? "Load" : "Unload";
            // Loading offers the smaller of core stock and free hold space in whole tonnes: 5 t in
            // the core with 3 t free shows "Load 3 t".
            return load ? $"Load {Math.Min(core.StockGrams[(int)resource], state.Cargo.FreeGrams) / T} t"
                : all ? $"Unload all {state.Cargo.Grams[(int)resource] / T} t"
                : $"Unload {_shipCargoTonnes} t";
        }
        bool Enabled()
        {
            var state = _client.View;
            var core = ShipCargoCore();
            if (core is null) return false;
            // Loading needs at least T grams both free in the hold and stocked in the core.
            // Unloading needs cargo of that resource aboard and unreserved core capacity of at
            // least the chosen tonnes, including for the unload-all variant.
            return load
                ? state.Cargo.FreeGrams >= T && core.StockGrams[(int)resource] >= T
                : state.Cargo.Grams[(int)resource] > 0
                    && core.CapacityGrams - core.ReservedGrams >= _shipCargoTonnes * T;
        }
        void Act()
        {
            // Amounts are read again at click time, so the transfer uses current stock and free
            // space rather than the values shown when the label was last drawn.
            ActTransaction(load ? $"{Tons(Math.Min(ShipCargoCore()!.StockGrams[(int)resource], _client.View.Cargo.FreeGrams))} {resource} boarded"
                : $"{Tons(_client.View.Cargo.Grams[(int)resource])} {resource} delivered to core",
                () => load
                    ? _client.LoadShip(0, resource,
                        Math.Min(ShipCargoCore()!.StockGrams[(int)resource], _client.View.Cargo.FreeGrams), null, 0)
                    : _client.UnloadShip(0, resource,
                        all ? (long)_client.View.Cargo.Grams[(int)resource] : _shipCargoTonnes * T, 0));
        }
    }

    /// <summary>The Colony tab: per-core storage, the power chain, route panel and structure list.
    /// Numbers refresh in place through Live labels.</summary>
    private void BuildColony(VBoxContainer box)
    {
        var view = _client.View;
        Heading(box, "Colony");
        // The Haven cover line appears only in systems whose station issues permits, and only once
        // Haven data has arrived.
        if (ManKind.Sim.Station.NpcStationServices.HasPermits(System) && view.Haven is not null)
            HavenLive(box, h => ManKind.Net.HavenPresentation.Cover(h, h.NowUnixMs));
        BuildColonyWorkforce(box);
        // Workforce is shown even on a planet without cores; everything after it needs a core.
        if (view.Cores.Count == 0) { Text(box, "No core on this planet yet.", 0.6f); return; }
        foreach (var core in view.Cores)
        {
            int id = core.Id;
            Live(box, () =>
            {
                var c = _client.View.Cores.FirstOrDefault(x => x.Id == id);
                if (c is null) return "";
                // Only resources with stock or production get a row; the rate is in grams per
                // second, so multiplying by 3600 and dividing by T gives tonnes per hour.
                var rows = Enumerable.Range(0, c.StockGrams.Length)
                    .Where(r => c.StockGrams[r] > 0 || c.RateGramsPerSecond[r] > 0)
                    .Select(r => $"  {(ResourceType)r}: {Tons(c.StockGrams[r])}"
                        + (c.RateGramsPerSecond[r] > 0
                            ? $"  (+{c.RateGramsPerSecond[r] * 3600.0 / T:0.#} t/h)" : ""));
                return $"Core #{id} · power {c.PowerDemand}/{c.PowerAvailable} · "
                    + StorageSummary(c) + "\n" + string.Join("\n", rows);
            });
        }
        // Power groups headed by something other than a core are shown separately as standalone
        // structures.
        foreach (var group in view.Groups.Where(g => view.Cores.All(c => c.Id != g.Head)))
        {
            int head = group.Head;
            Live(box, () =>
            {
                var g = _client.View.Groups.FirstOrDefault(x => x.Head == head);
                if (g is null) return "";
                return $"{StructureName(head)} #{head}, standalone · power {g.Demand}/{g.Supply}";
            });
        }
        BuildPlants(box);
        BuildParking(box);
        BuildLanders(box);
        BuildRoutes(box);
        BuildStructureList(box);
        BuildExtraction(box);
    }
}
