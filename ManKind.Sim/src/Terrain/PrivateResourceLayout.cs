/*
 * Builds, checks and applies a secret per-planet resource layout that is stored apart from the
 * public terrain geometry. Generate draws deposits from an HMAC-SHA256 counter stream keyed by a
 * 32-byte seed. Migrate runs Generate, then pins cell incidences and hashed scarce claims copied
 * from a legacy terrain for cells under structures. Apply validates a layout before building a new
 * PlanetTerrain from the geometry plus the layout's deposits. Every producer ends by recomputing
 * LayoutId as a keyed hash of the contents, and Validate rejects any layout whose recorded
 * geometry, profile, fields or identity disagree with the given terrain.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;

namespace ManKind.Sim.Terrain;

/// <summary>A materialized public planet generated from a private deterministic seed. Public fields
/// contain geometry and coarse richness only; every private field is kept in the persisted layout.</summary>
public sealed class PrivateResourceLayout
{
    /// <summary>
    /// Validate rejects any layout whose Version differs from this value, and Identity hashes the
    /// version, so changing it rejects layouts saved under the old value.
    /// </summary>
    public const int CurrentVersion = 1;
    public int Version { get; set; } = CurrentVersion;
    public string LayoutId { get; set; } = "";
    public string PlanetId { get; set; } = "";
    public ulong PublicTerrainSeed { get; set; }
    public int GridN { get; set; }
    public double Radius { get; set; }
    public double CellSize { get; set; }
    public ulong GeometryHash { get; set; }
    public string ResourceProfile { get; set; } = "";
    /// <summary>
    /// The 32-byte key from which Generate derives every deposit stream; Identity and the migrated
    /// claim names are HMACs keyed by it.
    /// </summary>
    public byte[] PrivateSeed { get; set; } = [];
    public List<Deposit> Deposits { get; set; } = [];
    /// <summary>
    /// Values pinned by Migrate. Identity hashes them in cell-index order, so the order of this
    /// list does not change the id.
    /// </summary>
    public List<PrivateResourceCell> CellOverrides { get; set; } = [];
}

public sealed class PrivateResourceCell
{
    public CellId Cell { get; set; }
    /// <summary>
    /// One byte per resource type, indexed by the resource's byte value. Validate caps each entry
    /// at 100 and allows nonzero entries only for resources in the planet's profile.
    /// </summary>
    public byte[] Incidences { get; set; } = new byte[ResourceTypes.Count];
    /// <summary>
    /// Validate requires these ids to be unique, non-blank and at most 128 characters, and allows
    /// them only when some scarce resource has nonzero incidence in the cell.
    /// </summary>
    public string[] ScarceClaims { get; set; } = [];
}

/// <summary>Generates authoritative private resources and migrates saves without touching surface
/// geometry.</summary>
public static class PrivateResourceLayouts
{
    /// <summary>
    /// A deterministic 64-bit stream: each 32-byte block is HMAC-SHA256 of a big-endian counter
    /// under the key, read as four big-endian ulongs. The same key always replays the same
    /// sequence, so deposits can be rebuilt from the seed.
    /// </summary>
    private sealed class SecretRandom(byte[] key)
    {
        private ulong _counter;
        private byte[] _block = [];
        private int _offset;
        private ulong Next()
        {
            // The initial empty block forces the first call to hash counter 0, and a 32-byte block
            // means a refill after every fourth value.
            if (_offset + 8 > _block.Length)
            {
                Span<byte> counter = stackalloc byte[8];
                BinaryPrimitives.WriteUInt64BigEndian(counter, _counter++);
                _block = HMACSHA256.HashData(key, counter);
                _offset = 0;
            }
            var value = BinaryPrimitives.ReadUInt64BigEndian(_block.AsSpan(_offset, 8));
            _offset += 8;
            return value;
        }
        /// <summary>
        /// Keeps the top 53 bits and scales them by 2^-53, giving a fraction in [0, 1), so the
        /// result lies in [min, max).
        /// </summary>
        public double Range(double min, double max) => min + (max - min) * ((Next() >> 11) * (1.0 / (1UL << 53)));
        /// <summary>
        /// Reduces modulo max, giving 0..max-1; max must be positive.
        /// </summary>
        public int NextInt(int max) => (int)(Next() % (ulong)max);
        public Vec3d UnitVector()
        {
            // Rejection sampling keeps cube points that fall inside the unit ball and away from
            // the origin (squared length above 1e-4), then normalizes them into a direction on the
            // sphere.
            while (true)
            {
                var v = new Vec3d(Range(-1, 1), Range(-1, 1), Range(-1, 1));
                var l2 = v.LengthSquared;
                if (l2 > 1e-4 && l2 <= 1) return v / Math.Sqrt(l2);
            }
        }
    }

    /// <summary>
    /// Produces canonical text for the resource table: entries ordered by key and written as
    /// comma-joined pairs of enum byte values. The text is stored in the layout and rechecked by
    /// Validate, so an edited table rejects old layouts.
    /// </summary>
    private static string Profile(PlanetDefinition def) => string.Join(",",
        def.Resources.OrderBy(p => p.Key).Select(p => $"{(byte)p.Key}:{(byte)p.Value}"));

    /// <summary>
    /// Places deposits for each resource the planet lists with a richness other than None, then
    /// stamps the content identity and validates the result. The seed must be exactly 32 bytes.
    /// </summary>
    public static PrivateResourceLayout Generate(PlanetTerrain geometry, ReadOnlySpan<byte> seed)
    {
        if (seed.Length != 32) throw new ArgumentException("private resource seeds contain 32 bytes", nameof(seed));
        var def = geometry.Definition;
        var layout = new PrivateResourceLayout
        {
            LayoutId = "private-v1:" + Convert.ToHexString(SHA256.HashData(seed)).ToLowerInvariant(),
            PlanetId = def.Id,
            PublicTerrainSeed = def.Seed,
            GridN = geometry.Grid.N,
            Radius = def.Radius,
            CellSize = def.CellSize,
            GeometryHash = geometry.GeometryHash(),
            ResourceProfile = Profile(def),
            PrivateSeed = seed.ToArray(),
        };
        // A newly built occupancy map is passed, so the colony-site checks here do not see any
        // save's structures.
        var validator = new PlacementValidator(geometry, new OccupancyMap(geometry.Grid));
        // This factor grows with surface area as (Radius/1000)^2, so a radius of 1000 gives 1 and
        // a radius of 700 gives 0.49.
        var density = def.Radius / 1000.0 * (def.Radius / 1000.0);
        foreach (var resource in Enum.GetValues<ResourceType>())
        {
            if (!def.Resources.TryGetValue(resource, out var richness) || richness == Richness.None) continue;
            // Each resource gets its own stream, keyed by an HMAC of the seed with the planet id
            // and resource byte. Adding or dropping one resource therefore leaves the other
            // resources' deposits unchanged.
            var rng = new SecretRandom(HMACSHA256.HashData(seed, Encoding.UTF8.GetBytes($"private-resource-v1:{def.Id}:{(byte)resource}")));
            var density0 = richness switch { Richness.Rich => 10.0, Richness.Medium => 5.0, _ => 2.0 };
            // Worked example at radius 700: Rich gives round(4.9)=5 deposits, Medium gives
            // round(2.45)=2, and Poor gives round(0.98)=1. The Max keeps at least one deposit
            // whenever rounding would give zero.
            var count = Math.Max(1, (int)Math.Round(density0 * density));
            // The bounds are inclusive because NextInt spans hi-lo+1 values, so Rich yields a peak
            // from 70 to 100.
            var peak = richness switch { Richness.Rich => (70, 100), Richness.Medium => (45, 80), _ => (25, 55) };
            // This radius is divided by the planet radius below, so the deposit stores an angular
            // radius.
            var area = richness switch { Richness.Rich => (35.0, 70.0), Richness.Medium => (25.0, 55.0), _ => (15.0, 35.0) };
            for (var i = 0; i < count; i++)
            {
                // Each deposit gets up to 1000 draws. The first land, non-lava candidate is kept
                // as a fallback in case no draw also passes the colony-site check; if no draw
                // lands on such a cell, the deposit is skipped.
                Deposit? fallback = null;
                var accepted = false;
                for (var attempt = 0; attempt < 1000 && !accepted; attempt++)
                {
                    // Center, radius and peak are all drawn before any cell check, so rejected
                    // attempts consume the stream identically on every run. Reordering these draws
                    // changes every layout for a given seed.
                    var center = rng.UnitVector();
                    var radius = rng.Range(area.Item1, area.Item2);
                    var peakValue = peak.Item1 + rng.NextInt(peak.Item2 - peak.Item1 + 1);
                    var cell = geometry.Grid.CellOf(center);
                    var flags = geometry.FlagsOf(cell);
                    if ((flags & CellFlags.Land) == 0 || (flags & CellFlags.Lava) != 0) continue;
                    var candidate = new Deposit(resource, center, radius / def.Radius, peakValue);
                    fallback ??= candidate;
                    if (!TerrainGenerator.HasColonySite(validator, geometry.Grid, cell)) continue;
                    layout.Deposits.Add(candidate);
                    accepted = true;
                }
                if (!accepted && fallback is { } backup) layout.Deposits.Add(backup);
            }
        }
        // Replaces the provisional seed-hash id with a keyed hash of the final contents, which
        // Validate recomputes in the same way.
        layout.LayoutId = Identity(layout);
        Validate(geometry, layout);
        return layout;
    }

    /// <summary>
    /// Rebuilds the deposits from the seed and pins the legacy resource values under existing
    /// structures and any extra cells. The legacy and current terrain must share planet id, grid
    /// size and geometry hash.
    /// </summary>
    public static PrivateResourceLayout Migrate(PlanetTerrain geometry, PlanetTerrain legacy,
        IEnumerable<StructureState> structures, ReadOnlySpan<byte> seed,
        IEnumerable<CellId>? additionalProtectedCells = null)
    {
        if (legacy.Definition.Id != geometry.Definition.Id || legacy.Grid.N != geometry.Grid.N ||
            legacy.GeometryHash() != geometry.GeometryHash())
            throw new InvalidDataException("resource migration requires the same public geometry");
        var layout = Generate(geometry, seed);
        // A set, so a cell covered by several footprints or also passed in the extra list is
        // pinned only once; Validate rejects duplicate override cells.
        var protectedCells = new HashSet<CellId>(additionalProtectedCells ?? []);
        foreach (var structure in structures)
        {
            if (structure is null || !StructureCatalog.IsValid(structure.Kind) || !ValidCell(structure.Anchor, geometry.Grid))
                throw new InvalidDataException("invalid structure in resource migration");
            foreach (var cell in PlacementValidator.FootprintCells(geometry.Grid, structure.Anchor,
                StructureCatalog.Get(structure.Kind).Footprint, structure.Rotation))
                protectedCells.Add(cell);
        }
        // Sorted by cell index so that CellOverrides gets a stable order.
        foreach (var cell in protectedCells.OrderBy(c => c.ToIndex(geometry.Grid.N)))
        {
            if (!ValidCell(cell, geometry.Grid)) throw new InvalidDataException("invalid protected resource cell");
            var incidences = new byte[ResourceTypes.Count];
            legacy.CopyIncidences(cell, incidences);
            // Each legacy claim id becomes "legacy:" plus the lowercase hex HMAC of the id under
            // the private seed, 71 characters in total, which is within the 128 limit Validate
            // enforces.
            var claims = legacy.ScarceClaims([cell]).Select(id =>
                "legacy:" + Convert.ToHexString(HMACSHA256.HashData(layout.PrivateSeed, Encoding.UTF8.GetBytes(id))).ToLowerInvariant())
                .ToArray();
            layout.CellOverrides.Add(new PrivateResourceCell { Cell = cell, Incidences = incidences, ScarceClaims = claims });
        }
        layout.LayoutId = Identity(layout);
        Validate(geometry, layout);
        return layout;
    }

    /// <summary>
    /// Validates first, then returns a new terrain that reuses the definition, grid, heights and
    /// flags, with the deposits copied into an array and the layout attached.
    /// </summary>
    public static PlanetTerrain Apply(PlanetTerrain geometry, PrivateResourceLayout layout)
    {
        Validate(geometry, layout);
        return new PlanetTerrain(geometry.Definition, geometry.Grid, geometry.HeightCm, geometry.Flags,
            layout.Deposits.ToArray(), layout);
    }

    /// <summary>
    /// Throws on the first mismatch: NotSupportedException for an unknown version and
    /// InvalidDataException for everything else.
    /// </summary>
    public static void Validate(PlanetTerrain geometry, PrivateResourceLayout layout)
    {
        if (layout.Version != PrivateResourceLayout.CurrentVersion) throw new NotSupportedException($"private resource layout version {layout.Version}");
        var def = geometry.Definition;
        // Each recorded geometry field must equal the terrain's own value, so a layout applies
        // only to the planet it was made for.
        if (string.IsNullOrWhiteSpace(layout.LayoutId) || layout.LayoutId.Length > 128 ||
            layout.PlanetId != def.Id || layout.PublicTerrainSeed != def.Seed || layout.GridN != geometry.Grid.N ||
            layout.Radius != def.Radius || layout.CellSize != def.CellSize || layout.GeometryHash != geometry.GeometryHash() ||
            layout.ResourceProfile != Profile(def) || layout.PrivateSeed is null || layout.PrivateSeed.Length != 32 ||
            layout.Deposits is null || layout.CellOverrides is null)
            throw new InvalidDataException("private resource layout does not match its saved planet geometry");
        // Each deposit's center must be a unit vector to within 1e-8 in squared length, its
        // angular radius finite and in (0, 2], and its peak in 0..100.
        foreach (var deposit in layout.Deposits)
            if (!def.Resources.ContainsKey(deposit.Resource) || (byte)deposit.Resource >= ResourceTypes.Count ||
                deposit.Peak is < 0 or > 100 ||
                !double.IsFinite(deposit.AngularRadius) || deposit.AngularRadius <= 0 || deposit.AngularRadius > 2 ||
                !double.IsFinite(deposit.Center.X) || !double.IsFinite(deposit.Center.Y) || !double.IsFinite(deposit.Center.Z) ||
                Math.Abs(deposit.Center.LengthSquared - 1) > 1e-8)
                throw new InvalidDataException("invalid private resource deposit");
        var cells = new HashSet<int>();
        foreach (var cell in layout.CellOverrides)
        {
            // A false return from cells.Add catches a second override for the same cell index.
            if (cell is null || !ValidCell(cell.Cell, geometry.Grid) || !cells.Add(cell.Cell.ToIndex(geometry.Grid.N)) ||
                cell.Incidences is null || cell.Incidences.Length != ResourceTypes.Count || cell.Incidences.Any(v => v > 100) ||
                cell.ScarceClaims is null || cell.ScarceClaims.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 128) ||
                cell.ScarceClaims.Distinct().Count() != cell.ScarceClaims.Length)
                throw new InvalidDataException("invalid protected resource cell");
            // The array position is the resource's byte value, so a nonzero entry must correspond
            // to a resource in the planet's table.
            for (var i = 0; i < cell.Incidences.Length; i++) if (cell.Incidences[i] > 0 && !def.Resources.ContainsKey((ResourceType)(byte)i))
                    throw new InvalidDataException("resource cell exceeds the planet's profile");
            if (cell.ScarceClaims.Length > 0 && !Enum.GetValues<ResourceType>().Any(r => ResourceTypes.IsScarce(r) && cell.Incidences[(byte)r] > 0))
                throw new InvalidDataException("scarcity claim has no resource in its protected cell");
        }
        // Checked last, so the hash runs only on structurally valid data. Changing any hashed
        // field without recomputing the id fails here.
        if (layout.LayoutId != Identity(layout)) throw new InvalidDataException("private resource layout identity does not match its contents");
    }

    /// <summary>
    /// Writes every content field except LayoutId and PrivateSeed in a fixed binary order, then
    /// returns "private-v1:" plus the lowercase hex HMAC keyed by the seed. Deposits are hashed in
    /// list order, so reordering them changes the id, while overrides are sorted by cell index and
    /// claims are sorted ordinally.
    /// </summary>
    private static string Identity(PrivateResourceLayout layout)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(layout.Version); writer.Write(layout.PlanetId); writer.Write(layout.PublicTerrainSeed);
        writer.Write(layout.GridN); writer.Write(layout.Radius); writer.Write(layout.CellSize);
        writer.Write(layout.GeometryHash); writer.Write(layout.ResourceProfile);
        writer.Write(layout.Deposits.Count);
        foreach (var d in layout.Deposits)
        {
            writer.Write((byte)d.Resource); writer.Write(d.Center.X); writer.Write(d.Center.Y); writer.Write(d.Center.Z);
            writer.Write(d.AngularRadius); writer.Write(d.Peak);
        }
        writer.Write(layout.CellOverrides.Count);
        foreach (var cell in layout.CellOverrides.OrderBy(c => c.Cell.ToIndex(layout.GridN)))
        {
            writer.Write((byte)cell.Cell.Face); writer.Write(cell.Cell.I); writer.Write(cell.Cell.J);
            writer.Write(cell.Incidences.Length); writer.Write(cell.Incidences);
            writer.Write(cell.ScarceClaims.Length);
            foreach (var claim in cell.ScarceClaims.Order(StringComparer.Ordinal)) writer.Write(claim);
        }
        return "private-v1:" + Convert.ToHexString(HMACSHA256.HashData(layout.PrivateSeed, stream.ToArray())).ToLowerInvariant();
    }
    /// <summary>
    /// The unsigned casts turn negative values into huge ones, so a single comparison per field
    /// rejects both negatives and values at or beyond the bound.
    /// </summary>
    private static bool ValidCell(CellId cell, PlanetGrid grid) =>
        (uint)cell.Face < 6 && (uint)cell.I < (uint)grid.N && (uint)cell.J < (uint)grid.N;
}
