/*
 * Builds the resource-survey panel and the first-colony tutorial card for the game UI. BuildSurvey
 * reads the player's known resource map and checks that it belongs to the planet and grid on
 * screen. It then lists cached Extractor recommendations and hands the inspected cell to
 * BuildSurveySite. Each reach label is paired in _live with a closure that produces the same text
 * that was written into it. The tutorial card is created once by CreateTutorialCard;
 * RefreshTutorial then sets its visibility, text and action button from the tutorial view, and
 * TutorialSignature folds that state into one string for rebuild comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

public partial class GameUi : CanvasLayer
{
    private void BuildSurvey(VBoxContainer box)
    {
        // A null knowledge map hands the whole panel to the offline builder and returns, so
        // nothing below runs without authorized survey data.
        var known = ResourceKnowledge;
        if (known is null) { BuildOfflineSurvey(box); return; }
        Heading(box, "Resource survey");
        // Without terrain only the heading is drawn, since the planet id and grid checks below
        // need it.
        if (Terrain is null) return;
        var grid = Terrain.Grid;
        var state = known.CaptureState();
        // Survey data is only used when it was captured for this planet id and the same grid
        // resolution N. Otherwise its cell ids would describe another surface, so the panel shows
        // a waiting message instead.
        if (state.PlanetId != Terrain.Definition.Id || state.GridN != grid.N)
        {
            Text(box, "Waiting for this planet's authorized survey data."); return;
        }
        Text(box, "Fly to discover resources within 200 m; discoveries persist. Map gray: unknown. Hover to build within 150 m.", 0.75f);
        Btn(box, SurveyOverlayActive ? "Hide resource map" : "Show resource map", () =>
        {
            // The overlay flag is flipped and listeners receive the new value. The stored "Survey"
            // signature is dropped before Rebuild, so the panel redraws with the swapped button
            // label.
            SurveyOverlayActive = !SurveyOverlayActive;
            SurveyOverlayRequested?.Invoke(SurveyOverlayActive);
            _signatures.Remove("Survey"); Rebuild("Survey", SurveySignature(), BuildSurvey);
        }, true).Name = "SurveyMapToggle";
        Text(box, $"{known.Count:N0} cells surveyed · empty cells are remembered too", 0.7f).Name = "SurveyCoverage";
        if (_client.View.ShipMoving)
            Text(box, "Surveying while flying. Stop over a promising site before opening Build.");
        if (known.Count == 0) Text(box, "No ground surveyed yet. Move your ship onto the surface to begin.");
        // The resources seen in surveyed cells are computed once here and used twice: for the
        // empty-result hint and for the summary line at the bottom.
        var observed = ObservedResources(known);
        if (observed.Count == 0 && known.Count > 0)
            Text(box, "No resources found in surveyed cells. Continue exploring beyond the gray boundary.");
        Heading(box, "Recommended Extractor sites");
        Text(box, "Local suggestions from surveyed ground, not a whole-planet search. Empty cells count; keep rich sites free for mines. Refresh after exploring.", 0.65f);
        // The button is enabled only while SurveyPlacement exists. After refreshing, it clears the
        // signature and rebuilds so the new results appear at once.
        Btn(box, "Refresh recommendations", () =>
        {
            RefreshSurveyRecommendations();
            _signatures.Remove("Survey");
            Rebuild("Survey", SurveySignature(), BuildSurvey);
        }, SurveyPlacement is not null).Name = "SurveyRefreshRecommendations";
        // A null _recommendations means no refresh has run yet. The hint depends on whether the
        // placement view is ready to run one.
        if (_recommendations is not { } recommendationResult)
        {
            Text(box, SurveyPlacement is null
                ? "Site recommendations are unavailable until the surface placement view is ready."
                : "Refresh to check known sites against the current terrain and occupancy.");
        }
        else
        {
            Text(box, "Output assumes power and storage room. Home-market gross excludes other costs and transport. Focus for first-tonne timing and Extractor-credit payback.", 0.65f).Name = "SurveyRecommendationScope";
            // Each result keeps the survey state it was computed from. When the map's revision has
            // moved on, the old sites are still listed but marked stale.
            if (known.CaptureState().Revision != recommendationResult.State.Revision)
                Text(box, "New survey data available · refresh to include it.").Name = "SurveyRecommendationsStale";
            if (recommendationResult.Sites.Count == 0)
                Text(box, "No free, buildable, fully surveyed mining footprint found in this limited search. Survey more ground or inspect another area and refresh.").Name = "SurveyRecommendationsEmpty";
            // Rank is pre-incremented in the title, so the first card reads "1.".
            var rank = 0;
            foreach (var candidate in recommendationResult.Sites)
            {
                var card = new VBoxContainer();
                box.AddChild(card);
                // Grams per second become tonnes per hour: ×3600 seconds, ÷1e6 grams per tonne.
                // For example, 250 g/s gives 900,000 g/h, which is 0.9 t/h.
                var amount = candidate.GramsPerSecond * 3600 / 1e6;
                var title = Text(card, $"{++rank}. {candidate.Resource} · {candidate.Incidence}% footprint · {amount:0.##} t/h", 0.85f);
                title.Name = $"SurveyRecommendation{candidate.Resource}";
                title.AddThemeColorOverride("font_color", PlanetSurface.ResourceColor(candidate.Resource).Lightened(0.15f));
                // The estimate may be null. Three outcomes follow: a gross rate line, a "Not
                // bought" line when only the market is known, or no economics line at all.
                var economics = MiningSiteEconomics.Estimate(
                    new MiningFootprint.Yield(candidate.Resource, candidate.Incidence, candidate.GramsPerSecond),
                    true, HomeSystem);
                if (economics?.GrossCreditsPerHour is { } gross)
                    Text(card, $"{economics.HomeMarket} gross {gross:0.###} cr/h", 0.7f).Name = $"SurveyRecommendationEconomics{candidate.Resource}";
                else if (economics?.HomeMarket is { } market)
                    Text(card, $"Not bought at {market}", 0.7f).Name = $"SurveyRecommendationEconomics{candidate.Resource}";
                // The label is created empty and registered in _live with its text closure. It is
                // then filled at once, so the card never shows a blank reach line.
                var reach = Text(card, "", 0.7f);
                reach.Name = $"SurveyRecommendationReach{candidate.Resource}";
                _live.Add((reach, () => SurveyConstructorReach(candidate.Anchor, grid)));
                reach.Text = SurveyConstructorReach(candidate.Anchor, grid);
                Btn(card, "Focus mining footprint", () =>
                {
                    // Focusing only selects the anchor cell in the inspector and asks the camera
                    // to move to its centre; no build order is issued.
                    InspectSurveyCell(candidate.Anchor);
                    FocusRequested?.Invoke(grid.CellCenter(candidate.Anchor));
                }, true).Name = $"SurveyInspect{candidate.Resource}";
            }
        }
        if (observed.Count > 0) 
            Text(box, "Observed cells · " + string.Join(" · ", observed.Select(resource => $"{resource.Resource} {resource.Cells:N0}")), 0.65f).Name = "SurveyObservedResources";
        Heading(box, "Site inspector");
        // A new inspector container is created on every build and kept in _surveyInspector; its
        // content comes from BuildSurveySite.
        _surveyInspector = new(); box.AddChild(_surveyInspector);
        BuildSurveySite(_surveyInspector, known, grid);
    }
    /// <summary>Complete 4×4 mining-footprint output for the inspected site.</summary>

    private void BuildSurveySite(VBoxContainer box, KnownResourceMap known, PlanetGrid grid)
    {
        // With no inspected cell, only guidance is shown.
        if (_surveyCell is not { } cell)
        {
            Text(box, "Focus a recommendation or inspect the map. You choose the final construction location manually; focusing a site issues no orders.", 0.7f);
            return;
        }
        Text(box, $"{cell.Face} · cell {cell.I}, {cell.J}").Name = "SurveySiteCell";
        // TryGet fails for ground never surveyed. The per-cell amounts it returns are listed after
        // the footprint section.
        if (!known.TryGet(cell, out var amounts))
        {
            Text(box, "Unknown ground · move the ship into survey range before choosing this site.").Name = "SurveySiteUnknown";
            return;
        }
        var extractor = StructureCatalog.Get(StructureKind.Extractor);
        // The Extractor footprint is expanded from the inspected cell as its anchor, so every
        // covered cell can be checked.
        var footprintCells = PlacementValidator.FootprintCells(grid, cell, extractor.Footprint);
        // Output is only compared when every covered cell is surveyed, because unknown cells would
        // distort the average. The per-cell list below still shows either way.
        if (!known.IsSurveyed(footprintCells))
            Text(box, "Extractor footprint incomplete · survey every covered cell before comparing output.").Name = "SurveyFootprintUnknown";
        else
        {
            // Survey returns one yield per resource found across the footprint. The list is shown
            // richest first by grams per second.
            var mining = known.Survey(footprintCells, StructureKind.Extractor);
            Text(box, $"Extractor · 4×4 footprint · {footprintCells.Count} surveyed cells including empty ground").Name = "SurveyFootprintScope";
            foreach (var yield in mining.OrderByDescending(y => y.GramsPerSecond))
            {
                Text(box, $"{yield.Resource} · {yield.Incidence}% footprint · {yield.GramsPerSecond * 3600 / 1e6:0.##} t/h", 0.85f)
                    .Name = $"SurveyFootprint{yield.Resource}";
                if (MiningSiteEconomics.Estimate(yield, true, HomeSystem) is { } economics)
                    Text(box, MiningSiteEconomics.Describe(economics), 0.7f).Name = $"SurveyFootprintEconomics{yield.Resource}";
            }
            if (mining.Count == 0)
                Text(box, "Surveyed empty footprint · no extraction output.", 0.75f).Name = "SurveyFootprintEmpty";
            if (SurveyPlacement is { } placement)
            {
                // The validation runs only when a placement view exists. It reports Ok or names
                // the failing result.
                var ground = placement.Validator.Validate(footprintCells, extractor.Footprint);
                Text(box, ground == PlacementResult.Ok
                        ? "Terrain and known structure occupancy allow this footprint."
                        : $"Footprint unavailable · {ground}", 0.7f).Name = "SurveyFootprintGround";
            }
        }
        bool any = false;
        // Amounts are indexed by the resource type's byte value, and each positive entry is a
        // percentage for that resource. The any flag turns an all-zero cell into the "Surveyed
        // empty" line.
        for (var resource = 0; resource < amounts.Count; resource++)
            if (amounts[resource] > 0)
            {
                any = true;
                Text(box,
                    $"{(ResourceType)(byte)resource} · {amounts[resource]}% in this cell", 0.85f).Name = $"SurveySite{(ResourceType)(byte)resource}";
            }
        if (!any) Text(box, "Surveyed empty · no resource found in this cell.").Name = "SurveySiteEmpty";
        // Reach is written now and also registered in _live with the same closure.
        var reachText = Text(box, SurveyConstructorReach(cell, grid));
        reachText.Name = "SurveySiteReach";
        _live.Add((reachText, () => SurveyConstructorReach(cell, grid)));
        Text(box, "Output averages every footprint cell, including empty ground. Gross and Extractor-credit payback exclude other costs and transport. Keep good mining footprints free; stock and power links reach 120 m. Placement checks the full rules again.", 0.65f);
    }
    private string SurveyConstructorReach(CellId cell, PlanetGrid grid)
    {
        // Distances below are measured from this cell centre.
        var site = grid.CellCenter(cell);
        var notes = new List<string>();
        if (ShipSelected)
        {
            // Flying or an orbit transition takes precedence over a landed position, so a moving
            // ship never reports a distance.
            if (_client.View.ShipMoving || ShipOrbitTransition)
                notes.Add("Selected ship is flying · hover before building (150 m reach)");
            else if (_client.View.ShipLanded is { } anchor)
            {
                // The difference of the two cell centres is scaled by the planet radius to give
                // metres. For example, a length of 0.0005 on a 400,000 m radius is 200 m, which is
                // outside the inclusive 150 m reach.
                var distance = (grid.CellCenter(anchor) - site).Length * grid.Radius;
                notes.Add($"Selected ship {distance:0} m · {(distance <= 150d ? "within 150 m reach" : "outside 150 m reach")}");
            }
            else notes.Add("Selected ship is off the surface");
        }
        // Selected ids are kept only if the unit is present, owned by this player and is a Ground
        // Builder. TryGetValue guards the indexer lookup that follows.
        var constructors = _selectedUnits.Where(id => _client.Units.TryGetValue(id, out var units) && units.Owner == PlayerId
            && units.Kind == UnitKind.GroundBuilder).Select(id => _client.Units[id]).ToArray();
        if (constructors.Length > 0)
        {
            // Only the nearest selected builder is reported, against an inclusive 60 m limit.
            var nearest = constructors.Min(unit => (_client.PositionOf(unit) - site).Length * grid.Radius);
            notes.Add($"Selected Ground Builder {nearest:0} m · {(nearest <= 60d ? "within 60 m reach" : "outside 60 m reach")}");
        }
        // With neither a selected ship nor a builder, the text explains how to get a reach check.
        return notes.Count > 0
            ? string.Join("\n", notes)
            : $"Select your construction ship (150 m) or Ground Builder (60 m) to check reach.";
    }
    public event Action? SelectShipRequested;
    public event Action<int>? SelectOwnedStructureRequested;

    /// <summary>Only a system whose station has the exporter role has the scripted
    /// first-colony guide. Every other system exposes no tutorial UI or checklist.</summary>
    private StarterTutorialView? Tutorial =>
        System.StationRole == NpcStationRole.StartingHub ? _client?.View.Tutorial : null;

    /// <summary>
    /// The card starts hidden. Equal top and bottom offsets leave its height to its content, and
    /// RefreshTutorial later sets its size and visibility.
    /// </summary>
    private void CreateTutorialCard(Control root)
    {
        _tutorialCard = new()
        {
            Name = "HavenTutorialCard",
            Visible = false,
            OffsetLeft = 16, OffsetRight = 436,
            OffsetTop = 112, OffsetBottom = 112
        };
        _tutorialCard.AddThemeStyleboxOverride("panel", CommandTheme.Panel(elevated: true));
        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", 6);
        var header = new HBoxContainer();
        _tutorialTitle = new() { Text = "FIRST COLONY", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _tutorialTitle.AddThemeFontSizeOverride("font_size", 13);
        _tutorialTitle.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        header.AddChild(_tutorialTitle);
        Btn(header, "Guide", ShowTutorial).Name = "TutorialGuide";
        // Hide only sets _tutorialHidden. RefreshTutorial keeps the card hidden while the flag is
        // set, and ShowTutorial clears it.
        Btn(header, "Hide", () => { _tutorialHidden = true; _tutorialCard.Visible = false; }).Name = "TutorialHide";
        body.AddChild(header);
        _tutorialNext = new()
        {
            Name = "TutorialNext",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(390, 0),
            MaxLinesVisible = 3
        };
        body.AddChild(_tutorialNext);
        // The label, action and enabled state of this button are filled in by RefreshTutorial.
        _tutorialAction = Btn(body, "Continue", InvokeNextTutorialAction);
        _tutorialAction.Name = "TutorialNextAction";
        _tutorialCard.AddChild(body);
        root.AddChild(_tutorialCard);
    }
    public void ShowTutorial()
    {
        // Tutorial is null outside the starting hub system, so the guide cannot be opened there.
        if (Tutorial is null) return;
        _tutorialHidden = false;
        Rebuild("Tutorial", TutorialSignature(), BuildTutorial);
        SelectTab("Tutorial", openTray: false);
    }

    private void RefreshTutorial()
    {
        var tutorial = Tutorial;
        // The guide is visible while a tutorial exists and has not reached Complete.
        var visible = tutorial is { Stage: not StarterTutorialStage.Complete };
        if (tutorial is not null)
        {
            // The notification plays only when the stage moves past the last recorded one while
            // the UI is visible. The recorded stage only ever moves forward, so a stage reported
            // lower later does not replay the sound.
            if (_tutorialSoundStage is { } last && tutorial.Stage > last && Visible)
                InterfaceAudio.Play(this, UiSound.Notification);
            if (_tutorialSoundStage is null || tutorial.Stage > _tutorialSoundStage.Value)
                _tutorialSoundStage = tutorial.Stage;
        }
        // The Tutorial tab follows the same visibility as the card.
        if (_navigation.TryGetValue("Tutorial", out var tab)) tab.Visible = visible;
        if (_tutorialCard is null) return;
        // The card also stays hidden while a mining survey is active, even when the player has not
        // hidden it.
        _tutorialCard.Visible = visible && !_tutorialHidden && !MiningSurveyActive;
        if (!visible) return;
        // The advanced label is used only when the advanced view is open and advanced data exists;
        // otherwise the first-colony title shows.
        _tutorialTitle!.Text = HomeName.ToUpperInvariant() + (_advancedTutorialOpen && tutorial!.Advanced is not null ? " / ADVANCED COLONY" : " / FIRST COLONY");
        _tutorialNext!.Visible = !InSpace;
        _tutorialAction!.Visible = !InSpace;
        _tutorialCard.Size = new Vector2(420, 0);
        // The text has two lines, a stage heading and a short blocker. Both lines switch to the
        // advanced versions under the same condition as the title.
        _tutorialNext.Text = (_advancedTutorialOpen && tutorial!.Advanced is { } advanced
            ? AdvancedTutorialHeading(advanced.Stage)
            : TutorialHeading(tutorial!.Stage)) + "\n" +
            (_advancedTutorialOpen && tutorial.Advanced is { } openAdvanced ? CompactAdvancedTutorialBlocker(openAdvanced) : CompactTutorialBlocker(tutorial));
        // The action button copies its label and enabled state from whichever next-action source
        // matches the open view.
        var (label, action, enabled) = _advancedTutorialOpen && tutorial!.Advanced is not null ? NextAdvancedTutorialAction() : NextTutorialAction();
        _tutorialAction.Text = label;
        _tutorialAction.Disabled = !enabled;
    }
    private string TutorialSignature()
    {
        var tutorial = Tutorial;
        // Every tracked field is joined with separators, including building ownership, ship state
        // and the advanced signature. A change to any of them yields a different string.
        return tutorial is null
            ? "none"
            : $"{HomeSystem.Id}|{tutorial.Stage}|{tutorial.Achievements}|{tutorial.Blocker}|{tutorial.PlanetId}|{tutorial.CoreId}:{OwnTutorialBuilding(tutorial.CoreId)}|{tutorial.MineId}:{OwnTutorialBuilding(tutorial.MineId)}|{tutorial.LabId}:{OwnTutorialBuilding(tutorial.LabId)}|{tutorial.WorkshopId}:{OwnTutorialBuilding(tutorial.WorkshopId)}|{tutorial.HaulerId}:{OwnTutorialHauler(tutorial.HaulerId)}|parking:{TutorialHaulerParkingId()}|{InSpace}|{CanBuildFromSelection}|{_client.View.ShipLanded}|{_client.View.ShipMoving}|{AdvancedTutorialSignature()}";
    }

    /// <summary>
    /// Only the ten colony stages are numbered; the two first-flight stages come before step 1.
    /// </summary>
    private string TutorialHeading(StarterTutorialStage stage) => stage switch
    {
        StarterTutorialStage.CollectBuilder => "First flight · dock and load your builder",
        StarterTutorialStage.Undock => "First flight · undock",
        StarterTutorialStage.Survey => $"1 / 10 · Survey a {HomeName} planet",
        StarterTutorialStage.FindSite => "2 / 10 · Find a useful site",
        StarterTutorialStage.BuildCore => "3 / 10 · Build your first Core",
        StarterTutorialStage.PoweredMining => "4 / 10 · Power an Extractor",
        StarterTutorialStage.BuildLab => "5 / 10 · Build a Research Lab",
        StarterTutorialStage.FirstResearch => "6 / 10 · Start your first research",
        StarterTutorialStage.FinishResearch => "7 / 10 · Finish a technology",
        StarterTutorialStage.BuildWorkshop => "8 / 10 · Build a Vehicle Workshop",
        StarterTutorialStage.ProduceHauler => "9 / 10 · Produce a Ground Hauler",
        StarterTutorialStage.FirstDelivery => "10 / 10 · Make a cargo delivery",
        StarterTutorialStage.Complete => "First colony tutorial complete",
        _ => "First colony guide"
    };
    private string CompactTutorialBlocker(StarterTutorialView tutorial)
    {
        // Stage checks come before the blocker lookup. FinishResearch with research in progress
        // gets its own wording instead of the generic ResearchInProgress line.
        if (tutorial.Stage == StarterTutorialStage.CollectBuilder)
            return "Dock and load your waiting Ground Builder.";
        if (tutorial.Stage == StarterTutorialStage.Undock)
            return $"Leave the station, then choose any {HomeName} planet.";
        if (tutorial.Stage == StarterTutorialStage.Complete) return "Progress saved · continue at your own pace.";
        if (tutorial.Stage == StarterTutorialStage.FinishResearch
            && tutorial.Blocker == StarterTutorialBlocker.ResearchInProgress)
            return "Keep a Research Lab powered until the technology finishes.";
        // Any blocker not listed falls back to pointing the player at the Guide.
        return tutorial.Blocker switch
        {
            StarterTutorialBlocker.ChoosePlanet => $"Choose any {HomeName} planet and surface destination.",
            StarterTutorialBlocker.SurveyGround => "The Builder stays aboard. Survey, then let the ship build your first Core.",
            StarterTutorialBlocker.FindDeposit => "Compare known deposits and choose a suitable footprint.",
            StarterTutorialBlocker.PlaceCore => "Place an Outpost Core near your chosen deposit.",
            StarterTutorialBlocker.CoreConstruction => "Wait for your Core's construction to finish.",
            StarterTutorialBlocker.PlaceMine => "Build an Extractor on a deposit and provide power.",
            StarterTutorialBlocker.MineConstruction => "Wait for your Extractor's construction to finish.",
            StarterTutorialBlocker.MineUnlinked => "Power link missing · select the Extractor to connect it.",
            StarterTutorialBlocker.MineUnpowered => "Insufficient power · check your generator and links.",
            StarterTutorialBlocker.MineStorageFull => "Storage full · free Core stock room or add storage.",
            StarterTutorialBlocker.MineNoResource => "Select a usable resource in the Extractor's controls.",
            StarterTutorialBlocker.PlaceLab => "Build a Research Lab with enough power available.",
            StarterTutorialBlocker.LabConstruction => "Wait for your lab's construction to finish.",
            StarterTutorialBlocker.LabUnlinked => "Power link missing · select the lab to connect it.",
            StarterTutorialBlocker.LabUnpowered => "Insufficient power · check the lab's source and links.",
            StarterTutorialBlocker.SelectResearch => "Choose an available technology in Research.",
            StarterTutorialBlocker.ResearchInProgress => "Waiting for your powered lab's first research progress.",
            StarterTutorialBlocker.PlaceWorkshop => "Build a Vehicle Workshop near stocked Core storage.",
            StarterTutorialBlocker.WorkshopConstruction => "Wait for your Vehicle Workshop to finish.",
            StarterTutorialBlocker.WorkshopUnlinked => "Power link missing · connect your workshop.",
            StarterTutorialBlocker.WorkshopUnpowered => "Check the workshop's power source and Standby state.",
            StarterTutorialBlocker.QueueHauler => "Queue a Ground Hauler at your Vehicle Workshop.",
            StarterTutorialBlocker.FactoryResources => "Supply workshop materials, credits and available crew.",
            StarterTutorialBlocker.FactoryPadFull => "Clear the factory exit or free compatible Core/Bay parking.",
            StarterTutorialBlocker.HaulerInProduction => "Wait for the Ground Hauler to finish production.",
            StarterTutorialBlocker.ConfigureDelivery => $"Deliver cargo by hauler, or unload at {HomeStationName}.",
            StarterTutorialBlocker.DeliveryInProgress => "A real cargo handover completes this step.",
            _ => "Open Guide for the next step and colony controls."
        };
    }
}
