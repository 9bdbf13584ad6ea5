namespace ManKind.Sim.Numerics;

/// <summary>
/// Deterministic seeded random source (splitmix64): the same seed always gives the same sequence on every
/// platform. A mutable struct; pass it by <c>ref</c> to share one stream.
/// </summary>
public struct DetRandom
{
    private ulong _state;

    public DetRandom(ulong seed) => _state = seed;

    /// <summary>An independent stream for <paramref name="label"/> under <paramref name="seed"/>; the label is hashed with FNV-1a over its UTF-16 chars.</summary>
    public static DetRandom Derive(ulong seed, string label)
    {
        ulong h = 14695981039346656037UL;
        foreach (char c in label)
        {
            h ^= c;
            h *= 1099511628211UL;
        }
        return new DetRandom(Mix(seed ^ Mix(h)));
    }

    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    public ulong NextULong()
    {
        _state += 0x9E3779B97F4A7C15UL;
        return Mix(_state);
    }

    /// <summary>Uniform in [0, 1), from the top 53 bits.</summary>
    public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));

    /// <summary>Uniform in [0, max); max must be positive.</summary>
    public int NextInt(int max) => (int)(NextULong() % (ulong)max);

    /// <summary>Uniform in [min, max).</summary>
    public double Range(double min, double max) => min + (max - min) * NextDouble();

    /// <summary>Uniform direction on the unit sphere (rejection sampling in the unit ball).</summary>
    public Vec3d NextUnitVector()
    {
        while (true)
        {
            var v = new Vec3d(Range(-1, 1), Range(-1, 1), Range(-1, 1));
            double l2 = v.LengthSquared;
            if (l2 > 1e-4 && l2 <= 1) return v / Math.Sqrt(l2);
        }
    }
}
