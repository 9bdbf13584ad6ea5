/*
 * Byte-backed enumeration of four grid steps along the i and j axes.
 */
namespace ManKind.Sim.Grid;

public enum GridDir : byte
{
    PlusI = 0,
    MinusI = 1,
    PlusJ = 2,
    MinusJ = 3,
}
