/*
 * Byte-backed enumeration with five explicitly numbered combat event kinds.
 */
namespace ManKind.Sim.Combat;

public enum CombatEventOp : byte
{
    Aim = 0,
    Hit = 1,
    Shell = 2,
    Impact = 3,
    Destroyed = 4,
}
