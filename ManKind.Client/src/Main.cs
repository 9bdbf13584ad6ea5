/*
 * Builds the Godot scene and turns the server's combat stream into on-screen effects. _Ready
 * parses the command-line user args, builds the environment, sun, camera, overlay layers, cards
 * and Esc menu, then starts offline space, an online session or a local planet. Each call to
 * UpdateCombat rebuilds the hostile view, effects node and battery band when the surface changes,
 * and moves the combat event hooks to a new client. OnCombatEvents records aims and resolves each
 * record to world points through WorldOf, then draws tracers, shells, impacts and blasts.
 * TurnDefences reads the recorded structure aims and turns each turret toward its target at a
 * capped rate. Control groups are saved per player and planet in a config file beside the settings
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Godot;
using ManKind.Net;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

public partial class Main : Node3D
{
    // Battlefield presentation: everything on screen comes from the server's event stream,
    // never from computing combat here. `_aims` holds the client's dead-reckoned map of who
    // is shooting at whom between a battery's dwells.
    private HostileView _hostileView;
    private CombatFx _combatFx;
    private BatteryBand _batteryBand;
    private PlanetSurface _combatSurface;
    private PlanetClient _combatClient;
    private double _combatClock;
    private SpaceViewState _state;
    private OfflineTraffic _offline;
    private string _lastPlanetId;
    private StarSystemDef _lastSystem;
    private bool _spaceChecked;
    private bool _autoFlown;
    private ShipCard _card;
    private InspectCard _inspect;
    private bool _systemShot;
    private int _systemShots;
    private long _faultsSeen;
    private bool _routeWaitDock;
    private (string Planet, Task<PlanetSurface> Task, ulong Started)? _prefetch;
    private (string Planet, Task<PlanetSurface> Task, ulong Started)? _prefetchDropped;
    private ulong _prefetchDoneMs;
    public const double LeavingTimeoutSeconds = 10d;
    private SubViewport _capture;
    private PlanetSurface _cutSurface;
    private bool _captureDrawn;
    private bool _captureHooked;
    private int _captureWaited;
    public const int CaptureMostFrames = 30;
    private Control _cutFrame;
    private CanvasLayer _cutLayer;
    private double _cutHeld;
    public const double CutFadeSeconds = 0.4;
    public const double CutGlideSeconds = 2.5;
    public const double CutHoldSeconds = 1.5;
    public const double CutHoldMostSeconds = 5d;
    private CutLight? _cutLight;
    private Node3D _cutAir;
    private ShaderMaterial _cutAirMaterial;
    private float _cutAirDensity;
    public const float SunEnergy = 1.25f;
    public const float AmbientEnergy = 0.55f;
    private OrbitCamera _camera;
    private DirectionalLight3D _sun;
    private Godot.Environment _env;
    private PlanetRenderer _renderer;
    private PlacementTool _placement;
    private LinkView _links;
    private bool _showLinks;
    private MeshInstance3D _ocean;
    private Label _hud;
    private MiningSurveyCard _miningCard;
    private Task<PlanetSurface> _loading;
    private PlanetSurface _surface;
    private int _planetIndex;
    private List<long> _radarKey;
    private double _radarTimer;
    private bool _routeSent;
    private int _settledFrames;
    private bool _shotTaken;
    private double _menuShotClock;
    private double _menuShotSettled;
    private int _recorded;
    private double _recordedFor;
    private NetSession _net;
    private MainMenu _mainMenu;
    private string _lastGateway;
    private string _lastPin;
    private static GameFiles _gameFiles;
    private ReleaseWatch _watch;
    private GameUi _ui;
    private SystemView _system;
    private UnitView _unitView;
    private ShipView _shipView;
    private UnitSelection _selection;
    private bool _autoBought;
    private bool _autoShipLanded;
    private bool _autoBuilt;
    private bool _autoResearched;
    private bool _autoSelected;
    private bool _autoChatted;
    private bool _aimed;
    private double _viewTimer;
    private double _envTimer;
    private double _arrivedAt;
    private bool _autoLanded;
    private bool _autoSpawned;
    private bool _autoMoved;
    private bool _marchOut;
    private double _marchTimer;
    private double _viewClock;
    private EscMenu _esc;
    private CanvasLayer _menuLayer;
    private static bool _settingsStarted;
    private ulong _lastFrameUsec;
    private int _fpsFrames;
    private double _fpsTotalMs;
    private GalaxyMapView _galaxyMap;
    private CanvasLayer _galaxyLayer;
    private ConfirmationDialog _pvpEntryDialog;
    private PlanetBrowseView _planetBrowse;
    private (string Environment, CellId Cell)? _surfaceDestination;
    private (string Environment, CellId Cell)? _surfaceFocus;
    private int? _surfaceTravelRequest;
    private string _surfaceTravelStage;
    private bool _selectSurfaceShip;
    private bool _travelCameraHeld;
    private bool _ordersUnresolvedSaid;
    private PlanetClient _plansHooked;
    private const string StillSaving = "still saving your last order";
    private double _cameraReportTimer;
    private int? _followedHull;
    private bool _starterShipSelectionPending;
    private PlanetSurface _surveyOverlaySurface;

    // Where a turret or a ship is aimed: a hostile's report arrives at a dwell and is
    // dead-reckoned in between; a structure's node is already turning toward its own aim.
    private Vector3? UnitAimPoint(int unit)
    {
        // Null when the unit has no recorded aim.
        if (!_unitAims.TryGetValue(unit, out var aim)) return null;
        var world = WorldOf(aim);
        if (world is { } point) return point;
        // The target can no longer be placed (its unit or stray is gone), so the stale aim is
        // dropped and later calls do not try to resolve it again.
        _unitAims.Remove(unit);
        return null;
    }

    // Combat presentation for the rest of the file (diagnostics, tests, firing alerts).
    internal HostileView Hostiles => _hostileView;
    internal CombatFx CombatEffects => _combatFx;
    internal BatteryBand Band => _batteryBand;

    private void UpdateCombat(PlanetClient client, double delta)
    {
        // The clock advances even with no surface, so PlayDestruction's three-second window keeps
        // counting.
        _combatClock += delta;
        if (_surface is null) return;
        // IsInstanceValid catches a view freed by something else; a new surface also needs fresh
        // nodes, because the old ones were built for the old grid.
        if (_hostileView is null || !GodotObject.IsInstanceValid(_hostileView) || _combatSurface != _surface)
        {
            // Frees the old nodes and clears the aim maps, whose ids belong to the previous
            // surface.
            ResetCombat();
            _combatSurface = _surface;
            _hostileView = new HostileView();
            _hostileView.Initialize(client, _surface);
            AddChild(_hostileView);
            _combatFx = new CombatFx { Name = "CombatFx" };
            AddChild(_combatFx);
            _batteryBand = new BatteryBand();
            _batteryBand.Initialize(_surface);
            AddChild(_batteryBand);
        }
        if (_combatClient != client)
        {
            // Unhooking the previous client means one event is never delivered twice.
            if (_combatClient is not null)
            {
                _combatClient.CombatEventsReceived -= OnCombatEvents;
                _combatClient.WreckAdded -= OnWreckAdded;
                _combatClient.CombatNoticeReceived -= OnCombatNotice;
            }
            _combatClient = client;
            client.CombatEventsReceived += OnCombatEvents;
            client.WreckAdded += OnWreckAdded;
            client.CombatNoticeReceived += OnCombatNotice;
            // Hello and world-transfer notices often arrive in the same pump as the world's
            // first combat events; hold them until this listener is installed.
            foreach (var notice in client.TakeUnheardNotices()) OnCombatNotice(notice);
        }
        // These run every call, after the nodes and hooks are in place.
        TurnDefences(client, delta);
        UpdateBand(client);
    }

    // The coverage band belongs to a selected design-mode battery blueprint and drops with
    // it; selecting an existing battery center shows its own saved coverage instead.
    private void UpdateBand(PlanetClient client)
    {
        // The band is chosen in priority order: a battery blueprint under the cursor, then an
        // owned battery that is selected, then no centre at all.
        if (_batteryBand is null || _surface is null) return;
        // Existing radar emitters from the UI, or an empty set when the UI has none.
        var emitters = _ui?.Radar ?? Array.Empty<(Vec3d, double)>();
        if (_placement is { SelectedType: (int)StructureKind.FieldBattery } &&
            _placement.HoverCell is { } preview)
        {
            // The hover cell is added as an extra emitter with the catalog radar range, so the
            // preview shows coverage as it would be once the battery is built.
            var previewPoint = _surface.Grid.CellCenter(preview);
            var previewEmitters = new List<(Vec3d, double)>(emitters)
            {
                (previewPoint, StructureCatalog.Get(StructureKind.FieldBattery).RadarMeters)
            };
            _batteryBand.Show(previewPoint, previewEmitters);
            return;
        }
        // Only the player's own battery counts; selecting someone else's battery falls through to
        // the default.
        if (_selection?.SelectedStructureId is { } id &&
            client.Structures.TryGetValue(id, out var structure) &&
            structure.Kind == StructureKind.FieldBattery &&
            structure.Owner == _net?.PlayerId)
        {
            _batteryBand.Show(_surface.Grid.CellCenter(structure.Anchor), emitters);
            return;
        }
        // A null centre still passes the emitters, so coverage stays drawn without a focus.
        _batteryBand.Show(null, emitters);
    }

    private void ResetCombat()
    {
        // The null assignment follows the if on the same line, so it runs even when the view was
        // already invalid.
        if (GodotObject.IsInstanceValid(_hostileView)) _hostileView.QueueFree(); _hostileView = null;
        _combatFx?.QueueFree(); _combatFx = null;
        _batteryBand?.QueueFree(); _batteryBand = null;
        _combatSurface = null;
        // The aim and destruction maps hold ids and points from the old surface, so they are
        // emptied along with the nodes.
        _aims.Clear();
        _unitAims.Clear();
        _destructions.Clear();
    }
    /// <summary>
    /// A zero vector cannot be normalised, so it falls back to world up.
    /// </summary>
    private Vector3 Up(Vector3 at) => at.LengthSquared() > 0f ? at.Normalized() : Vector3.Up;

    /// <summary>
    /// Resolves a combat reference to a world point, or null when the object is unknown here. With
    /// muzzle set it aims at the firing point instead of the body.
    /// </summary>
    private Vector3? WorldOf(CombatRef r, bool muzzle = false)
    {
        if (_net?.Client is not { } client || _surface is null) return null;
        switch (r.Kind)
        {
            case CombatRefKind.Unit:
                if (!client.Units.TryGetValue(r.Id, out var unit)) return null;
                var point = client.PositionOf(unit);
                var height = muzzle && unit.Kind == UnitKind.GunRover ? 1.35f : 0.6f;
                // Land units can ride shelves above the current planetary radius. Use the
                // same solid raster surface as their render and weapon muzzle so traces do
                // not start below a rising ramp.
                return Conv.ToGd(point).Normalized() * (_surface.Radius + _surface.GroundHeight(point) + height);
            case CombatRefKind.Stray:
                return _hostileView?.StrayPosition(r.Id);
            default:
                // A shell leaves the revolving breech; the straight muzzle bay is only the
                // fallback for a barrel whose breech articulation is unavailable.
                if (muzzle)
                    if (_placement?.Part(r.Id, "M_Muzzle_0") is { } breech) return breech.GlobalPosition;
                    else if (_placement?.Part(r.Id, "M_Muzzle_L") is { } bay) return bay.GlobalPosition;
                if (_placement?.Shown(r.Id) is not { } body) return null;
                // The point is raised along local up by 3.5 for a muzzle or 2 for the body.
                return body.GlobalPosition + Up(body.GlobalPosition) * (muzzle ? 3.5f : 2f);
        }
    }

    // Weapon and damage events are transient overlays on objects the client already knows;
    // they create nothing and decide nothing.
    private void OnCombatEvents(IReadOnlyList<CombatEventRecord> events)
    {
        // Events arriving before the first UpdateCombat, or after a reset, are dropped.
        if (_combatFx is null) return;
        foreach (var e in events)
            switch (e.Op)
            {
                case CombatEventOp.Aim:
                    // Structure aims feed TurnDefences and unit aims feed UnitAimPoint; a newer
                    // record overwrites the older one.
                    if (e.Shooter.Kind == CombatRefKind.Structure) _aims[e.Shooter.Id] = e.Target;
                    else if (e.Shooter.Kind == CombatRefKind.Unit) _unitAims[e.Shooter.Id] = e.Target;
                    break;
                case CombatEventOp.Hit:
                    // A shelled weapon's flight is drawn by the Shell op, so its hit adds only a
                    // spark at the target.
                    if (Shelled(e.Shooter))
                    {
                        if (WorldOf(e.Target) is { } landingPoint) _combatFx.Spark(landingPoint, 0.5f);
                    }
                    else
                    {
                        // A direct hit also refreshes the aim, so turrets track even when Aim
                        // records are missed.
                        if (e.Shooter.Kind == CombatRefKind.Structure) _aims[e.Shooter.Id] = e.Target;
                        else if (e.Shooter.Kind == CombatRefKind.Unit) _unitAims[e.Shooter.Id] = e.Target;
                        if (WorldOf(e.Shooter, true) is { } muzzle && WorldOf(e.Target) is { } hit)
                        {
                            bool hostile = e.Shooter.Kind == CombatRefKind.Stray;
                            // Stray shooters get the hostile tracer colour and no muzzle spark.
                            _combatFx.Tracer(muzzle, hit, hostile ? HostileView.HostileColor : null);
                            if (!hostile) _combatFx.Spark(muzzle, 0.3f);
                        }
                    }
                    break;
                case CombatEventOp.Shell:
                    // A zero point counts as no point, and the event is skipped.
                    if (_surface != null && e.Point != default && WorldOf(e.Shooter, true) is { } launch)
                        _combatFx.Shell(launch, Grounded(e.Point), e.Extra * 0.1f, Up(launch));
                    break;

                case CombatEventOp.Impact:
                    if (_surface != null && e.Point != default)
                    {
                        var at = Grounded(e.Point);
                        // Extra is floored at 1, so a zero byte still draws an impact.
                        _combatFx.Impact(at, Math.Max((byte)1, e.Extra), Up(at));
                    }
                    break;

                case CombatEventOp.Destroyed:
                    if (_surface != null && e.Point != default)
                    {
                        // This is Grounded without the null-forgiving operator; the surface check
                        // above covers it.
                        var at = Conv.ToGd(e.Point).Normalized() * (_surface.Radius + _surface.GroundHeight(e.Point));
                        PlayDestruction(at);
                    }
                    break;
            }
    }
    /// <summary>
    /// Only structures whose catalog weapon has a positive ShellSpeed count; units and strays never
    /// do.
    /// </summary>
    private bool Shelled(CombatRef shooter)
    {
        var client = _net?.Client;
        return shooter.Kind == CombatRefKind.Structure && client is not null
            && client.Structures.TryGetValue(shooter.Id, out var structure)
            && StructureCatalog.Get(structure.Kind).Weapon is { ShellSpeed: > 0 };
    }

    /// <summary>
    /// Callers check _surface before calling this.
    /// </summary>
    private Vector3 Grounded(Vec3d p) =>
        Conv.ToGd(p).Normalized() * (_surface!.Radius + _surface.GroundHeight(p));

    private void OnWreckAdded(RemoteWreck w)
    {
        // Wrecks that are not fresh get no blast.
        if (!w.Fresh || _surface is null) return;
        PlayDestruction(Conv.ToGd(w.Position).Normalized() * (_surface.Radius + _surface.GroundHeight(w.Position)));
    }

    private void PlayDestruction(Vector3 at)
    {
        // Blasts older than 3 s of combat clock are forgotten. A new one within 4 units of a
        // recent one is skipped, so a Destroyed event and a fresh wreck for the same kill make one
        // blast.
        _destructions.RemoveAll(d => _combatClock - d.Clock > 3.0);
        foreach (var previous in _destructions)
            if (previous.At.DistanceTo(at) < 4.0f) return;   // one blast per event, not three
        _destructions.Add((at, _combatClock));
        _combatFx?.Destruction(at, Up(at));
    }

    private void OnCombatNotice(CombatNotice notice) =>
        _ui?.ShowCombatNotice(notice, _net?.Client, _envTimer < 15.0);

    private void PlayHuskExplosion(int id, CellId anchor, StructureKind kind)
    {
        if (_surface is null || _placement is null || _combatFx is null) return;
        // The placed model's site frame gives the exact size and height. Without it, the blast is
        // sized from the catalog footprint: width 3 at cell size 4 gives a 12 by 12 blast, an
        // unknown kind gets 8, and the height is 3.
        if (_placement.SiteFrame(id) is { } frame)
            _combatFx.Explosion(_placement.ToGlobal(frame.At), frame.Up, frame.Size, frame.Height);
        else
        {
            var point = _surface.Grid.CellCenter(anchor);
            var at = Conv.ToGd(point).Normalized() * (_surface.Radius + _surface.GroundHeight(point));
            var width = StructureCatalog.IsValid(kind)
                ? (float)(StructureCatalog.Get(kind).Footprint.Width * _surface.Grid.CellSize) : 8f;
            _combatFx.Explosion(at, Up(at), new Vector2(width, width), 3f);
        }
    }

    // Turn each armed structure toward its aim: battery yaw about the local up, the cannon's
    // pitch on its axle, both capped per second.
    private void TurnDefences(PlanetClient client, double delta)
    {
        if (_placement is null || _aims.Count == 0) return;
        // Lost ids are gathered and removed after the loop, because removing from a dictionary
        // while enumerating it throws.
        var lost = new List<int>();
        foreach (var (id, aim) in _aims)
        {
            // The structure is gone or has no weapon, so it has nothing to turn.
            if (!client.Structures.TryGetValue(id, out var s) ||
                StructureCatalog.Get(s.Kind).Weapon is not { } weapon)
            {
                lost.Add(id);
                continue;
            }
            // The stray being aimed at has left the hostile list.
            if (aim.Kind == CombatRefKind.Stray && !client.Hostiles.ContainsKey(aim.Id))
            {
                lost.Add(id);
                continue;
            }
            var yaw = _placement.Part(id, StructureModels.YawNode(s.Kind));
            // A missing part or target skips this frame but keeps the aim, so it is retried next
            // frame.
            if (yaw is null) continue;
            if (WorldOf(aim) is not { } target) continue;
            if (((Node)yaw).GetParent() is not Node3D parent) continue;
            var local = parent.ToLocal(target);
            // The heading comes from the target's offset in the parent's space. The negated terms
            // make a target straight down -Z give 0.
            var wanted = Mathf.Atan2(-(local.X - yaw.Position.X), -(local.Z - yaw.Position.Z));
            // With no rate from the weapon, 360°/s is used. At 90°/s and a 0.016 s frame, the turn
            // is about 1.44° per frame.
            var cap = Mathf.DegToRad(weapon.YawDegreesPerSecond is > 0 ? (float)weapon.YawDegreesPerSecond : 360f) * (float)delta;
            // Wrapping makes the turn go the short way: wanted 170° against current -170° gives
            // -20°, not 340°.
            var diff = Mathf.Wrap(wanted - yaw.Rotation.Y, -Mathf.Pi, Mathf.Pi);
            yaw.Rotation = new Vector3(0f, yaw.Rotation.Y + Mathf.Clamp(diff, -cap, cap), 0f);
            var pitch = _placement.Part(id, StructureModels.PitchNode(s.Kind));
            if (pitch is null) continue;
            // The target is taken in yaw space, relative to the pitch node's position.
            var axle = yaw.ToLocal(target) - pitch.Position;
            bool shell = s.Kind == StructureKind.FieldBattery;
            // The field battery lobs, so its elevation comes from horizontal range; other weapons
            // point along the direct line.
            float elevation = shell
                ? CombatFx.ShellElevation(new Vector2(axle.X, axle.Z).Length())
                : Mathf.Atan2(axle.Y, new Vector2(axle.X, axle.Z).Length());
            // The battery is held to 0–63° and other weapons to -5–80°.
            elevation = Mathf.Clamp(
                elevation,
                Mathf.DegToRad(shell ? 0f : -5f),
                Mathf.DegToRad(shell ? 63f : 80f));
            // Pitch turns at up to 10°/s for the battery and 60°/s for other weapons, scaled by
            // the frame time.
            var pitchCap = Mathf.DegToRad(shell ? 10f : 60f) * (float)delta;
            pitch.Rotation = new Vector3(pitch.Rotation.X + Mathf.Clamp(elevation - pitch.Rotation.X, -pitchCap, pitchCap), 0f, 0f);
        }
        foreach (var gone in lost) _aims.Remove(gone);
    }

    private static string? ControlGroupsPath =>
        GameSettings.FilePath is { } path ? Path.Combine(Path.GetDirectoryName(ProjectSettings.GlobalizePath(path)) ?? "", "control-groups.cfg") : null;
    private static ControlGroups LoadControlGroups(int player, string planet)
    {
        if (ControlGroupsPath is not { } path) return new();
        var file = new ConfigFile();
        // A missing or unreadable file gives empty groups. Entries live in section player-{id}
        // under the planet key, with an empty default.
        return file.Load(path) != Error.Ok ? new() : ControlGroups.Load(file.GetValue($"player-{player}", planet, "").AsString());
    }
    private static void SaveControlGroups(int player, string planet, ControlGroups groups)
    {
        if (ControlGroupsPath is not { } path) return;
        var file = new ConfigFile();
        // The existing file is loaded first so entries for other players and planets survive; a
        // failed load just starts from empty.
        file.Load(path);
        file.SetValue($"player-{player}", planet, groups.Save());
        if (file.Save(path) != Error.Ok) GD.PushWarning("control groups not saved to " + path);
    }

    // True once a server address or offline mode is wired; until then the menu is the only
    // thing to show.
    private bool Online => _net is not null;
    // True when the game launched with only menu switches; the online networking and
    // scene are built only when a game actually begins.
    public static bool MenuOnly { get; private set; }

    private void StartMusic(bool enabled)
    {
        if (!enabled) return;
        // Deferred, then guarded, because the node may have left the tree by the time it runs.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
            MusicDirector.Ensure(GetTree());
            // Hover/click/buy feedback: the same menu-level effect in every scene.
            InterfaceAudio.Ensure(GetTree());
        }).CallDeferred();
    }

    public override void _Ready()
    {
        foreach (var raw in OS.GetCmdlineUserArgs())
        {
            // Leading dashes are trimmed and the arg is split at the first '='; a bare flag
            // becomes "true". For example, --hud=off gives hud → off, and a repeated key keeps its
            // last value.
            var parts = raw.TrimStart('-').Split('=', 2);
            _args[parts[0]] = parts.Length > 1 ? parts[1] : "true";
        }
        // Music is decided before menu filtering, so it sees every arg.
        bool wantsMusic = MusicDirector.ShouldPlay(
            _args,
            DisplayServer.GetName() == "headless");
        if (MenuOnly)
            // Only menu switches open a window; a stray URL or flag must not start a game.
            foreach (var key in _args.Keys.ToList())
                if (Array.IndexOf(MenuSwitches, key) < 0) _args.Remove(key);
        StartSettings();
        StartMusic(wantsMusic);
        _env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.01f, 0.012f, 0.025f, 1f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.35f, 0.38f, 0.45f, 1f),
            AmbientLightEnergy = AmbientEnergy,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
        };
        SpaceSky.Apply(_env, StarSystems.Haven);
        if (_args.ContainsKey("grey"))                 // no colour data at all in the view
        {
            // Zero saturation turns the whole view grey.
            _env.AdjustmentEnabled = true;
            _env.AdjustmentSaturation = 0f;
        }
        AddChild(new WorldEnvironment { Environment = _env });

        _sun = new DirectionalLight3D { LightEnergy = SunEnergy, ShadowEnabled = false };
        AddChild(_sun);

        _camera = new OrbitCamera { Current = true };
        AddChild(_camera);
        // Leaving is deferred out of the camera's signal handler.
        _camera.LeavePlanetRequested += () => Callable.From(BrowseSystem).CallDeferred();

        // Cut transition: an overlay above the 3D scene, below the UI.
        _cutLayer = new CanvasLayer { Name = "Cut", Layer = 0 };
        AddChild(_cutLayer);
        var canvasLayer = new CanvasLayer();
        AddChild(canvasLayer);
        // The HUD is shown unless hud=off.
        _hud = new Label { Position = new Vector2(12, 10), Visible = _args.GetValueOrDefault("hud") != "off" };
        _hud.AddThemeFontSizeOverride("font_size", 16);
        _hud.AddThemeColorOverride("font_shadow_color", Colors.Black);
        canvasLayer.AddChild(_hud);
        _miningCard = new MiningSurveyCard { Name = "MiningSurvey" };
        canvasLayer.AddChild(_miningCard);
        _card = new ShipCard { Name = "ShipCard" };
        _inspect = new InspectCard { Name = "InspectCard" };
        canvasLayer.AddChild(_card);
        canvasLayer.AddChild(_inspect);
        // Both cards send their orders through the same Order handler.
        _card.Ordered += Order;
        _inspect.Ordered += Order;
        // The friend or enemy choice is announced through the UI's Act together with the relation
        // change; without a UI nothing happens.
        _inspect.Social += (id, name, relation) => _ui?.Act(relation == Relation.Friend ? name + " is a friend" : name + " marked as enemy",
            () => _net!.Client!.SetRelation(id, name, relation));

        // Esc works anywhere: the game-wide menu sits on its own overlay layer.
        _menuLayer = new CanvasLayer { Name = "Menus", Layer = 40 };
        AddChild(_menuLayer);
        _esc = new EscMenu { Name = "EscMenu" };
        AddChild(_esc);
        _esc.MainMenuRequested += LeaveToMainMenu;
        _esc.QuitRequested += () => GetTree().Quit();

        // space starts offline space. With none of offline, planet, view or a password-less bench,
        // the game goes online; bench with a password also goes online. Anything else loads a
        // local planet.
        if (_args.TryGetValue("space", out var kind))
            StartOfflineSpace(kind, null);
        else if (!(_args.ContainsKey("offline") || _args.ContainsKey("planet") ||
                   _args.ContainsKey("view") || (_args.ContainsKey("bench") && !_args.ContainsKey("password"))))
            StartOnline();
        else
        {
            if (_args.TryGetValue("planet", out var named))
                _planetIndex = Math.Max(
                    0,
                    Worlds.All
                        .ToList()
                        .FindIndex(d => d.DisplayName.Equals(named, StringComparison.OrdinalIgnoreCase)));
            LoadPlanet(_planetIndex);
        }
    }

}
