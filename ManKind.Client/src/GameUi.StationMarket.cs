/*
 * Builds the station screens for moving goods and colonists between the station account and the
 * ship hold, for commodity trading, colonist recruiting and vehicle and skimmer purchases, and the
 * ground resource survey panel. Each station button is built from three functions: one for its
 * label, one that disables it, and one action that sends a StationOp through StationTransaction.
 * Live labels are given functions rather than fixed strings. The selected resource, tonnage and
 * colonist count live in fields shared by the widgets and the button actions, which read them when
 * clicked. The survey half caches site recommendations and the observed-resource summary, and
 * increments _recommendationGeneration whenever the recommendation cache is dropped, which changes
 * SurveySignature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Simulation;
using ManKind.Sim.Grid;
using ManKind.Sim.Terrain;
using ManKind.Sim.Station;

namespace ManKind.Client;

public partial class GameUi : CanvasLayer
{
    /// <summary>
    /// Lays out the cargo card (resource picker, tonne quantity, four transfer buttons,
    /// per-resource lines) and the colonist card, both working on CurrentStationAccount and
    /// _client.View.Cargo.
    /// </summary>
    void BuildStationCargo(VBoxContainer box)
    {
        var movement = StationCard(box, "Resource transfer");
        // With no station account, both totals fall back: stock to 0 and capacity to
        // StationInventory.ResourceCapacityGrams. The hold capacity is a fixed 200,000,000 g, the
        // same 200 t used as the quantity limit below.
        StationLive(movement, () => $"STATION  {Tons(CurrentStationAccount?.Grams.Sum() ?? 0)} / {Tons(CurrentStationAccount?.CapacityGrams ?? StationInventory.ResourceCapacityGrams)}\nSHIP HOLD  {Tons(_client.View.Cargo.TotalGrams)} / {Tons(200_000_000L)}");
        StationText(movement, "Trade uses this station's inventory. Load goods into the ship here before travelling; unload goods here before selling them.", .8f);
        // Each item id is the enum's integer value, but ItemSelected reports a list index, so the
        // handler maps the index back through the same resources array.
        var resources = Enum.GetValues<ResourceType>(); var options = new OptionButton { Name = "CargoResource", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; foreach (var r in resources) options.AddItem(Res(r), (int)r);
        options.Select(Array.IndexOf(resources, _stationCargoResource)); options.ItemSelected += index => _stationCargoResource = resources[(int)index]; movement.AddChild(options);
        StationLive(movement, () => $"{Res(_stationCargoResource)} · station {Tons(StationGrams(_stationCargoResource))} · hold {Tons(_client.View.Cargo.Grams[(int)_stationCargoResource])}");
        TonneQuantity(movement, "CargoQuantity", _stationCargoTonnes, 200L, v => _stationCargoTonnes = v);
        // In order: Transfer load, Transfer unload, Maximum load, Maximum unload.
        CargoButton(movement, true, false); CargoButton(movement, false, false); CargoButton(movement, true, true); CargoButton(movement, false, true);
        StationText(movement, "Minimum 1 t; every transfer is a whole tonne. Any smaller remainder stays where it is until a whole tonne is available.", .65f);
        // The set of resources listed here is fixed when the card is built; a resource that first
        // appears later gets no line until the card is built again.
        var present = resources.Where(resource => StationGrams(resource) > 0 || _client.View.Cargo.Grams[(int)resource] > 0).ToArray();
        if (present.Length == 0) StationText(movement, "No resources in this station account or ship hold.", .65f);
        else foreach (var resource in present) StationLive(movement, () => $"{Res(resource)} · station {Tons(StationGrams(resource))} · hold {Tons(_client.View.Cargo.Grams[(int)resource])}");
        var settlers = StationCard(box, "Colonist transfer");
        // 60 is the hold's colonist limit, the same number the load button checks.
        StationLive(settlers, () => $"At station: {CurrentStationAccount?.Colonists ?? 0:N0} · aboard: {_client.View.Cargo.Settlers}/{60}");
        ColonistQuantity(settlers, "CargoColonistQuantity", value => _stationColonists = value);
        // Disabled when the station holds fewer colonists than requested or when loading would go
        // past 60 aboard; with 55 aboard and 10 requested, 65 > 60 disables it.
        StationButton(settlers, "StationLoadColonists", () => $"Load {_stationColonists} colonist(s)", () => (CurrentStationAccount?.Colonists ?? 0) < _stationColonists || _client.View.Cargo.Settlers + _stationColonists > 60, () => StationTransaction($"loaded {_stationColonists} colonist(s)", StationOp.LoadColonists, 0, _stationColonists));
        StationButton(settlers, "StationUnloadColonists", () => $"Unload {_stationColonists} colonist(s)", () => _client.View.Cargo.Settlers < _stationColonists, () => StationTransaction($"unloaded {_stationColonists} colonist(s) to the station", StationOp.UnloadColonists, 0, _stationColonists));
        StationText(settlers, "Minimum one colonist. Buy colonists into this station account in Trade, then load them here.", .65f);
    }
    /// <summary>
    /// Load is limited by the smaller of the station's stock of the selected resource and the
    /// hold's free space. Unload is limited by the smaller of the hold's stock and the account's
    /// free space. The smaller amount goes through WholeTonnes and is divided by T to give a tonne
    /// count. With no account the result is 0, which disables both buttons that use it.
    /// </summary>
    long StationCargoAvailable(bool load) { var account = CurrentStationAccount; return account == null ? 0 : WholeTonnes(load ? Math.Min(StationGrams(_stationCargoResource), _client.View.Cargo.FreeGrams) : Math.Min(_client.View.Cargo.Grams[(int)_stationCargoResource], account.FreeGrams)) / T; }
    /// <summary>
    /// Transfer sends the chosen quantity; Maximum sends the full available amount, computed again
    /// at click time. The amount is whole tonnes times T, in grams.
    /// </summary>
    void CargoButton(Control parent, bool load, bool all) => StationButton(parent, "StationCargo" + (load ? "Load" : "Unload") + (all ? "All" : ""), () => (all ? "Maximum " : "Transfer ") + Tons((all ? StationCargoAvailable(load) : _stationCargoTonnes) * T), () => StationCargoAvailable(load) <= 0, () => { var amount = (all ? StationCargoAvailable(load) : _stationCargoTonnes) * T; StationTransaction((load ? "loaded " : "unloaded ") + Tons(amount) + " " + _stationCargoResource, load ? StationOp.TakeGoods : StationOp.StoreGoods, (byte)_stationCargoResource, amount); });
    /// <summary>
    /// Shared by the cargo and trade cards, which both write into _stationColonists. The range is 1
    /// to 100,000. The callback runs once right away, so the field matches the box even when Godot
    /// clamps the start value; a field of 0 is shown as 1 and written back as 1.
    /// </summary>
    SpinBox ColonistQuantity(Control parent, string name, Action<int> changed)
    {
        var row = Row(parent); row.AddChild(new Label { Text = "Colonists", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        var box = new SpinBox { Name = name, MinValue = 1, MaxValue = 100000, Step = 1, Rounded = true, Value = _stationColonists, CustomMinimumSize = new Vector2(145, 0) };
        changed((int)box.Value); box.ValueChanged += value => changed((int)value); row.AddChild(box); return box;
    }
    /// <summary>
    /// Lays out the exchange for the system's traded resources, then optional colonist, vehicle and
    /// skimmer cards, each shown only when this system offers that service.
    /// </summary>
    void BuildStationMarket(VBoxContainer box)
    {
        var market = StationCard(box, "Commodity exchange");
        StationText(market, "Buy into this station account. Sell from this station account. Your ship's hold is changed only in Cargo.", .8f);
        StationLive(market, () => "Station stock " + Tons(CurrentStationAccount?.Grams.Sum() ?? 0) + " / " + Tons(CurrentStationAccount?.CapacityGrams ?? StationInventory.ResourceCapacityGrams));
        // Only resources for which System.Trades returns true appear in the picker.
        var resources = Enum.GetValues<ResourceType>().Where(System.Trades).ToArray();
        if (resources.Length == 0) StationText(market, "This station does not trade commodities.", .8f);
        else
        {
            // A selection left over from another station is reset to the first traded resource, so
            // the Array.IndexOf below never returns -1.
            if (!resources.Contains(_stationResource)) _stationResource = resources[0];
            var options = new OptionButton { Name = "TradeResource", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            foreach (var r in resources) options.AddItem(Res(r), (int)r);
            options.Select(Array.IndexOf(resources, _stationResource));
            options.ItemSelected += index => _stationResource = resources[(int)index];
            market.AddChild(options);
            // Buy and sell prices are read from HavenStation.Prices, indexed by the resource's
            // integer value.
            StationLive(market, () => $"Buy {HavenStation.Prices[(int)_stationResource].Buy:N0} cr/t · Sell {HavenStation.Prices[(int)_stationResource].Sell:N0} cr/t\nAt station: {Tons(StationGrams(_stationResource))} {Res(_stationResource)}");
            TonneQuantity(market, "TradeQuantity", _stationTonnes, 3000L, value => _stationTonnes = value);
            MarketButton(market, true); MarketButton(market, false);
            // Sells every whole tonne in stock. It is disabled when WholeTonnes of the stock is
            // below 1. The resource is copied into a local at click time, and the message and the
            // amount both use that copy.
            StationButton(market, "StationSellAll", () => "Sell maximum · " + Tons(WholeTonnes(StationGrams(_stationResource))), () => WholeTonnes(StationGrams(_stationResource)) < 1, () => { var resource = _stationResource; StationTransaction($"sold {Tons(WholeTonnes(StationGrams(resource)))} {resource}", StationOp.Sell, (byte)resource, WholeTonnes(StationGrams(resource))); });
            StationText(market, "Quantities are whole tonnes, minimum 1 t. Any smaller remainder stays in storage.", .65f);
        }
        Btn(market, "Move goods · Cargo", () => SelectStationSection("Cargo"));
        if (NpcStationServices.HasContracts(System)) Btn(market, "Delivery contracts", () => SelectTab("Contracts"));
        if (NpcStationServices.BuysColonists(System))
        {
            var settlers = StationCard(box, "Colonist recruitment"); StationLive(settlers, () => $"Station colonists: {CurrentStationAccount?.Colonists ?? 0:N0} · {25L:N0} cr each");
            ColonistQuantity(settlers, "TradeColonistQuantity", value => _stationColonists = value);
            // Disabled when credits fall short of 25 cr per colonist; 4 colonists need 100 cr.
            StationButton(settlers, "StationBuyColonists", () => $"Buy {_stationColonists} colonist(s) · {_stationColonists * 25L:N0} cr", () => _client.View.Credits < _stationColonists * 25L, () => StationTransaction($"bought {_stationColonists} colonist(s) into the station account", StationOp.BuySettlers, 0, _stationColonists));
            StationText(settlers, "Recruits wait at this station. Use Cargo to load them aboard; the ship carries at most 60.", .65f);
        }
        if (NpcStationServices.BuysVehicles(System))
        {
            var hangar = StationCard(box, "Ground vehicle purchases");
            StationText(hangar, "Purchased vehicles remain in this station's hangar until you load them. Existing research requirements still apply.", .8f);
            // Lists every unit with a positive ShipyardPrice that System.Allows. A unit whose tech
            // is still unknown stays listed with a "needs" suffix but is disabled, as it is when
            // credits fall short. The purchase sends the unit kind with an amount of 0.
            foreach (var unit in UnitCatalog.All.Where(unit => unit.ShipyardPrice > 0 && System.Allows(unit.Tech)))
                StationButton(hangar, $"StationBuy{unit.Kind}", () => $"Buy {unit.Name} · {unit.ShipyardPrice:N0} cr" + (TechCatalog.Knows(_client.View.Techs, unit.Tech) ? "" : " [needs " + TechCatalog.Get(unit.Tech).Name + "]"), () => !TechCatalog.Knows(_client.View.Techs, unit.Tech) || _client.View.Credits < unit.ShipyardPrice, () => StationTransaction($"bought a {unit.Name} into the station hangar", StationOp.BuyVehicle, (byte)unit.Kind, 0));
            Btn(hangar, "Owned vehicles · Hangar", () => SelectStationSection("Hangar"));
        }
        BuildStationSkimmers(box);
    }
    /// <summary>
    /// This button is never disabled here. The amount in grams is _stationTonnes × T, read when
    /// clicked.
    /// </summary>
    void MarketButton(Control parent, bool buy) => StationButton(parent, buy ? "StationBuyGoods" : "StationSellGoods", () => (buy ? "Buy " : "Sell ") + Tons(_stationTonnes * T), () => false, () => StationTransaction((buy ? "bought " : "sold ") + Tons(_stationTonnes * T) + " " + _stationResource, buy ? StationOp.Buy : StationOp.Sell, (byte)_stationResource, _stationTonnes * T));
    void BuildStationSkimmers(VBoxContainer box)
    {
        // Systems without a SkimmerGiant get no skimmer card.
        var giant = System.SkimmerGiant; if (giant == null) return;
        var skim = StationCard(box, "Gas skimmers · " + giant); StationLive(skim, () => _client.View.Skimmers == 0 ? "Each skimmer collects 7.2 t of hydrogen an hour into a 100 t tank, even while you are away. Requires Gas Skimming research." : $"{_client.View.Skimmers} skimmer(s) · {Tons(_client.View.SkimmedGrams)} hydrogen ready");
        StationButton(skim, "StationBuySkimmer", () => $"Buy a skimmer · {2500L:N0} cr", () => !TechCatalog.Knows(_client.View.Techs, TechId.GasSkimming) || _client.View.Credits < 2500L, () => StationTransaction("skimmer parked at " + giant, StationOp.BuySkimmer));
        // Disabled with no skimmers, no skimmed hydrogen, or no free space in the hold.
        StationButton(skim, "StationCollectHydrogen", () => "Collect hydrogen into ship hold", () => _client.View.Skimmers <= 0 || _client.View.SkimmedGrams <= 0 || _client.View.Cargo.FreeGrams <= 0, () => StationTransaction("hydrogen collected", StationOp.CollectHydrogen));
    }
    public KnownResourceMap ResourceKnowledge { get; set; }
    public PlacementTool SurveyPlacement { get; set; }
    public bool SurveyOverlayActive { get; set; }
    public event Action SurveyRequested, SelectedSurveyRequested;
    public event Action<bool> SurveyOverlayRequested;
    public void ShowResourceSurvey() => OpenResourceSurvey(false);
    void ShowSelectedResourceSurvey() => OpenResourceSurvey(true);
    /// <summary>
    /// Does nothing in space or without terrain. Otherwise it turns the overlay on, raises the
    /// whole-area or selection-scoped event, recomputes recommendations and opens the tab. The
    /// stored Survey signature is removed so Rebuild has no earlier entry to compare against.
    /// </summary>
    void OpenResourceSurvey(bool selectionScoped)
    {
        if (InSpace || Terrain == null) return;
        SurveyOverlayActive = true;
        if (selectionScoped) SelectedSurveyRequested?.Invoke(); else SurveyRequested?.Invoke();
        RefreshSurveyRecommendations();
        _signatures.Remove("Survey");
        Rebuild("Survey", SurveySignature(), BuildSurvey);
        SelectTab("Survey");
    }
    /// <summary>
    /// The cell is stored even when the Survey tab is closed, so the next build can use it. When
    /// the tab is open and the inspector node is still alive, only that panel is rebuilt in place.
    /// </summary>
    public void InspectSurveyCell(CellId? cell)
    {
        if (cell == null || cell == _surveyCell) return;
        _surveyCell = cell;
        if (CurrentTab != "Survey" || Terrain == null || ResourceKnowledge == null) return;
        var inspector = _surveyInspector;
        if (inspector == null || !GodotObject.IsInstanceValid(inspector) || inspector.IsQueuedForDeletion()) return;
        // Live entries for freed nodes or for nodes inside the inspector are removed before those
        // nodes are freed, so no live update reaches a freed control.
        _live.RemoveAll(item => !GodotObject.IsInstanceValid(item.Item1) || inspector.IsAncestorOf(item.Item1));
        // RemoveChild runs before QueueFree because QueueFree only frees at the end of the frame.
        // This way BuildSurveySite starts from an empty container.
        foreach (var child in inspector.GetChildren()) { inspector.RemoveChild(child); child.QueueFree(); }
        BuildSurveySite(inspector, ResourceKnowledge, Terrain.Grid);
    }
    /// <summary>
    /// Without a knowledge map, the signature is built only from radar blips. Otherwise it combines
    /// the terrain, the map state, the overlay and movement flags, occupancy, the recommendation
    /// generation, the home system and the selection. Stale recommendations are dropped first, so
    /// any generation bump is already in the same string. Unit ids are sorted, so the order of
    /// selection does not change the result.
    /// </summary>
    string SurveySignature()
    {
        var known = ResourceKnowledge;
        if (known == null) return "offline|" + string.Join(";", Radar.Select(r => $"{r.At.X:0.000},{r.At.Y:0.000},{r.Size}"));
        var s = known.CaptureState();
        DiscardRevokedRecommendations(known, s);
        return $"{Terrain?.Definition.Id}|{s.PlanetId}:{s.LayoutId}:{s.ResetEpoch}:{s.Revision}:{s.Count}|{SurveyOverlayActive}|{_client.View.ShipMoving}|{SurveyPlacement?.OccupancyRevision}|{_recommendationGeneration}|{HomeSystem.Id}|{ShipSelected}|{string.Join(',', _selectedUnits.OrderBy(id => id))}";
    }
    /// <summary>
    /// Drops the cached recommendations when the map, terrain or placement object is a different
    /// one, the placement node has been freed, the reset epoch has moved, or the occupancy revision
    /// has changed. A change only to the map's Revision keeps the cache.
    /// </summary>
    void DiscardRevokedRecommendations(KnownResourceMap known, KnownResourceState state)
    {
        if (_recommendations == null) return;
        if (known != _recommendationMap || Terrain != _recommendationTerrain || SurveyPlacement != _recommendationPlacement || !GodotObject.IsInstanceValid(SurveyPlacement) || state.ResetEpoch != _recommendations.State.ResetEpoch || SurveyPlacement?.OccupancyRevision != _recommendationOccupancy)
        {
            _recommendations = null;
            _recommendationGeneration++;
        }
    }
    void RefreshSurveyRecommendations()
    {
        // The cache is cleared and the generation bumped before the early return, so a failed
        // refresh still leaves no stale result.
        _recommendations = null;
        _recommendationGeneration++;
        var known = ResourceKnowledge; var terrain = Terrain; var placement = SurveyPlacement;
        if (known == null || terrain == null || placement == null || !GodotObject.IsInstanceValid(placement)) return;
        var observers = new List<CellId>();
        if (_surveyCell is { } inspected) observers.Add(inspected);
        if (_client.View.ShipLanded is { } shipCell) observers.Add(shipCell);
        // Sorting before Take(10) means the ten lowest selected ids are used. Only the player's
        // own Rover Scouts among them become observers.
        foreach (var id in _selectedUnits.OrderBy(id => id).Take(10))
            if (_client.Units.TryGetValue(id, out var unit) && unit.Owner == PlayerId && unit.Kind == ManKind.Sim.Simulation.UnitKind.RoverScout)
                observers.Add(terrain.Grid.CellOf(_client.PositionOf(unit)));
        // Every unit that passes _client.Counts is reduced to its cell, and duplicates collapse in
        // the set.
        var vehicles = _client.Units.Values.Where(_client.Counts).Select(unit => terrain.Grid.CellOf(_client.PositionOf(unit))).ToHashSet();
        _recommendations = SurveySiteRecommendations.Search(terrain, placement.Validator, known, ObservedResources(known), observers, vehicles);
        // These references are the keys DiscardRevokedRecommendations compares later.
        _recommendationMap = known; _recommendationTerrain = terrain; _recommendationPlacement = placement; _recommendationOccupancy = placement.OccupancyRevision;
        // Checks against a fresh state straight away; if the reset epoch moved while the search
        // ran, the new result is discarded.
        DiscardRevokedRecommendations(known, known.CaptureState());
    }
    /// <summary>
    /// Returns the cached observations while the same map reports the same reset epoch and
    /// revision. Otherwise it captures a new summary.
    /// </summary>
    IReadOnlyList<KnownResourceObservation> ObservedResources(KnownResourceMap known)
    {
        var state = known.CaptureState();
        if (known == _summaryMap && state.ResetEpoch == _summaryState.ResetEpoch && state.Revision == _summaryState.Revision) return _observedResources;
        var summary = known.CaptureSummary(); _observedResources = summary.Resources; _summaryMap = known; _summaryState = summary.State;
        // If the map's reset epoch moved after the summary was taken, the summary is discarded and
        // an empty list returned. Clearing _summaryMap forces a new capture on the next call.
        if (known.CaptureState().ResetEpoch != summary.State.ResetEpoch) { _summaryMap = null; _observedResources = Array.Empty<KnownResourceObservation>(); }
        return _observedResources;
    }
}
