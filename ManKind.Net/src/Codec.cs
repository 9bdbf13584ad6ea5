using System;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using LiteNetLib.Utils;
using ManKind.Sim.Simulation;

namespace ManKind.Net;

// Wire encoding for values the game protocol carries.
//
// Floats become quantised fixed point. Cells go out as (face, i, j) and unit
// directions as (face, u, v) on the cube face they project onto.
/// <summary>
/// Extension methods that put and get game values on LiteNetLib buffers.
/// </summary>
public static class Codec
{
    public static void PutCell(this NetDataWriter w, CellId c)
    {
        w.Put((byte)c.Face);
        w.Put((ushort)c.I);
        w.Put((ushort)c.J);
    }

    /// <summary>
    /// The read order must mirror PutCell: face, then I, then J.
    /// </summary>
    public static CellId GetCell(this NetDataReader r)
        => new((CubeFace)r.GetByte(), r.GetUShort(), r.GetUShort());

    /* Directions travel as a cube face plus its quantised plane coordinates
       (5 bytes) instead of three doubles. */
    public static void PutDirection(this NetDataWriter w, Vec3d dir)
    {
        // Quantize maps [-1, 1] onto 0..65535, so the resolution is about 3e-5 per step. Plane
        // coordinates outside that range are clamped.
        var (face, u, v) = PlanetGrid.ToPlane(dir);
        w.Put((byte)face);
        w.Put(Quantize(u));
        w.Put(Quantize(v));
    }

    public static Vec3d GetDirection(this NetDataReader r)
    {
        var face = (CubeFace)r.GetByte();
        // Dequantize(32768) gives about 1.5e-5, not exactly 0, so a zero coordinate does not
        // round-trip exactly.
        double u = Dequantize(r.GetUShort()), v = Dequantize(r.GetUShort());
        return PlanetGrid.DirectionFromPlane(face, u, v);
    }

    // Velocity as its two components in the tangent frame at the given point,
    // in cm/s. ±327 m/s covers anything short of orbital.
    public static void PutVelocity(this NetDataWriter w, Vec3d velocity, Vec3d at)
    {
        var (along, across) = PlanetGrid.TangentFrame(at);
        // Metres per second become whole centimetres per second, so 12.34 m/s goes out as 1234.
        // Anything beyond ±327.67 m/s clamps to the short range.
        w.Put(ClampShort(velocity.Dot(along) * 100));
        w.Put(ClampShort(velocity.Dot(across) * 100));
    }

    public static Vec3d GetVelocity(this NetDataReader r, Vec3d at)
    {
        // The receiver must use the same point as the sender, or the components are rebuilt in a
        // different tangent frame.
        var (along, across) = PlanetGrid.TangentFrame(at);
        double a = r.GetShort() / 100.0, c = r.GetShort() / 100.0;
        return along * a + across * c;
    }

    /* LEB128 varint: seven bits per byte, high bit set while more follow. */
    public static void PutVarUInt(this NetDataWriter w, uint v)
    {
        // Seven bits per byte, least significant group first. For example, 300 goes out as 0xAC
        // 0x02.
        while (v >= 128) { w.Put((byte)(v | 128)); v >>= 7; }
        w.Put((byte)v);
    }

    public static uint GetVarUInt(this NetDataReader r)
    {
        uint v = 0;
        for (int s = 0; ; s += 7)
        {
            byte b = r.GetByte();
            v |= (uint)(b & 127) << s;
            // The loop stops after the fifth byte (s = 28) even if its high bit is set. Bits that
            // do not fit in 32 are shifted out.
            if ((b & 128) == 0 || s >= 28) return v;   // 5 groups is all a uint has
        }
    }

    /// <summary>
    /// -1 maps to 0, 0 to 32768 (round half to even), and 1 to 65535.
    /// </summary>
    static ushort Quantize(double x)
        => (ushort)Math.Clamp(Math.Round((x + 1) * 0.5 * 65535), 0, 65535);

    static double Dequantize(ushort q) => q / 65535.0 * 2 - 1;

    /// <summary>
    /// The value is rounded first, then clamped to short.MinValue..short.MaxValue so it cannot
    /// wrap.
    /// </summary>
    static short ClampShort(double v) => (short)Math.Clamp(Math.Round(v), short.MinValue, short.MaxValue);

    // Dead reckoning from a last known unit position: advance along the velocity
    // scaled by the planet radius and project back onto the unit sphere.
    public static Vec3d Extrapolate(Vec3d position, Vec3d velocity, double seconds, double radius)
        => (position + velocity * (seconds / radius)).Normalized();
}
