namespace ManKind.Sim.Simulation;

/// <summary>The price of making a thing whole, expressed as a <i>percentage</i> of its own build price paid over an <i>HP</i> fraction — so repairing a part pays for the share repaired, not a back-door refit of the part. Repairing a husk costs more than a live structure (<see cref="HuskPercent"/>) and is paid in <i>both</i> currencies: credits plus the materials the structure was built from.</summary>
public static class Repair
{
    /// <summary>
    /// Each percentage multiplies the full build price before dividing by 100 × full HP. Half the
    /// HP of a 1000-credit, 500-HP structure costs 1000 × 50 × 250 / (100 × 500) = 250 credits.
    /// </summary>
    public const int StructurePercent = 50, StructureHpPerBuilderSecond = 10;
    public const int VehiclePercent = 40, VehicleHpPerSecond = 5;
    public const int HuskPercent = 80;

    /// <summary>What a whole refurbishable structure will cost to repair from <paramref name="hp"/>. It rounds <i>up</i>, so no fraction of a credit is free.</summary>
    public static long StructureCost(StructureKind kind, int hp) => CeilShare(hp, StructureCatalog.Get(kind).CostCredits * StructurePercent, StructureCatalog.Get(kind).Hp);
    /// <summary>What that button hands back: share of the build price, floored. Paying a credit for a structure and refunding two is a mint as soon as it is killed.</summary>
    public static long StructureRefund(StructureKind kind, int hp) => FloorShare(hp, StructureCatalog.Get(kind).CostCredits * StructurePercent, StructureCatalog.Get(kind).Hp);
    public static long VehicleCost(UnitKind kind, int hp) => CeilShare(hp, UnitCatalog.Get(kind).CostCredits * VehiclePercent, UnitCatalog.Get(kind).Hp);
    public static long VehicleRefund(UnitKind kind, int hp) => FloorShare(hp, UnitCatalog.Get(kind).CostCredits * VehiclePercent, UnitCatalog.Get(kind).Hp);

    /// <summary>The outstanding cost of a husk order: what would dissolve it minus the share of the wreck its repair already bought back.</summary>
    public static (long credits, ResourceAmount[] materials) HuskOrder(StructureKind kind, int damage, int repairLeft, bool huskRepair)
    {
        var spec = StructureCatalog.Get(kind);
        // Keeps the bought-back share between zero and the damage, so an out-of-range repairLeft
        // cannot be subtracted beyond the husk's own price.
        repairLeft = Math.Clamp(repairLeft, 0, Math.Max(0, damage));
        // With cost 1000, Hp 500, damage 200 and repairLeft 100, a husk repair owes 320 − 160 =
        // 160 credits. Otherwise the bought-back part is priced at 50%, giving 320 − 100 = 220.
        long credits = CeilShare(damage, spec.CostCredits * HuskPercent, spec.Hp) - FloorShare(repairLeft, spec.CostCredits * (huskRepair ? HuskPercent : StructurePercent), spec.Hp);
        return (Math.Max(0, credits), Materials(spec, huskRepair ? damage - repairLeft : damage, ceil: true));
    }

    /// <summary>What healing <paramref name="hp"/> of a husk costs, priced at the husk percentage (80%, not the live structure's 50) in credits and in materials, rounded up.</summary>
    public static (long credits, ResourceAmount[] materials) HuskRate(StructureKind kind, int hp)
    {
        var spec = StructureCatalog.Get(kind);
        return (CeilShare(hp, spec.CostCredits * HuskPercent, spec.Hp), Materials(spec, hp, ceil: true));
    }

    /// <summary>What removing a husk from the map hands back (§9.4: a salvage completion refunds a share of the cost).</summary>
    public static long HuskRefund(StructureKind kind, int hp) => FloorShare(hp, StructureCatalog.Get(kind).CostCredits * HuskPercent, StructureCatalog.Get(kind).Hp);

    /// <summary>The materials a husk hands back — the same share of its ore and metal the credits above are a share of. An empty husk hands back nothing.</summary>
    public static ResourceAmount[] HuskMaterialRefund(StructureKind kind, int hp) => Materials(StructureCatalog.Get(kind), hp, ceil: false);

    /// <summary>Each material the structure was paid in, scaled to an HP at the husk percentage. Ceil for the outstanding price, floor for a refund.</summary>
    private static ResourceAmount[] Materials(StructureSpec spec, int hp, bool ceil)
    {
        if (spec.CostResources.Length == 0 || hp <= 0) return Array.Empty<ResourceAmount>();
        var list = new List<ResourceAmount>(spec.CostResources.Length);
        foreach (var paid in spec.CostResources)
        {
            long grams = ceil ? CeilShare(hp, paid.Grams * HuskPercent, spec.Hp) : FloorShare(hp, paid.Grams * HuskPercent, spec.Hp);
            // A material whose share rounds to zero grams is dropped, so the result can be shorter
            // than CostResources.
            if (grams > 0) list.Add(new ResourceAmount(paid.Resource, grams));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Zero or negative HP on either side yields 0, which also avoids dividing by a spec Hp of 0.
    /// The long pricePercent keeps the product in 64 bits. At 1000 credits, 300 HP and 50%, one HP
    /// is 1.67 credits: the cost rounds up to 2 and the refund down to 1.
    /// </summary>
    private static long CeilShare(int hp, long pricePercent, int fullHp) => hp <= 0 || fullHp <= 0 ? 0 : (hp * pricePercent + 100L * fullHp - 1) / (100L * fullHp);
    private static long FloorShare(int hp, long pricePercent, int fullHp) => hp <= 0 || fullHp <= 0 ? 0 : hp * pricePercent / (100L * fullHp);
}
