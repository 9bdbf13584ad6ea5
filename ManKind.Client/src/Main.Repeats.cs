using System.Linq;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Client.Rendering.ShaderBake;
using ManKind.Client.SceneDefs;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Net;
using Godot;
using ManKind.Sim.Plans;
using ManKind.Sim;

namespace ManKind.Client;

/// <summary>The one play scene. Planet, space, and the lift between them share it: the
/// cube-sphere, three layers, the hull, the camera, and the network link all live once.
/// Earlier the planet and space were two scenes handing over, and the seam between them
/// was where the bugs lived; a transition is now only a change of what's being shown.
/// It watches the server for where the player is and, as the server does, goes quiet when
/// the screen isn't showing it, so leaving this scene drops the link.</summary>
public partial class Main : Node3D
{
    /// <summary>The travel camera should hold until selected ship visuals exist, but not forever if
    /// the roster's arrival delta is delayed or lost. Release after about one render-cache generation.
    /// </summary>
    private void RetainTravelCamera()
    {
        // The hold applies only while a travel is pending and its arrival has not been observed;
        // with no pending travel the camera is never held.
        _travelCameraHeld = _pending is not null && !_arrivalObserved;
        if (_travelCameraHeld)
        {
            // The camera hands off without a controller while held, so nothing drives it away from
            // the travel view before the ship is drawn.
            _camera.HandoffWithoutController = true;
        }
    }

    /// <summary>Refreshes the one remaining travel-camera requirement. A follow view is valid once
    /// its ordered selected ship is rendered—or when a safely stable planet renders none.</summary>
    private void RefreshTravelCamera()
    {
        // Nothing to assess once the hold is released, the pending travel is gone, or arrival was
        // already seen; this keeps a released camera from being held again here.
        if (!_travelCameraHeld || _pending is null || _arrivalObserved)
        {
            return;
        }

        CameraArrivalSupport support = CameraArrivalRules.Assess(
            _pending.Value.Mode,
            _pending.Value.TargetUnit,
            _lastPlanetId,
            _showLinks,
            UnitViewHasAvatar(_pending.Value.TargetUnit),
            _arrivalHoldClock,
            UnitViewCacheCurrent());
        // Any other assessment keeps the hold. It is released only when the target ship is drawn,
        // or when the planet is stable and renders no ship.
        if (support is CameraArrivalSupport.Settled or CameraArrivalSupport.StableEmpty)
        {
            _travelCameraHeld = false;
            _camera.HandoffWithoutController = false;
        }
    }

    private void EnsureUi()
    {
        // Focus counts as at the site when its direction is within about 5.7 degrees of the site
        // direction (cosine above 0.995). Online with no planet id yet, the haven site stands in
        // for the primary site.
        var atSite = _state == SpaceViewState.Planet && Conv.ToSim(_camera.Focus).Normalized().Dot((Online && _lastPlanetId == 0 ? HavenPresentation.Site : TerrainSite.Primary).Direction) > 0.995;
        var colonyView = _state == SpaceViewState.Planet && _ui is null && _system is null && _ocean is null && !_showLinks && !atSite;
        // Builds the interface only when it is missing or no longer matches the view: a colony
        // view waits for the auto flight, and an existing interface is kept unless it lacks the
        // system or ocean that the current view needs.
        if ((colonyView && !_autoFlown) || (_ui is not null && !((_system is null && !colonyView) || (_ocean is null && _showLinks))))
        {
            return;
        }
        _ui?.QueueFree();
        AddChild(_ui = _system is not null ? _system.AddComponent<Ui>() : new Ui());
        _ui.Post(_status);
        if (_hud == null && _showLinks && !_autoFlown)
        {
            AddChild(_hud = new ManKind.Client.Model.BuilderHud());
            // Build presses are ignored unless the planet is showing and no departure is under
            // way, which a negative _leavingFor marks.
            _hud.ColonyPressed += p => { if (_state == SpaceViewState.Planet && _leavingFor < 0) { _selection?.SelectCreated((int)ManKind.Sim.Simulation.UnitKind.Colony); _ui?.Log("aim at ground and click to found"); } };
            _hud.ColonyCanceled += () => _selection?.CancelBuild();
            _hud.StructurePressed += (p, rot) => { if (_state == SpaceViewState.Planet && _leavingFor < 0) _selection?.TryBuildStructure(p, rot); };
        }
        // Any earlier mining card is closed first, so at most one is open, and none remains off
        // the planet.
        _miningCard?.Close();
        if (_state == SpaceViewState.Planet && Online && _showLinks)
        {
            AddChild(_miningCard = new MiningCard());
        }
        if (_system != null)
        {
            _ui!.CameraWithoutExtraNudges();
            _ui.Credits(Simulation.BaseStartingCredits);
        }
        else if (_ui != null && !_showLinks)
        {
            _ui.CameraWithoutExtraNudges();
        }
        else
        {
            TrackMoves(_planetIndex);
        }
        // These handlers are attached on every rebuild, on the Ui just created, so each interface
        // gets one set.
        _ui!.ColonyRequested += () => { if (_state == SpaceViewState.Planet && _leavingFor < 0) _selection?.SelectCreated((int)UnitKind.Colony); };
        _ui.ColonyCanceled += () => _selection?.CancelBuild();
        _ui.StructureRequested += (k, rot) => { if (_state == SpaceViewState.Planet && _leavingFor < 0) _selection?.TryBuildStructure(k, rot); };
        // A target of zero asks for no citizenship; any other number asks for that many citizens.
        _ui.CitizensRequested += setTo => { if (_system == null && _net != null) _ui.Act(setTo == 0 ? "no one citizenship" : $"want {setTo} citizens", () => _net.Client.SetCitizens(0, setTo)); };
    }

    // --- how this scene reads from the network ---

    /// <summary>There are two views. Offline, the model loaded from Worlds.json is it. Online,
    /// the world the server is running is. In system mode it fills Global 0 and Global 1 as
    /// empty visible rooms, so the model's rooms stay out. In single-body mode it IS the
    /// planet, terrain included, and the model's own planet is out to make room.</summary>
    private void TrackMoves(int planet)
    {
        bool online = Online;
        PlanetClient? client = online ? _net?.Client : null;
        UnitSelection selection = _selection;
        WelcomeInfo welcome = _net!.Welcome!;
        PlanetSurface surface = _planets[planet];

        _ui!.SetSelectionProvider(
            () => _state == SpaceViewState.Planet && _leavingFor < 0 && (_selection?.CanBuild ?? false),
            (type, cell) => _selection?.CanBuildAt(type, cell) ?? false,
            (type, cell, rot) =>
            {
                if (_selection?.CanBuildAt(type, cell) ?? false)
                {
                    // The type arrives as an int and is narrowed through byte to StructureKind, so
                    // only its low byte names the structure.
                    _ui?.Act($"built {StructureCatalog.Get((StructureKind)(byte)type).Name}", () => _net.Client.PlaceStructure((StructureKind)(byte)type, cell, rot));
                }
            });
        // Who owns which ship, by alliance: the same reading as the space screen's
        // Friends/Enemies lists, applied per ship instead of per player.
        _ui.IsFriend = owner => owner == 0 || (_net?.Client.Chart.GetRelation(owner) ?? Relation.None) == Relation.Friendly;
        // Control groups are saved per player and per planet from the welcome, so groups from one
        // planet do not load on another.
        void save() => SaveControlGroups(_net.PlayerId, welcome.PlanetId, _selection.Groups);
        selection.Reset(
            () => Online ? _net?.Client : null,
            () => _selection,
            () => _camera.Focus,
            surface.Grid,
            v => surface.GroundHeight(Conv.ToSim(v)),
            // Ordering sites are facts about the system, but drawing one's ring has to know the
            // screen has landed, which worlds map 1:1 to the ships here. This answers that from
            // the one rendered body, player ships in the structures listing and the hostiles on
            // top, so an order shows wherever the ship is the server has it at.
            unit =>
            {
                var rendered = _unitView?.BuilderTransform(unit);
                // The order ring is lifted 0.8 along the ship's own up axis. It is null while the
                // ship has no rendered pose, so no ring is drawn for it.
                return rendered is { } pose ? pose.Origin + pose.Basis.Y * 0.8f : (Vector3?)null;
            },
            () => _shipView?.Shown(_net.PlayerId),
            owner => _shipView?.Shown(owner),
            // A stray that isn't rendered yet is one the streaming cache hasn't learned; the first
            // click lands nothing and the second works once the body is drawn.
            unit => _hostileView?.StrayPosition(unit),
            words => _ui?.Log(words),
            save,
            at => _camera.LookAtDirection(Conv.ToGd(at), _camera.Distance));

        if (client != null)
        {
            void newShip(int owner, bool aboard)
            {
                // Desk, deterministic test bots, and keyed-off dual runs land quietly. Their auto
                // pick rebuilds the attacker action bar and would leave a keyboard active for a
                // client the user is not using.
                // A dual run reflects on one window and actuates from the other, so its attack
                // target must follow a starter ship the other window lands, not only its own.
                if ((_deskMode || BotArgAvailable() || _starterShipSelectionPending)
                    && ((owner == _net.PlayerId && !_autoSelected) || (DualRunNotePath.Length > 0 && !_deskMode && !BotArgAvailable())))
                {
                    _autoSelected = true;
                    _selection.SelectOwned(owner);
                }

                // Only the starting ship's own screen drops the soldier.
                if (!aboard || owner != _net.PlayerId || _autoSpawned)
                {
                    return;
                }
                _autoSpawned = true;
                if (!_deskMode && !_marchOut)
                {
                    // Marching out and desk mode skip the test loadout.
                    _ui?.Act("test soldiers", () => _net.Client.MaintainLoadOut(6, 2, 0));
                }
            }

            // The roster arrives after the map, so any aboard ships were on the wire before this
            // handler existed. The first observation of a roster picks the starter; otherwise a
            // client that loses the race leaves its camera on a ship it does not have.
            if (!_autoSelected && _deskMode)
            {
                // A dual run reflects on one window and actuates from the other, so its attack
                // target must follow a starter ship that lands after the roster does, not only one
                // already aboard when this ran.
                if ((DualRunNotePath.Length > 0 || BotArgAvailable() || _starterShipSelectionPending) && selection.SelectOwned(client.PlayerId))
                {
                    _autoSelected = true;
                }
                else
                {
                    client.Units.Changed += () =>
                    {
                        if (!_autoSelected && ((DualRunNotePath.Length > 0 && !BotArgAvailable()) || _starterShipSelectionPending) && _selection.SelectOwned(client.PlayerId))
                        {
                            _autoSelected = true;
                        }
                    };
                }
            }
            // Subscribed after the roster check, so ships already aboard are covered by that
            // check, and later arrivals are covered here.
            client.Units.ShipAdded += newShip;
        }
    }
}
