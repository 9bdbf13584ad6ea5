/*
 * Byte-backed enumeration of three explicitly numbered hostile spawn modes.
 */
namespace ManKind.Sim.Combat;

public enum HostileSpawns : byte
{
    Off = 0,
    Core = 1,
    Anywhere = 2,
}
