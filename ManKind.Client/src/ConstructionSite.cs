using Godot;

namespace ManKind.Client;

/// The projected form of a <see cref="Plot"/> under construction: the model
/// being built, revealed up to <see cref="CourseHeight"/>, with its scaffold.
///
/// Nothing is re-evaluated here. Every number on this page is a pure function of
/// the plot's own progress (<see cref="ScaffoldFraction"/>,
/// <see cref="StructureFraction"/>) or of its height above the ground.
public partial class ConstructionSite : Node3D
{
    /// The floor slab: the level the model is held at before the structure
    /// starts rising.
    private const float SlabCourse = 0.12f;

    /// The reveal shader's parameters.
    private static readonly StringName RevealHeight = "reveal_height";
    private static readonly StringName EdgeStrength = "edge_strength";
    private static readonly StringName SiteOrigin = "site_origin";
    private static readonly StringName SiteUp = "site_up";

    private Node3D _model;
    private Node3D _scaffold;
    private System.Collections.Generic.List<ShaderMaterial> _reveal;
    private float _height;
    private float _progress;

    /// The height the structure has risen to: the floor slab until the
    /// structure starts rising, then the reveal height (see <see cref="Apply"/>).
    public float CourseHeight { get; private set; } = SlabCourse;

    /// The plot's progress and how many are building it, or null when there is
    /// nothing new; read every frame.
    public System.Func<(float Progress, int Builders)?> State { get; set; }
        = () => null;

    /// The shader values last written (NaN before the first write), so that
    /// unchanged values are not written again.
    private float _shownReveal = float.NaN;
    private float _shownEdge = float.NaN;

    /// The progress last shown, 0..1.
    public float Progress => _progress;

    /// <summary>
    /// The scaffold stands one unit above the model and never below 4, e.g. a 2-unit model gets 4
    /// and a 6-unit one gets 7.
    /// </summary>
    public static float ScaffoldHeight(float modelHeight) =>
        Mathf.Max(4f, modelHeight + 1f);

    /// <summary>
    /// How far the staging is up, 0..1. It goes up over the first 18% of the
    /// project and is dismantled between 86% and 97%.
    /// </summary>
    public static float ScaffoldFraction(float p) =>
        Mathf.Min(Mathf.SmoothStep(0f, 0.18f, p), 1f - Mathf.SmoothStep(0.86f, 0.97f, p));

    /// How far the structure has risen, 0..1: nothing before 15% progress, and
    /// all of it from 86% on.
    public static float StructureFraction(float p) =>
        Mathf.Clamp((p - 0.15f) / 0.71f, 0f, 1f);

    /// <param name="model">
    /// The structure's model, revealed as the plot progresses.
    /// </param>
    public static ConstructionSite Create(Node3D model, float sx, float sz)
    {
        var site = new ConstructionSite
        {
            Name = "Site" + model.Name,
            _model = model,
        };
        // The height is read before the model is re-parented under the site.
        site._height = StructureModels.Height(model);
        site._reveal = StructureModels.MakeRevealing(model);
        site.AddChild(model);
        site._scaffold = StructureModels.Scaffold(sx, sz, ScaffoldHeight(site._height));
        site.AddChild(site._scaffold);
        // This writes the starting state before the site is added to the tree, so the reveal
        // begins hidden and the scaffold flat.
        site.Apply(0f, 0);
        return site;
    }

    public override void _Process(double delta)
    {
        var state = State();
        if (state is { } s)
        {
            // Progress only moves forward, so a late or repeated report cannot pull the reveal
            // back down. A drop of more than half a project is taken as a new start and accepted,
            // e.g. 0.9 then 0.2.
            if (s.Progress > _progress || s.Progress < _progress - 0.5f)
            {
                _progress = s.Progress;
            }
        }
        // With no new state the last progress is shown again with no builders, so the edge glow
        // goes out when the reports stop.
        Apply(_progress, state?.Builders ?? 0);
    }

    /// Placed at its site before it is shown, so the shader can be aimed there.
    public override void _EnterTree()
    {
        foreach (var m in _reveal)
        {
            m.SetShaderParameter(SiteOrigin, GlobalPosition);
            m.SetShaderParameter(SiteUp, GlobalBasis.Y.Normalized());
        }
    }

    private void Apply(float p, int builders)
    {
        var frac = ScaffoldFraction(p);
        // The threshold matches the minimum scale, so a scaffold squashed to that floor is hidden
        // instead of showing as a flat sheet.
        _scaffold.Visible = frac > 0.002f;
        // The scale never reaches zero, so the scaffold's basis never becomes singular even while
        // it is hidden.
        _scaffold.Scale = new Vector3(1f, Mathf.Max(0.002f, frac), 1f);
        var m = StructureFraction(p);
        // Until the structure starts rising the reveal sits far below any model point, so nothing
        // shows. After that it reaches half a unit above the model's top, e.g. a 6-unit model at m
        // = 0.5 reveals to 3.25.
        var reveal = m <= 0f ? -1e6f : m * (_height + 0.5f);
        CourseHeight = m <= 0f ? SlabCourse : reveal;
        // The lit edge, only while someone is building and the structure is
        // still rising (it has fully risen at 86%).
        var edge = builders > 0 && p < 0.86f ? 2.5f : 0f;
        // Unchanged values are not written to the shaders again.
        if (reveal == _shownReveal && edge == _shownEdge)
        {
            return;
        }
        _shownReveal = reveal;
        _shownEdge = edge;
        foreach (var mat in _reveal)
        {
            mat.SetShaderParameter(RevealHeight, reveal);
            mat.SetShaderParameter(EdgeStrength, edge);
        }
    }
}
