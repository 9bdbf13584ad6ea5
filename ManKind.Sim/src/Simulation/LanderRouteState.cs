/*
 * Stores one lander run plan that links a core to a destination, with the unit kind, mode,
 * resource and progress, plus long counters for moved grams and earned credits.
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Terrain;
using System.Text.Json.Serialization;

namespace ManKind.Sim.Simulation;

/// <summary>Persisted lander resource-run plan.</summary>
public sealed class LanderRouteState
{
    public int Id { get; set; }
    public int Owner { get; set; }
    public int Core { get; set; }
    public string Destination { get; set; } = "";
    public int DestinationCore { get; set; }
    public UnitKind Kind { get; set; }
    public LanderMode Mode { get; set; }
    public ResourceType Resource { get; set; }
    public int Progress { get; set; }
    public long MovedGrams { get; set; }
    public long EarnedCredits { get; set; }
    /// <summary>
    /// These three are left out of JSON while they hold their default (0 or false). When a key is
    /// absent on reading, the property keeps that same default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long RunsUntil { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Idle { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int LandedUnit { get; set; }
}
