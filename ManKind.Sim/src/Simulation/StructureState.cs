/*
 * Holds the saved state of one placed structure, along with two small records. ExplodedStructure
 * logs the id, kind, anchor and second of an exploded structure. DockedUnit holds a docked unit's
 * kind, cargo, damage and remaining repair.
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Terrain;
using System.Text.Json.Serialization;

namespace ManKind.Sim.Simulation;

public sealed class StructureState
{
    private long[] _stock;
    public int Id { get; set; }
    public int Owner { get; set; }
    public StructureKind Kind { get; set; }
    public CellId Anchor { get; set; }
    public int Rotation { get; set; }
    public int CoreId { get; set; }
    public int PowerLink { get; set; }
    public bool Standby { get; set; }
    public Recipe Recipe { get; set; }
    public Recipe? Batch { get; set; }
    public StructureStatus Stall { get; set; }
    public ResourceType? Extracting { get; set; }
    public int Incidence { get; set; }
    /// <summary>
    /// Null is kept as null; any other array passes through ResourceTypes.Fit before it is stored.
    /// </summary>
    public long[] StockGrams { get => _stock; set => _stock = value == null ? null : ResourceTypes.Fit(value); }
    public int BuildRemaining { get; set; }
    /// <summary>
    /// Queue, Docked and StockGrams have no initializer, so a fresh structure holds null in each of
    /// them.
    /// </summary>
    public List<UnitKind> Queue { get; set; }
    public bool JobActive { get; set; }
    public int JobProgress { get; set; }
    public List<DockedUnit> Docked { get; set; }
    public int Damage { get; set; }
    public int RepairLeft { get; set; }
    /// <summary>
    /// These four properties are omitted from JSON while they are null or default, so structures
    /// that never use them save without the keys.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CityState City { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int FoodReservePercent { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long HuskEnds { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HuskRepair { get; set; }
}

public sealed class ExplodedStructure
{
    public int Id { get; set; }
    public StructureKind Kind { get; set; }
    public CellId Anchor { get; set; }
    public long Second { get; set; }
}

public sealed class DockedUnit
{
    public UnitKind Kind { get; set; }
    public ResourceType? CargoResource { get; set; }
    public long CargoGrams { get; set; }
    public int Damage { get; set; }
    public int RepairLeft { get; set; }
    [JsonIgnore]
    public bool Repairing => Math.Min(RepairLeft, Damage) > 0;
}
