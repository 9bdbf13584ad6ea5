using System.Text;
using ManKind.Sim.Grid;
using ManKind.Sim.Placement;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

/// <summary>A hull the shipyard can be fitted to, and the measurements that make one hull different from another.</summary>
/// <remarks>
/// Mass is not on it, and neither is thrust, so a hull turns out as she is loaded.
/// </remarks>
public sealed record HullSpec
{
    /// <summary>Which hull this is; the catalog is indexed by it.</summary>
    public HullKind Kind { get; init; }

    /// <summary>The name the hull is sold under.</summary>
    public string Name { get; init; } = "";

    /// <summary>What it is fitted to do.</summary>
    public string Role { get; init; } = "";

    /// <summary>Her class (TDD-4.3.3). The draw scale (<see cref="HullCatalog.DrawScale"/>) is measured against it.</summary>
    public HullSize Size { get; init; }

    /// <summary>True if she lands and lifts under her own drive, so she may leave a body; false if she is lifted by a craft that does (TDD-6.6.1).</summary>
    public bool Atmospheric { get; init; }

    /// <summary>True if she crosses between systems.</summary>
    public bool Jumps { get; init; }

    /// <summary>True if she raises structures at a site (GDD-9.1.4).</summary>
    public bool Builds { get; init; }

    /// <summary>What she can carry (GDD-4.1.1, GDD-4.1.2). <see cref="HoldSpec.None"/> for a hull with no hold of its own.</summary>
    public HoldSpec Hold { get; init; } = HoldSpec.None;

    /// <summary>The hangar she carries.</summary>
    public HangarSpec Hangar { get; init; }

    /// <summary>True if she carries fittings.</summary>
    public bool Armed { get; init; }

    /// <summary>Her rated structure (GDD-3.2.3).</summary>
    public int Hp { get; init; }

    /// <summary>The technology that unlocks her at the shipyard (GDD-7).</summary>
    public TechId Tech { get; init; }

    /// <summary>Her purchase price on the yard</summary>
    public long ShipyardPrice { get; init; }

    /// <summary>True if the yard sells her.</summary>
    public bool Sold { get; init; }

    /// <summary>The silhouette the hull is drawn with and measured on for placement and collision (GDD-9.3), from <see cref="HullSizes"/> scaled to her class.</summary>
    public HullBox Box { get; init; }

    /// <summary>What the hull is, printed</summary>
    public override string ToString()
    {
        // Reproduces the record's default layout, e.g. "HullSpec { Kind = Tender, Name = Tender,
        // ... }".
        var text = new StringBuilder(nameof(HullSpec));

        text.Append(" { ");
        // PrintMembers reports whether it wrote any member; the trailing space is added only then,
        // so an empty member list prints as "HullSpec { }".
        if (PrintMembers(text)) text.Append(' ');
        text.Append('}');

        return text.ToString();
    }
}

/// <summary>The vessels the shipyard can be fitted to, and what sets one apart from another. The catalog is indexed by <see cref="HullKind"/>'s ordinal.</summary>
/// <remarks>
/// Kept independent of <see cref="SimulationState"/> (TDD-13.2) — its rules are pure — though kept in this folder.
/// </remarks>
public static class HullCatalog
{
    /// <summary>Her measurements, and what they amount to</summary>
    public static readonly HullSpec[] All = [
        new HullSpec
        {
            // Entries must stay in HullKind ordinal order, because Get reads All[(int)kind]
            // without checking that the entry's Kind matches.
            Kind = HullKind.Plumbline, Name = "Plumbline", Role = "builder",
            Size = HullSize.Medium, Atmospheric = true, Jumps = true, Builds = true, Hold = new HoldSpec(200_000_000, 60, 4, VehicleSize.Lander),
            Tech = TechId.None, ShipyardPrice = 0, Box = HullSizes.Envelope(HullSize.Medium),
        },
        new HullSpec
        {
            Kind = HullKind.Tender, Name = "Tender", Role = "landing hauler",
            Size = HullSize.Medium, Atmospheric = true, Jumps = true, Hold = new HoldSpec(400_000_000, 120, 8, VehicleSize.Lander),
            Tech = TechId.FrontierEngineering, ShipyardPrice = 16_000, Sold = true, Box = HullSizes.Envelope(HullSize.Medium),
        },
        new HullSpec
        {
            Kind = HullKind.Dray, Name = "Dray", Role = "bulk freighter",
            Size = HullSize.Heavy, Jumps = true, Hold = HoldSpec.Goods(1_500_000_000),
            Tech = TechId.FrontierEngineering, ShipyardPrice = 48_000, Sold = true, Box = HullSizes.Envelope(HullSize.Heavy),
        },
        new HullSpec
        {
            Kind = HullKind.Gig, Name = "Gig", Role = "escort",
            Size = HullSize.Light, Armed = true, Tech = TechId.VoidEngineering, ShipyardPrice = 16_000, Sold = true, Box = HullSizes.Envelope(HullSize.Light),
        },
        new HullSpec
        {
            Kind = HullKind.Quiver, Name = "Quiver", Role = "carrier",
            Size = HullSize.Heavy, Jumps = true, Hold = HoldSpec.Goods(100_000_000), Hangar = new HangarSpec(6, HullSize.Light),
            Tech = TechId.VoidEngineering, ShipyardPrice = 96_000, Sold = true, Box = HullSizes.Envelope(HullSize.Heavy),
        },
    ];

    /// <summary>Whether the ordinal names a hull</summary>
    public static bool IsValid(HullKind kind) => (byte)kind < All.Length;

    /// <summary>A hull's measurements.</summary>
    public static HullSpec Get(HullKind kind)
    {
        // Checked first, so an unknown ordinal fails here with the kind named rather than with an
        // index error from the array.
        if (!IsValid(kind)) throw new ArgumentOutOfRangeException(nameof(kind), kind, "not a hull kind");

        return All[(int)kind];
    }

    /// <summary>A hull's size class (TDD-4.3.3), from its measurements.</summary>
    public static HullSize SizeOf(HullKind kind) => Get(kind).Size;

    /// <summary>How a hull's box is scaled against a medium hull's envelope: her length over a medium hull's.</summary>
    public static double DrawScale(HullKind kind)
    {
        var at = Get(kind).Box;
        var said = HullSizes.Envelope(HullSize.Medium);

        // Every box in All comes from HullSizes.Envelope, which scales all five measures by one
        // factor, so this equals HullSizes.Scale of her class. For a heavy hull, 51.49 / 27.1 =
        // 1.9.
        return at.Length / said.Length;
    }

    /// <summary>Whether the yard still sells this hull. An unknown ordinal is not for sale.</summary>
    public static bool IsSold(HullKind kind) => IsValid(kind) && All[(int)kind].Sold;

    /// <summary>A hull's price from a ladder level (TDD-7.3) and its class (TDD-4.3.3).</summary>
    public static long PriceOf(int level, HullSize size)
    {
        // Level 1 is the base: 4000 at level 1, 8000 at level 2, 16000 at level 3. The unit
        // doubles with each level.
        var unit = 4000L * (1L << (level - 1));
        // These class multipliers are separate from the draw scale. For example, level 2 heavy is
        // 8000 × 6 = 48000, and level 3 light is 16000 × 1 = 16000.
        var hull = size switch
        {
            HullSize.Light => 1,
            HullSize.Medium => 2,
            HullSize.Heavy => 6,
            _ => throw new ArgumentOutOfRangeException(nameof(size), size, "not a hull size"),
        };

        return unit * hull;
    }
}
