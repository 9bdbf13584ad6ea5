using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;

namespace ManKind.Sim.Space;

/// <summary>One spaceship's route. It is data, not a trajectory: the route is
/// everything either end needs to predict every position and heading, for
/// every tick, until the ship arrives. There is no mutable public state.</summary>
public sealed class FlightPlan
{
    /// <summary>The sentinel for no lane, no waiting position or no target.</summary>
    public const byte None = 255;

    /// <summary>The per-origin target choices, resolved before validation.</summary>
    public const byte AnyCollar = 253, AnyHub = 254;

    /// <summary>One step of the yaw byte: a 256th of a full turn.</summary>
    public const double YawStep = 0.02454369260617026;

    private readonly Leg[] _legs;
    private readonly int[] _offset;
    private readonly Vec3d[] _from;     // each leg's exact start
    private readonly Vec3d[] _delta;    // each leg's exact displacement
    private readonly double[] _alpha;   // Hermite initial slope, in displacement units
    private readonly double[] _beta;    // Hermite final slope
    private readonly double[] _seconds; // the leg's duration
    // Per leg: the heading the turn starts and ends at, and the share of the
    // whole manoeuvre's path the leg covers; _turnA/_turnB narrow the turn to
    // part of that path where they differ.
    private readonly double[] _headA, _headB;
    private readonly double[] _fracA, _fracB;
    private readonly double[] _turnA, _turnB;

    public FlightPlan(int playerId, uint startTick, Vec3d start, ushort startSpeed, byte yaw0,
        PlanEnd end, byte lane, byte slot, byte target, IReadOnlyList<Leg> legs,
        Simulation.HullKind kind = Simulation.HullKind.Plumbline)
    {
        // The parameters are validated before any field is set, so an invalid plan is never
        // half-built.
        string? problem = Problem(start, end, lane, slot, target, legs, kind);
        if (problem != null) throw new ArgumentException(problem, nameof(legs));
        PlayerId = playerId;
        StartTick = startTick;
        Start = start;
        StartSpeed = startSpeed;
        Yaw0 = yaw0;
        End = end;
        Lane = lane;
        Slot = slot;
        Target = target;
        Kind = kind;
        Size = HullCatalog.SizeOf(kind);
        _legs = legs.ToArray();
        int n = _legs.Length;
        _offset = new int[n];
        _from = new Vec3d[n];
        _delta = new Vec3d[n];
        _alpha = new double[n];
        _beta = new double[n];
        _seconds = new double[n];
        // Each leg's Hermite tangents are fixed once at construction, scaled so
        // the curve enters the leg at the speed before it and leaves it at the
        // leg's end speed.
        int offset = 0;
        Vec3d p = start;
        double speed = startSpeed;
        for (int i = 0; i < n; i++)
        {
            Leg l = _legs[i]; _offset[i] = offset; _from[i] = p;
            // A tick is a tenth of a second, so a 50-tick leg lasts 5 s.
            _delta[i] = l.End - p; _seconds[i] = l.Ticks * 0.1;
            double distance = _delta[i].Length;
            if (l.Kind != LegKind.Wait && distance > 0 && l.Ticks > 0)
            {
                // Tangents are measured in displacement units per unit u. For example, entering at
                // 20 m/s on a 100 m leg of 5 s gives alpha = 20 × 5 / 100 = 1, the slope of a
                // straight constant-speed run. A Wait, a zero-length leg or a zero-tick leg keeps
                // both tangents at 0.
                _alpha[i] = speed * _seconds[i] / distance;
                _beta[i] = l.EndSpeed * _seconds[i] / distance;
            }
            offset += l.Ticks; p = l.End; speed = l.EndSpeed;
        }
        TotalTicks = offset; Final = p;
        _headA = new double[n]; _headB = new double[n];
        _fracA = new double[n]; _fracB = new double[n];
        _turnA = new double[n]; _turnB = new double[n];
        PlanHeadings();
        (_lockEnter, _lockLeave) = FindLockZoneTicks();
    }

    public int PlayerId { get; }
    public uint StartTick { get; }
    public Vec3d Start { get; }
    public ushort StartSpeed { get; }
    /// <summary>The origin's actual ship direction, not a velocity.</summary>
    public byte Yaw0 { get; }
    public PlanEnd End { get; }
    public byte Lane { get; }
    public byte Slot { get; }
    /// <summary>A body, or <see cref="None"/>.</summary>
    public byte Target { get; }
    public IReadOnlyList<Leg> Legs => _legs;
    public Simulation.HullKind Kind { get; }
    public Simulation.HullSize Size { get; }
    public int TotalTicks { get; }
    /// <summary>
    /// This is uint arithmetic, so an end past the range wraps around.
    /// </summary>
    public uint EndTick => StartTick + (uint)TotalTicks;
    /// <summary>Where the last leg leaves the ship, whatever the end condition then does.</summary>
    public Vec3d Final { get; }

    /// <summary>Leg i's first tick.</summary>
    public uint LegStartTick(int i) => StartTick + (uint)_offset[i];

    /// <summary>One past leg i's last tick: the first tick of the leg after.</summary>
    public uint LegEndTick(int i) => StartTick + (uint)(_offset[i] + _legs[i].Ticks);

    /// <summary>Leg i's start position and the speed entering it.</summary>
    public Vec3d LegStart(int i) => _from[i];
    public int LegStartSpeed(int i) => i == 0 ? StartSpeed : _legs[i - 1].EndSpeed;

    /// <summary>The scale the ship is drawn at at this instant, from the kind of
    /// the leg it is on and its height.</summary>
    public double DrawScaleAt(double tick)
    {
        FlightSample s = At(tick);
        // After the plan ends, s.Leg equals the leg count, so it is clamped to the last leg. A
        // plan with no legs draws as a Wait.
        LegKind kind = _legs.Length == 0 ? LegKind.Wait : _legs[Math.Min(s.Leg, _legs.Length - 1)].Kind;
        return SpaceScale.DrawScale(kind, s.Position.Y);
    }

    /// <summary>The station element this plan leaves from, if any: Collar for a
    /// plan that leaves the berths, Hub for a plan that leaves a bay, None for
    /// any other path.</summary>
    public StationPart Feeder
    {
        get
        {
            foreach (Leg l in _legs)
            {
                if (l.Kind == LegKind.CollarOut) return StationPart.Collar;
                if (l.Kind == LegKind.BayOut) return StationPart.Hub;
            }
            return StationPart.None;
        }
    }

    /// <summary>The stretch of this plan's ticks over which the bay doors must be
    /// open for the ship's pass through the hub's mouth: from where the hull
    /// first reaches the mouth plane, less a margin, to where it has wholly
    /// cleared it, plus a margin. Null for a plan with no bay leg.</summary>
    public (double From, double To)? BayDoorWindow(StationHub hub)
    {
        int first = Array.FindIndex(_legs, l => l.Kind is LegKind.BayIn or LegKind.BayOut);
        if (first < 0) return null;
        LegKind kind = _legs[first].Kind;
        bool inbound = kind == LegKind.BayIn;
        int last = first;
        while (last + 1 < _legs.Length && _legs[last + 1].Kind == kind) last++;
        double from = LegStartTick(first), to = LegEndTick(last);
        // The hull's nearest and farthest extent along the hub's axis, measured
        // from the mouth plane.
        (double Near, double Far) extent(double t)
        {
            double along = (At(t).Position - hub.Mouth).Dot(hub.Axis);
            double heading = HeadingAt(t);
            double sin = DetMath.Sin(heading), cos = DetMath.Cos(heading);
            double s = SpaceScale.DrawnShipScale(Size, DrawScaleAt(t));
            // With heading zero facing -Z, the ship's forward vector in x and z is (-sin, -cos).
            // This is the same convention as HeadingOf.
            double forward = -sin * hub.Axis.X - cos * hub.Axis.Z;
            double right = cos * hub.Axis.X - sin * hub.Axis.Z;
            // The hull's reach is taken as 15.02 ahead and 12.08 behind its origin and 11.19 to
            // each side, all scaled by the drawn ship scale.
            double nose = 15.02 * s * forward;
            double tail = -12.08 * s * forward;
            double swathe = Math.Abs(11.19 * s * right);
            return (along + Math.Min(nose, tail) - swathe, along + Math.Max(nose, tail) + swathe);
        }
        // Inbound, the doors open when the near edge of the hull reaches the mouth plane and close
        // once the far edge passes it. Outbound, the two edges swap roles.
        double open = Cross(t => inbound ? extent(t).Near : extent(t).Far, from, to);
        double close = Cross(t => inbound ? extent(t).Far : extent(t).Near, from, to);
        // The window opens 15 ticks early and closes 10 ticks late, but never opens before the
        // plan starts.
        return (Math.Max(StartTick, open - 15), close + 10);
    }

    /// <summary>The ticks at which the path crosses the 363.75 m sphere about the
    /// berth: entering on the CollarIn approach, leaving on the CollarOut
    /// departure. Null where the plan has no such leg.</summary>
    public (double? LockEnter, double? LockLeave) LockZoneTicks() => (_lockEnter, _lockLeave);

    private readonly double? _lockEnter, _lockLeave;

    private (double? LockEnter, double? LockLeave) FindLockZoneTicks()
    {
        const double near = 363.75;
        double? enter = null, leave = null;
        int i = Array.FindIndex(_legs, l => l.Kind == LegKind.CollarIn);
        if (i >= 0)
        {
            int last = i;
            while (last + 1 < _legs.Length && _legs[last + 1].Kind == LegKind.CollarIn) last++;
            // The approach aims at the end of its last CollarIn leg, so that point is taken as the
            // berth.
            Vec3d berth = _legs[last].End;
            enter = Cross(t => (At(t).Position - berth).Length - near, LegStartTick(i), LegEndTick(last));
        }
        int j = Array.FindIndex(_legs, l => l.Kind == LegKind.CollarOut);
        if (j >= 0)
        {
            int last = j;
            while (last + 1 < _legs.Length && _legs[last + 1].Kind == LegKind.CollarOut) last++;
            // The departure measures from where the first CollarOut leg starts.
            Vec3d berth = _from[j];   // CollarOut starts at the berth it leaves
            leave = Cross(t => (At(t).Position - berth).Length - near, LegStartTick(j), LegEndTick(last));
        }
        return (enter, leave);
    }

    // Bisection for the single sign change of f between a and b.
    private static double Cross(Func<double, double> f, double a, double b)
    {
        double fa = f(a);
        // The loop stops after 60 halvings or once the bracket is narrower than 1e-6 tick. If f
        // has no sign change, it settles on one end of the bracket.
        for (int i = 0; i < 60 && b - a > 1e-6; i++)
        {
            double m = (a + b) / 2, fm = f(m);
            // A value of exactly zero counts as the non-positive side, so the result lands where f
            // first becomes positive.
            if ((fm <= 0) == (fa <= 0)) { a = m; fa = fm; } else b = m;
        }
        return (a + b) / 2;
    }

    /// <summary>Where the ship is and how fast it is moving at the given tick. Exact at
    /// leg boundaries; between them every quantity comes from the same closed form.
    /// Ticks are continuous so a client can interpolate between snapshots. Before
    /// the plan starts, its start; after it ends, the final position at rest.</summary>
    public FlightSample At(double tick)
    {
        double t = tick - StartTick;
        // The negated test also catches NaN, so a NaN tick is treated as the plan's start instead
        // of reaching LegAt.
        if (!(t > 0)) t = 0;
        int leg = LegAt(t);
        if (leg >= _legs.Length)
            return new FlightSample(Final, Vec3d.Zero, _legs.Length, 0);
        Leg l = _legs[leg];
        // u runs over [0, 1) within the leg, because LegAt hands a tick to the next leg once it
        // reaches this leg's end.
        double u = (t - _offset[leg]) / l.Ticks;
        if (l.Kind == LegKind.Wait || _delta[leg] == Vec3d.Zero)
            return new FlightSample(_from[leg], Vec3d.Zero, leg, u);
        // At u = 0 the Hermite slope equals alpha, so the velocity is exactly the speed entering
        // the leg along its displacement.
        if (u <= 0) return new FlightSample(_from[leg], _delta[leg] * (_alpha[leg] / _seconds[leg]), leg, 0);
        double f = Fraction(leg, u);
        return new FlightSample(_from[leg] + _delta[leg] * f,
            _delta[leg] * (Slope(leg, u) / _seconds[leg]), leg, u);
    }

    /// <summary>Where the ship points at a tick, in radians. Before the plan starts,
    /// as at its start; after it ends, the final heading held.</summary>
    public double HeadingAt(double tick)
    {
        if (_legs.Length == 0) return YawOf(Yaw0);
        double t = tick - StartTick;
        if (!(t > 0)) t = 0;
        int leg = LegAt(t);
        // After the plan ends, the last leg's final heading is held.
        if (leg >= _legs.Length) return Wrap(_headB[^1]);
        double u = (t - _offset[leg]) / _legs[leg].Ticks;
        // A leg that does not move has no Hermite fraction, so its turn progresses linearly with
        // time.
        double f = _delta[leg] == Vec3d.Zero ? u : Fraction(leg, u);
        double share = _fracA[leg] + (_fracB[leg] - _fracA[leg]) * f;
        // Where a turn is narrowed, the path share is remapped so the turn runs only between
        // _turnA and _turnB and holds outside them.
        if (_turnB[leg] > _turnA[leg]) share = Math.Clamp((share - _turnA[leg]) / (_turnB[leg] - _turnA[leg]), 0, 1);
        return Wrap(_headA[leg] + (_headB[leg] - _headA[leg]) * share);
    }

    /// <summary>The leg that owns the tick offset `t`, or the leg count once the
    /// plan has ended.</summary>
    private int LegAt(double t)
    {
        for (int i = 0; i < _legs.Length; i++)
            if (t < _offset[i] + _legs[i].Ticks) return i;
        return _legs.Length;
    }

    // The normalised cubic Hermite basis: boundary state carries across legs,
    // so the spliced path has no corners. `_delta[i]` is zero for a Wait, and
    // `At` does not use this fraction there.
    private double Fraction(int i, double u)
    {
        double u2 = u * u, u3 = u2 * u;
        // Fraction(0) = 0 and Fraction(1) = 1 for any alpha and beta, so every leg starts at _from
        // and ends exactly at its End.
        return (u3 - 2 * u2 + u) * _alpha[i] + (-2 * u3 + 3 * u2) + (u3 - u2) * _beta[i];
    }

    // Exact derivative of `Fraction` with respect to u.
    private double Slope(int i, double u)
    {
        double u2 = u * u;
        // Slope(0) = alpha and Slope(1) = beta. The velocity at a boundary therefore matches the
        // speed the neighbouring leg hands over.
        return (3 * u2 - 4 * u + 1) * _alpha[i] + (-6 * u2 + 6 * u) + (3 * u2 - 2 * u) * _beta[i];
    }

    // ── headings ─────────────────────────────────────────────────────────────

    /// <summary>Plans each leg's heading. A ship faces where it is going; a
    /// collar departure turns towards its exit over the stretch between 363.75 m
    /// and 727.5 m of its path, a climb turns towards the cruise that follows,
    /// and a descent or dip faces the leg it leads into.</summary>
    private void PlanHeadings()
    {
        // The starting heading comes from the yaw byte, so it is already quantised to 1/256 of a
        // turn.
        double current = YawOf(Yaw0);
        int n = _legs.Length;
        for (int i = 0; i < n; i++)
        {
            LegKind kind = _legs[i].Kind;
            double heading = current;
            switch (kind)
            {
                case LegKind.Cruise:
                case LegKind.Brake:
                case LegKind.Glide:
                case LegKind.BayIn:
                case LegKind.BayOut:
                case LegKind.GateIn:
                case LegKind.GateOut:
                case LegKind.CollarIn:
                    heading = HorizontalHeading(i) ?? current;
                    break;
                case LegKind.CollarOut:
                {
                    int last = i;
                    while (last + 1 < n && _legs[last + 1].Kind == kind) last++;
                    double path = 0;
                    for (int k = i; k <= last; k++) path += _delta[k].Length;
                    Vec3d exit = _legs[last].End - _from[i];
                    // Wrapping the difference makes the departure turn take the shorter way round.
                    // An exit straight up or down needs no turn.
                    double due = !(exit.X == 0 && exit.Z == 0) ? Wrap(HeadingOf(exit.X, exit.Z) - current) : 0;
                    // The turn runs between the shares at 363.75 m and 727.5 m of the path. For a
                    // 1000 m path that is 0.36375 to 0.7275. For a path of 363.75 m or less both
                    // shares are 1, so turning is false and the exit heading applies from the
                    // start.
                    double at = path > 0 ? Math.Min(1, 363.75 / path) : 0, done = path > 0 ? Math.Min(1, 727.5 / path) : 0;
                    bool turning = done > at;
                    double started = 0;
                    for (int k = i; k <= last; k++)
                    {
                        double advance = _delta[k].Length;
                        _headA[k] = turning ? current : current + due; _headB[k] = current + due;
                        // Each leg's shares add up along the path, so the run turns continuously
                        // across its leg boundaries. A run that does not move uses 0 and 1 for
                        // each leg.
                        _fracA[k] = path > 0 ? started / path : 0; started += advance; _fracB[k] = path > 0 ? started / path : 1;
                        _turnA[k] = turning ? at : 0; _turnB[k] = turning ? done : 0;
                    }
                    current = Wrap(current + due);
                    // This skips the rest of the run, whose legs are already filled in, and the
                    // continue skips the single-leg assignment below.
                    i = last;
                    continue;
                }
                case LegKind.Descend:
                    heading = NextEntryHeading(i + 1) ?? current;
                    break;
                case LegKind.Dip:
                    heading = NextHeading(i + 1, LegKind.Glide) ?? current;
                    break;
                case LegKind.Climb:
                case LegKind.Ascend: // a climb turns towards the cruise it leads into
                {
                    int last = i;
                    while (last + 1 < n && _legs[last + 1].Kind == kind) last++;
                    double due = NextHeading(last + 1, LegKind.Cruise) is { } cruise ? Wrap(cruise - current) : 0;
                    double path = 0;
                    for (int k = i; k <= last; k++) path += _delta[k].Length;
                    double consumed = 0;
                    for (int k = i; k <= last; k++)
                    {
                        double here = _delta[k].Length;
                        _headA[k] = current; _headB[k] = current + due;
                        // When the run has no length, the turn is split evenly by leg count
                        // instead of by distance.
                        _fracA[k] = path > 0 ? consumed / path : (double)(k - i) / (last - i + 1);
                        consumed += here;
                        _fracB[k] = path > 0 ? consumed / path : (double)(k - i + 1) / (last - i + 1);
                    }
                    current = Wrap(current + due);
                    i = last;
                    continue;
                }
            }
            // A single leg faces one fixed heading, and that heading becomes the starting point
            // for the next leg.
            _headA[i] = _headB[i] = heading; current = heading;
        }
    }

    // The heading of a leg's horizontal displacement, or null for a vertical or
    // stationary leg.
    private double? HorizontalHeading(int i)
    {
        Vec3d d = _delta[i];
        if (d.X == 0 && d.Z == 0) return null;
        return HeadingOf(d.X, d.Z);
    }

    // The heading of the first station entry at or after `from`.
    private double? NextEntryHeading(int from)
    {
        for (int i = from; i < _legs.Length; i++)
            if (_legs[i].Kind is LegKind.BayIn or LegKind.CollarIn) return HorizontalHeading(i);
        return null;
    }

    // The heading of the first leg of the given kind at or after `from`.
    private double? NextHeading(int from, LegKind kind)
    {
        for (int i = from; i < _legs.Length; i++)
            if (_legs[i].Kind == kind) return HorizontalHeading(i);
        return null;
    }

    // ── validation ───────────────────────────────────────────────────────────

    /// <summary>Rounds a coordinate to single precision, the resolution positions
    /// travel at.</summary>
    public static double Quantise(double v) => (float)v;
    public static Vec3d Quantise(Vec3d v) => new Vec3d(Quantise(v.X), Quantise(v.Y), Quantise(v.Z));

    public static bool IsQuantised(Vec3d v) =>
        double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z)
        && Quantise(v.X) == v.X && Quantise(v.Y) == v.Y && Quantise(v.Z) == v.Z;

    /// <summary>Why these plan parameters are not a valid plan, or null if they are.</summary>
    public static string? Problem(Vec3d start, PlanEnd end, byte lane, byte slot, byte target,
        IReadOnlyList<Leg> legs, Simulation.HullKind kind = Simulation.HullKind.Plumbline)
    {
        if (legs == null) return "no legs list";
        if (!HullCatalog.IsValid(kind)) return $"hull kind {(byte)kind}: kinds are 0-{HullCatalog.All.Length - 1}";
        // The limits are at most 16 legs, plan ends 0 to 2 and leg kinds 0 to 14.
        if (legs.Count > 16) return $"{legs.Count} legs, more than 16";
        if (!IsQuantised(start)) return $"start {start} is not a finite float";
        if ((byte)end > 2) return $"unknown plan end {(byte)end}";
        LaneRef laneRef = SpaceLayout.LaneOf(lane);
        if (lane != None && laneRef.Kind == LaneKind.None) return $"lane {lane}: a station has 9";
        if (laneRef.Kind == LaneKind.Overflow && (slot != None || end != PlanEnd.Holding))
            return $"overflow family {lane} on a plan that does not wait holding with no position";
        if (slot != None && laneRef.Kind != LaneKind.In) return $"waiting position {slot} without an in-lane (lane {lane})";
        if (slot != None && slot >= SpaceLayout.PositionsOf(lane))
            return $"waiting position {slot}: in-lane {lane} has {SpaceLayout.PositionsOf(lane)}";
        Vec3d p = start;
        for (int i = 0; i < legs.Count; i++)
        {
            Leg l = legs[i];
            if ((byte)l.Kind > 14) return $"leg {i}: unknown kind {(byte)l.Kind}";
            if (!IsQuantised(l.End)) return $"leg {i}: end {l.End} is not a finite float";
            if (l.Kind == LegKind.Wait)
            {
                // Exact equality works here because every End and the start are already
                // single-precision values.
                if (l.End != p) return $"leg {i}: a Wait that moves";
                if (l.EndSpeed != 0) return $"leg {i}: a Wait with a speed";
            }
            else if (l.Ticks == 0) return $"leg {i}: a {l.Kind} of no ticks";
            p = l.End;
        }
        return null;
    }

    /// <summary>As the layout-free overload, and also checks the plan against the
    /// system it flies in.</summary>
    public static string? Problem(Vec3d start, PlanEnd end, byte lane, byte slot, byte target,
        IReadOnlyList<Leg> legs, SpaceLayout layout, Simulation.HullKind kind = Simulation.HullKind.Plumbline)
    {
        string? problem = Problem(start, end, lane, slot, target, legs, kind);
        if (problem != null) return problem;
        // The layout checks run only after the layout-free checks pass, so lane, slot and the legs
        // are already known to be well formed.
        if (target != None && target >= layout.Bodies.Count)
            return $"target {target}: {layout.System.Id} has {layout.Bodies.Count} bodies";
        if (!layout.HasStation && (end == PlanEnd.Docked || lane != None || slot != None
            || legs.Any(l => l.Kind is LegKind.CollarIn or LegKind.CollarOut or LegKind.BayIn or LegKind.BayOut
                or LegKind.Dip or LegKind.Glide)))
            return "station plan in a system without a station";
        if (target != None && layout.Bodies[target].Body.Kind == BodyKind.NavigationAnchor)
            return "retired navigation slot is not a destination";
        if (SpaceLayout.LaneOf(lane).Kind == LaneKind.Overflow && target != layout.Station?.Index)
            return $"overflow family {lane} on a plan not bound for the station";
        return null;
    }

    // ── yaw ──────────────────────────────────────────────────────────────────

    /// <summary>The heading of a horizontal displacement: zero faces -Z.</summary>
    public static double HeadingOf(double dx, double dz) => DetMath.Atan2(-dx, -dz);

    /// <summary>The heading a yaw byte encodes.</summary>
    public static double YawOf(byte yaw0) => Wrap(yaw0 * YawStep);

    /// <summary>The yaw byte nearest a heading; zero for a non-finite heading.</summary>
    public static byte YawByte(double heading)
    {
        if (!double.IsFinite(heading)) return 0;
        // Rounding is half-to-even and % keeps the sign. A heading of -YawStep gives -1, which
        // becomes 255.
        double step = Math.Round(heading / YawStep, MidpointRounding.ToEven) % 256;
        if (step < 0) step += 256;
        return (byte)((int)step & 255);
    }

    /// <summary>An angle brought into (-π, π]; zero for a non-finite angle.</summary>
    public static double Wrap(double a)
    {
        if (!double.IsFinite(a)) return 0;
        // This brings a into [-π, π). The next line catches a result that rounding leaves at -π,
        // so the result lies in (-π, π].
        if (a > Math.PI || a <= -Math.PI) a -= 2 * Math.PI * Math.Floor((a + Math.PI) / (2 * Math.PI));
        if (a <= -Math.PI) a += 2 * Math.PI;
        return a;
    }
}
