using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;

namespace ManKind.Client;

/// Colony footprint placement. Valid cells glow green, invalid red; the ghost
/// follows the cursor's ray-traced cell. Left-click places the selected type.
public partial class PlacementTool : Node3D
{
    private PlanetSurface _surface = null!;
    private PlacementValidator _validator = null!;
    private OccupancyMap _occupancy = null!;
    private Camera3D _camera = null!;
    private MeshInstance3D _ghost = null!;
    private ImmediateMesh _ghostMesh = null!;
    private int _nextId = 1;

    // Grey blocks; one height per structure kind, 6 m for any kind past the table.
    private static readonly float[] Heights =
        [9f, 6f, 5f, 7f, 8f, 7f, 15.5f, 7.4f, 10.6f, 5.8f, 12f, 8f, 11f, 7f, 11f, 22f, 11f, 14f, 4.5f, 5f];

    private static readonly Color BlockGrey = new(0.55f, 0.56f, 0.58f, 1f);

    /// <summary>
    /// A kind's enum value indexes Heights. For example, value 6 gives 15.5 m, and any value of 20
    /// or more gives 6 m.
    /// </summary>
    private static float HeightOf(StructureKind k) => (int)k < Heights.Length ? Heights[(int)k] : 6f;

    // One type per catalog entry. HeightM is the roof line above the footprint.
    public static readonly StructureType[] Types =
        StructureCatalog.All.Select(s => new StructureType(s.Name, s.Footprint, HeightOf(s.Kind))).ToArray();

    public int SelectedType { get; set; } = -1;  // -1 = no tool active

    /// Campaign hands a one-shot consumer to the same input surface: when set,
    /// the next ground click goes to it instead of placing the selected tool.
    public Func<CellId, bool>? ClickOverride { get; set; }

    // Build rights: whether anything may be built at all, and whether the
    // selected type may go on a given cell.
    public Func<bool>? BuildAllowed { get; set; }
    public Func<int, CellId, bool>? BuildTargetAllowed { get; set; }
    /// <summary>
    /// True when building is allowed and either nothing is hovered, no tool is selected, or the
    /// target check passes. A missing delegate counts as allowed.
    /// </summary>
    public bool HoverBuildAllowed =>
        (BuildAllowed?.Invoke() ?? true)
        && (HoverCell is not { } h || SelectedType < 0
            || (BuildTargetAllowed?.Invoke(SelectedType, h) ?? true));
    public int FootprintRotation { get; set; }
    public CellId? HoverCell { get; private set; }
    public PlacementResult? HoverResult { get; private set; }

    public PlacementValidator Validator => _validator;
    /// Structures placed locally so far.
    public int PlacedCount => _nextId - 1;
    /// Bumped by every change to the occupancy map.
    public int OccupancyRevision { get; private set; }

    /// Campaign replication: when set, placements publish through here
    /// instead of mutating the map directly.
    public Action<int, CellId, int>? RemotePlace { get; set; }

    /// Touch: when set, this direction stands in for the cursor's pick.
    public Vector3? ForcedAimDirection { get; set; }

    /// Remotely placed structures by id.
    private readonly Dictionary<int, Node3D> _remote = new();
    /// Every tile of each remote footprint.
    private readonly Dictionary<int, List<CellId>> _remoteCells = new();
    /// The frame each shown model was given, used to draw its husk.
    public readonly record struct SiteFrameInfo(
        Vector3 At, Vector3 Up, float Height, Vector3 Right, Vector2 Size);
    private readonly Dictionary<int, SiteFrameInfo> _frames = new();
    private readonly Dictionary<int, ConstructionSite> _sites = new();
    public IEnumerable<int> RemoteIds => _remote.Keys;
    public StructureKind? KindOf(int structureId) =>
        _kinds.TryGetValue(structureId, out var k) ? k : null;
    /// (progress, rollouts) for a site — null when `id` is no site here.
    public Func<int, (float Progress, int Rollouts)?>? ConstructionState { get; set; }
    public SiteFrameInfo? SiteFrame(int structureId) =>
        _frames.TryGetValue(structureId, out var f) ? f : null;
    public Vector3? Marker(int structureId, string name)
    {
        if (!_markers.TryGetValue(structureId, out var m)) return null;
        return m.TryGetValue(name, out var point) ? point : null;
    }
    /// Kind per remote structure.
    private readonly Dictionary<int, StructureKind> _kinds = new();

    /// Named marker points per structure.
    private readonly Dictionary<int, Dictionary<string, Vector3>> _markers = new();

    /// Last values shown per structure, so repeats are skipped.
    private readonly Dictionary<int, PublicState> _shownState = new();
    private readonly Dictionary<int, ulong> _shownRollouts = new();
    private readonly Dictionary<int, ulong> _shownDocks = new();
    private readonly Dictionary<int, string> _shownParked = new();
    private readonly Dictionary<int, Node3D> _models = new();
    private readonly Dictionary<int, HuskLook> _huskLooks = new();

    public void Initialize(PlanetSurface surface, Camera3D camera)
    {
        _surface = surface;
        _camera = camera;
        _occupancy = new OccupancyMap(surface.Grid);
        _validator = new PlacementValidator(surface.Terrain, _occupancy);
        _ghostMesh = new ImmediateMesh();
        _ghost = new MeshInstance3D { Mesh = _ghostMesh };
        _ghost.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = true,
        };
        AddChild(_ghost);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (_surface == null || InputGate.Blocked) return;

        if (e is InputEventKey key && key.Pressed)
        {
            if (key.Keycode == Key.Escape)
            {
                // Key repeat is ignored, so holding Escape does not cancel the tool and then the
                // click override in one press.
                if (key.Echo) return;
                // Escape clears one thing at a time: the tool first, then a pending override.
                // Otherwise the event is left unhandled for others.
                if (SelectedType >= 0) SelectedType = -1;
                else if (ClickOverride != null) ClickOverride = null;
                else return;
                GetViewport().SetInputAsHandled();
                return;
            }
            // Rotation cycles through 0..3; the mask wraps 3 + 1 back to 0.
            if (key.Keycode == Key.T) FootprintRotation = (FootprintRotation + 1) & 0x3;
        }

        if (e is InputEventMouseButton m && m.ButtonIndex == MouseButton.Left && m.Pressed)
        {
            // The hover cell is recomputed at click time, so the click acts on the cell actually
            // under the pointer, not the one from the last frame.
            HoverCell = ForcedAimDirection is { } forced
                ? _surface.Grid.CellOf(Conv.ToSim(forced))
                : CellAt(m.Position);
            if (ClickOverride != null)
            {
                // The override is dropped only when it accepts the cell. A click off the planet or
                // a rejected cell keeps it armed, and the click is consumed either way.
                if (HoverCell is { } ov && ClickOverride(ov)) ClickOverride = null;
                GetViewport().SetInputAsHandled();
                return;
            }
            if (SelectedType >= 0)
            {
                TryPlace();
                GetViewport().SetInputAsHandled();
            }
        }
    }

    public override void _Process(double delta)
    {
        if (_surface == null) return;
        // The tool is dropped as soon as building stops being allowed, so no ghost is left
        // showing.
        if (SelectedType >= 0 && BuildAllowed?.Invoke() == false) SelectedType = -1;
        HoverCell = ForcedAimDirection is { } forced
            ? _surface.Grid.CellOf(Conv.ToSim(forced))
            : PickDirection(GetViewport().GetMousePosition()) is { } p
                ? (CellId?)_surface.Grid.CellOf(Conv.ToSim(p)) : null;

        // Immediate-mode ghost: rebuilt from whatever the cursor rests on.
        _ghostMesh.ClearSurfaces();
        HoverResult = null;
        // The ghost is cleared and HoverResult reset before this early return, so nothing stale
        // stays drawn when the cursor leaves the planet.
        if (HoverCell is not { } anchor || SelectedType < 0) return;

        var t = Types[SelectedType];
        var cells = _validator.FootprintCells(anchor, t.Footprint, FootprintRotation);
        var result = _validator.Validate(cells, t.Footprint);
        HoverResult = result;
        // Green needs both a valid footprint and build rights. A valid cell the player may not
        // build on still shows red.
        var green = result == PlacementResult.Ok && HoverBuildAllowed;
        var color = green ? new Color(0.2f, 1f, 0.3f, 0.55f) : new Color(1f, 0.2f, 0.15f, 0.55f);
        DrawCells(cells, color);
    }

    /// Dry-run hook for tests: the ghost state without drawing anything.
    public bool CanPlace(CellId anchor, int typeIndex, int rotation = 0)
    {
        var t = Types[typeIndex];
        var cells = _validator.FootprintCells(anchor, t.Footprint, rotation);
        return _validator.Validate(cells, t.Footprint) == PlacementResult.Ok;
    }

    /// The replicated placement entry point: occupy without a ghost.
    public void Reserve(CellId anchor, int typeIndex, int rotation = 0)
    {
        var t = Types[typeIndex];
        var cells = _validator.FootprintCells(anchor, t.Footprint, rotation);
        // Cells reserved here are held under owner int.MaxValue rather than a structure id. Forget
        // releases only cells whose owner equals the id being dropped, so it never frees these
        // unless a remote id is int.MaxValue.
        _occupancy.Occupy(cells, int.MaxValue);
        OccupancyRevision++;
    }

    public List<CellId> FootprintOf(CellId anchor, int typeIndex, int rotation = 0) =>
        _validator.FootprintCells(anchor, Types[typeIndex].Footprint, rotation);

    public bool TryPlace()
    {
        // The range check guards Types against a SelectedType set from outside.
        if (HoverCell is not { } anchor || SelectedType < 0 || SelectedType >= Types.Length) return false;
        // A missing rights delegate allows building; only an explicit false blocks it.
        if (BuildAllowed?.Invoke() == false || BuildTargetAllowed?.Invoke(SelectedType, anchor) == false)
            return false;
        var t = Types[SelectedType];
        var cells = _validator.FootprintCells(anchor, t.Footprint, FootprintRotation);
        if (_validator.Validate(cells, t.Footprint) != PlacementResult.Ok) return false;

        // When publishing, nothing is occupied and _nextId is untouched. The map only changes when
        // the structure is applied through AddRemoteStructure or Reserve.
        if (RemotePlace != null)
        {
            // Campaign: the placement is published instead of applied locally.
            RemotePlace(SelectedType, anchor, FootprintRotation);
            return true;
        }
        // Ids count up from 1 only for local placements, so PlacedCount equals the number of
        // successful local TryPlace calls.
        var id = _nextId++;
        _occupancy.Occupy(cells, id);
        OccupancyRevision++;
        SpawnStructure(cells, SelectedType, anchor, FootprintRotation, true, id,
            StructureModels.TeamColor(true));
        return true;
    }

    /// A remotely placed structure: the same mesh, in the owner's team colour.
    public void AddRemoteStructure(int typeIndex, CellId anchor, int rotation, int structureId,
        bool finished = true, bool own = true)
    {
        // An out-of-range type index falls back to entry 0 instead of throwing.
        if (typeIndex < 0 || typeIndex >= Types.Length) typeIndex = 0;
        var t = Types[typeIndex];
        var cells = _validator.FootprintCells(anchor, t.Footprint, rotation);
        // Forget runs before Occupy so the cells of an earlier copy with the same id are released
        // first. Re-adding at another anchor or rotation then leaves no stale cells behind, and
        // the caches are rebuilt with the new look.
        Forget(structureId);  // idempotent re-addition with fresh appearance
        _occupancy.Occupy(cells, structureId);
        _remoteCells[structureId] = cells;
        OccupancyRevision++;
        // The kind is recorded as the type index cast to StructureKind.
        _kinds[structureId] = (StructureKind)typeIndex;
        _remote[structureId] = SpawnStructure(cells, typeIndex, anchor, rotation,
            finished, structureId, StructureModels.TeamColor(own));
    }

    public bool RemoveRemoteStructure(int structureId)
    {
        if (!_remote.ContainsKey(structureId)) return false;
        Forget(structureId);
        OccupancyRevision++;
        return true;
    }

    /// Idempotent drop of a shown remote structure and everything kept for it.
    private void Forget(int structureId)
    {
        _huskLooks.Remove(structureId);
        _models.Remove(structureId);
        // Nodes already freed elsewhere are skipped, but the map and cache entries below are still
        // cleared.
        if (_remote.Remove(structureId, out var n) && GodotObject.IsInstanceValid(n))
        {
            StructureModels.Extraction(n)?.Reset();
            StructureModels.Storage(n)?.Reset();
            StructureModels.Generation(n)?.Reset();
            StructureModels.Research(n)?.Reset();
            StructureModels.WorkshopProduction(n)?.Reset();
            StructureModels.Outpost(n)?.Reset();
            StructureModels.Processing(n)?.Reset();
            StructureModels.Command(n)?.Reset();
            StructureModels.Sensing(n)?.Reset();
            StructureModels.Bay(n)?.Reset();
            StructureModels.Assembly(n)?.Reset();
            n.QueueFree();
        }
        if (_remoteCells.Remove(structureId, out var cells))
            _occupancy.Release(cells.Where(c => _occupancy.OwnerOf(c) == structureId).ToList());
        _kinds.Remove(structureId);
        _frames.Remove(structureId);
        _sites.Remove(structureId);
        _shownState.Remove(structureId);
        _shownParked.Remove(structureId);
        _shownRollouts.Remove(structureId);
        _shownDocks.Remove(structureId);
        _markers.Remove(structureId);
    }

    /// Screen point -> id of the remote structure under it, or null.
    public int? PickStructure(Vector2 screen) =>
        StructureHit(screen) is { Id: var id } ? id : null;

    /// The chosen structure plus how far down the view ray its mesh starts, so
    /// a caller weighing several surfaces that can answer the same click keeps
    /// only the nearer.
    public (int Id, float Distance)? StructureHit(Vector2 screen)
    {
        var origin = _camera.ProjectRayOrigin(screen);
        var dir = _camera.ProjectRayNormal(screen);
        // Nothing behind the ground along this ray can be picked.
        var ground = TerrainDistance(screen);
        var best = float.PositiveInfinity;
        int? bestId = null;
        var tile = CellAt(screen);
        foreach (var (id, node) in _remote)
        {
            if (!GodotObject.IsInstanceValid(node) || !node.IsVisibleInTree()) continue;
            if (!StructureVisible(id)) continue;
            var d = ModelHit(node, origin, dir);
            // A mesh miss still counts when the clicked tile is one of the
            // structure's own.
            if (d < 0 && tile is { } t && _remoteCells.TryGetValue(id, out var cells) && cells.Contains(t))
                d = ground;
            // A hit counts only if it lies no more than 1 m past the ground along the ray, which
            // keeps structures hidden behind terrain from being picked. The nearest qualifying hit
            // wins.
            if (d >= 0 && d <= ground + 1f && d < best) { best = d; bestId = id; }
        }
        return bestId.HasValue ? (bestId.Value, best) : null;
    }

    /// True when the centre of the structure's footprint is visible from the camera.
    public bool StructureVisible(int id)
    {
        if (!_remoteCells.TryGetValue(id, out var cells) || cells.Count == 0) return false;
        var c = Vector3.Zero;
        foreach (var cell in cells) c += Conv.ToGd(_surface.Grid.CellCenter(cell));
        c = c.Normalized();
        // The sample point is lifted 0.5 m above the ground at the footprint centre so it is not
        // judged hidden by the very ground it stands on.
        return IsVisiblePoint(c * (_surface.Radius + _surface.GroundHeight(Conv.ToSim(c)) + 0.5f));
    }

    /// A point is in view only in front of the eye, on the side of the planet
    /// facing the camera, and not behind the ground along the eye-to-point ray.
    public bool IsVisiblePoint(Vector3 world)
    {
        if (_camera.IsPositionBehind(world)) return false;
        // A positive dot means the camera-to-point vector runs along the point's outward
        // direction. The point is then on the planet's far side from the eye and is rejected
        // before the terrain test.
        if ((world - _camera.GlobalPosition).Dot(world.Normalized()) > 0f) return false;
        var screen = _camera.UnprojectPosition(world);
        var distance = (world - _camera.ProjectRayOrigin(screen)).Dot(_camera.ProjectRayNormal(screen));
        // The 2 m slack keeps points sitting on the ground from being culled by the terrain
        // estimate's own error.
        return distance <= TerrainDistance(screen) + 2f;
    }

    /// Distance along the view ray to the ground under a screen point.
    public float TerrainDistance(Vector2 screen)
    {
        if (PickDirection(screen) is not { } dir) return float.PositiveInfinity;
        var ground = dir * (_surface.Radius + _surface.GroundHeight(Conv.ToSim(dir)));
        return (ground - _camera.ProjectRayOrigin(screen)).Dot(_camera.ProjectRayNormal(screen));
    }

    /// Nearest ray hit against the bounding boxes of the model's visible
    /// meshes, or -1 when none is hit.
    public static float ModelHit(Node3D root, Vector3 origin, Vector3 direction)
    {
        var nearest = float.PositiveInfinity;
        foreach (var mesh in VisibleMeshes(root))
        {
            var inverse = mesh.GlobalTransform.AffineInverse();
            var o = inverse * origin;
            var d = inverse.Basis * direction;
            var box = mesh.GetAabb();
            var tMin = 0f;
            var tMax = float.PositiveInfinity;
            var hit = true;
            for (var axis = 0; axis < 3; axis++)
            {
                var lo = box.Position[axis];
                var hi = box.End[axis];
                // A ray parallel to a slab hits only if its origin already lies between that
                // axis's bounds.
                if (Mathf.Abs(d[axis]) < 1e-7f)
                {
                    if (o[axis] < lo || o[axis] > hi) { hit = false; break; }
                    continue;
                }
                var t1 = (lo - o[axis]) / d[axis];
                var t2 = (hi - o[axis]) / d[axis];
                // This is the slab method. tMin starts at 0 so a ray starting inside the box
                // reports distance 0.
                tMin = Mathf.Max(tMin, Mathf.Min(t1, t2));
                tMax = Mathf.Min(tMax, Mathf.Max(t1, t2));
                if (tMin > tMax) { hit = false; break; }
            }
            // A tMax below zero means the box lies wholly behind the ray origin.
            if (hit && tMax >= 0f && tMin < nearest) nearest = tMin;
        }
        // -1 is the miss sentinel. StructureHit only accepts d >= 0.
        return float.IsPositiveInfinity(nearest) ? -1f : nearest;
    }

    /// Screen rectangle covering the box corners of the model's visible
    /// meshes that lie in front of the camera, or null.
    public static Rect2? ModelScreenBounds(Node3D root, Camera3D camera)
    {
        Rect2? bounds = null;
        foreach (var mesh in VisibleMeshes(root))
        {
            var box = mesh.GetAabb();
            for (var corner = 0; corner < 8; corner++)
            {
                // The bits of corner pick min or max per axis, covering all 8 box corners. For
                // example, 5 = 0b101 gives End.X, Position.Y, End.Z.
                var world = mesh.GlobalTransform * new Vector3(
                    (corner & 1) == 0 ? box.Position.X : box.End.X,
                    (corner & 2) == 0 ? box.Position.Y : box.End.Y,
                    (corner & 4) == 0 ? box.Position.Z : box.End.Z);
                // Corners behind the camera would unproject mirrored, so they are skipped. The
                // result is null when every corner is behind.
                if (camera.IsPositionBehind(world)) continue;
                var point = camera.UnprojectPosition(world);
                bounds = bounds is { } b ? b.Expand(point) : new Rect2(point, Vector2.Zero);
            }
        }
        return bounds;
    }

    private static IEnumerable<MeshInstance3D> VisibleMeshes(Node node)
    {
        // A hidden Node3D prunes its whole subtree, matching IsVisibleInTree.
        if (node is Node3D spatial && !spatial.IsVisibleInTree()) yield break;
        if (node is MeshInstance3D mesh && mesh.Mesh != null) yield return mesh;
        foreach (var child in node.GetChildren())
            foreach (var found in VisibleMeshes(child))
                yield return found;
    }

    public CellId? CellAt(Vector2 screen) =>
        PickDirection(screen) is { } dir ? _surface.Grid.CellOf(Conv.ToSim(dir)) : null;

    /// Direction from the planet centre to the ground under a screen point.
    /// The sphere radius is refined a few times by the terrain height.
    public Vector3? PickDirection(Vector2 screen)
    {
        var origin = _camera.ProjectRayOrigin(screen);
        var dir = _camera.ProjectRayNormal(screen);
        var radius = _surface.Radius;
        Vector3? hit = null;
        // Four passes: intersect a sphere, read the ground height under the hit, and re-intersect
        // at that radius. If a refined sphere is missed, the previous hit is returned; if the
        // first one is, the result is null.
        for (var i = 0; i < 4; i++)
        {
            var t = RaySphere(origin, dir, radius);
            if (t < 0f) return hit;
            hit = (origin + dir * t).Normalized();
            radius = _surface.Radius + _surface.GroundHeight(Conv.ToSim(hit.Value));
        }
        return hit;
    }

    private static float RaySphere(Vector3 o, Vector3 d, float r)
    {
        var b = o.Dot(d);
        var c = o.Dot(o) - r * r;
        var disc = b * b - c;
        if (disc < 0f) return -1f;
        var s = Mathf.Sqrt(disc);
        var near = -b - s;
        // The near root is used when it lies ahead. A negative near root means the origin is
        // inside the sphere, so the far root is used. A miss returns -1.
        return near >= 0f ? near : -b + s;
    }

    private (Vector3, Vector3, Vector3, Vector3) CellQuad(CellId cell, float lift) => (
        _surface.CornerPosition(cell.Face, cell.I, cell.J, lift),
        _surface.CornerPosition(cell.Face, cell.I + 1, cell.J, lift),
        _surface.CornerPosition(cell.Face, cell.I + 1, cell.J + 1, lift),
        _surface.CornerPosition(cell.Face, cell.I, cell.J + 1, lift));

    private void DrawCells(IReadOnlyList<CellId> cells, Color color)
    {
        _ghostMesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
        foreach (var cell in cells)
        {
            // The ghost quads sit 0.35 above the ground, and the material skips depth testing so
            // they draw over terrain.
            var (a, b, c, d) = CellQuad(cell, 0.35f);
            // Shrink each quad slightly so the cell borders show.
            var mid = (a + b + c + d) / 4f;
            // Scaling by 0.92 about the centre leaves an 8% gap, so neighbouring cells show a
            // seam.
            a = mid + (a - mid) * 0.92f;
            b = mid + (b - mid) * 0.92f;
            c = mid + (c - mid) * 0.92f;
            d = mid + (d - mid) * 0.92f;
            _ghostMesh.SurfaceSetColor(color);
            _ghostMesh.SurfaceAddVertex(a);
            _ghostMesh.SurfaceAddVertex(b);
            _ghostMesh.SurfaceAddVertex(c);
            _ghostMesh.SurfaceAddVertex(a);
            _ghostMesh.SurfaceAddVertex(c);
            _ghostMesh.SurfaceAddVertex(d);
        }
        _ghostMesh.SurfaceEnd();
    }

    /// A structure as shown: the footprint block (a thin slab under kinds that
    /// have a model), the kind's model over it in the owner's colour, wrapped in
    /// a construction site while unfinished. Its frame, model and markers are kept.
    private Node3D SpawnStructure(IReadOnlyList<CellId> cells, int typeIndex, CellId anchor, int rotation,
        bool finished, int structureId, Color team)
    {
        var type = Types[typeIndex];
        var kind = (StructureKind)typeIndex;
        var modelled = StructureModels.Has(kind);
        var root = new Node3D { Name = "Structure" + structureId };
        AddChild(root);
        var block = SpawnStructureMesh(cells, modelled ? type with { HeightM = 0.5f } : type,
            modelled ? new Color(.36f, .37f, .39f) : team, out var top);
        RemoveChild(block);
        root.AddChild(block);
        root.SetMeta("structure_id", structureId);
        root.SetMeta("rotation", rotation);
        if (!modelled) return root;
        var grid = _surface.Grid;
        var centroid = Vector3.Zero;
        foreach (var cell in cells) centroid += Conv.ToGd(grid.CellCenter(cell));
        var normal = centroid.Normalized();
        var north = Conv.ToGd(grid.CellCenter(anchor));
        var neighbor = Conv.ToGd(grid.CellCenter(grid.Neighbor(anchor, GridDir.PlusI))) - north;
        var tangent = (neighbor - normal * neighbor.Dot(normal)).Normalized();
        var bitangent = tangent.Cross(normal).Normalized();
        float cellSize = neighbor.Length() * _surface.Radius;
        int width = type.Footprint.Width, depth = type.Footprint.Depth;
        // Odd rotations are quarter turns, so width and depth swap; rotations 2 and 3 add a half turn.
        if ((rotation & 1) != 0) (width, depth) = (depth, width);
        var model = StructureModels.Build(kind, width * cellSize, depth * cellSize, team, rotation);
        Node3D shown = finished ? model : ConstructionSite.Create(model, width * cellSize, depth * cellSize);
        shown.Transform = new Transform3D(new Basis(tangent, normal, bitangent), normal * top);
        if ((rotation & 2) != 0) shown.RotateObjectLocal(Vector3.Up, Mathf.Pi);
        StructureModels.AimRollouts(model, shown.Transform.AffineInverse() * (north * top));
        root.AddChild(shown);
        _models[structureId] = model;
        if (shown is ConstructionSite site) _sites[structureId] = site;
        _frames[structureId] = new SiteFrameInfo(normal * top, normal, StructureModels.Height(model),
            shown.Transform.Basis.X.Normalized(), new Vector2(width * cellSize, depth * cellSize));
        var markers = new Dictionary<string, Vector3>();
        foreach (var (name, point) in StructureModels.Markers(model)) markers[name] = shown.Transform * point;
        _markers[structureId] = markers;
        return root;
    }

    /// A flat-roofed block over the footprint, its roof HeightM above the
    /// highest corner.
    private MeshInstance3D SpawnStructureMesh(IReadOnlyList<CellId> cells, StructureType type, Color color,
        out float top, Color? roof = null)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        st.SetColor(color);
        var highest = float.MinValue;
        foreach (var cell in cells)
        {
            var (a, b, c, d) = CellQuad(cell, 0f);
            highest = Mathf.Max(highest,
                Mathf.Max(Mathf.Max(a.Length(), b.Length()), Mathf.Max(c.Length(), d.Length())));
        }
        // The roof is flat relative to the highest footprint corner. For example, a highest corner
        // radius of 1000 and HeightM 9 put every roof vertex at radius 1009.
        var roofAt = highest + type.HeightM;
        // Each roof vertex is pushed along its own direction to radius roofAt, so the roof follows
        // the sphere.
        Vector3 Up(Vector3 v) => v.Normalized() * roofAt;
        top = roofAt;
        foreach (var cell in cells)
        {
            // Wall bottoms start 0.5 below the ground so sloped ground shows no gap under the
            // block.
            var (a, b, c, d) = CellQuad(cell, -0.5f);
            st.SetColor(roof ?? color);
            AddQuad(st, Up(a), Up(b), Up(c), Up(d));
            st.SetColor(color);
            AddQuad(st, a, b, Up(b), Up(a));
            AddQuad(st, b, c, Up(c), Up(b));
            AddQuad(st, c, d, Up(d), Up(c));
            AddQuad(st, d, a, Up(a), Up(d));
        }
        // Cull mode is disabled below because wall winding is not made consistent across the four
        // sides.
        st.GenerateNormals();
        var mesh = new MeshInstance3D { Mesh = st.Commit() };
        mesh.MaterialOverride = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            Roughness = 0.6f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        AddChild(mesh);
        return mesh;
    }

    private static void AddQuad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        st.AddVertex(a);
        st.AddVertex(b);
        st.AddVertex(c);
        st.AddVertex(a);
        st.AddVertex(c);
        st.AddVertex(d);
    }

    public static Vec3d DirectionOf(PlanetGrid grid, CellId cell) => grid.CellCenter(cell);

    public void ShowState(int structureId, PublicState state)
    {
        // A site under construction keeps its own look.
        if (_sites.ContainsKey(structureId)) return;
        if (!_remote.TryGetValue(structureId, out var root) || !GodotObject.IsInstanceValid(root)) return;
        // Repeated states are skipped so the model is not redrawn every update.
        if (_shownState.TryGetValue(structureId, out var prev) && prev == state) return;
        _shownState[structureId] = state;
        StructureModels.ShowState(root, state);
    }

    public void ShowRollouts(int structureId, ulong rollouts)
    {
        if (_sites.ContainsKey(structureId)) return;
        if (!_remote.TryGetValue(structureId, out var root) || !GodotObject.IsInstanceValid(root)) return;
        if (_shownRollouts.TryGetValue(structureId, out var prev) && prev == rollouts) return;
        _shownRollouts[structureId] = rollouts;
        StructureModels.ShowRollouts(root, rollouts);
    }

    public void ShowDocks(int structureId, ulong docks, UnitKind[]? parked = null)
    {
        if (_sites.ContainsKey(structureId)) return;
        if (!_remote.TryGetValue(structureId, out var root) || !GodotObject.IsInstanceValid(root)) return;
        // Only a change in docks repaints. A change in parked alone with equal docks is ignored
        // here, which is why ShowParking also calls ShowParked.
        if (_shownDocks.TryGetValue(structureId, out var prev) && prev == docks) return;
        _shownDocks[structureId] = docks;
        StructureModels.ShowDocks(root, docks, parked);
    }

    public void ShowParking(int structureId, StructureKind kind, UnitKind[] parked, ulong docks)
    {
        ShowParked(structureId, kind, parked);
        ShowDocks(structureId, docks, parked);
    }

    /// Repaints only when the set of parked unit kinds changes.
    public void ShowParked(int structureId, StructureKind kind, UnitKind[] parked)
    {
        if (_sites.ContainsKey(structureId)) return;
        if (!_remote.TryGetValue(structureId, out var root) || !GodotObject.IsInstanceValid(root)) return;
        // The signature depends on order, so the same kinds in a different order repaint.
        var sig = string.Join(",", parked);
        if (_shownParked.TryGetValue(structureId, out var prev) && prev == sig) return;
        _shownParked[structureId] = sig;
        StructureModels.ShowParked(root, kind, parked);
    }

    public int HusksShown => _huskLooks.Count;

    /// Shows or clears the husk look on a remote structure. Its frame comes
    /// from the stored site frame, else from the footprint's centre.
    public void ShowHusk(int structureId, bool husk, bool scaffold = false, string? countdown = null)
    {
        var had = _huskLooks.TryGetValue(structureId, out var look);
        // Clearing, or a structure that is now a site or no longer shown, removes any existing
        // husk look.
        if (!husk || _sites.ContainsKey(structureId)
            || !_remote.TryGetValue(structureId, out var root) || !GodotObject.IsInstanceValid(root))
        {
            if (had)
            {
                look.Remove();
                _huskLooks.Remove(structureId);
            }
            return;
        }
        if (!had)
        {
            Transform3D basis;
            Vector2 size;
            float height;
            if (_frames.TryGetValue(structureId, out var fr))
            {
                // Right × Up gives the third basis axis, matching the stored frame's handedness.
                var forward = fr.Right.Cross(fr.Up);
                basis = new Transform3D(new Basis(fr.Right, fr.Up, forward.Normalized()), fr.At);
                // A husk's frame is read only when it is first applied. Later calls update only
                // the scaffold and countdown.
                size = fr.Size;
                height = fr.Height;
            }
            else
            {
                var cells = _remoteCells.GetValueOrDefault(structureId) ?? new List<CellId>();
                var c = Vector3.Zero;
                foreach (var cell in cells) c += Conv.ToGd(_surface.Grid.CellCenter(cell));
                // With no cells, the sum is zero and world up is used instead of normalising a
                // zero vector.
                var up = c.LengthSquared() > 0f ? c.Normalized() : Vector3.Up;
                // The helper axis switches to Right near the poles so the cross product never
                // degenerates.
                var right = up.Cross(Mathf.Abs(up.Y) > 0.9f ? Vector3.Right : Vector3.Up).Normalized();
                var fwd = right.Cross(up).Normalized();
                var r = _surface.Radius + _surface.GroundHeight(Conv.ToSim(up));
                // The fallback square side is the square root of the cell count times the cell
                // size. For example, 9 cells of 2 m give 6 m.
                var span = Mathf.Sqrt(Mathf.Max(1, cells.Count)) * (float)_surface.Grid.CellSize;
                basis = new Transform3D(new Basis(right, up, fwd), up * r);
                size = new Vector2(span, span);
                // Without a stored frame, the husk gets a fixed 3 m height.
                height = 3f;
            }
            look = HuskLook.Apply(root, _models.GetValueOrDefault(structureId), basis, size, height);
            _huskLooks[structureId] = look;
        }
        look.SetScaffold(scaffold);
        look.SetCountdown(countdown);
    }

    /// The shown remote structure's node, or null.
    public Node3D? Shown(int structureId) =>
        _remote.TryGetValue(structureId, out var n) && GodotObject.IsInstanceValid(n) ? n : null;

    /// A named part inside a shown remote structure, or null.
    public Node3D? Part(int structureId, string name) =>
        _remote.TryGetValue(structureId, out var n) && GodotObject.IsInstanceValid(n)
            ? n.FindChild(name, recursive: true, owned: false) as Node3D : null;

    /// The construction site shown for a structure: course height and progress.
    public (float CourseHeight, float Progress)? SiteWork(int structureId) =>
        _sites.TryGetValue(structureId, out var s) && GodotObject.IsInstanceValid(s)
            ? (s.CourseHeight, s.Progress) : null;
}
