/*
 * Byte-backed enumeration of three explicitly numbered raid sizes, Small to Large.
 */
namespace ManKind.Sim.Combat;

public enum RaidSize : byte
{
    Small = 0,
    Medium = 1,
    Large = 2,
}
