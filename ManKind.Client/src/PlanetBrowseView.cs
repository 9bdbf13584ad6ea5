/*
 * Overlays the live scene with a browser that switches between a star system and one planet's
 * surface. The SystemView child is built once, on the first ShowSystem, and after that is only
 * shown or hidden. The planet side is a renderer, an optional ocean sphere, an orbit camera,
 * landmarks and a ship marker, all freed and rebuilt per planet. Surface geometry is generated on
 * a worker task, and _Process polls it, showing it only while RequestedPlanetId still names it.
 * The host supplies data through the Func properties and hears requests through the events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

/// <summary>
/// The neutral browser laid over the live scene: a star system seen from afar, or one of its
/// planets with the public colony landmarks on it. It owns its own camera, light and surface,
/// and asks its host (through events) for everything that touches the game.
/// </summary>
public partial class PlanetBrowseView : Node3D
{
    /// <summary>The observer's own ship as the browser draws it on a planet.</summary>
    public readonly record struct BrowseShipState(int PlayerId, CellId Cell, Vec3d Position, bool Moving,
        SurfaceTransitionRecord? Transition);

    /// <summary>
    /// System, PlayerId, GlobeDetail and GateStateOf are copied into the SystemView when it is
    /// first built; later changes do not reach a view that already exists.
    /// </summary>
    public StarSystemDef System { get; set; } = StarSystems.Haven;
    public int PlayerId { get; set; }
    public bool CanMoveShip { get; set; }
    public int GlobeDetail { get; set; } = PlanetGlobe.DefaultDetail;
    /// <summary>
    /// Called with the displayed planet's id on every drawn frame and once per fresh load; a null
    /// result hides the ship marker.
    /// </summary>
    public Func<string, BrowseShipState?> ShipStateOf { get; set; }
    public Func<StarSystemDef, SystemBody, GateState> GateStateOf { get; set; }
    public Func<bool> CanReturnToShip { get; set; }

    public event Action Closed;
    public event Action GalaxyRequested;
    public event Action<string, CellId> SurfaceMoveRequested;
    public event Action<string> ColonyLandmarksRequested;

    /// <summary>The planet asked for, shown or still loading; null while the system is shown.</summary>
    public string RequestedPlanetId { get; private set; }
    /// <summary>The planet whose surface is on screen.</summary>
    public string DisplayedPlanetId { get; private set; }
    public PlanetSurface Surface { get; private set; }
    /// <summary>
    /// While a planet is requested but still loading, this is the orbit camera field, which may
    /// still be null.
    /// </summary>
    public Camera3D Camera => RequestedPlanetId is null ? _system?.Camera : _orbit;
    /// <summary>The system camera's pose while the system is shown.</summary>
    public CameraPose? SystemCameraPose => RequestedPlanetId is null && _system is not null ? _system.CameraPose : null;

    SystemView _system;
    SpaceSource _source;
    PlanetRenderer _renderer;
    MeshInstance3D _ocean;
    OrbitCamera _orbit;
    DirectionalLight3D _light;
    Node3D _landmarks, _ship;
    Task<PlanetSurface> _loading;
    string _loadingId;
    bool _moveArmed;
    Label _title, _status;
    Button _back, _returnButton;

    public override void _Ready()
    {
        _light = new DirectionalLight3D { Name = "BrowseSun", LightEnergy = 1.1f, Visible = false };
        AddChild(_light);
        _light.LookAtFromPosition(Vector3.Zero, new Vector3(-1, -0.4f, -0.6f), Vector3.Up);
        // Layer 2 draws the bar above canvas layers with lower numbers, such as the default layer
        // 1.
        var layer = new CanvasLayer { Name = "BrowseUi", Layer = 2 };
        AddChild(layer);
        var bar = new HBoxContainer { Position = new Vector2(16, 12) };
        bar.AddThemeConstantOverride("separation", 8);
        layer.AddChild(bar);
        _back = Button("◀ SYSTEM", OpenSystem);
        bar.AddChild(_back);
        bar.AddChild(Button("GALAXY", () => GalaxyRequested?.Invoke()));
        _returnButton = Button("RETURN TO SHIP", () => Closed?.Invoke());
        bar.AddChild(_returnButton);
        _title = new Label { VerticalAlignment = VerticalAlignment.Center };
        _title.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        bar.AddChild(_title);
        _status = new Label { Position = new Vector2(16, 50) };
        _status.AddThemeColorOverride("font_color", CommandTheme.Muted);
        layer.AddChild(_status);
        // If OpenPlanet or AdoptPlanet ran before the node entered the tree, that planet is kept
        // rather than replaced by the system.
        if (_system is null && RequestedPlanetId is null) OpenSystem();
    }

    static Button Button(string text, Action pressed)
    {
        // Buttons never take keyboard focus, so they do not capture key presses.
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        button.Pressed += pressed;
        return button;
    }

    /// <summary>Shows the whole system, from its default camera.</summary>
    public void OpenSystem() => ShowSystem(null, null);

    /// <summary>Shows the system from <paramref name="pose"/>, drawing the ships of <paramref name="source"/>.</summary>
    public void OpenSystemAt(CameraPose pose, SpaceSource source) => ShowSystem(pose, source);

    void ShowSystem(CameraPose? pose, SpaceSource source)
    {
        // Clearing the request makes a load still in flight be discarded when it finishes, because
        // _Process compares it with _loadingId.
        RequestedPlanetId = null;
        _moveArmed = false;
        ShowPlanetNodes(false);
        // Only an existing view swaps its source; a view built below takes the source directly.
        if (source is not null && _system is not null) _system.ReplaceSource(source);
        if (_system is null)
        {
            // Without a host source, an empty frozen source means no ships are drawn.
            _source = source ?? new FrozenSpaceSource(new Dictionary<int, RemoteShip>(), 0);
            var system = System;
            // The gate callback captures the system used at build time, so it keeps answering for
            // that system.
            _system = new SystemView
            {
                Name = "BrowseSystem", System = system, MyPlayerId = PlayerId, Source = _source,
                GlobeDetail = GlobeDetail, OrdersEnabled = false, AutomaticFlightCamera = false,
                GateStateOf = GateStateOf is { } gates ? body => gates(system, body) : null,
            };
            // Picking a body in the system view opens its planet without arming a ship move.
            _system.SurfaceViewRequested += id => OpenPlanet(id);
            AddChild(_system);
        }
        _system.SetPresentationVisible(true);
        _system.InputEnabled = true;
        // A given pose restores an earlier camera; otherwise the overview preset is used.
        if (pose is { } p) _system.CameraState.Set(p);
        else _system.CameraPreset("overview");
        _system.Camera.Current = true;
        Title(System.Name, "");
    }

    /// <summary>Live ships from here on: the host reconnected to this system's traffic.</summary>
    public void UseSpaceSource(SpaceSource source)
    {
        // Stored as well, so that CloseForHost can detach it.
        _source = source;
        _system?.ReplaceSource(source);
    }

    /// <summary>Shows one planet; with <paramref name="armMove"/>, the next click on the ground moves
    /// the player's ship there (when the host allows it).</summary>
    public void OpenPlanet(string planetId, bool armMove = false)
    {
        // An unknown id is ignored and leaves the current view unchanged.
        if (Worlds.ById(planetId) is not { } world) return;
        RequestedPlanetId = planetId;
        _moveArmed = armMove && CanMoveShip;
        if (_system is not null)
        {
            _system.InputEnabled = false;
            _system.SetPresentationVisible(false);
        }
        // The same planet already loaded is shown again without regenerating it.
        if (Surface?.Terrain.Definition.Id == planetId)
        {
            ShowPlanetNodes(true);
            Title(world.DisplayName, _moveArmed ? "Click the ground to move your ship there." : "");
            return;
        }
        Title(world.DisplayName, "Loading surface…");
        _loadingId = planetId;
        // Only the geometry and the PlanetSurface are built off the main thread; Godot nodes are
        // made later in ShowLoaded. A newer call replaces _loading, and the earlier task is no
        // longer polled.
        _loading = Task.Run(() => new PlanetSurface(TerrainGenerator.GenerateGeometry(world)));
    }

    /// <summary>Takes over the host's loaded planet, renderer, camera and ocean, so the view does not
    /// rebuild what is already on screen.</summary>
    public void AdoptPlanet(PlanetSurface surface, PlanetRenderer renderer, OrbitCamera camera, MeshInstance3D ocean)
    {
        ClearPlanet();
        Surface = surface;
        _renderer = Adopt(renderer);
        _ocean = Adopt(ocean);
        _orbit = Adopt(camera);
        // The adopted planet counts as both requested and displayed, so no load is needed.
        RequestedPlanetId = DisplayedPlanetId = surface.Terrain.Definition.Id;
        _system?.SetPresentationVisible(false);
        if (_system is not null) _system.InputEnabled = false;
        ShowPlanetNodes(true);
        Title(surface.Terrain.Definition.DisplayName, "");
    }

    T Adopt<T>(T node) where T : Node
    {
        if (node is null) return null;
        // Reparenting takes the node away from the host. A null node is allowed, for example when
        // there is no ocean.
        node.GetParent()?.RemoveChild(node);
        AddChild(node);
        return node;
    }

    public void SetColonyLandmarks(string planetId, IReadOnlyList<RemoteStructure> structures)
    {
        // Replies for a planet that is no longer displayed are dropped.
        if (planetId != DisplayedPlanetId || Surface is null) return;
        _landmarks?.QueueFree();
        _landmarks = new Node3D { Name = "Landmarks" };
        AddChild(_landmarks);
        foreach (var structure in structures)
            _landmarks.AddChild(BrowseBuildingModel.Create(Surface, structure));
        // Landmarks that arrive while the system is shown stay hidden until ShowPlanetNodes
        // reveals them.
        _landmarks.Visible = RequestedPlanetId == planetId;
    }

    public void SetColonyLandmarksError(string planetId, string message)
    {
        if (planetId == RequestedPlanetId) _status.Text = message;
    }

    /// <summary>The host is closing the browser: let go of the traffic feed and the camera.</summary>
    public void CloseForHost()
    {
        _source?.Detach();
        if (Camera is { } camera) camera.Current = false;
        _moveArmed = false;
    }

    public override void _Process(double delta)
    {
        // A finished load is taken exactly once. A failure is reported whatever planet it was for,
        // while a success is used only if that planet is still requested.
        if (_loading is { IsCompleted: true } done)
        {
            _loading = null;
            if (done.IsCompletedSuccessfully && _loadingId == RequestedPlanetId) ShowLoaded(done.Result);
            else if (!done.IsCompletedSuccessfully)
                _status.Text = "Surface unavailable: " + done.Exception?.GetBaseException().Message;
        }
        // Without a CanReturnToShip callback the button stays enabled.
        if (_returnButton is not null) _returnButton.Disabled = CanReturnToShip is { } can && !can();
        if (_back is not null) _back.Visible = RequestedPlanetId is not null;
        // LOD updates and the ship marker run only while the requested planet is the one on
        // screen.
        if (RequestedPlanetId is null || Surface is null || RequestedPlanetId != DisplayedPlanetId) return;
        _renderer?.UpdateLod(_orbit, delta);
        DrawShip();
    }

    void ShowLoaded(PlanetSurface surface)
    {
        ClearPlanet();
        Surface = surface;
        DisplayedPlanetId = surface.Terrain.Definition.Id;
        _renderer = new PlanetRenderer { Name = "BrowseRenderer" };
        AddChild(_renderer);
        _renderer.Initialize(surface);
        // Any planet that is not all land gets an ocean sphere at the base radius.
        if (surface.Terrain.Definition.LandFraction < 1)
        {
            _ocean = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = surface.Radius, Height = surface.Radius * 2f, RadialSegments = 160, Rings = 80 },
                MaterialOverride = PlanetSurface.OceanMaterial(),
            };
            AddChild(_ocean);
        }
        // The camera's ground query converts Godot vectors to sim vectors for the surface.
        _orbit = new OrbitCamera { Name = "BrowseCamera", PlanetRadius = surface.Radius,
            GroundHeight = v => surface.GroundHeight(v.ToSim()) };
        // Deferred, so OpenSystem runs after the current frame's callbacks rather than inside the
        // camera's own handler.
        _orbit.LeavePlanetRequested += () => Callable.From(OpenSystem).CallDeferred();
        AddChild(_orbit);
        var ship = ShipStateOf?.Invoke(DisplayedPlanetId);
        // The camera faces the ship when it is on this planet, otherwise the planet's up axis, at
        // 2.3 radii: 2300 units for a radius of 1000.
        _orbit.LookAtDirection(ship is { } s ? s.Position.ToGd() : Vector3.Up, surface.Radius * 2.3f);
        ShowPlanetNodes(true);
        Title(surface.Terrain.Definition.DisplayName, _moveArmed ? "Click the ground to move your ship there." : "");
        // Asked after every fresh load; the answer comes back through SetColonyLandmarks or
        // SetColonyLandmarksError.
        ColonyLandmarksRequested?.Invoke(DisplayedPlanetId);
    }

    void ClearPlanet()
    {
        // QueueFree frees the nodes at the end of the frame, while the fields below are cleared at
        // once so later checks see nothing.
        foreach (Node node in new Node[] { _renderer, _ocean, _orbit, _landmarks, _ship })
            node?.QueueFree();
        _renderer = null; _ocean = null; _orbit = null; _landmarks = null; _ship = null;
        Surface = null;
        DisplayedPlanetId = null;
    }

    void ShowPlanetNodes(bool shown)
    {
        foreach (Node3D node in new Node3D[] { _renderer, _ocean, _landmarks, _ship, _light })
            if (node is not null) node.Visible = shown;
        // A camera is switched through Current rather than Visible, and its orbit input is turned
        // off while it is hidden.
        if (_orbit is not null)
        {
            _orbit.Current = shown;
            _orbit.SetProcessUnhandledInput(shown);
        }
    }

    /// <summary>A bright marker where the player's own ship stands (or is coming down).</summary>
    void DrawShip()
    {
        var state = ShipStateOf?.Invoke(DisplayedPlanetId);
        if (state is not { } s)
        {
            // A null state hides the marker but keeps the node for reuse.
            if (_ship is not null) _ship.Visible = false;
            return;
        }
        if (_ship is null)
        {
            _ship = new MeshInstance3D
            {
                Name = "BrowseShip",
                Mesh = new SphereMesh { Radius = 3f, Height = 6f },
                MaterialOverride = new StandardMaterial3D { AlbedoColor = ShipModels.Own, EmissionEnabled = true,
                    Emission = ShipModels.Own, EmissionEnergyMultiplier = 0.6f },
            };
            AddChild(_ship);
        }
        // Only the ship's direction is used. The marker sits 4 units above the ground: with radius
        // 1000 and ground height 12, it is 1016 from the centre.
        Vector3 up = s.Position.Normalized().ToGd();
        _ship.Position = up * (Surface.Radius + Surface.GroundHeight(s.Position.Normalized()) + 4f);
        _ship.Visible = true;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventKey { Pressed: true, Echo: false } key)
        {
            // Escape goes back one level at a time: it first cancels an armed move, then leaves
            // the planet for the system, then closes the browser.
            if (key.Keycode == Key.Escape)
            {
                if (_moveArmed) { _moveArmed = false; _status.Text = ""; }
                else if (RequestedPlanetId is not null) OpenSystem();
                else Closed?.Invoke();
                GetViewport().SetInputAsHandled();
            }
            else if (key.Keycode == Key.G)
            {
                GalaxyRequested?.Invoke();
                GetViewport().SetInputAsHandled();
            }
            // Every key event stops here, so keys never reach the click handling below.
            return;
        }
        // A click counts only when a move is armed and the requested planet is loaded and on
        // screen.
        if (!_moveArmed || e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } click
            || Surface is null || _orbit is null || DisplayedPlanetId != RequestedPlanetId) return;
        // A click that misses the planet leaves the move armed.
        if (GroundAt(click.Position) is not { } dir) return;
        _moveArmed = false;
        _status.Text = "";
        SurfaceMoveRequested?.Invoke(DisplayedPlanetId, Surface.Grid.CellOf(dir));
        GetViewport().SetInputAsHandled();
    }

    /// <summary>The direction of the ground under a screen point: the nearer crossing of the ray
    /// with the planet's sphere, or null when the ray misses it.</summary>
    Vec3d? GroundAt(Vector2 screen)
    {
        Vector3 origin = ToLocal(_orbit.ProjectRayOrigin(screen));
        Vector3 ray = _orbit.ProjectRayNormal(screen);
        // With a unit ray d, |o + t·d|² = R² becomes t² + 2bt + c = 0, so t = −b ± √(b² − c). For
        // a camera 3000 units out looking at the centre with R = 1000: b = −3000, c = 8e6, disc =
        // 1e6, and t = 2000.
        float b = origin.Dot(ray), c = origin.LengthSquared() - Surface.Radius * Surface.Radius;
        float disc = b * b - c;
        if (disc < 0) return null;
        float t = -b - Mathf.Sqrt(disc);
        // A negative nearer root, as happens when the camera is inside the sphere, gives null.
        if (t < 0) return null;
        return (origin + ray * t).ToSim().Normalized();
    }

    void Title(string name, string status)
    {
        // The labels do not exist before _Ready, so early calls only set state.
        if (_title is not null) _title.Text = name;
        if (_status is not null) _status.Text = status;
    }
}
