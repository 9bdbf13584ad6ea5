using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Placement;

/// <summary>A starter mine's surveyed bound: the Extractor rate at the rounded-up mean incidence of its footprint.
/// This is an upper bound, not committed output.</summary>
public readonly record struct SurveyedMineSite(CellId Anchor, ResourceType Resource, int Incidence, long GramsPerSecond);

/// <summary>A geometry-valid starter core with nearby surveyed mines for every requested resource
/// and an Extractor-only upper rate.</summary>
public sealed record SurveyedColonySite(CellId Core, IReadOnlyList<SurveyedMineSite> Mines);

public static class SurveyedColonySites
{
    /// <summary>Lists the highest-value surveyed mine positions for one resource.
    /// A complete colony core also needs mines for its other resources, so this answer is not promised as one.</summary>
    public static IReadOnlyList<SurveyedMineSite> Mines(PlanetTerrain geometry, PlacementValidator validator, IEnumerable<CellId> knownAnchors, Func<CellId, IReadOnlyList<byte>?> knownValues, ResourceType resource, int anchorBudget = 4096, Func<IReadOnlyList<CellId>, bool>? footprintAllowed = null)
        => [.. Candidates(geometry, validator, knownAnchors, knownValues, [resource], anchorBudget, footprintAllowed)
            .Select(static c => c.Site)];

    /// <summary>Chooses the best complete complex: a buildable core near the top mines of the first requested
    /// resource, then, in rank order, enough non-overlapping in-range mines for every request. The core whose
    /// mines have the highest sum of Extractor bounds wins. This is an upper bound, not a live operating rate.</summary>
    public static SurveyedColonySite? Find(PlanetTerrain geometry, PlacementValidator validator, IEnumerable<CellId> knownAnchors,
        Func<CellId, IReadOnlyList<byte>?> knownValues, IReadOnlyList<SurveyMineRequest> requests,
        int anchorBudget = 4096, int coreBudget = 512, Func<CellId, bool>? coreAllowed = null,
        Func<IReadOnlyList<CellId>, bool>? footprintAllowed = null, double reachMeters = 110.0)
    {
        if (anchorBudget <= 0 || coreBudget <= 0 || !double.IsFinite(reachMeters) || reachMeters <= 0) throw new ArgumentOutOfRangeException(nameof(anchorBudget));
        if (requests.Count == 0 || requests.Any(r => r.Count <= 0 || (ushort)r.Resource >= ResourceTypes.Count)) throw new ArgumentException("Positive counts of valid resources are required.", nameof(requests));
        // Duplicate requests for one resource merge into one quota, e.g. Iron×2 and Iron×1 become
        // Iron×3. GroupBy keeps first-appearance order, so wanted[0] is the first requested
        // resource.
        var wanted = requests.GroupBy(static r => r.Resource).Select(g => new SurveyMineRequest(g.Key, g.Sum(static r => r.Count))).ToArray();
        var candidates = Candidates(geometry, validator, knownAnchors, knownValues, [.. wanted.Select(static r => r.Resource)], anchorBudget, footprintAllowed);
        var byResource = wanted.ToDictionary(static r => r.Resource, r => candidates.Where(c => c.Site.Resource == r.Resource).ToArray());
        // No core can fill a quota that exceeds that resource's whole candidate list, so the core
        // search is skipped.
        if (wanted.Any(r => byResource[r.Resource].Length < r.Count)) return null;

        // Cores are proposed around the best few mines of the first requested resource; the whole core
        // search is bounded by coreBudget.
        var seeds = byResource[wanted[0].Resource].Take(8).ToArray();
        var quotas = StructureCatalog.Get(StructureKind.OutpostCore).Footprint;
        var grid = geometry.Grid;
        var seedsPerResource = Math.Max(1, coreBudget / seeds.Length);
        int scanned = 0;
        SurveyedColonySite? best = null; long bestMetres = -1;
        var tried = new HashSet<CellId>();
        foreach (var first in seeds)
        {
            int local = 0;
            foreach (var core in CoreAnchors(grid, first.Site.Anchor))
            {
                // scanned is shared by all seeds, so the total proposals stay within coreBudget.
                // Repeated cores skipped below still use up budget.
                if (++scanned > coreBudget || ++local > seedsPerResource) break;
                // Rings around nearby seeds overlap, so the same core can be proposed more than
                // once.
                if (!tried.Add(core) || coreAllowed is not null && !coreAllowed(core)) continue;
                var coreCells = validator.FootprintCells(core, quotas);
                if (validator.Validate(coreCells, quotas) != PlacementResult.Ok || !Known(coreCells, knownValues) ||
                    footprintAllowed is not null && !footprintAllowed(coreCells)) continue;
                // Holds the core plus every mine accepted so far, so mines overlap neither the
                // core nor each other, across resources too.
                var cells = coreCells.ToHashSet();
                var selected = new List<SurveyedMineSite>();
                foreach (var request in wanted)
                {
                    int taken = 0;
                    // Takes the highest-ranked fitting mines first and does not revisit earlier
                    // choices.
                    foreach (var cand in byResource[request.Resource])
                    {
                        if (Meters(grid, core, cand.Site.Anchor) > reachMeters || cand.Cells.Any(cells.Contains)) continue;
                        selected.Add(cand.Site);
                        cells.UnionWith(cand.Cells);
                        if (++taken == request.Count) break;
                    }
                    // The first unmet quota ends this core; the count check below then rejects the
                    // partial selection.
                    if (taken != request.Count) break;
                }
                if (selected.Count != wanted.Sum(static r => r.Count)) continue;
                long rate = selected.Sum(static s => s.GramsPerSecond);
                // The comparison is strict, so ties keep the earlier core in seed and ring order.
                // Starting bestMetres at -1 lets a complete core with a zero rate still win.
                if (rate > bestMetres)
                {
                    best = new(core, selected.ToArray());
                    bestMetres = rate;
                }
            }
        }
        return best;
    }

    /// <summary>Every verified candidate within the anchor budget is retained, ranked by rate, then incidence,
    /// then cell index and resource.</summary>
    private static List<Candidate> Candidates(PlanetTerrain geometry, PlacementValidator validator,
        IEnumerable<CellId> anchors, Func<CellId, IReadOnlyList<byte>?> knownValues,
        IReadOnlyList<ResourceType> resources, int budget, Func<IReadOnlyList<CellId>, bool>? footprintAllowed)
    {
        if (budget <= 0) throw new ArgumentOutOfRangeException(nameof(budget));
        // Footprint cells from the validator are read against geometry's grid, so both must be the
        // same grid.
        if (!ReferenceEquals(geometry.Grid, validator.Grid)) throw new ArgumentException("Geometry and validator must share their grid.");
        var candidates = new List<Candidate>();
        var site = StructureCatalog.Get(StructureKind.Extractor).Footprint;
        var seen = new HashSet<CellId>();
        int inspected = 0;
        foreach (var anchor in anchors)
        {
            // The budget counts every anchor read, including out-of-range and repeated ones.
            if (++inspected > budget) break;
            if (!Valid(geometry.Grid, anchor) || !seen.Add(anchor)) continue;
            var cells = validator.FootprintCells(anchor, site);
            if (validator.Validate(cells, site) != PlacementResult.Ok ||
                footprintAllowed is not null && !footprintAllowed(cells)) continue;
            var totals = new int[resources.Count]; bool known = true;
            foreach (var cell in cells)
            {
                var values = knownValues(cell);
                // Each value list is indexed by resource ordinal, so it needs exactly one byte per
                // resource type. An unknown cell rejects the whole anchor.
                if (values is null || values.Count != ResourceTypes.Count) { known = false; break; }
                for (int i = 0; i < resources.Count; i++) totals[i] += values[(ushort)resources[i]];
            }
            // An empty footprint would divide by zero below.
            if (!known || cells.Count == 0) continue;
            for (int i = 0; i < resources.Count; i++)
            {
                // Ceiling of the mean, e.g. totals 10 over 3 cells gives (10 + 2) / 3 = 4.
                int incidence = (totals[i] + cells.Count - 1) / cells.Count;
                if (incidence <= 0) continue;
                var truth = MiningFootprint.Rate(StructureKind.Extractor, resources[i], incidence);
                candidates.Add(new(new(anchor, resources[i], incidence, truth), cells));
            }
        }
        // seen keeps one entry per anchor and resource, so the last key makes the ranking a total
        // order.
        return [.. candidates.OrderByDescending(static c => c.Site.GramsPerSecond)
            .ThenByDescending(static c => c.Site.Incidence).ThenBy(c => c.Site.Anchor.ToIndex(geometry.Grid.N)).ThenBy(static c => c.Site.Resource)];
    }

    private static bool Known(IReadOnlyList<CellId> cells, Func<CellId, IReadOnlyList<byte>?> lookup)
        => cells.Count > 0 && cells.All(c => { var v = lookup(c); return v is not null && v.Count == ResourceTypes.Count; });

    private static bool Valid(PlanetGrid grid, CellId cell) => (int)cell.Face < 6 && cell.I < grid.N && cell.J < grid.N;

    /// <summary>Geometric anchor proposals in square rings around one seed. The scan budget
    /// belongs to the caller.</summary>
    private static IEnumerable<CellId> CoreAnchors(PlanetGrid grid, CellId seed)
    {
        var center = grid.CellCenter(seed); var (u, v) = PlanetGrid.TangentFrame(center);
        // Ring 0 is the seed's own cell. Ring r yields 2r points at a 4-cell spacing, so rings 0
        // to 24 give 169 proposals. Offsets are in cell sizes divided by Radius. Distinct offsets
        // may map to the same cell.
        for (int ring = 0; ring <= 24; ring += 4)
            for (int i = -ring; i <= ring; i += 4)
                for (int j = -ring; j <= ring; j += 4)
                    if (Math.Max(Math.Abs(i), Math.Abs(j)) == ring)
                        yield return grid.CellOf(center + (u * i + v * j) * (grid.CellSize / grid.Radius));
    }

    /// <summary>
    /// Straight-line chord between cell centres scaled by Radius, not the distance along the
    /// surface.
    /// </summary>
    private static double Meters(PlanetGrid grid, CellId a, CellId b) => (grid.CellCenter(a) - grid.CellCenter(b)).Length * grid.Radius;

    private sealed record Candidate(SurveyedMineSite Site, IReadOnlyList<CellId> Cells);
}
