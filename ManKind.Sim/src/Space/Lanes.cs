namespace ManKind.Sim.Space;

#if UNUSED_DUPLICATE
public enum StationPart { None, RingSpawnZone, RingTop, RingBottom, Core }
public enum LaneKind { None, InterStation, InterPart }
#endif

/// <summary>
/// Stable handle: LaneId for InterStation; (part,index) for InterPart/Spawn.
/// </summary>
public readonly record struct LaneRef(LaneKind Kind, StationPart Part, int Index)
{
    /// <summary>
    /// default(LaneRef) has Index 0, so it never equals None, whose Index is -1.
    /// </summary>
    public static readonly LaneRef None = new(LaneKind.None, StationPart.None, -1);
}
