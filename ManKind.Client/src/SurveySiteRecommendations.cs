using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

/// <summary>Recommends the best known mine site for each observed resource.</summary>
public static class SurveySiteRecommendations
{
    /// <summary>Dense buildability checks per recommended <see cref="ResourceType"/>.</summary>
    public const int AnchorsPerResource = 512;

    /// <summary>How many of the caller's seed cells are used per resource.</summary>
    public const int MaxLocalSeeds = 10;

    public sealed record Result(
        KnownResourceState State,
        IReadOnlyList<SurveyedMineSite> Sites,
        int AnchorsChecked);

    /// <summary>Square rings of growing span around the seeds, each cell emitted once.</summary>
    private static IEnumerable<CellId> Around(PlanetGrid grid, IReadOnlyList<CellId> seeds)
    {
        if (seeds.Count == 0) yield break;

        var emitted = new HashSet<CellId>();
        for (var span = 0; ; span++)
        {
            var exhausted = false;
            foreach (var seed in seeds)
            {
                for (var dj = -span; dj <= span; dj++) for (var di = -span; di <= span; di++)
                {
                    // Only the square's border is kept: span 2 gives 16 cells (25 minus the inner
                    // 9), and span 0 gives the seed itself.
                    if (Math.Max(Math.Abs(di), Math.Abs(dj)) != span) continue;
                    CellId cell;
                    // The uint casts reject negative offsets and those at or past N in one
                    // compare.
                    if ((uint)(seed.I + di) < grid.N && (uint)(seed.J + dj) < grid.N)
                    {
                        cell = seed with { I = seed.I + di, J = seed.J + dj };
                    }
                    else
                    {
                        // Off the seed's face the lattice indices no longer line up, so step in
                        // world space along the seed's local neighbour directions instead.
                        var origin = grid.CellCenter(seed);
                        var east = grid.CellCenter(grid.Neighbor(seed, GridDir.PlusI)) - origin;
                        var north = grid.CellCenter(grid.Neighbor(seed, GridDir.PlusJ)) - origin;
                        cell = grid.CellOf(origin + east * di + north * dj);
                    }
                    // Overlapping seeds and off-face stepping can reach the same cell twice; each
                    // cell is emitted once.
                    if (!emitted.Add(cell)) continue;
                    exhausted = true;
                    yield return cell;
                }
            }
            // A ring that adds no new cell ends the walk, and span N bounds it.
            if (!exhausted || span >= grid.N) yield break;
        }
    }

    /// <summary>Evaluates the immutable local snapshot. This never touches player-held state or IO.</summary>
    public static Result Search(
        PlanetTerrain terrain,
        PlacementValidator validator,
        KnownResourceMap known,
        IReadOnlyList<KnownResourceObservation> resources,
        IReadOnlyList<CellId> localSeeds,
        IReadOnlySet<CellId> blockedVehicleCells)
    {
        var grid = terrain.Grid;
        var opening = known.CaptureState();
        // A snapshot for another planet or grid size gives no sites and zero anchors.
        if (opening.PlanetId != terrain.Definition.Id || opening.GridN != grid.N)
            return new(opening, Array.Empty<SurveyedMineSite>(), 0);

        var footprint = StructureCatalog.Get(StructureKind.Extractor).Footprint;
        var anchors = new Dictionary<ResourceType, CellId[]>();
        var coverage = new HashSet<CellId>();
        foreach (var observed in resources)
        {
            // Only the caller's seeds and the known map's peak cell are searched around.
            var selected = Enumerable.Distinct(localSeeds
                .Take(MaxLocalSeeds)
                .Append(observed.BestCell))
                .ToArray();
            // Around only ends once its rings run dry, so Take caps each resource at 512 anchors.
            var cells = Around(grid, selected).Take(AnchorsPerResource).ToArray();
            anchors[observed.Resource] = cells;
            foreach (var origin in cells)
            {
                // Coverage uses the unrotated footprint; overlap, not heading, makes an anchor useful.
                coverage.UnionWith(validator.FootprintCells(origin, footprint, 0));
            }
        }

        // One capture covers every resource's footprints, so all rankings read the same snapshot.
        var captured = known.CaptureCells(coverage.ToArray());
        // State is checked again because it can change between the two captures.
        if (captured.State.PlanetId != terrain.Definition.Id ||
            captured.State.GridN != grid.N)
        {
            return new(captured.State, Array.Empty<SurveyedMineSite>(), 0);
        }

        var sites = new List<SurveyedMineSite>();
        foreach (var observed in resources)
        {
            var ranked = SurveyedColonySites.Mines(
                terrain,
                validator,
                anchors[observed.Resource],
                captured.Cells.GetValueOrDefault,
                observed.Resource,
                AnchorsPerResource,
                cells => cells.Any(blockedVehicleCells.Contains) is false);
            if (ranked.Count > 0) sites.Add(ranked[0]);
        }

        // A reset after the capture makes the sites stale; the state and anchor count are still
        // returned.
        if (known.CaptureState().ResetEpoch != captured.State.ResetEpoch)
            sites.Clear();

        return new(
            captured.State,
            sites.OrderByDescending(s => s.GramsPerSecond).ThenBy(s => s.Resource).ToArray(),
            anchors.Values.Sum(a => a.Length));
    }
}
