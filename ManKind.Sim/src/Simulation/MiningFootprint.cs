using ManKind.Sim.Grid;
using ManKind.Sim.Placement;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

/// <summary>Mining rates over a footprint of cells, from fixed-point incidences (GDD-9.3.1, GDD-9.4.1, TDD-5.3.1).</summary>
public static class MiningFootprint
{
    /// <summary>The footprint's incidences: each of <see cref="ResourceTypes.Count"/> in [0,100] percent, averaged over the footprint and rounded up. A resource the body plane lacks stays 0. No cells is all zeros.</summary>
    private static int[] Incidences(PlanetTerrain terrain, IReadOnlyList<CellId> cells)
    {
        // Indexed by resource ordinal. Each slot holds the sum over all cells until the division
        // below.
        var total = new int[ResourceTypes.Count];
        // Returning early avoids dividing by a zero cell count in the rounding step.
        if (cells.Count == 0) return total;

        // Allocated once and reused for every cell.
        Span<byte> at = stackalloc byte[ResourceTypes.Count];
        foreach (var cell in cells)
        {
            terrain.CopyIncidences(cell, at);
            // Only resources the body plane defines are added, so any other slot stays 0 whatever
            // the buffer holds. Keys whose ordinal lies past the array are skipped.
            foreach (var resource in terrain.Definition.Resources.Keys)
                if ((byte)resource < total.Length) total[(byte)resource] += at[(byte)resource];
        }

        // Ceiling division, so any trace registers at least 1. For example, 3 cells at 10, 0, 0
        // sum to 10, and (10 + 2) / 3 = 4.
        for (var i = 0; i < total.Length; i++)
            total[i] = (total[i] + cells.Count - 1) / cells.Count;

        return total;
    }

    /// <summary>The per-cell incidence over cells, each in [0,100] percent: 0 if cells is empty or the plane lacks the resource, else sum/count rounded up</summary>
    public static int Incidence(PlanetTerrain terrain, IReadOnlyList<CellId> cells, ResourceType resource)
    {
        // The empty check prevents division by zero below. A resource the plane lacks is 0 even if
        // cells carry a value for it.
        if (cells.Count == 0 || !terrain.Definition.Resources.ContainsKey(resource)) return 0;

        var total = 0L;
        foreach (var cell in cells) total += terrain.Incidence(cell, resource);

        // Rounds up the same way, e.g. 2 cells at 5 and 0 give (5 + 1) / 2 = 3.
        return (int)((total + cells.Count - 1) / cells.Count);
    }

    /// <summary>True iff some cell in cells has some incidence &gt; 0 for some resource in terrain.Definition.Resources</summary>
    public static bool HasDeposit(PlanetTerrain terrain, IReadOnlyList<CellId> cells)
    {
        // With no cells the loop never runs, and the result is false.
        Span<byte> at = stackalloc byte[ResourceTypes.Count];
        foreach (var cell in cells)
        {
            terrain.CopyIncidences(cell, at);
            // Uses the same plane filter as Incidences and stops at the first non-zero value.
            foreach (var resource in terrain.Definition.Resources.Keys)
                if ((byte)resource < at.Length && at[(byte)resource] > 0) return true;
        }

        return false;
    }

    /// <summary>The resource with the greatest incidence over the footprint, or null with 0 where there is none (TDD-5.3.1)</summary>
    public static (ResourceType? resource, int incidence) Richest(PlanetTerrain terrain, IReadOnlyList<CellId> cells)
    {
        ResourceType? best = null;
        var bestIncidence = 0;

        var at = Incidences(terrain, cells);
        for (var i = 0; i < at.Length; i++)
        {
            var incidence = at[i];
            // Strict comparison keeps the lowest ordinal on a tie, and leaves null with 0 when
            // every incidence is 0.
            if (incidence <= bestIncidence) continue;

            best = (ResourceType)(byte)i;
            bestIncidence = incidence;
        }

        return (best, bestIncidence);
    }

    /// <summary>A footprint's rate: the structure's grams per second at full incidence × Clamp(incidence,0,100)% × ResourceTypes.ExtractionPercent[resource]%, truncated toward zero to grams; 0 for an unknown kind or resource</summary>
    public static long Rate(StructureKind kind, ResourceType resource, int incidence)
    {
        // An unknown kind or resource yields 0 rather than throwing.
        if (!StructureCatalog.IsValid(kind) || (byte)resource < 0 || (byte)resource >= ResourceTypes.Count) return 0;
        // Multiplying before dividing keeps precision. The 10_000 divisor is the two percentages,
        // 100 × 100. For example, 5000 g/s at incidence 40 and extraction 50 gives 5000 × 40 × 50
        // / 10000 = 1000.
        return StructureCatalog.Get(kind).ExtractionGramsPerSecondAtFullIncidence * Math.Clamp(incidence, 0, 100)
            * ResourceTypes.ExtractionPercent[(byte)resource] / 10_000;
    }

    /// <summary>One resource's incidence over the footprint, and what that footprint works on each second (GDD-9.1.3.1 · GDD-9.3.1).</summary>
    public readonly record struct Yield(ResourceType Resource, int Incidence, long GramsPerSecond);

    /// <summary>The footprint's incidences and each's rate under kind (GDD-9.1.3.1 · GDD-9.3.1), in resource order, one entry per resource with incidence above zero. Empty where the footprint has nothing in it, or kind is not a structure that mines.</summary>
    public static IReadOnlyList<Yield> Survey(PlanetTerrain terrain, IReadOnlyList<CellId> cells, StructureKind kind)
    {
        // A structure that does not mine returns empty before any cells are read.
        if (!StructureCatalog.IsValid(kind) || StructureCatalog.Get(kind).ExtractionGramsPerSecondAtFullIncidence <= 0) return [];

        var yields = new List<Yield>();
        var incidences = Incidences(terrain, cells);
        for (var i = 0; i < incidences.Length; i++)
        {
            // Zero entries are left out. The rest come in ordinal order.
            if (incidences[i] <= 0) continue;

            var resource = (ResourceType)(byte)i;
            yields.Add(new Yield(resource, incidences[i], Rate(kind, resource, incidences[i])));
        }

        return yields;
    }

    /// <summary>The footprint a structure of kind would occupy anchored at anchor at this rotation (GDD-9.2.3 · GDD-9.2.5), and Survey (GDD-9.3.1) over it. Empty for an unknown kind.</summary>
    public static IReadOnlyList<Yield> Survey(PlanetTerrain terrain, StructureKind kind, CellId anchor, int rotation = 0)
    {
        // An unknown kind gets no cells. The overload below then returns empty on its own validity
        // check.
        IReadOnlyList<CellId> cells = StructureCatalog.IsValid(kind)
            ? PlacementValidator.FootprintCells(terrain.Grid, anchor, StructureCatalog.Get(kind).Footprint, rotation)
            : Array.Empty<CellId>();

        return Survey(terrain, cells, kind);
    }
}
