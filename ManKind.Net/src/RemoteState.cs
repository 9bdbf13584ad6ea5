using ManKind.Sim.Simulation;

namespace ManKind.Net;

/// <summary>
/// One hostile as the client holds it: last known key (tick, position,
/// velocity) plus its raid owner and hit points. Mutable so one instance
/// per id can be reused and read in place.
/// </summary>
public sealed class RemoteHostile
{
    /// <summary>
    /// Id, Kind, RaidOwner and Hp are overwritten in place, so a reader holding this instance sees
    /// the latest values without a lookup.
    /// </summary>
    public int Id;
    public ManKind.Sim.Combat.HostileKind Kind;
    public int RaidOwner;
    public uint KeyTick;
    public ManKind.Sim.Numerics.Vec3d KeyPosition;
    public ManKind.Sim.Numerics.Vec3d KeyVelocity;
    /// <summary>
    /// Hit points are a single byte, so the range is 0 to 255.
    /// </summary>
    public byte Hp;
}

/// <summary>
/// One wreck as the client holds it: kind, position and heading.
/// </summary>
public sealed class RemoteWreck
{
    public int Id;
    public UnitKind Kind;
    public ManKind.Sim.Numerics.Vec3d Position;
    /// <summary>
    /// Heading is packed into one byte, so it has at most 256 distinct values.
    /// </summary>
    public byte Heading;
    public bool Fresh;
}

/// <summary>
/// One ship as the client holds it: last key (id, owner, kind, tick,
/// position, velocity) plus an optional yield countdown and the local time it
/// was told. Mutable, like <see cref="RemoteHostile"/>.
/// </summary>
public sealed class RemoteUnit
{
    public int Id;
    public int Owner;
    public UnitKind Kind;
    /// <summary>
    /// KeyPosition and KeyVelocity hold as of KeyTick, not as of the time they are read.
    /// </summary>
    public uint KeyTick;
    public ManKind.Sim.Numerics.Vec3d KeyPosition;
    public ManKind.Sim.Numerics.Vec3d KeyVelocity;
    /// <summary>
    /// Null when no yield countdown was told; when set, it counts from YieldsToldAt.
    /// </summary>
    public uint? YieldsIn;
    public double YieldsToldAt;
}

/// <summary>
/// One stationary structure as the client holds it. Immutable: a new copy
/// replaces the old one on every revision.
/// <c>StockLink</c>/<c>PowerLink</c> are the cached link state; 0 means "not linked".
/// <c>State</c> is the packed public state byte, decoded by <see cref="Public"/>;
/// <c>Docked</c> is the docked contents in order (null while empty).
/// <c>Flags</c> is a bit mask; bit 0 (<see cref="HuskFlag"/>) marks a husk.
/// </summary>
public sealed record RemoteStructure(
    int Id,
    int Owner,
    StructureKind Kind,
    ManKind.Sim.Grid.CellId Anchor,
    int Rotation,
    bool Finished,
    int StockLink = 0,
    int PowerLink = 0,
    byte State = 0,
    UnitKind[]? Docked = null,
    byte Flags = 0)
{
    /// <summary>Flags bit 0: husk.</summary>
    public const byte HuskFlag = 1 << 0;

    /// <summary>The decoded public state.</summary>
    public ManKind.Sim.Simulation.PublicState Public => ManKind.Sim.Simulation.PublicState.Unpack(State);

    /// <summary>Whether <see cref="HuskFlag"/> is set.</summary>
    public bool Husk => (Flags & HuskFlag) != 0;
}
