using System;
using System.Collections.Generic;
using Godot;
using System.Linq;
using ManKind.Net;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using static ManKind.Client.StructureModels;

namespace ManKind.Client;

/// <summary>
/// Ground and air units drawn on the planet surface, batched into one MultiMesh.
///
/// Ground builders are the exception when their model is available: each keeps its own
/// animation state and heading, eases toward its latest position rather than jumping, and
/// every builder in view shares one MultiMesh per model part.
///
/// Gun rovers additionally get a batched turret and two barrels that turn toward their aim.
/// </summary>
public partial class UnitView : Node3D
{
    /// <summary>Where a unit is aiming, by unit id. Null when unknown.</summary>
    public Func<int, Vector3?>? AimOf { get; set; }

    /// <summary>Tests and diagnostics: the last forward drawn for this unit. Null if absent.</summary>
    public Vector3? TurretForward(int id) => _turretForward.TryGetValue(id, out var f) ? f : null;

    /// <summary>Turrets drawn this frame.</summary>
    public int TurretsDrawn => _turrets?.Multimesh.InstanceCount ?? 0;

    /// <summary>Units drawn into the one batched MultiMesh this frame.</summary>
    public int BodiesDrawn => _mmi?.Multimesh.InstanceCount ?? 0;

    /// <summary>Ground builders with live animation state (tests).</summary>
    public int BuilderCount => _builders.Count;

    /// <summary>Batched model-part MultiMeshes, one per part.</summary>
    public int BatchPartCount => _parts.Count;

    /// <summary>Tests and diagnostics: the chassis-local pose for a builder.</summary>
    public GroundBuilderAnimation? BuilderAnimation(int id) =>
        _builders.TryGetValue(id, out var b) ? b.Animation : null;

    /// <summary>Tests and diagnostics: last computed world transform per builder.</summary>
    public Transform3D? BuilderTransform(int id) =>
        _builders.TryGetValue(id, out var b) ? b.Transform : null;

    /// <summary>Tests and diagnostics: last world transform for a named rig part.</summary>
    public Transform3D? BuilderPartTransform(int id, string name)
    {
        // Rig pivots are checked before mesh parts, so a pivot and a part that share a name
        // resolve to the pivot.
        if (_model == null || !_builders.TryGetValue(id, out var b)) { return null; }
        int pivot = _model.IndexOfPivot(name);
        if (pivot >= 0) { return b.Transform * b.Animation.World[pivot]; }
        foreach (var part in _model.Parts)
        {
            if (part.Name == name)
            {
                // The part's pose is chassis transform, then the parent pivot's pose (identity for
                // no parent), then the part's own offset. This matches what Advance writes.
                return b.Transform * Parent(b.Animation, part.ParentPivot) * part.LocalTransform;
            }
        }
        return null;
    }

    private readonly List<MultiMeshInstance3D> _parts = new();
    private readonly Dictionary<int, Builder> _builders = new();
    private readonly List<int> _gone = new();
    private float[][] _partBuffers = Array.Empty<float[]>();
    private MultiMeshInstance3D? _mmi;
    private ManKind.Net.PlanetClient? _client;
    private PlanetSurface? _surface;
    private GroundBuilderModel? _model;
    private int _me = -1;
    private float[] _buffer = Array.Empty<float>();
    private double _workClock;

    /// <summary>Floats per instance: a 3x4 transform (12) + color (4).</summary>
    private const int Stride = 16;

    /// <summary>Last drawn turret forward per gun rover. Every rover gets one batched turret
    /// and two batched barrels; a turret with no aim turns toward its hull heading.</summary>
    private readonly Dictionary<int, Vector3> _turretForward = new();
    private MultiMeshInstance3D? _turrets;
    private MultiMeshInstance3D? _barrels;
    private float[] _turretBuffer = Array.Empty<float>();
    private float[] _barrelBuffer = Array.Empty<float>();

    private sealed class Builder
    {
        public GroundBuilderAnimation Animation = null!;
        public Vector3 Up;
        public Vector3 Forward;
        public Vector3 Direction;
        public bool CatchingUp;
        public Transform3D Transform;
        public int? Site;
        public uint LastKeyTick;
    }

    public void Initialize(ManKind.Net.PlanetClient client, PlanetSurface surface, int myPlayerId)
    {
        _client = client; _surface = surface; _me = myPlayerId;
        _mmi = new MultiMeshInstance3D
        {
            Name = "OtherGroundUnits",
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                // Placeholder box body for every unit drawn without a model.
                Mesh = new BoxMesh { Size = new Vector3(1.3f, 0.9f, 2.0f) },
            },
            MaterialOverride = new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.5f },
        };
        AddChild(_mmi);

        var metal = new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.45f, Metallic = 0.3f };
        _turrets = new MultiMeshInstance3D
        {
            Name = "GunRoverTurrets",
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true,
                Mesh = new BoxMesh { Size = new Vector3(0.95f, 0.45f, 1.0f) },
            },
            MaterialOverride = metal,
        };
        _barrels = new MultiMeshInstance3D
        {
            Name = "GunRoverBarrels",
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true,
                Mesh = new BoxMesh { Size = new Vector3(0.13f, 0.13f, 1.5f) },
            },
            MaterialOverride = metal,
        };
        AddChild(_turrets);
        AddChild(_barrels);
        // The builder model needs the node in the tree. If Initialize runs before _Ready, _Ready
        // loads it instead. LoadBuilder returns early once a model exists, so it is created at
        // most once.
        if (IsInsideTree()) { LoadBuilder(); }
    }

    public override void _Ready()
    {
        if (_client != null) { LoadBuilder(); }
    }

    private void LoadBuilder()
    {
        if (_model != null) { return; }
        // When the model cannot be created, builders fall back to box bodies.
        _model = GroundBuilderModel.Create(this);
        if (_model == null) { return; }
        foreach (var part in _model.Parts)
        {
            var mmi = new MultiMeshInstance3D
            {
                Name = "Jackstay_" + part.Name,
                Multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    UseColors = true,
                    Mesh = part.Mesh,
                },
            };
            AddChild(mmi);
            _parts.Add(mmi);
        }
        // There is one buffer per part, in the same order as _parts, and both are indexed by p.
        _partBuffers = new float[_parts.Count][];
        for (int i = 0; i < _parts.Count; i++) { _partBuffers[i] = Array.Empty<float>(); }
    }

    public override void _Process(double delta) => Advance(delta);

    public void Advance(double delta)
    {
        if (_client == null || !IsInsideTree() || GetTree().Paused
            || !double.IsFinite(delta) || delta < 0) { return; }
        var units = _client.Units;
        _workClock += delta;
        // Work updates run at most every 0.1 s of accumulated time. A zero delta forces one, so a
        // direct Advance(0) call refreshes builder sites straight away.
        bool workUpdate = delta == 0 || _workClock >= 0.1;
        // The modulo keeps the leftover time instead of zeroing it, so the 0.1 s cadence does not
        // drift. For example, 0.13 accumulated leaves 0.03 carried over.
        if (_workClock >= 0.1) { _workClock %= 0.1; }
        _gone.Clear();
        // Collect the departed ids first and remove them afterwards, because a dictionary cannot
        // be changed while its keys are being enumerated.
        foreach (var id in _builders.Keys)
        {
            if (!units.TryGetValue(id, out var unit) || unit.Kind != UnitKind.GroundBuilder)
            {
                _gone.Add(id);
            }
        }
        foreach (var id in _gone) { _builders.Remove(id); }
        int models = 0;
        int bodies = 0;
        int turretsShown = 0;
        foreach (var u in units.Values)
        {
            if (!UnitDisplay.Shown(u.Kind)) { continue; }
            bodies++;
            if (_model != null && u.Kind == UnitKind.GroundBuilder) { models++; }
            if (u.Kind == UnitKind.GunRover) { turretsShown++; }
        }
        // Builders drawn through the model parts are left out of the box batch. The box count
        // therefore excludes them, and every part batch holds exactly one instance per modelled
        // builder.
        Resize(_mmi!.Multimesh, ref _buffer, bodies - models);
        for (int p = 0; p < _parts.Count; p++) { Resize(_parts[p].Multimesh, ref _partBuffers[p], models); }
        Resize(_turrets!.Multimesh, ref _turretBuffer, turretsShown);
        // Each turret owns two barrel slots, slot * 2 and slot * 2 + 1.
        Resize(_barrels!.Multimesh, ref _barrelBuffer, turretsShown * 2);
        // Iterate over a copy of the keys so that entries can be removed during the loop.
        foreach (var id in new List<int>(_turretForward.Keys))
        {
            if (!units.TryGetValue(id, out var u) || u.Kind != UnitKind.GunRover)
            {
                _turretForward.Remove(id);
            }
        }
        int f = 0;
        int m = 0;
        int turretSlot = 0;
        foreach (var u in units.Values)
        {
            if (!UnitDisplay.Shown(u.Kind)) { continue; }
            Vec3d position = _client.PositionOf(u);
            Vector3 up = Conv.ToGd(position).Normalized();            // radial
            // Tangentialise: key velocity is sent in world coordinates (3-D, can have a
            // radial component). On a planet a unit must sit flat on the surface; the
            // radial part would float it and point headings skyward.
            Vector3 vw = Conv.ToGd(u.KeyVelocity);
            Vector3 tangential = vw - up * vw.Dot(up);
            // Below 0.05 the unit counts as standing still and faces a fixed tangent, so small
            // drift does not make it spin.
            bool moving = tangential.Length() > 0.05;
            if (_model != null && u.Kind == UnitKind.GroundBuilder)
            {
                bool fresh = false;
                if (!_builders.TryGetValue(u.Id, out var b))
                {
                    fresh = true;
                    _builders[u.Id] = b = new Builder
                    {
                        Animation = new GroundBuilderAnimation(_model),
                        Up = up,
                        Direction = up,
                        Forward = Tangent(up),
                    };
                }
                // The site lookup runs for a new builder, on the work cadence, or when a newer
                // server key arrives. Otherwise the last site is reused.
                if (fresh || workUpdate || b.LastKeyTick != u.KeyTick)
                {
                    b.Site = _client.GroundBuilderSite(u, _surface!.Grid);
                    b.LastKeyTick = u.KeyTick;
                }
                // While catching up to the latest position, the animation is driven at
                // the speed needed to close the gap, capped at the travel speed.
                float catchup = b.Direction.DistanceTo(up) * _surface!.Radius;
                float travel = tangential.Length();
                if (b.CatchingUp && catchup > 0.02f)
                {
                    // While catching up, the drive speed is the gap divided by the frame time,
                    // floored at 0.016 s and capped at 8. For example, a 0.4 gap at delta 0.016
                    // gives 25, which is capped to 8.
                    travel = Mathf.Max(travel, Mathf.Min(
                        8f, catchup / (float)Math.Max(delta, 0.016)));
                }
                b.Animation.ApplySnapshot(travel, b.Site);
                b.Animation.Advance(delta);
                bool packing = b.Animation.PackingForTravel;
                // Packing holds the drawn position; afterwards the body eases toward the
                // latest position, then snaps once close enough.
                if (packing) { b.CatchingUp = true; }
                else if (b.CatchingUp && catchup > 0.02f)
                {
                    // This is the fraction of the remaining arc closed this frame, at a rate of at
                    // least 8. For example, delta 0.016, travel 8 and a gap of 0.4 gives 0.32.
                    // Once the gap is within 0.02, the direction snaps to the latest position and
                    // catch-up ends.
                    float catchRate = Mathf.Min(1.0f, (float)delta
                        * Mathf.Max(8f, travel) / catchup);
                    b.Direction = b.Direction.Slerp(up, catchRate).Normalized();
                }
                else { b.Direction = up; b.CatchingUp = false; }
                Vector3 dir = b.Direction;
                // This rotation carries the previous up onto the new direction. Applying it to the
                // stored forward keeps the heading continuous as the builder moves around the
                // sphere.
                var headingBasis = new Quaternion(b.Up, dir);
                Vector3 motif = tangential - dir * tangential.Dot(dir);
                // When there is no velocity during catch-up, face along the remaining path toward
                // the latest position.
                if (b.CatchingUp && motif.LengthSquared() < 0.001f) { motif = up - dir * up.Dot(dir); }
                Vector3 fwd = packing || motif.LengthSquared() <= 0.001f
                    ? new Basis(headingBasis) * b.Forward
                    : motif.Normalized();
                // Re-project onto the ground plane at the drawn direction, because the heading may
                // have been built for a slightly different up.
                fwd = (fwd - dir * fwd.Dot(dir)).Normalized();
                // If the forward came out near-parallel to up or degenerate, fall back to any
                // tangent so Frame gets a usable basis.
                if (fwd.LengthSquared() < 0.5f) { fwd = Tangent(dir); }
                b.Up = dir;
                b.Forward = fwd;
                // Builders sit directly on the ground height at their drawn direction, with no
                // extra lift, unlike the 0.6 raise used for boxes.
                b.Transform = Frame(dir, fwd, _surface.Radius + _surface.GroundHeight(Conv.ToSim(dir)));
                Color teamBody = TeamColor(u.Owner == _me).SrgbToLinear();
                for (int p = 0; p < _parts.Count; p++)
                {
                    var part = _model.Parts[p];
                    Write(_partBuffers[p], m, b.Transform
                        * Parent(b.Animation, part.ParentPivot) * part.LocalTransform, teamBody);
                }
                m++;
            }
            else
            {
                Vector3 heading = moving ? tangential.Normalized() : Tangent(up);
                float height = _surface!.Radius + _surface.GroundHeight(position) + 0.6f;
                Write(_buffer, f++, Frame(up, heading, height), ColorOf(u));
                if (u.Kind == UnitKind.GunRover) { DrawTurret(u, up, heading, height, delta, turretSlot++); }
            }
        }
        // Uploads are skipped when a batch is empty, because the instance count is already 0.
        if (f > 0) { RenderingServer.MultimeshSetBuffer(_mmi.Multimesh.GetRid(), _buffer); }
        if (turretSlot > 0)
        {
            RenderingServer.MultimeshSetBuffer(_turrets!.Multimesh.GetRid(), _turretBuffer);
            RenderingServer.MultimeshSetBuffer(_barrels!.Multimesh.GetRid(), _barrelBuffer);
        }
        if (m > 0)
        {
            for (int p = 0; p < _parts.Count; p++)
            {
                RenderingServer.MultimeshSetBuffer(_parts[p].Multimesh.GetRid(), _partBuffers[p]);
            }
        }
    }

    /// <summary>One rover's turret and paired barrels, written at the given slot. The turret
    /// turns toward the unit's aim (or its hull heading) at the weapon's yaw rate.</summary>
    private void DrawTurret(RemoteUnit unit, Vector3 up, Vector3 body, float height, double delta, int slot)
    {
        Vector3 pivot = up * height;
        // A rover seen for the first time starts with its turret along the hull heading.
        if (!_turretForward.TryGetValue(unit.Id, out Vector3 forward)) { forward = body; }
        // Project onto the ground plane (radial up is the normal) and re-normalise every
        // frame, or the swept forward accumulates slope error and sinks into the sphere.
        forward = (forward - up * forward.Dot(up)).Normalized();
        // If the stored forward was nearly parallel to up, projecting it collapses it, so it is
        // reset to the hull heading.
        if (forward.LengthSquared() < 0.5f) { forward = body; }
        Vector3? aim = AimOf?.Invoke(unit.Id);
        Vector3 toward = aim.HasValue ? aim.Value - pivot : body;
        toward = (toward - up * toward.Dot(up));
        // An aim straight above or below the pivot has no ground-plane direction, so the turret
        // holds its heading.
        if (toward.LengthSquared() > 1.0e-6f)
        {
            toward = toward.Normalized();
            float swing = forward.SignedAngleTo(toward, up);
            // The turn per frame is limited to the yaw rate times delta. For example, at 90°/s and
            // a delta of 0.016 the turret turns at most 1.44°.
            float maximum = Mathf.DegToRad((float)(UnitCatalog.Get(UnitKind.GunRover)
                .Weapon.YawDegreesPerSecond * delta));
            forward = forward.Rotated(up, Mathf.Clamp(swing, -maximum, maximum)).Normalized();
        }
        _turretForward[unit.Id] = forward;
        Color colour = (unit.Owner == _me ? new Color(0.25f, 0.55f, 0.9f) : new Color(0.9f, 0.35f, 0.2f))
            .Darkened(0.25f);
        Transform3D t = Frame(up, forward, height + 0.65f);
        Write(_turretBuffer, slot, t, colour);
        // forward × up gives the turret's right side, which is used to spread the barrels left and
        // right.
        Vector3 across = forward.Cross(up);
        Vector3 side = across.Normalized();
        // Barrels sit side by side, ahead of the pivot.
        for (int n = 0; n < 2; n++)
        {
            // Barrels share the turret's basis. They sit 1.05 ahead of the pivot, 0.2 to each side
            // and 0.05 higher.
            Transform3D barrel = new(t.Basis, t.Origin + forward * 1.05f + side * (n == 0 ? -0.2f : 0.2f) + up * 0.05f);
            Write(_barrelBuffer, slot * 2 + n, barrel, colour.Darkened(0.3f));
        }
    }

    private static Transform3D Parent(GroundBuilderAnimation animation, int index)
        => index < 0 ? Transform3D.Identity : animation.World[index];

    /// <summary>A heading across the surface, perpendicular to up.</summary>
    private static Vector3 Tangent(Vector3 up)
        => up.Cross(Mathf.Abs(up.Dot(Vector3.Right)) < 0.95f ? Vector3.Right : Vector3.Forward).Normalized();

    /// <summary>Orientation whose Y is up (radial on the ground) and whose -Z is the
    /// heading, placed at the given height along up.</summary>
    private static Transform3D Frame(Vector3 up, Vector3 forward, float height)
    {
        // Rebuild forward from up and right so the basis stays orthonormal even when the given
        // forward is not exactly perpendicular to up.
        Vector3 right = forward.Cross(up).Normalized();
        forward = up.Cross(right).Normalized();
        return new Transform3D(new Basis(right, up, -forward), up * height);
    }

    private static void Resize(MultiMesh mesh, ref float[] buffer, int count)
    {
        // Resizing the MultiMesh reallocates on the server every time, so only do it when
        // the count changes.
        if (mesh.InstanceCount != count) { mesh.InstanceCount = count; }
        // The buffer holds exactly count * Stride floats, because the whole array is uploaded as
        // the instance data.
        if (buffer.Length != count * Stride) { buffer = new float[count * Stride]; }
    }

    /// <summary>Three transform rows (basis row then origin component each), then the
    /// per-instance color, so no SetInstanceColor call is needed per body.</summary>
    private static void Write(float[] buffer, int slot, Transform3D t, Color c)
    {
        // Godot's Transform3D format with colors expects 12 row-major transform floats and then
        // RGBA, 16 floats per instance.
        int o = slot * Stride;
        buffer[o] = t.Basis.X.X; buffer[o + 1] = t.Basis.Y.X; buffer[o + 2] = t.Basis.Z.X; buffer[o + 3] = t.Origin.X;
        buffer[o + 4] = t.Basis.X.Y; buffer[o + 5] = t.Basis.Y.Y; buffer[o + 6] = t.Basis.Z.Y; buffer[o + 7] = t.Origin.Y;
        buffer[o + 8] = t.Basis.X.Z; buffer[o + 9] = t.Basis.Y.Z; buffer[o + 10] = t.Basis.Z.Z; buffer[o + 11] = t.Origin.Z;
        buffer[o + 12] = c.R; buffer[o + 13] = c.G; buffer[o + 14] = c.B; buffer[o + 15] = c.A;
    }

    private Color ColorOf(RemoteUnit u)
    {
        var self = u.Kind switch
        {
            UnitKind.GroundBuilder => new Color(1.0f, 0.85f, 0.2f),
            UnitKind.RoverScout => new Color(0.4f, 1.0f, 0.5f),
            UnitKind.GroundHauler => new Color(0.85f, 0.6f, 0.3f),
            UnitKind.Lander or UnitKind.HeavyLander => new Color(0.75f, 0.75f, 1.0f),
            UnitKind.GunRover => new Color(0.55f, 0.62f, 0.5f),
            _ => new Color(0.2f, 0.9f, 1.0f),
        };
        // Other players' units are blended 70% toward orange, so every enemy reads as warm while
        // keeping a trace of its kind's color.
        return u.Owner == _me ? self : self.Lerp(new Color(1.0f, 0.45f, 0.2f), 0.7f);
    }

}
