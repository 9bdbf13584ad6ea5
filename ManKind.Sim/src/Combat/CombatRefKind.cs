/*
 * Byte-backed enumeration of three explicitly numbered combat reference kinds.
 */
namespace ManKind.Sim.Combat;

public enum CombatRefKind : byte
{
    Structure = 0,
    Unit = 1,
    Stray = 2,
}
