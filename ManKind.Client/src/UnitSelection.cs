using Godot;
using ManKind.Net;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Units;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ManKind.Client;

/// <summary>Click and drag selection of mobile units, with right-click orders for the selected units.</summary>
public partial class UnitSelection : Control
{
    private PlanetClient? _client;
    private PlanetSurface? _surface;
    private Camera3D? _camera;
    private PlacementTool? _placement;
    private int _me;
    private Vector2? _dragFrom;
    private Vector2? _rightFrom;
    private Vector2 _dragTo;
    private Vector2? _pointer;
    private bool _rightDragged;
    private bool _leftReleased, _rightReleased;
    private const int OwnShipToken = int.MinValue;                 // unit ids are never negative
    /// <summary>Whether the map takes selection input.</summary>
    public bool Enabled { get; set; } = true;
    public HashSet<int> Selected { get; } = new();
    public ControlGroups Groups { get; set; } = new();
    private readonly HashSet<int> _lastSoundUnits = [];
    private System.Func<CellId, bool>? _moveClick;
    /// <summary>The active player's own ship model, for selecting it.</summary>
    public System.Func<Node3D?> ShipModel { get; set; } = () => null;
    public System.Func<int, Vector3?>? UnitVisualPosition { get; set; }
    public int? SelectedStructureId { get; private set; }
    public bool ShipSelected { get; private set; }
    public bool BoxSelecting => _dragFrom is Vector2 from && from.DistanceTo(_dragTo) >= 6f;
    public BuildingSelectionStatus? SelectedBuildingIndicator => _client is { } client && SelectedStructureId is int id &&
                                                                 client.Structures.TryGetValue(id, out var s)
        ? BuildingSelectionStatus.Of(s, _me, client.View.Statuses.GetValueOrDefault(id), client.View.Settlers)
        : null;
    public System.Func<int, Node3D?>? ShipModelOf { get; set; }
    public System.Func<int, Vector3?>? StrayPosition { get; set; }
    public event System.Action<string>? DisplayToggled;
    public event System.Action<SurfaceOrder>? Ordered;
    public event System.Action<IReadOnlyCollection<int>, int?, bool>? SelectionChanged;
    public event System.Action? GroupsChanged;
    public event System.Action<Vec3d>? CentreRequested;
    public PlanOp? PlanArmed => _planClick != null && _placement!.ClickOverride == _planClick ? _planOp : null;

    /// <summary>Something the active player controls that can build: their own landed ship while it is not moving, or
    /// a selected builder vehicle.</summary>
    public bool CanBuild => _client is not null &&
        ((ShipSelected && _client.View.ShipLanded is not null && !_client.ShipMoving(_me)) ||
         Selected.Any(id => _client.Units.TryGetValue(id, out var u) && u.Owner == _me && u.Kind == UnitKind.GroundBuilder));

    /// <summary>Whether the selected ship or a selected builder reaches the target cell for that structure type.</summary>
    public bool CanBuildAt(int type, CellId target)
    {
        // A type outside the placement list can build nothing.
        if (_client is null || type < 0 || type >= PlacementTool.Types.Length) { return false; }
        var kind = (StructureKind)type;
        var at = _surface!.Grid.CellCenter(target);
        // The ship builds from the cell it landed on, not from where its model is drawn.
        if (ShipSelected && !_client.ShipMoving(_me) && _client.View.ShipLanded is { } landed &&
            StructureCatalog.BuilderReaches(true, kind, (_surface.Grid.CellCenter(landed) - at).Length * _surface.Radius))
            { return true; }
        return Selected.Any(id => _client.Units.TryGetValue(id, out var u) && u.Owner == _me && u.Kind == UnitKind.GroundBuilder &&
            StructureCatalog.BuilderReaches(false, kind, (_client.PositionOf(u) - at).Length * _surface.Radius));
    }
    public bool MoveArmed => _moveClick is not null && _placement!.ClickOverride == _moveClick;

    public void Initialize(PlanetClient client, PlanetSurface surface, Camera3D camera, PlacementTool placement, int me)
    {
        _client = client; _surface = surface; _camera = camera; _placement = placement; _me = me;
        // The control covers the whole screen but ignores the mouse, so the ghost gets the clicks;
        // selection comes only through unhandled input.
        MouseFilter = MouseFilterEnum.Ignore;     // clicks on empty map fall through to the construction ghost
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// <summary>Selection and movement compete with the construction ghost for the same clicks, so they stand down
    /// while a structure or vehicle is being placed - which also puts a right-click back where it has always meant
    /// "cancel".</summary>
    private bool Active => _placement!.SelectedType < 0 && _placement.ClickOverride is null;

    public void CancelDrag()
    {
        _dragFrom = null; _rightFrom = null; _rightDragged = false;
        _leftReleased = _rightReleased = false;
        QueueRedraw();
    }

    /// <summary>Drops the whole selection.</summary>
    public void ClearSelection()
    {
        Selected.Clear(); SelectedStructureId = null; ShipSelected = false;
        if (MoveArmed) { _placement!.ClickOverride = null; }
        CancelDrag();
        Changed();
    }

    /// <summary>Makes the active player's own ship exclusively selected, without offering it a destination yet.</summary>
    public bool SelectOwnShip()
    {
        if (_client is null || _client.View.ShipLanded is null || ShipModel() is not { } ship ||
            !Godot.GodotObject.IsInstanceValid(ship))
        {
            return false;
        }
        Selected.Clear(); SelectedStructureId = null; ShipSelected = true;
        Changed();
        return true;
    }

    /// <summary>Selects one owned vehicle on its own.</summary>
    public bool SelectOwnedUnit(int id)
    {
        if (_client is null || !_client.Units.TryGetValue(id, out var u) || u.Owner != _me) { return false; }
        Selected.Clear(); Selected.Add(id); SelectedStructureId = null; ShipSelected = false;
        if (MoveArmed) { _placement!.ClickOverride = null; }
        CancelDrag();
        Changed(playSound: true);
        return true;
    }

    /// <summary>Selects one owned structure on its own.</summary>
    public bool SelectOwnedStructure(int id)
    {
        if (_client is null || !_client.Structures.TryGetValue(id, out var s) || s.Owner != _me) { return false; }
        Selected.Clear(); SelectedStructureId = id; ShipSelected = false;
        if (MoveArmed) { _placement!.ClickOverride = null; }
        CancelDrag();
        Changed(playSound: true);
        return true;
    }

    /// <summary>A standing order from the board: stop, patrol the route's corners, or arm a map click for follow, guard
    /// and escort. False when no player vehicle of those picked out would take the order.</summary>
    public bool PlanButton(PlanOp op)
    {
        Prune();
        var chosen = SelectedVehicles(default);
        if (chosen.Count == 0) { return false; }
        switch (op)
        {
            case PlanOp.Stop: Raise(SurfaceOrderRules.Plan(PlanOp.Stop, chosen, [], 0, "Stop")); return true;
            case PlanOp.Patrol:
                var corners = RouteShown();
                // A patrol needs at least two corners to form a loop.
                if (corners.Count < 2) { return false; }    // one corner is not a loop
                Raise(SurfaceOrderRules.Plan(PlanOp.Patrol, chosen, corners, 0, $"Patrol {corners.Count} points"));
                return true;
            case PlanOp.Follow:
            case PlanOp.Guard:
            case PlanOp.Escort:
                CancelDrag();
                _placement!.SelectedType = -1;
                _planOp = op;
                // The delegate is made once and reused. PlanArmed compares the override by
                // reference, so a fresh lambda each time would never match.
                _planClick ??= cell => PlanClick(cell);
                _placement.ClickOverride = _planClick;
                return true;
            default: return false;
        }
    }

    private bool PlanClick(CellId cell)
    {
        var chosen = SelectedVehicles(cell);
        // Returns true even though no order is sent, so the click is still used up.
        if (chosen.Count == 0) { return true; }                                  // no vehicle picked out: nothing to send
        if (_planOp == PlanOp.Guard)
        {
            Raise(SurfaceOrderRules.Plan(PlanOp.Guard, chosen, [cell], 0, "Guard here"));
            return true;
        }
        // Following and escorting are aimed at a thing, not at a place.
        var pick = PickAt(_pointer ?? GetViewport().GetMousePosition(), forOrder: true);
        // Returning false leaves the click override in place, so the player can click again on a
        // unit.
        if (pick.Kind != SurfacePickKind.Unit) { return false; }                 // a stray click (no unit under the pointer) stays armed
        var name = _client!.Units.TryGetValue(pick.Id, out var about) ? UnitCatalog.Get(about.Kind).Name : "unit";
        Raise(SurfaceOrderRules.Plan(_planOp, chosen, [], pick.Id,
            $"{(_planOp == PlanOp.Follow ? "Follow" : "Escort")} the {name}"));
        return true;
    }

    /// <summary>
    /// Empty orders are dropped so listeners never get a no-op.
    /// </summary>
    private void Raise(SurfaceOrder order) { if (order.Steps.Count > 0) { Ordered?.Invoke(order); } }

    /// <summary>The last eight corners, at most, of the route of the first selected vehicle that has one with at least
    /// two corners. Empty when none has.</summary>
    public IReadOnlyList<CellId> RouteShown()
    {
        if (_client is null) { return []; }
        // Sorting by id makes the chosen route stable, since the order of a HashSet is not
        // defined.
        foreach (var id in Selected.OrderBy(id => id))
        {
            if (_client.PlanOf(id) is not { } plan || plan.Points is null || plan.Points.Length < 2) { continue; }
            // Keeps at most the last eight corners. A ten-corner route yields corners 3 to 10.
            return plan.Points.Skip(int.Max(0, plan.Points.Length - 8)).ToArray();
        }
        return [];
    }

    /// <summary>Puts the next map click into move-here mode: the order the board's Move button starts.</summary>
    public void ArmMoveOrder()
    {
        Prune();
        if (Selected.Count == 0 && !ShipSelected) { return; }
        CancelDrag();
        _placement!.SelectedType = -1;
        // Reused for the same reason as _planClick: MoveArmed checks the override by reference.
        _moveClick ??= goal => { ForceMoveAt(goal); return true; };
        _placement.ClickOverride = _moveClick;
    }

    public override void _Input(InputEvent e)
    {
        //track the pointer; repaint only while a drag is open
        if (e is InputEventMouseMotion motion)
        {
            _pointer = motion.Position;
            if (_dragFrom is not null) { _dragTo = motion.Position; QueueRedraw(); }
            // Marks the right press as dragged once it has moved 5 pixels, matching the limit used
            // at release.
            if (_rightFrom is Vector2 rightFrom && rightFrom.DistanceTo(motion.Position) >= 5f) { _rightDragged = true; }
        }
        //a release that never reaches the map (it went to another control) still ends the drag, on the next frame
        if (e is InputEventMouseButton { Pressed: false } up)
        {
            if (up.ButtonIndex == MouseButton.Left && _dragFrom is not null) { _leftReleased = true; }
            if (up.ButtonIndex == MouseButton.Right && _rightFrom is not null) { _rightReleased = true; }
        }
    }

    //losing window focus or being hidden drops any open drag
    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusOut || (what == NotificationVisibilityChanged && !IsVisibleInTree()))
        {
            CancelDrag();
        }
    }

    //clicks and keys the rest of the scene left unhandled
    public override void _UnhandledInput(InputEvent e)
    {
        if (_client is null || !Enabled || !IsVisibleInTree() || InputGate.Blocked)
        {
            CancelDrag(); return;                         //no leftover drag from before
        }
        switch (e)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } click when Active:
                if (click.Pressed)
                {
                    _leftReleased = false;
                    // Both ends start at the press point, so a press with no movement measures as
                    // 0 pixels and reads as a click, not a box.
                    _dragFrom = click.Position; _dragTo = click.Position;    //distinct positions would never compare as a drag
                }
                else if (_dragFrom is Vector2 from)
                {
                    //a release over one of our own controls is a click on the display, not a click on the map
                    if (GetViewport().GuiGetHoveredControl() is { } over && over.MouseFilter != MouseFilterEnum.Ignore)
                    {
                        CancelDrag(); GetViewport().SetInputAsHandled();
                        break;
                    }
                    // Anything under 6 pixels of travel is a click; BoxSelecting and _Draw use the
                    // same 6-pixel limit.
                    if (from.DistanceTo(click.Position) < 6f) { SelectAt(click.Position, click.ShiftPressed); }
                    else { SelectArea(from, click.Position, click.ShiftPressed); }
                    _dragFrom = null;
                    _leftReleased = false;
                    QueueRedraw();
                }
                GetViewport().SetInputAsHandled();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Right } right when Active:
                // A right press during a left drag abandons both, and no order is made.
                if (right.Pressed && _dragFrom is not null) { CancelDrag(); }    //a click grabbed mid-drag
                else if (right.Pressed)
                {
                    _rightReleased = false;
                    _rightFrom = right.Position;
                    _rightDragged = false;
                }
                else
                {
                    //a release over a UI control is not an order
                    if (GetViewport().GuiGetHoveredControl() is not { } hit || hit.MouseFilter == MouseFilterEnum.Ignore)
                    {
                        // A right-drag of 5 pixels or more, seen in _Input, turns the release into
                        // a camera or other drag, not an order.
                        if (_rightFrom is Vector2 from && !_rightDragged && from.DistanceTo(right.Position) < 5f)
                        { RightClick(right.Position, right.CtrlPressed, right.ShiftPressed); }
                    }
                    _rightFrom = null;
                    _rightReleased = false;
                }
                break;
            //key repeats do nothing
            case InputEventKey { Pressed: true, Echo: true }:
                break;
            //Ctrl+digit stores a group, Shift+digit adds to it, a bare digit recalls it; Alt is left alone
            case InputEventKey { Pressed: true } key when Digit(key) is { } digit:
                GroupKey(digit, key.CtrlPressed, key.ShiftPressed, key.AltPressed);
                break;
            //F7 and F8 toggle the unit display; Escape only ever clears
            case InputEventKey { Pressed: true, Keycode: Key.F7 or Key.F8 } toggle when Active:
                DisplayToggled?.Invoke(UnitDisplay.Toggle(toggle.Keycode == Key.F7));
                Prune();
                GetViewport().SetInputAsHandled();
                break;
            case InputEventKey { Pressed: true, Keycode: Key.Escape } when Active
                                                                        && (Selected.Count > 0 || SelectedStructureId is not null
                                                                            || ShipSelected || _dragFrom is not null):
                ClearSelection();
                GetViewport().SetInputAsHandled();
                break;
        }
    }

    private void RightClick(Vector2 screen, bool ctrl, bool shift = false) => Raise(OrderAt(screen, ctrl, shift));

    /// <summary>The digit a number-row or numpad key names, or null for any other key.</summary>
    private static int? Digit(InputEventKey k)
    {
        switch (k.PhysicalKeycode)
        {
            case >= Key.Key0 and <= Key.Key9: return (int)(k.PhysicalKeycode - Key.Key0);
            case >= Key.Kp0 and <= Key.Kp9: return (int)(k.PhysicalKeycode - Key.Kp0);
            default: return null;
        }
    }

    //Ctrl stores the selection in a group, Shift adds to it, a bare digit recalls it and may centre the camera on it.
    public void GroupKey(int digit, bool ctrl, bool shift, bool alt = false)
    {
        // Alt-digit is left to other bindings. Group keys also do nothing while input is gated.
        if (_client is null || !Enabled || InputGate.Blocked || alt) { return; }
        Prune();                                          //units that have died since
        if (ctrl || shift)
        {
            if (Selected.Count == 0) { return; }          //nothing to store
            if (ctrl) { Groups.Store(digit, Selected); }
            else { Groups.Add(digit, Selected); }
            GroupsChanged?.Invoke();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Only units still owned by this player come back from the group. The time in seconds lets
        // Groups tell a repeated press, which returns recalled = true and centres the camera.
        var (ids, recalled) = Groups.Recall(digit, id => _client.Units.TryGetValue(id, out var u) && u.Owner == _me,
            Time.GetTicksMsec() / 1000.0);
        GetViewport().SetInputAsHandled();
        if (ids.Count == 0) { return; }                   //an empty group selects nothing
        Selected.Clear(); Selected.UnionWith(ids);
        SelectedStructureId = null; ShipSelected = false;
        // Recalling a group replaces the selection, so any armed move or plan click from the old
        // selection is dropped.
        if (MoveArmed || PlanArmed is not null) { _placement!.ClickOverride = null; }
        Changed(playSound: true);
        if (recalled)
        {
            var centre = Vec3d.Zero;
            // Adds the unit direction vectors and normalises the sum, giving a point on the unit
            // sphere over the group's middle. The sum is used as is and is not divided by the
            // count.
            foreach (var id in ids) { centre += _client.PositionOf(_client.Units[id]); }
            CentreRequested?.Invoke(centre.Normalized());
        }
    }

    public void ForceMoveAt(CellId goal)
    {
        if (_client is null) { return; }
        Prune();                                          //a vehicle that has since died is no part of the order
        var order = SurfaceOrderRules.Move(SelectedVehicles(goal), SelectedShipFor(goal), goal, forced: true);
        if (order.Steps.Count > 0) { Ordered?.Invoke(order); }
    }

    private Vector3 UnitPosition(RemoteUnit u)
        => UnitVisualPosition?.Invoke(u.Id) is { } visual ? visual : Conv.ToGd(_client!.PositionOf(u)) is var dir
            ? dir * (_surface!.Radius + _surface.GroundHeight(Conv.ToSim(dir)) + 0.6f)
            : Vector3.Zero;

    private Vector2? ScreenOf(RemoteUnit u) => ScreenOf(UnitPosition(u));

    private Vector2? ScreenOf(Vector3 world)
    {
        // Points on the far side of the planet are dropped before projecting. UnprojectPosition
        // would still give them a screen point.
        if (!_placement!.IsVisiblePoint(world)) { return null; }            //the far side of the planet is not a thing to click
        var screen = _camera!.UnprojectPosition(world);
        // Points that project off the visible rectangle also count as not drawn.
        return GetViewport().GetVisibleRect().HasPoint(screen) ? screen : null;
    }

    public void SelectAt(Vector2 screen, bool add = false)
    {
        if (_client is null) { return; }
        var pick = PickAt(screen, forOrder: false);
        int? structureId = pick.Kind == SurfacePickKind.Structure ? pick.Id : null;
        int? unitId = pick.Kind == SurfacePickKind.Unit ? pick.Id : null;
        bool playerShip = pick.Kind == SurfacePickKind.Ship;
        // Shift adds only units or the ship; a shift-click on a structure or on ground still
        // replaces the selection. An added click keeps the ship selected if it already was.
        bool changes = add && (unitId is not null || playerShip), shipAdded = changes && ShipSelected;
        if (!changes) { Selected.Clear(); }
        if (unitId is int id) { Selected.Add(id); }
        SelectedStructureId = structureId; ShipSelected = playerShip || shipAdded; Changed(playSound: true);
    }

    public SurfacePick PickAt(Vector2 screen, bool forOrder)
    {
        if (_client is null) { return new SurfacePick(SurfacePickKind.Nothing, 0, 0); }
        var origin = _camera!.ProjectRayOrigin(screen);
        var ray = _camera.ProjectRayNormal(screen);
        var cell = _placement!.CellAt(screen);
        // The nearest structure hit along the ray, if any.
        var siteHit = _placement.StructureHit(screen);
        var structureAlong = siteHit is { } hit ? hit.Distance : float.PositiveInfinity;
        var nearest = siteHit is { } structure
            ? new SurfacePick(SurfacePickKind.Structure, structure.Id,
                _client.Structures.TryGetValue(structure.Id, out var built) ? built.Owner : 0)
            : new SurfacePick(cell is null ? SurfacePickKind.Nothing : SurfacePickKind.Terrain, 0, 0);
        var terrainAlong = _placement.TerrainDistance(screen);
        if (!forOrder)
        {
            // Selection picks only the player's own units, by screen distance; a unit hidden in the display is not
            // there to be clicked.
            var bestVisual = 18f;                         //screen pixels: the most forgiving hit radius on the map
            int? bestVisualId = null;
            foreach (var u in _client.Units.Values)
            {
                if (u.Owner != _me || !UnitDisplay.Shown(u.Kind)) { continue; }
                if (ScreenOf(u) is not Vector2 p) { continue; }                  //the far side of the planet is not a click target
                var distance = p.DistanceTo(screen);
                var along = (UnitPosition(u) - origin).Dot(ray);
                // A unit counts only if it is within 18 pixels and not more than 1.5 world units
                // behind the nearest structure hit. This way a building in front hides a unit
                // behind it, while a unit standing in the doorway still wins.
                if (distance >= bestVisual || along > structureAlong + 1.5f) { continue; }
                bestVisual = distance; bestVisualId = u.Id;
            }
            if (bestVisualId is int picked)
            {
                nearest = new SurfacePick(SurfacePickKind.Unit, picked, _me);
                // Once a unit wins, its depth becomes the bar the ship must beat, so the ship is
                // only picked when its mesh lies in front of that unit.
                structureAlong = (UnitPosition(_client.Units[picked]) - origin).Dot(ray);
            }
            //the ship beats a unit behind it, its own ground, and any structure that is not in front of it
            if (_client.View.ShipLanded is not null && ShipModel() is { } model && Godot.GodotObject.IsInstanceValid(model) &&
                model.IsVisibleInTree() && _placement.IsVisiblePoint(model.GlobalPosition) &&
                PlacementTool.ModelHit(model, origin, ray) is var mesh && mesh >= 0f && mesh < structureAlong &&
                mesh <= terrainAlong + 1f)
            { nearest = new SurfacePick(SurfacePickKind.Ship, _me, _me); }
            return nearest with { Cell = cell };
        }

        var best = float.PositiveInfinity;
        foreach (var u in _client.Units.Values)
        {
            // Your own selected vehicles are never their own order target. Skipping them lets a
            // right-click reach whatever stands beyond them.
            if (u.Owner == _me && Selected.Contains(u.Id)) { continue; }
            if (!UnitDisplay.Shown(u.Kind)) { continue; }      //legend-hidden units cannot be order targets
            var at = UnitPosition(u);
            if (!_placement.IsVisiblePoint(at)) { continue; }              //a unit behind the planet cannot be the target
            var distance = UnitHit(u, at, origin, ray);
            // Order picks use true ray depth rather than screen distance. The nearest hit wins,
            // and anything more than 1.5 units behind the structure hit is ignored.
            if (distance < 0f || distance >= best || distance > structureAlong + 1.5f) { continue; }
            best = distance; nearest = new SurfacePick(SurfacePickKind.Unit, u.Id, u.Owner);
        }
        foreach (var hostile in _client.Hostiles.Values)
        {
            //strays can be order targets too
            if (StrayPosition?.Invoke(hostile.Id) is not { } at || !_placement.IsVisiblePoint(at)) { continue; }
            var distance = SphereHit(at, 2.5f, origin, ray);
            if (distance < 0f || distance >= best || distance > structureAlong + 1.5f) { continue; }
            best = distance; nearest = new SurfacePick(SurfacePickKind.Stray, hostile.Id, 0);
        }
        //landed ships are tested against their model meshes
        foreach (var owner in ShipOwners())
        {
            // While your own ship is selected it cannot be the target of its own order, so the ray
            // passes through it.
            if (owner == _me && ShipSelected) { continue; }
            if (ShipModelFor(owner) is not { } model || !GodotObject.IsInstanceValid(model) || !model.IsVisibleInTree() ||
                !_placement.IsVisiblePoint(model.GlobalPosition)) { continue; }
            var distance = PlacementTool.ModelHit(model, origin, ray);
            if (distance < 0f || distance >= best || distance > structureAlong + 1.5f) { continue; }
            best = distance; nearest = new SurfacePick(SurfacePickKind.Ship, owner, owner);
        }
        return nearest with { Cell = cell };
    }

    private IEnumerable<int> ShipOwners()
    {
        // The set is sorted so ties in hit distance always go to the same, lowest owner, and the
        // union removes owners listed in both tables.
        var owners = new SortedSet<int>(_client!.LandedShips.Keys);
        owners.UnionWith(_client.SurfaceShips.Keys);
        if (_client.View.ShipLanded is not null) { owners.Add(_me); }
        return owners;
    }

    private Node3D? ShipModelFor(int owner) => ShipModelOf?.Invoke(owner) ?? (owner == _me ? ShipModel() : null);

    //a hit sphere around each unit, sized by its kind
    private static float UnitHit(RemoteUnit u, Vector3 at, Vector3 origin, Vector3 ray)
    {
        var radius = u.Kind switch
        {
            UnitKind.GroundBuilder => 2.4f,
            UnitKind.Lander or UnitKind.HeavyLander => 3f,
            UnitKind.GunRover => 1.6f,
            _ => 1.3f,
        };
        return SphereHit(at, radius, origin, ray);
    }

    /// <summary>How far along the ray a sphere around a point lies, in world units; -1 when the ray misses it, 0 for a
    /// ray that starts inside.</summary>
    private static float SphereHit(Vector3 at, float radius, Vector3 origin, Vector3 ray)
    {
        var toward = at - origin;
        var along = toward.Dot(ray);
        // The squared distance from the sphere centre to the ray. It is compared with radius
        // squared so no square root is needed for a miss.
        var offset = (toward - ray * along).LengthSquared();
        if (offset > radius * radius) { return -1f; }
        // Subtracts the half chord to get the entry point on the near side. With radius 2.4, a
        // centre 10 units along the ray and 0 offset, the hit is at 7.6.
        var hit = along - Mathf.Sqrt(radius * radius - offset);             //the near face, not the far one
        // A negative entry with the centre still ahead means the ray starts inside the sphere,
        // which counts as distance 0. A centre behind the origin is a miss.
        return hit >= 0f ? hit : (along >= 0f ? 0f : -1f);
    }

    public SurfaceOrder OrderAt(Vector2 screen, bool ctrl = false, bool shift = false)
    {
        if (_client is null) { return SurfaceOrder.None(""); }
        Prune();
        var target = TargetOf(PickAt(screen, forOrder: true));
        var chosen = SelectedVehicles(target.Anchor);
        var ship = SelectedShipFor(target.Anchor);
        // Shift alone queues a waypoint. Ctrl together with Shift resolves as a Ctrl order.
        return shift && !ctrl
            ? SurfaceOrderRules.Waypoint(target, chosen, ship)
            : SurfaceOrderRules.Resolve(target, chosen, ship, ctrl);
    }

    /// <summary>What a right-click at a screen point would order, in words.</summary>
    public string? TooltipAt(Vector2 screen, bool ctrl = false, bool shift = false)
        => OrderAt(screen, ctrl, shift).Words;

    /// <summary>The words of the order a right-click at the pointer would give, or null when there is none.</summary>
    public string? Tooltip => string.IsNullOrEmpty(_tip) ? null : _tip;

    private SurfaceTarget TargetOf(SurfacePick pick)
    {
        var clicked = pick.Cell;
        switch (pick.Kind)
        {
            case SurfacePickKind.Structure when _client!.Structures.TryGetValue(pick.Id, out var structure):
                return structure.Owner == _me
                    ? StructureTarget(structure, clicked)
                    // Another player's building is an enemy target.
                    : new SurfaceTarget(TargetKind.Rival, clicked ?? structure.Anchor, structure.Anchor, structure.Id,
                        structure.Kind, false, false, 0, 0, double.PositiveInfinity,
                        Pilot(structure.Owner) + "'s " + StructureCatalog.Get(structure.Kind).Name);
            case SurfacePickKind.Unit when _client!.Units.TryGetValue(pick.Id, out var unit):
                var at = _surface!.Grid.CellOf(_client.PositionOf(unit));
                var manned = UnitCatalog.Get(unit.Kind).Name;
                return unit.Owner == _me
                    ? new SurfaceTarget(TargetKind.OwnUnit, clicked ?? at, at, unit.Id, default, false, false, 0, 0, double.PositiveInfinity, manned)
                    : new SurfaceTarget(TargetKind.Rival, clicked ?? at, at, unit.Id, default, false, false, 0, 0, double.PositiveInfinity, Pilot(unit.Owner) + "'s " + manned);
            case SurfacePickKind.Ship:
                if (pick.Id == _me)
                {
                    return OwnShipTarget(clicked) is { } own ? own
                        : clicked is { } on ? SurfaceTarget.Terrain(on)
                        : SurfaceTarget.Nothing;
                }
                // Another player's ship anchors on the cell under its current position.
                var yat = _client!.ShipPositionOf(pick.Id, _surface!.Grid) is { } spot
                    ? _surface.Grid.CellOf(spot)
                    : clicked.GetValueOrDefault();
                return new SurfaceTarget(TargetKind.Rival, clicked ?? yat, yat, pick.Id, default, false, false, 0, 0,
                    double.PositiveInfinity, Pilot(pick.Id) + "'s ship");
            case SurfacePickKind.Stray when _client!.Hostiles.TryGetValue(pick.Id, out var hostile):
                var hat = _surface!.Grid.CellOf(_client.PositionOf(hostile));
                return new SurfaceTarget(TargetKind.Stray, clicked ?? hat, hat, hostile.Id, default, false, false, 0, 0,
                    double.PositiveInfinity, HostileCatalog.Get(hostile.Kind).Name);
        }
        return clicked is CellId cell ? SurfaceTarget.Terrain(cell) : SurfaceTarget.Nothing;
    }

    /// <summary>How another player is named in the words of an order.</summary>
    private static string Pilot(int owner) => $"Pilot {owner}";

    /// <summary>Where a picked thing is drawn on screen right now. Structures are found through the frame the site
    /// holds them in, and a ship through its model. Null when nothing is there.</summary>
    public Vector2? ScreenPointOf(SurfacePickKind kind, int id)
    {
        if (_client is null) { return null; }
        switch (kind)
        {
            case SurfacePickKind.Structure when _placement!.StructureVisible(id) && _placement.SiteFrame(id) is { } frame:
                return ScreenOf(frame.At);
            case SurfacePickKind.Unit when _client.Units.TryGetValue(id, out var unit):
                return ScreenOf(unit);
            case SurfacePickKind.Stray when StrayPosition?.Invoke(id) is { } hostile:
                return ScreenOf(hostile);
            case SurfacePickKind.Ship when ShipModelFor(id) is { } model && GodotObject.IsInstanceValid(model) &&
                                           model.IsVisibleInTree() && _placement!.IsVisiblePoint(model.GlobalPosition):
                //the centre of the model's screen rectangle, not of its position: a model's origin is not its middle
                if (PlacementTool.ModelScreenBounds(model, _camera!) is { } rect
                    && GetViewport().GetVisibleRect().HasPoint(rect.GetCenter()))
                {
                    return rect.GetCenter();
                }
                return ScreenOf(model.GlobalPosition);
            default: return null;
        }
    }

    public SurfaceTarget StructureTarget(RemoteStructure s, CellId? clicked = default)
    {
        var spec = StructureCatalog.Get(s.Kind);
        // Damage still outstanding after the repairs already queued, never below zero.
        var ore = _client!.View.Damage.TryGetValue(s.Id, out var taken) ? int.Max(0, taken.Damage - taken.RepairLeft) : 0;
        // Free bays can go negative when more vehicles are docked than there are slots; the target
        // clamps them to zero.
        var bays = spec.ParkingSlots - (s.Docked?.Length ?? 0);
        var distance = double.PositiveInfinity;
        foreach (var u in _client.Units.Values)
        {
            // The distance measures only vehicles that would be sent there. Selected vehicles,
            // settlers and vehicles too large for the bays are skipped, and it stays infinite when
            // none is left.
            if (u.Owner != _me || Selected.Contains(u.Id) || u.Kind == UnitKind.Generic) { continue; }
            if (spec.MaxVehicleSize != 0 && UnitCatalog.Get(u.Kind).Size > spec.MaxVehicleSize) { continue; }
            distance = double.Min(distance, MetresTo(u, s.Anchor));
        }
        return new SurfaceTarget(TargetKind.OwnStructure, clicked ?? s.Anchor, s.Anchor, s.Id, s.Kind,
            Finished: s.Finished, Running: s.Finished && s.Public.Running, FreeSlots: int.Max(0, bays), Unpaid: ore,
            NearestUnselectedMeters: distance, Name: spec.Name);
    }

    public SurfaceTarget? StructureTarget(int id) => _client is not null && _client.Structures.TryGetValue(id, out var s) && s.Owner == _me
        ? StructureTarget(s) : null;

    public SurfaceTarget? OwnShipTarget(CellId? clicked = default)
        => _client?.View.ShipLanded is { } landed
        ? new SurfaceTarget(TargetKind.OwnShip, clicked ?? landed, landed, 0, default, false, false,
            0, 0, double.PositiveInfinity, "ship", !_client.ShipMoving(_me),
            int.Max(0, 4 - _client.View.Cargo.Vehicles.Count))
        : null;

    public double MetresTo(RemoteUnit u, CellId cell) => MetresTo(_client!.PositionOf(u), cell);

    public double MetresTo(Vec3d at, CellId cell) => (at - _surface!.Grid.CellCenter(cell)).Length * _surface!.Radius;

    public SelectedVehicle? Vehicle(int id, CellId reference)
    {
        if (_client is null || !_client.Units.TryGetValue(id, out var u) || u.Owner != _me) { return null; }
        _client.View.UnitCargo.TryGetValue(id, out var borne);
        // Item2 of the cargo entry above zero marks the vehicle as carrying something.
        return new SelectedVehicle(id, u.Kind, MetresTo(u, reference), borne.Item2 > 0,
            _client.View.UnitDamage.GetValueOrDefault(id) > 0);
    }

    private List<SelectedVehicle> SelectedVehicles(CellId reference) => Selected.OrderBy(id => id)
        .Select(id => Vehicle(id, reference)).OfType<SelectedVehicle>().ToList();

    private SelectedShip? SelectedShipFor(CellId reference)
    {
        if (!ShipSelected || _client?.View.ShipLanded is not { } landed) { return null; }
        // Uses the ship's live position when there is one, and otherwise the centre of the cell it
        // landed on.
        var at = _client.ShipPositionOf(_me, _surface!.Grid) is { } point ? point : _surface!.Grid.CellCenter(landed);
        var zone = _client.Welcome is { } welcome ? StarSystems.ByPlanet(welcome.PlanetId) : null;
        // Keeps only carried vehicles whose tech the planet's star system allows. When the planet
        // is unknown, or has no zone, nothing is filtered out.
        var out_ = _client.View.Cargo.Vehicles.Where(k => zone?.Allows(UnitCatalog.Get(k).Tech) != false).ToList();
        return new SelectedShip(_client.ShipMoving(_me) == false, (at - _surface!.Grid.CellCenter(reference)).Length * _surface.Radius, out_);
    }

    /// <summary>Selects the owned units, and the player's ship, inside a dragged rectangle.</summary>
    public void SelectArea(Vector2 start, Vector2 end, bool add = false)
    {
        if (_client is null) { return; }
        var rect = new Rect2(start, Vector2.Zero).Expand(end);
        var onScreen = _client.Units.Values.Where(u => u.Owner == _me && UnitDisplay.Shown(u.Kind)
            && ScreenOf(u) is Vector2 p && rect.HasPoint(p)).Select(u => u.Id).ToList();
        if (_client.View.ShipLanded is not null && ShipModel() is { } ship && Godot.GodotObject.IsInstanceValid(ship)
            && ship.IsVisibleInTree() && ScreenOf(ship.GlobalPosition) is Vector2 at && rect.HasPoint(at))
        {
            onScreen.Add(OwnShipToken);
        }
        // The ship has no unit id, so it joins the box rules as OwnShipToken, which no real id can
        // equal. Passing it in when the ship is already selected lets an additive drag keep the
        // ship.
        var unitsOnly = !ShipSelected ? Selected : Selected.Append(OwnShipToken);
        // The predicate marks which ids count as military for the box rules. The ship token must
        // never count, so it is excluded before the unit lookup.
        var picked = UnitSelectionRules.BoxSelection(unitsOnly, onScreen, add,
            id => id != OwnShipToken && _client.Units.TryGetValue(id, out var u) && UnitCatalog.IsMilitary(u.Kind));
        // The token is taken back out before the set is stored, so Selected only ever holds real
        // unit ids; ShipSelected carries the ship instead.
        Selected.Clear(); Selected.UnionWith(picked.Where(id => id != OwnShipToken));
        SelectedStructureId = null; ShipSelected = picked.Contains(OwnShipToken);
        Changed(playSound: true);
    }

    private void Changed(bool playSound = false)
    {
        // Compare before overwriting the snapshot. Without this the sound would replay on every
        // Changed call, even when the same thing is selected again.
        var soundChanged = _lastSoundStructure != SelectedStructureId || _lastSoundShip != ShipSelected || !_lastSoundUnits.SetEquals(Selected);
        _lastSoundUnits.Clear();
        foreach (var unit in Selected) { _lastSoundUnits.Add(unit); }
        _lastSoundStructure = SelectedStructureId;
        _lastSoundShip = ShipSelected;
        // No sound when the change only empties the selection.
        if (playSound && soundChanged && (Selected.Count > 0 || SelectedStructureId is not null || ShipSelected))
        { InterfaceAudio.Play(this, UiSound.Selection); }
        // Losing every builder, or the idle landed ship, disarms the construction ghost, so a
        // placement cannot outlive the selection that allowed it.
        if (!CanBuild && _placement is not null) { _placement.SelectedType = -1; }
        SelectionChanged?.Invoke(Selected, SelectedStructureId, ShipSelected);
        QueueRedraw();
    }

    private int? _lastSoundStructure;
    private bool _lastSoundShip;

    //dead units leave the selection with no event to say so, so they are dropped when next looked at
    private void Prune()
    {
        // Removing a unit here raises Changed, so anything listening sees the smaller selection
        // without a separate death event.
        var changed = Selected.RemoveWhere(id => !_client!.Units.TryGetValue(id, out var u) || u.Owner != _me
            || !UnitDisplay.Shown(u.Kind)) > 0;     //units hidden from the display leave the selection too
        if (SelectedStructureId is int structure && !_client.Structures.ContainsKey(structure))
        { SelectedStructureId = null; changed = true; }
        if (ShipSelected && _client.View.ShipLanded is null)
        { ShipSelected = false; changed = true; }
        // An armed move or plan click with nothing left to command is dropped. Otherwise the next
        // map click would be swallowed for nothing.
        if (Selected.Count == 0 && !ShipSelected && (MoveArmed || PlanArmed is not null)) { _placement!.ClickOverride = null; }
        if (changed) { Changed(); }
    }

    public override void _Process(double delta)
    {
        if (_client is null) { return; }
        Prune();
        //a mode switch made elsewhere can leave a drag open that no release will ever close
        if (!Enabled || !IsVisibleInTree() || InputGate.Blocked || !Active) { CancelDrag(); }
        else
        {
            //releases seen in _Input close their drag here
            if (_leftReleased) { _dragFrom = null; _leftReleased = false; QueueRedraw(); }
            if (_rightReleased) { _rightFrom = null; _rightReleased = false; }
        }
        UpdateTip(delta);
        if (Selected.Count > 0 || SelectedStructureId is not null || ShipSelected || _dragFrom is not null) { QueueRedraw(); }
    }

    //The tip says what a right-click at the pointer would order, while something is selected and the pointer is over
    //the map. It is rebuilt when the pointer or the Ctrl and Shift keys change, and otherwise every TipSeconds.
    private const double TipSeconds = 0.2;
    private string? _tip;
    private Vector2? _tipAt;
    private bool _tipCtrl, _tipShift;
    private double _tipAge;
    private PlanOp _planOp;
    private System.Func<CellId, bool>? _planClick;
    private SurfaceVerb _tipVerb;

    private void UpdateTip(double delta)
    {
        // The tip shows only when nothing is being dragged, something is selected, and the pointer
        // is on the map and not over a control that takes the mouse.
        var live = Enabled && IsVisibleInTree() && !InputGate.Blocked && Active && _dragFrom is null
            && _rightFrom is null
            && (Selected.Count > 0 || ShipSelected)
            && _pointer is Vector2 p && GetViewport().GetVisibleRect().HasPoint(p)
            && (GetViewport().GuiGetHoveredControl() is not { } over || over.MouseFilter == MouseFilterEnum.Ignore);
        if (!live) { _tip = null; _tipAt = null; return; }
        var ctrl = Input.IsKeyPressed(Key.Ctrl);
        var shift = Input.IsKeyPressed(Key.Shift);
        _tipAge += delta;
        // Rebuilding the order every frame would redo the whole ray pick. It is redone only when
        // the pointer or modifier keys change, or after 0.2 s, so a target that moves under a
        // still pointer is still picked up.
        if (_tipAt == _pointer && _tipCtrl == ctrl && _tipShift == shift && _tipAge < TipSeconds) { return; }
        _tipAt = _pointer; _tipCtrl = ctrl; _tipShift = shift; _tipAge = 0;
        var order = OrderAt(_pointer!.Value, ctrl, shift);
        _tip = order.Words;
        _tipVerb = order.Verb;
    }

    /// <summary>True while the tip under the pointer is an attack order.</summary>
    public bool AttackCursor => Tooltip is not null && _tipVerb == SurfaceVerb.Attack;

    public override void _Draw()
    {
        if (_client is null) { return; }
        if (_dragFrom is Vector2 from && from.DistanceTo(_dragTo) >= 6f)
        {
            var rect = new Rect2(from, Vector2.Zero).Expand(_dragTo);
            DrawRect(rect, new Color(Accent, 0.12f));
            DrawRect(rect, Accent, filled: false, width: 1.5f);
        }
        foreach (var id in Selected)
        {
            if (!_client.Units.TryGetValue(id, out var u) || ScreenOf(u) is not Vector2 p) { continue; }
            DrawArc(p, 12f, 0f, Mathf.Tau, 28, new Color(0, 0, 0, 0.85f), 4f);
            DrawArc(p, 12f, 0f, Mathf.Tau, 28, Accent, 2f);
        }
        if (SelectedStructureId is int structureId && _placement!.Shown(structureId) is { } structureBody
            && _placement.StructureVisible(structureId)
            && DrawBounds(structureBody) is { } structureBounds
            && SelectedBuildingIndicator is { } building)
        { DrawBuildingStatus(structureBounds, building); }
        if (ShipSelected && ShipModel() is { } shipNode && GodotObject.IsInstanceValid(shipNode)
            && _placement!.IsVisiblePoint(shipNode.GlobalPosition))
        { DrawBounds(shipNode); }
        DrawRoutes();
        DrawTip();
    }

    //The order tip beside the pointer, on a dark plate; an attack reads in red.
    private void DrawTip()
    {
        if (Tooltip is not string tip || _tipAt is not Vector2 at) { return; }
        var font = ThemeDB.FallbackFont;
        var width = font.GetStringSize(tip, HorizontalAlignment.Left, -1, 13).X + 16;
        var plate = new Rect2(at + new Vector2(18, 18), new Vector2(width, 24));
        var view = GetViewportRect().Size;
        // Kept on screen: flipped to the pointer's other side near the right and bottom edges.
        if (plate.End.X > view.X) { plate.Position = new Vector2(at.X - 18 - width, plate.Position.Y); }
        if (plate.End.Y > view.Y) { plate.Position = new Vector2(plate.Position.X, at.Y - 18 - 24); }
        DrawRect(plate, new Color(0.02f, 0.05f, 0.08f, 0.88f));
        DrawRect(plate, _tipVerb == SurfaceVerb.Attack ? new Color(1f, 0.35f, 0.25f) : Accent, false, 1f);
        DrawString(font, plate.Position + new Vector2(8, 17), tip, HorizontalAlignment.Left, -1, 13,
            _tipVerb == SurfaceVerb.Attack ? new Color(1f, 0.6f, 0.5f) : Colors.White);
    }

    //Route lines and numbered corners for the plans of the selected vehicles; legs already walked are dimmer.
    private void DrawRoutes()
    {
        if (_client is null || Selected.Count == 0 || _client.Plans.Count == 0) { return; }
        var font = ThemeDB.FallbackFont;
        foreach (var plan in _client.Plans.Values)
        {
            if (plan.Points.Length == 0 || !plan.Members.Any(Selected.Contains)) { continue; }
            var points = plan.Points.Select(c => ScreenOf(Above(c))).ToArray();
            // Steps through the segments from last to first. A patrol draws one segment per
            // corner, closing the last corner back to the first; any other plan draws one fewer,
            // so a three-corner move draws two segments.
            for (var i = plan.Op == PlanOp.Patrol ? points.Length : points.Length - 1; i-- > 0;)   //a patrol's last corner joins its first
            {
                if (points[i] is not Vector2 a || points[(i + 1) % points.Length] is not Vector2 b) { continue; }
                DrawLine(a, b, new Color(0, 0, 0, 0.7f), 4f, antialiased: true);
                // Segment i leads to corner i + 1, so it stays bright while i + 1 > plan.Next,
                // i.e. while that leg is still to be walked. A patrol loops, so every one of its
                // legs stays bright.
                DrawLine(a, b, new Color(RouteColor, i + 1 > plan.Next || plan.Op == PlanOp.Patrol ? 0.95f : 0.4f), 2f, antialiased: true);
            }
            for (var i = 0; i < points.Length; i++)
            {
                if (points[i] is not Vector2 p) { continue; }
                var here = i == plan.Next;
                // The dot carries its own segment's number: each step means the corner its segment is heading for, so
                // a patrol's first segment goes to corner 2 and its closing one to corner 1.
                var number = ((i + 1) % points.Length + 1).ToString(CultureInfo.InvariantCulture);
                var size = font.GetStringSize(number, HorizontalAlignment.Left, -1, 12);
                DrawCircle(p, 9f, new Color(0.02f, 0.05f, 0.08f, 0.9f));
                DrawArc(p, 9f, 0f, Mathf.Tau, 20, here ? Colors.White : RouteColor, here ? 2.5f : 1.5f);
                DrawString(font, p + new Vector2(-size.X / 2, 4f), number, HorizontalAlignment.Left, -1, 12, RouteColor);
            }
        }
    }

    /// <summary>A cell's screen point, raised above its ground; null if it is not drawn.</summary>
    private Vector2? ScreenOfPointAbove(CellId c) => ScreenOf(Above(c));

    /// <summary>A cell's centre, raised 1.2 above its ground height.</summary>
    private Vector3 Above(CellId cell)
    {
        var dir = Conv.ToGd(_surface!.Grid.CellCenter(cell));
        return dir * (_surface.Radius + _surface.GroundHeight(Conv.ToSim(dir)) + 1.2f);
    }

    private static readonly Color Accent = new(0.22f, 0.85f, 1f, 1f);
    private static readonly Color RouteColor = new(1f, 0.82f, 0.32f, 1f);
    private static readonly Color LampGreen = new(0.28f, 0.95f, 0.48f, 1f);
    private static readonly Color LampRed = new(1f, 0.29f, 0.24f, 1f);
    private static readonly Color WarningAmber = new(1f, 0.77f, 0.25f, 1f);
    private static readonly Color BadgeBack = new(0.025f, 0.055f, 0.08f, 0.96f);

    private Rect2? DrawBounds(Node3D model)
    {
        if (PlacementTool.ModelScreenBounds(model, _camera!) is not { } raw) { return null; }
        var rect = raw.Grow(6f);
        // Corner ticks are one fifth of the short side, held between 10 and 24 pixels. A 200 by 80
        // box gets 16-pixel ticks.
        var corner = Mathf.Clamp(Mathf.Min(rect.Size.X, rect.Size.Y) * 0.2f, 10f, 24f);
        foreach (var point in new[] { rect.Position, new Vector2(rect.End.X, rect.Position.Y), rect.End,
                                      new Vector2(rect.Position.X, rect.End.Y) })
        {
            // Each tick points inward, along the two box edges that meet at that corner.
            var dx = point.X == rect.Position.X ? corner : -corner;
            var dy = point.Y == rect.Position.Y ? corner : -corner;
            foreach (var end in new[] { point + new Vector2(dx, 0), point + new Vector2(0, dy) })
            {
                DrawLine(point, end, new Color(0, 0, 0, 0.85f), 5f, true);
                DrawLine(point, end, Accent, 2f, true);
            }
        }
        return rect;
    }

    private void DrawBuildingStatus(Rect2 bounds, BuildingSelectionStatus state)
    {
        const float Icon = 24f;
        var font = ThemeDB.FallbackFont;
        var view = GetViewport().GetVisibleRect();
        // Badges are 24 wide with a 29-pixel pitch, so n badges take 29n - 5 pixels; three take
        // 82.
        var width = state.Warnings.Count * 29f - 5f;
        // Holds the badge row at least 8 pixels from the screen edges and allows for at least 100
        // pixels of width. The outer Max keeps the range valid on very small views.
        var x = Mathf.Clamp(bounds.Position.X, 8f, Mathf.Max(8f, view.End.X - Mathf.Max(100f, width) - 8f));
        var y = Mathf.Clamp(bounds.Position.Y - Icon - 8f, 8f, Mathf.Max(8f, view.End.Y - Icon - 8f));
        BuildingWarning? hover = null;
        foreach (var warning in state.Warnings)
        {
            var pill = new Rect2(x, y, Icon, Icon);
            var colour = warning.Critical ? LampRed : WarningAmber;
            DrawRect(pill, BadgeBack);
            DrawRect(pill, colour.Darkened(0.35f), false, 1);
            DrawWarningIcon(pill.GetCenter(), warning.Kind, colour);
            // Only the last badge under the pointer gets its hover label.
            if (pill.HasPoint(_pointer ?? GetViewport().GetMousePosition())) { hover = warning; }
            x += 29f;
        }
        var light = state.Green ? LampGreen : LampRed;
        var capWidth = font.GetStringSize(state.Caption, HorizontalAlignment.Left, -1, 13).X;
        var cap = new Rect2(Mathf.Clamp(bounds.Position.X, 8, Mathf.Max(8, view.End.X - capWidth - 40)),
            Mathf.Clamp(bounds.End.Y + 8, 8, Mathf.Max(8, view.End.Y - 32)), capWidth + 32, Icon);
        DrawRect(cap, BadgeBack); DrawRect(cap, light.Darkened(.5f), false, 1);
        var bulb = cap.Position + new Vector2(12, 12);
        DrawCircle(bulb, 7, new Color(light, .18f));
        DrawCircle(bulb, 4, light);
        DrawString(font, cap.Position + new Vector2(24, 17), state.Caption, HorizontalAlignment.Left, -1, 13, light);
        if (hover is { } hovered)
        {
            var warning = hovered;
            var label = warning.Text;
            var tipWidth = font.GetStringSize(label, HorizontalAlignment.Left, -1, 13).X + 16;
            var tip = new Rect2(Mathf.Clamp(bounds.Position.X, 8, Mathf.Max(8, view.End.X - tipWidth - 8)),
                Mathf.Clamp(y - 30, 8, Mathf.Max(8, view.End.Y - 32)), tipWidth, Icon);
            DrawRect(tip, BadgeBack); DrawRect(tip, (warning.Critical ? LampRed : WarningAmber).Darkened(.35f), false, 1);
            DrawString(font, tip.Position + new Vector2(8, 17), label, HorizontalAlignment.Left, -1, 13, Colors.White);
        }
    }

    private void DrawWarningIcon(Vector2 centre, BuildingWarningKind kind, Color color)
    {
        void Line(float ax, float ay, float bx, float by) =>
            DrawLine(centre + new Vector2(ax, ay), centre + new Vector2(bx, by), color, 2f, true);
        if (kind is BuildingWarningKind.Power or BuildingWarningKind.PowerLink)
        {
            DrawColoredPolygon([centre + new Vector2(2, -8), centre + new Vector2(-6, 1), centre + new Vector2(-1, 1),
                centre + new Vector2(-3, 8), centre + new Vector2(6, -2), centre + new Vector2(1, -2)], color);
            if (kind == BuildingWarningKind.PowerLink)
            { DrawLine(centre + new Vector2(-8, -7), centre + new Vector2(8, 7), BadgeBack, 5f, true); Line(-8, -7, 8, 7); }
        }
        else if (kind == BuildingWarningKind.Disabled) { Line(-6, -6, 6, 6); Line(-6, 6, 6, -6); }
        else if (kind == BuildingWarningKind.Standby) { Line(-3, -7, -3, 7); Line(3, -7, 3, 7); }
        else if (kind == BuildingWarningKind.Workers) { DrawCircle(centre + new Vector2(-3, -4), 3, color); DrawArc(centre + new Vector2(-3, 6), 6, Mathf.Pi, Mathf.Tau, 10, color, 2, true); Line(6, -3, 6, 2); DrawCircle(centre + new Vector2(6, 5), 1, color); }
        else if (kind is BuildingWarningKind.Storage or BuildingWarningKind.Inputs)
        { DrawRect(new Rect2(centre - new Vector2(7, 6), new Vector2(14, 13)), color, false, 2); Line(-6, -2, 6, -2); if (kind == BuildingWarningKind.Storage) { Line(-4, 2, 4, 2); Line(-4, 5, 4, 5); } else { Line(0, -8, 0, 2); Line(-3, -1, 0, 2); Line(3, -1, 0, 2); } }
        else if (kind is BuildingWarningKind.Growth or BuildingWarningKind.Core) { Line(-6, 7, 5, -5); Line(1, -8, 8, -1); Line(-7, 7, -3, 7); }
        else
        {
            DrawPolyline([centre + new Vector2(0, -8), centre + new Vector2(8, 7), centre + new Vector2(-8, 7), centre + new Vector2(0, -8)], color, 2, true);
            Line(0, -3, 0, 1);
            DrawCircle(centre + new Vector2(0, 4), 1, color);
        }
    }
}
