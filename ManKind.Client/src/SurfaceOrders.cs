using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Units;

namespace ManKind.Client;

/// <summary>
/// What is selected: a ground vehicle, with its id, kind, distance and whether it is loaded or damaged.
/// </summary>
public sealed record SelectedVehicle(int Id, UnitKind Kind, double Meters, bool Loaded = false, bool Damaged = false);

/// <summary>
/// What is selected when it is a ship: whether it is idle, its distance, and the unit kinds it
/// holds.
/// </summary>
public sealed record SelectedShip(
    bool Idle,
    double Meters,
    IReadOnlyList<UnitKind> Held);

/// <summary>
/// One hop of an order: its kind, the units it moves, the goal cell, the target id, the plan operation and any
/// further points.
/// </summary>
public readonly record struct OrderStep(
    StepKind Kind,
    int[] Units,
    CellId Goal,
    int Target,
    PlanOp Op = default,
    CellId[]? Points = null);

/// <summary>
/// A whole order on the surface: the verb, its steps, what it costs, how it reads, and the verbs offered instead.
/// </summary>
public sealed record SurfaceOrder(
    SurfaceVerb Verb,
    IReadOnlyList<OrderStep> Steps,
    long Cost,
    string Words,
    IReadOnlyList<SurfaceVerb> Alternatives)
{
    /// <summary>
    /// An empty order: default verb, no steps, zero cost; null alternatives become an empty list,
    /// so callers never see null lists.
    /// </summary>
    public static SurfaceOrder None(string words = "", IReadOnlyList<SurfaceVerb>? alternatives = null) =>
        new(default, Array.Empty<OrderStep>(), 0L, words, alternatives ?? Array.Empty<SurfaceVerb>());

    // A single waypoint step extends the order already under way.
    public bool Extends => Steps.Count == 1 && Steps[0].Kind == StepKind.Waypoint;
}
