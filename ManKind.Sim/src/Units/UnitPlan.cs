using ManKind.Sim.Space;

namespace ManKind.Sim.Units;

/// <summary>Execution state of a per-unit plan.</summary>
public enum PlanState : byte
{
    /// <summary>Executing chunks.</summary>
    Running,

    ActPending,

    Sheltering,

    /// <summary>Terminal.</summary>
    Ended
}

/// <summary>The op family.</summary>
public enum PlanOp : byte
{
    /// <summary>Empty plan.</summary>
    Stop,

    /// <summary>Fly to a waypoint list.</summary>
    Waypoints,

    Patrol,

    /// <summary>Formation onto a zone mate.</summary>
    Follow,

    /// <summary>Dock at a friendly station.</summary>
    Dock,

    /// <summary>Board a friendly ship.</summary>
    Board,

    Guard,

    Escort,

    Attack
}

/// <summary>How a plan ended.</summary>
public enum PlanEnd : byte
{
    /// <summary>Unset.</summary>
    None,

    Done,

    Sheltered,

    /// <summary>The issuing player stopped the plan.</summary>
    Stopped,

    /// <summary>Replaced by a later send.</summary>
    Replaced,

    /// <summary>No member remains.</summary>
    MembersGone,

    TargetGone,

    AllianceEnded,

    /// <summary>No path to the destination.</summary>
    NoWay,

    ShipGone,

    ShipWait,

    Refused,

    TargetLost
}
