using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;

namespace ManKind.Sim.Space;

// Composes a flight out of legs at each kind's speed limits, and then decides
// whether the composition is admissible at the tick boundaries.
public sealed class FlightPlanBuilder
{
  private const double Dt = 0.1;
  public const double SamePoint = 0.05;
  private const double SpeedSlack = 0.5;

  /// <summary>
  /// Never fewer than one tick, so every leg takes time.
  /// </summary>
  private static int CeilTicks(double seconds) =>
    Math.Max(1, (int)Math.Ceiling(seconds / Dt - 1e-3));

  private readonly List<Leg> _legs = new();

  public FlightPlanBuilder(Vec3d start, double startSpeed = 0, double heading = 0,
    Vec3d direction = default)
  {
    Start = FlightPlan.Quantise(start);
    // A non-finite start speed counts as at rest, and the rest is rounded into the ushort range.
    StartSpeed = (ushort)Math.Clamp(Math.Round(double.IsFinite(startSpeed) ? startSpeed : 0), 0, 65535);
    Yaw0 = FlightPlan.YawByte(heading);
    Position = Start;
    Speed = StartSpeed;
    var dl = direction.Length;
    // A zero or non-finite direction leaves the ship without a heading, which Brake rejects.
    Direction = dl > 0 && double.IsFinite(dl) ? direction / dl : Vec3d.Zero;
  }

  public Vec3d Start { get; }
  public ushort StartSpeed { get; }
  public byte Yaw0 { get; }
  public Vec3d Position { get; private set; }
  public int Speed { get; private set; }
  public Vec3d Direction { get; private set; }
  public int Ticks { get; private set; }
  public IReadOnlyList<Leg> Legs => _legs;
  /// <summary>
  /// More than 16 legs cannot be built; TryBuild returns null then.
  /// </summary>
  public bool Overflow => _legs.Count > 16;

  public FlightPlanBuilder Wait(int ticks)
  {
    if (ticks <= 0) return this;
    // Only a stationary ship can wait, since a wait leg keeps its position.
    if (Speed != 0) throw new InvalidOperationException($"a Wait at {Speed} m/s");
    // Waits longer than 65535 ticks are split into several legs, as a leg's ticks fit a ushort.
    for (; ticks > 0; ticks -= Math.Min(ticks, 65535))
      Add(new Leg(LegKind.Wait, Position, (ushort)Math.Min(ticks, 65535), 0));
    return this;
  }

  public FlightPlanBuilder Move(LegKind kind, Vec3d end, int endSpeed = 0)
  {
    if (!TryMove(kind, end, endSpeed))
      throw new InvalidOperationException($"no {kind} from {Position} at {Speed} m/s to {end} at {endSpeed} m/s");
    return this;
  }

  public bool TryMove(LegKind kind, Vec3d end, int endSpeed = 0) =>
    TryPath(kind, new[] { end }, endSpeed);

  // Planet transitions are timed legs from rest: a landing gets 280 ticks, an
  // ascent 60, and the column must fit the transition limits in that budget.
  internal FlightPlanBuilder PlanetTransition(LegKind kind, Vec3d end)
  {
    if ((kind != LegKind.Land && kind != LegKind.Ascend) || Speed != 0)
      throw new InvalidOperationException($"no timed planet {kind} from {Position} at {Speed} m/s");
    var e = FlightPlan.Quantise(end);
    var d = (e - Position).Length;
    if (!FlightPlan.IsQuantised(e) || !double.IsFinite(d))
      throw new InvalidOperationException($"non-finite planet {kind} target");
    // A target within SamePoint adds no leg.
    if (d < SamePoint) return this;
    var budget = kind == LegKind.Land ? 280 : 60;
    var t = budget * Dt;
    if (1.5 * d / t > FlightRules.SpeedLimit(kind) || 6 * d / (t * t) > FlightRules.Acceleration(kind))
      throw new InvalidOperationException($"planet {kind} column {d} exceeds transition limits");
    Add(new Leg(kind, e, (ushort)budget, 0));
    return this;
  }

  public bool TryPath(LegKind kind, IReadOnlyList<Vec3d> via, int endSpeed = 0)
  {
    var limit = FlightRules.SpeedLimit(kind);
    var accel = FlightRules.Acceleration(kind);
    if (!(limit > 0) || endSpeed < 0) return false;
    var points = new List<Vec3d> { Position };
    for (var i = 0; i < via.Count; ++i)
    {
      var p = FlightPlan.Quantise(via[i]);
      if (!FlightPlan.IsQuantised(p)) return false;
      if ((p - points[^1]).Length >= SamePoint) points.Add(p);
      // An end that falls on the last kept point replaces it rather than
      // adding a crawl across a fraction of a metre.
      else if (i == via.Count - 1 && points.Count > 1) points[^1] = p;
    }
    var n = points.Count - 1;
    // Without any distance to cover the path succeeds only for a ship already at rest, since no
    // leg could bring its speed down.
    if (n == 0) return Speed == 0;
    var lengths = new double[n];
    for (var i = 0; i < n; ++i) lengths[i] = (points[i + 1] - points[i]).Length;
    var cap = new double[n + 1];
    cap[0] = Speed;
    // A start faster than the first segment allows cannot be planned.
    if (Speed > Cap(lengths[0])) return false;
    for (var i = 1; i <= n; ++i)
      cap[i] = Math.Floor(Math.Min(limit, Math.Min(
        Cap(lengths[i - 1]),
        i == n ? endSpeed : Cap(lengths[i]))));
    // The profile is limited forwards by the acceleration from the previous
    // point and backwards by the braking to the next one.
    for (var i = 1; i <= n; ++i)
      cap[i] = Math.Min(cap[i],
        Math.Floor(Math.Sqrt(cap[i - 1] * cap[i - 1] + 2 * accel * lengths[i - 1])));
    for (var i = n - 1; i >= 0; --i)
    {
      var c = Math.Floor(Math.Sqrt(cap[i + 1] * cap[i + 1] + 2 * accel * lengths[i]));
      // The start speed is fixed, so a start that cannot brake in time fails rather than being
      // lowered.
      if (i == 0 && cap[0] > c) return false;
      cap[i] = Math.Min(cap[i], c);
    }
    // Legs are collected apart and added only when every segment succeeds, so a failed path leaves
    // the builder unchanged.
    var one = new List<Leg>();
    for (var i = 0; i < n; ++i)
      if (!Segment(kind, points[i], points[i + 1], (int)cap[i], (int)cap[i + 1], limit, accel, one)) return false;
    foreach (var l in one) Add(l);
    return true;
  }

  public FlightPlanBuilder Uniform(LegKind kind, Vec3d end, int endSpeed)
  {
    var to = FlightPlan.Quantise(end);
    var d = (to - Position).Length;
    if (!(d > 0) || Speed + endSpeed <= 0)
      throw new InvalidOperationException($"no uniform {kind} from {Position} at {Speed} m/s to {to}");
    // A uniform change of speed covers the distance at the mean of the two speeds.
    var ticks = CeilTicks(2 * d / (Speed + endSpeed));
    Add(new Leg(kind, to, Clamp(ticks), (ushort)endSpeed));
    return this;
  }

  // Spends the standing speed along the heading to a complete stop, shortened
  // so that the stop stays within maxDistance.
  public FlightPlanBuilder Brake(double acceleration, double maxDistance = double.PositiveInfinity)
  {
    if (Speed == 0) return this;
    if (Direction == Vec3d.Zero || !(acceleration > 0))
      throw new InvalidOperationException("a Brake with no direction");
    var time = CeilTicks(Speed / acceleration);
    var distance = Speed * time * Dt / 2;
    if (distance > maxDistance)
    {
      // The stop is shortened to the ticks whose triangle of speed fits maxDistance, still at
      // least one tick, so it may overrun it.
      time = Math.Max(1, (int)Math.Floor(2 * Math.Max(0, maxDistance) / (Speed * Dt)));
      distance = Speed * time * Dt / 2;
    }
    Add(new Leg(LegKind.Brake, FlightPlan.Quantise(Position + Direction * distance), Clamp(time), 0));
    return this;
  }

  public FlightPlan Build(int playerId, uint startTick, PlanEnd end,
    byte lane = byte.MaxValue, byte slot = byte.MaxValue, byte target = byte.MaxValue,
    HullKind kind = HullKind.Plumbline) =>
    new(playerId, startTick, Start, StartSpeed, Yaw0, end, lane, slot, target, _legs, kind);

  public FlightPlan? TryBuild(int playerId, uint startTick, PlanEnd end,
    byte lane = byte.MaxValue, byte slot = byte.MaxValue, byte target = byte.MaxValue,
    HullKind kind = HullKind.Plumbline) =>
    Overflow ? null : Build(playerId, startTick, end, lane, slot, target, kind);

  private void Add(Leg leg)
  {
    var delta = leg.End - Position;
    var dl = delta.Length;
    // A leg ending where it started keeps the previous direction.
    if (dl > 0) Direction = delta / dl;
    _legs.Add(leg);
    Position = leg.End;
    Speed = leg.EndSpeed;
    Ticks += leg.Ticks;
  }

  // A leg's tick count is stored as a ushort.
  private static ushort Clamp(int ticks) => (ushort)Math.Clamp(ticks, 1, 65535);

  // The speed a segment of the given length may be entered or left at.
  private static double Cap(double length) => length / 0.25;

  // One straight segment from vs to ve: searches tick counts upwards from the
  // fastest trapezoid for a single leg, a stretched hold or a ramp profile
  // that the limits admit.
  private static bool Segment(LegKind kind, Vec3d from, Vec3d to, int vs, int ve, double vmax, double a, List<Leg> legs)
  {
    var delta = to - from;
    var length = delta.Length;
    if (!(length > 0)) return vs == 0 && ve == 0;
    var dir = delta / length;
    // The peak is where the ramps from vs up and down to ve meet within the length, e.g. a = 10,
    // length 20, vs = ve = 0 gives sqrt(200) ≈ 14.1, capped at vmax.
    var peak = Math.Min(vmax, Math.Sqrt((2 * a * length + (double)vs * vs + (double)ve * ve) / 2));
    // Never below either end speed, so the ramp times below never come out negative.
    peak = Math.Max(peak, Math.Max(vs, ve));
    var accelTime = (peak - vs) / a;
    var decelTime = (peak - ve) / a;
    var cruiseTime = Math.Max(0, (length - (peak * peak - (double)vs * vs) / (2 * a) - (peak * peak - (double)ve * ve) / (2 * a)) / peak);
    // The 1e-3 shaved off the quotient keeps a time that lands on a tick boundary, such as 0.3 s,
    // from rounding up to an extra tick through floating-point error.
    var minTicks = Math.Max(1, (int)Math.Ceiling((accelTime + cruiseTime + decelTime) / Dt - 1e-3));
    var accelTicks = (int)Math.Ceiling(accelTime / Dt - 1e-3);
    var decelTicks = (int)Math.Ceiling(decelTime / Dt - 1e-3);
    var single = -1;
    if (vs + ve > 0)
    {
      var t = 2 * length / (vs + ve);
      // The tiny factor over a lets a change of speed that sits exactly at the acceleration limit
      // pass despite rounding.
      if (Math.Abs(ve - vs) / t <= a * 1.000000001) single = CeilTicks(t);
    }
    var fromRest = -1;
    if (vs == 0 && ve == 0)
      fromRest = Math.Max(CeilTicks(1.5 * length / vmax), CeilTicks(Math.Sqrt(6 * length / a)));
    // The search tries at most 400 tick counts above the fastest profile and never past the ushort
    // range of a leg.
    for (var n = minTicks; n < minTicks + 400 && n <= 65535; ++n)
    {
      if ((single == n || fromRest == n) &&
        Commit(legs, from, vs, vmax, new Leg(kind, FlightPlan.Quantise(to), (ushort)n, (ushort)ve))) return true;
      if (TryStretched(kind, from, dir, to, length, vs, ve, vmax, a, n, legs)) return true;
      if (TryRamps(kind, from, dir, to, length, vs, ve, vmax, a, n, accelTicks, decelTicks, legs)) return true;
    }
    // The single-leg and from-rest counts may lie outside the searched window, so they get one
    // more try on their own.
    foreach (var n in new[] { single, fromRest })
      if (n > 0 && n <= 65535 &&
        Commit(legs, from, vs, vmax, new Leg(kind, FlightPlan.Quantise(to), (ushort)n, (ushort)ve))) return true;
    return false;
  }

  // Ramp up, hold and ramp down in n ticks, with the ramp lengths searched
  // around the ideal ones; a profile without a hold is preferred, then the
  // shortest ramps.
  private static bool TryRamps(LegKind kind, Vec3d from, Vec3d dir, Vec3d to, double l, int vs, int ve,
    double vmax, double a, int n, int taI, int tdI, List<Leg> legs)
  {
    int bestUp = -1, bestDown = -1;
    var bestSpeed = 0.0;
    for (var up = Math.Max(1, taI - 1); up <= taI + 2; ++up)
      for (var down = Math.Max(1, tdI - 1); down <= tdI + 2; ++down)
      {
        if (up + down > n) continue;
        // The hold speed comes from the length: the ramps cover their mean speed times their
        // ticks, the hold the rest, e.g. l = 10, vs = ve = 0, up = down = 2, n = 10 gives 10 / (10
        // - 2) = 12.5 m/s.
        var speed = (l / Dt - ((double)vs * up + (double)ve * down) / 2) / (n - (up + down) / 2.0);
        // SpeedSlack lets a hold speed up to half a metre per second over the limit through, since
        // the held speed is rounded to whole m/s.
        if (!(speed >= 0) || speed > vmax + SpeedSlack) continue;
        if (Math.Abs(speed - vs) > a * up * Dt + SpeedSlack || Math.Abs(speed - ve) > a * down * Dt + SpeedSlack) continue;
        var full = up + down == n;
        var bestFull = bestUp + bestDown == n;
        if (bestUp < 0 || (full && !bestFull) ||
          (full == bestFull && (up + down < bestUp + bestDown || (up + down == bestUp + bestDown && up < bestUp))))
        {
          bestUp = up;
          bestDown = down;
          bestSpeed = speed;
        }
      }
    if (bestUp < 0) return false;
    var hold = n - bestUp - bestDown;
    // The held speed is rounded to the even whole m/s and never set above the floor of the limit.
    var held = (ushort)Math.Min(Math.Round(bestSpeed, MidpointRounding.ToEven), Math.Floor(vmax));
    var upEnd = (vs + bestSpeed) * bestUp * Dt / 2;
    var holdEnd = upEnd + bestSpeed * hold * Dt;
    var rampUp = new Leg(kind, FlightPlan.Quantise(from + dir * upEnd), (ushort)bestUp, held);
    var rampDown = new Leg(kind, FlightPlan.Quantise(to), (ushort)bestDown, (ushort)ve);
    return hold > 0
      ? Commit(legs, from, vs, vmax, rampUp, new Leg(kind, FlightPlan.Quantise(from + dir * holdEnd), (ushort)hold, held), rampDown)
      : Commit(legs, from, vs, vmax, rampUp, rampDown);
  }

  // Holds the start speed and then brakes to the end speed, or accelerates to
  // the end speed and then holds it, in n ticks.
  private static bool TryStretched(LegKind kind, Vec3d from, Vec3d dir, Vec3d to, double l, int vs, int ve,
    double vmax, double a, int n, List<Leg> legs)
  {
    if (vs > 0 && vs >= ve)
    {
      // The 1e-9 keeps an exact whole number of braking ticks from rounding up.
      var minBrake = ve == vs ? 0 : (int)Math.Ceiling((vs - ve) / (a * Dt) - 1e-9);
      for (var brake = Math.Max(minBrake, ve == vs ? 0 : 1); brake <= minBrake + 2 && brake < n; ++brake)
      {
        var brakeLength = ((double)vs + ve) * brake * Dt / 2;
        var holdLength = l - brakeLength;
        var hold = n - brake;
        // A ratio between 1 and 2 keeps the hold leg's curve monotone with its start and end slope
        // both at vs.
        var ratio = vs * hold * Dt / holdLength;
        if (!(holdLength > 0 && !(ratio < 1)) || ratio > 2) continue;
        var holdLeg = new Leg(kind, FlightPlan.Quantise(brake == 0 ? to : from + dir * holdLength), (ushort)hold, (ushort)vs);
        if (brake == 0
          ? Commit(legs, from, vs, vmax, holdLeg)
          : Commit(legs, from, vs, vmax, holdLeg, new Leg(kind, FlightPlan.Quantise(to), (ushort)brake, (ushort)ve)))
          return true;
      }
    }
    if (ve > 0 && ve > vs)
    {
      var minRamp = (int)Math.Ceiling((ve - vs) / (a * Dt) - 1e-9);
      for (var ramp = Math.Max(minRamp, 1); ramp <= minRamp + 2 && ramp < n; ++ramp)
      {
        var rampLength = ((double)vs + ve) * ramp * Dt / 2;
        var holdLength = l - rampLength;
        var hold = n - ramp;
        var ratio = ve * hold * Dt / holdLength;
        if (!(holdLength > 0 && !(ratio < 1)) || ratio > 2) continue;
        if (Commit(legs, from, vs, vmax,
          new Leg(kind, FlightPlan.Quantise(from + dir * rampLength), (ushort)ramp, (ushort)ve),
          new Leg(kind, FlightPlan.Quantise(to), (ushort)hold, (ushort)ve)))
          return true;
      }
    }
    return false;
  }

  // Accepts the candidate legs when each one's position curve runs forwards
  // and its peak speed stays within the limit.
  private static bool Commit(List<Leg> legs, Vec3d from, int vs, double vmax, params Leg[] candidate)
  {
    var at = from;
    var speed = (double)vs;
    foreach (var leg in candidate)
    {
      var length = (leg.End - at).Length;
      var time = leg.Ticks * Dt;
      if (!(length > 0) || leg.Ticks == 0) return false;
      // Alpha and beta are the end speeds scaled by time over length, so a leg flown at its mean
      // speed throughout has both equal to 1.
      var alpha = speed * time / length;
      var beta = leg.EndSpeed * time / length;
      if (!Monotone(alpha, beta)) return false;
      // The 0.1% factor and SpeedSlack absorb quantisation of the leg ends and whole m/s speeds.
      if (length / time * PeakSlope(alpha, beta) > vmax * 1.001 + SpeedSlack) return false;
      at = leg.End;
      speed = leg.EndSpeed;
    }
    legs.AddRange(candidate);
    return true;
  }

  // Largest slope of the normalised cubic curve with end slopes alpha and beta.
  internal static double PeakSlope(double alpha, double beta)
  {
    // The curve's slope is a quadratic in s with leading coefficient qa and linear coefficient qb;
    // with qa < 0 it has an interior maximum at s = -qb / (2qa).
    var qa = 3 * (alpha + beta) - 6;
    var qb = 6 - 4 * alpha - 2 * beta;
    var peak = Math.Max(alpha, beta);
    if (qa < 0)
    {
      var s = -qb / (2 * qa);
      if (s > 0 && s < 1) peak = Math.Max(peak, alpha - qb * qb / (4 * qa));
    }
    return peak;
  }

  // Whether the normalised cubic curve with end slopes alpha and beta never runs backwards.
  internal static bool Monotone(double alpha, double beta)
  {
    if (!(alpha >= 0 && beta >= 0) || !double.IsFinite(alpha) || !double.IsFinite(beta)) return false;
    var qa = 3 * (alpha + beta) - 6;
    var qb = 6 - 4 * alpha - 2 * beta;
    // With qa ≤ 0 the slope's minimum lies at an end, and both end slopes are already
    // non-negative.
    if (qa <= 0) return true;
    var s = -qb / (2 * qa);
    if (s <= 0 || s >= 1) return true;
    // The small negative tolerance accepts a minimum slope that is zero up to rounding.
    return alpha - qb * qb / (4 * qa) >= -1e-12;
  }
}
