/*
 * Byte-backed enumeration of three explicitly numbered ways a stray leaves.
 */
namespace ManKind.Sim.Combat;

public enum StrayGone : byte
{
    Killed = 0,
    Withdrew = 1,
    Left = 2,
}
