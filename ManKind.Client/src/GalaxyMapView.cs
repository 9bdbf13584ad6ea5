/*
 * Shows every star system as a zoomable, pannable chart beside a details panel, and raises events
 * to view a system, travel one gate, or close. Selecting a system stores it and finds a gate route
 * from CurrentSystem with FindRoute, rebuilds the details panel, and then RefreshState sets the
 * travel button and gate text from that route's first hop. RefreshState also runs every half
 * second from _Process, so gate state and CanTravel changes show while the map is open. The nested
 * GalaxyChart holds zoom, pan and cached bounds and turns galaxy positions into pixels. PlaceNodes
 * uses it to place one GalaxySystemNode button per system. Initialize may run before or after
 * _Ready, and after Close the public methods return without effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Sim.Systems;

namespace ManKind.Client;

/// <summary>Camera-only navigation map. Viewing a connected system cannot order ship travel.</summary>
public partial class GalaxyMapView : Control
{
    /// <summary>
    /// Raised only by the Go to system button, with SelectedSystem, after CanViewSystem has been
    /// checked again.
    /// </summary>
    public event Action<StarSystemDef?>? ViewSystemRequested;
    /// <summary>
    /// Carries only the first hop of SelectedRoute, never the final destination of a longer route.
    /// </summary>
    public event Action<StarSystemDef>? TravelRequested;
    /// <summary>
    /// Raised once, by the first call to Close.
    /// </summary>
    public event Action? Closed;

    /// <summary>
    /// These controls are created in _Ready, so methods that can run earlier check _chart, _details
    /// or _gateStatus for null first.
    /// </summary>
    private GalaxyChart _chart = null!;
    private VBoxContainer _details = null!;
    private ScrollContainer _detailScroll = null!;
    private Label _location = null!;
    private Label _gateStatus = null!;
    private Label _zoomLabel = null!;
    private Label _searchStatus = null!;
    private OptionButton _focus = null!;
    private Button _travel = null!;
    private Button _viewSystem = null!;
    /// <summary>
    /// A one-way latch set by Close; every public entry point tests it and stops.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Keyed by system Id so SelectSystem can mark the matching node without searching.
    /// </summary>
    private readonly Dictionary<string, GalaxySystemNode> _nodes = new();
    /// <summary>
    /// Seconds left until the next periodic RefreshState; it starts at zero, so the first _Process
    /// refreshes at once.
    /// </summary>
    private double _refreshAfter;

    public StarSystemDef CurrentSystem { get; private set; } = StarSystems.Haven;
    public StarSystemDef SelectedSystem { get; private set; } = StarSystems.Haven;
    /// <summary>
    /// Holds both endpoints. It is empty when no gate path exists and has one entry when the target
    /// is the current system.
    /// </summary>
    public IReadOnlyList<StarSystemDef> SelectedRoute { get; private set; } = Array.Empty<StarSystemDef>();
    public string MapFocus { get; private set; } = "all";
    /// <summary>
    /// Index 1 is the first system after the start. Routes of length 0 or 1 have no hop, so this is
    /// null.
    /// </summary>
    public StarSystemDef? NextTravelSystem => SelectedRoute.Count > 1 ? SelectedRoute[1] : null;
    /// <summary>
    /// Reads 1 until _Ready has created the chart.
    /// </summary>
    public float MapZoom => _chart?.Zoom ?? 1f;
    /// <summary>
    /// Set by the host. Both RefreshState and RequestTravel require it before travel can be
    /// ordered.
    /// </summary>
    public bool CanTravel { get; set; }
    /// <summary>
    /// A null delegate counts as allowed: the button handler uses ?? true, and RefreshState
    /// disables only on an explicit false.
    /// </summary>
    public Func<StarSystemDef?, bool>? CanViewSystem { get; set; }
    public Func<StarSystemDef, SystemBody, GateState>? GateStateOf { get; set; }
    public Func<StarSystemDef, SystemBody, bool>? GateClosedOf { get; set; }
    /// <summary>
    /// Order must match the six items added to _focus in _Ready, because ItemSelected indexes
    /// straight into this array.
    /// </summary>
    private static readonly string[] FocusIds = { "all", "inner", "frontier", "arm0", "arm1", "arm2" };

    /// <summary>
    /// Passing no stateOf sets GateStateOf to null, clearing any delegate assigned earlier, so
    /// StateOf falls back to GateRules.
    /// </summary>
    public void Initialize(StarSystemDef current, Func<StarSystemDef, SystemBody, GateState>? stateOf = null)
    {
        CurrentSystem = current;
        SelectedSystem = current;
        GateStateOf = stateOf; SelectedRoute = FindRoute(current, current);
        // Before _Ready only the properties change, and _Ready later selects SelectedSystem.
        // Afterwards the details and node markers are rebuilt for the new current system.
        if (_chart != null) { SelectSystem(current.Id); RefreshState(); }
    }

    public override void _Ready()
    {
        Name = "GalaxyMap";
        Theme = CommandTheme.Create();
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stop keeps clicks on the full-screen map from reaching controls underneath it.
        MouseFilter = MouseFilterEnum.Stop;

        // The backdrop ignores the mouse so that input reaches the chart and buttons in front of
        // it.
        var backdrop = new ColorRect { Color = new Color(0.009f, .017f, .034f, .985f), MouseFilter = MouseFilterEnum.Ignore };
        AddChild(backdrop);
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var margins = new MarginContainer();
        AddChild(margins);
        margins.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            margins.AddThemeConstantOverride("margin_" + side, 20);

        var root = new VBoxContainer(); margins.AddChild(root);
        var header = new HBoxContainer(); root.AddChild(header);
        var title = Label("TWIN REACH / GALAXY", CommandTheme.Cyan);
        title.AddThemeFontSizeOverride("font_size", 23);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        header.AddChild(Button("Return to camera", Close, "GalaxyReturn"));
        header.AddChild(Button("Close", Close, "GalaxyClose"));
        _location = Label("", CommandTheme.Muted);
        root.AddChild(_location);

        var explorerTools = new HBoxContainer();
        root.AddChild(explorerTools);
        _focus = new OptionButton { Name = "GalaxyFocus" };
        foreach (var option in new[] { "Whole galaxy", "PvE + faction zones", "Broad PvP region", "Deep-space arm 1", "Deep-space arm 2", "Deep-space arm 3" })
            _focus.AddItem(option);
        _focus.ItemSelected += index => { SetMapFocus(FocusIds[(int)index]); };
        explorerTools.AddChild(_focus);
        var search = new LineEdit
        {
            Name = "GalaxySearch",
            PlaceholderText = "Find system or station · Enter",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClearButtonEnabled = true
        };
        // Trims the query and searches. On a hit it selects the system first, because selection
        // may switch focus to "all" and reset the view, and only then centres on it.
        search.TextSubmitted += query =>
        {
            StarSystemDef? found = SearchSystem(query);
            _searchStatus.Text = found == null ? "No matching system or station." : "";
            if (found != null) { SelectSystem(found.Id); _chart.CenterOn(found); }
        };
        explorerTools.AddChild(search);
        // Zoom out uses the reciprocal of the zoom-in step, so one step in and one step out
        // restore the zoom unless the 1–8 clamp cut a step short.
        explorerTools.AddChild(Button("−", () => ZoomMap(1f / 1.35f), "GalaxyZoomOut"));
        _zoomLabel = Label("100%", CommandTheme.Muted);
        _zoomLabel.CustomMinimumSize = new Vector2(48, 0);
        _zoomLabel.HorizontalAlignment = HorizontalAlignment.Center;
        explorerTools.AddChild(_zoomLabel);
        explorerTools.AddChild(Button("+", () => ZoomMap(1.35f), "GalaxyZoomIn"));
        // Resets zoom, pan and the cached bounds, then repositions nodes for the default framing.
        explorerTools.AddChild(Button("Fit", () => { _chart.ResetView(); PlaceNodes(); }, "GalaxyFit"));
        _searchStatus = Label("", CommandTheme.Muted); _searchStatus.Visible = false; root.AddChild(_searchStatus);
        // A second handler on the same signal, which shows the status line only while the first
        // handler has left text in it.
        search.TextSubmitted += _ => _searchStatus.Visible = _searchStatus.Text.Length > 0;

        var body = new HBoxContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        body.AddThemeConstantOverride("separation", 18);
        root.AddChild(body);

        _chart = new GalaxyChart
        {
            Name = "GalaxyChart",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            ClipContents = true
        };
        // Gives the chart read access to the focus filter, selection, route and current system it
        // draws from.
        _chart.Context = this;
        // Add before the node controls so the canvas receives empty-space camera drag/zoom events.
        body.AddChild(_chart);
        // Node buttons are children of the chart, so they are clipped with it and placed in its
        // coordinates. Each closure uses its own captured copy of the system.
        foreach (var system in StarSystems.All)
        {
            StarSystemDef captured = system;
            var node = new GalaxySystemNode
            {
                Name = "System_" + system.Id,
                System = system,
                Current = system.Id == CurrentSystem.Id
            };
            _chart.AddChild(node);
            node.Pressed += () => SelectSystem(captured.Id);
            node.MouseEntered += () => { _chart.HoveredSystem = captured; _chart.QueueRedraw(); };
            node.MouseExited += () => { _chart.HoveredSystem = null; _chart.QueueRedraw(); };
            _nodes.Add(system.Id, node);
        }
        // Node positions depend on the chart Size, so every resize places them again.
        _chart.Resized += PlaceNodes;

        var detailsPanel = new PanelContainer
        {
            Name = "GalaxyDetails",
            CustomMinimumSize = new Vector2(306, 0),
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        body.AddChild(detailsPanel);
        var detailsColumn = new VBoxContainer();
        detailsPanel.AddChild(detailsColumn);
        _detailScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        detailsColumn.AddChild(_detailScroll);
        _details = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _detailScroll.AddChild(_details);
        detailsColumn.AddChild(new HSeparator());
        _gateStatus = Wrapped("", CommandTheme.Muted);
        _gateStatus.Name = "GalaxyGateStatus";
        _gateStatus.AddThemeFontSizeOverride("font_size", 12);
        detailsColumn.AddChild(_gateStatus);
        // Checks _closed and CanViewSystem again when clicked, not only through the disabled state
        // RefreshState last set.
        _viewSystem = Button("Go to system", () =>
        {
            if (_closed || !(CanViewSystem?.Invoke(SelectedSystem) ?? true)) return;
            ViewSystemRequested?.Invoke(SelectedSystem);
        }, "GalaxyViewSystem");
        detailsColumn.AddChild(_viewSystem);
        _travel = Button("Travel through gate", RequestTravel, "GalaxyTravel");
        detailsColumn.AddChild(_travel);
        var warning = Wrapped(
            "Viewing is camera only. Travel sends one gate order; your ship keeps its other orders until you confirm.",
            CommandTheme.Muted);
        warning.AddThemeFontSizeOverride("font_size", 12);
        detailsColumn.AddChild(warning);

        var legend = new HBoxContainer();
        legend.AddThemeConstantOverride("separation", 16);
        // Iterates every GalaxyZone value; any value not named in ZoneName or ZoneColor gets the
        // deep-space label and colour.
        foreach (GalaxyZone zone in Enum.GetValues<GalaxyZone>())
            legend.AddChild(Label("■ " + ZoneName(zone), ZoneColor(zone)));
        legend.AddChild(Label("◆ Pirate station", CommandTheme.White));
        root.AddChild(legend);
        var controls = Wrapped("Wheel / + −: zoom · Middle or right drag: pan · Fit: reset view · Select a system to inspect its route. Each click on Travel orders only the first gate.", CommandTheme.Muted);
        controls.AddThemeFontSizeOverride("font_size", 12);
        root.AddChild(controls);

        // By now _details exists, so this takes the full path: filter check, node marks, details
        // and state refresh.
        SelectSystem(SelectedSystem.Id);
        PlaceNodes();
    }

    private static Label Label(string text, Color color)
    {
        var label = new Label { Text = text };
        label.Modulate = color;
        label.MouseFilter = MouseFilterEnum.Ignore;
        return label;
    }

    /// <summary>
    /// FocusMode All lets these buttons take keyboard focus as well as clicks.
    /// </summary>
    private static Button Button(string text, Action action, string name) { var button = new Button { Name = name, Text = text, FocusMode = FocusModeEnum.All }; button.Pressed += action; return button; }

    private static Label Wrapped(string text, Color color)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        label.Modulate = color;
        label.MouseFilter = MouseFilterEnum.Ignore;
        return label;
    }

    /// <summary>
    /// The default arm covers DeepSpace and any zone not listed above.
    /// </summary>
    private static string ZoneName(GalaxyZone zone) => zone switch
    {
        GalaxyZone.SharedPve => "Shared PvE",
        GalaxyZone.FactionStart => "Faction starting zones",
        GalaxyZone.FrontierPvp => "Broad PvP",
        _ => "Deep space · PvP"
    };

    private static Color ZoneColor(GalaxyZone zone) => zone switch
    {
        GalaxyZone.SharedPve => new Color(.43f, .77f, .96f),
        GalaxyZone.FactionStart => new Color(.46f, .87f, .62f),
        GalaxyZone.FrontierPvp => new Color(1f, .46f, .32f),
        _ => new Color(.77f, .56f, .98f)
    };

    private static bool Pirate(StarSystemDef system) => system.StationRole == NpcStationRole.PirateHub;

    /// <summary>Exact ID/name first, then forgiving substring matching over system/station names.</summary>
    private static StarSystemDef? SearchSystem(string query)
    {
        query = query.Trim();
        if (query.Length == 0) return null;
        return StarSystems.All.FirstOrDefault(s =>
            s.Id.Equals(query, StringComparison.OrdinalIgnoreCase)
            || s.Name.Equals(query, StringComparison.OrdinalIgnoreCase)
            || (s.HasStation && s.StationName.Equals(query, StringComparison.OrdinalIgnoreCase)))
        ?? StarSystems.All.FirstOrDefault(s =>
            s.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (s.HasStation && s.StationName.Contains(query, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Changes only the map's declarative filter and framing. The player's selected
    /// target and current system remain meaningful while hidden space is absent from the view.
    /// This never emits a travel or back-to-space request.</summary>
    public bool SetMapFocus(string focus)
    {
        int index = Array.IndexOf(FocusIds, focus);
        if (_closed || index < 0) return false;
        MapFocus = focus;
        if (_focus != null) _focus.Select(index);
        _chart?.ResetView();
        PlaceNodes();
        RefreshState();
        return true;
    }

    /// <summary>
    /// "inner" compares underlying enum values, so it takes every zone declared at or below
    /// FactionStart. Any unrecognised focus shows everything.
    /// </summary>
    private bool InFocus(StarSystemDef system) => MapFocus switch
    {
        "inner" => (byte)system.Zone <= (byte)GalaxyZone.FactionStart,
        "frontier" => system.Zone == GalaxyZone.FrontierPvp,
        "arm0" => system.Zone == GalaxyZone.DeepSpace && system.ArmIndex == 0,
        "arm1" => system.Zone == GalaxyZone.DeepSpace && system.ArmIndex == 1,
        "arm2" => system.Zone == GalaxyZone.DeepSpace && system.ArmIndex == 2,
        _ => true
    };

    /// <summary>
    /// NaN, infinite, zero and negative factors are ignored. The pivot is the chart centre, so
    /// whatever is in the middle stays there.
    /// </summary>
    public void ZoomMap(float factor)
    {
        if (_closed || _chart == null || !float.IsFinite(factor) || factor <= 0f) return;
        _chart.ZoomAt(factor, _chart.Size / 2f);
    }

    /// <summary>
    /// Centres each node on its projected point. A node is hidden when its system is out of focus
    /// or its box lies wholly outside the chart, which also stops off-chart nodes from taking
    /// clicks.
    /// </summary>
    private void PlaceNodes()
    {
        if (_chart == null) return;
        foreach (var node in _nodes.Values)
        {
            var center = _chart.Point(node.System);
            node.Position = center - node.Size / 2f;
            node.Visible = InFocus(node.System) && new Rect2(Vector2.Zero, _chart.Size).Intersects(new Rect2(node.Position, node.Size));
        }
        // Example: Zoom 1.35 shows "135%".
        if (_zoomLabel != null) _zoomLabel.Text = Math.Round(_chart.Zoom * 100f) + "%";
        _chart.QueueRedraw();
    }

    /// <summary>
    /// Returns false for an unknown Id or after Close. Before _Ready it only records the selection
    /// and route, and returns true.
    /// </summary>
    public bool SelectSystem(string systemId)
    {
        if (_closed || StarSystems.ById(systemId) is not { } target) return false;
        SelectedSystem = target;
        SelectedRoute = FindRoute(CurrentSystem, target);
        if (_details == null) return true;
        // Selection is also a reliable way to reveal an item genuinely selected outside the
        // current declarative filter; the route itself is always full-galaxy authoritative.
        if (!InFocus(target)) SetMapFocus("all");
        // Exactly one node, the one whose key equals systemId, is marked selected.
        foreach (var pair in _nodes)
        {
            pair.Value.Selected = pair.Key == systemId;
            pair.Value.QueueRedraw();
        }
        BuildDetails();
        RefreshState();
        return true;
    }

    /// <summary>Shortest connected-gate path for the player's charted graph.</summary>
    public static IReadOnlyList<StarSystemDef> FindRoute(StarSystemDef from, StarSystemDef to)
    {
        var parent = new Dictionary<string, string?>(StringComparer.Ordinal) { [from.Id] = null };
        var queue = new Queue<StarSystemDef>(); queue.Enqueue(from);
        while (queue.Count > 0 && !parent.ContainsKey(to.Id))
        {
            var current = queue.Dequeue();
            foreach (var gate in current.Gates)
            {
                if (gate.GateTo == null) continue;
                var next = StarSystems.ById(gate.GateTo); if (next == null || parent.ContainsKey(next.Id)) continue;
                parent[next.Id] = current.Id; queue.Enqueue(next);
            }
        }
        if (!parent.ContainsKey(to.Id)) return Array.Empty<StarSystemDef>();
        var reversed = new List<StarSystemDef>();
        string? cursor = to.Id; while (cursor != null) { reversed.Add(StarSystems.ById(cursor)!); cursor = parent[cursor]; }
        reversed.Reverse(); return reversed;
    }

    /// <summary>
    /// Old rows are detached at once and freed later, so the new content is not laid out beside
    /// them. Scrolling resets to the top for each selection.
    /// </summary>
    private void BuildDetails()
    {
        foreach (Node child in _details.GetChildren(false))
        {
            _details.RemoveChild(child);
            child.QueueFree();
        }
        _detailScroll.ScrollVertical = 0;
        var sys = SelectedSystem;
        // ArmIndex is zero-based, so arm 0 is shown as "ARM 1".
        _details.AddChild(Wrapped(ZoneName(sys.Zone).ToUpperInvariant() + (sys.ArmIndex is int arm ? " / ARM " + (arm + 1) : ""), ZoneColor(sys.Zone)));
        var heading = Wrapped(sys.Name, CommandTheme.White);
        heading.AddThemeFontSizeOverride("font_size", 22);
        _details.AddChild(heading);
        _details.AddChild(Wrapped(sys.PlayerCombatAllowed
            ? "PvP policy: player combat permitted. Frontier resources and later technology are found here."
            : "Safe zone: player combat prohibited. Later technology requires the PvP region.", CommandTheme.Muted));
        _details.AddChild(Label("TECH CEILING / TL" + sys.TechLevel, ZoneColor(sys.Zone)));
        _details.AddChild(Wrapped(Pirate(sys)
            ? "BLACKWAKE PIRATE STATION / " + sys.StationName + "\nStation access does not protect ships from players in PvP."
            : sys.HasStation
                ? "FACTION STATION / " + sys.StationName
                : "NO NPC STATION · Colony logistics only", CommandTheme.White));

        _details.AddChild(new HSeparator());
        _details.AddChild(Label("PLANETS / SURFACE PALETTES", CommandTheme.Cyan));
        // Only landable bodies with a PlanetId get a palette row; the dots in the id become
        // underscores in the node name.
        foreach (var body in sys.Bodies.Where(b => b.Landable && b.PlanetId != null))
        {
            var row = new HBoxContainer();
            var swatch = new ColorRect
            {
                Name = "Palette_" + body.PlanetId!.Replace('.', '_'),
                Color = PlanetRockPalette.BaseColor(body.PlanetId),
                CustomMinimumSize = new Vector2(18, 18),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
                MouseFilter = MouseFilterEnum.Ignore
            };
            row.AddChild(swatch);
            var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            text.AddThemeConstantOverride("separation", 2);
            text.AddChild(Wrapped(body.Name, CommandTheme.White));
            var paletteLine = Wrapped(PlanetRockPalette.PaletteName(body.PlanetId), CommandTheme.Muted);
            paletteLine.AddThemeFontSizeOverride("font_size", 12);
            text.AddChild(paletteLine);
            row.AddChild(text);
            _details.AddChild(row);
        }

        _details.AddChild(new HSeparator());
        _details.AddChild(Label("CONNECTED GATES", CommandTheme.Cyan));
        // Each neighbour button selects that system, so the user can walk the gate graph from the
        // panel. Dangling links are skipped, as FindRoute skips them.
        foreach (var gate in sys.Gates)
        {
            if (gate.GateTo == null) continue;
            var dest = StarSystems.ById(gate.GateTo);
            if (dest == null) continue;
            var captured = dest;
            _details.AddChild(Button(dest.Name, () => SelectSystem(captured.Id), "InspectGate_" + dest.Id));
        }

        _details.AddChild(new HSeparator());
        // Gate count is route length minus one, clamped at zero for an empty route. Example:
        // Haven→X→Y shows "2 GATES" plus the planned-route note below.
        _details.AddChild(Label("ROUTE / " + Math.Max(0, SelectedRoute.Count - 1) + " GATES", CommandTheme.Cyan));
        _details.AddChild(Wrapped(SelectedRoute.Count == 0
            ? "No connected gate route."
            : string.Join(" → ", SelectedRoute.Select(s => s.Name)), CommandTheme.Muted));
        if (SelectedRoute.Count > 2)
            _details.AddChild(Wrapped(
                "Planned route only. Check fuel and admission at every gate; Travel orders the first gate once.",
                CommandTheme.Muted));
    }

    /// <summary>
    /// Uses the host's GateStateOf when it is set, otherwise GateRules.StateOf.
    /// </summary>
    private GateState StateOf(StarSystemDef from, SystemBody gate)
        => GateStateOf?.Invoke(from, gate) ?? GateRules.StateOf(0, from, gate, false);

    /// <summary>
    /// Does nothing before _Ready or after Close. Otherwise it rebuilds the header counts, the view
    /// button, the current-system markers, and the travel button and gate text from the first hop
    /// of SelectedRoute.
    /// </summary>
    public void RefreshState()
    {
        if (_closed || _chart == null || _gateStatus == null) return;
        _location.Text = "CAMERA LOCATION / " + CurrentSystem.Name
            + "    |    " + StarSystems.All.Count + " SYSTEMS · " + _nodes.Values.Count(n => InFocus(n.System)) + " IN VIEW";
        // Only an explicit false from CanViewSystem disables viewing; a null delegate leaves it
        // enabled.
        _viewSystem.Disabled = CanViewSystem?.Invoke(SelectedSystem) == false;
        _viewSystem.Text = _viewSystem.Disabled ? "Uncharted · send a ship first" : "Go to system";
        foreach (var node in _nodes.Values) { node.Current = node.System.Id == CurrentSystem.Id; node.QueueRedraw(); }

        // The gate is null when there is no next hop or GateRules finds no gate between the
        // current system and that hop.
        var firstGate = NextTravelSystem; var gate = firstGate == null ? null : GateRules.GateBetween(CurrentSystem, firstGate);
        bool selectedCurrent = SelectedSystem.Id == CurrentSystem.Id;
        bool open = gate != null && StateOf(CurrentSystem, gate) == GateState.Open;
        // Travel needs a different system selected, an existing gate in the Open state, and
        // CanTravel from the host.
        _travel.Disabled = selectedCurrent || gate == null || !open || !CanTravel;
        // True only when the move goes from a system without player combat into one that allows
        // it.
        bool pvpNext = firstGate?.PlayerCombatAllowed == true && !CurrentSystem.PlayerCombatAllowed;
        _travel.Text = pvpNext ? "Travel to PvP gate"
            : SelectedRoute.Count > 2 ? "Travel first gate" : "Travel through gate";
        if (selectedCurrent)
        {
            _gateStatus.Text = "Your camera is already in this system.";
        }
        else if (gate == null)
        {
            _gateStatus.Text = "No connected gate route from " + CurrentSystem.Name + ".";
        }
        else
        {
            // The fuel figure is divided by 1_000_000 with integer division before it is shown in
            // tonnes. Example: 7_500_000 displays as 7, and values above 5 add the return-fuel
            // note.
            long fuel = GateRules.FuelNeeded(CurrentSystem, firstGate!) / 1_000_000L;
            var state = StateOf(CurrentSystem, gate);
            string detail = "";
            // A Locked gate is explained either as closed or by its entry requirement. Example:
            // with EntryTech 0 and TechLevel 3 the text reads "all of Tech Level 2".
            if (!open && state == GateState.Locked)
                detail = (GateClosedOf?.Invoke(CurrentSystem, gate) ?? GateRules.IsClosed(CurrentSystem, gate, false))
                    ? "\nThis gate is closed for now."
                    : "\nRequires " + (firstGate!.EntryTech != 0
                        ? ManKind.Sim.Simulation.TechCatalog.Get(firstGate.EntryTech).Name
                        : $"all of Tech Level {firstGate.TechLevel - 1}") + ".";
            _gateStatus.Text = "NEXT GATE / " + (open ? "OPEN" : state.ToString().ToUpperInvariant())
                + "\n" + CurrentSystem.Name + " → " + firstGate!.Name + detail + "\nHold requirement: " + fuel + " t "
                + gate.GateFuel + (fuel > 5 ? " (includes return fuel)." : ".")
                + (SelectedRoute.Count > 2
                    ? "\nDestination: " + SelectedSystem.Name + " · " + (SelectedRoute.Count - 1) + " gates. This order travels one gate."
                    : "")
                + (CanTravel ? "" : "\nReturn to space in your ship to travel.")
                + (pvpNext ? "\nPvP region policy permits player combat." : "");
        }
        _chart.QueueRedraw();
    }

    /// <summary>
    /// Checks every condition again at click time, because the button state may be up to half a
    /// second old, then emits only the first hop.
    /// </summary>
    private void RequestTravel()
    {
        if (_closed || !CanTravel || NextTravelSystem is not { } target) return;
        var gate = GateRules.GateBetween(CurrentSystem, target);
        if (gate == null || StateOf(CurrentSystem, gate) != GateState.Open) return;
        TravelRequested?.Invoke(target);
    }

    /// <summary>
    /// With a 0.5 s reset, refreshes happen at most about twice a second, whatever the frame rate.
    /// </summary>
    public override void _Process(double delta)
    {
        // Gate state and travel availability can change while the map remains open.
        _refreshAfter -= delta;
        if (_refreshAfter > 0) return;
        _refreshAfter = 0.5;
        RefreshState();
    }

    public override void _UnhandledInput(InputEvent input)
    {
        if (_closed) return;
        // Echo repeats are ignored, so holding Escape closes once. Marking the input handled stops
        // other nodes from also acting on it.
        if (input is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Hides the map and disables processing instead of freeing it; freeing is left to whoever
    /// handles Closed.
    /// </summary>
    public void Close()
    {
        if (_closed) return;
        _closed = true;
        Visible = false;
        ProcessMode = ProcessModeEnum.Disabled;
        Closed?.Invoke();
    }

    private partial class GalaxyChart : Control
    {
        /// <summary>
        /// Set by the owning view right after construction; drawing, bounds and movement methods
        /// dereference it without a null check.
        /// </summary>
        public GalaxyMapView? Context;
        public float Zoom { get; private set; } = 1f;
        public StarSystemDef? HoveredSystem;
        private Vector2 _pan;
        private bool _dragging;
        /// <summary>
        /// Cached framing rectangle for the current focus subset, cleared by ResetView so the next
        /// Point call recomputes it.
        /// </summary>
        private Rect2? _bounds;

        /// <summary>
        /// Spans the galaxy positions of the in-focus systems. Each side is at least .02 so
        /// ChartScale never divides by zero, even when every visible system shares one position.
        /// </summary>
        private Rect2 Bounds()
        {
            if (_bounds is { } cached) return cached;
            var visible = StarSystems.All.Where(Context!.InFocus).ToArray();
            var min = new Vector2((float)visible.Min(s => s.GalaxyPosition.X), (float)visible.Min(s => s.GalaxyPosition.Y));
            var max = new Vector2((float)visible.Max(s => s.GalaxyPosition.X), (float)visible.Max(s => s.GalaxyPosition.Y));
            var result = new Rect2(min, new Vector2(Mathf.Max(.02f, max.X - min.X), Mathf.Max(.02f, max.Y - min.Y)));
            _bounds = result;
            return result;
        }

        /// <summary>
        /// Fits the bounds inside the chart less 66 px horizontally and 50 px vertically, and never
        /// scales below 1. Example: a 866×550 chart with 2×1 bounds gives min(400, 500) = 400.
        /// </summary>
        private float ChartScale(Rect2 bounds)
            => Mathf.Max(1f, Mathf.Min((Size.X - 66f) / bounds.Size.X, (Size.Y - 50f) / bounds.Size.Y));

        /// <summary>
        /// The bounds centre lands on the chart centre; offsets from it are scaled, multiplied by
        /// Zoom, then shifted by _pan.
        /// </summary>
        public Vector2 Point(StarSystemDef system)
        {
            var bounds = Bounds();
            return Size / 2f + (new Vector2((float)system.GalaxyPosition.X, (float)system.GalaxyPosition.Y) - bounds.GetCenter()) * ChartScale(bounds) * Zoom + _pan;
        }

        public void ResetView()
        {
            Zoom = 1f;
            _pan = Vector2.Zero;
            HoveredSystem = null;
            _bounds = null;
        }

        /// <summary>
        /// Adds the gap between the system's point and the chart centre to _pan, which moves that
        /// system exactly to the centre.
        /// </summary>
        public void CenterOn(StarSystemDef system)
        {
            _pan += Size / 2f - Point(system);
            Context!.PlaceNodes();
        }

        /// <summary>
        /// Changes _pan so the pivot keeps its place on screen, using the zoom ratio after
        /// clamping. Example: zoom 1, pan 0, pivot 100 px right of centre, factor 2: pan becomes
        /// 100 − 100·2 = −100, and a point that sat 100 px right (now 200 after scaling) lands at
        /// 200 − 100 = 100. At the 1 or 8 limit the ratio is 1 and pan stays the same.
        /// </summary>
        public void ZoomAt(float factor, Vector2 pivot)
        {
            float before = Zoom;
            Zoom = Mathf.Clamp(Zoom * factor, 1f, 8f);
            _pan = pivot - Size / 2f - (pivot - Size / 2f - _pan) * (Zoom / before);
            Context!.PlaceNodes();
        }

        /// <summary>
        /// The wheel zooms around the cursor. A middle or right button press starts a drag and its
        /// release ends it, and each motion while dragging adds its movement to the pan.
        /// </summary>
        public override void _GuiInput(InputEvent input)
        {
            if (input is InputEventMouseButton wheel && wheel.Pressed
                && wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
            {
                ZoomAt(wheel.ButtonIndex == MouseButton.WheelUp ? 1.2f : 1f / 1.2f, wheel.Position);
                AcceptEvent();
            }
            if (input is InputEventMouseButton drag && drag.ButtonIndex is MouseButton.Middle or MouseButton.Right)
            {
                _dragging = drag.Pressed;
                AcceptEvent();
            }
            if (_dragging && input is InputEventMouseMotion motion)
            {
                _pan += motion.Relative;
                Context!.PlaceNodes();
                AcceptEvent();
            }
        }

        /// <summary>
        /// The background dots come from fixed formulas wrapped by the chart size, so they stay put
        /// between frames; Max(1, …) avoids a modulo by zero before layout.
        /// </summary>
        public override void _Draw()
        {
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(.013f, .026f, .046f), true);
            for (int i = 0; i < 100; i++)
                DrawCircle(new Vector2((i * 137.41f + 27f) % Mathf.Max(1, Size.X), (i * 83.17f + 61f) % Mathf.Max(1, Size.Y)),
                    i % 8 == 0 ? 1.2f : .65f, new Color(.41f, .62f, .76f, .18f));

            // Zone rings are centred on the mean screen position of the SharedPve systems.
            var pveSystems = StarSystems.All.Where(s => s.Zone == GalaxyZone.SharedPve).ToArray();
            Vector2 center = pveSystems.Aggregate(Vector2.Zero, (v, s) => v + Point(s)) / pveSystems.Length;
            foreach (var zone in new[] { GalaxyZone.FrontierPvp, GalaxyZone.FactionStart, GalaxyZone.SharedPve }
                .Where(zone => StarSystems.All.Any(s => s.Zone == zone && Context!.InFocus(s))))
            {
                // The radius reaches the farthest system of that zone, in focus or not, plus a 13
                // px margin. A ring is drawn only when at least one system of the zone is in
                // focus.
                float radius = StarSystems.All.Where(s => s.Zone == zone).Max(s => Point(s).DistanceTo(center)) + 13f;
                var color = ZoneColor(zone);
                DrawCircle(center, radius, new Color(color.R, color.G, color.B, .035f));
                DrawArc(center, radius, 0f, Mathf.Tau, 120, new Color(color.R, color.G, color.B, .14f), 1f, true);
            }

            // Route segments and drawn gates use the same order-free key, so a gate stored in both
            // directions is drawn once and matches the route either way round.
            var routeKeys = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 1; i < Context!.SelectedRoute.Count; i++)
                routeKeys.Add(Key(Context.SelectedRoute[i - 1].Id, Context.SelectedRoute[i].Id));
            var drawn = new HashSet<string>(StringComparer.Ordinal);
            foreach (var system in StarSystems.All)
            foreach (var gate in system.Gates)
            {
                if (gate.GateTo == null) continue;
                var other = StarSystems.ById(gate.GateTo);
                if (other == null || !Context!.InFocus(system) || !Context.InFocus(other)) continue;
                string key = Key(system.Id, other.Id);
                if (!drawn.Add(key)) continue;
                bool route = routeKeys.Contains(key);
                bool connected = system.Id == Context.CurrentSystem.Id || other.Id == Context.CurrentSystem.Id;
                var color = route ? new Color(1f, .87f, .46f, .96f)
                    : connected ? new Color(.66f, .79f, .85f, .95f) : new Color(.40f, .49f, .57f, .45f);
                var a = Point(system);
                var b = Point(other);
                // Lines are shortened by 8 px at each end to clear the node markers. Links 16 px
                // or shorter on screen would vanish or flip, so they are skipped.
                var offset = (b - a).Normalized() * 8f;
                if (a.DistanceTo(b) <= 16f) continue;
                DrawLine(a + offset, b - offset, color, route ? 2.5f : connected ? 2 : 1, true);
            }

            // Important systems are sorted first so they claim label space before others; station
            // systems come next.
            var labels = new List<Rect2>();
            foreach (var system in StarSystems.All.Where(Context.InFocus)
                .OrderByDescending(s => s.Id == Context.SelectedSystem.Id || s.Id == Context.CurrentSystem.Id || s == HoveredSystem)
                .ThenByDescending(s => s.HasStation))
            {
                bool important = system.Id == Context.SelectedSystem.Id || system.Id == Context.CurrentSystem.Id || system == HoveredSystem;
                // Systems that are not important and have no station get no label below 2.5× zoom.
                if (!important && !system.HasStation && Zoom < 2.5f) continue;
                var position = Point(system);
                if (!new Rect2(Vector2.Zero, Size).HasPoint(position)) continue;
                string text = system.Name + (Pirate(system) ? " ◆" : "");
                var font = GetThemeDefaultFont();
                var textSize = font.GetStringSize(text, HorizontalAlignment.Left, -1f, 12);
                var rect = new Rect2(position + new Vector2(10, -textSize.Y - 2f), textSize + new Vector2(8, 4));
                // Clamps the label into the chart with a 2 px inset; Max keeps the upper limit
                // valid when a label is wider than the chart.
                rect.Position = new Vector2(Mathf.Clamp(rect.Position.X, 2f, Mathf.Max(2f, Size.X - rect.Size.X - 2f)),
                    Mathf.Clamp(rect.Position.Y, 2f, Mathf.Max(2f, Size.Y - rect.Size.Y - 2f)));
                // Labels that are not important are dropped if they come within 3 px of one
                // already placed, while important labels are always drawn.
                if (!important && labels.Any(r => r.Grow(3).Intersects(rect))) continue;
                labels.Add(rect);
                DrawRect(rect, new Color(.012f, .022f, .04f, .94f), true);
                DrawString(font, rect.Position + new Vector2(4, textSize.Y - 1f), text,
                    HorizontalAlignment.Left, -1f, 12, important ? CommandTheme.White : ZoneColor(system.Zone));
            }
        }

        /// <summary>
        /// Ordinal ordering makes ("b","a") and ("a","b") produce the same key.
        /// </summary>
        private static string Key(string a, string b)
            => string.CompareOrdinal(a, b) < 0 ? a + "/" + b : b + "/" + a;
    }

    private partial class GalaxySystemNode : Button
    {
        public StarSystemDef System = null!;
        public bool Selected, Current;

        public override void _Ready()
        {
            var size = new Vector2(18, 18);
            CustomMinimumSize = size;
            Size = size;
            MouseFilter = MouseFilterEnum.Pass;
            TooltipText = System.Name + " / " + ZoneName(System.Zone) + " / TL" + System.TechLevel
                + (System.HasStation ? "\n" + System.StationName + (Pirate(System) ? " · Blackwake pirates" : " · Faction hub") : "\nNo NPC station");
            foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                AddThemeStyleboxOverride(state, new StyleBoxEmpty());
            MouseEntered += QueueRedraw;
            MouseExited += QueueRedraw;
            FocusEntered += QueueRedraw;
            FocusExited += QueueRedraw;
        }

        /// <summary>
        /// Pirate hubs draw as a white diamond. Other systems draw as a square, grown by 2 px when
        /// they have a station and thicker when selected or hovered. A white ring marks selection,
        /// focus or hover, and a cyan dot marks the current system.
        /// </summary>
        public override void _Draw()
        {
            var color = ZoneColor(System.Zone);
            var center = Size / 2f;
            var rect = new Rect2(center - new Vector2(4, 4), new Vector2(8, 8));
            DrawRect(rect, new Color(.025f, .043f, .066f, 1f), true);
            if (Pirate(System))
            {
                var diamond = new[] { center + Vector2.Up * 6, center + Vector2.Right * 6,
                    center + Vector2.Down * 6, center + Vector2.Left * 6, center + Vector2.Up * 6 };
                DrawPolyline(diamond, CommandTheme.White, 2, true);
            }
            else DrawRect(System.HasStation ? rect.Grow(2) : rect, color, false, Selected || IsHovered() ? 2.5f : 1.5f);
            if (Selected || HasFocus() || IsHovered())
                DrawArc(center, 8, 0, Mathf.Tau, 24, CommandTheme.White, 1, true);
            if (Current)
                DrawCircle(center, 2.5f, CommandTheme.Cyan);
        }
    }
}
