using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;

namespace ManKind.Client;

/// <summary>
/// The map's label layer (map.md). A <see cref="Control"/> laid over the 3D scene that places a text label beside each
/// body and the station, and small marks at points, keeping them clear of one another, of the items' projected
/// outlines and of the screen bands the HUD uses. Labels are drawn over a dark outline.
///
/// Outlines are projected every layout, never baked at load, and a label's colour is read when it is drawn.
///
/// <see cref="LayOut"/> works in screen space and decides where each label goes and which ones give way; it draws
/// nothing. <see cref="_Draw"/> draws what it was told. <see cref="Placed"/> and <see cref="HiddenLabels"/> - what drew
/// and what was withheld - are held for the tests.
/// </summary>
public partial class SpaceLabels : Control
{
    /// <summary>The camera distance, in metres, from which map mode begins.</summary>
    public const double MapFrom = 80000d;
    /// <summary>Where fading items start to fade and where they are gone, in metres from the camera.</summary>
    public const double FadeFrom = 120000d;
    public const double GoneAt = 150000d;

    /// <summary>The labels' font size. Keep in step with <see cref="_font"/>.</summary>
    public const int FontSize = 28;
    /// <summary>The space between an item's outline box and a label placed beside it.</summary>
    public const float Offset = 6f;
    public const float Gap = 3f;
    public const float ShowMargin = 3f;
    /// <summary>How long a label takes to fade, how long a blocked label holds its place, and how long a change of
    /// side takes to slide, in seconds.</summary>
    public const double FadeSeconds = 0.25;
    public const double HideAfter = 0.2;
    public const double SlideSeconds = 0.25;

    /// <summary>The info panel's width at the right of the screen, kept free of labels.</summary>
    public const float PanelWidth = 480f;
    /// <summary>The bottom band's height; see <see cref="PanelWidth"/>.</summary>
    public const float LogBand = 130f;
    /// <summary>The top band's height; see <see cref="PanelWidth"/>.</summary>
    public const float HudBand = 70f;

    /// <summary>The font sizes of the marks' text and of the tooltip.</summary>
    public const int MarkFontSize = 18;
    public const int TooltipFontSize = 16;

    Font _font = null!;

    /// <summary>How far outside the viewport a mark may lie and still be laid out.</summary>
    const float MarkOffScreen = 400f;

    public Camera3D? Camera { get; set; }

    /// <summary>The space layout; its station frame gives the station's outline points.</summary>
    public ManKind.Sim.Space.SpaceLayout Layout { get; set; }

    /// <summary>Where a selected ship would move: a ring at the target, a smaller ring at the plane point and a line
    /// between them. Null is no ghost.</summary>
    public GhostMark? Ghost { get; set; }

    /// <summary>Text drawn in a box next to <see cref="TooltipAt"/>. Null or empty is nothing.</summary>
    public string? Tooltip { get; set; }
    public Vector2 TooltipAt { get; set; }

    /// <summary>A selection rectangle, drawn as a tinted box. Null is none.</summary>
    public Rect2? SelectionBox { get; set; }

    /// <summary>Every labelled item, set by the host as the world is built. Laid out in ascending
    /// <see cref="Entry.Priority"/>.</summary>
    public List<Entry> Entries { get; } = [];

    /// <summary>Small marks at points: an optional ring, an optional diamond and optional text placed in the freest of
    /// sixteen slots around the point.</summary>
    public List<Mark> Marks { get; } = [];

    /// <summary>What drew this frame, by text: the rectangle and the side each sits on. Held for the tests.</summary>
    public IReadOnlyDictionary<string, (Rect2 Rect, string Side)> Placed => _placed;
    /// <summary>The labels that found no place this frame.</summary>
    public IReadOnlyList<string> HiddenLabels => _hidden;
    readonly Dictionary<string, (Rect2 Rect, string Side)> _placed = [];
    readonly List<string> _hidden = [];

    /// <summary>The station's outline points in scene units, built once in <see cref="_Ready"/>: rings at two heights
    /// and the corners at each arm's end. <see cref="Outline"/> projects them and takes their hull.</summary>
    Vector3[] _stationPoints = System.Array.Empty<Vector3>();

    /// <summary>The entries ordered by priority, lowest first. Rebuilt when their count changes.</summary>
    Entry[] _byPriority = System.Array.Empty<Entry>();

    /// <summary>Every label that placed this frame with its rectangle, side and alpha, before the fade and slide resolve
    /// where each draws.</summary>
    readonly Dictionary<Entry, (Rect2 Rect, string Side, float Alpha)> _wanted = [];

    /// <summary>What each label draws, eased toward <see cref="_wanted"/> by <see cref="Step"/>.</summary>
    readonly Dictionary<Entry, Drawn> _drawn = [];

    /// <summary>The first frame: no ramp there, labels take their target alpha at once.</summary>
    bool _fresh = true;

    /// <summary>What the last remembered layout was computed for: the camera, the viewport, map mode, the marks, the
    /// held sides and the free screen. <see cref="Step"/> skips re-laying while it is unchanged.</summary>
    (Transform3D Cam, Vector2 Viewport, bool Map, int Items, int Sides, Rect2 Panel) _laidOutFor;

    /// <summary>Each item's outline in screen coordinates, projected every layout.</summary>
    readonly Dictionary<Entry, Vector2[]> _outlines = [];
    /// <summary>Each item's bounding box in screen coordinates, derived from <see cref="_outlines"/>.</summary>
    readonly Dictionary<Entry, Rect2> _boxes = [];

    /// <summary>Every rectangle placed so far this layout; new ones go only where they keep clear of them.</summary>
    readonly List<Rect2> _obstacles = [];

    /// <summary>The marks laid out: the mark, its screen point and where its text goes.</summary>
    readonly List<(Mark Mark, Vector2 Dot, Vector2 TextAt)> _marks = [];

    /// <summary>The projected outline points, for the hull.</summary>
    readonly List<Vector2> _scratch = [];

    /// <summary>The candidate placements of the item being laid out: the anchor slot and the eight sides.</summary>
    readonly (string Side, Rect2 Rect)[] _candidates = new (string Side, Rect2 Rect)[9];

    /// <summary>The sixteen text slots around a mark: eight directions at two distances.</summary>
    readonly Rect2[] _markPlaces = new Rect2[16];

    /// <summary>Text width by string, measured once and kept.</summary>
    readonly Dictionary<string, float> _widths = [];

    static readonly Color GhostColour = new(0.72f, 0.9f, 1.0f);
    static readonly Color GhostMovedColour = new(1.0f, 0.38f, 0.32f);

    /// <summary>The sides tried for a label, in order, in map mode and in the scene.</summary>
    static readonly string[] MapSides = ["below", "below-left", "below-right", "above", "above-left", "above-right", "right", "left"];
    static readonly string[] SceneSides = ["above", "above-left", "above-right", "below", "below-left", "below-right", "right", "left"];

    /// <summary>The camera's distance in metres, set by the host; decides map mode.</summary>
    public double CameraDistance { get; set; }

    public bool MapMode => CameraDistance >= MapFrom;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
        _font = ThemeDB.FallbackFont;
        StationFrame station = Layout.Station;
        if (station is null)
        {
            _stationPoints = System.Array.Empty<Vector3>();
            return;
        }
        var points = new List<Vector3>();
        // A ring of 48 points at each of two heights.
        for (int i = 0; i < 48; i++)
        {
            // The rings and arm corners are in the station's own metres. ToSpace moves them into
            // space, and dividing by 1000 gives scene units.
            double angle = i * System.Math.PI * 2.0 / 48.0;
            double radius = 113.5;
            foreach (double height in new[] { -24.0, 40.0 })
            {
                points.Add(Conv.ToGd(station.ToSpace(new Vec3d(radius * System.Math.Cos(angle), height, radius * System.Math.Sin(angle)))) / 1000f);
            }
        }
        // The four corners at the end of each of the three arms.
        for (int arm = 0; arm < 3; arm++)
        {
            foreach (double across in new[] { -40.0, 40.0 })
            {
                foreach (double up in new[] { -32.0, 32.0 })
                {
                    points.Add(Conv.ToGd(station.ToSpace((StationGeometry.ArmAxis(arm) * 284.0) + (StationGeometry.CollarHeading(arm) * across) + new Vec3d(0.0, up, 0.0))) / 1000f);
                }
            }
        }
        _stationPoints = points.ToArray();
    }

    public override void _Process(double delta)
    {
        Step(delta);
        QueueRedraw();
    }

    /// <summary>An item's outline in screen coordinates: the hull of the station's projected points, or the sphere's
    /// silhouette circle as 32 points. Null where a point is behind the camera or the camera is inside the sphere.</summary>
    public Vector2[]? Outline(Entry e)
    {
        Vector3 cam = Camera!.GlobalPosition;
        if (e.Shape == Shape.Station)
        {
            _scratch.Clear();
            foreach (Vector3 p in _stationPoints)
            {
                // One point behind the camera would unproject to a mirrored position and corrupt
                // the hull, so the whole outline is dropped instead.
                if (Camera.IsPositionBehind(p)) return null;
                _scratch.Add(Camera.UnprojectPosition(p));
            }
            return Hull(_scratch);
        }

        Vector3 to = e.Centre - cam;
        float dist = to.Length();
        float r = e.Radius;
        // Inside or on the sphere there is no silhouette; the small factor keeps the tangent maths
        // below away from a zero or negative root.
        if (dist <= r * 1.0001f) return null;
        Vector3 axis = to / dist;
        // The silhouette circle lies where the tangent cone touches the sphere: its centre sits
        // r²/d² of the way back from the sphere's centre toward the camera, and its radius is
        // r·√(d²−r²)/d. With d = 5 and r = 3, the centre is 0.64 of the way from camera to sphere
        // centre and the radius is 2.4.
        Vector3 centre3 = cam + to * (1f - (r * r) / (dist * dist));
        float arc = r * Mathf.Sqrt((dist * dist) - (r * r)) / dist;
        // Any vector not parallel to the view axis will do for the circle's basis; Right is used
        // when the axis is near vertical, so the cross product never collapses toward zero.
        Vector3 u = (Mathf.Abs(axis.Y) < 0.9f ? axis.Cross(Vector3.Up) : axis.Cross(Vector3.Right)).Normalized();
        Vector3 v = axis.Cross(u);
        var poly = new Vector2[32];
        for (int i = 0; i < 32; i++)
        {
            float t = i * Mathf.Tau / 32;
            Vector3 p = centre3 + ((u * Mathf.Cos(t)) + (v * Mathf.Sin(t))) * arc;
            if (Camera.IsPositionBehind(p)) return null;
            poly[i] = Camera.UnprojectPosition(p);
        }
        return poly;
    }

    /// <summary>The rectangle around a polygon.</summary>
    static Rect2 Bounds(Vector2[] poly)
    {
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        foreach (Vector2 p in poly)
        {
            x0 = Mathf.Min(x0, p.X);
            y0 = Mathf.Min(y0, p.Y);
            x1 = Mathf.Max(x1, p.X);
            y1 = Mathf.Max(y1, p.Y);
        }
        return new Rect2(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>Hermite smoothstep of <paramref name="x"/> between <paramref name="a"/> and <paramref name="b"/>,
    /// clamped to [0,1].</summary>
    static double Smooth(double a, double b, double x)
    {
        double t = System.Math.Clamp((x - a) / (b - a), 0.0, 1.0);
        return t * t * (3.0 - 2.0 * t);
    }

    /// <summary>The gap between two axis-aligned rectangles: <c>-1</c> when they overlap, 0 when they only touch,
    /// else the distance between them.</summary>
    public static float RectGap(Rect2 a, Rect2 b)
    {
        // Gaps along each axis: x-gap = how far apart they are horizontally (if they overlap, x-gap = 0).
        float gx = Mathf.Max(0, Mathf.Max(a.Position.X, b.Position.X) - Mathf.Min(a.End.X, b.End.X));
        float gy = Mathf.Max(0, Mathf.Max(a.Position.Y, b.Position.Y) - Mathf.Min(a.End.Y, b.End.Y));
        if (gx > 0 || gy > 0) return Mathf.Sqrt((gx * gx) + (gy * gy));
        // Rect2.Intersects is false for rectangles that only share an edge, so touching gives 0
        // and only a true overlap gives -1.
        return a.Intersects(b) ? -1 : 0;
    }

    /// <summary>A rectangle against a convex polygon: <c>-1</c> when they overlap or touch, else the shortest distance
    /// between them. Convex only - every outline here is one.</summary>
    public static unsafe float RectPolyGap(Rect2 r, Vector2[] poly)
    {
        Vector2* stack = stackalloc Vector2[4];
        stack[0] = r.Position;
        stack[1] = new Vector2(r.End.X, r.Position.Y);
        stack[2] = r.End;
        stack[3] = new Vector2(r.Position.X, r.End.Y);
        Span<Vector2> rectVertices = new Span<Vector2>(stack, 4);

        foreach (Vector2 p in poly)
        {
            if (r.HasPoint(p)) return -1;
        }

        foreach (Vector2 a in rectVertices)
        {
            if (Inside(poly, a)) return -1;
        }

        // Edges can cross with no vertex of either inside the other.
        for (int i = 0; i < poly.Length; i++)
        {
            for (int k = 0; k < 4; k++)
            {
                if (SegmentsCross(poly[i], poly[(i + 1) % poly.Length], rectVertices[k], rectVertices[(k + 1) % 4])) return -1;
            }
        }

        // Past the three tests above the shapes are disjoint, so the shortest gap is found between
        // a vertex of one shape and an edge or face of the other.
        float drawnGap = float.MaxValue;
        foreach (Vector2 p in poly)
        {
            drawnGap = System.Math.Min(drawnGap, PointRect(p, r));
        }
        foreach (Vector2 vtx in rectVertices)
        {
            for (int i = 0; i < poly.Length; i++)
            {
                drawnGap = System.Math.Min(drawnGap, PointSegment(vtx, poly[i], poly[(i + 1) % poly.Length]));
            }
        }
        return drawnGap;
    }

    /// <summary>Whether two closed segments touch or cross, by signed areas.</summary>
    static bool SegmentsCross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        static bool OnSegment(Vector2 p, Vector2 q, Vector2 x)
        {
            if (x.X < System.Math.Min(p.X, q.X) || x.X > System.Math.Max(p.X, q.X)) return false;
            return x.Y >= System.Math.Min(p.Y, q.Y) && x.Y <= System.Math.Max(p.Y, q.Y);
        }
        float s1 = (b - a).Cross(c - a);
        float s2 = (b - a).Cross(d - a);
        float s3 = (d - c).Cross(a - c);
        float s4 = (d - c).Cross(b - c);
        // A strict sign change on both segments is a proper crossing. The zero cases below catch
        // an end lying on the other segment.
        if (((s1 > 0 && s2 < 0) || (s1 < 0 && s2 > 0)) && ((s3 > 0 && s4 < 0) || (s3 < 0 && s4 > 0))) return true;
        return (s1 == 0 && OnSegment(a, b, c)) || (s2 == 0 && OnSegment(a, b, d)) || (s3 == 0 && OnSegment(c, d, a)) || (s4 == 0 && OnSegment(c, d, b));
    }

    /// <summary>The gap between two convex polygons: 0 when a vertex of either lies inside the other, else the
    /// shortest distance from a vertex of one to an edge of the other.</summary>
    public static float PolyGap(Vector2[] a, Vector2[] b)
    {
        // Unlike RectPolyGap, a containment reports 0, not -1.
        if (a.Any(p => Inside(b, p)) || b.Any(p => Inside(a, p))) return 0;
        float best = float.MaxValue;
        foreach ((Vector2[] one, Vector2[] other) in new[] { (a, b), (b, a) })
        {
            foreach (Vector2 p in one)
            {
                for (int i = 0; i < other.Length; i++)
                {
                    best = System.Math.Min(best, PointSegment(p, other[i], other[(i + 1) % other.Length]));
                }
            }
        }
        return best;
    }

    /// <summary>A point's distance from an axis-aligned rectangle, for <see cref="RectPolyGap"/>'s residual.</summary>
    static float PointRect(Vector2 p, Rect2 r)
    {
        float dx = System.Math.Max(0, System.Math.Max(r.Position.X - p.X, p.X - r.End.X));
        float dy = System.Math.Max(0, System.Math.Max(r.Position.Y - p.Y, p.Y - r.End.Y));
        return Mathf.Sqrt((dx * dx) + (dy * dy));
    }

    /// <summary>A point's distance from a segment, for <see cref="RectPolyGap"/>'s residual.</summary>
    static float PointSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // A zero-length segment is treated as its first point, so the division by its length never
        // runs.
        float t = ab.LengthSquared() > 0 ? System.Math.Clamp((p - a).Dot(ab) / ab.LengthSquared(), 0, 1) : 0;
        return (p - (a + (ab * t))).Length();
    }

    /// <summary>Whether a point lies within a convex polygon, every edge seeing it the same way round.</summary>
    static bool Inside(Vector2[] poly, Vector2 p)
    {
        int sign = 0;
        for (int i = 0; i < poly.Length; i++)
        {
            float c = (poly[(i + 1) % poly.Length] - poly[i]).Cross(p - poly[i]);
            // A point on an edge's line gives no direction, so it counts as inside; a point on the
            // boundary is then inside.
            if (c == 0) continue;
            int s = c > 0 ? 1 : -1;
            if (sign == 0) sign = s;
            else if (s != sign) return false;
        }
        return true;
    }

    /// <summary>The convex hull of a point cloud, by the monotone chain.</summary>
    public static Vector2[] Hull(List<Vector2> pts)
    {
        var p = pts.ToArray();
        System.Array.Sort(p, (a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        // Sorting by X, then Y, gives the monotone chain its order; below three points there is no
        // hull to build.
        if (p.Length < 3) return p;
        var h = new List<Vector2>(p.Length + 1);
        for (int pass = 0; pass < 2; pass++)
        {
            int start = h.Count;
            foreach (Vector2 v in p)
            {
                // Pops while the last turn is clockwise or straight, so collinear points are
                // dropped and the chain stays strictly convex. That is the shape Inside and
                // RectPolyGap rely on.
                while (h.Count >= start + 2 && (h[^1] - h[^2]).Cross(v - h[^2]) <= 0)
                    h.RemoveAt(h.Count - 1);
                h.Add(v);
            }
            // Each chain's last point is the next chain's first, so it is removed to avoid a
            // duplicate vertex. For 2 or fewer points the sorted input is returned as it is.
            h.RemoveAt(h.Count - 1);
            System.Array.Reverse(p);
        }
        return h.ToArray();
    }

    /// <summary>A label rectangle of width <paramref name="w"/> on the named side of <paramref name="box"/>.</summary>
    static Rect2 Place(Rect2 box, string side, float w)
    {
        float h = 35f;
        float left = box.Position.X, right = box.End.X, top = box.Position.Y, bottom = box.End.Y;
        float cx = (left + right) / 2f, cy = (top + bottom) / 2f;
        return side switch
        {
            "below" => new Rect2(cx - w / 2, bottom + Offset, w, h),
            "below-left" => new Rect2(right - w, bottom + Offset, w, h),
            "below-right" => new Rect2(left, bottom + Offset, w, h),
            "above" => new Rect2(cx - w / 2, top - Offset - h, w, h),
            "above-left" => new Rect2(right - w, top - Offset - h, w, h),
            "above-right" => new Rect2(left, top - Offset - h, w, h),
            "right" => new Rect2(right + Offset, cy - h / 2, w, h),
            _ => new Rect2(left - Offset - w, cy - h / 2, w, h),
        };
    }

    /// <summary>The rectangle on the named side of the item's projection, wherever that is this frame, so a held label
    /// follows its item; <c>null</c> where the anchor is behind the camera or the item has no outline.</summary>
    Rect2? CandidateRect(Entry e, string side)
    {
        if (side == "anchor")
        {
            // A held anchor label follows the anchor's current projection; it is withheld when the
            // anchor is behind the camera.
            return Camera!.IsPositionBehind(e.Anchor) ? null : RectAround(Camera.UnprojectPosition(e.Anchor), e.Text);
        }
        return !_boxes.TryGetValue(e, out Rect2 box) ? null : Place(box, side, TextWidth(e.Text) + 8f);
    }

    /// <summary>The screen left for labels: the viewport less the top band, the bottom band and the right panel.
    /// <see cref="FreeScreenOverride"/> replaces it, for the placement tests.</summary>
    public Rect2? FreeScreenOverride { get; set; }
    public Rect2 FreeScreen
    {
        get
        {
            if (FreeScreenOverride is Rect2 r) return r;
            Vector2 s = GetViewportRect().Size;
            return new Rect2(0, HudBand, s.X - PanelWidth, s.Y - LogBand - HudBand);
        }
    }

    public float TextWidth(string text)
    {
        // Widths are cached by text at FontSize only. Changing the font or its size leaves stale
        // widths in the cache.
        if (!_widths.TryGetValue(text, out float w)) _widths[text] = w = _font.GetStringSize(text, HorizontalAlignment.Left, -1, FontSize).X;
        return w;
    }

    /// <summary>Lay out now, without waiting for a frame, for callers that read placement outside the drawing loop:
    /// the placement tests hold a viewport that never processes.</summary>
    public void Compute() => LayOut(false);

    /// <summary>Draws what <see cref="LayOut"/> and <see cref="Step"/> worked out: the labels, outlined and faded, then
    /// the marks, the ghost, the tooltip and the selection box.</summary>
    public override void _Draw()
    {
        float ascent = _font.GetAscent(FontSize), descent = _font.GetDescent(FontSize);
        foreach (Entry e in _byPriority)
        {
            // Labels below 0.01 alpha are skipped, the same threshold used for clearing a side in
            // Step.
            if (!_drawn.TryGetValue(e, out Drawn? d) || d.Alpha <= 0.01f) continue;
            // The leader colour is read when it draws, so it follows the item as it is now.
            Color leader = e.LiveColour?.Invoke() ?? e.Colour;
            // Slide holds the full offset to the old position; scaling it by what is left eases
            // the label onto its new rectangle.
            Rect2 rect = new Rect2(d.Rect.Position + (d.Slide * SlideLeft(d)), d.Rect.Size);
            // Puts the text's baseline so that ascent plus descent sits centred in the 35-pixel
            // label height.
            var at = new Vector2(rect.Position.X + 4, rect.Position.Y + ((rect.Size.Y - ascent - descent) / 2) + ascent);
            DrawStringOutline(_font, at, e.Text, HorizontalAlignment.Left, -1, FontSize, 7, new Color(0, 0, 0, 0.85f * d.Alpha));
            DrawString(_font, at, e.Text, HorizontalAlignment.Left, -1, FontSize, leader with { A = leader.A * d.Alpha });
        }

        DrawMarks();

        DrawGhost();
        DrawTooltip();

        if (SelectionBox is Rect2 box)
        {
            DrawRect(box, new Color(0.25f, 0.7f, 0.9f, 0.12f));
            DrawRect(box, new Color(0.4f, 0.9f, 1.0f, 0.9f), false, 1.5f);
        }
    }

    /// <summary>How much of a slide is left to draw: 1 when it starts, eased to 0 over <see cref="SlideSeconds"/>.</summary>
    static float SlideLeft(Drawn d)
    {
        double u = System.Math.Clamp(d.SlideFor / SlideSeconds, 0, 1);
        // Smoothstep eases the slide: half the offset remains at the midpoint, and none at
        // SlideSeconds.
        return (float)(1.0 - (u * u * (3.0 - (2.0 * u))));
    }

    void Step(double delta)
    {
        if (Camera is null || !Camera.IsInsideTree()) return;
        LayOut(true);

        foreach (Entry e in _byPriority)
        {
            if (!_drawn.TryGetValue(e, out Drawn? d)) _drawn[e] = d = new Drawn();
            if (_wanted.TryGetValue(e, out var w))
            {
                // A different side is a slide, not a jump: the slide starts from where the label was drawn.
                if (d.Alpha > 0.01f && d.Side.Length > 0 && w.Side != d.Side)
                {
                    // The new offset is from the new rectangle back to where the label was last
                    // drawn, including any slide still running, so a slide in progress keeps going
                    // without a jump.
                    d.Slide = (d.Rect.Position + (d.Slide * SlideLeft(d))) - w.Rect.Position;
                    d.SlideFor = 0;
                }
                d.Rect = w.Rect;
                d.Side = w.Side;
                d.Blocked = 0;
                d.Target = w.Alpha;
                if (_fresh) d.Alpha = d.Target;
            }
            else
            {
                d.Blocked += delta;
                // Being blocked briefly holds the label on its side, following its item.
                if (d.Blocked < HideAfter && d.Side.Length > 0 && CandidateRect(e, d.Side) is Rect2 held && FreeScreen.Encloses(held)) d.Rect = held;
                else
                {
                    d.Target = 0;
                    // Off the free screen it goes at once rather than fading there.
                    if (!FreeScreen.Encloses(d.Rect)) d.Alpha = 0;
                }
                // On the first frame blocked labels start invisible, and placed ones start at full
                // target alpha, so nothing fades in when the scene opens.
                if (_fresh) d.Alpha = 0;
            }
            // Alpha moves linearly toward its target, so a full fade from 0 to 1 takes
            // FadeSeconds: 0.25 s, or about 15 frames at 60 fps.
            float rate = (float)(delta / FadeSeconds);
            d.Alpha = d.Alpha < d.Target ? Mathf.Min(d.Target, d.Alpha + rate) : Mathf.Max(d.Target, d.Alpha - rate);
            d.SlideFor += delta;
            // A label that is gone forgets its side, so when it comes back it takes its first
            // fitting side without sliding.
            if (d.Alpha <= 0.01f && d.Target <= 0) d.Side = "";
        }

        _fresh = false;
    }

    /// <summary>Lay out the labels and marks on screen: project each item's outline, then, in priority order, put each
    /// label that is not hidden behind another item on the first candidate side that fits; the marks are laid out
    /// before the first item past priority 1. With <paramref name="memory"/>, a label keeps its held side where it still
    /// fits, a hidden one needs more room to come back, and nothing is redone while what the layout reads is
    /// unchanged.</summary>
    void LayOut(bool memory)
    {
        // Entries is only re-sorted when its count changes; a replaced entry or a changed priority
        // at the same count keeps the old order.
        if (_byPriority.Length != Entries.Count) _byPriority = Entries.OrderBy(e => e.Priority).ToArray();
        if (Camera is null || !Camera.IsInsideTree())
        {
            _placed.Clear(); _hidden.Clear(); _wanted.Clear();
            return;
        }

        bool map = MapMode;
        Vector2 viewport = GetViewportRect().Size;

        int items = Marks.Count;
        foreach (Mark m in Marks)
        {
            // Starting from the count and folding in each mark's fields lets a change in any mark,
            // or in their number, alter the key.
            items = System.HashCode.Combine(items, m.Anchor, m.Text, m.Ring, m.Diamond);
        }

        // The held sides, only where the layout remembers them.
        int sides = 0;
        if (memory)
        {
            foreach ((Entry e, Drawn d) in _drawn)
            {
                // Only labels still wanted take part, so a label fading out does not force a new
                // layout.
                if (d.Target > 0) sides = System.HashCode.Combine(sides, e.Text, d.Side);
            }
        }

        var projection = (Camera.GlobalTransform, viewport, map, items, sides, FreeScreen);
        // Re-laying is skipped only with memory and after the first frame, while the camera,
        // viewport, mode, marks, held sides and free screen all match. A move of an entry with
        // nothing else changed therefore keeps the old layout.
        if (memory && projection == _laidOutFor && !_fresh) return;
        // Without memory the stored key is cleared, so the next remembered layout always runs in
        // full.
        _laidOutFor = memory ? projection : default;

        _placed.Clear(); _hidden.Clear(); _wanted.Clear();
        _obstacles.Clear(); _outlines.Clear(); _boxes.Clear();
        Vector3 camPos = Camera.GlobalPosition;

        foreach (Entry e in _byPriority)
        {
            Vector2[]? outline = Outline(e);
            if (outline is not null)
            {
                _outlines[e] = outline;
                _boxes[e] = Bounds(outline);
            }
        }

        _marks.Clear();
        bool placedHull = false;
        Rect2 free = FreeScreen;
        foreach (Entry e in _byPriority)
        {
            // The marks are laid out once, just before the first item above priority 1, so labels
            // of priority 1 and below are placed before the marks and all others after, around
            // them.
            if (!placedHull && e.Priority > 1)
            {
                LayOutMarks();
                placedHull = true;
            }

            float alpha = 1.0f;
            // Fading items fade out with distance in the scene.
            if (!map && e.Fades)
            {
                // Scene units are kilometres here, as the station points divide metres by 1000, so
                // the distance is turned back into metres to compare with FadeFrom and GoneAt.
                double dist = (e.Centre - camPos).Length() * 1000;
                alpha = 1.0f - (float)Smooth(FadeFrom, GoneAt, dist);
                if (alpha <= 0) continue;
            }

            if (Behind(camPos, e.Centre, e)) continue;

            // A held label tries its side first; a hidden one needs a wider margin to come back.
            float margin = 3;
            string? held = null;
            if (memory && _drawn.TryGetValue(e, out Drawn? hd))
            {
                // A label that is going or gone needs a 6-pixel gap rather than 3 to come back, so
                // it does not flicker at the edge of fitting.
                if (hd.Target <= 0) margin += 3;
                else if (hd.Side.Length > 0) held = hd.Side;
            }

            int n = Candidates(e, map);
            bool placed = false;
            // With a held side, pass 0 tries only that side and pass 1 the rest. Without one, only
            // pass 1 runs, over every candidate.
            for (int attempt = held is null ? 1 : 0; attempt < 2 && !placed; attempt++)
            {
                for (int i = 0; i < n && !placed; i++)
                {
                    var (side, rect) = _candidates[i];
                    // Read as (attempt == 0) == (side == held): pass 0 accepts only the held side,
                    // pass 1 everything else.
                    if (attempt == 0 == (side == held) && Fits(e, rect, free, margin))
                    {
                        // A placed label becomes an obstacle for every later,
                        // higher-priority-number label and for marks laid out after it.
                        _obstacles.Add(rect);
                        _placed[e.Text] = (rect, side);
                        _wanted[e] = (rect, side, alpha);
                        placed = true;
                    }
                }
            }
            if (!placed) _hidden.Add(e.Text);
        }

        // With no item past priority 1 the marks come last.
        if (!placedHull) LayOutMarks();
    }

    /// <summary>Whether a candidate lies within the free screen, at least <paramref name="margin"/> from every obstacle
    /// and from every other item's outline.</summary>
    bool Fits(Entry e, Rect2 rect, Rect2 free, float margin)
    {
        // Encloses needs the whole rectangle inside the free screen, so a label touching a band or
        // the panel is refused.
        if (!free.Encloses(rect)) return false;
        foreach (Rect2 o in _obstacles)
        {
            if (RectGap(rect, o) < margin) return false;
        }
        // Only outlines whose box comes near need the exact test.
        foreach ((Entry other, Vector2[] poly) in _outlines)
        {
            // The box test is cheap and rules out most outlines before the exact polygon test.
            if (other != e && RectGap(rect, _boxes[other]) < margin && RectPolyGap(rect, poly) < margin) return false;
        }
        return true;
    }

    /// <summary>Writes an item's candidates into <see cref="_candidates"/>: in the scene, a visible station's anchor
    /// point first, then the eight sides in the map's or the scene's order.</summary>
    /// <returns>The number of candidates written into <see cref="_candidates"/>.</returns>
    int Candidates(Entry e, bool map)
    {
        int n = 0;
        // The anchor slot is offered only in the scene, and only when the anchor is in front of
        // the camera and not hidden, so a station's name can sit on it.
        if (!map && e.Shape == Shape.Station && !Camera!.IsPositionBehind(e.Anchor) && !AnchorHidden(e))
        {
            _candidates[n++] = ("anchor", RectAround(Camera!.UnprojectPosition(e.Anchor), e.Text));
        }

        // With no outline, because it is behind the camera or the camera is inside it, an item has
        // only the anchor slot, or none.
        if (!_outlines.TryGetValue(e, out Vector2[]? _)) return n;
        Rect2 box = _boxes[e];

        string[] sides = map ? MapSides : SceneSides;
        foreach (string side in sides) _candidates[n++] = (side, Place(box, side, TextWidth(e.Text) + 8));
        return n;
    }

    /// <summary>A label rectangle centred on a screen point.</summary>
    Rect2 RectAround(Vector2 centre, string text)
    {
        float w = TextWidth(text) + 8;
        float h = 35;
        return new Rect2(centre.X - (w / 2), centre.Y - (h / 2), w, h);
    }

    /// <summary>Whether another item's occluding sphere lies between the camera and a point.</summary>
    /// <param name="self">An item never occludes its own point.</param>
    bool Behind(Vector3 cam, Vector3 point, Entry? self)
    {
        Vector3 toP = point - cam;
        float dist = toP.Length();
        if (dist <= 0) return false;
        Vector3 dir = toP / dist;

        foreach (Entry o in Entries)
        {
            if (o == self || o.Occludes <= 0) continue;
            Vector3 toO = o.Centre - cam;
            float along = toO.Dot(dir);
            // An occluder only counts when its centre projects between the camera and the point;
            // its centre's distance from the line is then checked against its occluding radius.
            if (along <= 0 || along >= dist) continue;  // not between camera and point
            if ((toO - (dir * along)).LengthSquared() < o.Occludes * o.Occludes) return true;
        }
        return false;
    }

    /// <summary>Whether the station's anchor point is hidden: behind another item, or behind the station's own
    /// geometry along the line from the camera.</summary>
    bool AnchorHidden(Entry e)
    {
        Vector3 cam = Camera!.GlobalPosition;
        if (Behind(cam, e.Anchor, e)) return true;
        Vector3 dir = e.Anchor - cam;
        float dist = dir.Length();
        if (dist <= 0) return false;
        // The ray starts at the camera in metres; the hit counts only when it comes before the
        // anchor, which is also turned to metres. The 200 is passed as it stands.
        return Layout.StationPickHit(Conv.ToSim(cam) * 1000.0, Conv.ToSim(dir / dist), 200.0) is StationPick p && p.T < dist * 1000f;
    }

    /// <summary>Lay out the marks: every visible mark near the screen becomes an obstacle, and its text takes the first
    /// of sixteen slots around it that keeps clear of the obstacles, else the one overlapping them least.</summary>
    void LayOutMarks()
    {
        _marks.Clear();
        Vector3 camPos = Camera!.GlobalPosition;
        float lineHeight = _font.GetAscent(MarkFontSize) + _font.GetDescent(MarkFontSize);
        foreach (Mark m in Marks)
        {
            if (Camera.IsPositionBehind(m.Anchor) || Behind(camPos, m.Anchor, null)) continue;
            Vector2 dot = Camera.UnprojectPosition(m.Anchor);
            // Marks up to 400 pixels off screen still count, so a mark just outside can still push
            // nearby text aside.
            if (!GetViewportRect().Grow(MarkOffScreen).HasPoint(dot)) continue;

            // A half-size of the dot's obstacle: the ring's radius plus 2, else 8 for a diamond,
            // else 2.
            float r = m.Ring > 0 ? m.Ring + 2 : m.Diamond ? 8 : 2;
            var dotRect = new Rect2(dot - new Vector2(r, r), new Vector2(2 * r, 2 * r));
            Vector2 textAt = Vector2.Zero;
            if (m.Text.Length > 0)
            {
                float w = _font.GetStringSize(m.Text, HorizontalAlignment.Left, -1, MarkFontSize).X;
                float off = m.Ring > 0 ? m.Ring + 3 : m.Diamond ? 10 : 6;
                // Row 0 holds the eight slots nearest the point, row 1 the same directions one
                // line height further out, so nearer slots are tried first.
                for (int row = 0; row < 2; row++)
                {
                    float s = row * lineHeight;
                    int k = row * 8;
                    _markPlaces[k] = new Rect2(dot.X - (w / 2), dot.Y - off - lineHeight - s, w, lineHeight);
                    _markPlaces[k + 1] = new Rect2(dot.X - (w / 2), dot.Y + off + s, w, lineHeight);
                    _markPlaces[k + 2] = new Rect2(dot.X + r + 4 + s, dot.Y - (lineHeight / 2), w, lineHeight);
                    _markPlaces[k + 3] = new Rect2(dot.X - r - 4 - w - s, dot.Y - (lineHeight / 2), w, lineHeight);
                    _markPlaces[k + 4] = new Rect2(dot.X - r - w - s, dot.Y - r - lineHeight - s, w, lineHeight);
                    _markPlaces[k + 5] = new Rect2(dot.X + r + s, dot.Y - r - lineHeight - s, w, lineHeight);
                    _markPlaces[k + 6] = new Rect2(dot.X - r - w - s, dot.Y + r + s, w, lineHeight);
                    _markPlaces[k + 7] = new Rect2(dot.X + r + s, dot.Y + r + s, w, lineHeight);
                }

                Rect2 best = _markPlaces[0];
                float bestOverlap = float.MaxValue;
                foreach (Rect2 place in _markPlaces)
                {
                    float overlap = 0;
                    bool clear = true;
                    foreach (Rect2 o in _obstacles)
                    {
                        // Each slot is grown by 2 and needs a 3-pixel gap. A blocked slot scores
                        // its overlap area plus 1, so touching still costs more than a clear slot.
                        if (RectGap(place.Grow(2), o) < 3)
                        {
                            clear = false;
                            overlap += place.Grow(2).Intersection(o).Area + 1;
                        }
                    }
                    // The first clear slot wins at once; if none is clear, the one with least
                    // overlap is kept, the first of equals.
                    if (clear)
                    {
                        best = place;
                        break;
                    }
                    if (overlap < bestOverlap)
                    {
                        best = place;
                        bestOverlap = overlap;
                    }
                }
                textAt = best.Position;
                // The chosen text and then the dot become obstacles, so later marks and labels
                // keep clear of both.
                _obstacles.Add(best.Grow(2));
            }
            _obstacles.Add(dotRect);
            _marks.Add((m, dot, textAt));
        }
    }

    /// <summary>Draws the laid-out marks: ring, diamond and text, each over a dark outline.</summary>
    void DrawMarks()
    {
        float ascent = _font.GetAscent(MarkFontSize);
        foreach ((Mark m, Vector2 dot, Vector2 textAt) in _marks)
        {
            if (m.Ring > 0)
            {
                DrawArc(dot, m.Ring, 0, Mathf.Tau, 40, new Color(0, 0, 0, 0.6f), 3.5f, true);
                DrawArc(dot, m.Ring, 0, Mathf.Tau, 40, m.Colour, 1.5f, true);
            }
            if (m.Diamond)
            {
                DrawColoredPolygon(new[] { dot + new Vector2(0, -8), dot + new Vector2(8, 0), dot + new Vector2(0, 8), dot + new Vector2(-8, 0) }, new Color(0, 0, 0, 0.6f));
                DrawColoredPolygon(new[] { dot + new Vector2(0, -6), dot + new Vector2(6, 0), dot + new Vector2(0, 6), dot + new Vector2(-6, 0) }, m.Colour);
            }
            if (m.Text.Length == 0) continue;
            var at = new Vector2(textAt.X, textAt.Y + ascent);
            DrawStringOutline(_font, at, m.Text, HorizontalAlignment.Left, -1, MarkFontSize, 5, new Color(0, 0, 0, 0.85f));
            DrawString(_font, at, m.Text, HorizontalAlignment.Left, -1, MarkFontSize, m.Colour);
        }
    }

    /// <summary>Draws the ghost: a ring at the target sized by the camera distance, a smaller fainter ring at the plane
    /// point, and a line joining them.</summary>
    void DrawGhost()
    {
        if (Ghost is not GhostMark ghost || Camera is null || !Camera.IsInsideTree()) return;

        Color colour = ghost.Moved ? GhostMovedColour : GhostColour;
        // The ring grows with camera distance, 0.012 scene units per kilometre, and never shrinks
        // below 0.3. At 100 km it is 1.2.
        float radius = System.Math.Max(0.3f, (float)(CameraDistance / 1000.0 * 0.012));
        Circle(ghost.Target, radius, colour, 2f);
        Circle(ghost.Plane, radius * 0.5f, colour with { A = 0.6f }, 1.5f);
        // The line needs both ends in front of the camera; the circles have already checked each
        // of their own points.
        if (Camera.IsPositionBehind(ghost.Target) || Camera.IsPositionBehind(ghost.Plane)) return;
        Vector2 target = Camera.UnprojectPosition(ghost.Target);
        Vector2 plane = Camera.UnprojectPosition(ghost.Plane);
        DrawLine(target, plane, new Color(0, 0, 0, 0.5f), 3.5f, true);
        DrawLine(target, plane, colour, 1.5f, true);

        void Circle(Vector3 centre, float r, Color c, float width)
        {
            var pts = new Vector2[49];
            // 49 points with the last equal to the first close the polyline.
            for (int i = 0; i <= 48; i++)
            {
                float t = i * Mathf.Tau / 48;
                Vector3 p = centre + new Vector3(r * Mathf.Cos(t), 0, r * Mathf.Sin(t));
                // One point behind the camera drops the whole circle rather than drawing it
                // broken.
                if (Camera!.IsPositionBehind(p)) return;
                pts[i] = Camera.UnprojectPosition(p);
            }
            DrawPolyline(pts, new Color(0, 0, 0, 0.5f), width + 2, true);
            DrawPolyline(pts, c, width, true);
        }
    }

    /// <summary>Draws the tooltip in a box below-right of <see cref="TooltipAt"/>, moved left of the panel and above
    /// the pointer where it would not fit.</summary>
    void DrawTooltip()
    {
        string? text = Tooltip;
        if (string.IsNullOrEmpty(text)) return;

        Vector2 size = _font.GetStringSize(text, HorizontalAlignment.Left, -1, TooltipFontSize);
        Vector2 viewport = GetViewportRect().Size;
        var box = new Rect2(TooltipAt + new Vector2(16, 20), size + new Vector2(16, 8));
        float right = viewport.X - PanelWidth - 4;
        // The box moves left to end 4 pixels short of the panel, but never starts less than 4
        // pixels from the left edge.
        if (box.End.X > right) box.Position = box.Position with { X = System.Math.Max(4, right - box.Size.X) };
        // If the box would reach the bottom, it flips to sit above the pointer.
        if (box.End.Y > viewport.Y - 4) box.Position = box.Position with { Y = TooltipAt.Y - 12 - box.Size.Y };

        DrawRect(box, new Color(0.04f, 0.05f, 0.08f, 0.9f));
        DrawRect(box, new Color(0.55f, 0.75f, 1.0f, 0.45f), false, 1f);
        var at = new Vector2(box.Position.X + 8, box.Position.Y + 4 + _font.GetAscent(TooltipFontSize));
        DrawString(_font, at, text, HorizontalAlignment.Left, -1, TooltipFontSize, new Color(0.9f, 0.96f, 1.0f));
    }

    /// <summary>A mark, as drawn: an optional ring of the given radius, an optional diamond and optional text.</summary>
    public readonly record struct Mark(Vector3 Anchor, string Text, Color Colour, float Ring = 0, bool Diamond = false);

    /// <summary>Where a selected ship would go, for the ghost to draw: the target, the point on the plane beneath it,
    /// and whether it has moved.</summary>
    public readonly record struct GhostMark(Vector3 Target, Vector3 Plane, bool Moved);

    /// <summary>A label's drawn state: where it is, how opaque, toward what, its side and its slide.</summary>
    private sealed class Drawn
    {
        public Rect2 Rect;
        public float Alpha;
        public float Target;
        public string Side = "";
        public double Blocked;
        public Vector2 Slide;
        /// <summary>
        /// Starting at the end of a slide means a new label draws with no offset. SlideLeft reaches
        /// 0 at SlideSeconds, which equals FadeSeconds.
        /// </summary>
        public double SlideFor = FadeSeconds;
    }

    /// <summary>The kind of outline an entry has.</summary>
    public enum Shape
    {
        Sphere,
        Station,
    }

    /// <summary>One labelled item.</summary>
    public sealed class Entry
    {
        public required string Text;
        public required Color Colour;
        public required int Priority;
        public required Shape Shape;
        public required Vector3 Centre;
        public float Radius;
        public required Vector3 Anchor;
        public bool Fades;
        public float Occludes;
        public System.Func<Color>? LiveColour;
    }
}
