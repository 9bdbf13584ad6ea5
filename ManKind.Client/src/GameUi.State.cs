/*
 * Holds the per-session state of the GameUi partial class and a few small helpers over it. The
 * state covers commands still awaiting the server's answer (keyed by command id), the unit
 * selection, per-vehicle route, haul and lander choices, and the amounts typed into the station
 * forms. Entries marked as transactions in _pending, together with the storage flag, block further
 * station trades until their completion callback runs. The short Request and Open methods only
 * raise events or switch tabs. FindButton and the ownership checks read the scene tree and the
 * client's replicated units and structures.
 */
using Godot;
using ManKind.Net;
using ManKind.Sim.Combat;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManKind.Client;

/// <summary>
/// Panels, banners, side-bar.
/// </summary>
public partial class GameUi : CanvasLayer
{
    public ManKind.Sim.Systems.StarSystemDef System { get; set; } = ManKind.Sim.Systems.StarSystems.Haven;
    public IReadOnlyList<(Vec3d At, double Size)> Radar { get; set; } = Array.Empty<(ManKind.Sim.Numerics.Vec3d, double)>();

    /// <summary>What acknowledgment means, and what went wrong if it means rejected.</summary>
    private sealed record Pending(string What, bool Space, Func<CommandResult, string> Explain, Action<CommandResult> Completed = null,
        bool Transaction = false, Func<CommandResult, bool> Quiet = null);
    /// <summary>
    /// Keyed by the command id returned by client calls such as StationTrade, which is how a later
    /// acknowledgment finds its description and callbacks.
    /// </summary>
    private readonly Dictionary<int, Pending> _pending = new();
    private readonly List<int> _acknowledged = new();
    private readonly HashSet<string> _havenNotices = new();

    public HavenNoticesSeen NoticesSeen { get; set; } = new(null);
    public string ServerKey { get; set; } = "";

    long _havenRefundShown = -1;
    public string StationSection { get; private set; } = "Hangar";

    readonly List<(Label, Func<string>)> _live = new();
    readonly List<(Button, Func<string>, Func<bool>)> _liveButtons = new();
    readonly Dictionary<string, string> _signatures = new();
    readonly Dictionary<string, VBoxContainer> _pages = new();
    int _chatShown = -1;
    long _shipCargoTonnes = 1, _parkedCargoTonnes = 1, _storageTonnes = 1;
    readonly Dictionary<string, Button> _navigation = new();

    readonly HashSet<int> _selectedUnits = new();
    string _selectionOrderKey = "";

    readonly Dictionary<int, ResourceType> _routeResources = new();
    readonly Dictionary<int, int> _haulDestinations = new();
    readonly Dictionary<int, (LanderMode Mode, string Kind, int Id)> _landerDestinations = new();
    readonly Dictionary<(int vehicle, int parked), ResourceType> _parkedResources = new();

    int _citySettlers = 10;
    readonly List<CombatNotice> _exploded = new();
    readonly List<string> _messages = new();

    ResourceType _stationResource = ResourceType.Water;
    ResourceType _stationCargoResource = ResourceType.Water;
    long _stationTonnes = 1;
    long _stationCargoTonnes = 1;
    int _stationColonists = 1;
    IReadOnlyList<KnownResourceObservation> _observedResources = Array.Empty<KnownResourceObservation>();
    readonly Dictionary<int, UnitKind> _shipTransferKinds = new();

    /// <summary>
    /// Read once per process from the user arguments on the Godot command line.
    /// </summary>
    static readonly bool PrintLog = OS.GetCmdlineUserArgs().Contains("--print-log");
    /// <summary>
    /// Taken from a default SimRules and divided as integers, so the value rounds down: 150 seconds
    /// would show as 2 minutes.
    /// </summary>
    static readonly long IdleMinutes = new SimRules().IdleVehicleYieldSeconds / 60;
    /// <summary>
    /// The order here is the order of the station tabs. It also lists the only values
    /// SelectStationSection accepts.
    /// </summary>
    static readonly string[] StationSections = { "Hangar", "Cargo", "Trade", "Permits" };

    /// <summary>
    /// A bay counts only if it is owned and finished and at least one docked unit is a lander. A
    /// null Docked list counts as empty.
    /// </summary>
    bool OwnsLanderBay(RemoteStructure s)
    {
        if (s.Owner != PlayerId || !s.Finished) return false;
        var docked = s.Docked;
        return docked != null && docked.Any(UnitCatalog.IsLander);
    }

    /// <summary>
    /// An id missing from the client's units also counts as not owned, so stale ids are treated
    /// like another player's units.
    /// </summary>
    bool NotOwnUnit(int id) => !_client.Units.TryGetValue(id, out var unit) || unit.Owner != PlayerId;

    void RequestMove() => MoveSelectionRequested?.Invoke();
    void RequestPatrol() => PlanSelectionRequested?.Invoke(PlanOp.Patrol);
    void RequestIntercept() => PlanSelectionRequested?.Invoke(PlanOp.Attack);
    void RequestJoin() => PlanSelectionRequested?.Invoke(PlanOp.Follow);
    void RequestHold() => PlanSelectionRequested?.Invoke(PlanOp.Guard);
    void RequestStop() => PlanSelectionRequested?.Invoke(PlanOp.Stop);

    void OpenBuildTab() => SelectTab("Build", false);
    void OpenShipTab() => SelectTab("Ship", false);
    void RequestReturn() => TravelRequested?.Invoke(System.SpaceEnvironmentId);
    void OpenResearchTab() => SelectTab("Research", false);
    void OpenSelectionTab() => SelectTab("Selection", false);

    /// <summary>
    /// Raises the event for listeners and also empties the local selection at once.
    /// </summary>
    void ClearSelectionPressed()
    {
        ClearSelectionRequested?.Invoke();
        SetSelection(Array.Empty<int>(), null, false);
    }

    /// <summary>Finds a visible button by its text; with a row label given, only buttons that
    /// follow that label among its siblings count.</summary>
    static Button FindButton(Node node, string row, string text)
    {
        // A hidden control ends the search for its whole subtree, so buttons on hidden panels
        // never match.
        if (node is Control control && !control.IsVisibleInTree()) return null;
        var children = node.GetChildren();
        for (int i = 0; i < children.Count; i++)
        {
            // In row mode only buttons after the matching label among the same siblings qualify;
            // buttons before it are ignored. The loop still recurses into each child, so rows
            // nested deeper are found as well.
            if (row != null && children[i] is Label label && label.Text == row)
            {
                for (int j = i + 1; j < children.Count; j++)
                    if (children[j] is Button next && next.Text == text && next.IsVisibleInTree()) return next;
            }
            if (row == null && children[i] is Button button && button.Text == text && button.IsVisibleInTree()) return button;
            var found = FindButton(children[i], row, text);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Same test as OwnsLanderBay, but it looks for a docked GroundHauler rather than any lander.
    /// </summary>
    bool HasDockedHauler(RemoteStructure building)
    {
        if (building.Owner != PlayerId || !building.Finished) return false;
        var docked = building.Docked;
        return docked != null && docked.Contains(UnitKind.GroundHauler);
    }
}
