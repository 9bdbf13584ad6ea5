namespace ManKind.Sim.Simulation;

/// <summary>The view other holders of the same place get: whether the structure runs,
/// whether it is busy, and which recipe is lit. One byte on the wire.</summary>
public readonly record struct PublicState(bool Running, bool Busy, Recipe LitRecipe)
{
    /// <summary>The byte that snapshots carry: bit 0 for running, bit 1 for busy, and the lit
    /// recipe in the six bits above them.</summary>
    public byte Pack() => (byte)((Running ? 1 : 0) | (Busy ? 2 : 0) | ((byte)LitRecipe & 0x3F) << 2);

    /// <summary>Reads <see cref="Pack"/>'s byte back.</summary>
    public static PublicState Unpack(byte b) => new((b & 1) != 0, (b & 2) != 0,
        (Recipe)((b >> 2) & 0x3F));
}
