namespace ManKind.Client;

public enum AnchorholdPart
{
    LiftA,
    LiftB,
    Garage,
}

#if UNUSED_DUPLICATE
/// <summary>
/// Backed by a byte; members take 0 to 5 in declared order, so inserting or reordering one changes
/// what any stored value means.
/// </summary>
public enum ChainState : byte
{
    Idle,
    Due,
    InFlight,
    Backoff,
    Done,
    Failed,
}
#endif

public enum StepKind : byte
{
    MoveUnits,
    MoveShip,
    DockUnit,
    DockNear,
    LoadShip,
    TransferShipVehicles,
    RepairStructure,
    UnitOrder,
    Waypoint,
    Attack,
    SetPolicy,
    BuildStructure,
}

/// <summary>
/// None is zero, so a default SurfaceVerb reads as no verb.
/// </summary>
public enum SurfaceVerb : byte
{
    None,
    Move,
    Dock,
    Board,
    Transfer,
    Repair,
    Attack,
}

public enum SurfacePickKind : byte
{
    Nothing,
    Terrain,
    Structure,
    Unit,
    Ship,
    Stray,
}

/// <summary>
/// Nothing is zero, so default(TargetKind) means no target.
/// </summary>
public enum TargetKind : byte
{
    Nothing,
    Terrain,
    OwnStructure,
    OwnShip,
    OwnUnit,
    Rival,
    Stray,
}

public enum SpacePickKind : byte
{
    None,
    Body,
    Ship,
}

public enum BuildingWarningKind
{
    Construction,
    Disabled,
    PowerLink,
    Power,
    Core,
    Storage,
    Inputs,
    Growth,
    Standby,
    Offline,
    Workers,
}

public enum DisplayMode
{
    Windowed,
    Borderless,
    Exclusive,
}

public enum VSyncChoice
{
    On,
    Adaptive,
    Off,
}

public enum AntiAliasing
{
    Off,
    Fxaa,
    Msaa2,
    Msaa4,
    Msaa8,
}

public enum UiSound
{
    ButtonPress,
    Selection,
    MenuOpen,
    MenuClose,
    TransactionAccepted,
    Notification,
}
