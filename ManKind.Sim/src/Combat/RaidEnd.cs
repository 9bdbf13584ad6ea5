/*
 * Byte-backed enumeration of four explicitly numbered ways a raid ends.
 */
namespace ManKind.Sim.Combat;

public enum RaidEnd : byte
{
    Defeated = 0,
    Spent = 1,
    NothingLeft = 2,
    TimedOut = 3,
}
