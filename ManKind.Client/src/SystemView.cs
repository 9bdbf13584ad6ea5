/*
 * Draws one star system in 3D and turns the player's mouse and keyboard into selection,
 * inspection, camera moves and ship orders. _Ready builds everything from the layout: a mesh per
 * drawable body, the station rig, cues, the ship drawer, screen labels and a planet hover card.
 * After that, every _Process frame runs a fixed sequence: advance the source and the draw clock,
 * move the camera, draw ships and cues, then refresh status, hover and gate glows. Picks cast a
 * camera ray against bodies, the station volume and the system plane. Orders are only announced
 * through the Ordered event, never applied here. Selection changes go through SetShipSelection,
 * and order estimates are cached in three-tick buckets that are dropped when the source is
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

/// <summary>The player's one system, seen from above.</summary>
/// <remarks>
/// It reads everything it draws from a <see cref="SpaceSource"/>, which knows nothing of nodes.
/// </remarks>
public partial class SystemView : Node3D
{
    /// <summary>
    /// A left or right press and release no more than this many pixels apart count as a click.
    /// Anything further becomes a drag: a selection box, a pan or an orbit.
    /// </summary>
    public const float ClickPixels = 5f;
    /// <summary>
    /// Screen radius in pixels within which ShipAt matches a drawn ship. The closest ship inside it
    /// wins.
    /// </summary>
    public const float ShipPickPixels = 12f;

    Camera3D _camera = null!;
    SpaceViewCamera _view = null!;
    StationRig _station = null!;
    SpaceCues _cues = null!;
    SpaceLabels _labels = null!;
    PlanetHoverCard _planetCard = null!;
    SpaceShipsView _ships = null!;
    /// <summary>
    /// Set by ReplaceSource when the own ship was selected but the new source does not list it yet.
    /// While it is set, _Process keeps the selection instead of clearing it. The first frame that
    /// finds the ship clears it.
    /// </summary>
    bool _sourceAwaitingOwn;
    /// <summary>
    /// Null when AsteroidBelt.Create gives nothing for this system. Otherwise it is a child node,
    /// advanced every frame.
    /// </summary>
    AsteroidBelt? _asteroidBelt;

    /// <summary>
    /// Screen position of a right press still in progress, or null. A release within ClickPixels of
    /// it, with no drag, becomes a right click.
    /// </summary>
    Vector2? _rightDown;
    bool _rightDragging;
    /// <summary>
    /// Shift was held at the right press, so the whole drag orbits instead of panning.
    /// </summary>
    bool _orbiting;
    /// <summary>
    /// Middle button held: pointer motion orbits the camera. This takes precedence over a right
    /// drag.
    /// </summary>
    bool _middle;
    /// <summary>
    /// Where a left press began a click-or-box gesture. Null when no gesture is pending.
    /// </summary>
    Vector2? _leftDown;
    bool _leftDragging;
    /// <summary>
    /// Shift at the left press. Shift at the release also counts, and either one makes the box keep
    /// an existing selection.
    /// </summary>
    bool _leftAdd;
    /// <summary>
    /// Bumped on every left press, so the deferred cancel queued in _Input can tell whether the
    /// gesture it saw is still the current one.
    /// </summary>
    int _leftGesture;

    /// <summary>
    /// Must be set before the node enters the tree, because _Ready builds Layout and every mesh
    /// from it.
    /// </summary>
    public StarSystemDef System { get; set; } = StarSystems.Haven;
    public SpaceLayout Layout { get; private set; } = null!;
    /// <summary>
    /// Must be set before _Ready, which subscribes to its Removed event and reads TickNow. Swap it
    /// later only through ReplaceSource, so the subscription and the draw clock move with it.
    /// </summary>
    public SpaceSource Source { get; set; } = null!;
    public int MyPlayerId { get; set; }
    public SpacePlaceKind Entry { get; set; }

    /// <summary>Where the camera opens when arriving in space, if the host knows a point to look at.</summary>
    public Vec3d? EntryFocus { get; set; }

    /// <summary>
    /// The same value is passed to every PlanetGlobe call here (Request, Get, Failed and
    /// GroundRadiusAt), so the globe requested in _Ready is the one looked up later.
    /// </summary>
    public int GlobeDetail { get; set; } = 96;
    public bool DrawGlobes { get; set; } = true;
    /// <summary>
    /// Chooses StationModels.Placeholder over StationModels.Station when the station rig is built
    /// in _Ready.
    /// </summary>
    public bool PlaceholderStation { get; set; }
    /// <summary>
    /// InputEnabled is one of the four conditions of Live. Freeze turns it off.
    /// </summary>
    public bool InputEnabled { get; set; } = true;
    public bool OrdersEnabled { get; set; } = true;
    public bool SurfaceSelectionEnabled { get; set; }
    public bool AutomaticFlightCamera { get; set; } = true;

    /// <summary>
    /// OwnShipSelected and MoveArmed are written only by SetShipSelection, which also raises
    /// SelectionChanged.
    /// </summary>
    public bool OwnShipSelected { get; private set; }
    public bool MoveArmed { get; private set; }
    public bool Frozen { get; private set; }
    /// <summary>
    /// Camera input, hover, tooltips and the move ghost all need Live. While it is false, _Process
    /// cancels any drag each frame.
    /// </summary>
    bool Live => InputEnabled && !Frozen && _windowFocused && !InputGate.Blocked;

    /// <summary>
    /// Arguments are (selected, armed). It fires only when one of them actually changes.
    /// </summary>
    public event Action<bool, bool>? SelectionChanged;

    /// <summary>Asked when Escape finds nothing selected: whether an inspection panel is open to close.</summary>
    public Func<bool> InspectionOpen { get; set; } = () => false;

    /// <summary>
    /// Fails when input is not live, orders are off, or the source does not list the own ship. A
    /// null Source also makes the comparison false.
    /// </summary>
    public bool SelectOwnShip()
    {
        // The "!= true" comparison folds a null Source into the failure case.
        if (!Live || !OrdersEnabled || Source?.Ships.ContainsKey(MyPlayerId) != true)
        {
            return false;
        }

        SetShipSelection(true, false);
        SelectionSound(new SpacePick(SpacePickKind.Ship, -1, MyPlayerId, null, -1));
        return true;
    }

    /// <summary>
    /// Requires the ship to be selected already. Once armed, the next left press in the scene
    /// issues a move or body order.
    /// </summary>
    public bool ArmMove()
    {
        if (!Live || !OrdersEnabled || !OwnShipSelected || Source?.Ships.ContainsKey(MyPlayerId) != true)
        {
            return false;
        }

        SetShipSelection(true, true);
        return true;
    }

    /// <summary>
    /// Resetting the last sound key means picking the same thing again afterwards plays the
    /// selection sound again.
    /// </summary>
    public void ClearSelection()
    {
        SetShipSelection(false, false);
        _lastSoundPick = (SpacePickKind.None, -1, 0);
    }

    (SpacePickKind Kind, int Body, int Ship) _lastSoundPick =
        (SpacePickKind.None, -1, 0);
    /// <summary>
    /// Plays the selection sound only when the pick differs from the last one. The key keeps the
    /// body index only for body picks and the ship id only for ship picks. So body 3 followed by
    /// body 3 is silent, while body 3 followed by ship 7 plays. A None pick updates the key without
    /// a sound.
    /// </summary>
    void SelectionSound(SpacePick pick)
    {
        // Unused fields are pinned to -1 and 0, so two picks of the same kind and target compare
        // equal whatever else they carry, such as a different plane point.
        var key = (pick.Kind, pick.Kind == SpacePickKind.Body ? pick.Body : -1,
            pick.Kind == SpacePickKind.Ship ? pick.Ship : 0);
        var changed = key != _lastSoundPick;
        _lastSoundPick = key;
        if (changed && pick.Kind != SpacePickKind.None)
        {
            InterfaceAudio.Play(this, UiSound.Selection);
        }
    }

    /// <summary>
    /// Returns early when nothing changes, so SelectionChanged is not raised repeatedly by callers
    /// that reassert the same state each frame.
    /// </summary>
    void SetShipSelection(bool selected, bool armed)
    {
        if (OwnShipSelected == selected && MoveArmed == armed)
        {
            return;
        }

        OwnShipSelected = selected;
        MoveArmed = armed;
        SelectionChanged?.Invoke(selected, armed);
    }

    /// <summary>
    /// Can be called before _Ready, which is why the labels and card are null-checked. Hiding also
    /// cancels any drag, so a gesture cannot finish while the view is hidden.
    /// </summary>
    public void SetPresentationVisible(bool visible)
    {
        Visible = visible;
        // The labels live on their own CanvasLayer and are toggled here alongside the node's own
        // Visible.
        if (_labels is not null)
        {
            _labels.Visible = visible;
        }

        if (!visible)
        {
            _planetCard?.HidePlanet();
        }

        if (!visible)
        {
            CancelDrag();
        }
    }

    // How many planets have their globes drawn, and whether everything the view waits on
    // (globes and ship models) has arrived.
    public (int Drawn, int Planets) Globes =>
        (_bodies.Count(b => b.World is not null && b.GlobeDone), _bodies.Count(b => b.World is not null));

    /// <summary>
    /// With DrawGlobes on, every world-backed body must be GlobeDone, whether shown or failed. The
    /// ship drawer must also have no models pending. Before _Ready, _ships is null, so the
    /// comparison is false.
    /// </summary>
    public bool Settled =>
        (!DrawGlobes || _bodies.All(b => b.World is null || b.GlobeDone)) && _ships?.WaitingForModels == 0;

    /// <summary>
    /// Supplied by the host. When it is null, gates read as Dormant for glow and notes, and never
    /// as Open for jump orders.
    /// </summary>
    public Func<SystemBody, GateState>? GateStateOf { get; set; }
    public SpacePick Hovered { get; private set; } = SpacePick.None;
    /// <summary>
    /// Only body picks have a name here. A ship or empty hover gives "-".
    /// </summary>
    public string HoverName => Hovered.Kind switch
    {
        SpacePickKind.Body => Layout.Bodies[Hovered.Body].Body.Name,
        _ => "-",
    };

    // Seconds into the ten-minute cycle the animated star and giant shaders run on.
    double _clock;
    /// <summary>
    /// One entry per meshed body (anchors and stations are skipped). Entries are looked up by
    /// Space.Index.
    /// </summary>
    readonly List<SystemView.Drawn> _bodies = [];
    /// <summary>
    /// Fed Source.TickNow and the frame delta every frame. DrawTick is the tick that ships,
    /// estimates, status and announcements are all evaluated at. ReplaceSource rebuilds it.
    /// </summary>
    SpaceDrawClock _drawClock = new();
    public double DrawTick => _drawClock.Tick;
    /// <summary>
    /// Falls back to 10 ticks per second when there is no source.
    /// </summary>
    public double TickRate => Source?.TickRate ?? 10;

    /// <summary>Elapsed ticks written as a clock at this source's tick rate.</summary>
    public string Clock(double ticks) => ShipStatus.Clock(ticks, TickRate);
    /// <summary>
    /// The star and gas giant shader materials. Each one receives the "cycle" parameter every
    /// frame.
    /// </summary>
    readonly List<ShaderMaterial> _animated = [];
    /// <summary>
    /// Cleared on window focus loss and restored on focus in. It is part of Live.
    /// </summary>
    bool _windowFocused = true;

    public CameraPose CameraPose => _view.Pose;

    public SpaceViewCamera CameraState => _view;
    public Camera3D Camera => _camera;
    public SpaceLabels Labels => _labels;
    public PlanetHoverCard PlanetCard => _planetCard;
    public StationRig Station => _station;
    public SpaceShipsView Ships => _ships;
    public SpaceCues Cues => _cues;

    // Toggled with G.
    public bool GridVisible
    {
        get => _cues.GridVisible;
        set => _cues.GridVisible = value;
    }
    public string StatusLine { get; private set; } = "";

    /// <summary>Fires when the commander gives the own ship an order, with the words that describe it.</summary>
    public event Action<ShipOrder, string>? Ordered;

    /// <summary>Fires when the commander selects, presses, double-presses or clears selection with Escape.</summary>
    public event Action<SpacePick>? Inspected;

    /// <summary>A spoken announcement about the player's own ship.</summary>
    public event Action<string>? Said;

    /// <summary>Fires with the planet's identifier when the player double-clicks a landable planet to see its ground.</summary>
    public event Action<string>? SurfaceViewRequested;

    // What the player's ship is doing and who is here, refreshed once per drawn frame.
    public ShipState? OwnState { get; private set; }
    /// <summary>
    /// Counts, Tooltip and Visiting are recomputed in _Process every frame.
    /// </summary>
    public TrafficCounts Counts { get; private set; }
    public string? Tooltip { get; private set; }
    /// <summary>
    /// Host-supplied amount held of a resource, used only to warn when jump fuel falls short. When
    /// it is null, the warning is skipped.
    /// </summary>
    public Func<ResourceType, long>? Cargo { get; set; }
    /// <summary>
    /// Number of ships whose plan puts them at a station collar at the current whole tick.
    /// </summary>
    public int Visiting { get; private set; }
    /// <summary>
    /// Hull size of the own ship, or Light when the source does not list it. StationOrder compares
    /// it with HullSizes.MaxAtCollar.
    /// </summary>
    public HullSize OwnSize =>
        Source?.Ships.TryGetValue(MyPlayerId, out var mine) == true ? mine.Plan.Size : HullSize.Light;

    // A harness can set these to arrange the affordance it is measuring. They take
    // precedence over the live mouse and keyboard state.
    public Vector2? MouseOverride { get; set; }
    /// <summary>
    /// GhostOverride places the move ghost at a fixed point instead of following a held right
    /// button.
    /// </summary>
    public Vector2? GhostOverride { get; set; }
    public bool? CtrlOverride { get; set; }

    /// <summary>
    /// CtrlOverride, when set, replaces the real Ctrl key state in hover tooltips.
    /// </summary>
    public bool CtrlHeld => CtrlOverride ?? Godot.Input.IsKeyPressed(Key.Ctrl);

    /// <summary>
    /// Read once when the class is loaded. Under the compatibility renderer, gate glows use lower
    /// emission energies.
    /// </summary>
    static readonly bool Compatibility = RenderingServer.GetCurrentRenderingMethod() == "gl_compatibility";
    /// <summary>
    /// The gate state and flash last written to each gate's material, keyed by body index.
    /// UpdateGates rewrites a material only when either one changes.
    /// </summary>
    readonly Dictionary<int, GateState> _gateShown = [];
    readonly Dictionary<int, float> _gateFlashShown = [];

    public override void _Ready()
    {
        // Layout comes first, because every step below reads bodies, the station and cameras from
        // it.
        Layout = SpaceLayout.Of(System);

        // The star's centre, or the origin when there is none. Dividing simulation positions by
        // 1000 gives Godot units: OrderAt reports target.X / 1000 as kilometres, so simulation
        // units are metres and one Godot unit is a kilometre.
        var star = Layout.Bodies.FirstOrDefault(b => b.Body.Kind == BodyKind.Star);
        var centre = star is null ? Vector3.Zero : Conv.ToGd(star.Centre) / 1000f;
        var look = SpaceLooks.StarOf(star?.Body);
        // The far plane of 5000 units is 5000 km. The near plane is recomputed from camera
        // distance in every ApplyCamera.
        _camera = new Camera3D { Current = true, Far = 5000f, Near = 0.1f,
            Environment = SpaceLooks.Environment(System) };

        AddChild(_camera);
        // A single point light at the star, tinted and scaled by the star's look.
        AddChild(new OmniLight3D
        {
            Position = centre,
            OmniRange = 2000f,
            OmniAttenuation = 0.2f,
            LightEnergy = look.LightEnergy,
            LightColor = look.Light,
        });
        // Created only for systems where AsteroidBelt.Create returns a node.
        _asteroidBelt = AsteroidBelt.Create(System);
        if (_asteroidBelt is not null)
        {
            AddChild(_asteroidBelt);
        }

        // Sketches for every planet this system has, so each flat orb starts in its world's palette.
        PlanetGlobe.PrepareSketches(System.PlanetIds.Select(Worlds.ById).OfType<PlanetDefinition>());

        // One sphere per body at its true size.
        foreach (var space in Layout.Bodies)
        {
            var body = space.Body;
            // Navigation anchors get no mesh at all. Stations get the separate station rig built
            // further down.
            if (body.Kind is BodyKind.NavigationAnchor or BodyKind.Station)
            {
                continue;
            }

            // For example, a centre at 150000 m along X becomes x = 150, and a 6000 m radius
            // becomes a unit sphere scaled by 6.
            var pos = Conv.ToGd(space.Centre) / 1000f;
            var radius = (float)(space.Radius / 1000.0);
            // Only a landable planet with a world behind it gets a realised globe.
            var world = body.Kind == BodyKind.Planet && body.Landable && body.PlanetId is not null
                ? Worlds.ById(body.PlanetId) : null;
            var mesh = new MeshInstance3D { Name = body.Id, Position = pos };
            // Stars, gas giants and gates have their own looks. Every other kind, including
            // non-landable planets, takes the default branch with a flat sphere.
            switch (body.Kind)
            {
                case BodyKind.Star:
                    // A shaded sphere with an always-facing halo quad around it.
                    mesh.Mesh = SpaceLooks.Sphere;
                    mesh.Scale = Vector3.One * radius;
                    mesh.MaterialOverride = SpaceLooks.StarMaterial(body);
                    // Collected so _Process can drive its "cycle" parameter.
                    _animated.Add((ShaderMaterial)mesh.MaterialOverride);
                    // The halo quad is a child, so it inherits the star's radius scale. The extra
                    // 2.6 sizes it relative to the sphere.
                    mesh.AddChild(new MeshInstance3D
                    {
                        Mesh = SpaceLooks.HaloQuad,
                        MaterialOverride = SpaceLooks.HaloMaterial(body),
                        Scale = Vector3.One * 2.6f,
                    });
                    break;
                case BodyKind.GasGiant:
                    // Lit from the station's side, or from the star where there is no station.
                    mesh.Mesh = SpaceLooks.Sphere;
                    mesh.Scale = Vector3.One * radius;
                    // The light direction is the vector from the giant to the station when there
                    // is one, and to the star otherwise.
                    mesh.MaterialOverride = SpaceLooks.GiantMaterial(body,
                        (Layout.Station is null ? centre : Conv.ToGd(Layout.Station.Centre) / 1000f) - pos);
                    _animated.Add((ShaderMaterial)mesh.MaterialOverride);
                    // Its air shell is placed relative to the star's centre.
                    mesh.AddChild(SpaceLooks.AirShell(SpaceLooks.GiantAir(body), centre));
                    break;
                case BodyKind.Gate:
                    // The basis puts Up on X, the gate axis on Y and their cross product on Z. The
                    // torus's symmetry axis, its local Y, therefore lies along the gate axis, so
                    // the ring faces along it.
                    var direction = Conv.ToGd(Layout.GateOf(body.Id).Axis).Normalized();
                    // Gates are not scaled by their radius: the ring always has an outer radius of
                    // 3 units (3 km).
                    mesh.Basis = new Basis(Vector3.Up, direction, Vector3.Up.Cross(direction));
                    // The StandardMaterial3D set below is cast back and given emission in
                    // UpdateGates, so it must stay a StandardMaterial3D.
                    mesh.Mesh = new TorusMesh { InnerRadius = 2.2f, OuterRadius = 3f, Rings = 64, RingSegments = 16 };
                    mesh.MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.5f, 0.4f, 0.9f, 1f),
                        Roughness = 0.8f,
                    };
                    break;
                default:
                    // Bodies without a world use a fixed blue sketch at scale 1.
                    var sketch = world is not null ? PlanetGlobe.SketchOf(world)
                        : new PlanetGlobe.Sketch(new Color(0.25f, 0.45f, 0.75f, 1f), 1f);
                    mesh.Mesh = SpaceLooks.Sphere;
                    mesh.Scale = Vector3.One * radius;

                    // Flat until its globe arrives, in the world's own palette so it never
                    // flips colour when the heightmap lands.
                    mesh.MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = sketch.Flat,
                        Roughness = 0.92f,
                    };
                    // The air shell, for planets whose world has an atmosphere.
                    if (world is not null && SpaceLooks.AirOf(world) is { } planetAir)
                    {
                        mesh.AddChild(SpaceLooks.AirShell(planetAir, centre, sketch.HighGround));
                    }

                    break;
            }

            AddChild(mesh);
            // PickRadius starts at the layout's value. ShowGlobe widens it once the real globe
            // arrives.
            _bodies.Add(new SystemView.Drawn { Space = space, Pos = pos, Mesh = mesh,
                PickRadius = space.PickRadius, World = world });
            // The globe is only requested here. _Process polls ShowGlobe each frame until it is
            // shown or has failed.
            if (DrawGlobes && world is not null)
            {
                PlanetGlobe.Request(world, GlobeDetail);
            }
        }

        // When the layout has no station, _station stays null and the cues receive null.
        if (Layout.Station is { } stData)
        {
            _station = PlaceholderStation ? StationModels.Placeholder(stData) : StationModels.Station(stData);
            AddChild(_station.Root);
        }
        // Cues and ships are children of this node, so they are drawn in the same 3D space as the
        // bodies.
        _cues = new SpaceCues { Name = "Cues", Layout = Layout, Station = _station, Camera = _camera };
        AddChild(_cues);
        // GroundRadius is passed as a method, so the ship drawer can ask the height of a realised
        // globe in a direction.
        _ships = new SpaceShipsView { Name = "Ships", Layout = Layout, Camera = _camera,
            MyPlayerId = MyPlayerId, GroundRadius = GroundRadius };
        AddChild(_ships);
        // This subscription is undone in ReplaceSource, Freeze and _ExitTree, so each source ever
        // used is unsubscribed once.
        Source.Removed += _ships.Removed;

        // Labels and the hover card sit on a 2D canvas layer over the 3D view.
        var labelLayer = new CanvasLayer { Name = "Labels", Layer = 0 };
        AddChild(labelLayer);
        _labels = new SpaceLabels { Camera = _camera, Layout = Layout };
        // Entries are filled before the labels node joins the tree.
        AddLabels();
        labelLayer.AddChild(_labels);

        _planetCard = new PlanetHoverCard { Name = "PlanetHoverCard" };
        labelLayer.AddChild(_planetCard);
        // Hover cards exist only for bodies where PlanetOverview.Create returns an overview. They
        // are keyed by body index.
        foreach (var space in Layout.Bodies)
        {
            var overview = PlanetOverview.Create(System, space.Body);
            if (overview is not null)
            {
                _planetOverviews[space.Index] = overview;
            }
        }
        // OpenCamera poses the view, then ApplyCamera(0) moves the Camera3D, so the first drawn
        // frame is already framed.
        _view = new SpaceViewCamera(Layout);
        // Seeding the clock at the source's tick with zero delta gives OpenCamera a valid DrawTick
        // when it reads the ship's position.
        _drawClock.Update(Source.TickNow, 0);
        OpenCamera();
        ApplyCamera(0);
    }

    void AddLabels()
    {
        // The planet nearest the station gets the more prominent label.
        var targetAxis = Layout.Planets
            .OrderBy(p => (p.Centre - (Layout.Station?.Centre ?? Vec3d.Zero)).Length).FirstOrDefault();
        foreach (var space in Layout.Bodies)
        {
            var body = space.Body;
            if (body.Kind == BodyKind.NavigationAnchor)
            {
                continue;
            }

            var position = Conv.ToGd(space.Centre) / 1000f;
            var gd = (float)(space.Radius / 1000.0);
            // Priorities are station 0, star 1, the planet nearest the station 2, gates 3, other
            // planets 4 and gas giants 5. Planets use AllowanceRadius for their label sphere and
            // anchor, not the body radius.
            var entry = body.Kind switch
            {
                BodyKind.Station => new SpaceLabels.Entry
                {
                    Text = body.Name,
                    Colour = new Color(1f, 0.9f, 0.62f),
                    Priority = 0,
                    Shape = SpaceLabels.Shape.Station,
                    Centre = position,
                    Anchor = Conv.ToGd(Layout.LabelAnchor) / 1000f,
                },
                BodyKind.Star => new SpaceLabels.Entry
                {
                    Text = body.Name,
                    Colour = new Color(1f, 0.95f, 0.85f),
                    Priority = 1,
                    Shape = SpaceLabels.Shape.Sphere,
                    Centre = position,
                    Radius = gd,
                    Anchor = position + new Vector3(0, gd + 2.5f, 0),
                },
                BodyKind.Gate => new SpaceLabels.Entry
                {
                    Text = body.Name,
                    Colour = Colors.White,
                    Priority = 3,
                    Shape = SpaceLabels.Shape.Sphere,
                    Centre = position,
                    Radius = gd,
                    Anchor = position + new Vector3(0, gd + 2.5f, 0),
                    LiveColour = () =>
                    {
                        // Evaluated whenever the label asks for its colour, so the tint follows
                        // the gate's current state. Open or awake gates read as lit.
                        var state = GateStateOf?.Invoke(body);
                        return state is GateState.Open or GateState.Awake
                            ? new Color(0.7f, 0.8f, 1f)
                            : new Color(0.62f, 0.62f, 0.66f);
                    },
                },
                BodyKind.GasGiant => new SpaceLabels.Entry
                {
                    Text = body.Name,
                    Colour = new Color(0.9f, 0.9f, 0.9f),
                    Priority = 5,
                    Shape = SpaceLabels.Shape.Sphere,
                    Centre = position,
                    Radius = gd,
                    Anchor = position + new Vector3(0, gd + 2.5f, 0),
                    Fades = true,
                },
                _ => new SpaceLabels.Entry
                {
                    Text = body.Name,
                    Colour = body.Landable ? new Color(0.8f, 1f, 0.8f) : new Color(0.9f, 0.9f, 0.9f),
                    Priority = targetAxis is not null && targetAxis.Index == space.Index ? 2 : 4,
                    Shape = SpaceLabels.Shape.Sphere,
                    Centre = position,
                    Radius = (float)(space.AllowanceRadius / 1000.0),
                    Anchor = position + new Vector3(0, (float)(space.AllowanceRadius / 1000.0) + 2.5f, 0),
                    Fades = true,
                },
            };
            // Occlusion always uses the real radius gd, even for planets whose label sphere uses
            // AllowanceRadius.
            if (body.Kind is BodyKind.Star or BodyKind.Planet or BodyKind.GasGiant)
            {
                entry.Occludes = gd;   // the sphere the lane line would otherwise run through
            }

            _labels.Entries.Add(entry);
        }
    }
    /// <summary>
    /// The start camera is always set. Without the automatic camera nothing more happens. A docked
    /// entry waits for the ship's plan. A space entry looks at the host's focus or the ship, and a
    /// wide 14 km view is used when neither is known.
    /// </summary>
    void OpenCamera()
    {
        // The start camera is set first, so a view without an automatic camera, or a docked entry
        // without a ship, still opens there.
        _view.Set(Layout.StartCamera);
        if (!AutomaticFlightCamera)
        {
            return;
        }

        // A docked entry with no ship yet keeps the start camera. OpenAtCollar is then tried again
        // from FollowOwnShip each frame.
        if (Entry == SpacePlaceKind.Docked)
        {
            if (Source.Ships.TryGetValue(MyPlayerId, out var mine))
            {
                OpenAtCollar(mine.Plan, true);
            }

            return;
        }

        // Arriving in space opens on the point the host named, or on the ship itself.
        var focus = EntryFocus ?? ShipPosition(MyPlayerId);
        if (focus is { } at)
        {
            _view.Set(SpaceLayout.FollowCamera(at, Layout.StartCamera.Yaw));
        }
        else
        {
            // Nothing to look at: a wide view of the system.
            _view.Distance = 14000;
            _view.Pitch = 0.35;
        }

        // These two entries always follow the own ship. Other space entries follow only when there
        // was nothing to focus on, and they pass true as the second argument.
        if (Entry is SpacePlaceKind.SpaceAtDestination or SpacePlaceKind.SpacePlaceSync)
        {
            _view.Follow(MyPlayerId, false);
        }
        else if (focus is null)
        {
            _view.Follow(MyPlayerId, true);
        }
    }

    /// <summary>
    /// Set by Focus, Pose and CameraPreset. Once set, the collar opening view is never applied.
    /// </summary>
    bool _scripted;
    /// <summary>
    /// Makes OpenAtCollar act at most once in the life of this view.
    /// </summary>
    bool _firstPlanSeen;

    /// <summary>
    /// On the first plan seen after a docked entry, points the camera at the
    /// collar the ship is berthed at, unless a script or the player has already moved it.
    /// </summary>
    void OpenAtCollar(FlightPlan plan, bool opening)
    {
        // The flag is set before the skip checks, so a view that skips the collar view the first
        // time never tries again. From _Ready the pose is set at once; from FollowOwnShip it eases
        // over one second.
        if (_firstPlanSeen)
        {
            return;
        }

        _firstPlanSeen = true;
        // The collar view is skipped when the view did not open docked, when a script
        // has posed the camera, or when the player has already taken it.
        if (!AutomaticFlightCamera || Entry != SpacePlaceKind.Docked || _scripted || _view.Taken != 0)
        {
            return;
        }

        // A negative collar means the plan does not place the ship at a collar at the current
        // whole tick.
        var collar = SpaceTraffic.CollarOf(plan, (long)Math.Floor(Source.TickNow));
        if (collar < 0)
        {
            return;
        }

        // The dock camera is looked up from the layout for that collar's dock point.
        var dock = Layout.DockCamera(DockPoint.Collar(collar));
        if (opening)
        {
            _view.Set(dock);
        }
        else
        {
            _view.EaseTo(dock, 1.0);
        }
    }

    /// <summary>
    /// Returns 1 until the globe is shown, and otherwise the globe's radius in the given direction
    /// at GlobeDetail.
    /// </summary>
    double GroundRadius(SpaceBody body, Vec3d direction)
    {
        var globe = _bodies.FirstOrDefault(x => x.Space.Index == body.Index);
        // The MaterialOverride test tells a shown globe apart from a failed one. Both have
        // GlobeDone set, but only ShowGlobe clears the material.
        return globe?.World is not null && globe.GlobeDone && globe.Mesh.MaterialOverride is null
            ? PlanetGlobe.GroundRadiusAt(globe.World, direction, GlobeDetail)
            : 1d;
    }

    void ShowGlobe(SystemView.Drawn d)
    {
        // A null globe means it is not ready yet, or it has failed.
        var globe = PlanetGlobe.Get(d.World, GlobeDetail);
        if (globe is null)
        {
            // A failure marks the body done, so polling stops and Settled can become true. The
            // flat sphere stays in place.
            d.GlobeDone = PlanetGlobe.Failed(d.World, GlobeDetail);
            return;
        }

        // Clearing the override lets the globe mesh's own material show. GroundRadius relies on
        // this as its sign that a globe was realised.
        d.Mesh.Mesh = globe.Mesh;
        d.Mesh.MaterialOverride = null;
        if (globe.HasSea)
        {
            d.Mesh.AddChild(new MeshInstance3D { Mesh = SpaceLooks.SeaShell, MaterialOverride = SpaceLooks.Sea });
        }

        // The pick covers the globe's highest ground with a margin.
        d.PickRadius = d.Space.Radius * globe.TopRadius * 1.1832159566199232;
        d.GlobeDone = true;
    }

    /// <summary>
    /// Losing focus makes Live false, abandons any gesture and hides the hover card. Focus in only
    /// restores the flag.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationWMWindowFocusOut)
        {
            _windowFocused = false;
            CancelDrag();
            _planetCard?.HidePlanet();
        }
        else if (what == NotificationWMWindowFocusIn)
        {
            _windowFocused = true;
        }
    }

    public override void _Input(InputEvent e)
    {
        // A left release the interface swallows still has to end the selection box; it is
        // dropped a frame later unless the unhandled handler already finished that gesture.
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } && _leftDown is not null)
        {
            // The gesture number is captured so that a new left press before the deferred call
            // runs is not cancelled. A release that _UnhandledInput already handled leaves
            // _leftDown null, so the deferred call does nothing.
            var gesture = _leftGesture;
            Callable.From(() =>
            {
                if (_leftGesture == gesture && _leftDown is not null)
                {
                    CancelLeftSelection();
                }
            }).CallDeferred();
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Nothing in the scene reacts while not live, and events pass on unhandled.
        if (!Live)
        {
            return;
        }

        if (e is InputEventMouseButton button)
        {
            switch (button.ButtonIndex)
            {
                // Each wheel notch scales the distance by 0.9 in or 1/0.9 out. Two notches in give
                // 0.81 of the distance.
                case MouseButton.WheelUp when button.Pressed:
                    _view.Zoom(0.9);
                    break;
                case MouseButton.WheelDown when button.Pressed:
                    _view.Zoom(1 / 0.9);
                    break;
                case MouseButton.Right:
                    // A Shift press fixes the whole right drag as an orbit. Ctrl on a right click
                    // asks for a park at the station.
                    if (button.Pressed)
                    {
                        _rightDown = button.Position;
                        _rightDragging = false;
                        _orbiting = button.ShiftPressed;
                    }
                    else
                    {
                        // The release counts as a click only if the pointer never passed
                        // ClickPixels during the hold and ends within it.
                        if (_rightDown is { } down && !_rightDragging && down.DistanceTo(button.Position) <= ClickPixels)
                        {
                            RightClick(button.Position, button.CtrlPressed);
                        }

                        _rightDown = null;
                    }

                    break;
                case MouseButton.Middle:
                    _middle = button.Pressed;
                    break;
                case MouseButton.Left:
                    // A left press or release over a GUI control abandons any pending box. The
                    // event is still marked handled below.
                    if (GetViewport().GuiGetHoveredControl() is not null)
                    {
                        CancelLeftSelection();
                    }
                    else if (button.Pressed && MoveArmed && OrdersEnabled)
                    {
                        CancelLeftSelection();
                        if (OrderAt(button.Position, false) is { } order)
                        {
                            SetShipSelection(true, false);
                            Ordered?.Invoke(order.Order, order.Words);
                        }
                    }
                    else if (button.Pressed)
                    {
                        CancelLeftSelection();
                        // A double press inspects with twice set, which can ask for a planet's
                        // surface view. It does not start a box.
                        if (button.DoubleClick)
                        {
                            InspectAt(button.Position, true);
                        }
                        else
                        {
                            // A single press only records the start. The release decides between a
                            // click and a box.
                            _leftDown = button.Position;
                            _leftAdd = button.ShiftPressed;
                            _leftGesture++;
                        }
                    }
                    else if (_leftDown is { } start)
                    {
                        // Dragging past ClickPixels at any point, or releasing beyond it, makes a
                        // box selection. Otherwise the release inspects whatever is under the
                        // pointer.
                        if (_leftDragging || start.DistanceTo(button.Position) > ClickPixels)
                        {
                            SelectOwnShipInBox(new Rect2(start, button.Position - start).Abs(), _leftAdd || button.ShiftPressed);
                        }
                        else
                        {
                            InspectAt(button.Position, false);
                        }

                        CancelLeftSelection();
                    }

                    break;
                default:
                    return;
            }
        }
        else if (e is InputEventMouseMotion motion)
        {
            // The selection box is shown only once the pointer has moved past ClickPixels from the
            // press.
            if (_leftDown is { } start)
            {
                if (start.DistanceTo(motion.Position) > ClickPixels)
                {
                    _leftDragging = true;
                }

                if (_leftDragging)
                {
                    _labels.SelectionBox = new Rect2(start, motion.Position - start).Abs();
                }
            }

            // Each pixel of motion orbits 0.005 radians, so 100 pixels sideways turn the view by
            // 0.5 radians.
            if (_middle)
            {
                _view.Orbit(-motion.Relative.X * 0.005, motion.Relative.Y * 0.005);
            }
            else if (_rightDown is { } down)
            {
                if (!_rightDragging && down.DistanceTo(motion.Position) > ClickPixels)
                {
                    _rightDragging = true;
                }

                if (_rightDragging)
                {
                    // Shift held now, or at the press, orbits. Otherwise the drag pans by the
                    // plane distance between the previous and current pointer positions.
                    if (_orbiting || motion.ShiftPressed)
                    {
                        _view.Orbit(-motion.Relative.X * 0.005, motion.Relative.Y * 0.005);
                    }
                    else
                    {
                        DragPan(motion.Position - motion.Relative, motion.Position);
                    }
                }
            }
        }
        else if (e is InputEventKey { Pressed: true } key)
        {
            // Key repeats are ignored, so holding G, H, U, F or Escape acts once per press.
            if (key.Echo)
            {
                return;
            }

            switch (key.Keycode)
            {
                // Space eases over 0.6 s to centre the own ship, keeping the current distance,
                // pitch and yaw. Take marks that the player has moved the camera, which stops the
                // automatic flight moves for the current plan.
                case Key.Space:
                    if (OwnShipSelected)
                    {
                        _view.Take();
                        if (ShipPosition(MyPlayerId) is { } at)
                        {
                            _view.EaseTo(new CameraPose(SpaceLayout.CameraTarget(at, _view.Distance, _view.Pitch),
                                _view.Distance, _view.Pitch, _view.Yaw), 0.6);
                        }
                    }

                    break;
                case Key.F:
                    if (OwnShipSelected)
                    {
                        _view.Take();
                        // F toggles between following the own ship and following nothing.
                        _view.Follow(_view.Following is null ? MyPlayerId : null, false);
                    }

                    break;
                case Key.Home:
                    _view.Take();
                    _view.EaseTo(Layout.StartCamera, 1.0);
                    break;
                case Key.G:
                    GridVisible = !GridVisible;
                    break;
                case Key.H:
                    // When the order is not allowed, the key is left unhandled so other nodes can
                    // use it.
                    if (!OrdersEnabled || !OwnShipSelected)
                    {
                        return;
                    }

                    Ordered?.Invoke(ShipOrder.Hold, "holding");
                    break;
                case Key.U:
                    if (!OrdersEnabled || !OwnShipSelected || !Layout.HasStation)
                    {
                        return;
                    }

                    Ordered?.Invoke(ShipOrder.Undock, "undocking");
                    break;
                case Key.Escape:
                    // Escape first disarms a move, then clears the selection, then closes an open
                    // inspection panel. With none of these, the key passes on unhandled.
                    if (MoveArmed)
                    {
                        SetShipSelection(OwnShipSelected, false);
                    }
                    else if (OwnShipSelected)
                    {
                        ClearSelection();
                        Inspected?.Invoke(SpacePick.None);
                    }
                    else
                    {
                        if (!InspectionOpen())
                        {
                            return;
                        }

                        SelectionSound(SpacePick.None);
                        Inspected?.Invoke(SpacePick.None);
                    }

                    break;
                default:
                    return;
            }
        }
        else
        {
            return;
        }

        GetViewport().SetInputAsHandled();
    }

    public void CancelDrag()
    {
        // Abandons the left, right and middle gestures together, and removes the box from the
        // screen.
        CancelLeftSelection();
        _rightDown = null;
        _rightDragging = false;
        _middle = false;
    }

    void CancelLeftSelection()
    {
        _leftDown = null;
        _leftDragging = false;
        if (_labels is not null)
        {
            _labels.SelectionBox = null;
        }
    }

    void InspectAt(Vector2 position, bool twice)
    {
        // Ships under the pointer take priority over bodies.
        var pick = LeftPick(position);
        // The own ship becomes selected only when it is the pick and orders are on. Any other
        // pick, including empty space, deselects it.
        SetShipSelection(OrdersEnabled && pick.Kind == SpacePickKind.Ship && pick.Ship == MyPlayerId, false);
        SelectionSound(pick);
        Inspected?.Invoke(pick);
        // A surface view is requested only on a double press of a landable planet that has a
        // planet id.
        if (twice && pick.Kind == SpacePickKind.Body &&
            Layout.Bodies[pick.Body].Body is { Landable: true, PlanetId: { } planetId })
        {
            SurfaceViewRequested?.Invoke(planetId);
        }
    }

    void SelectOwnShipInBox(Rect2 box, bool add)
    {
        // With orders off, a box does nothing, not even an inspection.
        if (!OrdersEnabled)
        {
            return;
        }

        var inside = OwnShipInside(box);
        // With add, a ship that is already selected stays selected when it falls outside the box.
        // Without add, the box alone decides.
        SetShipSelection(inside || add && OwnShipSelected, false);
        var pick = OwnShipSelected ? new SpacePick(SpacePickKind.Ship, -1, MyPlayerId, null, -1) : SpacePick.None;
        SelectionSound(pick);
        Inspected?.Invoke(pick);
    }

    bool OwnShipInside(Rect2 box)
    {
        // The ship must be both drawn and listed by the source.
        if (!_ships.Drawn.TryGetValue(MyPlayerId, out var drawn) || !Source.Ships.ContainsKey(MyPlayerId))
        {
            return false;
        }

        var point = Conv.ToGd(drawn.Position) / 1000f;
        // Points behind the camera would unproject to misleading screen positions, so they count
        // as outside.
        if (_camera.IsPositionBehind(point))
        {
            return false;
        }

        var screen = _camera.UnprojectPosition(point);
        if (!GetViewport().GetVisibleRect().HasPoint(screen) || !box.HasPoint(screen))
        {
            return false;
        }

        // Hidden behind a body or the station does not count.
        var eye = Conv.ToSim(_camera.GlobalPosition) * 1000.0;
        var toShip = drawn.Position - eye;
        var distance = toShip.Length;
        if (distance <= 0)
        {
            return false;
        }

        var direction = toShip / distance;
        foreach (var space in Layout.Bodies)
        {
            // Only stars, planets, gas giants and the station volume hide the ship. Gates do not.
            // The station is tested with margin 0 here, against 200 in PickBody.
            double? hit = space.Body.Kind == BodyKind.Station
                ? Layout.StationPickHit(eye, direction, 0)?.T
                : space.Body.Kind is BodyKind.Star or BodyKind.Planet or BodyKind.GasGiant
                    ? SphereHit(eye, direction, space.Centre, space.Radius)
                    : null;
            if (hit is { } t && t < distance)
            {
                return false;
            }
        }

        return true;
    }

    void DragPan(Vector2 from, Vector2 to)
    {
        // If either pointer position misses the plane, for example above the horizon, the drag
        // does not pan at all.
        if (PlanePoint(from) is not { } a || PlanePoint(to) is not { } b)
        {
            return;
        }

        // The offset is the old plane point minus the new one.
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        var length = Math.Sqrt(dx * dx + dz * dz);
        // Each motion event pans at most half the camera distance. At a distance of 10000 m, a raw
        // 8000 m step is scaled down to 5000 m in the same direction.
        var limit = _view.Distance * 0.5;
        if (length > limit)
        {
            dx *= limit / length;
            dz *= limit / length;
        }

        _view.Pan(dx, dz);
    }

    void KeysHeld(double delta)
    {
        // Keys are ignored while a LineEdit has focus, so typing does not fly the camera.
        if (!Live || GetViewport().GuiGetFocusOwner() is LineEdit)
        {
            return;
        }

        double forward = 0;
        double right = 0;
        if (Godot.Input.IsKeyPressed(Key.W) || Godot.Input.IsKeyPressed(Key.Up))
        {
            forward++;
        }

        if (Godot.Input.IsKeyPressed(Key.S) || Godot.Input.IsKeyPressed(Key.Down))
        {
            forward--;
        }

        if (Godot.Input.IsKeyPressed(Key.D) || Godot.Input.IsKeyPressed(Key.Right))
        {
            right++;
        }

        if (Godot.Input.IsKeyPressed(Key.A) || Godot.Input.IsKeyPressed(Key.Left))
        {
            right--;
        }

        if (forward != 0 || right != 0)
        {
            // The speed is 1.2 camera distances per second. At 10 km out that is 12 km/s. The pan
            // is rotated by yaw, so at yaw 0, forward alone pans by (0, -step).
            var step = 1.2 * delta * _view.Distance;
            var sin = Math.Sin(_view.Yaw);
            var cos = Math.Cos(_view.Yaw);
            _view.Pan((-sin * forward + cos * right) * step, (-cos * forward - sin * right) * step);
        }

        // Q and E orbit at 1.5 radians per second for as long as they are held.
        if (Godot.Input.IsKeyPressed(Key.Q))
        {
            _view.Orbit(1.5 * delta, 0);
        }

        if (Godot.Input.IsKeyPressed(Key.E))
        {
            _view.Orbit(-1.5 * delta, 0);
        }
    }

    (Vec3d Origin, Vec3d Direction) Ray(Vector2 screen) =>
        (Conv.ToSim(_camera.ProjectRayOrigin(screen)) * 1000.0, Conv.ToSim(_camera.ProjectRayNormal(screen)).Normalized());

    /// <summary>Where the ray under a screen point meets the system's plane, if it meets it in front of the camera.</summary>
    public Vec3d? PlanePoint(Vector2 screen)
    {
        var (origin, direction) = Ray(screen);
        // Ray gives a metre origin and a unit direction. Only downward rays can meet the y = 0
        // plane from above, and the negated test also rejects NaN.
        if (!(direction.Y < -1e-9))
        {
            return null;
        }

        // For example, an origin at y = 5000 with direction y = -0.5 gives t = 10000. A negative t
        // means the plane is behind the camera.
        var t = -origin.Y / direction.Y;
        return t > 0 ? origin + direction * t : null;
    }

    public SpacePick PickBody(Vector2 screen)
    {
        var (origin, direction) = Ray(screen);
        var nearest = double.PositiveInfinity;
        // The nearest hit over all bodies wins. Index -1 means nothing was hit.
        var index = -1;
        var arm = -1;
        foreach (var space in Layout.Bodies)
        {
            if (space.Body.Kind == BodyKind.NavigationAnchor)
            {
                continue;
            }

            double? hit;
            var hitArm = -1;
            // The station is tested as a volume with a 200 m margin. Only an arm hit reports an
            // arm index.
            if (space.PickIsVolume)
            {
                var station = Layout.StationPickHit(origin, direction, 200);
                hit = station?.T;
                if (station is { Part: StationPart.Arm } part)
                {
                    hitArm = part.Index;
                }
            }
            else
            {
                // The radius from _bodies reflects a realised globe's widened pick radius. The
                // layout's radius is used for bodies that were not meshed.
                var radius = _bodies.FirstOrDefault(x => x.Space.Index == space.Index)?.PickRadius ?? space.PickRadius;
                hit = SphereHit(origin, direction, space.Centre, radius);
            }

            if (hit is { } t && t < nearest)
            {
                nearest = t;
                index = space.Index;
                arm = hitArm;
            }
        }

        // The plane point is attached even when a body was hit, so callers can fall back to a move
        // order.
        return new SpacePick(index >= 0 ? SpacePickKind.Body : SpacePickKind.None, index, 0, PlanePoint(screen), arm);
    }

    static double? SphereHit(Vec3d origin, Vec3d direction, Vec3d centre, double radius)
    {
        // A zero, negative or NaN radius never hits.
        if (!(radius > 0))
        {
            return null;
        }

        // This solves |o + t·d − c|² = r² for a unit d. For example, o = (0,0,−10), d = (0,0,1), c
        // = 0, r = 2 gives b = −10 and a discriminant of 4, so t = 10 − 2 = 8.
        var offset = origin - centre;
        var b = offset.Dot(direction);
        var discriminant = b * b - (offset.Dot(offset) - radius * radius);
        if (discriminant < 0)
        {
            return null;
        }

        // Only the nearer root is used. A ray starting inside the sphere, or a sphere behind the
        // origin, gives t ≤ 0 and so no hit.
        var t = -b - Math.Sqrt(discriminant);
        return t > 0 ? t : null;
    }

    public SpacePick LeftPick(Vector2 screen)
    {
        var ship = ShipAt(screen);
        // A ship id of 0 means no ship, so bodies are picked only where no ship is within
        // ShipPickPixels.
        return ship != 0 ? new SpacePick(SpacePickKind.Ship, -1, ship, PlanePoint(screen), -1) : PickBody(screen);
    }

    /// <summary>The id of the drawn ship nearest a screen point within the pick distance, or 0.</summary>
    public int ShipAt(Vector2 screen)
    {
        var found = 0;
        // Ties use <=, so among equally close ships the last one enumerated wins.
        var best = ShipPickPixels;
        foreach (var (id, ship) in _ships.Drawn)
        {
            var point = Conv.ToGd(ship.Position) / 1000f;
            if (_camera.IsPositionBehind(point))
            {
                continue;
            }

            var distance = _camera.UnprojectPosition(point).DistanceTo(screen);
            if (distance <= best)
            {
                best = distance;
                found = id;
            }
        }

        return found;
    }

    public (ShipOrder Order, string Words, bool Clamped)? OrderAt(Vector2 screen, bool park = false)
    {
        // Orders need both orders on and the own ship selected. Hover tooltips and right clicks
        // rely on this.
        if (!OrdersEnabled || !OwnShipSelected)
        {
            return null;
        }

        var pick = PickBody(screen);
        if (pick.Kind == SpacePickKind.Body && OrderFor(pick.Body, pick.Arm, park) is { } order)
        {
            return (order.Order, order.Words, false);
        }

        // TryTarget can refuse a plane point, or move it and report clamped. A refused point gives
        // no order.
        if (pick.Plane is not { } plane || !Layout.TryTarget(plane.X, plane.Z, out var target, out var clamped))
        {
            return null;
        }

        // The description is in kilometres with one decimal, so x = 12345 m reads as 12.3.
        return (ShipOrder.MoveTo(target.X, target.Z), $"flying to {target.X / 1000:0.0}, {target.Z / 1000:0.0} km", clamped);
    }

    public (ShipOrder Order, string Words)? OrderFor(int body, int arm = -1, bool park = false)
    {
        // A landable planet gives Land, the station gives a station order, and an open gate to a
        // known system gives Jump. Everything else, such as stars, barren planets or closed gates,
        // gives null.
        var def = Layout.Bodies[body].Body;
        if (def.Kind == BodyKind.Planet && def.Landable)
        {
            return (ShipOrder.Land(body), "flying to " + def.Name);
        }

        if (def.Kind == BodyKind.Station)
        {
            return StationOrder(arm, park);
        }

        // A gate counts as open only when GateStateOf says so. A null callback leaves every gate
        // closed to orders.
        if (def.Kind == BodyKind.Gate && def.GateTo is not null && GateStateOf?.Invoke(def) == GateState.Open &&
            StarSystems.ById(def.GateTo) is { } next)
        {
            return (ShipOrder.Jump(body), "jumping to " + next.Name);
        }

        return null;
    }

    public (ShipOrder Order, string Words) StationOrder(int arm, bool park)
    {
        // Only reachable from a station body through OrderFor when the layout has a station.
        // Callers outside that path must check HasStation.
        if (!Layout.HasStation)
        {
            throw new InvalidOperationException("This system has no station destination.");
        }

        var name = Layout.System.StationName;
        // Hulls too large for a collar, and Ctrl-clicks, always park. A specific collar is only
        // chosen when the own ship is not selected and the arm index is 0 to 2. Otherwise the
        // order is a plain dock.
        var order = park || OwnSize > HullSizes.MaxAtCollar ? ShipOrder.Park
            : !OwnShipSelected && arm >= 0 && arm < 3 ? ShipOrder.DockAt(arm)
            : ShipOrder.Dock;
        // Example: with park false, a hull that fits a collar, no ship selected and arm 1, the
        // order is DockAt(1) and reads "docking at <station>, collar 1".
        var words = order.Kind switch
        {
            OrderKind.Park => "parking in " + name + "'s hangars",
            OrderKind.DockAt => $"docking at {name}, collar {arm}",
            _ => "docking at " + name,
        };
        // When the ship is already at the station, the already-docked wording replaces the plain
        // one.
        return (order, DockedWords(order, name) ?? words);
    }

    /// <summary>What a station order means for a ship already docked, berthed or parked there, or null.</summary>
    string? DockedWords(ShipOrder order, string name)
    {
        // Only the own ship's plan matters. With no source or no own ship there is nothing to
        // report.
        if (Source?.Ships is not { } ships || !ships.TryGetValue(MyPlayerId, out var mine))
        {
            return null;
        }

        var tick = (long)Math.Floor(DrawTick);
        var plan = mine.Plan;
        var state = SpaceTraffic.StateOf(plan, tick);
        // The feeder tells whether a ship waiting to undock is at a collar or in the hangars. The
        // collar number comes from the plan's lane.
        var atCollar = plan.Feeder == StationPart.Collar;
        var collar = SpaceLayout.LaneOf(plan.Lane).Index;
        return (order.Kind, state) switch
        {
            (OrderKind.Dock, ShipState.Docked) => "already docked at " + name + ", parked in its hangars",
            (OrderKind.Dock, ShipState.Berthed) => $"already docked at {name}, berthed at collar {collar}",
            (OrderKind.Dock, ShipState.WaitingToUndock) when atCollar => $"staying berthed at {name}, collar {collar}",
            (OrderKind.Dock, ShipState.WaitingToUndock) => "staying parked in " + name + "'s hangars",
            (OrderKind.DockAt, ShipState.Berthed) when order.Body == collar => $"already berthed at {name}, collar {collar}",
            (OrderKind.DockAt, ShipState.WaitingToUndock) when atCollar && order.Body == collar => $"staying berthed at {name}, collar {collar}",
            (OrderKind.Park, ShipState.Docked) => "already parked in " + name + "'s hangars",
            (OrderKind.Park, ShipState.WaitingToUndock) when !atCollar => "staying parked in " + name + "'s hangars",
            _ => null,
        };
    }

    /// <summary>The collar the own ship is bound for, or else the one with the soonest estimated docking.</summary>
    public int SoonestCollar()
    {
        // Without a station there is no collar, and -1 is returned.
        if (!Layout.HasStation)
        {
            return -1;
        }

        // A ship inbound to a collar and already approaching, queued or docking reports that
        // collar rather than the estimated best.
        if (Source?.Ships is { } ships && ships.TryGetValue(MyPlayerId, out var mine))
        {
            var lane = SpaceLayout.LaneOf(mine.Plan.Lane);
            if (lane.Kind == LaneKind.In && lane.Part == StationPart.Collar &&
                ShipStatus.StateAt(mine.Plan, DrawTick) is ShipState.Approaching or ShipState.Queued or ShipState.Docking)
            {
                return lane.Index;
            }
        }

        // Collars 0 to 2 are estimated, and the lowest valid tick count wins. Ties keep the lower
        // collar. When no estimate is Ok, 0 is returned.
        var best = 0;
        var soonest = int.MaxValue;
        for (var collar = 0; collar < 3; collar++)
        {
            if (Estimate(ShipOrder.DockAt(collar)) is { Result: CommandResult.Ok } estimate &&
                estimate.Ticks >= 0 && estimate.Ticks < soonest)
            {
                soonest = estimate.Ticks;
                best = collar;
            }
        }

        return best;
    }

    public int BodyNamed(string name)
    {
        // Matches the exact id or a case-insensitive name. The first body in layout order wins,
        // anchors are skipped, and -1 is returned when nothing matches.
        foreach (var space in Layout.Bodies)
        {
            if (space.Body.Kind != BodyKind.NavigationAnchor &&
                (space.Body.Id == name || space.Body.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                return space.Index;
            }
        }

        return -1;
    }

    void RightClick(Vector2 screen, bool ctrl)
    {
        // A right click orders only through OrderAt, which itself requires the own ship to be
        // selected.
        if (!OrdersEnabled)
        {
            return;
        }

        if (OrderAt(screen, ctrl) is { } order)
        {
            // An order given by right click also drops the armed state, keeping the selection.
            if (MoveArmed)
            {
                SetShipSelection(OwnShipSelected, false);
            }

            Ordered?.Invoke(order.Order, order.Words);
        }
    }

    public override void _Process(double delta)
    {
        // Stale gestures are dropped whenever input is not live, because their releases may never
        // arrive.
        if (!Live)
        {
            CancelDrag();
        }
        else
        {
            // A release the scene never received, for example one over a GUI control, is caught
            // here by polling the real button state.
            if (!Godot.Input.IsMouseButtonPressed(MouseButton.Right))
            {
                _rightDown = null;
                _rightDragging = false;
            }

            if (!Godot.Input.IsMouseButtonPressed(MouseButton.Middle))
            {
                _middle = false;
            }
        }

        // The clock wraps every 600 s. The shaders get its fraction, so 450 s passes 0.75.
        _clock = (_clock + delta) % 600;
        foreach (var material in _animated)
        {
            material.SetShaderParameter("cycle", (float)(_clock / 600));
        }

        _asteroidBelt?.Advance(delta);
        // Pending globes are polled here each frame until each one is shown or has failed.
        if (DrawGlobes)
        {
            foreach (var d in _bodies)
            {
                if (d.World is not null && !d.GlobeDone)
                {
                    ShowGlobe(d);
                }
            }
        }

        // The source is advanced before the draw clock, so DrawTick and everything drawn after it
        // reflect this frame's update.
        Source.Update(delta);
        if (Source.Ships.ContainsKey(MyPlayerId))
        {
            _sourceAwaitingOwn = false;
        }

        // The selection is dropped when orders go off, or when the ship vanishes from the source.
        // The exception is the grace period after ReplaceSource.
        if (OwnShipSelected && (!OrdersEnabled || !_sourceAwaitingOwn && !Source.Ships.ContainsKey(MyPlayerId)))
        {
            ClearSelection();
        }

        _drawClock.Update(Source.TickNow, delta);
        KeysHeld(delta);
        FollowOwnShip();
        ApplyCamera(delta);
        _ships.Draw(Source.Ships, DrawTick, delta);
        _cues.Update(Source.Ships, DrawTick, _ships.Drawn, MyPlayerId, delta);
        MarkOwnShip();
        // Once the own ship has been seen, its last status line stays when it disappears, instead
        // of being rebuilt without it.
        if (Source.Ships.TryGetValue(MyPlayerId, out var mine))
        {
            OwnState = ShipStatus.Shown(mine.Plan, DrawTick, TickRate);
            StatusLine = ShipStatus.Line(Layout, Source.Ships, MyPlayerId, DrawTick, Estimate, Entry, TickRate);
            _ownSeen = true;
        }
        else
        {
            OwnState = null;
            // Before the ship is first seen, the status line keeps being rebuilt.
            if (!_ownSeen)
            {
                StatusLine = ShipStatus.Line(Layout, Source.Ships, MyPlayerId, DrawTick, Estimate, Entry, TickRate);
            }
        }

        // Visiting counts every listed ship, the own ship included, that sits at a collar at the
        // current whole tick.
        Counts = Source.Counts(Layout);
        var visiting = 0;
        var tick = (long)Math.Floor(DrawTick);
        foreach (var ship in Source.Ships.Values)
        {
            // CollarOf returns a negative number for ships that are not at a collar.
            if (SpaceTraffic.CollarOf(ship.Plan, tick) >= 0)
            {
                visiting++;
            }
        }

        Visiting = visiting;
        WatchOwnShip();

        // A harness mouse position is never treated as over the interface.
        var mouse = MouseOverride ?? GetViewport().GetMousePosition();
        var overUi = MouseOverride is null && GetViewport().GuiGetHoveredControl() is not null;
        UpdateHover(mouse, overUi);
        // The move ghost shows only while input is live.
        _labels.Ghost = Live ? GhostAt() : null;
        UpdateGates();
    }

    void UpdateHover(Vector2 mouse, bool overUi)
    {
        // Body hover and tooltips are cleared while not live, or while the pointer is over a GUI
        // control.
        Hovered = Live && !overUi ? PickBody(mouse) : SpacePick.None;
        Tooltip = Live && !overUi ? HoverTip(mouse) : null;
        _labels.TooltipAt = mouse;
        // A held right or middle button also counts as dragging, even when the scene never saw the
        // press.
        var dragging = _rightDown is not null || _rightDragging || _middle || _leftDragging ||
            Godot.Input.IsMouseButtonPressed(MouseButton.Right) || Godot.Input.IsMouseButtonPressed(MouseButton.Middle);
        if (Live && IsVisibleInTree() && !overUi && !dragging &&
            Hovered.Kind == SpacePickKind.Body && ShipAt(mouse) == 0 &&
            _planetOverviews.TryGetValue(Hovered.Body, out var overview))
        {
            // The card gets the screen width to the right of the labels' free area, never less
            // than 0, along with the tooltip text to show inside it.
            _planetCard.ShowPlanet(overview, mouse, Tooltip,
                Math.Max(0f, GetViewport().GetVisibleRect().Size.X - _labels.FreeScreen.End.X));
        }
        else
        {
            _planetCard.HidePlanet();
        }

        // The labels show the tooltip only when the hover card is hidden, so the text never
        // appears twice.
        _labels.Tooltip = _planetCard.Visible ? null : Tooltip;
    }

    /// <summary>
    /// The size, in ticks, of each estimate cache bucket.
    /// </summary>
    public const double EstimateTicks = 3d;

    /// <summary>The source's estimate for an order, cached for a few ticks at a time.</summary>
    public OrderEstimate? Estimate(ShipOrder order)
    {
        // A frozen view, or one without a source or layout, gives no estimate, so EstimateText
        // shows an ellipsis.
        if (Frozen || Source is null || Layout is null)
        {
            return null;
        }

        // Draw ticks 6.0 to 8.99 fall in bucket 2. Crossing into a new bucket drops every cached
        // estimate.
        var bucket = (long)Math.Floor(DrawTick / EstimateTicks);
        if (bucket != _estimatesBucket)
        {
            _estimates.Clear();
            _estimatesBucket = bucket;
        }

        // Moves are rounded to a 50 m grid so a moving cursor does not miss the cache every frame.
        if (order.Kind == OrderKind.MoveTo)
        {
            // For example, x = 1234 becomes 1250. Math.Round rounds halves to even, so 1225 gives
            // 24.5, then 24, then 1200.
            order = ShipOrder.MoveTo(Math.Round(order.X / 50) * 50, Math.Round(order.Z / 50) * 50);
        }

        if (!_estimates.TryGetValue(order, out var estimate))
        {
            try
            {
                // Anything the source throws becomes a Failed estimate with -1 ticks, and that
                // result is cached for the rest of the bucket too.
                estimate = Source.Estimate(Layout, MyPlayerId, order);
            }
            catch (Exception)
            {
                // A Failed estimate falls through to GameUi.Describe in EstimateText.
                estimate = new OrderEstimate(CommandResult.Failed, -1, 0, false);
            }

            _estimates[order] = estimate;
        }

        return estimate;
    }

    public string EstimateText(ShipOrder order)
    {
        // A missing or pending estimate reads as an ellipsis.
        if (Estimate(order) is not { } estimate || estimate.Result == CommandResult.Pending)
        {
            return "…";
        }

        // An Ok estimate with negative ticks is described like any other result, not as a time.
        return estimate.Result switch
        {
            CommandResult.Ok when estimate.Ticks >= 0 => Clock(estimate.Ticks),
            CommandResult.Busy => "busy",
            _ => GameUi.Describe(estimate.Result),
        };
    }

    string? HoverTip(Vector2 mouse) => TooltipAt(mouse, Hovered, CtrlHeld);

    public string? TooltipAt(Vector2 mouse, bool ctrl = false) => TooltipAt(mouse, PickBody(mouse), ctrl);

    string? TooltipAt(Vector2 mouse, SpacePick pick, bool ctrl)
    {
        // With orders off, only bodies get a tooltip: the name, plus the double-click hint for
        // landable ones.
        if (!OrdersEnabled)
        {
            if (pick.Kind != SpacePickKind.Body)
            {
                return null;
            }

            var shown = Layout.Bodies[pick.Body].Body;
            return shown.Name + (shown.Landable ? " - double-click to view surface" : "");
        }

        // A ship under the pointer takes priority over the body beneath it. The own ship is called
        // "You".
        var shipId = ShipAt(mouse);
        if (shipId != 0 && Source.Ships.TryGetValue(shipId, out var ship))
        {
            return ShipStatus.Brief(Layout, shipId == MyPlayerId ? "You" : ship.Name, ship.Plan, DrawTick, TickRate);
        }

        // Until the own ship is selected, the tooltip only prompts for selection, naming the body
        // when there is one.
        if (!OwnShipSelected)
        {
            return pick.Kind != SpacePickKind.Body
                ? "Select your ship to give orders"
                : Layout.Bodies[pick.Body].Body.Name + " · select your ship to give orders";
        }

        // Landing and jumping ships report busy instead of offering orders.
        if (OwnState == ShipState.Landing)
        {
            return "Busy: landing";
        }

        if (OwnState == ShipState.Transiting)
        {
            return "Busy: jumping";
        }

        // The queue prefix for the collar or hub approach under the pointer, or empty.
        var bay = BayNear(mouse);
        if (pick.Kind == SpacePickKind.Body && OrderFor(pick.Body, pick.Arm, ctrl) is { } order)
        {
            var body = Layout.Bodies[pick.Body].Body;
            var estimate = Estimate(order.Order);
            var time = EstimateText(order.Order);
            // The place in line and a note about a full queue are added only when the estimate
            // reports them.
            var queue = (estimate is { InLine: > 0 } line ? $" · {line.InLine} in line" : "") +
                (estimate is { Overflow: true } ? " · every place in line taken" : "");
            var plan = Source.Ships.TryGetValue(MyPlayerId, out var mine) ? mine.Plan : null;
            var tick = (long)Math.Floor(DrawTick);
            // These tell whether the ship is already at the collar or inside the station, so the
            // tip can say "you are here" instead of offering the order.
            var collar = plan is not null ? SpaceTraffic.CollarOf(plan, tick) : -1;
            var inside = plan is not null && SpaceTraffic.IsInside(plan, tick);
            switch (order.Order.Kind)
            {
                case OrderKind.Land:
                    return SurfaceSelectionEnabled
                        ? "Choose surface destination on " + body.Name
                        : $"{bay}Land on {body.Name} · {time}";
                case OrderKind.Dock:
                    return OwnState is ShipState.Docked or ShipState.Berthed or ShipState.WaitingToUndock
                        ? $"{bay}{body.Name} · you are docked · {Counts.Docked} docked"
                        : $"{bay}Dock · collar {SoonestCollar()} · {time}{queue} · {Visiting} visiting";
                case OrderKind.DockAt:
                    return collar == order.Order.Body
                        ? $"{bay}{body.Name} · you are berthed at collar {collar}"
                        : $"{bay}Dock at collar {order.Order.Body} · {time}{queue}";
                case OrderKind.Park:
                    return inside
                        ? bay + body.Name + " · you are parked in the hangars"
                        : bay + "Park in the hangars · " + time + queue;
                case OrderKind.Jump:
                    if (StarSystems.ById(body.GateTo) is { } next)
                    {
                        // Fuel is compared with cargo in raw units and shown in tonnes by dividing
                        // by 1,000,000. The carried amount shows up to one decimal.
                        var fuel = GateRules.FuelNeeded(Layout.System, next);
                        if (Cargo is { } cargo && cargo(body.GateFuel) < fuel)
                        {
                            return $"Jump to {next.Name} · needs {fuel / 1_000_000} t {body.GateFuel}, you carry {cargo(body.GateFuel) / 1e6:0.#} t";
                        }

                        return $"Jump to {next.Name} · 5 t {body.GateFuel} · {time}";
                    }

                    // A gate whose destination is unknown falls through to the plain name and
                    // fly-here text below.
                    break;
            }
        }

        // Non-open gates get their state appended to the name.
        var name = pick.Kind == SpacePickKind.Body ? Layout.Bodies[pick.Body].Body.Name + GateNote(pick.Body) : null;
        if (pick.Plane is not { } plane || !Layout.TryTarget(plane.X, plane.Z, out var target, out _))
        {
            return name;
        }

        return (name is not null ? name + " · " : "") + bay + "Fly here · " + EstimateText(ShipOrder.MoveTo(target.X, target.Z));
    }

    string GateNote(int body)
    {
        // Only gates get a note. A missing callback reads as dormant.
        var def = Layout.Bodies[body].Body;
        if (def.Kind != BodyKind.Gate)
        {
            return "";
        }

        return (GateStateOf?.Invoke(def) ?? GateState.Dormant) switch
        {
            GateState.Locked => " (closed)",
            GateState.Awake => " (awake: nothing answers yet)",
            GateState.Open => "",
            _ => " (dormant)",
        };
    }

    (string Name, Vec3d Approach, int Lane)[]? _approachRings;

    /// <summary>The queue at the collar or hub approach under the cursor, as a prefix for the tooltip.</summary>
    string BayNear(Vector2 mouse)
    {
        var (origin, direction) = Ray(mouse);
        // A horizontal ray never meets the plane.
        if (Math.Abs(direction.Y) < 1e-9)
        {
            return "";
        }

        // The approach rings are tested on the plane at height 5000 m, not on the system plane.
        var t = (5000 - origin.Y) / direction.Y;
        if (!(t > 0))
        {
            return "";
        }

        var point = origin + direction * t;
        // Built once, on first use: collars first, then hubs, each with its approach point and
        // inbound lane.
        _approachRings ??= Layout.Collars.Select(c => ($"Collar {c.Index}", c.Approach, c.InLane))
            .Concat(Layout.Hubs.Select(h => ($"Hub {h.Index}", h.Approach, h.InLane)))
            .ToArray();
        foreach (var (name, approach, lane) in _approachRings)
        {
            var dx = point.X - approach.X;
            var dz = point.Z - approach.Z;
            // A 900 m radius in the horizontal plane. For example, an offset of (−500, 400) gives
            // 410000 ≤ 810000 and is inside. The first ring that matches wins.
            if (dx * dx + dz * dz <= Math.Pow(900, 2))
            {
                // The waiting count comes from the cues' lane state for that inbound lane.
                var waiting = _cues.Lanes[lane].Waiting;
                return name + ": " + (waiting == 0 ? "clear" : $"{waiting} waiting") + " · ";
            }
        }

        return "";
    }

    SpaceLabels.GhostMark? GhostAt()
    {
        // A harness override always wins. Otherwise the ghost appears only while a right press is
        // held without dragging or orbiting.
        Vector2 at;
        if (GhostOverride is { } ghost)
        {
            at = ghost;
        }
        else if (_rightDown is not null && !_rightDragging && !_orbiting)
        {
            at = GetViewport().GetMousePosition();
        }
        else
        {
            return null;
        }

        return GhostFor(at);
    }

    /// <summary>The marker for a move order at a screen point, or null where a click would order something else.</summary>
    public SpaceLabels.GhostMark? GhostFor(Vector2 at)
    {
        // With orders off there is never a ghost.
        if (!OrdersEnabled)
        {
            return null;
        }

        var pick = PickBody(at);
        // Over any body with an order, including the station, a click would order that instead, so
        // there is no move marker.
        if (pick.Kind == SpacePickKind.Body && OrderFor(pick.Body) is not null)
        {
            return null;
        }

        if (pick.Plane is not { } plane || !Layout.TryTarget(plane.X, plane.Z, out var target, out var clamped))
        {
            return null;
        }

        // The mark carries the clamped target, the raw plane point and whether TryTarget clamped
        // it.
        return new SpaceLabels.GhostMark(Conv.ToGd(target) / 1000f, Conv.ToGd(plane) / 1000f, clamped);
    }

    /// <summary>
    /// Set the first frame the own ship is listed. It keeps the status line from being rebuilt
    /// after the ship disappears.
    /// </summary>
    bool _ownSeen;
    /// <summary>
    /// The plan the announcement flags belong to. The flags reset whenever the plan key changes.
    /// </summary>
    PlanKey? _watchKey;
    ShipState? _watchState;
    bool _watchLined;
    bool _watchCleared;
    bool _watchArrived;

    /// <summary>Announces, once per plan, the own ship's place in line, its clearance, its arrival and its docking.</summary>
    void WatchOwnShip()
    {
        // Nothing is announced while frozen, or before OwnState has been set from a listed ship.
        if (Frozen || OwnState is not { } state || !Source.Ships.TryGetValue(MyPlayerId, out var mine))
        {
            return;
        }

        var plan = mine.Plan;
        var key = PlanKey.Of(plan);
        // On a new plan the flags restart. For the very first plan, stages it has already passed
        // are marked as said, so joining mid-flight does not announce them.
        if (_watchKey != key)
        {
            // The first plan seen is already under way, so what it has already passed is not announced.
            var first = _watchKey is null;
            _watchKey = key;
            _watchCleared = first && (state == ShipState.Docking || ShipStatus.Cleared(plan, DrawTick));
            _watchLined = first && state is ShipState.Queued or ShipState.Docking;
            _watchArrived = first && state == ShipState.Landing;
        }

        // Only inbound lanes name a point. On other lanes the docking announcements cannot fire.
        var point = SpaceLayout.LaneOf(plan.Lane).Kind == LaneKind.In ? ShipStatus.PointOf(plan) : null;
        // Only plans ending docked and currently queued or docking count as inbound.
        var inbound = point is not null && plan.End == PlanEnd.Docked && state is ShipState.Queued or ShipState.Docking;
        if (inbound && !_watchCleared)
        {
            if (state == ShipState.Docking || ShipStatus.Cleared(plan, DrawTick))
            {
                // Clearance marks the place in line as said too, so it never follows a clearance.
                _watchCleared = _watchLined = true;
                Said?.Invoke("Cleared for " + point);
            }
            else if (!_watchLined)
            {
                _watchLined = true;
                // The place in line is announced only while the current leg is a wait with more
                // than 15 ticks left (1.5 s at 10 ticks per second). The flag is set either way,
                // so it is checked only once per plan.
                var sample = plan.At(DrawTick);
                if (sample.Leg < plan.Legs.Count && plan.Legs[sample.Leg].Kind == LegKind.Wait &&
                    plan.LegEndTick(sample.Leg) - DrawTick > 15)
                {
                    Said?.Invoke(ShipStatus.Ordinal(ShipStatus.PlaceInLine(Source.Ships, plan, DrawTick)) + " in line for " + point);
                }
            }
        }

        // Arrival above a planet is announced once per plan, when the landing state first appears.
        if (state == ShipState.Landing && !_watchArrived)
        {
            _watchArrived = true;
            Said?.Invoke("Arrived above " + (ShipStatus.TargetName(Layout, plan) ?? "the planet"));
        }

        // Docking is announced on the step into Docked or Berthed from a state outside the docked
        // group. A known earlier state is required, so the first frame is silent.
        if ((state is ShipState.Docked or ShipState.Berthed) && _watchState is { } before &&
            before is not (ShipState.Docked or ShipState.Berthed or ShipState.WaitingToUndock))
        {
            Said?.Invoke(state == ShipState.Berthed
                ? $"Berthed at collar {SpaceTraffic.CollarOf(plan, (long)Math.Floor(DrawTick))}"
                : "Parked in " + System.StationName);
        }

        // The state is remembered for the transition test on the next frame.
        _watchState = state;
    }

    void MarkOwnShip()
    {
        // Marks are rebuilt from scratch every frame, so a ship that is gone leaves no stale
        // "You".
        _labels.Marks.Clear();
        var (drawn, ghost) = _ships.Own;
        if (drawn is { } ship)
        {
            // A ship drawn as a model gets its label 169.25 × Scale metres above its centre. One
            // drawn without a model gets it at the centre, pushed out by half its pixel size plus
            // 5.
            var top = ship.Position + new Vec3d(0, 169.25 * ship.Scale, 0);
            _labels.Marks.Add(ship.Model
                ? new SpaceLabels.Mark(Conv.ToGd(top) / 1000f, "You", ShipModels.Own, 0f, false)
                : new SpaceLabels.Mark(Conv.ToGd(ship.Position) / 1000f, "You", ShipModels.Own, ship.Pixels / 2f + 5f, false));
            return;
        }

        // With no drawn ship, a ghost position from the ship drawer is marked as a ghost.
        if (ghost is { } at)
        {
            _labels.Marks.Add(new SpaceLabels.Mark(Conv.ToGd(at) / 1000f, "You", ShipModels.Own, 0f, true));
        }
    }

    /// <summary>
    /// The durations, in seconds, of the automatic flight camera moves.
    /// </summary>
    public const double DepartFollowSeconds = 1.5, LandLeadSeconds = 3.0, LandEaseSeconds = 2.5;
    /// <summary>
    /// The share of the screen height the arriving planet's sphere should fill.
    /// </summary>
    public const double LandFill = 2.0 / 3.0;
    /// <summary>
    /// Keyed by body index. Only bodies with an overview get a hover card.
    /// </summary>
    readonly Dictionary<int, PlanetOverview> _planetOverviews = [];

    readonly Dictionary<ShipOrder, OrderEstimate> _estimates = [];
    /// <summary>
    /// MinValue never equals a real bucket, so the first Estimate call starts from an empty cache.
    /// </summary>
    long _estimatesBucket = long.MinValue;
    /// <summary>
    /// Each key records the plan a camera move was last made for, so each move happens once per
    /// plan.
    /// </summary>
    PlanKey? _ownKey, _dockEasedFor, _landEasedFor, _departEasedFor;
    /// <summary>
    /// Seconds spent docked since the current stretch began. Null whenever the ship is not docked.
    /// </summary>
    double? _dockedFor;
    /// <summary>
    /// Set when the camera eased to a dock on leaving. It asks to return to the start view once the
    /// ship has been docked for a second.
    /// </summary>
    bool _backToStart;
    /// <summary>
    /// Snapshots of _view.Taken. If the count has changed since, the player has moved the camera,
    /// and the automatic move is skipped.
    /// </summary>
    int _ownTaken, _dockTaken;

    /// <summary>Everything that distinguishes one flight plan from the same ship's next one.</summary>
    readonly record struct PlanKey(uint StartTick, int TotalTicks, PlanEnd End, byte Lane,
        byte Slot, byte Target, int Legs, double FinalX, double FinalZ)
    {
        /// <summary>
        /// Record struct equality compares these fields one by one, so two plans that differ only
        /// in fields not listed here count as the same plan.
        /// </summary>
        public static PlanKey Of(FlightPlan p) => new(p.StartTick, p.TotalTicks, p.End,
            p.Lane, p.Slot, p.Target, p.Legs.Count, p.Final.X, p.Final.Z);
    }

    /// <summary>
    /// Per-body drawing state, mutated by ShowGlobe.
    /// </summary>
    sealed class Drawn
    {
        public required SpaceBody Space;
        public required Vector3 Pos;
        public required MeshInstance3D Mesh;
        /// <summary>
        /// Widened by ShowGlobe to cover the realised globe's highest ground.
        /// </summary>
        public double PickRadius;
        public PlanetDefinition? World;
        /// <summary>
        /// True once the globe is shown, or once the request has failed.
        /// </summary>
        public bool GlobeDone;
        public SystemBody Body => Space.Body;
    }

    void FollowOwnShip()
    {
        // With the automatic camera off, none of the flight moves below run.
        if (!AutomaticFlightCamera)
        {
            return;
        }

        if (!Source.Ships.TryGetValue(MyPlayerId, out var mine))
        {
            return;
        }

        var plan = mine.Plan;
        // Tried every frame until the first plan has been seen. After that it returns at once.
        OpenAtCollar(plan, false);

        // Each camera move below happens once per plan, and only if the player has not
        // taken the camera since the plan began.
        var key = PlanKey.Of(plan);
        // A new plan re-snapshots the Taken count, so earlier player moves do not block this
        // plan's moves.
        if (_ownKey != key)
        {
            _ownKey = key;
            _ownTaken = _view.Taken;
        }

        var tick = DrawTick;
        var sample = plan.At(tick);
        // Past the last leg, leg is null and no leg-based move fires.
        var leg = sample.Leg < plan.Legs.Count ? plan.Legs[sample.Leg].Kind : (LegKind?)null;

        // Leaving a berth: look at the dock the ship is leaving from.
        if (leg is LegKind.Descend or LegKind.BayOut && _dockEasedFor != key)
        {
            var lane = SpaceLayout.LaneOf(plan.Lane);
            // Only inbound lanes name a dock point. The start-view return is armed, and the Taken
            // count is snapshotted so a player move cancels it.
            if (lane.Kind == LaneKind.In)
            {
                _dockEasedFor = key;
                _backToStart = true;
                _dockedFor = null;
                _view.EaseTo(Layout.DockCamera(new DockPoint(lane.Part, lane.Index)), 1.0);
                _dockTaken = _view.Taken;
            }
        }

        // Heading out: ease to following the ship at a fixed distance.
        if (plan.End == PlanEnd.Departing && leg == LegKind.Climb && _departEasedFor != key)
        {
            _departEasedFor = key;
            // Follows only if the player has not taken the camera during this plan, and is not
            // already following the ship.
            if (_view.Taken == _ownTaken && _view.Following != MyPlayerId)
            {
                _view.EaseToFollow(MyPlayerId, 14000, 0.35, DepartFollowSeconds);
            }
        }

        // Shortly before the descent to a planet begins, frame the planet.
        if (_landEasedFor != key && plan.Target != 255 && plan.Target < Layout.Bodies.Count)
        {
            // A target of 255 is treated as no target here. A plan with no landing leg never
            // frames a planet.
            var leg2 = LandLeg(plan);
            if (leg2 >= 0)
            {
                // Ticks to the landing leg, divided by the tick rate. For example, a leg starting
                // at tick 130, seen at tick 110 at 10 ticks per second, is 2 s away, which is
                // within LandLeadSeconds.
                var secondsToReentry = (plan.LegStartTick(leg2) - tick) / TickRate;
                if (secondsToReentry <= LandLeadSeconds)
                {
                    _landEasedFor = key;
                    _view.EaseTo(LandPose(Layout.Bodies[plan.Target]), LandEaseSeconds);
                }
            }
        }

        // The docked state is taken at the whole tick, matching the collar checks elsewhere.
        var state = SpaceTraffic.StateOf(plan, (long)Math.Floor(tick));
        if (state == ShipState.Docked)
        {
            // Frame time accumulates while docked. The start view returns after one second, unless
            // the player took the camera after the dock view.
            _dockedFor = (_dockedFor ?? 0) + GetProcessDeltaTime();
            if (_backToStart && _dockedFor >= 1.0)
            {
                _backToStart = false;
                if (_view.Taken == _dockTaken)
                {
                    _view.EaseTo(Layout.StartCamera, 2.0);
                }
            }
        }
        else
        {
            _dockedFor = null;
            if (state == ShipState.Berthed)
            {
                _backToStart = false;
            }
        }
    }

    /// <summary>Index of the last descent leg of a plan, or -1 if it has none.</summary>
    static int LandLeg(FlightPlan plan)
    {
        // The search runs from the end, so the last landing leg is the one returned.
        for (var leg = plan.Legs.Count - 1; leg >= 0; leg--)
        {
            if (plan.Legs[leg].Kind == LegKind.Land)
            {
                return leg;
            }
        }

        return -1;
    }

    /// <summary>The view of a planet the ship is about to arrive at, with the planet filling a set share of the screen height.</summary>
    public CameraPose LandPose(SpaceBody planet)
    {
        // The core is the globe's top radius recovered from the widened pick radius, or the layout
        // radius before the globe exists.
        var globe = _bodies.FirstOrDefault(x => x.Space.Index == planet.Index);
        var core = globe is { GlobeDone: true, World: not null } ? globe.PickRadius / 1.1832159566199232 : planet.Radius;

        // The focal length in pixels comes from the viewport height and the vertical field of
        // view.
        double height = GetViewport().GetVisibleRect().Size.Y;
        var focal = height / 2 / Math.Tan(Mathf.DegToRad(_camera.Fov / 2f));
        var half = LandFill * height / 2 / focal;
        // A sphere of radius r fills an angular half-height θ with tan θ = half at d = r·√(1 +
        // 1/half²). For example, a 1000 px high view with a 75° field gives half ≈ 0.51, so r =
        // 6000 m gives about 13.2 km. The distance never drops below 8 km.
        var distance = Math.Max(8_000, core * Math.Sqrt(1 + 1 / (half * half)));
        double entryYaw;
        // The yaw faces the planet from the ship's entry direction for this player. Otherwise the
        // current yaw is kept.
        if (planet.Body.PlanetId is not null && Layout.PlanetOf(planet.Body.PlanetId) is { } target)
        {
            entryYaw = EntryYaw(target.Column(MyPlayerId).EntryDirection);
        }
        else
        {
            entryYaw = _view.Yaw;
        }

        // The pose is always pitched at 0.9 radians.
        return new CameraPose(SpaceLayout.CameraTarget(planet.Centre, distance, 0.9), distance, 0.9, entryYaw);
    }

    /// <summary>
    /// Direction +Z gives yaw 0, and +X gives π/2.
    /// </summary>
    public static double EntryYaw(Vec3d direction) => Math.Atan2(direction.X, direction.Z);
    /// <summary>
    /// The ship's position on its plan at DrawTick. Null when there is no source or no such ship.
    /// </summary>
    Vec3d? ShipPosition(int id) =>
        Source?.Ships.TryGetValue(id, out var s) == true ? s.Plan.At(DrawTick).Position : null;

    void ApplyCamera(double delta)
    {
        // The view is handed ShipPosition so follow modes can track any ship by id.
        var pose = _view.Update(delta, ShipPosition);
        _camera.Position = Conv.ToGd(pose.Position) / 1000f;
        _camera.LookAt(Conv.ToGd(pose.Target) / 1000f, Vector3.Up);
        // The near plane is 0.4% of the camera distance, clamped to between 0.02 and 2 units. At
        // 10 km it is 0.04, and at 1000 km it would be 4, so it is clamped to 2.
        _camera.Near = Mathf.Clamp((float)(pose.Distance / 1000.0 * 0.004), 0.02f, 2f);
        _labels.CameraDistance = pose.Distance;
        if (_ships is not null)
        {
            _ships.CameraDistance = pose.Distance;
        }
    }

    void UpdateGates()
    {
        // Only gates have a glow, and each gate's material is touched only when its state or flash
        // changes.
        foreach (var d in _bodies)
        {
            if (d.Body.Kind != BodyKind.Gate)
            {
                continue;
            }

            var state = GateStateOf?.Invoke(d.Body) ?? GateState.Dormant;
            var flash = _ships.GateFlash.GetValueOrDefault(d.Space.Index);
            // The flash comes from the ship drawer per body index, with 0 when absent.
            if (_gateShown.TryGetValue(d.Space.Index, out var shown) && shown == state &&
                _gateFlashShown.GetValueOrDefault(d.Space.Index) == flash)
            {
                continue;
            }

            _gateShown[d.Space.Index] = state;
            _gateFlashShown[d.Space.Index] = flash;
            // Open and awake gates glow. Locked and dormant gates glow only during a flash.
            var lit = state is GateState.Open or GateState.Awake;

            // A jump flash brightens the glow towards white.
            var mat = (StandardMaterial3D)d.Mesh.MaterialOverride!;
            mat.EmissionEnabled = true;
            // The flash moves the emission colour 35% of the way toward pale white at full
            // strength.
            mat.Emission = new Color(0.45f, 0.35f, 1f).Lerp(new Color(0.85f, 0.88f, 1f), 0.35f * flash);
            // The base energy is 2.2 when lit, or 0.9 under compatibility, and 0 when unlit. A
            // flash adds 1.2, or 0.6, times its strength. For example, a lit gate at full flash
            // uses 3.4 under the forward renderers.
            mat.EmissionEnergyMultiplier = (Compatibility ? lit ? 0.9f : 0f : lit ? 2.2f : 0f) + (Compatibility ? 0.6f : 1.2f) * flash;
        }
    }

    /// <summary>
    /// Points this view at a different <see cref="Source"/>, moving the ship drawer's
    /// <c>Removed</c> subscription and the draw clock over to it.
    /// </summary>
    public void ReplaceSource(SpaceSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Replacing a source with itself is a no-op, so it is never detached and then reused.
        if (ReferenceEquals(Source, source))
        {
            return;
        }

        // Before _Ready there is no ship drawer, so only Source is swapped and no subscription
        // moves.
        if (_ships is not null && Source is not null)
        {
            Source.Removed -= _ships.Removed;
        }

        // The old source is detached before the swap, whether or not it was frozen.
        Source?.Detach();
        Source = source;
        if (_ships is not null)
        {
            Source.Removed += _ships.Removed;
        }

        // The draw clock follows its own source, so it is rebuilt against the new one.
        _drawClock = new SpaceDrawClock();
        // Starts the new clock at the new source's tick, so DrawTick does not carry the old
        // source's time across.
        _drawClock.Update(Source.TickNow, 0);
        _estimates.Clear();
        _estimatesBucket = long.MinValue;
        // Keeps the selection alive while the new source has not yet listed the own ship.
        _sourceAwaitingOwn = OwnShipSelected && !Source.Ships.ContainsKey(MyPlayerId);
        Frozen = false;
    }

    /// <summary>
    /// Detaches from the live source and keeps drawing a frozen copy of it, with input off.
    /// </summary>
    public void Freeze()
    {
        // Freezing twice would detach the frozen copy, so a second call does nothing.
        if (Frozen)
        {
            return;
        }

        // The live source is unsubscribed and detached before its frozen copy at DrawTick takes
        // its place.
        Source.Removed -= _ships.Removed;
        Source.Detach();
        // The frozen copy is not subscribed to. Estimates return null while Frozen is set.
        Source = Source.Freeze(DrawTick);
        Frozen = true;
        _planetCard.HidePlanet();
        _labels.Tooltip = null;
        ClearSelection();
        // Input stays off until the host turns it back on. ReplaceSource clears Frozen but does
        // not touch InputEnabled.
        InputEnabled = false;
        Hovered = SpacePick.None;
        CancelDrag();
    }

    public override void _ExitTree()
    {
        // Mirrors the subscription made in _Ready or ReplaceSource.
        if (_ships is not null)
        {
            Source.Removed -= _ships.Removed;
        }

        Source.Detach();
    }

    public void Focus(string body, float distance)
    {
        // Any scripted pose blocks the collar opening view.
        _scripted = true;
        foreach (var space in Layout.Bodies)
        {
            if (space.Body.Kind != BodyKind.NavigationAnchor && (space.Body.Id == body || space.Body.Name.Equals(body, StringComparison.OrdinalIgnoreCase)))
            {
                // The distance is given in kilometres. The first body matching by id or
                // case-insensitive name is used, keeping the current pitch and yaw. Without a
                // match the camera stays where it was.
                _view.Set(new CameraPose(space.Centre, distance * 1000.0, _view.Pitch, _view.Yaw));
                break;
            }
        }
        // Applied at once, so the camera moves without waiting for the next frame.
        ApplyCamera(0);
    }

    public void Pose(float? distance, float? pitch, float? yaw)
    {
        _scripted = true;
        // Null arguments keep the current value. The focus stays at its current x and z on the y =
        // 0 plane, and a distance in kilometres is converted to metres.
        _view.Set(new CameraPose(new Vec3d(_view.FocusX, 0, _view.FocusZ), distance is { } d ? d * 1000.0 : _view.Distance, pitch ?? _view.Pitch, yaw ?? _view.Yaw));
        ApplyCamera(0);
    }

    /// <summary>
    /// Named camera poses for scripts: "start", "overview", "dock:&lt;point&gt;" and
    /// "follow" or "follow:&lt;ship id&gt;". Returns false for a name it does not know.
    /// </summary>
    public bool CameraPreset(string preset)
    {
        _scripted = true;
        // Only the first colon splits, so "dock:hub:2" passes "hub:2" on to DockPointNamed.
        var word = preset.Split(':', 2);
        switch (word[0])
        {
            case "start":
                _view.Set(Layout.StartCamera);
                break;

            case "overview":
                _view.Set(Layout.OverviewCamera);
                break;

            case "dock" when Layout.HasStation && word.Length == 2 &&
                             DockPointNamed(word[1]) is { } dock:
                _view.Set(Layout.DockCamera(dock));
                break;

            case "follow":
                // "follow:7" follows ship 7. A missing or unparsable id follows the own ship.
                // Following starts even when the ship's position is not known yet.
                var id = word.Length == 2 && int.TryParse(word[1], out var other) ? other : MyPlayerId;
                if (ShipPosition(id) is { } at)
                {
                    _view.Set(SpaceLayout.FollowCamera(at, Layout.StartCamera.Yaw));
                }

                // The camera is posed on the ship first when its position is known, so the follow
                // starts from a framed view.
                _view.Follow(id, false);
                break;

            default:
                // Unknown names, "dock" without a station, and dock names that do not parse leave
                // the camera unchanged and return false.
                return false;
        }

        ApplyCamera(0);
        return true;
    }

    /// <summary>
    /// A dock point written as "hub:2" or "collar 5", ignoring spaces, colons and case. A
    /// bare number is a hub. Anything that does not parse or is not a valid point is null.
    /// </summary>
    public static DockPoint? DockPointNamed(string name)
    {
        // "Collar 2" becomes "collar2", giving collar 2. "hub:1" gives hub 1, and "3" gives hub 3.
        var word = name.Replace(" ", "").Replace(":", "").ToLowerInvariant();
        var (part, digits) = word.StartsWith("collar")
            ? (StationPart.Collar, word[6..])
            : (word.StartsWith("hub") ? (StationPart.Hub, word[3..]) : (StationPart.Hub, word));
        // Digits that do not parse, such as "collarx", give null. A parsed point is kept only if
        // DockPoint reports it valid.
        return int.TryParse(digits, out var at) ? new DockPoint(part, at) is { IsValid: true } ok ? ok : null : null;
    }
}
