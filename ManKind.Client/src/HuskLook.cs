/*
 * Turns a ship node into a burnt husk and can undo it. Construction tilts and sinks the model,
 * lays one shared dark translucent overlay on every mesh under the node that has none, and adds a
 * smoke emitter above the frame. The touched meshes and the model's old transform are recorded so
 * Remove can restore them. The scaffold and countdown label are made on demand as children of the
 * node, placed from the frame, and freed by passing false or null, as Remove does.
 */
using Godot;

namespace ManKind.Client;

/// <summary>
/// The look of a husk ship: the model sinks and tilts slightly, every mesh under the node gets a
/// sooty overlay, and smoke rises above it. A scaffold can be shown over the footprint. Remove
/// restores the original look.
/// </summary>
public sealed partial class HuskLook
{
    public const float SinkMeters = 0.35f;
    public const float TiltDegrees = 1.6f;

    /// <summary>
    /// Every change happens in the constructor, so the returned object is the handle for a later
    /// Remove.
    /// </summary>
    public static HuskLook Apply(Node3D node, Node3D model, Transform3D frame, Vector2 size, float height) => new(node, model, frame, size, height);

    /// <summary>
    /// Built once and shared by all husks; Remove compares against this instance, so only overlays
    /// set here are cleared.
    /// </summary>
    static StandardMaterial3D Char => _char ??= new StandardMaterial3D
    {
        AlbedoColor = new Color(0.05f, 0.042f, 0.036f, 0.74f),
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        Roughness = 1f, Metallic = 0f, SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
    };

    static StandardMaterial3D _char;
    readonly Godot.Node3D _node;
    readonly Godot.Node3D _model;
    readonly Godot.Transform3D _modelWas;
    readonly Godot.Node3D _smoke;
    readonly System.Collections.Generic.List<GeometryInstance3D> _darkened = new();
    readonly Transform3D _frame;
    readonly Vector2 _size;
    Godot.Node3D _scaffold;
    Godot.Label3D _label;
    readonly float _height;

    HuskLook(Node3D node, Node3D model, Transform3D frame, Vector2 size, float height)
    {
        _node = node;
        _model = model;
        _frame = frame;
        _size = size;
        _height = height;
        // Without a valid model only overlay and smoke are applied.
        if (model != null && GodotObject.IsInstanceValid(model))
        {
            _modelWas = model.Transform;
            var t = _modelWas;
            // Post-multiplying rotates about the model's own X axis.
            t.Basis = _modelWas.Basis * new Basis(Vector3.Right, Mathf.DegToRad(TiltDegrees));
            t.Origin = _modelWas.Origin - frame.Basis.Y.Normalized() * SinkMeters;
            model.Transform = t;
        }
        // Runs before the smoke is added, so the smoke mesh gets no overlay.
        Darken(node);
        // Smoke starts 70% of the height above the frame origin, at least 1.5: height 4 gives 2.8,
        // height 1 gives 1.5.
        _smoke = new CpuParticles3D
        {
            Name = "HuskSmoke", Amount = 16, Lifetime = 7, Emitting = true, LocalCoords = false,
            Direction = Vector3.Up, Spread = 6f, InitialVelocityMin = 0.6f, InitialVelocityMax = 1.1f,
            Gravity = new Vector3(0, 0.25f, 0), ScaleAmountMin = 0.8f, ScaleAmountMax = 1.6f,
            Mesh = new SphereMesh { Radius = 0.45f, Height = 0.9f, RadialSegments = 6, Rings = 3, Material = new StandardMaterial3D { AlbedoColor = new Color(0.16f, 0.15f, 0.14f, 0.42f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded } },
            Transform = new Transform3D(frame.Basis, frame.Origin + frame.Basis.Y.Normalized() * Mathf.Max(1.5f, height * 0.7f)),
        };
        node.AddChild(_smoke);
    }

    void Darken(Node n)
    {
        // Meshes with an existing overlay are left alone and not recorded.
        if (n is GeometryInstance3D gi && gi.MaterialOverlay == null)
        {
            gi.MaterialOverlay = Char;
            _darkened.Add(gi);
        }
        foreach (var c in n.GetChildren()) Darken(c);
    }

    public void SetScaffold(bool on)
    {
        // Nothing happens when the scaffold is already in the requested state.
        if (on == (_scaffold != null)) return;
        if (!on)
        {
            if (GodotObject.IsInstanceValid(_scaffold)) _scaffold.QueueFree();
            _scaffold = null;
            return;
        }
        _scaffold = StructureModels.Scaffold(_size.X, _size.Y, ConstructionSite.ScaffoldHeight(_height));
        _scaffold.Name = "HuskScaffold";
        _scaffold.Transform = _frame;
        _node.AddChild(_scaffold);
    }

    public void Remove()
    {
        // An overlay replaced by something else since Apply is kept.
        foreach (var g in _darkened) if (GodotObject.IsInstanceValid(g) && g.MaterialOverlay == Char) g.MaterialOverlay = null;
        _darkened.Clear();
        if (_model != null && GodotObject.IsInstanceValid(_model)) _model.Transform = _modelWas;
        if (GodotObject.IsInstanceValid(_smoke)) _smoke.QueueFree();
        SetScaffold(false);
        SetCountdown(null);
    }

    /// <summary>Shows the time left before the husk explodes above it; null takes the label away.</summary>
    public void SetCountdown(string text)
    {
        if (text == null)
        {
            if (GodotObject.IsInstanceValid(_label)) _label.QueueFree();
            _label = null;
            return;
        }
        // Built once; later calls only change the text. NoDepthTest keeps it visible through the
        // hull.
        if (_label == null)
        {
            _label = new Label3D { Name = "HuskCountdown", Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, FixedSize = true,
                PixelSize = 0.0009f, FontSize = 32, OutlineSize = 8, NoDepthTest = true, Modulate = new Color(1f, 0.55f, 0.3f),
                Transform = new Transform3D(_frame.Basis, _frame.Origin + _frame.Basis.Y.Normalized() * (_height + 2f)) };
            _node.AddChild(_label);
        }
        _label.Text = text;
    }

    public static string Countdown(long seconds)
    {
        // Negative times show as 00:00:00.
        if (seconds < 0) seconds = 0;
        // Hours do not wrap: 3725 gives 01:02:05, 90000 gives 25:00:00.
        return $"{seconds / 3600:00}:{(seconds / 60) % 60:00}:{seconds % 60:00}";
    }
}
