using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;
using System.Text.Json.Serialization;

namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    /// <summary>
    /// Outcome of a launch attempt, kept private to this class.
    /// </summary>
    private enum LaunchResult
    {
        Launched,
        OverCap,
        Lapsed,
    }
}

/// <summary>
/// One player's Haven record: cover, the ticks the stay started, reached TL1
/// and ended, the credit held, and the cash purchases made.
/// </summary>
public sealed record HavenRecord
{
    public long Cover { get; init; }
    public long StartedAt { get; init; }
    /// <summary>
    /// 0 means TL1 was not reached, and Score treats it as unset. For example, Tl1At 0 with LeftAt
    /// 500 scores 500, and Tl1At 300 with LeftAt 500 scores 300.
    /// </summary>
    public long Tl1At { get; init; }
    /// <summary>
    /// 0 means the player has not left, and Score then falls back to Tl1At.
    /// </summary>
    public long LeftAt { get; init; }
    public long Credit { get; init; }

    // One entry per cash purchase the player made. Empty array — no purchase.
    public PermitPurchase[] Paid { get; init; }

    // Whether a refund was paid, and how many credits it returned.
    public bool Refunded { get; init; } = false;
    public long RefundCredits { get; init; } = 0;

    // The most recent tick the uncovered player was required to vacate Haven.
    public long LastRequiredAt { get; init; } = 0;

    // The most recent tick the Haven was refitted for a new generation (0: never).
    public long RestartedAt { get; init; } = 0;

    /// <summary>
    /// Paid starts as an empty array, so a record built without setting it reads as no purchases
    /// rather than null.
    /// </summary>
    public HavenRecord() => Paid = Array.Empty<PermitPurchase>();

    /// <summary>The score's reference tick: the EARLIER of reaching TL1 and
    /// leaving Haven. An unset tick reads 0 and never wins the earlier-of; when
    /// only one is set, that one is used.</summary>
    [JsonIgnore]
    public long Score => Tl1At == 0 ? LeftAt : LeftAt == 0 ? Tl1At : Math.Min(Tl1At, LeftAt);

    /// <summary>The later of StartedAt and RestartedAt.</summary>
    [JsonIgnore]
    public long HoldingSince => Math.Max(StartedAt, RestartedAt);
}

/// <summary>
/// One cash purchase covering ticks `From`..`Until` at `CreditsPerDay`.
/// </summary>
public sealed record PermitPurchase(long From, long Until, long CreditsPerDay);

/// <summary>
/// The Haven gate's window: the tick it went live, the planned reopening tick
/// and the tick it actually reopened.
/// </summary>
public sealed record HavenGateRecord
{
    public long LiveFrom { get; init; }
    public long ReopeningPlanned { get; init; }
    public long ReopenedAt { get; init; }
}
