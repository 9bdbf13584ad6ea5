/*
 * A fixed catalogue of hostile unit stats, looked up by enum value. HostileSpec bundles hit
 * points, armour, speed, height, sight and an optional weapon, and works out which weapon layer
 * can strike it. HostileCatalog holds one spec per HostileKind in a static array. Callers should
 * check IsValid before Get, since Get indexes the array directly.
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Combat;

public enum HostileKind : byte
{
    Kite = 0,
    Hound = 1,
    Crawler = 2,
    Spotter = 3,
}

public sealed record HostileSpec(
    HostileKind Kind,
    string Name,
    int Hp,
    int Armour,
    double SpeedMetersPerSecond,
    double HeightMeters,
    bool Ground,
    WeaponSpec? Weapon,
    double SightMeters = 0.0,
    bool StructuresOnly = false)
{
    /// <summary>
    /// Maps the Ground flag onto a WeaponTargets bit, so a weapon's Targets flags can be tested
    /// against this hostile.
    /// </summary>
    public WeaponTargets Layer => Ground ? WeaponTargets.Ground : WeaponTargets.Air;
}

public static class HostileCatalog
{
    /// <summary>
    /// Entries must stay in HostileKind order, since Get indexes by the enum's numeric value 0 to
    /// 3.
    /// </summary>
    public static readonly HostileSpec[] All =
    [
        new(
            HostileKind.Kite,
            "Kite",
            125,
            0,
            12.0,
            20.0,
            Ground: false,
            Weapon: new WeaponSpec(
                WeaponTargets.Ground,
                MinMeters: 0.0,
                MaxMeters: 25.0,
                Damage: 9,
                IntervalSeconds: 1.5)),
        new(
            HostileKind.Hound,
            "Hound",
            160,
            0,
            10.0,
            0.0,
            Ground: true,
            Weapon: new WeaponSpec(
                WeaponTargets.Ground,
                MinMeters: 0.0,
                MaxMeters: 30.0,
                Damage: 9,
                IntervalSeconds: 1.5)),
        new(
            HostileKind.Crawler,
            "Crawler",
            1200,
            4,
            2.5,
            0.0,
            Ground: true,
            Weapon: new WeaponSpec(
                WeaponTargets.Ground,
                MinMeters: 0.0,
                MaxMeters: 20.0,
                Damage: 50,
                IntervalSeconds: 2.0),
            StructuresOnly: true),
        new(
            HostileKind.Spotter,
            "Spotter",
            110,
            0,
            16.0,
            40.0,
            Ground: false,
            Weapon: null,
            SightMeters: 140.0),
    ];

    public static HostileSpec Get(HostileKind kind) => All[(int)kind];

    /// <summary>
    /// Any byte value from 4 upward, which a cast can produce, fails here.
    /// </summary>
    public static bool IsValid(HostileKind kind)
        => (byte)kind < All.Length;
}
