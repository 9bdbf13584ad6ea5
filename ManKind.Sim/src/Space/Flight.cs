using ManKind.Sim.Numerics;

namespace ManKind.Sim.Space;

/// <summary>
/// One flight leg: its kind, its end position, its duration in ticks
/// and its speed at the end.
/// </summary>
/// <param name="End">
/// Destination or hold position of the leg.
/// </param>
public readonly record struct Leg(LegKind Kind, Vec3d End, ushort Ticks, ushort EndSpeed);

/// <summary>
/// A flight position at one moment: where the ship is, how fast it is moving,
/// which leg, and how far along it.
/// </summary>
public readonly record struct FlightSample(Vec3d Position, Vec3d Velocity, int Leg, double Phase)
{
    /// <summary>
    /// Only the size of Velocity; direction is dropped, so the value says nothing about heading
    /// along the leg.
    /// </summary>
    public double Speed => Velocity.Length;
}
