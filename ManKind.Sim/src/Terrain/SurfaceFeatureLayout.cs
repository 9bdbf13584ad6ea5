/*
 * Validates a planet's optional relief settings, then sizes and places hills first and craters
 * after them on the unit sphere. Shape draws (size weights, then one height draw per feature) come
 * from a stream derived from the planet seed alone. Centres come from a second stream mixed with
 * the layout seed, so changing that seed moves features without resizing them. Each centre is
 * redrawn until it clears the earlier features and the frozen deposits.
 */
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;

namespace ManKind.Sim.Terrain;

/// <summary>Places hills and craters from their own RNG streams, clear of deposits, so
/// changing this optional relief never alters anything drawn from other streams.</summary>
internal static class SurfaceFeatureLayout
{
    // Measured from actual deposit edges.
    internal const double DepositClearanceMeters = 60;

    internal static IReadOnlyList<TerrainFeature> Create(PlanetDefinition definition)
    {
        var settings = definition.SurfaceFeatures;
        if (settings is null) return Array.Empty<TerrainFeature>();

        var count = settings.Hills + settings.Craters;
        // Zero total features, more than 64, or a non-finite or non-positive budget or height is
        // rejected before any random draw.
        if (settings.Hills < 0 || settings.Craters < 0 || count <= 0 || count > 64 ||
            !double.IsFinite(settings.AreaFraction) || settings.AreaFraction <= 0 || settings.AreaFraction > 0.09 ||
            !double.IsFinite(settings.HillHeightMeters) || settings.HillHeightMeters <= 0 ||
            !double.IsFinite(settings.CraterRimHeightMeters) || settings.CraterRimHeightMeters <= 0)
            throw new ArgumentOutOfRangeException(nameof(definition), "Local relief needs 1–64 features and a combined area budget in (0, 0.09].");

        var shapes = DetRandom.Derive(definition.Seed, "surface-feature-shapes:v1");
        var positions = DetRandom.Derive(definition.Seed ^ settings.LayoutSeed, "surface-feature-layout:v1");
        // All weights are drawn before the loop, so every radius depends only on the seed and the
        // counts.
        var weights = Enumerable.Range(0, count).Select(_ => shapes.Range(0.75, 1.25)).ToArray();
        var total = weights.Sum();
        var deposits = FrozenDepositLayouts.Resolve(definition) ?? Array.Empty<Deposit>();
        var features = new List<TerrainFeature>(count);

        for (var i = 0; i < count; i++) {
            // Disc area πr² equals 4πR² × AreaFraction × weight share, so the features split the
            // budget. Example: 0.04 with an even share of 1/4 gives r = 2R√0.01 = 0.2R.
            var radius = 2 * definition.Radius * Math.Sqrt(settings.AreaFraction * weights[i] / total);
            // Indices below Hills are hills; the rest are craters.
            var kind = i < settings.Hills ? TerrainFeatureKind.Hill : TerrainFeatureKind.Crater;
            var nominalHeight = kind == TerrainFeatureKind.Hill ? settings.HillHeightMeters : settings.CraterRimHeightMeters;
            // Local relief never greatly exceeds its own footprint (keeps chart perspective sane).
            var height = Math.Min(nominalHeight * shapes.Range(0.85, 1),
                radius * (kind == TerrainFeatureKind.Hill ? 0.22 : 0.12));
            var accepted = false;
            for (var attempt = 0; attempt < 20000; attempt++) {
                var center = positions.NextUnitVector();
                // Chord length times planet radius approximates metres; footprints must stay at
                // least 4 m apart.
                if (features.Any(existing => (center - existing.Center).Length * definition.Radius <= radius + existing.RadiusMeters + 4)) continue;
                // Clearance is the larger of 100 m or the deposit's radius plus 60 m, added to
                // this feature's radius.
                if (deposits.Any(deposit => (center - deposit.Center).Length * definition.Radius <= radius + Math.Max(100, deposit.AngularRadius * definition.Radius + DepositClearanceMeters))) continue;

                features.Add(new TerrainFeature(kind, center, radius, height));
                accepted = true;
                break;
            }
            if (!accepted) throw new InvalidOperationException(definition.Id + ": cannot place the requested local relief without touching a protected resource site.");
        }
        return features.AsReadOnly();
    }
}
