using System;
using ManKind.Sim.Space;

namespace ManKind.Client;

/// <summary>
/// The drawn model's attitude: a heading that turns toward its target at a limited slew rate, and a
/// bank that eases toward a value proportional to the turn rate and levels out at rest.
/// </summary>
public struct DrawnAttitude
{
    /// <summary>The yaw rate the drawn model turns at on a course change, rad/s.</summary>
    public const double SlewRate = Math.PI;

    /// <summary>The largest bank the drawn model takes, rad.</summary>
    public const double MaxBank = 0.4363323129985824;

    /// <summary>
    /// The bank per yaw rate, saturating at <see cref="MaxBank"/>.
    /// </summary>
    public const double BankPerTurnRate = 0.45;

    /// <summary>
    /// The time constant the bank eases at, seconds.
    /// </summary>
    public const double BankEaseSeconds = 0.25;

    /// <summary>
    /// The speed below which the ship is at rest.
    /// </summary>
    public const double RestSpeed = 0.5;

    /// <summary>The drawn heading, rad.</summary>
    public double Heading;

    /// <summary>The drawn bank, rad signed.</summary>
    public double Bank;

    public static DrawnAttitude At(double heading) => new() { Heading = heading };

    /// <summary>
    /// Whether this sample is slow enough to count as at rest.
    /// </summary>
    public static bool AtRest(FlightSample sample) => !(sample.Speed >= RestSpeed);

    public void Step(double target, double delta, bool atRest)
    {
        // This also rejects a NaN delta, and it rules out the division by zero further down.
        if (!(delta > 0.0))
            return;

        // Shortest arc, limited to the slew rate.
        double command = Math.Clamp(
            FlightPlan.Wrap(target - Heading),
            -Math.PI * delta,
            SlewRate * delta);

        Heading = FlightPlan.Wrap(Heading + command);
        // The applied command is used rather than the requested one, so the bank follows the slew
        // actually drawn. At full slew of π rad/s, 0.45 × π ≈ 1.41, which clamps to MaxBank.
        double turnRate = command / delta;
        // The model levels out at rest.
        double desired = atRest ? 0.0
            : Math.Clamp(turnRate * BankPerTurnRate, -MaxBank, MaxBank);
        // Frame-rate independent: 63% of the way there in one ease constant whatever the delta.
        Bank += (desired - Bank) * (1.0 - Math.Exp(-delta / BankEaseSeconds));
    }
}
