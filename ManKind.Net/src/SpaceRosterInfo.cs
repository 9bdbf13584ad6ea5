namespace ManKind.Net;

/// <summary>One piece of the roster, recorded so the next start does not need a client.</summary>
public sealed record SpaceRosterInfo(
    string Epoch,
    uint Version,
    bool FullSet,
    bool More,
    IReadOnlyList<RestingShipView> Ships
);
