namespace ManKind.Net.Update;

/// <summary>Overrides for applying an update.</summary>
/// <remarks>
/// A file another copy of the game is using may not be replaceable. The applier waits up to
/// <see cref="LockWait" /> for that to pass, trying again every <see cref="RetryStep" />.
/// </remarks>
public sealed class ApplyOptions
{
    /// <summary>How long an apply waits for a locked file to be released.</summary>
    public TimeSpan LockWait { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How often an apply tries again within <see cref="LockWait" />.</summary>
    public TimeSpan RetryStep { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Unlike the two timings, this hook can be set only from code in this assembly.
    /// </summary>
    internal Action<string, string>? BeforeMove { get; init; }
}
