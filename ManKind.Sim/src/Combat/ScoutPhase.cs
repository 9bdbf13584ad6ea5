/*
 * Byte-backed enumeration of three explicitly numbered scout phases, Approach to Egress.
 */
namespace ManKind.Sim.Combat;

public enum ScoutPhase : byte
{
    Approach = 0,
    Fix = 1,
    Egress = 2,
}
