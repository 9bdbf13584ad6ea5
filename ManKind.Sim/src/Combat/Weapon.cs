/*
 * Weapon stats plus the arithmetic that turns them into tick counts, splash falloff and
 * armour-reduced damage. WeaponTargets is a flags enum, so one weapon can hit both layers.
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Combat;

[Flags]
public enum WeaponTargets : byte
{
    Ground = 1,
    Air = 2,
}

public sealed record WeaponSpec(
    WeaponTargets Targets,
    double MinMeters,
    double MaxMeters,
    int Damage,
    double IntervalSeconds,
    double SplashMeters = 0.0,
    double ShellSpeed = 0.0,
    double YawDegreesPerSecond = 0.0,
    double LaySeconds = 0.0)
{
    /// <summary>
    /// Rounds to whole ticks with a floor of one; for example, 1.5 s at 0.1 s ticks gives 15.
    /// </summary>
    public int IntervalTicks(double tick)
        => Math.Max(1, (int)Math.Round(IntervalSeconds / tick));

    public int LayTicks(double tick)
        => LaySeconds <= 0.0 ? 0 : Math.Max(1, (int)Math.Round(LaySeconds / tick));

    public int FlightTicks(double meters, double tick)
        => Math.Max(1, (int)Math.Round(meters / ShellSpeed / tick));

    public int SplashRaw(double meters)
    {
        // Without splash, damage is dealt only at zero distance or less.
        if (SplashMeters <= 0.0) return meters <= 0.0 ? Damage : 0;
        if (meters >= SplashMeters) return 0;
        // Linear falloff, floored, with 1e-9 absorbing float error; for example, Damage 50 with 10
        // m splash at 4 m gives 30.
        return (int)Math.Floor(
            Damage * (SplashMeters - Math.Max(0.0, meters)) / SplashMeters + 1e-9);
    }

    public bool InBand(double meters) => meters >= MinMeters && meters <= MaxMeters;

    /// <summary>
    /// Positive raw damage always deals at least 1; for example, raw 9 against armour 4 deals 5.
    /// </summary>
    public static int Dealt(int raw, int armour)
        => raw <= 0 ? 0 : Math.Max(1, raw - armour);
}
