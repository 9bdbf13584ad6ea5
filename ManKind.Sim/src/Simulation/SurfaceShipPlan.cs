using System.Text.Json.Serialization;
using ManKind.Sim.Grid;
using ManKind.Sim.Units;

namespace ManKind.Sim.Simulation;

/// <summary>A standing plan that moves its member units through a list of cells.</summary>
public sealed class UnitPlanState
{
    public int Id { get; set; }
    public int Owner { get; set; }
    public PlanOp Op { get; set; }
    public PlanState State { get; set; }
    /// <summary>Index into <see cref="Points"/> of the next stop.</summary>
    public int Next { get; set; }
    public int Target { get; set; }
    /// <summary>
    /// Members and Points start empty, never null, while Legs and Held start null until a run sets
    /// them.
    /// </summary>
    public List<int> Members { get; set; } = new();
    public List<CellId> Points { get; set; } = new();
    /// <summary>The legs of the run in progress.</summary>
    public List<RailLegState> Legs { get; set; }
    public List<HeldUnitState> Held { get; set; }
    public bool Rails { get; set; }
    /// <summary>Cell index the run began on.</summary>
    public long RailFrom { get; set; }
    /// <summary>
    /// This is left out of the JSON while null and reads back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? BoardWaitSince { get; set; }
    public int Cycle { get; set; } = -1;
}

public sealed class RailLegState
{
    public Grid.CellId Goal { get; set; }
    public int Seconds { get; set; }
    public int Point { get; set; }
}

/// <summary>A unit the plan holds, with its position.</summary>
public sealed class HeldUnitState
{
    public int Id { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

/// <summary>Labels for vehicle sizes.</summary>
public static class VehicleSizes
{
    /// <summary>How to name the units a size covers, for a label.</summary>
    public static string UpTo(VehicleSize size) => size switch
    {
        VehicleSize.Ground => "ground vehicles",
        VehicleSize.Lander => "landers and smaller",
        _ => throw new ArgumentOutOfRangeException(nameof(size), size, "not a vehicle size"),
    };
}
