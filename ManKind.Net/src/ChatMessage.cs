using ManKind.Sim.Simulation;

namespace ManKind.Net;

/// <summary>One global-chat line: when it was received (unix ms), the sender's
/// id, the sender's name, and the text.</summary>
public sealed record ChatMessage(long UnixMs, int PlayerId, string Name, string Text)
{
    /// <summary>Longest accepted message, in UTF-16 characters.</summary>
    public const int MaxLength = 200;
}
