/*
 * Immutable value grouping a CommandResult with two integers and a flag.
 */
using ManKind.Sim.Simulation;

namespace ManKind.Sim.Space;

/// <summary>
/// Value equality compares all four fields.
/// </summary>
public readonly record struct OrderEstimate(
    CommandResult Result,
    int           Ticks,
    int           InLine,
    bool          Overflow);
