namespace ManKind.Sim.Simulation;

/// <summary>
/// A hull's size class (TDD-4.3.3).
/// </summary>
/// <remarks>The ordering is size order: <c>Light &lt; Medium &lt; Heavy</c>.</remarks>
public enum HullSize : byte
{
    /// <summary>The smallest</summary>
    Light = 1,

    /// <summary>The hull the world's arrangements are sized to</summary>
    Medium = 2,

    /// <summary>The largest</summary>
    Heavy = 3,
}

/// <summary>Measurements in a <see cref="HullSize"/>'s drawing units.</summary>
public static class HullSizes
{
    /// <summary>The class of the Plumbline, the hull the world is sized to.</summary>
    public const HullSize Plumbline = HullSize.Medium;

    /// <summary>The largest class that may dock at a collar (GDD-4.3.2).</summary>
    public const HullSize MaxAtCollar = HullSize.Medium;

    /// <summary>The largest class that may dock at a hub (GDD-4.3.2).</summary>
    public const HullSize MaxAtHub = HullSize.Heavy;

    /// <summary>The largest class that may land on a body.</summary>
    public const HullSize MaxLanding = HullSize.Medium;

    /// <summary>The smallest <see cref="HullSize"/>.</summary>
    public const HullSize Min = HullSize.Light;

    /// <summary>The largest <see cref="HullSize"/>.</summary>
    public const HullSize Max = HullSize.Heavy;

    /// <summary>Whether the ordinal names a class: between <see cref="Min"/> and <see cref="Max"/>.</summary>
    public static bool IsValid(HullSize s) => (byte)s >= (byte)Min && (byte)s <= (byte)Max;

    /// <summary>Her drawn scale against a medium hull's (TDD-4.3.3).</summary>
    public static double Scale(this HullSize s) => s switch
    {
        HullSize.Light => 0.6,
        HullSize.Medium => 1.0,
        HullSize.Heavy => 1.9,
        _ => throw new ArgumentOutOfRangeException(nameof(s), s, "not a hull size"),
    };

    /// <summary>A class's bounding box: the medium envelope scaled by <see cref="Scale"/>.</summary>
    public static HullBox Envelope(HullSize s)
    {
        // Scale throws for an ordinal outside Light..Heavy, so Envelope throws for one too.
        var said = Scale(s);

        // All five measures scale together, so proportions hold across classes. Medium has Length
        // 15.02 + 12.08 = 27.1 and Height 6.77 − (−0.6) = 7.37. Light has Length 27.1 × 0.6 =
        // 16.26. Bottom is negative, so the box reaches slightly below the mount.
        return new HullBox(
            HalfWidth: 11.19 * said,
            Bottom:    -0.6 * said,
            Top:       6.77 * said,
            Nose:      15.02 * said,
            Tail:      12.08 * said);
    }

    /// <summary>A class's reach.</summary>
    public static double Reach(HullSize s) => s switch
    {
        HullSize.Light => 290.0,
        HullSize.Medium => 470.0,
        HullSize.Heavy => 890.0,
        _ => throw new ArgumentOutOfRangeException(nameof(s), s, "not a hull size"),
    };
}

/// <summary>A bounding box in a hull's drawing units, fore at <c>+z</c> — her nose (TDD-5.1.6, TDD-4.3.8).</summary>
/// <remarks><see cref="Nose"/> and <see cref="Tail"/> are measured from the <b>mount</b>, not from the middle (TDD-4.3.8).</remarks>
public readonly record struct HullBox(double HalfWidth, double Bottom, double Top, double Nose, double Tail)
{
    /// <summary>The length — the nose to the tail end</summary>
    public double Length => Nose + Tail;

    /// <summary>The widest beam</summary>
    public double Width => 2.0 * HalfWidth;

    /// <summary>The height of the box</summary>
    public double Height => Top - Bottom;

    /// <summary>The distance from the mount to a corner at her nose</summary>
    public double Reach => Math.Sqrt(Nose * Nose + HalfWidth * HalfWidth);
}
