/*
 * An immutable damage record and its byte target enum; PlayerWeapon gives the SourceKind value
 * 0xFF a name.
 */
using System.Runtime.CompilerServices;

namespace ManKind.Sim.Combat;

public readonly record struct DamageEvent(
    DamageTarget Target,
    int Id,
    int Slot,
    int Hp,
    int SourceOwner,
    byte SourceKind)
{
    public const byte PlayerWeapon = 0xFF;
}

public enum DamageTarget : byte
{
    Structure = 0,
    Unit = 1,
    Docked = 2,
}
