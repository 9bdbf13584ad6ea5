/*
 * Byte-backed enumeration of six explicitly numbered placement outcomes, starting at Ok.
 */
namespace ManKind.Sim.Placement;

public enum PlacementResult : byte
{
    Ok = 0,
    NotLand = 1,
    Lava = 2,
    TooUneven = 3,
    Occupied = 4,
    Excluded = 5,
}
