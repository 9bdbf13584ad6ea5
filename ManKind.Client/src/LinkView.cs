using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Numerics;
using Godot;

namespace ManKind.Client;

/// <summary>Power lines and stock links of my structures (§16.1), drawn in the world. Each structure draws a line to the
/// power provider it links. Each stocked structure draws its stock link (§16.4) to its store. Lines follow the planet's
/// curvature, and unpowered ones are red. Stock lines are dashed, and lines to unfinished structures are faded and dashed.
/// The building being placed draws its ghost lines. The view also draws the structure status glyphs: a red
/// cross/circle/triangle for frozen/unintegrated/unpowered, a yellow square for idle and grey bars for paused. It also
/// draws floating HP bars over my damaged structures and mobiles.</summary>
public partial class LinkView : Node3D
{
    public PlanetClient? Client;
    public int PlayerId;
    public PlanetSurface? Surface;
    public PlacementTool? Placement;
    public Camera3D? Camera;

    private ImmediateMesh _mesh = null!;
    private double _clock;

    private static readonly Color PowerColor = new(0.55f, 0.6f, 1f);
    private static readonly Color StockColor = new(0.45f, 0.9f, 0.35f);
    private static readonly Color Red = new(1f, 0.25f, 0.2f);
    private static readonly Color Yellow = new(1f, 0.85f, 0.2f);
    private static readonly Color Grey = new(0.7f, 0.7f, 0.72f);

    // Named link markers on the structure models: the power line's and the stock line's attach points.
    private const string PowerMarker = "M_LinkPower";
    private const string StockMarker = "M_LinkStock";
    private const float WidthPx = 2.5f;

    public const float BarWidth = 0.065f;
    public const float BarHeight = 0.0085f;
    public const float BarDrop = 0.024f;

    /// <summary>Whether structure <paramref name="kind"/> draws a stock link (§16.4): the stocked structures (storage or
    /// extraction), the factories and the clone gantry; the core never does.</summary>
    public static bool DrawsStockLink(StructureKind kind)
    {
        var spec = StructureCatalog.Get(kind);
        // The core is excluded even if it has storage.
        return !StructureCatalog.IsCore(kind) && (spec.StorageGrams > 0 || spec.ExtractionGramsPerSecondAtFullIncidence > 0
                                                                       || StructureCatalog.IsFactory(kind)
                                                                       || kind == StructureKind.Habitat);
    }

    public bool ShowAll { get; set; }
    public Func<int?> SelectedStructure { get; set; } = () => null;
    public override void _Ready()
    {
        _mesh = new ImmediateMesh();
        // No depth test, so the lines show through terrain and models. Back-facing lines are
        // culled by hand in _Process.
        var node = new MeshInstance3D { Mesh = _mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        node.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = true,
        };
        AddChild(node);
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        // The whole line mesh is rebuilt every frame.
        _mesh.ClearSurfaces();
        // Keyed by id, so link targets can be looked up and non-owned structures are left out.
        var mine = Client!.Structures.Values.Where(s => s.Owner == PlayerId).ToDictionary(s => s.Id);
        var statuses = Client.View.Statuses;

        // Every line (both kinds), as (a, b, colour, dashed).
        var lines = new List<(Vector3 A, Vector3 B, Color Color, bool Dashed)>();
        if (ShowAll) // the existing links are drawn only with the overlay on
        {
            foreach (var s in mine.Values)
            {
                if (s.PowerLink > 0 && mine.TryGetValue(s.PowerLink, out var provider))
                {
                    // The red colour is taken from the consumer's own status, not the provider's.
                    var color = (statuses.GetValueOrDefault(s.Id) & StructureStatus.Unpowered) != 0 ? Red : PowerColor;
                    lines.Add((Marker(s, PowerMarker), Marker(provider, PowerMarker),
                        provider.Finished ? color : color with { A = 0.45f }, !provider.Finished)); // unfinished = faded, dashed
                }
                // Only lines to structures that are mine are drawn. A self stock link is skipped.
                if (DrawsStockLink(s.Kind) && s.StockLink != s.Id && mine.TryGetValue(s.StockLink, out var store))
                    lines.Add((Marker(s, StockMarker), Marker(store, StockMarker), store.Finished ? StockColor : StockColor with { A = 0.45f }, true)); // stock = dashed
            }
        }
        Preview(mine, lines);
        if (lines.Count > 0)
        {
            _mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
            var up = Camera!.GlobalPosition.Normalized();
            foreach (var (a, b, color, dashed) in lines)
            {
                // Skips lines whose midpoint direction faces away from the camera, so lines on the
                // far side of the planet are not drawn through it. This works because the material
                // ignores depth. The 0.05 margin also drops lines right at the horizon.
                if ((a + b).Normalized().Dot(up) <= 0.05f) continue;
                Arc(a, b, color, dashed);
            }
            _mesh.SurfaceEnd();
        }
        UpdateGlyphs(mine, statuses);
        UpdateBars(mine);
    }

    /// <summary>Draw the ghost lines of the building being placed on a valid cell. A stocked structure gets a stock line to
    /// the nearest core. A producer gets a power line to that core. A consumer gets a power line to the nearest source with
    /// spare power for it, or else to the nearest source.</summary>
    private void Preview(Dictionary<int, RemoteStructure> mine, List<(Vector3 A, Vector3 B, Color Color, bool Dashed)> lines)
    {
        // A ghost is drawn only while a type is selected and the hovered cell is a valid
        // placement.
        if (Placement!.SelectedType < 0 || Placement.HoverCell is not { } cell || Placement.HoverResult != PlacementResult.Ok)
            return;
        var kind = (StructureKind)Placement.SelectedType;
        var grid = Surface!.Grid;
        var at = grid.CellCenter(cell);
        var from = Lift(at, 4f);
        // Arc distance in metres: the unit-vector gap times the planet radius. This is close to
        // surface distance for short spans.
        double Distance(RemoteStructure s) => (grid.CellCenter(s.Anchor) - at).Length * grid.Radius;

        // Stock-link ghost (§16.4): to the nearest core within 120 m.
        List<RemoteStructure> stockCandidates = [.. mine.Values
            .Where(s => StructureCatalog.IsCore(s.Kind) && Distance(s) <= 120)
            .OrderBy(Distance).ThenBy(s => s.Id)];
        if (!StructureCatalog.IsCore(kind) && stockCandidates.Count > 0 && DrawsStockLink(kind))
            lines.Add((from, Marker(stockCandidates[0], StockMarker), StockColor, true));

        // Power-line ghost (§16.1.2): a producer links the nearest core within 120 m. A consumer links the nearest power
        // source within 120 m whose network still has spare power for it, or else the nearest one.
        RemoteStructure? target = null;
        if (StructureCatalog.IsProducer(kind))
        {
            // Producers reuse the core candidates, which are already filtered to 120 m and sorted
            // by distance and then id.
            target = stockCandidates.FirstOrDefault(c => Distance(c) <= 120);
        }
        else if (StructureCatalog.IsConsumer(kind))
        {
            var candidates = mine.Values.Where(s => StructureCatalog.IsSource(s.Kind) && Distance(s) <= 120)
                                 .OrderBy(Distance).ThenBy(c => c.Id).ToList();
            var spare = PlannedSpare(mine);
            var use = StructureCatalog.Get(kind).PowerUsed;
            // The first candidate whose network has spare power of at least the consumer's use. A
            // network with no entry counts as 0 spare. If none fits, it falls back to the nearest
            // source.
            target = candidates.FirstOrDefault(c => spare.GetValueOrDefault(GroupOf(c, mine)) >= use) ?? candidates.FirstOrDefault();
        }
        if (target != null)
            lines.Add((from, Marker(target, PowerMarker), PowerColor, false));
    }

    /// <summary>A structure's power network (§16.1.1). A core keys its own network. A producer keys the structure it links,
    /// or else itself. A consumer keys its provider's network: a core provider keys itself, and a producer provider keys its
    /// own link, or else itself. Anything else is 0.</summary>
    private static int GroupOf(RemoteStructure s, Dictionary<int, RemoteStructure> mine)
    {
        if (StructureCatalog.IsCore(s.Kind)) return s.Id;
        if (StructureCatalog.IsProducer(s.Kind)) return s.PowerLink > 0 ? s.PowerLink : s.Id;
        // A consumer whose provider is not mine, or a structure of any other kind, has no network
        // and keys 0.
        if (!StructureCatalog.IsConsumer(s.Kind) || !mine.TryGetValue(s.PowerLink, out var provider)) return 0;
        if (!StructureCatalog.IsCore(provider.Kind)) return provider.PowerLink > 0 ? provider.PowerLink : provider.Id;
        return provider.Id;
    }

    /// <summary>Each network's spare power: what its sources produce minus what its other (not paused) members draw.</summary>
    private Dictionary<int, int> PlannedSpare(Dictionary<int, RemoteStructure> mine)
    {
        var spare = new Dictionary<int, int>();
        foreach (var s in mine.Values)
        {
            var spec = StructureCatalog.Get(s.Kind);
            var network = GroupOf(s, mine);
            if (StructureCatalog.IsSource(s.Kind))
                spare[network] = spare.GetValueOrDefault(network) + spec.PowerProduced;
            else if (network != 0 && (Client!.View.Statuses.GetValueOrDefault(s.Id) & StructureStatus.Standby) == 0)
                spare[network] = spare.GetValueOrDefault(network) - spec.PowerUsed; // draws
        }
        return spare;
    }

    /// <summary>The attach point of <paramref name="s"/>'s named link marker in world space (§15.3). Without the marker it
    /// is 60% up the structure's site frame, or 4 m above its cell centre.</summary>
    private Vector3 Marker(RemoteStructure s, string name) =>
        Placement!.Marker(s.Id, name) ?? (Placement.SiteFrame(s.Id) is { } f ? f.At + f.Up * (0.6f * f.Height)
            : Lift(Surface!.Grid.CellCenter(s.Anchor), 4f));

    private Vector3 Lift(Vec3d dir, float metres) => Conv.ToGd(dir) * (Surface!.Radius + Surface.GroundHeight(dir) + metres);

    /// <summary>A line between the endpoints along the planet's curvature, kept at least 1.5 m above the ground. It is
    /// made of pieces about 2 units long (2 to 200 of them). A dashed line draws two pieces and then skips two.</summary>
    private void Arc(Vector3 a, Vector3 b, Color color, bool dashed)
    {
        // About one piece per 2 units of straight-line distance, clamped to 2..200. A 10-unit line
        // gets 5 pieces, and a 1000-unit line is capped at 200.
        int parts = Math.Clamp((int)(a.DistanceTo(b) / 2f), 2, 200);
        var pv = a;
        for (int i = 1; i <= parts; i++)
        {
            float f = (float)i / parts;
            var onChord = a.Normalized().Slerp(b.Normalized(), f);
            // Raises each point to the larger of the ground under it plus 1.5 m or the height
            // interpolated between the endpoints. This stops a long arc from cutting through hills
            // between its ends.
            float chordH = Mathf.Max(Surface!.Radius + Surface.GroundHeight(Conv.ToSim(onChord)) + 1.5f,
                                     Mathf.Lerp(a.Length(), b.Length(), f));
            // The last point is set exactly to b so the line ends on the marker despite the height
            // clamp.
            var pw = i == parts ? b : onChord * chordH;
            // Draws parts 1 to 3 of each group of four on the first pass, then pairs after that:
            // i/2 gives 0,1,1,2,2,3,3… and only the even values draw. So i=1 draws, i=2 and 3
            // skip, i=4 and 5 draw.
            if (!dashed || (i / 2) % 2 == 0)
                Piece(pv, pw, color);
            pv = pw;
        }
    }

    private void Piece(Vector3 p0, Vector3 p1, Color color)
    {
        var cameraPosition = Camera!.GlobalPosition;
        var midpoint = (p0 + p1) * 0.5f;
        float distance = cameraPosition.DistanceTo(midpoint);
        // World size of one screen pixel at the piece's distance, taken from the vertical field of
        // view. This keeps lines WidthPx pixels wide at any zoom. The Max guards against a
        // zero-height viewport.
        float metresPerPixel = 2f * distance * Mathf.Tan(Mathf.DegToRad(Camera.Fov) * 0.5f)
                               / Math.Max(1f, GetViewport().GetVisibleRect().Size.Y);
        // Widens the piece across both its direction and the view ray so the quad faces the
        // camera. If the segment points straight at the camera, the cross product is zero and the
        // piece collapses.
        var side = ((p1 - p0).Cross(cameraPosition - midpoint)).Normalized() * (WidthPx * 0.5f * metresPerPixel);
        // Two triangles forming the quad. The order does not matter because culling is disabled.
        foreach (var v in new[] { p0 - side, p0 + side, p1 + side, p0 - side, p1 + side, p1 - side })
        {
            _mesh.SurfaceSetColor(color);
            _mesh.SurfaceAddVertex(v);
        }
    }

    // ---------------------------------------------------------------- structure glyphs (§4.7.4)

    /// <summary>One glyph per structure of mine that has a status mark, floating above the structure. The red circle and
    /// triangle blink, and the yellow idle square pulses. The selected structure's glyph is hidden.</summary>
    private void UpdateGlyphs(Dictionary<int, RemoteStructure> mine, Dictionary<int, StructureStatus> statuses)
    {
        // Frees glyphs whose structure no longer has a status entry or is no longer mine. The list
        // is copied first because the dictionary is changed inside the loop.
        foreach (var id in _glyphs.Keys.Where(id => !statuses.ContainsKey(id) || !mine.ContainsKey(id)).ToList())
        {
            _glyphs[id].QueueFree();
            _glyphs.Remove(id);
        }
        // Blink toggles every half second and pulse every second. For example, at _clock 1.3 blink
        // is (2 % 2 == 0), so it is on, and pulse is (1 % 2 == 0), so it is off.
        bool blink = (int)(_clock * 2) % 2 == 0, pulse = (int)_clock % 2 == 0;
        foreach (var (id, s) in statuses)
        {
            if (!mine.TryGetValue(id, out var rec)) continue;
            // A glyph that already exists is hidden rather than freed, so it comes back with its
            // old label once the selection changes.
            if (SelectedStructure() == id) // selection bar owns the name glyph
            {
                if (_glyphs.TryGetValue(id, out var hidden))
                    hidden.Visible = false;
                continue;
            }
            var (text, color, mode) = Glyph(s);
            if (text == "")
            {
                if (_glyphs.TryGetValue(id, out var stale))
                {
                    stale.QueueFree();
                    _glyphs.Remove(id);
                }
                continue;
            }
            if (!_glyphs.TryGetValue(id, out var label))
            {
                label = new Label3D { Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, FixedSize = true,
                    PixelSize = 0.0009f, FontSize = 32, OutlineSize = 8, NoDepthTest = true };
                AddChild(label);
                _glyphs[id] = label;
            }
            label.Text = text;
            label.Modulate = color;
            label.Position = Placement!.SiteFrame(id) is { } gf ? gf.At + gf.Up * (gf.Height + 2f)
                : Lift(Surface!.Grid.CellCenter(rec.Anchor), 8f);
            label.Visible = mode switch { 1 => blink, 2 => pulse, _ => true };
        }
    }

    /// <summary>A structure's status glyph (§4.7.4): its mark, its colour, and whether it stays on (0), blinks (1) or
    /// pulses (2). An empty mark means none.</summary>
    public static (string Text, Color Color, int Mode) Glyph(StructureStatus s)
    {
        if ((s & StructureStatus.Disabled) != 0) return ("✖", Red, 0);
        if ((s & StructureStatus.CoreUnfinished) != 0) return ("○", Red, 1);
        if ((s & (StructureStatus.Unpowered | StructureStatus.PowerUnlinked)) != 0) return ("▲", Red, 1);
        if ((s & (StructureStatus.InputsMissing | StructureStatus.StorageFull)) != 0) return ("■", Yellow, 2);
        if ((s & StructureStatus.Standby) != 0) return ("‖", Grey, 0);
        return ("", Grey, 0);
    }

    // ---------------------------------------------------------------- structure HP bars (§4.4.2)

    /// <summary>The back bar, its fill child and mesh, and the fraction/drop last applied, so an unchanged bar isn't
    /// re-sized every frame.</summary>
    private sealed class HpBar
    {
        public MeshInstance3D Back = null!, Fill = null!;
        public QuadMesh FillMesh = null!;
        public float Fraction = -1f, Drop = -1f;
    }

    private readonly Dictionary<int, Label3D> _glyphs = [];
    private readonly Dictionary<long, HpBar> _bars = [];

    /// <summary>The bar's fill colour: green >50%, yellow >25%, red ≤25%.</summary>
    public static Color BarColor(float fraction) => fraction > 0.5f ? new Color(0.35f, 0.9f, 0.35f)
        : fraction > 0.25f ? Yellow : Red;

    /// <summary>An unshaded, billboarded, fixed-size material for a bar piece, drawn without depth test; the priority puts
    /// the fill over the back bar.</summary>
    private static StandardMaterial3D BarMaterial(Color color, int priority) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
        FixedSize = true, NoDepthTest = true, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        AlbedoColor = color, RenderPriority = priority,
    };

    private void UpdateBars(Dictionary<int, RemoteStructure> mine)
    {
        var want = new Dictionary<long, (Vector3 At, float Fraction, float Drop)>();
        foreach (var (id, status) in Client!.View.Damage)
        {
            // Only my structures with positive damage get a bar. Bars that are no longer wanted
            // are freed below.
            if (status.Damage <= 0 || !mine.TryGetValue(id, out var rec)) continue;
            // Fraction of HP left, clamped to 0..1. For example, Hp 200 with 50 damage gives 0.75.
            // Overkill damage clamps to 0.
            float fraction = Math.Clamp((float)(StructureCatalog.Get(rec.Kind).Hp - status.Damage) / StructureCatalog.Get(rec.Kind).Hp, 0f, 1f);
            var at = Placement!.SiteFrame(id) is { } f ? f.At + f.Up * (f.Height + 2f)
                : Lift(Surface!.Grid.CellCenter(rec.Anchor), 8f);
            want[id] = (at, fraction, BarDrop);
        }
        foreach (var (id, damage) in Client.View.UnitDamage)
        {
            if (damage <= 0 || !Client.Units.TryGetValue(id, out var unit) || unit.Owner != PlayerId) continue;
            // my damaged mobiles
            float fraction = Math.Clamp((float)(UnitCatalog.Get(unit.Kind).Hp - damage) / UnitCatalog.Get(unit.Kind).Hp, 0f, 1f);
            // Mobile ids are negated into the long key space so they cannot collide with structure
            // ids in the same dictionary. The height lift reuses WidthPx (2.5 m), and the drop is
            // 0, so the bar sits centred at that point.
            want[-(long)id] = (Lift(Client.PositionOf(unit), WidthPx), fraction, 0f);
        }
        foreach (var id in _bars.Keys.Where(k => !want.ContainsKey(k)).ToList())
        {
            // Freeing the back bar also frees its fill child.
            _bars[id].Back.QueueFree();
            _bars.Remove(id);
        }
        foreach (var (id, (at, fraction, drop)) in want)
        {
            if (!_bars.TryGetValue(id, out var bar))
            {
                bar = new HpBar { FillMesh = new QuadMesh() };
                bar.Back = new MeshInstance3D { Mesh = new QuadMesh { Size = new Vector2(BarWidth, BarHeight) }, MaterialOverride = BarMaterial(new Color(0.08f, 0.08f, 0.09f, 0.85f), 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                bar.Fill = new MeshInstance3D { Mesh = bar.FillMesh, MaterialOverride = BarMaterial(Colors.White, 1), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                bar.Back.AddChild(bar.Fill); // the fill sits inside the back bar, re-coloured per fraction below
                AddChild(bar.Back);
                _bars[id] = bar;
            }
            bar.Back.Position = at;
            // Sizes and colours are updated only when the fraction or drop changes. The starting
            // values of -1 force this on the first frame.
            if (bar.Fraction != fraction || bar.Drop != drop)
            {
                bar.Fraction = fraction;
                bar.Drop = drop;
                ((QuadMesh)bar.Back.Mesh).CenterOffset = new Vector3(0, -drop, 0);
                float width = 0.063f; // a little inside the back bar
                float fill = width * fraction;
                // Keeps the quad size positive even at fraction 0. The fill is hidden in that case
                // anyway.
                bar.FillMesh.Size = new Vector2(Math.Max(fill, 0.0001f), 0.0065f);
                // Shifts the fill centre so its left edge stays fixed. For example, at fraction
                // 0.5, fill is 0.0315 and the offset is -0.01575.
                bar.FillMesh.CenterOffset = new Vector3(-width / 2 + fill / 2, -drop, 0); // left-anchored in the back bar
                bar.Fill.Visible = fraction > 0; // an empty bar just shows the dark back
                ((StandardMaterial3D)bar.Fill.MaterialOverride!).AlbedoColor = BarColor(fraction);
            }
        }
    }
}
