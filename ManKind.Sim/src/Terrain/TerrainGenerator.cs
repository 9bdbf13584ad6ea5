using System.Threading.Tasks;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Terrain.Vendor;

namespace ManKind.Sim.Terrain;

public static class TerrainGenerator
{
    /// <summary>Build a planet's terrain: exact geometry plus its deposits. A frozen deposit
    /// layout takes precedence; otherwise deposits are derived here because they need
    /// placement validation.</summary>
    public static PlanetTerrain Generate(PlanetDefinition def)
    {
        // This is resolved before geometry, so a frozen layout skips deposit placement entirely.
        // The validator sees the finished geometry with an empty occupancy map.
        var frozenDeposits = FrozenDepositLayouts.Resolve(def);
        var geometry = GenerateGeometry(def);
        var deposits = frozenDeposits ?? GenerateDeposits(
            def, geometry.Grid, geometry.Flags,
            new PlacementValidator(geometry, new OccupancyMap(geometry.Grid)));

        return new PlanetTerrain(def, geometry.Grid, geometry.HeightCm, geometry.Flags, deposits);
    }

    /// <summary>Exact terrain geometry without deposits: heights and flags for every cell,
    /// classified with exact levels.</summary>
    public static PlanetTerrain GenerateGeometry(PlanetDefinition def)
    {
        var sampler = new TerrainSampler(def);
        var grid = sampler.Grid;
        var levels = sampler.Exact(out var heights, out var lavaValues);
        var flags = new CellFlags[grid.CellCount];
        for (var i = 0; i < flags.Length; i++)
            flags[i] = TerrainSampler.LandAndLava(heights[i], lavaValues is null ? 0 : lavaValues[i], levels);
        // This must run after every cell has its Land flag. Each row writes only its own cells'
        // flags and reads only heights, so rows can run in parallel.
        MarkSteep(sampler, heights, flags);
        return new PlanetTerrain(def, grid, heights, flags, Array.Empty<Deposit>());
    }

    static void MarkSteep(TerrainSampler sampler, int[] heights, CellFlags[] flags)
    {
        var grid = sampler.Grid;
        var n = grid.N;
        Parallel.For(0, heights.Length / n, row => {
            Span<CellId> neighbours = stackalloc CellId[4];
            for (var index = row * n; index < row * n + n; index++) {
                if ((flags[index] & CellFlags.Land) == 0) continue;
                grid.Neighbors(CellId.FromIndex(index, n), neighbours);
                foreach (var neighbour in neighbours)
                    if (sampler.SteepStep(heights[index], heights[neighbour.ToIndex(n)])) { flags[index] |= CellFlags.Steep; break; }
            }
        });
    }

    /// <summary>Whether a colony footprint fits within a small square window centred here —
    /// the "reachable spot nearby" the first colony must have, read from the placement
    /// validator's canonical footprint: the first validator call rasterises EVERYTHING into
    /// the occupancy, so it's made against a discarded map. Radius 48 m suits the surface
    /// planets (15–32 km); tiny fixtures never reach this generator.</summary>
    internal static bool HasColonySite(PlacementValidator validator, PlanetGrid grid, CellId center)
    {
        var n = grid.N;
        // Probes every third cell of a square reaching floor(48 m / cell size) cells each way and
        // stops at the first valid footprint. At 2 m cells that is 24 cells each way, or 17 × 17 =
        // 289 probes.
        var radiusCells = (int)Math.Floor(48 / grid.CellSize);
        for (var dj = -radiusCells; dj <= radiusCells; dj += 3)
            for (var di = -radiusCells; di <= radiusCells; di += 3) {
                // Clamped to the face edges, so probes near an edge repeat edge cells instead of
                // crossing onto a neighbouring face.
                var probeCell = center with { I = Math.Clamp(center.I + di, 0, n - 1), J = Math.Clamp(center.J + dj, 0, n - 1) };
                // The colony's own footprint dimensions, stated once (Colony.ColonyW/H).
                var footprint = validator.FootprintCells(probeCell, ColonySite);
                if (validator.Validate(footprint, ColonySite) == PlacementResult.Ok) return true;
            }
        return false;
    }

    // The colony's own footprint (Colony.ColonyW/H).
    internal static readonly FootprintSpec ColonySite = new(8, 8, 480);

    static IReadOnlyList<Deposit> GenerateDeposits(PlanetDefinition def, PlanetGrid grid, CellFlags[] flags, PlacementValidator validator)
    {
        var result = new List<Deposit>();
        // Planet area in square kilometres, up to a constant, which scales the deposit count.
        // Example: Medium (base 5) on a 15 km radius gives 5 × 225 = 1 125 deposits. The count is
        // never fewer than one.
        var areaScale = (def.Radius / 1000) * (def.Radius / 1000);

        foreach (var resource in Enum.GetValues<ResourceType>()) {
            if (!def.Resources.TryGetValue(resource, out var richness) || richness == Richness.None) continue;
            // Each resource draws from its own stream and resources are taken in enum order, so
            // one resource's richness never changes another's deposits.
            var rng = DetRandom.Derive(def.Seed, "deposit:" + resource);
            var baseCount = richness switch { Richness.Rich => 10, Richness.Medium => 5, _ => 2 };
            var count = Math.Max(1, (int)Math.Round(baseCount * areaScale));
            var totalRange = richness switch {
                Richness.Rich => (70, 100),
                Richness.Medium => (45, 80),
                _ => (25, 55)
            };
            var radiusRange = richness switch {
                Richness.Rich => (35, 70),
                Richness.Medium => (25, 55),
                _ => (15, 35)
            };
            for (var i = 0; i < count; i++) {
                // The first land, non-lava candidate is kept in case none of the 1 000 attempts
                // finds a colony site. With no such candidate the deposit is dropped.
                Deposit? lowMetal = null;
                var placed = false;
                // Every attempt draws a direction, a radius and a total even when it is rejected,
                // so the stream position depends on all earlier rejections.
                for (var attempt = 0; attempt < 1000 && !placed; attempt++) {
                    var unit = rng.NextUnitVector();
                    var angularRadius = rng.Range(radiusRange.Item1, radiusRange.Item2);
                    // Inclusive at both ends; for example, 25–55 allows 31 totals.
                    var total = rng.NextInt(totalRange.Item2 - totalRange.Item1 + 1) + totalRange.Item1;
                    var cell = grid.CellOf(unit);
                    var cellFlags = flags[cell.ToIndex(grid.N)];
                    if ((cellFlags & CellFlags.Land) == 0 || (cellFlags & CellFlags.Lava) != 0) continue;

                    // The radius is drawn in metres and stored as an angle.
                    var prospective = new Deposit(resource, unit, angularRadius / def.Radius, total);
                    lowMetal ??= prospective;
                    if (!HasColonySite(validator, grid, cell)) continue;

                    result.Add(prospective);
                    placed = true;
                }
                if (!placed && lowMetal != null) result.Add(lowMetal.Value);
            }
        }
        return result;
    }
}
