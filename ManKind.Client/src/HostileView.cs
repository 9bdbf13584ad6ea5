/*
 * Draws placeholder models for the hostiles and wrecks that the PlanetClient currently reports,
 * keeping one Godot node per id. Each Advance call, driven by _Process, first frees the nodes
 * whose ids have left the client's maps. It then creates nodes for new ids and places every stray
 * on the planet surface, facing along its key velocity, with its health bar scaled from Hp. Wrecks
 * are placed once when built, aged by delta, and stop smoking after twenty seconds. Advance does
 * nothing until Initialize has supplied the client and surface, and Frame and Tangent build the
 * surface-aligned transforms that both paths use.
 */
using System;
using System.Collections.Generic;
using Godot;
using ManKind.Net;
using ManKind.Sim.Combat;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;

namespace ManKind.Client;

public partial class HostileView : Node3D
{
    public static readonly Color HostileColor = new(0.78f, 0.95f, 0.18f);

    /// <summary>
    /// One node per stray id; after each Advance its keys match _client.Hostiles.
    /// </summary>
    private readonly Dictionary<int, Node3D> _strays = new();
    /// <summary>
    /// Wreck node plus the seconds since this view first drew it; the age is counted on the client
    /// and not taken from the wreck data.
    /// </summary>
    private readonly Dictionary<int, (Node3D Node, double Age)> _wrecks = new();
    /// <summary>
    /// Scratch list of ids to remove, reused so that no dictionary is changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<int> _gone = new();

    private PlanetClient _client = null!;
    private PlanetSurface _surface = null!;
    /// <summary>
    /// Static, so every HostileView shares these materials; the properties below create each one
    /// lazily on first use.
    /// </summary>
    private static StandardMaterial3D _hostile = null!, _wreck = null!, _barBack = null!, _tail = null!;

    public int StraysDrawn => _strays.Count;
    public int WrecksDrawn => _wrecks.Count;

    public void Initialize(PlanetClient client, PlanetSurface surface)
    {
        _client = client;
        _surface = surface;
        Name = "Hostiles";
    }

    /// <summary>World position of a stray's model, or null when none is drawn.</summary>
    public Vector3? StrayPosition(int id) => _strays.TryGetValue(id, out var node) && GodotObject.IsInstanceValid(node) ? node.GlobalPosition : null;
    public Vector3? WreckPosition(int id) => _wrecks.TryGetValue(id, out var w) && GodotObject.IsInstanceValid(w.Node) ? w.Node.GlobalPosition : null;

    public override void _Process(double delta) => Advance(delta);

    public void Advance(double delta)
    {
        // Returns early before Initialize, outside the scene tree, or for a NaN, infinite or
        // negative delta, so wreck ages stay finite and never go backwards.
        if (_client == null || _surface == null || !IsInsideTree() || !double.IsFinite(delta) || delta < 0) return;
        _gone.Clear();
        // Collect ids first and remove them in a second pass, because removing entries while
        // iterating Keys would throw.
        foreach (int id in _strays.Keys) if (!_client.Hostiles.ContainsKey(id)) _gone.Add(id);
        foreach (int id in _gone) { _strays[id].QueueFree(); _strays.Remove(id); }
        foreach (RemoteHostile h in _client.Hostiles.Values)
        {
            // A new id gets its model built and added once; later frames only move it.
            if (!_strays.TryGetValue(h.Id, out var node)) { node = Build(h.Kind); AddChild(node); _strays[h.Id] = node; }
            Vec3d at = _client.PositionOf(h);
            // The normalized position is used as the radial up direction for this stray.
            Vector3 up = Conv.ToGd(at).Normalized();
            float lift = (float)HostileCatalog.Get(h.Kind).HeightMeters;
            Vector3 velocity = Conv.ToGd(h.KeyVelocity);
            // Drops the vertical part so only ground-plane motion steers; with up (0,1,0),
            // velocity (3,4,0) becomes (3,0,0).
            velocity -= up * velocity.Dot(up);
            // Standing still: the last drawn heading is display state, client-local.
            Vector3 heading;
            // A speed under 0.1 (squared length 0.01) counts as standing, so the node keeps facing
            // its current -Z axis; Tangent(up) is used only if that axis has collapsed.
            if (velocity.LengthSquared() > 0.01f) heading = velocity.Normalized();
            else heading = node.Transform.Basis.Z.LengthSquared() > 0.5f ? -node.Transform.Basis.Z : Tangent(up);
            // Height above the planet centre is radius plus ground height plus the catalog height,
            // with an extra 0.4 for Hound and Crawler.
            node.Transform = Frame(up, heading, _surface.Radius + _surface.GroundHeight(at) + lift
                + (h.Kind == HostileKind.Hound || h.Kind == HostileKind.Crawler ? 0.4f : 0f));
            // Fill width is Hp/255, so Hp 51 gives 0.2; the 0.02 floor leaves a sliver visible at
            // zero.
            if (node.GetNodeOrNull<Node3D>("Bar/Fill") is { } fill) fill.Scale = new Vector3(Mathf.Max(0.02f, h.Hp / 255f), 1, 1);
        }

        _gone.Clear();
        // Same two-pass removal as for strays.
        foreach ((int id, (Node3D _, double age)) in _wrecks) if (!_client.Wrecks.ContainsKey(id)) _gone.Add(id);
        foreach (int id in _gone) { _wrecks[id].Node.QueueFree(); _wrecks.Remove(id); }
        foreach (RemoteWreck w in _client.Wrecks.Values)
        {
            // A new wreck starts at age 0; its transform is set once in Wreck and is not updated
            // afterwards.
            if (!_wrecks.TryGetValue(w.Id, out var wv)) { wv = (Wreck(w), 0); AddChild(wv.Node); _wrecks[w.Id] = wv; }
            double age = wv.Age + delta;
            // The tuple is a value, so the new age has to be written back into the dictionary.
            _wrecks[w.Id] = (wv.Node, age);
            // The pattern matches only while the smoke is still emitting, so the setter runs once
            // after 20 seconds.
            if (age > 20 && wv.Node.GetNodeOrNull<CpuParticles3D>("Smoke") is { Emitting: true } smoke) smoke.Emitting = false;
        }
    }

    /// <summary>
    /// Each ??= creates its material on first access; later calls return the shared instance.
    /// </summary>
    private static StandardMaterial3D Hostile => _hostile ??= new StandardMaterial3D
    { AlbedoColor = HostileColor, Roughness = 0.45f, Metallic = 0.3f, EmissionEnabled = true, Emission = HostileColor * 0.25f };
    private static StandardMaterial3D Tail => _tail ??= new StandardMaterial3D
    { AlbedoColor = new Color(1.0f, 0.55f, 0.15f), EmissionEnabled = true, Emission = new Color(1.0f, 0.5f, 0.1f), EmissionEnergyMultiplier = 3f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
    private static StandardMaterial3D WreckMat => _wreck ??= new StandardMaterial3D
    { AlbedoColor = new Color(0.12f, 0.11f, 0.1f), Roughness = 0.95f };
    private static StandardMaterial3D BarBack => _barBack ??= new StandardMaterial3D
    { AlbedoColor = new Color(0, 0, 0, 0.7f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true };

    /// Builds the placeholder model for one hostile kind, with its health bar.
    public static Node3D Build(HostileKind kind)
    {
        // The root is named after the kind, and every piece is a child placed in its local frame,
        // with -Z as forward.
        var n = new Node3D { Name = kind.ToString() };
        Node3D body, fill;
        switch (kind)
        {
            case HostileKind.Kite: // an arrow head (point forward) + fin + ion tail
                // Root faces -Z (the look convention). Cone tip up (-90° X) = full body length.
                Add(n, new CylinderMesh { TopRadius = 0.02f, BottomRadius = 0.28f, Height = 3f, RadialSegments = 6, Rings = 1 }, new Vector3(0, 0, 0), Hostile, new Vector3(-Mathf.Pi / 2, 0, 0));
                Add(n, new BoxMesh { Size = new Vector3(1.6f, 0.06f, 0.6f) }, new Vector3(0, 0, 0.7f), Hostile); // fin, trailing
                Add(n, new SphereMesh { Radius = 0.22f, Height = 0.44f, RadialSegments = 8, Rings = 4 }, new Vector3(0, 0, 1.6f), Tail);
                break;
            case HostileKind.Spotter: // hovering ore-pod: a squat lens, belly struts and a weak ion glow underneath
                // Squashing the sphere vertically to 0.35 turns its 2.4 height into a lens about
                // 0.84 tall.
                Add(n, new SphereMesh { Radius = 1.2f, Height = 2.4f, RadialSegments = 4, Rings = 2 }, Vector3.Zero, Hostile).Scale = new Vector3(1, 0.35f, 1);
                Add(n, new CylinderMesh { TopRadius = 0.08f, BottomRadius = 0.08f, Height = 1f, RadialSegments = 6, Rings = 1 }, new Vector3(0, -0.8f, 0), Hostile);
                Add(n, new SphereMesh { Radius = 0.14f, Height = 0.28f, RadialSegments = 6, Rings = 3 }, new Vector3(0, -1.35f, 0), Tail);
                break;
            case HostileKind.Crawler: // a dome and armour ring
                Add(n, new SphereMesh { Radius = 2.2f, Height = 2.2f, IsHemisphere = true, RadialSegments = 14, Rings = 4 }, new Vector3(0, 0.6f, 0), Hostile);
                for (int i = 0; i < 6; i++)
                {
                    // Six posts spaced 60° apart on a ring of radius 2.
                    float a = i * MathF.PI * 2 / 6f;
                    Add(n, new BoxMesh { Size = new Vector3(0.3f, 1f, 0.3f) }, new Vector3(Mathf.Cos(a) * 2f, 0.1f, Mathf.Sin(a) * 2f), Hostile);
                }
                break;
            // Any kind without its own case, Hound among them, gets this wedge.
            default: // Raider: a low wedge with a glowing ion slit at the tail and skid struts
                Add(n, new PrismMesh { Size = new Vector3(1.4f, 0.6f, 2.2f), LeftToRight = 0.5f }, new Vector3(0, 0.45f, 0), Hostile);
                Add(n, new BoxMesh { Size = new Vector3(0.5f, 0.25f, 0.5f) }, new Vector3(0, 0.45f, -1.25f), Tail);
                foreach (float sx in new[] { -0.55f, 0.55f })
                    foreach (float sz in new[] { -0.7f, 0.7f })
                        Add(n, new BoxMesh { Size = new Vector3(0.18f, 0.6f, 0.18f) }, new Vector3(sx, -0.05f, sz), Hostile);
                break;
        }
        // Health bar (always-on billboard).
        float height = kind switch { HostileKind.Hound => 1.6f, HostileKind.Crawler => 3.6f, _ => 2.2f };
        // The names "Bar" and "Fill" form the path that Advance looks up to scale the fill.
        body = new Node3D { Name = "Bar", Position = new Vector3(0, height, 0) };
        n.AddChild(body);
        Add(body, new QuadMesh { Size = new Vector2(2.2f, 0.3f) }, Vector3.Zero, BarBack);
        fill = new Node3D { Name = "Fill" };
        body.AddChild(fill);
        // The fill material is made per model rather than shared; RenderPriority 1 draws it over
        // the backing quad, since neither quad tests depth.
        var barFill = new StandardMaterial3D { AlbedoColor = new Color(1.0f, 0.3f, 0.2f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true, RenderPriority = 1 };
        Add(fill, new QuadMesh { Size = new Vector2(2.1f, 0.2f) }, Vector3.Zero, barFill);
        return n;
    }

    private Node3D Wreck(RemoteWreck w)
    {
        Vector3 up = Conv.ToGd(w.Position).Normalized();
        Vector3 axis = Conv.ToGd(CombatCodec.Facing(w.Heading, w.Position));
        // Faces the decoded heading and falls back to Tangent(up) when that vector is near zero;
        // the husk is raised 0.4 above the ground.
        var n = new Node3D { Name = "Wreck" + w.Id, Transform = Frame(up, axis.LengthSquared() > 0.5f ? axis.Normalized() : Tangent(up), _surface.Radius + _surface.GroundHeight(w.Position) + 0.4f) };
        float scale = UnitCatalog.IsLander(w.Kind) ? 1.6f : 1f; // a lander's husk is bigger
        // Tilted 0.1 rad about X and 10° about Z so the husk looks slumped.
        Add(n, new BoxMesh { Size = new Vector3(1.3f, 0.9f, 2f) * scale }, Vector3.Zero, WreckMat).Rotation = new Vector3(0.1f, 0, Mathf.DegToRad(10));
        var smoke = new CpuParticles3D
        {
            Name = "Smoke", Amount = 24, Lifetime = 3, Emitting = true,
            Gravity = new Vector3(0, 1.2f, 0), Direction = Vector3.Up, Spread = 20,
            InitialVelocityMin = 0.4f, InitialVelocityMax = 1f, ScaleAmountMin = 0.6f, ScaleAmountMax = 1.4f
        };
        smoke.Mesh = new SphereMesh { Radius = 0.35f, Height = 0.7f, RadialSegments = 6, Rings = 3, Material = new StandardMaterial3D { AlbedoColor = new Color(0.25f, 0.24f, 0.22f, 0.55f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded } };
        n.AddChild(smoke);
        return n;
    }

    static MeshInstance3D Add(Node3D parent, Mesh mesh, Vector3 at, Material m, Vector3? rotation = null)
    {
        // Every part is built with shadow casting turned off.
        var mesh3D = new MeshInstance3D { Mesh = mesh, Position = at, MaterialOverride = m, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        if (rotation.HasValue) mesh3D.Rotation = rotation.Value;
        parent.AddChild(mesh3D);
        return mesh3D;
    }

    internal static Vector3 Tangent(Vector3 up) =>
        up.Cross(Mathf.Abs(up.Dot(Vector3.Right)) < 0.95f ? Vector3.Right : Vector3.Forward).Normalized();

    /// Root transform: -Z toward `forward` (the look convention),
    /// +Y radial `up`.
    internal static Transform3D Frame(Vector3 up, Vector3 forward, float height)
    {
        forward = (forward - up * forward.Dot(up)).Normalized(); // project onto the tangent plane
        // A forward parallel to up projects to almost nothing, so Tangent supplies a usable
        // direction.
        if (forward.LengthSquared() < 0.5f) forward = Tangent(up);
        // Rebuilding right and then forward from up makes the three axes orthonormal.
        Vector3 right = forward.Cross(up).Normalized();
        forward = up.Cross(right).Normalized();
        // The basis columns are right, up and -forward, so the model's -Z points along forward;
        // the origin is up scaled to the given height.
        return new Transform3D(new Basis(right, up, -forward), up * height);
    }
}
