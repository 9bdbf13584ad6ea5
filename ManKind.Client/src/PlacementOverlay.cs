using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Godot;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;
using ManKind.Net;

namespace ManKind.Client;

/// <summary>Every surface that can take the structure being placed, as a tint over it. The
/// survey covers a circle around the hovered anchor and is re-centred as the cursor wanders; B
/// toggles a fit map of three size classes around the focus while nothing is being placed
/// (red where none fits).</summary>
public partial class PlacementOverlay : Node3D
{
    // The ground radius surveyed around the hovered anchor.
    private const double AnchorRadiusMeters = 100.0;
    // The fit map's ground radius, also the reach of the ship's build ring.
    private const double FitRadiusMeters = 150.0;
    // The survey follows the cursor within this much ground.
    private const double RecomputeMeters = 20.0;
    // The frame never pays more than this for the survey, so a large circle streams in across
    // frames and the cells already painted stay painted; the step budget stops the clock being
    // read per cell.
    private const double FrameBudgetMs = 2;
    private const int StepBudget = 2048;
    // Repainting the tint meshes is throttled and chunked.
    private const double RepaintSeconds = 0.25;
    private const int ChunkSize = 256;
    private const float Lift = 0.3f;

    public PlanetSurface Surface = null!;
    public PlacementTool Placement = null!;
    public Camera3D Camera = null!;
    public int PlayerId;
    public Func<PlanetClient?> Client = () => null;
    /// <summary>The point the fit map is centred on while no structure is being placed.</summary>
    public Func<Vector3> Focus = () => Vector3.Zero;
    // What the player may act on right now, so one ship in a split selection does not get the
    // whole of the selection's preview. Null while no selection is bound.
    public Func<UnitSelection?>? Selection { get; set; }
    /// <summary>True while the fit map is showing (B).</summary>
    public bool FitMap { get; set; }

    /// <summary>What the hovered spot refuses the structure being placed; null where it would
    /// build.</summary>
    public CommandResult? HoverReason { get; private set; }
    /// <summary>The footprint's <see cref="MiningSurveyView"/> while the structure is an
    /// extractor; null otherwise. Refreshed from the hovered cell each frame.</summary>
    public MiningSurveyView? MiningSurvey { get; private set; }

    /// <summary>The extractor panel text derived from <see cref="MiningSurvey"/>: one line per
    /// resource, the ▶ prefix marking the resource the structure would extract automatically,
    /// then a note on the measurement. Null when there is no footprint to describe.</summary>
    public string? MiningInfo
    {
        get
        {
            var survey = MiningSurvey;
            if (survey == null)
            {
                return null;
            }
            if (!survey.Surveyed)
            {
                return "Survey the whole footprint to see resources and yield.";
            }
            if (survey.Resources.Count == 0)
            {
                return "No deposit under this footprint.";
            }
            var lines = survey.Resources.Select(y => (survey.AutomaticResource == y.Resource
                    ? "▶ " : "")
                + $"{y.Resource} · {y.Incidence}% · {y.GramsPerSecond * 3600 / 1_000_000.0:0.##} t/h")
                .ToList();
            lines.Add("Footprint mean, rounded up. Output while powered with storage available.");
            return string.Join('\n', lines);
        }
    }

    // The extraction survey of the hovered footprint; an unsurveyed footprint drops the
    // extraction refusals, which only a survey can settle.
    private void RefreshMiningSurvey(int kind)
    {
        MiningSurvey = null;
        if (kind < 0 || kind >= PlacementTool.Types.Length || Placement.HoverCell is not { } cell)
        {
            return;
        }
        var spec = StructureCatalog.Get((StructureKind)kind);
        if (spec.ExtractionGramsPerSecondAtFullIncidence <= 0)
        {
            return;
        }
        var footprint = Placement.FootprintOf(cell, kind, Placement.FootprintRotation);
        bool surveyed = Surface.IsSurveyed(footprint);
        var yields = Surface.Survey(footprint, (StructureKind)kind);
        // The automatic resource is the highest incidence, ties broken by the lower resource
        // value, so the ▶ mark is stable between frames.
        ResourceType? automatic = yields.Count > 0
            ? yields.OrderByDescending(y => y.Incidence).ThenBy(y => y.Resource).First().Resource
            : null;
        int width = spec.Footprint.Width;
        int depth = spec.Footprint.Depth;
        // An odd rotation turns the footprint a quarter turn, so width and depth swap: a 3×5
        // footprint at rotation 1 or 3 reports as 5×3.
        if ((Placement.FootprintRotation & 1) != 0)
        {
            (width, depth) = (depth, width);
        }
        MiningSurvey = new MiningSurveyView(width, depth,
            surveyed, yields, automatic);
        // Extraction refusals are dropped while the footprint is unsurveyed, since the panel then
        // asks for a survey rather than showing a refusal.
        if (!surveyed && HoverReason is CommandResult.NoDeposit
            or CommandResult.DepositShareFull)
        {
            HoverReason = null;
        }
    }

    /// <summary>True while the survey is still running or not yet all painted.</summary>
    public bool Working
    {
        get
        {
            var survey = _survey;
            return survey != null && (!survey.IsComplete || _painted < survey.Results.Count);
        }
    }

    /// <summary>The key to the tints currently shown; null when nothing is shown.</summary>
    public string? Legend
    {
        get
        {
            if (_job is not { } job)
            {
                return null;
            }
            return (job.Fit
                    ? "B fit map: green 8×8 · yellow-green 6×6 · yellow 4×4 · red none"
                    : "green fits · yellow a rule fails · blue water · hatched lava · red too uneven · grey occupied")
                + (Working ? " · surveying…" : "");
        }
    }

    private readonly List<MeshInstance3D> _chunks = new();
    private Node3D _chunkRoot = null!;
    private StandardMaterial3D _tintMaterial = null!;
    private ImmediateMesh _rings = null!;
    private PlacementSurvey? _survey;
    private (int Kind, int Rot, bool Fit, int Occupancy)? _job;
    private int _painted;
    private ManKind.Net.PlacementPreview? _preview;

    // Colours are fixed by the rule and never inferred from a hue at paint time.
    private static readonly Color Valid = new(0.25f, 0.95f, 0.35f, 0.42f);
    private static readonly Color RuleFails = new(1.0f, 0.85f, 0.2f, 0.42f);
    private static readonly Color Water = new(0.25f, 0.5f, 1.0f, 0.42f);
    private static readonly Color Lava = new(0.45f, 0.05f, 0.05f, 0.6f);
    private static readonly Color Uneven = new(1.0f, 0.2f, 0.15f, 0.38f);
    private static readonly Color Taken = new(0.55f, 0.55f, 0.58f, 0.5f);

    // The fit map's three size classes; red is where none fits.
    private static readonly Color Fit8 = new(0.25f, 0.95f, 0.35f, 0.4f);
    private static readonly Color Fit6 = new(0.7f, 0.95f, 0.25f, 0.4f);
    private static readonly Color Fit4 = new(1.0f, 0.85f, 0.2f, 0.4f);
    private static readonly Color FitNone = new(1.0f, 0.2f, 0.15f, 0.32f);
    private static readonly (FootprintSpec Footprint, Color Colour)[] Classes =
    {
        (new FootprintSpec(8, 8, 480), Fit8),
        (new FootprintSpec(6, 6, 360), Fit6),
        (new FootprintSpec(4, 4, 240), Fit4),
    };
    private static readonly FootprintSpec[] ClassSpecs =
        Classes.Select(c => c.Footprint).ToArray();

    private static readonly Color StockRing = new(0.45f, 0.9f, 0.35f, 0.7f);
    private static readonly Color PowerRing = new(0.55f, 0.6f, 1.0f, 0.7f);
    private static readonly Color ShipRing = new(1, 1, 1, 0.6f);
    private static readonly Color BuilderRing = new(0.85f, 0.85f, 0.85f, 0.5f);
    private static readonly Color SurveyRing = new(0.25f, 0.85f, 1.0f, 0.85f);

    public override void _Ready()
    {
        _tintMaterial = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _chunkRoot = new Node3D { Name = "Tints" };
        AddChild(_chunkRoot);
        _rings = new ImmediateMesh();
        var ringMaterial = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            NoDepthTest = true,
        };
        var rings = new MeshInstance3D
        {
            Mesh = _rings,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        rings.MaterialOverride = ringMaterial;
        AddChild(rings);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (!IsVisibleInTree())
        {
            return;
        }
        if (e is InputEventKey { Pressed: true, Echo: false } key
            && key.Keycode == Key.B && !InputGate.Blocked)
        {
            FitMap = !FitMap;
        }
    }

    public override void _Process(double delta)
    {
        int kind = Placement.SelectedType;
        var grid = Surface.Grid;

        // The wire preview for the current selection and hovered anchor, so the refusal shown
        // is the one the command would get. No preview without a connected view.
        var client = Client() is { } c && c.HasView ? c : null;
        _preview = client == null ? null
            : ManKind.Net.PlacementPreview.Of(client, PlayerId, Surface.Terrain,
                Placement.Validator, int.MaxValue);
        // The preview uses an unlimited budget so the hover refusal matches what the command would
        // get; the painted rules use a budget of 128 instead.
        HoverReason = kind >= 0 && Placement.HoverCell is { } anchorCell && _preview != null
            ? _preview.Check((StructureKind)kind, anchorCell, Placement.FootprintRotation, default)
                is not CommandResult.Ok and { } reason ? reason : null
            : null;
        // A builder target the tool disallows overrides any preview result, including acceptance.
        if (kind >= 0 && Placement.HoverCell is { } c2
            && Placement.BuildTargetAllowed?.Invoke(kind, c2) == false)
        {
            HoverReason = CommandResult.NoBuilderInRange;
        }
        RefreshMiningSurvey(kind);

        // The job: the selected structure and rotation under the cursor, or the fit survey
        // around the focus while no structure is being placed, or nothing at all.
        (int Kind, int Rot, bool Fit, int Occupancy)? job;
        Vec3d centre;
        if (kind >= 0 && kind < PlacementTool.Types.Length && Placement.HoverCell is { } cell)
        {
            // Only the low two bits of the rotation count, so rotations 1 and 5 are one job; the
            // occupancy revision in the job forces a fresh survey when something is built or
            // removed.
            job = (kind, Placement.FootprintRotation & 3, false, Placement.OccupancyRevision);
            centre = grid.CellCenter(cell);
        }
        else if (kind < 0 && FitMap)
        {
            job = (-1, 0, true, Placement.OccupancyRevision);
            // The fit map centre is a unit direction, as the recentring test compares directions
            // on the sphere.
            centre = Conv.ToSim(Focus()).Normalized();
        }
        else
        {
            Clear();
            DrawRings(-1);
            return;
        }
        // A non-finite centre, such as a zero focus normalised, clears the tint but still draws
        // the rings.
        if (!double.IsFinite(centre.LengthSquared))
        {
            Clear();
            DrawRings(kind);
            return;
        }

        // A survey of the area around here stays until the job changes or the cursor leaves
        // the circle.
        if (_survey == null
            || _job != job
            || _survey.NeedsRecentering(centre, RecomputeMeters))
        {
            Start(job.Value, centre, client);
        }

        Work(delta, client);
        DrawRings(kind);
    }

    private void Clear()
    {
        // Clearing when nothing is shown is a no-op, so calling it every idle frame costs nothing.
        if (_job == null)
        {
            return;
        }
        _job = null;
        _survey = null;
        _painted = 0;
        foreach (var chunk in _chunks)
        {
            // Chunk nodes are kept and only their meshes dropped, so the next survey reuses them.
            chunk.Mesh = null;
        }
    }

    private void Start((int Kind, int Rot, bool Fit, int Occupancy) job, Vec3d centre,
        PlanetClient? client)
    {
        Clear();
        _job = job;
        // The anchor survey over a 100 m ground circle stepped across frames; the fit map
        // surveys out to 150 m for every size class.
        _survey = new PlacementSurvey(Surface.Terrain, Placement.Validator, centre,
            job.Fit ? FitRadiusMeters : AnchorRadiusMeters,
            job.Fit ? ClassSpecs : new[] { PlacementTool.Types[job.Kind].Footprint },
            job.Rot);
        CaptureRules(client);
    }

    // The rule context the survey was painted under, and what invalidates it.
    private ManKind.Net.PlacementPreview? _paintPreview;

    /// <summary>Wire state the painted rules depend on: the view, the selection, the haven's
    /// cover, and each unit's cell (the builders' exact positions too).</summary>
    private (PlayerView View, int Revision) _paintStamp;
    private double _sincePaint;
    private long _paintResourceRevision;

    /// <summary>
    /// A surveyed anchor's tint: for the fit map the largest class that fits; otherwise the
    /// ground verdict, with fitting ground that the painted rules refuse shown as a failed rule.
    /// Excluded anchors get no tint.
    /// </summary>
    private Color? Tint(PlacementSurveyCell cell, (int Kind, int Rot, bool Fit, int Occupancy) job)
    {
        if (job.Fit)
        {
            for (int i = 0; i < Classes.Length && i < cell.Results.Length; i++)
                if (cell.Results[i] == PlacementResult.Ok) return Classes[i].Colour;
            return FitNone;
        }
        if (cell.Results.Length == 0) return null;
        return cell.Results[0] switch
        {
            PlacementResult.Ok => _paintPreview is { } rules
                && rules.Check((StructureKind)job.Kind, cell.Anchor, job.Rot, PlacementResult.Ok) != CommandResult.Ok
                    ? RuleFails : Valid,
            PlacementResult.NotLand => Water,
            PlacementResult.Lava => Lava,
            PlacementResult.TooUneven => Uneven,
            PlacementResult.Occupied => Taken,
            _ => null,
        };
    }

    private void CaptureRules(PlanetClient? client)
    {
        _paintPreview = client != null
            ? ManKind.Net.PlacementPreview.Of(client, PlayerId, Surface.Terrain, Placement.Validator,
                128)
            : null;
        // With no client the stamp is the default, and later frames never compare against it
        // because the comparison needs a client.
        _paintStamp = client is null ? default : Stamp(client);
        _paintResourceRevision = Surface.ResourceRevision;
        _sincePaint = 0;
    }

    private (PlayerView View, int Revision) Stamp(PlanetClient client)
    {
        var hash = new HashCode();
        if (Selection != null)
        {
            var sel = Selection();
            // Selected ids are hashed in sorted order so the same selection in a different order
            // gives the same stamp.
            hash.Add(sel?.ShipSelected ?? false);
            if (sel != null)
            {
                foreach (var id in sel.Selected.OrderBy(id => id))
                {
                    hash.Add(id);
                }
            }
        }
        var haven = client.View.Haven;
        if (haven != null)
        {
            // Only whether cover has ended is hashed, so the clock ticking does not force a
            // repaint every quarter second.
            hash.Add(haven.EndOfCoverUnixMs > 0 && haven.NowUnixMs >= haven.EndOfCoverUnixMs);
        }
        var grid = Surface.Grid;
        foreach (var u in client.Units.Values)
        {
            var p = client.PositionOf(u);
            // The cell (not the exact position) is what the painted rule keys on.
            hash.Add(u.Id);
            hash.Add(grid.CellOf(p));
            // Values only feed a hash; a collision would at worst skip one repaint until the next
            // change.
            hash.Add(client.Counts(u));
            // The player's own builders drive the range rules from their exact position, so
            // a builder moving within its cell still changes what is painted.
            if (u.Owner == PlayerId && u.Kind == UnitKind.GroundBuilder)
            {
                hash.Add(p);
            }
        }
        return (client.View, hash.ToHashCode());
    }

    /// <summary>Stepped, then painted in chunks, within the frame budget. Surveying and mesh
    /// building each get the budget so a busy frame stays responsive either way.</summary>
    private void Work(double delta, PlanetClient? client)
    {
        if (_survey is not { } survey || _job is not { } job)
        {
            return;
        }
        var timer = Stopwatch.StartNew();
        // The budget is checked between steps, so a frame can run over by one step of 2048 cells.
        while (!survey.IsComplete && timer.Elapsed.TotalMilliseconds < FrameBudgetMs)
        {
            survey.Step(StepBudget);
        }
        _sincePaint += delta;
        // Repaints only for placement, never the fit map, and only once the whole circle is
        // surveyed and painted, at most every quarter second.
        if (!job.Fit && !Working && _sincePaint >= RepaintSeconds)
        {
            // a full repaint only when the rules it was painted under have changed
            var revision = Surface.ResourceRevision;
            if (revision != _paintResourceRevision || (client != null && !Stamp(client).Equals(_paintStamp)))
            {
                // Resetting the painted count repaints every chunk in place from the results
                // already surveyed; the survey itself is not rerun.
                _painted = 0;
                CaptureRules(client);
            }
        }
        timer.Restart();
        while (timer.Elapsed.TotalMilliseconds < FrameBudgetMs)
        {
            int pending = survey.Results.Count - _painted;
            // A partial chunk waits until the survey completes, so each chunk is built once at
            // full size; painting 100 results early would leave the next call starting mid-chunk
            // and break the index arithmetic.
            if (pending == 0 || (pending < ChunkSize && !survey.IsComplete))
            {
                break;
            }
            int count = Math.Min(ChunkSize, pending);
            // Chunk index follows from the painted count because every call but the last paints
            // exactly ChunkSize results: with ChunkSize 256, results 512 to 767 go to chunk 2, so
            // a repaint from zero overwrites the same chunk meshes in order.
            Paint(_painted / ChunkSize, _painted, count, job);
            _painted += count;
        }
    }

    private void Paint(int index, int start, int count, (int Kind, int Rot, bool Fit,
        int Occupancy) job)
    {
        var verts = new List<Vector3>(count * 6);
        var cols = new List<Color>(count * 6);
        float sea = Surface.Radius + Lift;

        // Corners below sea level are lifted to the sea plus the lift, so tints over water lie
        // flat on it instead of under it.
        Vector3 AboveSea(Vector3 t) => t.Normalized() * Math.Max(t.Length(), sea);

        for (int i = start; i < start + count; i++)
        {
            var r = _survey!.Results[i];
            // A result with no tint adds no quad, which is why a chunk can end up with no
            // vertices.
            if (Tint(r, job) is not { } tint)
            {
                continue;
            }
            var c = r.Anchor;
            var a = AboveSea(Surface.CornerPosition(c.Face, c.I, c.J, Lift));
            var b = AboveSea(Surface.CornerPosition(c.Face, c.I + 1, c.J, Lift));
            var d = AboveSea(Surface.CornerPosition(c.Face, c.I + 1, c.J + 1, Lift));
            var e = AboveSea(Surface.CornerPosition(c.Face, c.I, c.J + 1, Lift));
            // Two triangles a-b-d and a-d-e cover the cell; culling is off, so winding does not
            // matter.
            foreach (var v in new[] { a, b, d, a, d, e })
            {
                verts.Add(v);
                cols.Add(tint);
            }
        }

        // Chunk nodes are created on demand up to the index being painted and never removed.
        while (_chunks.Count <= index)
        {
            var mi = new MeshInstance3D
            {
                MaterialOverride = _tintMaterial,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            _chunkRoot.AddChild(mi);
            _chunks.Add(mi);
        }
        // An empty chunk clears its mesh, since an array mesh cannot be built from empty arrays
        // and the old mesh would otherwise linger.
        if (verts.Count == 0)
        {
            _chunks[index].Mesh = null;
            return;
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = cols.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        _chunks[index].Mesh = mesh;
    }

    /// <summary>The rings that bear on what is being placed: the survey and ship rings while
    /// the survey overlay is on, the stock and power reach of the player's own structures, and
    /// the build reach of the ship and the selected builders.</summary>
    private void DrawRings(int kind)
    {
        _rings.ClearSurfaces();
        var client = Client();
        if (client == null || !client.HasView)
        {
            return;
        }
        var grid = Surface.Grid;
        var rings = new List<(Vec3d Centre, double Meters, Color Color)>();
        // The 200 m survey ring and the 150 m ship ring belong to the survey overlay; the ship
        // ring is hidden while the ship moves.
        if (Surface.SurveyOverlay && client.ShipPositionOf(PlayerId, grid) is { } sp)
        {
            rings.Add((sp, 200.0, SurveyRing));
            if (!client.View.ShipMoving)
            {
                rings.Add((sp, FitRadiusMeters, ShipRing));
            }
        }
        if (kind >= 0)
        {
            var kindEnum = (StructureKind)kind;
            var spec = StructureCatalog.Get(kindEnum);
            foreach (var s in client.Structures.Values.Where(s => s.Owner == PlayerId))
            {
                // Stock reach is shown only when placing a non-core structure, around each of the
                // player's own core structures.
                if (!StructureCatalog.IsCore(kindEnum) && StructureCatalog.IsCore(s.Kind))
                {
                    rings.Add((grid.CellCenter(s.Anchor), 120.0,
                        StockRing));
                }
                if (StructureCatalog.IsConsumer(kindEnum) && StructureCatalog.IsSource(s.Kind))
                {
                    rings.Add((grid.CellCenter(s.Anchor),
                        120.0, PowerRing));
                }
            }
            var selection = Selection?.Invoke();
            // With no selection bound the ship ring shows whenever the ship could build; with a
            // selection, only when the ship is part of it.
            if (!Surface.SurveyOverlay && spec.ShipCanBuild
                && (Selection == null || selection?.ShipSelected == true)
                && !client.View.ShipMoving
                && client.View.ShipLanded is { } landed)
            {
                rings.Add((grid.CellCenter(landed), FitRadiusMeters, ShipRing));
            }
            foreach (var u in client.Units.Values.Where(u => u.Owner == PlayerId
                && u.Kind == UnitKind.GroundBuilder
                && (Selection == null || selection?.Selected.Contains(u.Id) == true)))
            {
                rings.Add((client.PositionOf(u), 60.0, BuilderRing));
            }
        }
        if (rings.Count == 0)
        {
            return;
        }
        // All rings share one surface, begun lazily by the first strip that faces the camera, so
        // an all-hidden set never opens an empty surface.
        var surfaceBegun = false;
        foreach (var (centre, meters, color) in rings)
        {
            Ring(centre.Normalized(), meters, color, ref surfaceBegun);
        }
        if (surfaceBegun)
        {
            _rings.SurfaceEnd();
        }
    }

    private void Ring(Vec3d centre, double meters, Color color, ref bool surfaceBegun)
    {
        var up = Conv.ToGd(centre);
        // The helper axis switches near the poles so the cross product never collapses to zero.
        var u = up.Cross(Mathf.Abs(up.Y) < 0.9f ? Vector3.Up : Vector3.Right).Normalized();
        var v = up.Cross(u);
        // The ground radius becomes an angle at the centre: 150 m on a 1000 m radius planet is
        // 0.15 rad.
        float angle = (float)(meters / Surface.Radius);
        Vector3 P(int i)
        {
            float theta = i * Mathf.Tau / 96;
            var d = (up * Mathf.Cos(angle) + (u * Mathf.Cos(theta) + v * Mathf.Sin(theta))
                * Mathf.Sin(angle)).Normalized();
            // Each ring point sits one metre above the ground height, so rings follow terrain
            // rather than the sphere.
            return d * (Surface.Radius
                + Surface.GroundHeight(Conv.ToSim(d)) + 1f);
        }
        var prev = P(0);
        // 96 segments; the last point equals the first, closing the ring.
        for (int i = 1; i <= 96; i++)
        {
            var next = P(i);
            Strip(prev, next, color, ref surfaceBegun);
            prev = next;
        }
    }

    /// <summary>A billboard strip between two ring points, so the line width holds up at any
    /// camera distance.</summary>
    private void Strip(Vector3 p0, Vector3 p1, Color color, ref bool surfaceBegun)
    {
        var cam = Camera.GlobalPosition;
        var mid = (p0 + p1) * 0.5f;
        // Strips on the far side of the sphere from the camera are not drawn.
        if (mid.Normalized().Dot(cam.Normalized()) < 0.05f)
        {
            return;
        }
        // About one pixel wide at the strip's distance.
        float width = Mathf.Tan(Mathf.DegToRad(Camera.Fov) * 0.5f)
            * 2f * cam.DistanceTo(mid) / Math.Max(1f, GetViewport().GetVisibleRect().Size.Y);
        // The offset is perpendicular to both the segment and the view direction, so the strip
        // faces the camera.
        var dir = (p1 - p0).Cross(cam - mid).Normalized() * width;
        if (!surfaceBegun)
        {
            _rings.SurfaceBegin(Mesh.PrimitiveType.Triangles, null);
            surfaceBegun = true;
        }
        var quad = new[] { p0 - dir, p0 + dir, p1 + dir, p0 - dir, p1 + dir, p1 - dir };
        foreach (var v in quad)
        {
            _rings.SurfaceSetColor(color);
            _rings.SurfaceAddVertex(v);
        }
    }
}
