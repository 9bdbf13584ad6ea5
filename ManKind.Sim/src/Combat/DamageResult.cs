/*
 * Byte-backed enumeration of four explicitly numbered damage outcomes, starting at Refused.
 */
namespace ManKind.Sim.Combat;

public enum DamageResult : byte
{
    Refused = 0,
    Damaged = 1,
    Husked = 2,
    Destroyed = 3,
}
