/*
 * Converts a cell's face and in-face coordinates to one flat index, ordered by face, then J, then
 * I, and back again.
 */
namespace ManKind.Sim.Grid;

public readonly record struct CellId(CubeFace Face, int I, int J)
{
    /// <summary>Flat index in <c>[0, 6N²)</c>. Requires knowledge of <c>N</c>.</summary>
    public int ToIndex(int n) => ((int)Face * n + J) * n + I;

    /// <summary>
    /// With n=4, index 27 gives face 1, remainder 11, J=2, I=3.
    /// </summary>
    public static CellId FromIndex(int index, int n)
    {
        int per = n * n;
        int f = index / per;
        int rem = index - f * per;
        int j = rem / n;
        return new CellId((CubeFace)f, rem - j * n, j);
    }

    public override string ToString() => $"{Face}[{I},{J}]";
}
