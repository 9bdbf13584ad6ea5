/*
 * Holds the state fields of Main and the small helpers the rest of the class consults. Guard
 * methods hand back the menu, placement tool, selection or system view only when the view state
 * matches and the Godot node is still valid. Predicates report whether the planet view has settled
 * or a transition is underway, and callbacks pass login and colony results on to the menu or
 * planet browser. Most helpers return null instead of throwing when a node is absent or freed, so
 * callers must check the result.
 */
using System.Collections.Generic;
using ManKind.Net;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using Godot;

namespace ManKind.Client;

/// <summary>
/// The MVP game spine: you spawn down on a planet, see the colony you own, and place
/// structures on a hex grid at a cost in the shared economy.
/// </summary>
public partial class Main : Node3D
{
    /// <summary>Switches that open onto the menu instead of going straight into the game.</summary>
    public static readonly string[] MenuSwitches =
        ["gateway", "pin", "user", "settings-path", "default-settings"];

    private static readonly string[] ScriptedSwitches =
        ["bench", "record", "fps", "space-check", "traffic-check", "script-input", "default-settings"];

    private readonly Dictionary<int, CombatRef> _aims = new();
    private readonly Dictionary<int, CombatRef> _unitAims = new();
    private readonly List<(Vector3 At, double Clock)> _destructions = new();
    private string _printedLine = "";
    /// <summary>
    /// A negative value means no departure is pending; IsTransitioning treats any value of zero or
    /// more as leaving.
    /// </summary>
    private double _leavingFor = -1d;
    private double _cutFading = -1d;
    private readonly Dictionary<string, string> _args = new();
    private StarSystemDef _starSystem = StarSystems.Haven;
    private readonly List<long> _radarScratch = new();
    private readonly Queue<string> _route = new();
    private int _overlayIndex = -1;
    private string _status = "";
    private readonly Dictionary<int, bool> _structuresShown = new();
    private readonly List<int> _structuresGone = new();
    private readonly Dictionary<int, (CellId, StructureKind)> _husksShown = new();
    private readonly StructureEvents _events = new();
    private readonly List<double> _frameMs = new();
    private readonly Dictionary<Node3D, bool> _browseVisibility = new();
    private readonly OrderChain _orders = new();
    private readonly ShiftRoute _shiftRoute = new();
    private readonly SurveyOverlayState _surveyOverlayState = new();

    private readonly record struct CutLight(Vector3 From, float Energy, Color Colour);

    /// <summary>
    /// Does nothing when no planet browser exists, so a late failure after the browser closes is
    /// dropped.
    /// </summary>
    private void OnColonyLandmarksFailed(string planet, CommandResult result)
    {
        _planetBrowse?.SetColonyLandmarksError(planet, "Colony references unavailable: " + result);
    }

    private void OnLoginFailed(string reason, bool files)
    {
        // The menu is read into a local once; IsInstanceValid rules out a freed node and
        // IsInsideTree one that has been detached from the scene.
        MainMenu menu = _mainMenu;
        if (menu != null && IsInstanceValid(menu) && menu.IsInsideTree())
            menu.LoginFailed(reason, files);
    }

    private void OnFactionRequired()
    {
        MainMenu menu = _mainMenu;
        if (menu != null && IsInstanceValid(menu) && menu.IsInsideTree())
            menu.RequireFactionSelection();
    }

    private void OnLoggedIn(string name)
    {
        ConfigureRosterCache();
        MainMenu menu = _mainMenu;
        if (menu != null && IsInstanceValid(menu) && menu.IsInsideTree())
            menu.RecordSuccessfulLogin(name);
    }

    /// <summary>
    /// Returns a view only in Space state and only while it is unfrozen and not freed; every other
    /// case yields null.
    /// </summary>
    private SystemView LiveSystemView()
    {
        if (_state == SpaceViewState.Space)
        {
            SystemView system = _system;
            if (system != null && !system.Frozen && IsInstanceValid(system))
                return system;
        }
        return null;
    }

    private GameUi CurrentUi() => _ui;

    private OrbitCamera PlanetCamera() => _state == SpaceViewState.Planet ? _camera : null;

    /// <summary>
    /// True only when every sign of motion has stopped: planet state with a surface, a settled
    /// renderer, no cut surface or frame in flight, and a camera that is not gliding.
    /// </summary>
    private bool PlanetViewSettled()
    {
        if (_state == SpaceViewState.Planet && _surface != null)
        {
            PlanetRenderer renderer = _renderer;
            if (renderer != null && renderer.Settled && _cutSurface == null && _cutFrame == null)
                return !_camera.Gliding;
        }
        return false;
    }

    private bool IsTransitioning()
    {
        if (_state == SpaceViewState.Leaving)
            return true;
        // On the planet, a pending departure, a running cut or a gliding camera each counts as
        // mid-transition.
        if (_state == SpaceViewState.Planet && (_leavingFor >= 0d || _cutFrame != null || _camera.Gliding))
            return true;
        // Loading with no state counts only while no menu is present, so an open menu during
        // loading is treated as idle.
        return _state == SpaceViewState.None && _loading != null && _mainMenu == null;
    }

    private Control ModalRoot()
    {
        // The escape menu takes precedence over the main menu; the result is null when neither is
        // live.
        if (_esc.IsOpen)
            return _esc.Root;
        return LiveMainMenu();
    }

    private MainMenu LiveMainMenu()
    {
        if (_mainMenu == null || !IsInstanceValid(_mainMenu))
            return null;
        return _mainMenu;
    }

    private PlacementTool LivePlacement()
    {
        if (_state != SpaceViewState.Planet || _placement == null || !IsInstanceValid(_placement))
            return null;
        return _placement;
    }

    private UnitSelection LiveSelection()
    {
        if (_state != SpaceViewState.Planet || _selection == null || !IsInstanceValid(_selection))
            return null;
        return _selection;
    }

    private bool AreOrdersSettled() => OrdersSettled;

    internal static void SendMouseButton(Vector2 at, bool pressed)
    {
        // Position and GlobalPosition get the same point, so the injected event reads as a
        // left-button press or release at the same screen spot.
        var click = new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left,
            Pressed = pressed,
            Position = at,
            GlobalPosition = at,
        };
        Input.ParseInputEvent(click);
    }

    internal static string DescribeOrderWait(CommandResult result)
    {
        // Only an unresolved order maps to the StillSaving text; every other result gives null.
        return result == CommandResult.OrderUnresolved ? StillSaving : null;
    }
}
