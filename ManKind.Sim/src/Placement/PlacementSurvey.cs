/*
 * Surveys which footprints could be placed at each grid cell near a point on the planet, spreading
 * the work over repeated Step calls. The constructor wraps the Run iterator, and each yield from
 * Run is one unit of work: a visited cell, a sampled cell or one window move. Run first walks
 * outward through neighbours to gather the cells within the radius on each cube face. It then
 * samples a padded box on each face and slides min/max windows over it to rate every footprint at
 * every gathered anchor. Anchors whose footprint runs past the face edge are handed to the
 * validator whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Placement;

/// <summary>Interactive frame survey over the local cell neighbourhood.</summary>
public sealed class PlacementSurvey
{
    /// <summary>
    /// A 1x1 footprint with no height limit, so a single-cell check reports only the cell's own
    /// restriction and never TooUneven.
    /// </summary>
    private static readonly FootprintSpec SingleCell = new(1, 1, int.MaxValue);
    private readonly PlanetTerrain _terrain;
    private readonly PlacementValidator _validator;
    private readonly List<PlacementSurveyCell> _results = new();
    private readonly FootprintSpec[] _footprints;
    private readonly int _rotation;
    private readonly CellId[] _singleCell = new CellId[1];
    private readonly IEnumerator<int> _work;
    public Vec3d Center { get; }
    public double RadiusMeters { get; }
    public IReadOnlyList<PlacementSurveyCell> Results => _results;
    public bool IsComplete { get; private set; }
    public int VisitedCellCount { get; private set; }
    public int SampledCellCount { get; private set; }
    public int InteriorAnchorCount { get; private set; }
    public int SeamAnchorCount { get; private set; }
    public PlacementSurvey(PlanetTerrain terrain, PlacementValidator validator, Vec3d center, double radiusMeters, IReadOnlyList<FootprintSpec> footprints, int rotation = 0)
    {
        ArgumentNullException.ThrowIfNull(terrain); ArgumentNullException.ThrowIfNull(validator); ArgumentNullException.ThrowIfNull(footprints);
        if (!ReferenceEquals(terrain.Grid, validator.Grid)) throw new ArgumentException("Terrain and validator must share a grid.", nameof(validator));
        if (!double.IsFinite(center.LengthSquared) || center.LengthSquared == 0) throw new ArgumentOutOfRangeException(nameof(center));
        if (!double.IsFinite(radiusMeters) || radiusMeters <= 0) throw new ArgumentOutOfRangeException(nameof(radiusMeters));
        if (footprints.Count == 0 || footprints.Any(f => f.Width <= 0 || f.Depth <= 0 || f.MaxHeightRangeCm < 0)) throw new ArgumentException("At least one positive footprint with a nonnegative tolerance is required.", nameof(footprints));
        // Rotation is reduced to 0..3, so 5 becomes 1 and -1 becomes 3; only odd values swap width
        // and depth.
        _terrain = terrain; _validator = validator; Center = center.Normalized(); RadiusMeters = radiusMeters; _footprints = footprints.ToArray(); _rotation = rotation & 3; _work = Run().GetEnumerator();
    }
    /// <summary>Advances deterministic work. Results are ordered by cube-face then cell ordinal.</summary>
    public bool Step(int cellBudget = 2048)
    {
        if (cellBudget <= 0) throw new ArgumentOutOfRangeException(nameof(cellBudget));
        // The budget counts iterator yields, not cells alone. Once the iterator is exhausted it is
        // disposed, and later calls return true without further work.
        for (var n = 0; n < cellBudget && !IsComplete; n++) if (!_work.MoveNext()) { IsComplete = true; _work.Dispose(); }
        return IsComplete;
    }
    /// <summary>
    /// The arc length is the grid radius times the angle between the unit directions, for example
    /// 1000 m × 0.02 rad = 20 m, which meets the default threshold.
    /// </summary>
    public bool NeedsRecentering(Vec3d center, double distanceMeters = 20) => _terrain.Grid.Radius * Vec3d.AngleBetweenUnit(Center, center.Normalized()) >= distanceMeters;
    private IEnumerable<int> Run()
    {
        // Both limits are angles in radians. With a radius of 100 m, a cell size of 10 m and a
        // grid radius of 1000 m, angular is 0.1 and omitted is 0.12. The walk keeps expanding two
        // cell sizes past the radius so that in-radius cells reached only through slightly farther
        // neighbours are still found.
        var grid = _terrain.Grid; var angular = RadiusMeters / grid.Radius; var omitted = (RadiusMeters + 2 * grid.CellSize) / grid.Radius;
        var seen = new HashSet<CellId>(); var pending = new Queue<CellId>(); var faces = new List<CellId>[6]; for (var f = 0; f < faces.Length; f++) faces[f] = new();
        var start = grid.CellOf(Center); seen.Add(start); pending.Enqueue(start);
        while (pending.TryDequeue(out var c))
        {
            VisitedCellCount++; var d = Vec3d.AngleBetweenUnit(Center, grid.CellCenter(c));
            if (d <= angular) faces[(byte)c.Face].Add(c);
            // The seen set stops cells from being queued twice, and only cells inside the wider
            // limit spread to their four neighbours.
            if (d <= omitted) for (byte i = 0; i < 4; i++) { var n = grid.Neighbor(c, (GridDir)i); if (seen.Add(n)) pending.Enqueue(n); }
            yield return 0;
        }
        for (var face = 0; face < faces.Length; face++)
        {
            var discovered = faces[face]; if (discovered.Count == 0) continue;
            // Cells are sorted by row J and then by column I, which is the order they are appended
            // to Results.
            discovered.Sort((a, b) => a.J == b.J ? a.I.CompareTo(b.I) : a.J.CompareTo(b.J));
            var minI = discovered.Min(c => c.I); var minJ = discovered.Min(c => c.J); var maxI = discovered.Max(c => c.I); var maxJ = discovered.Max(c => c.J);
            var maxWidth = 0; var maxDepth = 0; foreach (var spec in _footprints) { var d = Dimensions(spec); maxWidth = Math.Max(d.Width, maxWidth); maxDepth = Math.Max(d.Depth, maxDepth); }
            // The box is padded by the largest rotated footprint, clamped to the face size N. For
            // example, minI=10, maxI=14, maxWidth=3 and N=64 give vw=7, so every anchor whose
            // footprint stays on the face lies inside the box.
            var vw = Math.Min(grid.N, maxI + maxWidth) - minI; var vh = Math.Min(grid.N, maxJ + maxDepth) - minJ;
            var exactValues = new Aggregate[vw * vh]; var exactRestrictions = new PlacementResult[exactValues.Length];
            var index = new Dictionary<CellId, int>(discovered.Count); var results = new PlacementResult[discovered.Count][];
            for (var i = 0; i < discovered.Count; i++) { index.Add(discovered[i], i); results[i] = new PlacementResult[_footprints.Length]; yield return 0; }
            for (var j = 0; j < vh; j++) for (var i = 0; i < vw; i++)
            {
                var c = new CellId((CubeFace)face, minI + i, minJ + j); _singleCell[0] = c; var diagnostic = _validator.Validate(_singleCell, SingleCell);
                var point = j * vw + i; exactRestrictions[point] = diagnostic; var h = _terrain.Height(c);
                // FirstRestriction stores the box index of a blocking cell, or int.MaxValue when
                // the cell has none. Taking the minimum of this value later picks the first
                // blocker in row-major order.
                exactValues[point] = new(h, h, diagnostic is PlacementResult.Lava or PlacementResult.NotLand or PlacementResult.Occupied ? point : int.MaxValue, diagnostic == PlacementResult.Excluded); SampledCellCount++; yield return 0;
            }
            for (var f = 0; f < _footprints.Length; f++)
            {
                var spec = _footprints[f]; var (w, h) = Dimensions(spec); var iw = vw - w + 1;
                if (iw > 0 && vh >= h)
                {
                    var xSums = new Aggregate[iw * vh]; var window = new SlidingAggregate(Math.Max(w, h));
                    // This is the row pass. xSums[j*iw+k] holds the combined aggregate of columns
                    // k..k+w-1 in row j. With w=3 and vw=5, iw is 3, and column i=4 writes slot 2.
                    for (var j = 0; j < vh; j++) { window.Clear(); for (var i = 0; i < vw; i++) { window.Add(exactValues[j * vw + i]); if (window.Count > w) window.Remove(); if (window.Count == w) xSums[j * iw + i - w + 1] = window.Value; yield return 0; } }
                    // This is the column pass over the row aggregates, covering rows j-h+1..j, so
                    // the window's lowest corner is the anchor. Results are ranked by priority: a
                    // blocking cell comes first, then a height spread beyond the tolerance, then
                    // exclusion, then Ok.
                    for (var i = 0; i < iw; i++) { window.Clear(); for (var j = 0; j < vh; j++) { window.Add(xSums[j * iw + i]); if (window.Count > h) window.Remove(); if (window.Count == h) { var anchor = new CellId((CubeFace)face, minI + i, minJ + j - h + 1); if (index.TryGetValue(anchor, out var anchorIndex)) { var a = window.Value; results[anchorIndex][f] = a.FirstRestriction != int.MaxValue ? exactRestrictions[a.FirstRestriction] : a.Max - a.Min > spec.MaxHeightRangeCm ? PlacementResult.TooUneven : a.Excluded ? PlacementResult.Excluded : PlacementResult.Ok; InteriorAnchorCount++; } } yield return 0; } }
                }
                // Footprints that cross the face edge cannot be covered by the per-face box, so
                // the validator checks them directly with the rotation.
                for (var i = 0; i < discovered.Count; i++) { if (discovered[i].I + w > grid.N || discovered[i].J + h > grid.N) { results[i][f] = _validator.Validate(discovered[i], spec, _rotation); SeamAnchorCount++; } yield return 0; }
            }
            for (var i = 0; i < discovered.Count; i++) { _results.Add(new(discovered[i], results[i])); yield return 0; }
        }
    }
    private (int Width, int Depth) Dimensions(FootprintSpec spec) => (_rotation & 1) == 0 ? (spec.Width, spec.Depth) : (spec.Depth, spec.Width);
    /// <summary>
    /// Holds the height range, the earliest blocking index and the exclusion flag of a window. Join
    /// is associative, so windows can be combined piecewise.
    /// </summary>
    private readonly record struct Aggregate(int Min, int Max, int FirstRestriction, bool Excluded)
    {
        public static Aggregate Join(Aggregate a, Aggregate b) => new(Math.Min(a.Min, b.Min), Math.Max(a.Max, b.Max), Math.Min(a.FirstRestriction, b.FirstRestriction), a.Excluded || b.Excluded);
    }
    /// <summary>
    /// A queue built from two stacks that gives the Join of its current contents. Each element
    /// moves from the back stack to the front stack at most once.
    /// </summary>
    private sealed class SlidingAggregate
    {
        private readonly Aggregate[] _back, _backAggregate, _frontAggregate; private int _backCount, _frontCount;
        public int Count => _backCount + _frontCount;
        /// <summary>
        /// Value reads only the top prefix aggregates and needs Count &gt; 0. The caller reads it
        /// only when the window is full.
        /// </summary>
        public Aggregate Value => _backCount == 0 ? _frontAggregate[_frontCount - 1] : _frontCount == 0 ? _backAggregate[_backCount - 1] : Aggregate.Join(_frontAggregate[_frontCount - 1], _backAggregate[_backCount - 1]);
        /// <summary>
        /// The extra slot covers the moment when Add has pushed one element past the window size
        /// and Remove has not yet run.
        /// </summary>
        public SlidingAggregate(int capacity) { _back = new Aggregate[capacity + 1]; _backAggregate = new Aggregate[capacity + 1]; _frontAggregate = new Aggregate[capacity + 1]; }
        public void Clear() => _backCount = _frontCount = 0;
        public void Add(Aggregate value) { _back[_backCount] = value; _backAggregate[_backCount] = _backCount == 0 ? value : Aggregate.Join(_backAggregate[_backCount - 1], value); _backCount++; }
        public void Remove()
        {
            // When the front stack is empty, the back stack is reversed into it while suffix
            // aggregates are built, so popping the front removes the oldest element.
            if (_frontCount == 0) while (_backCount > 0) { var value = _back[--_backCount]; _frontAggregate[_frontCount] = _frontCount == 0 ? value : Aggregate.Join(_frontAggregate[_frontCount - 1], value); _frontCount++; }
            _frontCount--;
        }
    }
}
