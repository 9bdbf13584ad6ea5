/*
 * PlanetDefinition holds the inputs for one planet, and PlanetTerrain holds the baked result.
 * Per-cell heights and flags are indexed by CellId.ToIndex(Grid.N). When a private resource layout
 * is supplied, its per-cell overrides replace the deposit search in Incidence, CopyIncidences and
 * ScarceClaims for those cells. GeometryHash and ContentHash fold the terrain, deposits and
 * overrides into 64-bit FNV-1a hashes, and ResourceLayoutId is built from the content hash when
 * there is no layout.
 */
namespace ManKind.Sim.Terrain;

using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

/// <summary>
/// Stable identity and mechanical targets for one generated planet.
/// </summary>
public sealed record PlanetDefinition
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required ulong Seed { get; init; }
    public required Biome Biome { get; init; }
    public required double Radius { get; init; }
    public double CellSize { get; init; } = 2;
    public required double LandFraction { get; init; }
    public double LavaFraction { get; init; }
    public double ReliefMeters { get; init; } = 60;
    public double Mountains { get; init; } = 0.4;
    public double ContinentScale { get; init; } = 0.7;
    public double MaxWalkableSlope { get; init; } = 0.7;
    public int DepositLayoutVersion { get; init; }
    public SurfaceFeatureSettings SurfaceFeatures { get; init; } = null;
    public IReadOnlyDictionary<ResourceType, Richness> Resources { get; init; } =
        new Dictionary<ResourceType, Richness>();
    public IReadOnlyList<FlatStamp> Stamps { get; init; } = Array.Empty<FlatStamp>();
}

/// <summary>The tangible result of baking a definition onto a grid.</summary>
public sealed class PlanetTerrain
{
    /// <summary>
    /// Keyed by flat cell index, and null when there is no layout; a cell found here skips all
    /// deposit maths.
    /// </summary>
    private readonly Dictionary<int, PrivateResourceCell>? _resourceOverrides;
    /// <summary>
    /// Cache for ResourceLayoutId; the constructor presets it to the layout's id when a layout
    /// exists.
    /// </summary>
    private string? _resourceLayoutId;
    public PlanetDefinition Definition { get; }
    public PlanetGrid Grid { get; }
    /// <summary>Height above radius, in centimetres.</summary>
    public int[] HeightCm { get; }
    public CellFlags[] Flags { get; }
    public IReadOnlyList<Deposit> Deposits { get; }

    public PrivateResourceLayout? ResourceLayout { get; }
    /// <summary>
    /// Computed on first read only, as "canonical:&lt;id&gt;:" plus the content hash written as 16
    /// zero-padded lowercase hex digits.
    /// </summary>
    public string ResourceLayoutId => _resourceLayoutId
        ??= "canonical:" + Definition.Id + ":" + ContentHash()
            .ToString("x16", System.Globalization.CultureInfo.InvariantCulture);

    internal PlanetTerrain(PlanetDefinition def, PlanetGrid grid, int[] heightCm,
        CellFlags[] flags, IReadOnlyList<Deposit> deposits)
        : this(def, grid, heightCm, flags, deposits, null) { }

    /// <summary>
    /// Takes a deep copy of the layout, so later changes to the caller's seed array or override
    /// arrays do not reach this terrain.
    /// </summary>
    internal PlanetTerrain(PlanetDefinition def, PlanetGrid grid, int[] heightCm,
        CellFlags[] flags, IReadOnlyList<Deposit> deposits, PrivateResourceLayout? resourceLayout)
    {
        Definition = def; Grid = grid; HeightCm = heightCm; Flags = flags; Deposits = deposits;
        if (resourceLayout is not null) {
            // The copy's Deposits come from the deposits argument, not from the layout's own list.
            ResourceLayout = new() {
                Version=resourceLayout.Version, LayoutId=resourceLayout.LayoutId, PlanetId=resourceLayout.PlanetId,
                PublicTerrainSeed=resourceLayout.PublicTerrainSeed, GridN=resourceLayout.GridN, Radius=resourceLayout.Radius,
                CellSize=resourceLayout.CellSize, GeometryHash=resourceLayout.GeometryHash,
                ResourceProfile=resourceLayout.ResourceProfile, PrivateSeed=resourceLayout.PrivateSeed.ToArray(),
                Deposits=deposits.ToList(), CellOverrides=resourceLayout.CellOverrides.Select(c=>new PrivateResourceCell { Cell=c.Cell,
                    Incidences=c.Incidences.ToArray(), ScarceClaims=c.ScarceClaims.ToArray()}).ToList() };
            _resourceLayoutId = ResourceLayout.LayoutId;
            // ToDictionary throws if two overrides map to the same cell index.
            _resourceOverrides = ResourceLayout.CellOverrides.ToDictionary(c=>c.Cell.ToIndex(grid.N));
        }
    }

    public int Height(CellId c) => HeightCm[c.ToIndex(Grid.N)];
    public CellFlags FlagsOf(CellId c) => Flags[c.ToIndex(Grid.N)];
    public bool IsLand(CellId c) => (FlagsOf(c) & CellFlags.Land) != 0;
    /// <summary>
    /// Walkable means Land is set while both Lava and Steep are clear.
    /// </summary>
    public bool IsWalkable(CellId c) => (FlagsOf(c) &
        (CellFlags.Land | CellFlags.Lava | CellFlags.Steep)) == CellFlags.Land;
    /// <summary>
    /// Negative heights clamp to zero before the cm-to-m conversion: -250 gives 0 m, and 1234 gives
    /// 12.34 m.
    /// </summary>
    public double SurfaceMeters(CellId c) => Math.Max(0, Height(c)) / 100.0;

    /// <summary>Sum the deposits covering the cell centre; 0..100 per resource.</summary>
    public int Incidence(CellId c, ResourceType resource)
    {
        // An overridden cell returns its stored byte, or 0 for a resource index past
        // ResourceTypes.Count, without looking at deposits.
        if (_resourceOverrides is not null &&
            _resourceOverrides.TryGetValue(c.ToIndex(Grid.N), out var priv))
            return resource < (ResourceType)ManKind.Sim.Simulation.ResourceTypes.Count
                ? priv.Incidences[(int)resource] : 0;
        // Takes the strongest matching deposit at the cell centre rather than adding them: iron
        // deposits giving 30 and 70 yield 70.
        var p = Grid.CellCenter(c);
        int best = 0;
        foreach (var d in Deposits)
            if (d.Resource == resource) best = Math.Max(best, d.IncidenceAt(p));
        return best;
    }

    /// <summary>Materialise all resource incidence for a cell without LINQ.</summary>
    /// <param name="incidence">Exactly one byte per resource type.</param>
    public void CopyIncidences(CellId cell, Span<byte> incidence)
    {
        // The span must hold exactly one slot per resource type, so resource values index straight
        // into it.
        if (incidence.Length != ManKind.Sim.Simulation.ResourceTypes.Count)
            throw new ArgumentException("one incidence per resource is required", nameof(incidence));
        // Clearing first leaves 0 for resources with no covering deposit.
        incidence.Clear();
        if (_resourceOverrides is not null && _resourceOverrides.TryGetValue(cell.ToIndex(Grid.N), out var priv)) {
            priv.Incidences.CopyTo(incidence);
            return;
        }
        var p = Grid.CellCenter(cell);
        foreach (var d in Deposits) {
            // Deposits whose resource index is beyond the span are ignored, and values are clamped
            // to 0..100 before the byte cast so they cannot wrap: a raw 130 stores 100.
            int r = (int)d.Resource; if (r >= incidence.Length) continue;
            incidence[r] = (byte)Math.Max(incidence[r],
                Math.Clamp(d.IncidenceAt(p), 0, 100));
        }
    }

    public IReadOnlyList<string> ScarceClaims(IReadOnlyList<CellId> cells)
    {
        // Deduplicates claims that several cells share; ordinal comparison keeps the match exact.
        var claims = new HashSet<string>(StringComparer.Ordinal);
        foreach (var cell in cells) {
            if (_resourceOverrides is not null &&
                _resourceOverrides.TryGetValue(cell.ToIndex(Grid.N), out var priv)) {
                claims.UnionWith(priv.ScarceClaims);
                continue;
            }
            var p = Grid.CellCenter(cell);
            // A claim is named by the layout id, or by "canonical:<id>" without the hash, plus the
            // deposit's position in Deposits, so reordering deposits changes the names.
            for (int i = 0; i < Deposits.Count; i++)
                if (ManKind.Sim.Simulation.ResourceTypes.IsScarce(Deposits[i].Resource)
                    && Deposits[i].IncidenceAt(p) > 0)
                    claims.Add((ResourceLayout is not null ? ResourceLayout.LayoutId
                        : "canonical:" + Definition.Id) + ":deposit:" + i);
        }
        // The array follows the set's enumeration order and is not sorted.
        return claims.ToArray();
    }

    public double MeasuredLandFraction()
    {
        int land = 0;
        foreach (var f in Flags) if ((f & CellFlags.Land) != 0) land++;
        // An empty Flags array gives 0/0, which is NaN.
        return (double)land / Flags.Length;
    }

    public ulong GeometryHash()
    {
        // These are the 64-bit FNV-1a prime and offset basis; each byte is XORed in and then
        // multiplied by the prime.
        const ulong P = 0x100000001b3, B = 0xcbf29ce484222325;
        ulong hash = B;
        for (int i = 0; i < HeightCm.Length; i++) {
            // The uint cast keeps the two's-complement bits, so negative heights hash distinctly.
            // Bytes go low first: 258 (0x102) feeds 02, 01, 00, 00.
            uint h = (uint)HeightCm[i];
            for (int j = 0; j < 4; j++) { hash ^= (h >> 8 * j) & 0xFF; hash *= P; }
            // Only the low eight bits of each cell's flags are hashed, and Flags must be at least
            // as long as HeightCm.
            hash ^= (byte)Flags[i]; hash *= P;
        }
        return hash;
    }

    /// <summary>Covers terrain and deposit parameters that affect incidence.</summary>
    public ulong ContentHash()
    {
        const ulong P = 0x100000001b3;
        // Extends the geometry hash, so any height or flag change also changes this value and
        // ResourceLayoutId.
        ulong hash = GeometryHash();
        foreach (var d in Deposits) {
            hash ^= (byte)d.Resource; hash *= P;
            hash ^= (ulong)d.Peak; hash *= P;
            // Doubles are mixed as their raw bit patterns, and only the centre's X coordinate is
            // included.
            hash ^= (ulong)System.BitConverter.DoubleToInt64Bits(d.Center.X); hash *= P;
            hash ^= (ulong)System.BitConverter.DoubleToInt64Bits(d.AngularRadius); hash *= P;
        }
        if (_resourceOverrides is not null) {
            // Sorting by cell index makes the result independent of dictionary order. Claim
            // characters are hashed as UTF-16 code units with no separator between claims.
            foreach (var e in _resourceOverrides.OrderBy(p => p.Key)) {
                hash ^= (ulong)e.Key; hash *= P;
                foreach (var b in e.Value.Incidences) { hash ^= b; hash *= P; }
                foreach (var claim in e.Value.ScarceClaims)
                    foreach (char c in claim) { hash ^= c; hash *= P; }
            }
        }
        return hash;
    }
}
