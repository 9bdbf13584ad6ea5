namespace ManKind.Sim.Numerics;

/// <summary>
/// Deterministic trigonometric functions.
///
/// We implement these ourselves rather than calling <see cref="Math"/>.Sin etc., because the .NET
/// implementations carry no bit-for-bit stability guarantee across runtime/platform versions, while every
/// simulation result must be reproducible bit-for-bit. Only floating-point +,-,*,/ and Sqrt are used.
///
/// Argument reduction uses a double-double subtraction of π/2 (Cody–Waite with a hi/lo π/2 split); the
/// series stop on convergence within a fixed iteration cap.
///
/// Contract: finite arguments only. NaN/±∞ inputs produce NaN from the arithmetic but are not specified.
/// </summary>
public static class DetMath
{
    public const double Pi = 3.141592653589793;
    public const double HalfPi = 1.5707963267948966;
    public const double QuarterPi = 0.7853981633974483;
    public const double TwoPi = 6.283185307179586;

    // Double-double split of π/2: PiOver2Hi holds the top bits, PiOver2Lo the remainder.
    private const double PiOver2Hi = 1.5707963267341256;
    /// <summary>
    /// Hi has trailing zero bits, so q·Hi stays exact for moderate q; Lo then restores the
    /// precision the split dropped.
    /// </summary>
    private const double PiOver2Lo = 6.077100506506192e-11;

    /// <summary>Deterministic sine.</summary>
    public static double Sin(double x)
    {
        Reduce(x, out double r, out int q);
        return (q & 3) switch
        {
            0 => SinPoly(r),
            1 => CosPoly(r),
            2 => -SinPoly(r),
            _ => -CosPoly(r),
        };
    }

    /// <summary>Deterministic cosine.</summary>
    public static double Cos(double x)
    {
        Reduce(x, out double r, out int q);
        return (q & 3) switch
        {
            0 => CosPoly(r),
            1 => -SinPoly(r),
            2 => -CosPoly(r),
            _ => SinPoly(r),
        };
    }

    /// <summary>Deterministic tangent (Sin / Cos).</summary>
    public static double Tan(double x) => Sin(x) / Cos(x);

    /// <summary>
    /// Deterministic arctangent in (−π/2, π/2).
    ///
    /// Wide-range reduction: reciprocal for |x| &gt; 1, then two half-angle steps before the Maclaurin series.
    /// Cost is 2 Sqrt + one series (at most 40 iterations).
    /// </summary>
    public static double Atan(double x)
    {
        if (double.IsNaN(x)) return double.NaN;
        bool negative = x < 0; if (negative) x = -x;
        bool recip = x > 1.0; if (recip) x = 1.0 / x;
        // Double half-angle: atan(x) = 2·atan(x / (1 + sqrt(1 + x²))), applied twice.
        x /= 1.0 + Math.Sqrt(1.0 + x * x);
        x /= 1.0 + Math.Sqrt(1.0 + x * x);
        double x2 = x * x;
        double term = x;
        double sum = x;
        for (int k = 1; k < 40; k++)
        {
            term *= -x2;
            double next = sum + term / (2 * k + 1);
            if (next == sum) break;
            sum = next;
        }
        double result = 4.0 * sum;
        if (recip) result = HalfPi - result;
        return negative ? -result : result;
    }

    /// <summary>Deterministic two-argument arctangent: the angle of the vector (<paramref name="x"/>, <paramref name="y"/>) in (−π, π].</summary>
    public static double Atan2(double y, double x)
    {
        // Quadrant logic only; Atan itself is deterministic.
        if (x > 0) return Atan(y / x);
        // x < 0 with y = 0 gives +π, keeping the range half-open at −π.
        if (x < 0) return y >= 0 ? Atan(y / x) + Pi : Atan(y / x) - Pi;
        // The origin has no angle and returns 0.
        return y > 0 ? HalfPi : y < 0 ? -HalfPi : 0.0;
    }

    /// <summary>Deterministic arccosine in [0, π], for <paramref name="x"/> in [−1, 1], as atan2(√(1−x²), x).
    /// Inputs at or beyond the endpoints return 0 or π.</summary>
    public static double Acos(double x)
    {
        if (x >= 1.0) return 0.0;
        if (x <= -1.0) return Pi;
        // (1 − x)(1 + x) keeps more precision near ±1 than 1 − x·x.
        return Atan2(Math.Sqrt((1.0 - x) * (1.0 + x)), x);
    }

    private static void Reduce(double x, out double r, out int quadrant)
    {
        // Nearest multiple of π/2 with ties to even, leaving |r| at about π/4 or less. E.g. x = π
        // gives q = 2, quadrant 2, r ≈ 0, and Sin ≈ −SinPoly(0) = 0.
        double q = Math.Round(x / HalfPi, MidpointRounding.ToEven);
        r = (x - q * PiOver2Hi) - q * PiOver2Lo;
        long qq = (long)q;
        // Keeps the quadrant in 0..3 for negative q, e.g. q = −1 gives (−1 + 4) % 4 = 3.
        quadrant = (int)(((qq % 4) + 4) % 4);
    }

    // short-circuit on convergence; fixed loop bound for determinism (plenty for |r| ≤ π/4)
    private static double SinPoly(double r)
    {
        double r2 = r * r;
        double term = r;   // running term of r - r^3/3! + r^5/5! - ...
        double sum = r;
        for (int k = 1; k < 20; k++)
        {
            // Multiplying by −r²/((2k)(2k+1)) turns r^(2k−1)/(2k−1)! into the next alternating
            // term.
            term *= -r2 / (2 * k * (2 * k + 1));
            double nsum = sum + term;
            if (nsum == sum) break;
            sum = nsum;
        }
        return sum;
    }

    private static double CosPoly(double r)
    {
        double r2 = r * r;
        double term = 1.0;   // running term of 1 - r^2/2! + r^4/4! - ...
        double sum = 1.0;
        for (int k = 1; k < 20; k++)
        {
            term *= -r2 / ((2 * k - 1) * (2 * k));
            double nsum = sum + term;
            if (nsum == sum) break;
            sum = nsum;
        }
        return sum;
    }
}
