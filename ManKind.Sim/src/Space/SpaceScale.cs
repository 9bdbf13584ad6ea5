using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;

namespace ManKind.Sim.Space;

/// <summary>
/// The geography of space: the flight level, the drawing scales, and the radii of every
/// kind of body.
/// </summary>
public static class SpaceScale
{
    /// <summary>
    /// The altitude every transit and on-orbit ship flies at, above the flat that is
    /// the ground.
    /// </summary>
    public const double FlightLevel = 5000;

    /// <summary>Real metres per drawn unit for a full-size ship.</summary>
    public const double ShipScale = 25;
    /// <summary>How quickly a ship's drawn size falls off below flight level.</summary>
    public const double BayShrink = 0.5;
    public const double StationScale = 12.5;

    /// <summary>Metres between surfaces along any line of flight.</summary>
    public const double Clearance = 1000;
    public const double ReliefAllowance = 0.20;
    public const double StationStarDistance = 32000;

    /// <summary>Cosine and sine of the oblique lane's 54 degree turn.</summary>
    public const double StarTurnCos=0.5877852522924731, StarTurnSin=0.8090169943749475;

    /// <summary>
    /// Factor the empty-space pick is widened by; never below the exact circle.
    /// </summary>
    public const double PickMargin=1.1832159566199232;

    /// <summary>
    /// Reach of the ship body along its heading - its prow, 18.8 drawn units at
    /// <see cref="ShipScale"/>.
    /// </summary>
    public const double ShipReach = 18.8 * ShipScale;
    public const double ShipHalfHeight = 92.12499999999999;

    /// <summary>Radii of the star and of gas giants.</summary>
    public const double StarRadius = 14000, GiantRadius = 7000;

    /// <summary>
    /// Gate rings are drawn at <see cref="GateRingRadius"/>; planets and the ring's inner
    /// circle start from a 2200 m base. The station's <see cref="StationRadius"/> is the box
    /// its delivery trigger must meet.
    /// </summary>
    public const double GateRingRadius = 3000;
    /// <summary>
    /// Example: a planet with data radius 800 is drawn at 3000.
    /// </summary>
    public const double PlanetRadiusBase = 2200;
    /// <summary>
    /// Bound to PlanetRadiusBase, so changing the planet base also moves the ring's inner circle.
    /// </summary>
    public const double GateRingInnerRadius = PlanetRadiusBase;
    public const double StationRadius = 3550;

    /// <summary>
    /// A ring's solid disc: the arrival box, its orbit-box
    /// floor, and the drawn hole's inner circle.
    /// </summary>
    public const double GateDiscRadius = 4000;

    /// <summary>The collar's front is this far out from the bay centre, on its own axis.</summary>
    public const double GateFront = 6000;

    /// <summary>The collar's own pick circle: the drawn ring's width.</summary>
    public const double GatePickRadius = 3200;

    /// <summary>Grace on the station box's every face for undocking: exiting is generous, delivering stays exact.</summary>
    public const double StationPickGrow = 200;

    /// <summary>How far past the furthest body the playable region is guaranteed.</summary>
    public const double BoundsMargin = 40000;

    /// <summary>
    /// The grid: squares of this side, and the major lines every
    /// <see cref="GridMajorEvery"/> squares.
    /// </summary>
    public const double GridCell = 10000;
    /// <summary>
    /// Every fourth line is major, so major lines lie 40000 m apart.
    /// </summary>
    public const int GridMajorEvery = 4;

    /// <summary>
    /// What a stationary ship is kept out of.
    /// </summary>
    public const double KeepOutRadius = 8600;

    /// <summary>
    /// How far past an object's radius an escape pushes the ship. It is NOT
    /// <see cref="KeepOutRadius"/>.
    /// </summary>
    public const double PushOutMargin = 1.0;
    public const double ColumnRadiusFraction = 0.6;
    /// <summary>
    /// 60 degrees, in radians.
    /// </summary>
    public const double ColumnSector = Math.PI / 3.0;

    /// <summary>
    /// Radius of the overflow picket ring beyond the farthest column (15 km).
    /// </summary>
    public const double OverflowRadius = 15000;
    public const int OverflowStepTenths = 1375;

    /// <summary>
    /// Draw scale by altitude: 1 at flight level, smaller the deeper below it. The solid is
    /// unchanged. </summary>
    public static double ShipDrawScale(double y)
    {
        // y is clamped to [0, FlightLevel], so depth runs from 0 to 5000 and a ship above flight
        // level draws at 1.
        double depth = FlightLevel - (y < 0 ? 0 : y > FlightLevel ? FlightLevel : y);
        // At y = 5000 this is 2500 / 2500 = 1. At y = 0 the depth is 5000, giving 2500 / (2500 +
        // 2500) = 0.5, the smallest scale.
        return (FlightLevel / 2) / (FlightLevel / 2 + BayShrink * depth);
    }

    /// <summary>
    /// The draw scale a ship is rendered at: full size on dock and undock legs, otherwise
    /// by altitude.
    /// </summary>
    public static double DrawScale(LegKind kind, double y)
        => kind is LegKind.BayIn or LegKind.BayOut or LegKind.CollarIn or LegKind.CollarOut ? 1.0 : ShipDrawScale(y);

    /// <summary>
    /// The shared ship scale schedule: <see cref="ShipScale"/> * the hull metric and every visual
    /// caller's operation-specific dimensionless factor. Never read <see cref="ShipScale"/> directly.
    /// </summary>
    public static double DrawnShipScale(HullSize hullSize, double k) => ShipScale * HullSizes.Scale(hullSize) * k;

    /// <summary>Drawn radius of a body; a location with no solid
    /// (<see cref="BodyKind.NavigationAnchor"/>) is radius 0.</summary>
    public static double Radius(SystemBody body)
        => Radius(body.Kind, body.Radius);

    /// <summary>
    /// The drawn radius for one kind of body; planets and other bodies add their data
    /// radius to <see cref="PlanetRadiusBase"/>.
    /// </summary>
    public static double Radius(BodyKind kind, double dataRadius) => kind switch
    {
        BodyKind.Star => StarRadius,
        BodyKind.GasGiant => GiantRadius,
        BodyKind.Gate => GateRingRadius,
        BodyKind.Station => StationRadius,
        BodyKind.NavigationAnchor => 0,
        _ => PlanetRadiusBase + dataRadius,
    };
}
