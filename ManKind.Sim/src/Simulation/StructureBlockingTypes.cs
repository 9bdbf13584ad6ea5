/*
 * Declares byte-backed enums for a structure's city role, its current activity and its status
 * flags. StructureStatus uses all eight bits, with Disabled at 128, so one value can carry several
 * states at once.
 */
namespace ManKind.Sim.Simulation;

public enum CityRole : byte
{
    None,
    Core,
    Housing,
    Utilities,
    Clinic,
    Entertainment,
    Nursery,
}

public enum StructureActivity : byte
{
    None,
    Mining,
    Supplying,
    Researching,
    Producing,
    Processing,
    Growing,
}

[Flags]
public enum StructureStatus : byte
{
    None = 0,
    Unpowered = 1 << 0,
    PowerUnlinked = 1 << 1,
    Standby = 1 << 2,
    StorageFull = 1 << 3,
    InputsMissing = 1 << 4,
    CoreUnfinished = 1 << 5,
    GrowthPaused = 1 << 6,
    Disabled = 1 << 7,
}
