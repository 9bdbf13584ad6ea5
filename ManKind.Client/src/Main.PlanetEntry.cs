/*
 * Carries the client from the star-system view onto a planet's ground view. While the ship is in
 * flight, Prefetch builds the destination's PlanetSurface on a worker thread, and DropPrefetch
 * holds back a run that is still going when the destination changes. BeginCut renders one still of
 * the system view into a one-shot SubViewport and listens for FramePostDraw. FinishCut then lays
 * that still, or a plain cover, over the screen and calls OnPlanetReady, which replaces the system
 * view with the renderer, ocean, placement tools and, online, the unit and selection views.
 * UpdateCut holds the cover until the terrain settles, fades it out and starts the camera glide,
 * and EndCut tears down whatever part of the cut exists. BeginCut must run before FinishCut,
 * because FinishCut reads _capture without checking it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using ManKind.Net;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

public partial class Main : Node3D
{
    /// <summary>Watch the leg's destination while in flight: when it is an archived planet, generate
    /// its geometry on a worker thread so the cut that ends the leg pays no geometry cost. A
    /// prefetch dropped earlier for the same planet is adopted again instead of generated twice.</summary>
    private void Prefetch()
    {
        // A held-back generation is released once it finishes, so only a still-running one can be
        // adopted. Releasing it also lifts the block it places on new prefetches at the return
        // check below.
        if (_prefetchDropped is { } dropped && dropped.Task.IsCompleted) _prefetchDropped = null;
        // _prefetchDoneMs stays 0 until the running generation is first seen complete, then keeps
        // that tick. Every path that replaces or adopts _prefetch resets it to 0.
        if (_prefetch is { } running && running.Task.IsCompleted && _prefetchDoneMs == 0)
            _prefetchDoneMs = Godot.Time.GetTicksMsec();
        // The destination is only watched while the live, unfrozen space view is shown and its
        // node has not been freed.
        if (_state != SpaceViewState.Space || _system is not { Frozen: false } view
            || !GodotObject.IsInstanceValid(view)) return;
        // A missing source, ship table or entry for this player means there is no flight plan to
        // follow.
        var ship = view.Source?.Ships is { } ships && ships.TryGetValue(view.MyPlayerId, out var mine)
            ? mine : null;
        if (ship == null) return;
        var landingPlanet = LandingPlanet(view.Layout, ship.Plan);
        // A prefetch held for another planet is dropped, and so is one held when the plan no
        // longer lands anywhere (landingPlanet null).
        if (_prefetch is { } held && held.Planet != landingPlanet) DropPrefetch();
        if (landingPlanet != null && _prefetch == null
            && _prefetchDropped is { } back && back.Planet == landingPlanet
            && !back.Task.IsFaulted)
        {
            // The destination is a planet whose generation was dropped earlier: adopt it rather
            // than generating it a second time. A faulted task is discarded.
            _prefetch = back;
            _prefetchDropped = null;
            _prefetchDoneMs = 0;
        }

        // No new generation starts while a dropped one still runs. Because DropPrefetch only fills
        // _prefetchDropped from _prefetch, the two fields never hold a task at the same time.
        if (landingPlanet == null || _prefetch != null || _prefetchDropped != null) return;
        // A planet id that Worlds does not know gets no prefetch.
        if (Worlds.ById(landingPlanet) is not { } definition) return;
        _prefetch = (landingPlanet, Task.Run(() =>
                    new PlanetSurface(TerrainGenerator.GenerateGeometry(definition))),
                Godot.Time.GetTicksMsec());
        _prefetchDoneMs = 0;
    }

    /// <summary>The archived planet a flight plan's arrival leg lands on, or null when the target is
    /// no landable planet or the plan never arrives.</summary>
    private static string LandingPlanet(SpaceLayout layout, FlightPlan plan)
    {
        // A Target of 255, or any index past the end of Bodies, yields null. With 4 bodies,
        // Targets 4 and 255 both return null.
        if (plan.Target == 255 || plan.Target >= layout.Bodies.Count) return null;
        var body = layout.Bodies[plan.Target].Body;
        if (body.Kind != BodyKind.Planet || !body.Landable || body.PlanetId == null) return null;
        // The target planet counts only if some leg of the plan is a Land leg, so a plan that
        // merely flies to a landable planet returns null.
        return plan.Legs.Any(l => l.Kind == LegKind.Land) ? body.PlanetId : null;
    }

    /// <summary>Drop the prefetch for a destination that changed: a generation still running is held
    /// back in case a later plan returns to it; a finished one is let go.</summary>
    private void DropPrefetch()
    {
        // A finished or faulted task is let go. Only a running one is kept, so Prefetch can adopt
        // it if a later plan returns to the same planet.
        if (_prefetch is { } task && !task.Task.IsCompleted) _prefetchDropped = task;
        _prefetch = null;
        _prefetchDoneMs = 0;
    }

    /// <summary>Begin the system-to-ground cut: a one-shot viewport renders the system view's current
    /// frame through a copy of its camera, so the planet can open under that still.</summary>
    private void BeginCut(PlanetSurface surface)
    {
        // The view is captured in a local so the deferred copy below works on the view that was
        // current when the cut began, even if _system changes before it runs.
        var warmed = _system;
        var main = GetViewport();
        _cutSurface = surface;
        _captureDrawn = false;
        _captureWaited = 0;
        // Sharing the main viewport's World3D makes it draw the same scene, and copying the
        // anti-aliasing and scaling settings makes the still match the live picture.
        // UpdateMode.Once renders a single frame.
        _capture = new SubViewport
        {
            Name = "CutCapture",
            World3D = main.World3D,
            Size = (Vector2I)main.GetVisibleRect().Size,
            Msaa3D = main.Msaa3D,
            ScreenSpaceAA = main.ScreenSpaceAA,
            UseTaa = main.UseTaa,
            Scaling3DMode = main.Scaling3DMode,
            Scaling3DScale = main.Scaling3DScale,
            TransparentBg = false,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Once,
        };
        // The environment and field of view are copied now. The transform and clip planes are
        // copied by the deferred call below.
        var camera = new Camera3D
        {
            Environment = warmed.Camera.Environment,
            Fov = warmed.Camera.Fov,
            Current = true,
        };
        _capture.AddChild(camera, false, Node.InternalMode.Disabled);
        AddChild(_capture, false, Node.InternalMode.Disabled);

        // Deferred: the system camera's transform is copied once the current step has finished.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(camera) || !GodotObject.IsInstanceValid(warmed)) return;
            camera.GlobalTransform = warmed.Camera.GlobalTransform;
            camera.Near = warmed.Camera.Near;
            camera.Far = warmed.Camera.Far;
        }).CallDeferred();
        // _captureHooked records the subscription so Unhook removes the handler only while it is
        // attached.
        RenderingServer.FramePostDraw += CaptureDrawn;
        _captureHooked = true;
    }

    /// <summary>
    /// Runs after a drawn frame. It unsubscribes at once so it fires only once, and marks the
    /// capture as readable for FinishCut.
    /// </summary>
    private void CaptureDrawn()
    {
        Unhook();
        _captureDrawn = true;
    }

    /// <summary>
    /// May be called any number of times; the flag makes the handler removal happen only while
    /// subscribed.
    /// </summary>
    private void Unhook()
    {
        if (!_captureHooked) return;
        RenderingServer.FramePostDraw -= CaptureDrawn;
        _captureHooked = false;
    }

    /// <summary>Put the captured frame, or a plain cover when there is none, over the screen and open
    /// the planet under it.</summary>
    private void FinishCut()
    {
        var surface = _cutSurface;
        _cutSurface = null;
        Unhook();
        // The texture is read back only if a post-draw callback was seen; otherwise image is null
        // and the plain cover is used. The using disposes the image once the ImageTexture has been
        // made from it.
        using var image = _captureDrawn ? _capture.GetTexture().GetImage() : null;
        _capture.QueueFree();
        _capture = null;
        if (image != null && !image.IsEmpty())
        {
            _cutFrame = new TextureRect
            {
                Name = "CutFrame",
                Texture = ImageTexture.CreateFromImage(image),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
        }
        else
        {
            // The frame did not come back: the ground view fades in from a plain cover instead.
            GD.PrintErr("The landing cut's frame could not be captured: the planet opens under a plain cover");
            _cutFrame = new ColorRect
            {
                Name = "CutFrame",
                Color = _env.BackgroundColor,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
        }
        // The cover fills the screen on _cutLayer. A _cutHeld of 0 and a _cutFading of -1 put
        // UpdateCut into its hold phase.
        _cutFrame.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _cutLayer.AddChild(_cutFrame, false, Node.InternalMode.Disabled);
        _cutHeld = 0;
        _cutFading = -1;
        // The ground scene is built beneath the cover, so it is never seen half-made.
        OnPlanetReady(surface);
    }

    /// <summary>
    /// Two phases: while _cutFading is negative the cover is held, after that it fades. Nothing
    /// happens when no cover exists.
    /// </summary>
    private void UpdateCut(double delta)
    {
        if (_cutFrame == null) return;
        if (_cutFading < 0)
        {
            _cutHeld += delta;
            // The view counts as settled once the renderer shows chunks and either reports Settled
            // or the hold has passed CutHoldSeconds.
            var settled = _renderer is { VisibleChunks: > 0 } r && (r.Settled || _cutHeld > CutHoldSeconds);
            // After 5 seconds of holding the fade starts anyway, even if no chunk is visible yet.
            if (!settled && _cutHeld < 5) return;
            _cutFading = 0;
            GD.Print($"Cut to {Worlds.All[_planetIndex].DisplayName}: " +
                (_cutFrame is ColorRect ? "the plain cover" : "the last space frame")
                + $" held {_cutHeld:0.00} s over {_renderer?.VisibleChunks ?? 0} chunks, then a "
                + $"{CutFadeSeconds:0.0} s fade and a {CutGlideSeconds:0.0} s glide");
            return;
        }
        _cutFading += delta;
        // Alpha falls linearly from 1 to 0 over CutFadeSeconds. If CutFadeSeconds were 2, then 0.5
        // s into the fade gives a = 1 - 0.25 = 0.75.
        var a = 1f - (float)Math.Clamp(_cutFading / CutFadeSeconds, 0, 1);
        _cutFrame.Modulate = new Color(1, 1, 1, a);
        // Only when the cover is fully transparent is it freed and the glide started, so the glide
        // always follows the fade.
        if (a > 0) return;
        _cutFrame.QueueFree();
        _cutFrame = null;
        _camera.Glide(CutGlideSeconds);
    }

    /// <summary>
    /// Each step checks before acting, so this can run at any phase of a cut, or when none began,
    /// and leaves no handler, viewport or cover behind.
    /// </summary>
    private void EndCut()
    {
        Unhook();
        if (_capture != null)
        {
            _capture.QueueFree();
            _capture = null;
        }
        _cutSurface = null;
        _cutFrame?.QueueFree();
        _cutFrame = null;
    }

    /// <summary>The system view's camera carried over to the ground, scaled to the planet's own
    /// radius, when the planet is in front of that camera and on screen; null when the camera is
    /// inside it, behind it, or the planet lies off screen.</summary>
    private Transform3D? OpeningFrom(SystemView view, PlanetSurface surface)
    {
        var planet = view.Layout.PlanetOf(Worlds.All[_planetIndex].Id);
        if (planet == null) return null;
        var camera = view.Camera;
        var transform = camera.GlobalTransform;
        // The layout's centre and radius are divided by 1000 so they can be compared with the
        // system camera's transform.
        var centre = Conv.ToGd(planet.Centre) / 1000f;
        var radius = (float)(planet.Radius / 1000d);
        var offset = transform.Origin - centre;
        // A camera closer than 1.05 radii to the centre counts as inside the planet.
        if (offset.Length() < radius * 1.05f || camera.IsPositionBehind(centre)) return null;
        var screen = GetViewport().GetVisibleRect();
        // The apparent radius in pixels is the screen distance between the projected centre and a
        // point one radius along the camera's right axis.
        var apparent = camera.UnprojectPosition(centre + transform.Basis.X * radius)
            .DistanceTo(camera.UnprojectPosition(centre));
        // The screen rect is grown by that radius, so a planet whose centre is just off screen
        // while its disc overlaps the screen still opens from this view.
        if (!screen.Grow(apparent).HasPoint(camera.UnprojectPosition(centre))) return null;
        // The offset is rescaled to the surface's radius, keeping the same distance in radii. A
        // camera 18 units from a 6-unit planet, opening onto a surface of radius 600, is placed
        // 1800 from its centre. The basis is orthonormalized to drop any scale.
        return new Transform3D(transform.Basis.Orthonormalized(), offset * (surface.Radius / radius));
    }

    /// <summary>Light the opening planet with its star as the system view does, and for a planet with
    /// air, put the system view's air shell around it, so the cut opens in the same look.</summary>
    private void KeepSpaceLight(SystemView view, PlanetSurface surface)
    {
        var definition = Worlds.All[_planetIndex];
        var planet = view.Layout.PlanetOf(definition.Id);
        if (planet == null) return;
        // The first star in the layout lights the planet; a layout without one keeps no space
        // light.
        var star = view.Layout.Bodies.FirstOrDefault(b => b.Body.Kind == BodyKind.Star);
        if (star == null) return;
        var towardSun = Conv.ToGd(star.Centre - planet.Centre) / 1000f;
        var distance = towardSun.Length();
        // Centres that coincide would give no direction and a division by zero.
        if (distance <= 0) return;
        var look = SpaceLooks.StarOf(star.Body);
        // The stored direction is a unit vector, and the energy is the star's light energy scaled
        // by its falloff at this distance.
        _cutLight = new CutLight(towardSun / distance, look.LightEnergy * SpaceLooks.StarLightAt(distance), look.Light);
        if (SpaceLooks.AirOf(definition) is not { } air) return;
        // This is the same view-to-surface ratio as OpeningFrom, so the shell's sun direction
        // matches the rescaled camera.
        var scale = surface.Radius / (float)(planet.Radius / 1000d);
        var shell = SpaceLooks.AirShell(air, towardSun * scale, PlanetGlobe.SketchOf(definition).HighGround);
        _cutAirMaterial = (ShaderMaterial)shell.MaterialOverride;
        _cutAirDensity = air.Density;
        // The shell is built at unit size under a node scaled by the surface radius.
        _cutAir = new Node3D { Name = "CutAir", Scale = Vector3.One * surface.Radius };
        _cutAir.AddChild(shell, false, Node.InternalMode.Disabled);
        AddChild(_cutAir, false, Node.InternalMode.Disabled);
    }

    private void DropCutLight()
    {
        _cutLight = null;
        _cutAir?.QueueFree();
        _cutAir = null;
        _cutAirMaterial = null;
    }

    /// <summary>The direction this player's column enters the planet from, or null when the system
    /// view does not hold the planet.</summary>
    private Vector3? EntryDirection(SystemView view)
    {
        var planet = view.Layout.PlanetOf(Worlds.All[_planetIndex].Id);
        if (planet == null) return null;
        return Conv.ToGd(planet.Column(view.MyPlayerId).EntryDirection);
    }

    /// <summary>
    /// Returns without building anything if the state is Space again by the time the surface is
    /// ready.
    /// </summary>
    private void OnPlanetReady(PlanetSurface surface)
    {
        if (_state == SpaceViewState.Space) return;
        SpaceSky.Apply(_env, StarSystems.Of(surface.Terrain.Definition.Id) ?? StarSystems.Haven);
        Transform3D? opening = null;
        Vector3? entry = null;
        // A cut is played only when neither the planet browser nor the galaxy map is open. Only
        // then is the orbit camera made current and held at the opening.
        var cut = _planetBrowse == null && _galaxyMap == null;
        DropCutLight();
        if (_system != null && GodotObject.IsInstanceValid(_system))
        {
            // The opening and entry are read before the system view is freed below, because both
            // need its camera and layout.
            opening = OpeningFrom(_system, surface);
            entry = EntryDirection(_system);
            if (cut && (opening != null || entry != null)) KeepSpaceLight(_system, surface);
        }
        if (_system != null)
        {
            _system.QueueFree();
            _system = null;
        }
        _offline = null;
        _camera.Current = cut;
        SetOrbitCamera(cut);
        _state = SpaceViewState.Planet;
        _surface = surface;
        AttachResourceKnowledge(surface);
        if (_args.TryGetValue("overlay", out var overlay) && Enum.TryParse<ResourceType>(overlay, true, out var resource))
            surface.SetOverlay(resource);
        EnsureSurveyOverlayState();
        _status = "";
        _viewClock = 0;
        _renderer = new PlanetRenderer();
        AddChild(_renderer, false, Node.InternalMode.Disabled);
        _renderer.Initialize(surface);
        // The ocean sphere is added only for planets whose land fraction is below 1.
        if (surface.Terrain.Definition.LandFraction < 1)
        {
            _ocean = new MeshInstance3D
            {
                Mesh = new SphereMesh
                {
                    Radius = surface.Radius,
                    Height = surface.Radius * 2f,
                    RadialSegments = 160,
                    Rings = 80,
                },
                MaterialOverride = PlanetSurface.OceanMaterial(),
            };
            AddChild(_ocean, false, Node.InternalMode.Disabled);
        }
        _placement = new PlacementTool();
        AddChild(_placement, false, Node.InternalMode.Disabled);
        _placement.Initialize(surface, _camera);
        _placement.AddChild(new PlacementOverlay
        {
            Surface = surface,
            Placement = _placement,
            Camera = _camera,
            Client = () => Online ? _net?.Client : null,
            PlayerId = _net?.PlayerId ?? 0,
            Selection = Online ? new Func<UnitSelection>(() => _selection) : null,
            Focus = () => _camera.Focus,
            FitMap = _args.ContainsKey("fit"),
            Name = "Overlay",
        }, false, Node.InternalMode.Disabled);
        _camera.PlanetRadius = surface.Radius;
        _camera.GroundHeight = v => surface.GroundHeight(Conv.ToSim(v));
        _camera.StopGlide();
        // The first look comes from the entry direction, or else from the "look" argument or its
        // default, at 2.3 radii.
        _camera.LookAtDirection(entry ?? OrbitDirection(), surface.Radius * 2.3f, null);
        var hold = opening;
        // The carried-over opening is preferred. With only an entry direction, the camera holds at
        // the transform just set by LookAtDirection.
        if (hold == null && entry != null) hold = _camera.GlobalTransform;
        if (cut && hold is { } from) _camera.HoldAt(from);

        // Globes are requested only for those planets of the system that Worlds knows.
        if (Online && GlobesOn && StarSystems.Of(Worlds.All[_planetIndex].Id) is { } system)
        {
            foreach (var id in system.PlanetIds)
            {
                if (Worlds.ById(id) is { } planet) PlanetGlobe.Request(planet, GlobeDetail);
            }
        }

        // Online with a welcome, the unit, ship and selection views are built, and the method
        // returns before the offline scripted view.
        if (Online && _net.Client.Welcome is { } welcome)
        {
            _unitView = new UnitView();
            AddChild(_unitView, false, Node.InternalMode.Disabled);
            _unitView.Initialize(_net.Client, surface, _net.PlayerId);
            var client = _net.Client;
            _shipView = NewShipView(surface, () => client.LandedShips,
                (owner, _) => client.ShipSite(owner, surface.Grid), _net.PlayerId);
            _placement.ConstructionState = client.ConstructionOf;
            _selection = new UnitSelection();
            _hud.GetParent().AddChild(_selection, false, Node.InternalMode.Disabled);
            _selection.Initialize(_net.Client, surface, _camera, _placement, _net.PlayerId);
            // The selection marker for a builder sits 0.8 above its transform's origin along its
            // own up axis, or is null when no transform is known.
            _selection.UnitVisualPosition = id =>
            {
                if (_unitView?.BuilderTransform(id) is not { } t) return null;
                return t.Origin + t.Basis.Y * 0.8f;
            };
            _selection.ShipModel = () => _shipView?.Shown(_net.PlayerId);
            _selection.ShipModelOf = owner => _shipView?.Shown(owner);
            _selection.StrayPosition = id => _hostileView?.StrayPosition(id);
            _selection.DisplayToggled += words => _ui?.Log(words);
            _unitView.AimOf = UnitAimPoint;
            _selection.SelectionChanged += (units, structure, ship) =>
                SurfaceSelectionChanged(client, _net.PlayerId, units, structure, ship);
            _selection.Ordered += SurfaceOrdered;
            _selection.Groups = LoadControlGroups(_net.PlayerId, welcome.PlanetId);
            _selection.GroupsChanged += () => SaveControlGroups(_net.PlayerId, welcome.PlanetId, _selection.Groups);
            _selection.CentreRequested += at => _camera.LookAtDirection(Conv.ToGd(at), _camera.Distance, null);
            // Building needs the planet view, no departure pending (_leavingFor negative) and a
            // selection that can build.
            _placement.BuildAllowed = () =>
                _state == SpaceViewState.Planet && _leavingFor < 0 && (_selection?.CanBuild ?? false);
            _placement.BuildTargetAllowed = (type, cell) => _selection?.CanBuildAt(type, cell) ?? false;
            // The target is checked again before the placement is sent through _ui.Act.
            _placement.RemotePlace = (type, cell, rot) =>
            {
                if (!(_selection?.CanBuildAt(type, cell) ?? false)) return;
                var kind = (StructureKind)type;
                _ui?.Act("built " + StructureCatalog.Get(kind).Name, () => _net.Client.PlaceStructure(kind, cell, rot));
            };
            if (_ui != null) _ui.SurveyPlacement = _placement;
            _ui?.SetMode(false, surface.Terrain);
            _ui?.SetSelection(Array.Empty<int>(), null, false);
            if (_net.Client.View.ShipLanded == null) _ui?.SelectTab("Ship", false);
            // The camera first looks at the arrival cell from distance 180. RestorePlayerCamera
            // may then replace that, and a held travel camera on the same browsed planet takes
            // precedence last.
            _camera.LookAtDirection(
                Conv.ToGd(surface.Grid.CellCenter(SurfaceArrivalFocus(welcome.SpawnHint, surface))),
                180f, Vector3.Up);
            RestorePlayerCamera(welcome);
            if (_travelCameraHeld && _planetBrowse?.DisplayedPlanetId == welcome.PlanetId
                && _planetBrowse.Camera is OrbitCamera browsed)
            {
                _camera.StopGlide();
                _camera.LookAtDirection(browsed.Focus, browsed.Distance, browsed.Heading);
            }
            if (_args.TryGetValue("bench", out var output))
            {
                // want is the auto-spawn count, or 0. With no count the benchmark starts once
                // _envTimer passes 3. With a count of 50 it waits until auto movement has happened
                // and 45 units exist, or until _envTimer passes 20. An output of "true" maps to an
                // empty path.
                var want = _args.TryGetValue("auto-spawn", out var spawn) && int.TryParse(spawn, out var count)
                    ? count : 0;
                AddChild(new Benchmark
                {
                    Camera = _camera,
                    Renderer = _renderer,
                    Radius = surface.Radius,
                    ColonyDirection = Conv.ToGd(surface.Grid.CellCenter(welcome.SpawnHint)),
                    PlanetName = Worlds.All[_planetIndex].DisplayName + " (online)",
                    OutputPath = output == "true" ? "" : output,
                    StartWhen = () => want == 0
                        ? _envTimer > 3
                        : _autoMoved && client.Units.Count >= want * 0.9 || _envTimer > 20,
                    UnitCount = () => client.Units.Count,
                }, false, Node.InternalMode.Disabled);
            }
            return;
        }

        // Offline, the scripted view is applied, and a benchmark is added only when the "bench"
        // argument is given.
        ApplyScriptedView();
        if (_args.TryGetValue("bench", out var path) && _renderer != null)
        {
            AddChild(new Benchmark
            {
                Camera = _camera,
                Renderer = _renderer,
                Radius = surface.Radius,
                ColonyDirection = Conv.ToGd(surface.Terrain.Deposits.First().Center),
                PlanetName = Worlds.All[_planetIndex].DisplayName,
                OutputPath = path == "true" ? "" : path,
            }, false, Node.InternalMode.Disabled);
        }
    }

    /// <summary>The direction the camera first looks at the planet from: the "look" argument's
    /// x,y,z, or a default from the upper right.</summary>
    private Vector3 OrbitDirection()
    {
        // Only a "look" value with exactly three comma-separated parts, read in invariant culture
        // such as "0.1,0.2,0.9", is used; any other count falls back to the default.
        var gaze = _args.GetValueOrDefault("look", "").Split(',');
        return gaze.Length == 3
            ? new Vector3(float.Parse(gaze[0], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(gaze[1], System.Globalization.CultureInfo.InvariantCulture),
                float.Parse(gaze[2], System.Globalization.CultureInfo.InvariantCulture))
            : new Vector3(0.45f, 0.55f, 0.7f);
    }
}
