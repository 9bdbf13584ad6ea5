namespace ManKind.Sim.Simulation;

public enum HullKind : byte
{
    Plumbline,
    Tender,
    Dray,
    Gig,
    Quiver,
}

#if UNUSED_DUPLICATE
public enum HullSize : byte
{
    /// <summary>
    /// Values start at 1, so a zero HullSize matches no named size.
    /// </summary>
    Light = 1,
    Medium = 2,
    Heavy = 3,
}
#endif

public enum Relation : byte
{
    /// <summary>
    /// Zero value, so an unset relation reads as neutral.
    /// </summary>
    Neutral,
    Friend,
    Enemy,
}

public enum SpacePlaceKind : byte
{
    Docked,
    Holding,
    Planet,
    Gate,
    SpaceAtDestination,
    SpacePlaceSync,
}
