using System;

namespace ManKind.Sim.Simulation;

/// <summary>The rules the sim was dealt: how long an abandoned title lasts and an export grant waits,
/// whether a structure needs a survey and a builder, from when the haven builder is live, the deposit
/// shares the generator reads, and the idle-vehicle yield rate.</summary>
public sealed class SimRules {
    /// <summary>
    /// The default 86400 seconds is 24 × 60 × 60, one day.
    /// </summary>
    private long _huskSeconds = 86400;

    /// <summary>
    /// Also one day by default.
    /// </summary>
    private long _exportSeconds = 86400;

    /// <summary>Seconds past the Main2 completion before an abandoned title buckles.</summary>
    public long HuskSeconds {
        get => _huskSeconds;
        // Zero or a negative count throws and leaves the previous value in place, so the timeout
        // is always at least one second.
        set => _huskSeconds = value >= 1 ? value
            : throw new ArgumentOutOfRangeException(nameof(value), "at least 1");
    }

    /// <summary>Seconds an Export grant waits, undrawn, before it reclaims.</summary>
    public long ExportSeconds {
        get => _exportSeconds;
        // Same floor as HuskSeconds: anything below 1 throws and the old value stays.
        set => _exportSeconds = value >= 1 ? value
            : throw new ArgumentOutOfRangeException(nameof(value), "at least 1");
    }

    /// <summary>True for the survey gate. Default off; the real mode flips it on.</summary>
    public bool RequireSurvey { get; set; }

    /// <summary>The second from which the haven builder gate is live.</summary>
    public long HavenLiveFrom { get; set; }

    /// <summary>True when a taker of a production land must also have a builder.</summary>
    public bool RequireBuilder { get; set; } = true;

    /// <summary>The deposit share the generator reads.</summary>
    public int ScarceDepositShare { get; set; } = 3;

    /// <summary>The haven's Titanium share.</summary>
    public int HavenTitaniumShare { get; set; } = 4;

    /// <summary>The idle-vehicle yield's rate in seconds; 0 = the legacy continuous fill.</summary>
    public long IdleVehicleYieldSeconds { get; set; } = 1800;
}
