using System;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using LiteNetLib.Utils;
using ManKind.Sim.Terrain;

using ManKind.Sim.Station;
namespace ManKind.Net;


/// <summary>
/// Header of a traffic snapshot or increment.
/// <para>Sequencing: each header carries an increasing <see cref="Seq"/> and
/// the <see cref="Digest"/> of the state it describes, so a receiver can
/// compare its own picture against the sender's.</para>
/// </summary>
public readonly record struct TrafficHeader(
    uint ServerTick,
    uint Seq,
    uint Digest,
    bool FullSet,               // snapshot: drop any tracked ids the set doesn't contain
    bool More = false);         // continues the previous send on the same Seq

/// <summary>
/// One entry of a traffic snapshot or increment. An upsert carries the whole
/// plan with its version, so a client replaces a single record rather than
/// patching one. A removal is a bare id (no plan) with the reason it ended.
/// PlayerId doubles as the key in the set.
/// </summary>
public readonly record struct TrafficRecord(
    int PlayerId,
    FlightPlan Plan,
    ushort Version,
    string Name,
    RemovalReason Reason,
    int Hull = 1)
{
    /// <summary>False for a removal — Plan is null then.</summary>
    public bool IsRemoval => Plan is null;

    /// <summary>
    /// The key is taken from the plan, so PlayerId always matches Plan.PlayerId. Reason is filled
    /// with Departed only because the field needs a value; IsRemoval looks at Plan, not Reason.
    /// </summary>
    public static TrafficRecord Upsert(FlightPlan plan, ushort version, string? name = null, int hull = 1)
        => new(plan.PlayerId, plan, version, name, RemovalReason.Departed, hull);

    /// <summary>
    /// A null Plan is what marks this record as a removal. Version 0 and a null Name carry nothing
    /// here.
    /// </summary>
    public static TrafficRecord Removal(int playerId, RemovalReason reason, int hull = 1)
        => new(playerId, null!, 0, null, reason, hull);
}
