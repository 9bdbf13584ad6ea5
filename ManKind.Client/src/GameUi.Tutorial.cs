/*
 * Guides a new player through the first colony from the tutorial stage and blocker that the server
 * reports. It turns them into instruction text and into one primary action (label, handler,
 * enabled flag), and draws the Tutorial page with a saved checklist read from achievement flags.
 * Small helpers check ownership, find where the tutorial hauler is parked, and open the matching
 * building, tab or construction menu. `InvokeNextTutorialAction` chooses between the advanced and
 * first-colony action at click time, so a button may do something newer than its label. The file
 * ends with vehicle-transfer helpers that build a state signature and choose which vehicle kind
 * moves between ship cargo and a building.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Simulation;

namespace ManKind.Client;

public partial class GameUi : CanvasLayer
{
    /// <summary>
    /// The switch arms are tested top to bottom. The stage-specific texts come first, and
    /// `FinishResearch` only gets its own text while the blocker is `ResearchInProgress`; every
    /// other case falls through to the per-blocker text, then to a generic line.
    /// </summary>
    string TutorialBlocker(StarterTutorialView tutorial) => tutorial.Stage switch
    {
        StarterTutorialStage.CollectBuilder => $"Dock at {HomeStationName} to collect the Ground Builder waiting for you.",
        StarterTutorialStage.Undock => $"Your builder is aboard. Leave the station, then choose any {HomeName} planet.",
        StarterTutorialStage.Complete => "Your colony has mined resources, finished a technology, produced a Ground Hauler and delivered cargo. Continue at your own pace.",
        StarterTutorialStage.FinishResearch when tutorial.Blocker == StarterTutorialBlocker.ResearchInProgress =>
            "Let a powered Research Lab finish a technology. Starting research or making partial progress does not finish this step. Research keeps running while you are away; Standby pauses it.",
        _ => tutorial.Blocker switch
        {
            StarterTutorialBlocker.ChoosePlanet =>
                $"Choose any {HomeName} planet and surface destination. Your progress stays saved.",
            StarterTutorialBlocker.SurveyGround =>
                "Move the ship to discover resources within 200 m. Your Ground Builder stays aboard while the stationary ship builds the first Outpost Core within 150 m. Once the Core is finished, transfer the Builder into it, then Undock from the Core.",
            StarterTutorialBlocker.FindDeposit =>
                "Keep surveying for a dry Extractor footprint with useful resources. Compare complete 4×4 coverage and output: a tiny overlap produces slowly. Keep the richest known footprints free for Extractors. You choose the site.",
            StarterTutorialBlocker.PlaceCore =>
                 "Select a constructor and place an Outpost Core beside your chosen deposit, keeping rich 4×4 mining footprints clear. Stock and power links reach 120 m; reserve nearby room for your lab and factory.",
            StarterTutorialBlocker.CoreConstruction =>
                 "Your Core is under construction. This step counts when construction finishes.",
            StarterTutorialBlocker.PlaceMine =>
                "Place an Extractor on known resource ground near your Core; provide a generator and power link.",
            StarterTutorialBlocker.MineConstruction =>
                "Your Extractor is under construction. It must finish and produce resources to count.",
            StarterTutorialBlocker.MineUnlinked =>
                "The Extractor has no power link. Select it and connect an own Core or generator within 120 m.",
            StarterTutorialBlocker.MineUnpowered =>
                "The Extractor has insufficient power. Add a generator and check its power links or Standby state.",
            StarterTutorialBlocker.MineStorageFull =>
                "The Extractor's storage is full. Free room in its connected Core or add storage.",
            StarterTutorialBlocker.MineNoResource =>
                "The Extractor has no usable resource selected. Inspect its footprint and extraction choices.",
            StarterTutorialBlocker.PlaceLab =>
                "Build a Research Lab near your Core, with enough power for the lab and Extractor.",
            StarterTutorialBlocker.LabConstruction =>
                "Your Research Lab is under construction. Wait for it to finish.",
            StarterTutorialBlocker.LabUnlinked =>
                "The Research Lab has no power link. Connect it to an own Core or generator within 120 m.",
            StarterTutorialBlocker.LabUnpowered =>
                "The Research Lab has insufficient power. Check its power source and Standby state.",
            StarterTutorialBlocker.SelectResearch =>
                "Choose an available technology in Research. Its costs come from this planet's Core stock.",
            StarterTutorialBlocker.ResearchInProgress =>
                "Research is selected. The step counts once a powered lab makes progress.",
            StarterTutorialBlocker.PlaceWorkshop =>
                "Select your construction ship or Ground Builder and build a Vehicle Workshop near an owned Core. Keep construction materials, credits and crew available in the colony.",
            StarterTutorialBlocker.WorkshopConstruction =>
                "Your Vehicle Workshop is under construction. Finishing the building counts; placing its footprint does not.",
            StarterTutorialBlocker.WorkshopUnlinked =>
                "The Vehicle Workshop has no power link. Select it and connect an owned Core or generator within 120 m. Its Core stock link supplies production materials.",
            StarterTutorialBlocker.WorkshopUnpowered =>
                "The Vehicle Workshop needs power to produce vehicles. Check its power link, generator capacity and Standby state, then supply its connected Core with the required materials.",
            StarterTutorialBlocker.QueueHauler =>
                "Select your Vehicle Workshop and queue a Ground Hauler. Production uses colony credits, materials and available crew. Buying a hauler at a station does not count as producing one.",
            StarterTutorialBlocker.FactoryResources =>
                "The workshop is missing production inputs. Inspect its queue and connected Core stock, then provide the required credits, materials and available crew.",
            StarterTutorialBlocker.FactoryPadFull =>
                "Factory output is blocked. Move vehicles away from the workshop exit, or free a compatible slot in its linked Core or Vehicle Bay for overflow parking. Queuing a vehicle alone does not complete this step.",
                StarterTutorialBlocker.HaulerInProduction =>
                 "Your Ground Hauler is in production. Keep the workshop powered and its exit clear. If it enters Core or Vehicle Bay overflow parking, select that building and Undock it before giving ground orders.",
            StarterTutorialBlocker.ConfigureDelivery =>
                $"Select your Ground Hauler; if parked in a Core or Vehicle Bay, Undock it first. To move resources between two owned Cores, bring it within 60 m of the source and configure a Haul route in Colony. Alternatively, load colony goods into your ship, dock at {HomeStationName}, then unload at least 1 t in Cargo. Selling goods already stored at {HomeStationName} does not count.",
            StarterTutorialBlocker.DeliveryInProgress =>
                 "Wait until cargo actually reaches the destination Core or " + HomeStationName + ". Starting a route, ordering travel or loading your ship does not complete this step. The first positive handover is saved by the server.",
            _ => "Follow the next step when you're ready. Planet and site choices remain yours.",
        },
    };

    (string Label, Action Invoke, bool Enabled) NextTutorialAction()
    {
        // A cascade of checks in which the first match wins, so reordering the checks changes
        // which action is offered. A missing tutorial gives a disabled placeholder whose handler
        // does nothing.
        var tutorial = Tutorial;
        if (tutorial is null)
            return ("Guide unavailable", () => { }, false);
        // In the early stages the ship itself must be present, so the player is sent to Fleet
        // first.
        bool hullNeedsOrbit =
            !_client.ShipHere(_client.SelectedHull) &&
            tutorial.Stage is StarterTutorialStage.CollectBuilder or
                StarterTutorialStage.Undock or StarterTutorialStage.Survey or
                StarterTutorialStage.FindSite;
        if (hullNeedsOrbit)
            return ("Go to your ship · Fleet", () => SelectTab("Fleet"), true);
        // While the ship is moving between orbit and surface, and the view is not in space, no
        // action is offered.
        if (ShipOrbitTransition && !InSpace)
            return ("Orbit transfer in progress", () => { }, false);
        // The Station guide button is enabled only while the view is in space.
        if (tutorial.Stage is StarterTutorialStage.CollectBuilder or StarterTutorialStage.Undock)
            return ("Open Station guide", () => SelectTab("Station"), InSpace);
        if (tutorial.Stage == StarterTutorialStage.Complete)
        {
            return tutorial.Advanced is null
                ? ("View completed checklist", ShowTutorial, true)
                : ("Advanced colony (optional)", ShowAdvancedTutorial, true);
        }
        // This must come before the InSpace check below; otherwise a player in space during the
        // delivery stage would be sent to pick a planet.
        if (tutorial.Stage == StarterTutorialStage.FirstDelivery && InSpace)
            return ($"{HomeStationName} Cargo · unload", () => SelectStationSection("Cargo"), true);
        // Reached in space for every remaining stage. On the surface, a `ChoosePlanet` blocker
        // gets the same label but a disabled button.
        if (InSpace || tutorial.Blocker == StarterTutorialBlocker.ChoosePlanet)
            return ($"Choose a {HomeName} planet", () => SelectTab("Travel"), InSpace);
        // The label is fixed when this runs, but the lambda repeats the landed/moving test at
        // click time and picks land mode or the survey from the state at that moment.
        if (tutorial.Stage is StarterTutorialStage.Survey or StarterTutorialStage.FindSite)
            return (_client.View.ShipLanded is null && !_client.View.ShipMoving
                ? "Move ship to surface…"
                : "Open ship Survey", () =>
                {
                    if (_client.View.ShipLanded is null && !_client.View.ShipMoving)
                        LandModeRequested?.Invoke();
                    else
                        ShowResourceSurvey();
                }, true);
        if (tutorial.Blocker is StarterTutorialBlocker.PlaceCore
            or StarterTutorialBlocker.PlaceMine
            or StarterTutorialBlocker.PlaceLab
            or StarterTutorialBlocker.PlaceWorkshop)
            return TutorialConstructionAction();
        // Ids of 0 mean no building yet. The button is enabled only while the player still owns
        // that structure.
        if (tutorial.Blocker == StarterTutorialBlocker.CoreConstruction && tutorial.CoreId > 0)
            return ("Inspect Core construction", () => OpenTutorialBuilding(tutorial.CoreId),
                OwnTutorialBuilding(tutorial.CoreId));
        if (tutorial.Stage == StarterTutorialStage.PoweredMining && tutorial.MineId > 0)
            return ("Select Extractor · power & resources", () => OpenTutorialBuilding(tutorial.MineId),
                OwnTutorialBuilding(tutorial.MineId));
        // The `or` combinators belong to the `is` pattern, so `LabId > 0` guards all three
        // blockers.
        if (tutorial.LabId > 0 && tutorial.Blocker is StarterTutorialBlocker.LabConstruction
            or StarterTutorialBlocker.LabUnlinked or StarterTutorialBlocker.LabUnpowered)
            return ("Select Research Lab · power", () => OpenTutorialBuilding(tutorial.LabId),
                OwnTutorialBuilding(tutorial.LabId));
        if (tutorial.Stage is StarterTutorialStage.FirstResearch or StarterTutorialStage.FinishResearch)
            return ("Open Research", () => SelectTab("Research"), true);
        // As with the lab, `WorkshopId > 0` applies to every listed workshop blocker.
        if (tutorial.WorkshopId > 0 && tutorial.Blocker is StarterTutorialBlocker.WorkshopConstruction
            or StarterTutorialBlocker.WorkshopUnlinked or StarterTutorialBlocker.WorkshopUnpowered
            or StarterTutorialBlocker.QueueHauler or StarterTutorialBlocker.FactoryResources
            or StarterTutorialBlocker.FactoryPadFull or StarterTutorialBlocker.HaulerInProduction)
            return ("Select Workshop · production & power", () => OpenTutorialBuilding(tutorial.WorkshopId),
                OwnTutorialBuilding(tutorial.WorkshopId));
        // Reached during hauler production when no workshop action matched above.
        if (tutorial.Stage == StarterTutorialStage.ProduceHauler)
            return ("Open vehicle production", () => SelectTab("Workshops"), true);
        // Only the surface case reaches this point, because the in-space delivery case returned
        // earlier.
        if (tutorial.Stage == StarterTutorialStage.FirstDelivery)
        {
            if (tutorial.Blocker == StarterTutorialBlocker.DeliveryInProgress)
                return ("View cargo routes", () => SelectTab("Colony"), true);
            if (OwnTutorialHauler(tutorial.HaulerId))
                return ("Ground Hauler · set a route", () => OpenTutorialHauler(tutorial.HaulerId), true);
            // A hauler parked inside a building cannot be selected directly; the player is sent to
            // that building to undock it.
            int parkingId = TutorialHaulerParkingId();
            if (parkingId > 0)
                return ($"{StructureCatalog.Get(_client.Structures[parkingId].Kind).Name} · undock your hauler",
                    OpenTutorialParking, true);
            return ("Colony · vehicles & cargo", () => SelectTab("Colony"), true);
        }
        // Any state not matched above defaults to opening construction.
        return TutorialConstructionAction();
    }

    void InvokeNextTutorialAction()
    {
        // The advanced chapter's action is used only while its page is open and the server sent
        // advanced data.
        var action = _advancedTutorialOpen && Tutorial?.Advanced is not null
            ? NextAdvancedTutorialAction()
            : NextTutorialAction();
        // Disabled actions are ignored, so this call does nothing whenever the button showing the
        // same action would be greyed out.
        if (action.Enabled)
            action.Invoke();
    }

    (string Label, Action Invoke, bool Enabled) TutorialConstructionAction()
    {
        // Without a constructor and with the ship not landed, the only useful step is landing.
        if (!CanBuildFromSelection && _client.View.ShipLanded is null)
            return ("Move ship to surface…", () => LandModeRequested?.Invoke(), true);
        // When the ship has landed but no constructor is selected, `OpenTutorialConstruction`
        // selects the ship first. The button is enabled for that case only when the ship is not
        // moving.
        return (CanBuildFromSelection ? "Open construction" : "Select ship · open construction",
            OpenTutorialConstruction,
            CanBuildFromSelection || (_client.View.ShipLanded is not null && !_client.View.ShipMoving));
    }

    /// <summary>
    /// False both for an unknown id (including 0 when no such entry exists) and for a structure
    /// owned by someone else.
    /// </summary>
    bool OwnTutorialBuilding(int id) =>
        _client.Structures.TryGetValue(id, out var building) && building.Owner == PlayerId;

    /// <summary>
    /// The unit must also be a Ground Hauler, so a reused id of another kind does not count.
    /// </summary>
    bool OwnTutorialHauler(int id) =>
        _client.Units.TryGetValue(id, out var hauler) &&
        hauler.Owner == PlayerId && hauler.Kind == UnitKind.GroundHauler;

    int TutorialHaulerParkingId()
    {
        // Returns the lowest id among owned, finished buildings that hold a Ground Hauler, or 0
        // when none do. A null `Docked` list counts as empty, and 0 is also returned outside the
        // surface delivery stage.
        if (Tutorial?.Stage != StarterTutorialStage.FirstDelivery || InSpace) return 0;
        return _client.Structures.Values
            .Where(b => b.Owner == PlayerId && b.Finished &&
                (b.Docked?.Contains(UnitKind.GroundHauler) ?? false))
            .OrderBy(b => b.Id)
            .Select(b => b.Id)
            .FirstOrDefault();
    }

    void OpenTutorialParking()
    {
        // The parking lookup is repeated at click time, so a hauler that has since left sends the
        // player to Colony instead.
        int parkingId = TutorialHaulerParkingId();
        if (parkingId > 0)
            OpenTutorialBuilding(parkingId);
        else
            SelectTab("Colony");
    }

    void OpenTutorialHauler(int id)
    {
        // Ownership is checked before raising the selection event, so a lost or mistyped id does
        // nothing.
        if (!OwnTutorialHauler(id)) return;
        SelectOwnedUnitRequested?.Invoke(id);
        OpenLogistics(id);
    }

    /// <summary>
    /// Raised with a unit id so the owner of the game view can select that unit.
    /// </summary>
    public event Action<int> SelectOwnedUnitRequested;

    void OpenTutorialBuilding(int id)
    {
        // C# events run their handlers synchronously. Checking `SelectedStructureId` right after
        // the call therefore shows whether the selection worked before the tab is switched.
        if (!OwnTutorialBuilding(id)) return;
        SelectOwnedStructureRequested?.Invoke(id);
        if (SelectedStructureId == id)
            SelectTab("Selection");
    }

    void OpenTutorialConstruction()
    {
        // Asks for the ship to be selected and then tests again, because the handler may have made
        // construction possible. If it did not, only a log line is written.
        if (!CanBuildFromSelection)
            SelectShipRequested?.Invoke();
        if (CanBuildFromSelection)
        {
            SelectTab("Build");
        }
        else Log("Select a Ground Builder or your stationary surface ship to open construction.");
    }

    /// <summary>
    /// Draws the Tutorial page. It shows the advanced chapter when that is open, otherwise the
    /// first-colony guide: heading, blocker text, one primary button, the checklist, and then
    /// options that depend on the delivery stage and on being in space.
    /// </summary>
    void BuildTutorial(VBoxContainer box)
    {
        var tutorial = Tutorial;
        if (tutorial is null)
        {
            Text(box, "This account has no first-colony tutorial.");
            return;
        }
        if (_advancedTutorialOpen && tutorial.Advanced is { } advanced)
        {
            BuildAdvancedTutorial(box, advanced);
            return;
        }
        Heading(box, $"{HomeName} · your first colony");
        Text(box,
            "Optional guide · choose any " + HomeName + " planet and any suitable site. " +
            "The server saves completed steps across travel and reconnects. Hide the guide whenever you like; " +
            "reopen it with Tutorial.", 0.75f);
        Heading(box, TutorialHeading(tutorial.Stage));
        var blocker = Text(box, TutorialBlocker(tutorial));
        blocker.Name = "TutorialBlocker";
        var primary = NextTutorialAction();
        // The button calls `InvokeNextTutorialAction`, not `primary.Invoke`, so a click runs the
        // action for the state at that moment even if the page is stale.
        var button = Btn(box, primary.Label, () => InvokeNextTutorialAction(), primary.Enabled);
        button.Name = "TutorialPageAction";

        Heading(box, "Saved checklist");
        // The first item reads the introduction state; all later items read the achievement flags.
        Achievement("Complete your first flight", _client.View.Introduction == StarterIntroduction.Complete);
        Achievement("Survey the surface", HasAchievement(StarterTutorialAchievement.Surveyed));
        Achievement("Discover a useful Extractor site", HasAchievement(StarterTutorialAchievement.SiteFound));
        Achievement("Finish a Core", HasAchievement(StarterTutorialAchievement.CoreBuilt));
        Achievement("Produce resources with a powered Extractor", HasAchievement(StarterTutorialAchievement.MiningProduced));
        Achievement("Finish a Research Lab", HasAchievement(StarterTutorialAchievement.LabBuilt));
        Achievement("Make your first research progress", HasAchievement(StarterTutorialAchievement.ResearchStarted));
        Achievement("Finish a technology", HasAchievement(StarterTutorialAchievement.TechCompleted));
        Achievement("Finish a Vehicle Workshop", HasAchievement(StarterTutorialAchievement.WorkshopBuilt));
        Achievement("Produce a Ground Hauler in your factory", HasAchievement(StarterTutorialAchievement.HaulerProduced));
        Achievement("Deliver cargo to another Core or " + HomeStationName,
            HasAchievement(StarterTutorialAchievement.DeliveryCompleted));
        // The advanced chapter is offered only after the first colony is complete and the server
        // supplied advanced data.
        if (tutorial.Stage == StarterTutorialStage.Complete &&
            tutorial.Advanced is not null)
        {
            Heading(box, "Continue when you're ready");
            Text(box, "The optional advanced-colony chapter covers processing, Habitat growth, Lander logistics and preparation for leaving your home system. Your first-colony checklist stays complete.", 0.75f);
            var continueButton = Btn(box, "Start advanced colony (optional)", ShowAdvancedTutorial);
            continueButton.Name = "TutorialAdvancedContinue";
        }
        if (tutorial.Stage == StarterTutorialStage.FirstDelivery)
        {
            Heading(box, "Delivery options");
            if (InSpace)
            {
                Btn(box, HomeStationName + " Cargo · unload", () => SelectStationSection("Cargo"), true);
                Text(box, "Docking at " + HomeStationName + " must finish before transfers open. Unload goods in Cargo first; selling stock already at the station does not count as delivery.", 0.7f);
            }
            else
            {
                // Enabled only while the tutorial hauler is owned; `OpenTutorialHauler` checks
                // ownership again.
                Btn(box, "Hauler route", () => OpenTutorialHauler(tutorial.HaulerId),
                    OwnTutorialHauler(tutorial.HaulerId));
                if (TutorialHaulerParkingId() > 0)
                    Btn(box, "Hauler parking · undock", OpenTutorialParking);
                Btn(box, "Ship cargo · load colony goods", () => SelectTab("Ship"), true);
                Btn(box, "View cargo routes", () => SelectTab("Colony"), true);
                Text(
                    box,
                    $"A hauler needs two owned Cores. With one Core, load goods into your ship, leave to orbit and dock at {HomeStationName}. Cargo unloading there is the alternative delivery path.",
                    0.7f);
            }
        }
        // Surface-only controls. The building shortcuts appear only for buildings the player
        // currently owns.
        if (!InSpace)
        {
            Heading(box, "Colony controls");
            Text(box, "Compare deposits in Survey. Build checks the complete footprint, terrain, constructor reach, crew and materials before placement. Core stock and power links reach 120 m; the stationary ship builds within 150 m.",
                0.75f);
            Text(box, "The Ground Builder stays aboard on arrival. Let the ship build your first Core, then transfer the Builder into that finished owned Core within 120 m. Select the Core and Undock the Builder. Select Ground Builder, then Build within 60 m; it can keep working while the ship flies elsewhere.", 0.7f);
            var controls = new HFlowContainer();
            box.AddChild(controls);
            Btn(controls, "Ship Survey", ShowResourceSurvey, true);
            // Uses the same enabled rule as `TutorialConstructionAction`.
            Btn(controls, "Construction", OpenTutorialConstruction,
                CanBuildFromSelection || (_client.View.ShipLanded is not null && !_client.View.ShipMoving));
            if (OwnTutorialBuilding(tutorial.MineId)) Btn(controls, "Extractor links", () => OpenTutorialBuilding(tutorial.MineId));
            if (OwnTutorialBuilding(tutorial.LabId)) Btn(controls, "Lab links", () => OpenTutorialBuilding(tutorial.LabId));
            if (OwnTutorialBuilding(tutorial.WorkshopId)) Btn(controls, "Workshop production", () => OpenTutorialBuilding(tutorial.WorkshopId));
            Btn(controls, "Research", () => SelectTab("Research"), true);
            Text(box, "A generator can pool power into a Core. Select the Extractor or lab to choose its power source and resume it from Standby. Mining counts after real output; research counts after real lab progress. Both continue while you are away.", 0.65f);
        }
        var hide = Btn(box, "Hide tutorial guide", ClosePanel);
        hide.Name = "TutorialPageHide";
        // A flag test: with Achievements = Surveyed | CoreBuilt, asking for CoreBuilt masks to
        // CoreBuilt and returns true. These local functions can be called above because C# local
        // functions are usable anywhere in their method.
        bool HasAchievement(StarterTutorialAchievement a) => (tutorial.Achievements & a) == a;
        void Achievement(string text, bool done) => Text(box, (done ? "✓  " : "○  ") + text, 0.8f);
    }

    /// <summary>
    /// Joins three parts with '|': ship cargo vehicles in cargo order, the player's Ground Builder
    /// ids, and their parking-capable structures as id:kind:finished. Ids are sorted, so dictionary
    /// order does not change the string.
    /// </summary>
    string ShipVehiclesSignature() =>
        string.Join(',', _client.View.Cargo.Vehicles) + "|" +
        string.Join(',', _client.Units.Values
            .Where(u => u.Owner == PlayerId && u.Kind == UnitKind.GroundBuilder)
            .Select(u => u.Id)
            .OrderBy(id => id)) + "|" +
        string.Join(',', _client.Structures.Values
            .Where(s => s.Owner == PlayerId && StructureCatalog.Parks(s.Kind))
            .OrderBy(s => s.Id)
            .Select(s => $"{s.Id}:{s.Kind}:{s.Finished}"));

    /// <summary>
    /// An unknown building gives an empty array. Otherwise it returns each Builder or Hauler kind
    /// in cargo once, haulers first, then in enum order.
    /// </summary>
    UnitKind[] ShipVehicleTransferKinds(int building)
    {
        if (!_client.Structures.TryGetValue(building, out var garage))
            return Array.Empty<UnitKind>();
        return _client.View.Cargo.Vehicles
            .Where(kind => kind is UnitKind.GroundBuilder or UnitKind.GroundHauler)
            .Distinct()
            .OrderBy(kind => kind is UnitKind.GroundHauler ? 0 : 1)
            .ThenBy(kind => kind)
            .ToArray();
    }

    UnitKind ShipVehicleTransferKind(int building)
    {
        var kinds = ShipVehicleTransferKinds(building);
        // Reads the kind stored for this building, defaulting to Ground Builder when none is
        // stored.
        var requested = _shipTransferKinds.GetValueOrDefault(building, UnitKind.GroundBuilder);
        // Keeps the requested kind only if it is still in cargo. With only a hauler aboard and a
        // builder requested, the result is the hauler; with an empty list, it is Ground Builder.
        return kinds.Contains(requested) ? requested : kinds.FirstOrDefault(UnitKind.GroundBuilder);
    }

    /// <summary>
    /// Always 0 or 1.
    /// </summary>
    int ShipVehicleTransferCount(int building) =>
        ShipVehicleTransferKinds(building).Length == 0 ? 0 : 1;
}
