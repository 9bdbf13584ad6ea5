/*
 * Drives the optional advanced colony chapter of the tutorial card. It turns the
 * AdvancedColonyTutorialView held by Tutorial (stage, blocker, building and lander ids, TL1
 * counts, fuel figures) into a heading, a short and a long blocker text, and one suggested action
 * made of a label, a callback and an enabled flag. ShowAdvancedTutorial and
 * ShowFirstColonyChecklist set _advancedTutorialOpen and then call ShowTutorial to redraw.
 * AdvancedTutorialSignature packs that flag and many of the values these texts and actions read
 * into one string. Ownership checks look ids up in the client's Units and Structures maps, and
 * where several candidates match, the lowest id is taken so the same one is picked each time.
 */
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Station;
using ManKind.Sim.Terrain;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManKind.Client
{
    public partial class GameUi : CanvasLayer
    {
        /// <summary>
        /// Tells which chapter was last requested: true after ShowAdvancedTutorial passed its
        /// guard, false after ShowFirstColonyChecklist. It is also the first field of the signature
        /// string.
        /// </summary>
        private bool _advancedTutorialOpen;
        private PanelContainer? _raidBanner;
        private Label? _raidText;
        private int _raidShown;
        private bool _explodedAway;
        private PanelContainer? _commandPanel;
        private PanelContainer? _selectionPanel;
        private HBoxContainer? _navigationRow;
        private Label? _sectorLabel;
        private Label? _panelTitle;
        private Label? _selectionTitle;
        private Label? _selectionStatus;
        private Label? _selectionHint;
        private HFlowContainer? _selectionOrders;
        private Label? _selectionWorkforce;
        private Button? _buildOrder;
        private const long T = 1000000L;
        private int _routeHaulerId;
        private int _routeLanderId;
        private int _logisticsFocusUnit;
        /// <summary>
        /// Declared non-null with null!, so the methods below read Units and Structures without
        /// null checks and need the client to be assigned before they run.
        /// </summary>
        private PlanetClient _client = null!;
        private TabContainer? _tabs;
        private Label? _topBar;
        private Label? _log;
        private double _refresh;
        private Label? _chat;
        private LineEdit? _chatInput;
        public const string OrdersTooFast = "You're sending orders very fast; some were skipped.";
        public const string ChatTooFast = "You're chatting very fast; some lines weren't sent.";
        public const double WarningEverySeconds = 5d;
        public const double BannerSeconds = 4d;
        private ulong? _ordersWarnedAt;
        private ulong? _chatWarnedAt;
        private PanelContainer? _banner;
        private Label? _bannerText;
        private ulong _bannerUntil;
        private const int KeptSpaceOrders = 16;
        private Control? _root;
        private PanelContainer? _notice;
        private Label? _noticeText;
        private Button? _warUnitsButton;
        private Button? _civilUnitsButton;
        private bool _displayHooked;
        private Button? _followTo;
        private bool _havenSawNew;
        private bool _storagePending;
        private AcceptDialog? _havenDialog;
        private CellId? _surveyCell;
        private VBoxContainer? _surveyInspector;
        private KnownResourceMap _summaryMap;
        private KnownResourceState _summaryState;
        private KnownResourceMap _recommendationMap;
        private PlanetTerrain _recommendationTerrain;
        private PlacementTool _recommendationPlacement;
        private SurveySiteRecommendations.Result _recommendations;
        private int _recommendationOccupancy;
        private int _recommendationGeneration;
        private PanelContainer? _tutorialCard;
        private Label? _tutorialNext;
        private Label? _tutorialTitle;
        private Button? _tutorialAction;
        private bool _tutorialHidden;
        private StarterTutorialStage? _tutorialSoundStage;
        /// <summary>
        /// The null-conditional access makes this null when Tutorial is null or when it has no
        /// advanced chapter, so callers need only one null test.
        /// </summary>
        private AdvancedColonyTutorialView? AdvancedTutorial => Tutorial?.Advanced;

        public void ShowAdvancedTutorial()
        {
            var t = Tutorial;
            // The advanced chapter can be opened only after the starter tutorial has reached
            // Complete and an advanced view exists. Otherwise the method returns before touching
            // the flag or redrawing, so an early request leaves the card as it was.
            if (t == null || t.Stage != StarterTutorialStage.Complete || t.Advanced == null) return;
            _advancedTutorialOpen = true;
            // Reveal/refresh the same authoritative chapter already readable on the home planet.
            ShowTutorial();
        }

        /// <summary>
        /// Clears the advanced flag and then redraws, returning the card to the starter checklist.
        /// No guard is needed, because the checklist does not depend on the advanced view.
        /// </summary>
        private void ShowFirstColonyChecklist()
        {
            _advancedTutorialOpen = false;
            ShowTutorial();
        }

        /// <summary>
        /// Joins into one string the open flag, every field of the advanced view, the ownership
        /// results for the tracked plant, habitat, assembly plant and lander, the lander parking
        /// id, HavenSignature(false), and two id lists. The first list holds the owned Ground
        /// Builders. The second holds the finished owned structures whose Docked list contains a
        /// Ground Builder. Both lists are sorted, so the text does not depend on dictionary
        /// enumeration order. For example, builders 7 and 3 always give "builders:3,7". Fields are
        /// split by ':' and groups by '|'.
        /// </summary>
        private string AdvancedTutorialSignature()
        {
            var t = AdvancedTutorial;
            // Without an advanced view the result is this fixed literal. The open flag and the
            // unit lists are then left out, so any such state gives the same string.
            if (t == null) return "no-advanced";
            return $"{_advancedTutorialOpen}|{t.Stage}:{t.Achievements}:{t.Blocker}:{t.PlanetId}:{t.PlantId}:{t.HabitatId}:" +
                   $"{t.AssemblyId}:{t.LanderId}:{t.CompletedTl1Techs}:" +
                   $"{t.RequiredTl1Techs}:{t.ExitSystemId}:" +
                   $"{t.Fuel}:{t.FuelGrams}:{t.FuelRequiredGrams}:{t.GateReadiness}|" +
                   $"{OwnTutorialBuilding(t.PlantId)}:{OwnTutorialBuilding(t.HabitatId)}:{OwnTutorialBuilding(t.AssemblyId)}|" +
                   $"{OwnTutorialLander(t.LanderId)}|{TutorialLanderParkingId()}|" +
                   $"{HavenSignature(false)}|builders:{string.Join(",", _client.Units.Values.Where(u => u.Owner == PlayerId && u.Kind == UnitKind.GroundBuilder).Select(u => u.Id).OrderBy(x => x))}" +
                   $"|garages:{string.Join(",", _client.Structures.Values.Where(s => s.Owner == PlayerId && s.Finished && s.Docked != null && s.Docked.Contains(UnitKind.GroundBuilder)).Select(s => s.Id).OrderBy(x => x))}";
        }

        /// <summary>
        /// The seven working stages get "n / 7" headings in chapter order. Ready gets its own
        /// unnumbered heading. Any other value, including one outside the named members, falls back
        /// to the generic optional title.
        /// </summary>
        private static string AdvancedTutorialHeading(AdvancedColonyStage stage) => stage switch
        {
            AdvancedColonyStage.Concrete => "1 / 7 · Produce Concrete",
            AdvancedColonyStage.Polymer => "2 / 7 · Produce Polymer",
            AdvancedColonyStage.HabitatGrowth => "3 / 7 · Grow your colony",
            AdvancedColonyStage.ProduceLander => "4 / 7 · Manufacture a Lander",
            AdvancedColonyStage.LanderDelivery => "5 / 7 · Complete a Lander delivery",
            AdvancedColonyStage.FinishTl1 => "6 / 7 · Finish Tech Level 1",
            AdvancedColonyStage.PrepareDeparture => "7 / 7 · Prepare for gate travel",
            AdvancedColonyStage.Ready => "Advanced colony · ready to depart",
            _ => "Advanced colony (optional)"
        };

        /// <summary>
        /// One-line hint per blocker. Some hints are filled from live values: the TL1 counts (with
        /// 5 of 9 done the line ends "5/9 complete."), the required fuel through Tons, the fuel
        /// resource through Res, and HomeName. A blocker without its own arm gets text chosen by
        /// stage: the readiness line when the stage is Ready, otherwise a pointer to the chapter.
        /// </summary>
        private string CompactAdvancedTutorialBlocker(AdvancedColonyTutorialView t) => t.Blocker switch
        {
            AdvancedColonyBlocker.ChoosePlanet => "View a colony planet to continue production and logistics.",
            AdvancedColonyBlocker.PlacePlant => "Build a Processing Plant with a Ground Builder.",
            AdvancedColonyBlocker.PlantConstruction => "Wait for your Processing Plant to finish.",
            AdvancedColonyBlocker.PlantUnlinked => "Check the plant's stock Core link and its separate power link.",
            AdvancedColonyBlocker.PlantUnpowered => "Restore power to the Processing Plant.",
            AdvancedColonyBlocker.SelectConcreteRecipe => "Select Concrete in the plant's recipe controls.",
            AdvancedColonyBlocker.SelectPolymerRecipe => "Select Polymer in the plant's recipe controls.",
            AdvancedColonyBlocker.ProcessingInputs => "Supply the recipe's inputs to Core storage in reach.",
            AdvancedColonyBlocker.ProcessingStorageFull => "Free Core storage room for the finished batch.",
            AdvancedColonyBlocker.ProcessingInProgress => "Keep the plant working until its output reaches storage.",
            AdvancedColonyBlocker.ResearchHabitat => "Research Habitat, then build housing with room to grow.",
            AdvancedColonyBlocker.PlaceHabitat => "Build a Habitat and supply Food and Water.",
            AdvancedColonyBlocker.HabitatConstruction => "Wait for the Habitat to finish.",
            AdvancedColonyBlocker.HabitatUnlinked => "Check the Habitat's stock Core link and its separate power link.",
            AdvancedColonyBlocker.HabitatUnpowered => "Restore power to the Habitat.",
            AdvancedColonyBlocker.HabitatHousingFull => "Free housing capacity so a new settler can be born.",
            AdvancedColonyBlocker.HabitatFoodWater => "Supply 2 t Food and 2 t Water in Core storage in reach.",
            AdvancedColonyBlocker.GrowthInProgress => "Keep housing and supplies ready for the next shift.",
            AdvancedColonyBlocker.ResearchAssemblyPlant => "Research Assembly Plant for Lander production.",
            AdvancedColonyBlocker.PlaceAssemblyPlant => "Build an Assembly Plant with a Ground Builder.",
            AdvancedColonyBlocker.AssemblyConstruction => "Wait for the Assembly Plant to finish.",
            AdvancedColonyBlocker.AssemblyUnlinked => "Check the Assembly Plant's stock Core link and its separate power link.",
            AdvancedColonyBlocker.AssemblyUnpowered => "Restore power to the Assembly Plant.",
            AdvancedColonyBlocker.QueueLander => "Queue a Lander in your Assembly Plant.",
            AdvancedColonyBlocker.FactoryResources => "Supply the factory's materials, credits and crew.",
            AdvancedColonyBlocker.FactoryPadFull => "Clear the factory exit or compatible overflow parking.",
            AdvancedColonyBlocker.LanderInProduction => "Wait for the factory to finish your Lander.",
            AdvancedColonyBlocker.ConfigureLanderDelivery =>
                "Configure or repair a Lander route: check source goods, destination and storage.",
            AdvancedColonyBlocker.LanderDeliveryInProgress => "Wait until a Lander hands cargo to its destination.",
            AdvancedColonyBlocker.CompleteTl1 => "Finish all TL1 technologies · " +
                                                               $"{t.CompletedTl1Techs}/{t.RequiredTl1Techs} complete.",
            AdvancedColonyBlocker.ReturnToHome => $"Return to {HomeName} to prepare a gate departure.",
            AdvancedColonyBlocker.LoadGateFuel => $"Load {Tons(t.FuelRequiredGrams)} {Res(t.Fuel)} into your ship, including the return reserve.",
            AdvancedColonyBlocker.GatesClosed => "The regional gates are currently closed by the server.",
            AdvancedColonyBlocker.GraduationRequired => "Complete the current home-zone graduation requirements.",
            _ => t.Stage == AdvancedColonyStage.Ready
                ? "Current gate and fuel checks pass. Your next destination is yours to choose."
                : "Open the chapter for colony controls and the next step."
        };

        /// <summary>
        /// Long form of the blocker text: the compact hint, then a detail paragraph. Related
        /// blockers share one paragraph. For example, the three Place blockers share one, and so do
        /// the three Unlinked, the three Unpowered and the two recipe blockers.
        /// </summary>
        private string AdvancedTutorialBlocker(AdvancedColonyTutorialView t)
        {
            // The compact text is computed first and reused as the first part of the result, so
            // the short and long forms always begin with the same line.
            var compact = CompactAdvancedTutorialBlocker(t);
            // Blockers with no detail arm fall to the default. This covers, for example, the three
            // Construction blockers and AssemblyConstruction. On the Ready stage the default
            // explains that readiness is a live check. On any other stage it tells the player to
            // wait for the server-recorded result.
            var detail = t.Blocker switch
            {
                AdvancedColonyBlocker.ChoosePlanet => $"Choose one of your colony planets in {HomeName}. Completed milestones stay saved when you visit " +
                       "another planet; the controls here describe your current location.",
                AdvancedColonyBlocker.PlacePlant or AdvancedColonyBlocker.PlaceHabitat or AdvancedColonyBlocker.PlaceAssemblyPlant =>
                    "Select your Ground Builder and use its Build order beside a finished owned Core with the required materials. On an empty planet, establish a Core first or return to your existing colony. Transfer a builder from the ship into an owned Core or compatible garage first, then Undock it; the construction ship builds the starter structures only.",
                AdvancedColonyBlocker.PlantUnlinked or AdvancedColonyBlocker.HabitatUnlinked or AdvancedColonyBlocker.AssemblyUnlinked =>
                    "Link this building's stock to a finished owned Core within 120 m. Separately connect its power " +
                    "link to an owned Core or generator within 120 m. Check both links: the stock Core must be finished, " +
                    "and its inventory link is separate from the power source.",
                AdvancedColonyBlocker.PlantUnpowered or AdvancedColonyBlocker.HabitatUnpowered or AdvancedColonyBlocker.AssemblyUnpowered =>
                    "Check power capacity, links and Standby. A completed building needs working power before it can " +
                    "produce, grow settlers or manufacture vehicles.",
                AdvancedColonyBlocker.SelectConcreteRecipe or AdvancedColonyBlocker.SelectPolymerRecipe =>
                    "Select the Processing Plant to change its next-batch recipe. Changing the recipe does not replace " +
                    "a batch already being processed. Buying Concrete or Polymer does not count as producing it.",
                AdvancedColonyBlocker.ProcessingInputs =>
                    $"Select the plant for its exact recipe inputs. Mine local Soil/Rock for Concrete and Oil/Gas for Polymer; " +
                    $"keep good mining footprints free and haul any missing inputs. Stock the linked Core or your other Cores " +
                    $"within 120 m before each shift. The guide never buys or grants inputs.",
                AdvancedColonyBlocker.ProcessingStorageFull =>
                    "Output must reach the plant's linked Core to count. Ship stock out, free space or increase storage. " +
                    "A queued or held batch alone does not complete this step.",
                AdvancedColonyBlocker.ProcessingInProgress =>
                    "Processing Plants share a 10-minute shift. This step " +
                    "counts when finished output is delivered to Core storage, rather than when you select a recipe " +
                    "or commit its inputs.",
                AdvancedColonyBlocker.ResearchHabitat =>
                    "Open Research on your colony planet. A powered Research Lab completes the technology; buying " +
                    "colonists does not count as Habitat growth.",
                AdvancedColonyBlocker.HabitatHousingFull or AdvancedColonyBlocker.HabitatFoodWater or AdvancedColonyBlocker.GrowthInProgress =>
                    "A powered Habitat grows one settler on a 10" +
                    "-minute shift when housing is available and it can consume 2 t Food and 2 t Water from your " +
                    "Cores in reach. Keep local Food and Water production supplied to Core storage for repeated growth. " +
                    "Buying or unloading colonists does not count as a birth.",
                AdvancedColonyBlocker.ResearchAssemblyPlant =>
                    "Open Research on your colony planet. The Assembly Plant is the factory that manufactures Landers; " +
                    "the Vehicle Workshop builds ground vehicles.",
                AdvancedColonyBlocker.QueueLander =>
                    "Select your Assembly Plant and queue a Lander. Manufacturing consumes colony materials, credits and " +
                    "available crew. A purchased Lander does not satisfy this production step.",
                AdvancedColonyBlocker.FactoryResources =>
                    "Inspect the Assembly Plant's queue and stock link. Materials are taken from colony storage; keep credits and available crew ready too.",
                AdvancedColonyBlocker.FactoryPadFull =>
                    "Move vehicles away from the factory exit. Vehicle Bays and Command Cores accept Landers in " +
                    "overflow parking; an Outpost Core's small vehicle slots do not.",
                AdvancedColonyBlocker.LanderInProduction =>
                    "Keep the Assembly Plant powered and its exit clear. If your Lander enters overflow parking, select " +
                    "its Vehicle Bay or Command Core and Undock it before creating a route.",
                AdvancedColonyBlocker.ConfigureLanderDelivery or AdvancedColonyBlocker.LanderDeliveryInProgress =>
                    "Select an owned Lander near its source Core and open Orbital route. Stock the source with at least 1 t " +
                    "of the chosen resource. Export a resource traded at " + HomeStationName + ", or choose another " +
                    "owned Core with free storage. Inspect stalled routes for missing source goods, an invalid destination " +
                    "or full destination storage. Refill the source or free destination room to resume an existing route. " +
                    "For interplanetary shipments, inspect storage on the destination planet too; goods already in flight " +
                    "still need room there. A positive cargo handover must finish; merely setting a route, launching " +
                    "or selling stock already at the station does not count.",
                AdvancedColonyBlocker.CompleteTl1 =>
                    "Open Research and finish every TL1 technology. Several powered labs can work together; " +
                    "research and colony production continue while you are away.",
                AdvancedColonyBlocker.ReturnToHome =>
                    $"Visit {HomeName}'s system space before the guide can verify an actual outbound gate. Inspect the " +
                    "galaxy map to compare routes; the guide does not move your ship.",
                AdvancedColonyBlocker.LoadGateFuel =>
                    "Buy fuel into personal station storage, then use Cargo to load it into the ship. Station or " +
                    "colony stock is not carried fuel. Keep the return reserve aboard; leaving enough fuel is checked " +
                    "again when you order a jump.",
                AdvancedColonyBlocker.GatesClosed =>
                    "Your colony achievements remain saved. Gate reopening is an authoritative server rule; " +
                    "the tutorial cannot open a closed gate.",
                AdvancedColonyBlocker.GraduationRequired =>
                    "Check Research and the Permit office for the current live graduation rules. Completing this guide does not " +
                    "extend settlement cover or postpone colony removal.",
                _ => t.Stage == AdvancedColonyStage.Ready
                    ? "This is a live readiness check, not a jump or a permanent reward. Unloading fuel or a gate-policy change " +
                      "can make it pending again. Open Navigation to choose a route and issue your own order."
                    : "Wait for the building or production to finish. The server records real results and saves them across travel and reconnects."
            };
            // The two newlines leave one empty line between the compact hint and the detail
            // paragraph.
            return compact + "\n\n" + detail;
        }

        /// <summary>
        /// Chooses the single suggested action. The checks run in a fixed order and the first match
        /// wins, so earlier rules hide later ones. The order is: a missing view, an orbit transfer
        /// on the ground, ReturnToHome, the departure group, being in space or ChoosePlanet, the
        /// construction and research blockers, and then the per-stage building or lander selection.
        /// Disabled entries still carry an empty callback, so the caller can invoke Invoke without
        /// a null check.
        /// </summary>
        private (string Label, Action Invoke, bool Enabled) NextAdvancedTutorialAction()
        {
            var t = AdvancedTutorial;
            if (t == null) return ("Advanced guide unavailable", () => { }, false);
            // While an orbit transfer is running and the client is not in space, every other
            // action is replaced by this disabled entry, whatever the blocker or stage.
            if (ShipOrbitTransition && !InSpace) return ("Orbit transfer in progress", () => { }, false);
            if (t.Blocker == AdvancedColonyBlocker.ReturnToHome)
                return ("Open galaxy map", () => BrowseGalaxyRequested?.Invoke(), true);
            // The fuel, closed-gate and graduation blockers, plus the PrepareDeparture and Ready
            // stages, are handled together here. On the ground they first offer the home system
            // view. In space they point to a station section or to Navigation. For example, stage
            // Ready with no blocker while in space gives the enabled "Navigation · gates and
            // fuel".
            if (t.Blocker is AdvancedColonyBlocker.LoadGateFuel or AdvancedColonyBlocker.GatesClosed
                or AdvancedColonyBlocker.GraduationRequired ||
                t.Stage is AdvancedColonyStage.PrepareDeparture or AdvancedColonyStage.Ready)
            {
                if (!InSpace) return ("View home system", () => BrowseSystemRequested?.Invoke(), true);
                // The fuel-loading button is enabled only inside the home system and only when the
                // current system has a station. Elsewhere it shows the same label, but disabled.
                if (t.Blocker == AdvancedColonyBlocker.LoadGateFuel)
                    return ("Station Cargo · load gate fuel", () => SelectStationSection("Cargo"),
                        InHomeSystem && System.HasStation);
                // The Permit office button is enabled according to whether the current system's
                // station services include permits.
                if (t.Blocker == AdvancedColonyBlocker.GraduationRequired)
                    return ("Permit office · graduation and cover",
                        () => SelectStationSection("Permits"), NpcStationServices.HasPermits(System));
                return ("Navigation · gates and fuel", () => SelectTab("Travel"), true);
            }
            // In space this is reached only for stages before PrepareDeparture whose blocker did
            // not match above, and the button is enabled. On the ground it is reached only for
            // ChoosePlanet, and the same label shows disabled.
            if (InSpace || t.Blocker == AdvancedColonyBlocker.ChoosePlanet)
                return ("View a " + HomeName + " colony planet", () => SelectTab("Travel"), InSpace);
            if (t.Blocker is AdvancedColonyBlocker.PlacePlant or AdvancedColonyBlocker.PlaceHabitat or AdvancedColonyBlocker.PlaceAssemblyPlant)
                return AdvancedConstructionAction();
            if (t.Blocker is AdvancedColonyBlocker.ResearchHabitat or AdvancedColonyBlocker.ResearchAssemblyPlant or AdvancedColonyBlocker.CompleteTl1)
                return ("Open Research", () => SelectTab("Research"), true);
            // For each building stage, if the tracked id does not pass OwnTutorialBuilding, the
            // construction path is offered instead of selecting that building. A destroyed or
            // not-yet-recorded building therefore still gives the player a way forward.
            if (t.Stage is AdvancedColonyStage.Concrete or AdvancedColonyStage.Polymer)
            {
                if (!OwnTutorialBuilding(t.PlantId)) return AdvancedConstructionAction();
                return ("Select Processing Plant · recipes and power", () => OpenTutorialBuilding(t.PlantId!), true);
            }
            if (t.Stage == AdvancedColonyStage.HabitatGrowth)
            {
                if (!OwnTutorialBuilding(t.HabitatId)) return AdvancedConstructionAction();
                return ("Select Habitat · growth and power", () => OpenTutorialBuilding(t.HabitatId!), true);
            }
            if (t.Stage == AdvancedColonyStage.ProduceLander)
            {
                if (!OwnTutorialBuilding(t.AssemblyId)) return AdvancedConstructionAction();
                return ("Select Assembly Plant · Lander production", () => OpenTutorialBuilding(t.AssemblyId!), true);
            }
            if (t.Stage == AdvancedColonyStage.LanderDelivery)
            {
                // An owned lander opens its route controls directly. Otherwise a positive parking
                // id means a structure to undock from was found. The Colony tab's route list is
                // the last fallback.
                if (OwnTutorialLander(t.LanderId))
                    return ("Select Lander · orbital route", () => OpenTutorialLander(t.LanderId!), true);
                if (TutorialLanderParkingId() > 0)
                    return ("Lander parking · undock", OpenTutorialLanderParking, true);
                return ("Colony · Lander routes", () => SelectTab("Colony"), true);
            }
            // Stages not matched above, including Ready on the ground when no earlier rule
            // applied, fall back to Research.
            return ("Open Research", () => SelectTab("Research"), true);
        }

        /// <summary>
        /// Picks how to reach construction, in this order. If the player owns any Ground Builder,
        /// the action opens the Build tab, first requesting selection of a builder when none is
        /// selected. Otherwise, the action undocks from the lowest-id finished owned structure that
        /// holds a builder. Failing both, it points to the ship's cargo, enabled only when not in
        /// space.
        /// </summary>
        private (string Text, Action Open, bool CanUse) AdvancedConstructionAction()
        {
            if (_client.Units.Values.Any(u => u.Owner == PlayerId && u.Kind == UnitKind.GroundBuilder))
                return (HasGroundBuilder ? "Open Ground Builder construction" : "Select a Ground Builder · Build",
                    () =>
                    {
                        if (!HasGroundBuilder)
                        {
                            // This runs at click time, so the builder list may have changed since
                            // the label was built. FirstOrDefault yields 0 on an empty sequence,
                            // and the id > 0 test then skips the request. The lowest id is taken
                            // so repeated clicks pick the same unit.
                            var id = _client.Units.Values.Where(u => u.Owner == PlayerId &&
                                    u.Kind == UnitKind.GroundBuilder).Select(u => u.Id)
                                .OrderBy(x => x).FirstOrDefault();
                            if (id > 0) SelectOwnedUnitRequested?.Invoke(id);
                        }
                        // The Build tab opens only when the current selection both holds a builder
                        // and can build. A click that only requested a selection may therefore
                        // open nothing until the next click.
                        if (CanBuildFromSelection && HasGroundBuilder) SelectTab("Build");
                    }, true);
            // Comparing Docked?.Contains(...) with true treats a structure whose Docked is null as
            // not holding a builder.
            var garage = _client.Structures.Values.Where(s => s.Owner == PlayerId && s.Finished &&
                    s.Docked?.Contains(UnitKind.GroundBuilder) == true).Select(s => s.Id)
                .OrderBy(x => x).FirstOrDefault();
            // Because the ids are ordered and FirstOrDefault gives 0 when nothing matches, a
            // positive value means a garage was found.
            if (garage > 0) return ("Builder parking · undock", () => OpenTutorialBuilding(garage), true);
            return ("Ship cargo · transfer your Ground Builder", () => SelectTab("Ship"), !InSpace);
        }

        /// <summary>
        /// True only when the id is present in the client's unit map, the unit belongs to this
        /// player, and UnitCatalog classes its kind as a lander. An id of 0 or one that is not in
        /// the map gives false.
        /// </summary>
        private bool OwnTutorialLander(int id) =>
            _client.Units.TryGetValue(id, out var u) && u.Owner == PlayerId && UnitCatalog.IsLander(u.Kind);
    }
}
