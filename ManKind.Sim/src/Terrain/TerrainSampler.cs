using System.Threading.Tasks;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain.Vendor;

namespace ManKind.Sim.Terrain;

/// <summary>ONE definition of the terrain function, shared by generation and every point
/// query. The raw field is a continent fBm noise with ridged mountains on land, optionally a
/// lava field; relief is then re-expressed as height above each planet's own SEA level,
/// quantiled from the raw field, plus local features and authored stamps. Everything is
/// pure, per-coordinate and parallel-safe.
/// Every height below is in CENTIMETRES.</summary>
public sealed class TerrainSampler
{
    public PlanetDefinition Definition { get; }
    public PlanetGrid Grid { get; }
    public IReadOnlyList<TerrainFeature> Features { get; }
    /// <summary>
    /// Sum of every feature's offset. A feature adds zero outside its radius.
    /// </summary>
    public double FeatureOffsetMeters(Vec3d unitDirection) {
        var offset = 0d;
        for (var i = 0; i < Features.Count; i++) offset += Features[i].OffsetMeters(unitDirection, Definition.Radius);
        return offset;
    }

    /// <summary>
    /// Rounded to whole centimetres, the unit all heights use.
    /// </summary>
    int FeatureOffsetCm(Vec3d direction) => (int)Math.Round(FeatureOffsetMeters(direction) * 100);

    readonly FastNoiseLite _continents, _ridges, _lava;
    readonly float _relief;
    readonly float _mountains;
    /// <summary>Absolute height change between adjacent cells above which the touched cell is
    /// Steep (a climbing obstacle): the maximum walkable slope over the cell spacing.</summary>
    readonly double _maxRiseCm;
    /// <summary>Authored flattening (custom worlds), resolved once against this planet's grid.</summary>
    readonly Stamp[] _stamps;

    public TerrainSampler(PlanetDefinition def)
    {
        Definition = def;
        Features = SurfaceFeatureLayout.Create(def);
        Grid = PlanetGrid.ForCellSize(def.Radius, def.CellSize);

        // Each layer takes its seed from its own label. Frequency is 1/wavelength over points in
        // metres, so continents repeat at Radius × ContinentScale and ridges at 0.35 of that.
        _continents = MakeNoise(def.Seed, "continents", FastNoiseLite.FractalType.FBm, 5, def.Radius * def.ContinentScale);
        _ridges = MakeNoise(def.Seed, "ridges", FastNoiseLite.FractalType.Ridged, 4, def.Radius * def.ContinentScale * 0.35);
        // A long base wavelength with few octaves, so lava forms broad fields rather than one-cell scars.
        if (def.LavaFraction > 0) _lava = MakeNoise(def.Seed, "lava", FastNoiseLite.FractalType.FBm, 3, def.Radius * 0.15);

        _relief = (float)def.ReliefMeters;
        _mountains = (float)def.Mountains;
        // Slope times cell spacing, in centimetres. Example: a slope of 0.5 with 2 m cells gives a
        // 100 cm limit.
        _maxRiseCm = def.MaxWalkableSlope * Grid.CellSize * 100;
        _stamps = def.Stamps.Select(s => new Stamp(s, Grid)).ToArray();
    }

    /// <summary>Unit direction → raw continent height in CENTIMETRES (above an arbitrary zero;
    /// levelling happens against sea level).</summary>
    public int RawHeightCm(Vec3d unitDir)
    {
        // Noise is sampled on the sphere's surface in metres, using the same float casts as Exact,
        // so point queries and the grid produce identical raw heights.
        var p = unitDir * Definition.Radius;
        return RawHeightCm((float)p.X, (float)p.Y, (float)p.Z);
    }

    public float LavaValue(Vec3d unitDir) {
        var p = unitDir * Definition.Radius;
        return _lava?.GetNoise((float)p.X, (float)p.Y, (float)p.Z) ?? 0;
    }

    /// <summary>Field sample of an arbitrary POINT, taken at the cell that contains it, so a
    /// point query agrees with the grid by construction.</summary>
    public TerrainSample Sample(Vec3d dir, TerrainLevels levels, bool withSlope = true)
        => Sample(Grid.CellOf(dir), levels, withSlope);

    /// <summary>Field sample of ONE cell: height and classification with the SAME levels,
    /// features and stamps every query uses (no RNG draws). <paramref name="withSlope"/> is
    /// false for callers that keep their own slope model, so it isn't computed twice.</summary>
    public TerrainSample Sample(CellId cell, TerrainLevels levels, bool withSlope = true)
    {
        // Levels from another definition would classify against the wrong sea level and stamp
        // targets.
        CheckLevels(levels);
        var center = Grid.CellCenter(cell);
        var h = Height(center, RawHeightCm(center), levels);
        var flags = LandAndLava(h, LavaValue(center), levels);
        // Only land cells can be Steep, matching MarkSteep. Each neighbour's height is recomputed
        // in full through Height.
        if (withSlope && (flags & CellFlags.Land) != 0) {
            Span<CellId> nb = stackalloc CellId[4];
            Grid.Neighbors(cell, nb);
            foreach (var o in nb) {
                var nc = Grid.CellCenter(o);
                if (SteepStep(h, Height(nc, RawHeightCm(nc), levels))) { flags |= CellFlags.Steep; break; }
            }
        }
        return new TerrainSample(cell, h, flags);
    }

    /// <summary>The exact classification levels from the full grid — no sampling, no RNG:
    /// land is the cells above the sea-level height, lava the land cells above the lava
    /// source quantile, and the stamps' targets from their field height.</summary>
    public TerrainLevels ExactLevels()
    {
        return Exact(out _, out _);
    }

    /// <summary>Levels estimated from a modest COARSE sample (the preview path, which only needs
    /// cell-spacing accuracy). Deliberately NOT noise-rejected; the shipping path is the exact
    /// calculation.</summary>
    public TerrainLevels EstimateLevels(int samplesPerFaceEdge = 64)
    {
        // Field samples come from a separate coarse grid, but stamp centres still come from the
        // full grid.
        var g = new PlanetGrid(Definition.Radius, samplesPerFaceEdge);
        var n = g.N;
        var total = g.CellCount;
        var dirs = new Vec3d[total];
        var heights = new int[total];
        for (var i = 0; i < total; i++) {
            dirs[i] = g.CellCenter(CellId.FromIndex(i, n));
            heights[i] = RawHeightCm(dirs[i]);
        }
        // Quantile sorts in place. The clone keeps heights aligned with dirs for the lava pass.
        var seaLevelCm = Quantile((int[])heights.Clone(), Definition.LandFraction);
        var allLand = Definition.LandFraction >= 1;
        var targets = new int[_stamps.Length];
        // These levels are built with an infinite lava threshold first. They share the targets
        // array, so the stamp targets written below become part of them.
        var levels = new TerrainLevels(Definition, seaLevelCm, float.PositiveInfinity, allLand, false, targets);
        for (var k = 0; k < _stamps.Length; k++) {
            var c = Grid.CellCenter(_stamps[k].CenterCell);
            // Target k is measured with only the earlier stamps applied, as Exact does. It is at
            // least 50 cm so the flattened site is land.
            targets[k] = Math.Max(50, Height(c, RawHeightCm(c), levels, stampCount: k));
        }
        if (_lava is null) return levels;
        // Estimate from the land samples only (lava lives on land) — deep ocean cells would
        // drag the quantile down and light lava where there is no land at all.
        var lavaSamples = new List<float>();
        for (var i = 0; i < total; i++)
            if (Height(dirs[i], heights[i], levels) >= 0) lavaSamples.Add(LavaValue(dirs[i]));
        // With no land samples the threshold is infinite, so no cell is lava.
        var lavaThreshold = lavaSamples.Count == 0 ? float.PositiveInfinity : Quantile(lavaSamples.ToArray(), Definition.LavaFraction);
        return new TerrainLevels(Definition, seaLevelCm, lavaThreshold, allLand, false, targets);
    }

    bool AllLand => Definition.LandFraction >= 1;

    /// <summary>Exact levels from the full grid, also returning every cell's final height
    /// (relative to sea level, with features and stamps applied) and its lava value.</summary>
    internal TerrainLevels Exact(out int[] heights, out float[] lavaValues)
    {
        var n = Grid.N;
        var total = Grid.CellCount;
        var rawHeights = new int[total];
        var lava = _lava is null ? null : new float[total];
        // One iteration per face row, and each cell index is written by exactly one iteration.
        Parallel.For(0, 6 * n, row => {
            var face = row / n;
            var j = row % n;
            for (var i = 0; i < n; i++) {
                var c = new CellId((CubeFace)(byte)face, i, j);
                var point = Grid.CellCenter(c) * Definition.Radius;
                var x = (float)point.X;
                var y = (float)point.Y;
                var z = (float)point.Z;
                var idx = c.ToIndex(n);
                rawHeights[idx] = RawHeightCm(x, y, z);
                if (lava is not null) lava[idx] = _lava!.GetNoise(x, y, z);
            }
        });

        // Sea level is a quantile of the raw field, taken before features and stamps. Those later
        // steps move cells across sea level without moving the level itself.
        var seaLevelCm = Quantile((int[])rawHeights.Clone(), Definition.LandFraction);
        for (var i = 0; i < total; i++) rawHeights[i] -= seaLevelCm;
        if (Features.Count > 0) Parallel.For(0, total, i => rawHeights[i] += FeatureOffsetCm(Grid.CellCenter(CellId.FromIndex(i, n))));
        var targets = new int[_stamps.Length];
        // Stamps apply in order, so stamp k's target is read after earlier stamps have reshaped
        // the field. Each stamp visits every cell.
        for (var k = 0; k < _stamps.Length; k++) {
            targets[k] = Math.Max(50, rawHeights[_stamps[k].CenterCell.ToIndex(n)]);
            for (var i = 0; i < total; i++)
                rawHeights[i] = _stamps[k].Apply(rawHeights[i], Grid.CellCenter(CellId.FromIndex(i, n)), targets[k]);
        }
        // With AllLand, heights below sea level clamp to zero, matching Height.
        if (AllLand) for (var i = 0; i < total; i++) if (rawHeights[i] < 0) rawHeights[i] = 0;
        var threshold = float.PositiveInfinity;
        if (lava is not null) {
            var land = new List<float>();
            // A height of exactly 0 counts as land, matching LandAndLava.
            for (var i = 0; i < total; i++) if (rawHeights[i] >= 0) land.Add(lava[i]);
            if (land.Count > 0) threshold = Quantile(land.ToArray(), Definition.LavaFraction);
        }
        heights = rawHeights;
        lavaValues = lava;
        return new TerrainLevels(Definition, seaLevelCm, threshold, AllLand, true, targets);
    }

    internal static CellFlags LandAndLava(int heightCm, float lavaValue, TerrainLevels levels)
    {
        // Below sea level is ocean and exactly at sea level is land. An infinite threshold never
        // yields lava.
        if (heightCm < 0) return CellFlags.None;
        return lavaValue > levels.LavaThreshold ? CellFlags.Land | CellFlags.Lava : CellFlags.Land;
    }

    /// <summary>True when the step between two neighbouring heights (the neighbour clamped at
    /// sea level) makes the touched cell Steep; the one rule for generation and point samples.</summary>
    internal bool SteepStep(int heightCm, int neighbourCm) => Math.Abs(heightCm - Math.Max(0, neighbourCm)) > _maxRiseCm;

    int RawHeightCm(float x, float y, float z)
    {
        var cont = _continents.GetNoise(x, y, z);
        // Ridge noise is mapped to [0, 1] and squared, and it lifts only where continents are
        // positive. Example: relief 1 000 m, cont 0.5, ridge noise 0 and Mountains 1 give 1 000 ×
        // (0.5 + 0.25 × 0.5 × 2) = 750 m.
        var mountainMask = _ridges.GetNoise(x, y, z) * 0.5f + 0.5f;
        var landMask = cont > 0 ? cont : 0;
        var meters = _relief * (cont + _mountains * mountainMask * mountainMask * landMask * 2);
        return (int)MathF.Round(meters * 100f);
    }

    int Height(Vec3d dir, int rawCm, TerrainLevels levels, int stampCount = int.MaxValue)
    {
        var h = rawCm - levels.SeaLevelCm + FeatureOffsetCm(dir);
        // Stamps apply to the raw height before clamping, so a high mountain inside a
        // footprint still levels rather than being stuck at zero first.
        for (var k = 0; k < Math.Min(stampCount, _stamps.Length); k++) h = _stamps[k].Apply(h, dir, levels.StampTargetsCm[k]);
        // With AllLand, heights below sea level clamp to zero, which classifies as land.
        return levels.AllLand && h < 0 ? 0 : h;
    }

    void CheckLevels(TerrainLevels levels)
    {
        if (!ReferenceEquals(levels.Definition, Definition) && levels.Definition != Definition)
            throw new ArgumentException($"Levels belong to {levels.Definition.Id}, not {Definition.Id}.", nameof(levels));
    }

    /// <summary>
    /// Sorts the array in place and returns the value at floor((1 − f) × length), clamped, so about
    /// a fraction f of values lie at or above it. Example: 1 000 values with f = 0.3 give index
    /// 700. The array must not be empty.
    /// </summary>
    static T Quantile<T>(T[] values, double fractionAbove) where T : IComparable<T>
    {
        Array.Sort(values);
        return values[Math.Clamp((int)((1 - fractionAbove) * values.Length), 0, values.Length - 1)];
    }

    static FastNoiseLite MakeNoise(ulong seed, string label, FastNoiseLite.FractalType fractal, int octaves, double wavelengthMeters)
    {
        var rng = DetRandom.Derive(seed, label);
        // FastNoiseLite takes an int seed, and the cast keeps the low 32 bits.
        var noise = new FastNoiseLite((int)rng.NextULong());
        noise.SetNoiseType(FastNoiseLite.NoiseType.OpenSimplex2);
        noise.SetFractalType(fractal);
        noise.SetFractalOctaves(octaves);
        noise.SetFrequency((float)(1.0 / wavelengthMeters));
        return noise;
    }

    /// <summary>Authored flattening: fully flat inward of 70 % of the radius, blending
    /// linearly to the natural relief at the rim.</summary>
    readonly struct Stamp
    {
        public readonly CellId CenterCell;
        readonly Vec3d _center;
        readonly double _cosOuter, _inner, _radius, _planetRadius;
        public Stamp(FlatStamp stamp, PlanetGrid grid)
        {
            _center = stamp.Center.Normalized();
            CenterCell = grid.CellOf(_center);
            _radius = stamp.RadiusMeters;
            _planetRadius = grid.Radius;
            // Chord² = 2 − 2cos, so cos ≥ 1 − (r/R)²/2 exactly when the chord lies within the
            // radius. This rejects distant cells before any square root.
            _cosOuter = 1 - stamp.RadiusMeters / grid.Radius * (stamp.RadiusMeters / grid.Radius) / 2;
            _inner = stamp.RadiusMeters * 0.7;
        }
        /// <summary>Blends a height toward the stamp's target by distance from its centre.</summary>
        public int Apply(int heightCm, Vec3d cellDir, int targetCm)
        {
            var cos = cellDir.Dot(_center);
            if (cos < _cosOuter) return heightCm;
            // The Max guards against cos rounding slightly above 1.
            var dist = _planetRadius * Math.Sqrt(Math.Max(0, 2 - 2 * cos));
            if (dist <= _inner) return targetCm;
            // t runs from 0 at 70 % of the radius to 1 at the rim. Example: radius 100 m and
            // distance 85 m give t = 0.5, halfway between the target and the natural height.
            var t = (dist - _inner) / (_radius - _inner);
            return (int)Math.Round(targetCm + (heightCm - targetCm) * t);
        }
    }
}

/// <summary>Classification levels for one planet: sea level, lava threshold and the
/// flattening height of each stamp.</summary>
public sealed class TerrainLevels
{
    public PlanetDefinition Definition { get; }
    public int SeaLevelCm { get; }
    public float LavaThreshold { get; }
    /// <summary>land_fraction ≥ 1: no cell may be ocean, whatever its height (custom tables).</summary>
    public bool AllLand { get; }
    public bool IsExact { get; }
    /// <summary>One flattening height per stamp, in stamp order.</summary>
    internal int[] StampTargetsCm { get; }

    internal TerrainLevels(PlanetDefinition def, int seaLevelCm, float lavaThreshold, bool allLand, bool exact, int[] stampTargetsCm)
    {
        Definition = def;
        SeaLevelCm = seaLevelCm;
        LavaThreshold = lavaThreshold;
        AllLand = allLand;
        IsExact = exact;
        StampTargetsCm = stampTargetsCm;
    }
}
