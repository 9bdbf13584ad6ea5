/*
 * Byte-backed enumeration naming the six cube faces by signed axis.
 */
namespace ManKind.Sim.Grid;

public enum CubeFace : byte
{
    PosX = 0,
    NegX = 1,
    PosY = 2,
    NegY = 3,
    PosZ = 4,
    NegZ = 5,
}
