// Stand-in replacement of the outside library FastNoiseLite (only the members TerrainSampler/TerrainGenerator use): seeded 3D gradient noise with FBm/Ridged fractals.
namespace ManKind.Sim.Terrain.Vendor;

/// <summary>
/// Sums seeded lattice gradient noise over octaves and divides by their summed amplitudes; every
/// noise type gets this, not the library's OpenSimplex2.
/// </summary>
public sealed class FastNoiseLite
{
    public enum NoiseType { OpenSimplex2 }
    public enum FractalType { FBm, Ridged }

    private const int PrimeX = 501125321, PrimeY = 1136930381, PrimeZ = 1720413743;
    private static readonly float[] Grad = { 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1, 0, 1, 0, 1, -1, 0, 1, 1, 0, -1, -1, 0, -1, 0, 1, 1, 0, -1, 1, 0, 1, -1, 0, -1, -1 };

    private readonly int _seed;
    private float _frequency = 0.01f;
    /// <summary>
    /// FBm by default here; the library defaults to None, a single octave.
    /// </summary>
    private FractalType _fractal = FractalType.FBm;
    private int _octaves = 3;

    public FastNoiseLite(int seed = 1337) => _seed = seed;

    /// <summary>Only gradient noise is provided; every type samples it.</summary>
    public void SetNoiseType(NoiseType type) { }
    public void SetFractalType(FractalType type) => _fractal = type;
    /// <summary>
    /// Clamps to at least one octave; the library stores the value as given.
    /// </summary>
    public void SetFractalOctaves(int octaves) => _octaves = Math.Max(1, octaves);
    public void SetFrequency(float frequency) => _frequency = frequency;

    /// <summary>Fractal noise at (x, y, z), about [-1, 1]; octaves double in frequency and halve in amplitude.</summary>
    public float GetNoise(float x, float y, float z)
    {
        x *= _frequency; y *= _frequency; z *= _frequency;
        float sum = 0, amp = 1, bound = 0;
        int seed = _seed;
        for (int i = 0; i < _octaves; i++)
        {
            float n = Single(seed++, x, y, z);
            sum += (_fractal == FractalType.Ridged ? 1 - 2 * Math.Abs(n) : n) * amp;
            bound += amp;
            amp *= 0.5f;
            x *= 2; y *= 2; z *= 2;
        }
        return sum / bound;
    }

    private static float Single(int seed, float x, float y, float z)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y), z0 = (int)MathF.Floor(z);
        float xd = x - x0, yd = y - y0, zd = z - z0;
        float xs = Fade(xd), ys = Fade(yd), zs = Fade(zd);
        int px = unchecked(x0 * PrimeX), py = unchecked(y0 * PrimeY), pz = unchecked(z0 * PrimeZ);
        int px1 = unchecked(px + PrimeX), py1 = unchecked(py + PrimeY), pz1 = unchecked(pz + PrimeZ);
        float a = Lerp(Lerp(G(seed, px, py, pz, xd, yd, zd), G(seed, px1, py, pz, xd - 1, yd, zd), xs),
                       Lerp(G(seed, px, py1, pz, xd, yd - 1, zd), G(seed, px1, py1, pz, xd - 1, yd - 1, zd), xs), ys);
        float b = Lerp(Lerp(G(seed, px, py, pz1, xd, yd, zd - 1), G(seed, px1, py, pz1, xd - 1, yd, zd - 1), xs),
                       Lerp(G(seed, px, py1, pz1, xd, yd - 1, zd - 1), G(seed, px1, py1, pz1, xd - 1, yd - 1, zd - 1), xs), ys);
        return Math.Clamp(Lerp(a, b, zs) * 0.964921414852142333984375f, -1f, 1f);
    }

    private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
    private static float Lerp(float a, float b, float t) => a + t * (b - a);

    private static float G(int seed, int px, int py, int pz, float xd, float yd, float zd)
    {
        int h = unchecked((seed ^ px ^ py ^ pz) * 0x27d4eb2d);
        h ^= h >> 15;
        int i = (int)((uint)h % 12) * 3;
        return xd * Grad[i] + yd * Grad[i + 1] + zd * Grad[i + 2];
    }
}
