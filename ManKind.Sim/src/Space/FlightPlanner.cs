using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;

namespace ManKind.Sim.Space;

// Composes flight plans out of the stations' docking and undocking paths,
// planet transitions, gate passages and cruises at flight level.
public static class FlightPlanner
{
  // The tolerance within which a ship counts as being at the flight level.
  public const double LevelTolerance = 0.5;

  public static FlightPlanBuilder InBerth(StationHub hub) =>
    new(hub.BerthOut, 0, FlightPlan.HeadingOf(hub.OutDirection.X, hub.OutDirection.Z));

  public static FlightPlanBuilder OnSurface(PlanetColumn column, double heading) =>
    new(column.Surface, 0, heading);

  // Entering the ring through a jump gate, head on.
  public static FlightPlanBuilder InRing(SpaceGate gate) =>
    new(gate.Centre, 5000, FlightPlan.HeadingOf(gate.Axis.X, gate.Axis.Z), gate.Axis);

  public static FlightPlanBuilder FromMotion(Vec3d position, Vec3d velocity, double heading)
  {
    var planar = velocity.Length;
    // A non-finite speed is taken as at rest.
    if (!double.IsFinite(planar)) planar = 0;
    return ToFlightLevel(new FlightPlanBuilder(position, planar, heading, velocity));
  }

  // Brings a ship that is moving or off the flight level onto the flight level.
  // A ship already moving straight up or down towards it keeps its speed;
  // any other moving ship brakes first.
  public static FlightPlanBuilder ToFlightLevel(FlightPlanBuilder builder)
  {
    const double level = 5000;
    var rise = level - builder.Position.Y;
    // The flight level is Y = 5000, and a ship within the tolerance stays where it is.
    if (Math.Abs(rise) <= LevelTolerance) return builder;
    var onLevel = new Vec3d(builder.Position.X, level, builder.Position.Z);
    var rising = rise > 0 ? LegKind.Climb : LegKind.Descend;
    // Only a ship moving purely vertically towards the level can keep its speed on the climb or
    // descent.
    if (builder.Speed > 0 && builder.Direction.X == 0 && builder.Direction.Z == 0 &&
      Math.Sign(builder.Direction.Y) == Math.Sign(rise) && builder.TryMove(rising, onLevel))
      return builder;
    if (builder.Speed > 0)
    {
      var vertical = Math.Abs(builder.Direction.Y) >= Math.Sqrt(builder.Direction.X * builder.Direction.X + builder.Direction.Z * builder.Direction.Z);
      // Mostly vertical motion brakes at 1250 m/s², other motion at 1000.
      builder.Brake(vertical ? 1250 : 1000, double.PositiveInfinity);
      onLevel = new Vec3d(builder.Position.X, level, builder.Position.Z);
      // Braking may overshoot the level, so the direction of the rise is worked out again.
      rising = level > builder.Position.Y ? LegKind.Climb : LegKind.Descend;
    }
    // The exact compare moves a ship that ended within tolerance still onto the level exactly.
    if (builder.Position.Y != level) builder.Move(rising, onLevel);
    return builder;
  }

  // Routes around the layout's obstacles to the goal at flight level. A moving
  // ship whose route turns back against its heading, or cannot be flown at its
  // speed, brakes within the free room ahead and is routed again.
  public static bool CruiseTo(FlightPlanBuilder builder, SpaceLayout layout, Vec3d goal, int endSpeed, int ignoreMask, out SpaceRoute route)
  {
    route = SpaceRouter.Route(layout, builder.Position, goal, ignoreMask);
    if (!route.Found) return false;
    // The first route only proves a route exists; after reaching the level it is computed again
    // from the new position.
    if (Math.Abs(5000 - builder.Position.Y) > LevelTolerance)
    {
      ToFlightLevel(builder);
      route = SpaceRouter.Route(layout, builder.Position, goal, ignoreMask);
      if (!route.Found) return false;
    }
    var points = route.Points.Skip(1).ToArray();
    if (builder.Speed > 0)
    {
      var keeps = points.Length == 0 ? Vec3d.Zero : points[0] - builder.Position;
      // A route whose first point lies behind the heading in the plane needs a stop before it can
      // be flown.
      if (keeps.X * builder.Direction.X + keeps.Z * builder.Direction.Z >= 0 &&
        builder.TryPath(LegKind.Cruise, points, endSpeed)) return true;
      builder.Brake(2500, BrakeRoom(layout, builder.Position, builder.Direction, ignoreMask));
      route = SpaceRouter.Route(layout, builder.Position, goal, ignoreMask);
      if (!route.Found) return false;
      points = route.Points.Skip(1).ToArray();
    }
    return builder.TryPath(LegKind.Cruise, points, endSpeed);
  }

  // The distance flown without passing a world obstacle, less a metre.
  internal static double BrakeRoom(SpaceLayout layout, Vec3d at, Vec3d direction, int ignoreMask = 0)
  {
    // Obstacles the ship is already inside are ignored, or the free distance would be zero.
    var blocked = ignoreMask | RouteGraph.InsideMask(layout.Obstacles, at.X, at.Z);
    // A metre less than the free distance keeps the stop short of the obstacle.
    return SpaceRouter.FreeDistance(layout, at, direction, blocked) - 1;
  }

  public static FlightPlanBuilder AtBerth(StationCollar collar, HullSize hullSize) =>
    new(collar.BerthFor(hullSize), 0, FlightPlan.HeadingOf(collar.Heading.X, collar.Heading.Z));

  // Docking at a collar berth: descend to the entry, wait out the service
  // ticks, then slide into the berth.
  public static FlightPlanBuilder DockAtCollar(FlightPlanBuilder builder, StationCollar collar, HullSize hullSize) =>
    builder.Move(LegKind.Descend, collar.EntryFor(hullSize)).Wait(5)
      .Move(LegKind.CollarIn, collar.BerthFor(hullSize));

  // Undocking at a collar berth: out to the exit, then climb.
  public static FlightPlanBuilder UndockFromCollar(StationCollar collar, HullSize hullSize, int waitTicks = 0) =>
    AtBerth(collar, hullSize).Wait(waitTicks).Move(LegKind.CollarOut, collar.Exit).Move(LegKind.Climb, collar.Climb);

  // Docking at a hub berth: descend to the entry, wait out the service ticks,
  // then move into the bay.
  public static FlightPlanBuilder DockAtHub(FlightPlanBuilder builder, StationHub hub) =>
    builder.Move(LegKind.Descend, hub.Entry).Wait(5).Move(LegKind.BayIn, hub.BerthIn);

  // Undocking at a hub berth: out of the bay to the exit, then climb.
  public static FlightPlanBuilder UndockFromHub(StationHub hub, int waitTicks = 0) =>
    InBerth(hub).Wait(waitTicks).Move(LegKind.BayOut, hub.Exit).Move(LegKind.Climb, hub.Climb);

  // Ticks from the berth out to the exit.
  public static int OutRunTicks(StationCollar collar, HullSize hullSize) =>
    AtBerth(collar, hullSize).Move(LegKind.CollarOut, collar.Exit).Ticks;

  public static int OutRunTicks(StationHub hub) =>
    InBerth(hub).Move(LegKind.BayOut, hub.Exit).Ticks;

  // Admission from a queue position: wait, dip and glide down to the low
  // approach unless first in line, then dock.
  public static FlightPlanBuilder Admit(FlightPlanBuilder builder, StationHub hub, int position, int waitTicks)
  {
    builder.Wait(waitTicks);
    // The first in line is already at the approach and docks directly.
    if (position > 0) DipAndGlide(builder, hub.Approach.Y - hub.ApproachLow.Y, hub.ApproachLow);
    return DockAtHub(builder, hub);
  }

  public static FlightPlanBuilder Admit(FlightPlanBuilder builder, StationCollar collar, HullSize hullSize, int position, int waitTicks)
  {
    builder.Wait(waitTicks);
    if (position > 0) DipAndGlide(builder, 400, collar.ApproachLowFor(hullSize));
    return DockAtCollar(builder, collar, hullSize);
  }

  // A queued ship dips straight down by the depth and then glides to the low
  // approach point.
  private static void DipAndGlide(FlightPlanBuilder b, double depth, Vec3d approachLow) =>
    b.Move(LegKind.Dip, b.Position - new Vec3d(0, depth, 0)).Move(LegKind.Glide, approachLow);

  public static int DipAndGlideTicks(StationHub hub, int position)
  {
    if (position <= 0) return 0;
    // The queue position is taken as the start so the ticks match those of Admit.
    var dock = new FlightPlanBuilder(hub.Queue[position]);
    DipAndGlide(dock, hub.Approach.Y - hub.ApproachLow.Y, hub.ApproachLow);
    return dock.Ticks;
  }

  public static int DipAndGlideTicks(StationCollar collar, HullSize hullSize, int position)
  {
    if (position <= 0) return 0;
    var dock = new FlightPlanBuilder(collar.QueueFor(hullSize, position));
    DipAndGlide(dock, 400, collar.ApproachLowFor(hullSize));
    return dock.Ticks;
  }

  // Ticks from a queue node up to the end of the last descent, counting the
  // dip-and-glide a queued slot takes.
  public static int EntryTicks(StationHub hub, int position) =>
    EntryTicks(Admit(new FlightPlanBuilder(hub.Queue[position]), hub, position, 0).Legs);

  public static int EntryTicks(StationCollar collar, HullSize hullSize, int position) =>
    EntryTicks(Admit(new FlightPlanBuilder(collar.QueueFor(hullSize, position)), collar, hullSize, position, 0).Legs);

  internal static int EntryTicks(IReadOnlyList<Leg> legs)
  {
    var last = -1;
    // Only legs up to the last descent count, so the final slide into the berth is left out.
    for (var i = 0; i < legs.Count; ++i) if (legs[i].Kind == LegKind.Descend) last = i;
    var ticks = 0;
    for (var i = 0; i <= last; ++i) ticks += legs[i].Ticks;
    return ticks;
  }

  // Landing onto a planet's surface column.
  public static FlightPlanBuilder Land(FlightPlanBuilder builder, PlanetColumn column) =>
    builder.PlanetTransition(LegKind.Land, column.Surface);

  // Takeoff from a planet's surface column up to its top.
  public static FlightPlanBuilder Ascend(FlightPlanBuilder builder, PlanetColumn column) =>
    builder.PlanetTransition(LegKind.Ascend, column.Top);

  // Cruising around the layout's obstacles to the gate's front and on into the
  // gate. Leaves the builder exactly where the next leg should pick up.
  public static bool Transit(FlightPlanBuilder builder, SpaceLayout layout, SpaceGate gate, out SpaceRoute route)
  {
    // The ship reaches the gate front at 2500 m/s and then goes into the gate.
    if (!CruiseTo(builder, layout, gate.Front, 2500, 0, out route))
      return false;
    GateIn(builder, gate);
    return true;
  }

  // Into the gate to its centre, reaching the gate speed there.
  public static FlightPlanBuilder GateIn(FlightPlanBuilder builder, SpaceGate gate) =>
    builder.Uniform(LegKind.GateIn, gate.Centre, 5000);

  // Out of the gate to its front, coming to rest there.
  public static FlightPlanBuilder GateOut(FlightPlanBuilder builder, SpaceGate gate) =>
    builder.Uniform(LegKind.GateOut, gate.Front, 0);

  // Ticks a ship needs to cruise from a position, lifted onto the flight
  // level, to a goal, or -1 when there is no route around the layout's
  // obstacles.
  public static int CruiseTicks(SpaceLayout layout, Vec3d from, Vec3d goal, int endSpeed = 0, int ignoreMask = 0)
  {
    // Starting at rest on the level leaves out the time to reach it.
    var builder = new FlightPlanBuilder(new Vec3d(from.X, 5000, from.Z));
    return CruiseTo(builder, layout, goal, endSpeed, ignoreMask, out _) ? builder.Ticks : -1;
  }

  // Ticks to undock a ship clear of the pad, and to dock it again.
  internal static int UndockTicks(StationHub hub) => UndockFromHub(hub).Ticks;

  internal static int DockTicks(StationHub hub) =>
    DockAtHub(new FlightPlanBuilder(hub.Approach), hub).Ticks;

  internal static int UndockTicks(StationCollar collar, HullSize hullSize) =>
    UndockFromCollar(collar, hullSize).Ticks;

  internal static int DockTicks(StationCollar collar, HullSize hullSize) =>
    DockAtCollar(new FlightPlanBuilder(collar.ApproachFor(hullSize)), collar, hullSize).Ticks;
}
