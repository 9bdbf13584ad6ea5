using System;
using System.Collections.Generic;
using Godot;
using ManKind.Net;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;

namespace ManKind.Client;

/// <summary>The traffic cues over the station: a grid on the flight level, a cue ring per approach,
/// a marker per held ship, a guide line from each lined ship down to the flight level, and the
/// station's doors, strips, clamps and beacons. View-only: everything is read from the remote ship
/// table each frame.</summary>
public partial class SpaceCues : Node3D
{
    /// <summary>The .gdshader files ride beside the script as plain assets.</summary>
    private static readonly Shader GridShader = GD.Load<Shader>("res://Assets/Space/flight_grid.gdshader");
    private static readonly Shader RingShader = GD.Load<Shader>("res://Assets/Space/cue_ring.gdshader");

    /// <summary>Ticketed: blue into the station, green climbing out; the held markers stay amber.</summary>
    public static readonly Color DropColour = new(0.75f, 0.9f, 1f, 1f), ClimbColour = new(0.7f, 1f, 0.75f, 1f),
                                 LineColour = new(1f, 0.72f, 0.35f, 1f),
                                 StatusClear = new(0.55f, 1f, 0.6f, 1f), StatusWaiting = new(1f, 0.62f, 0.12f, 1f);

    /// <summary>The hold marker's footprint.</summary>
    public const double LineMarkerRadius = 420;

    /// <summary>The ticks a bay door takes to open or to close.</summary>
    public const double DoorTravelTicks = 10;

    public const float DoorOpenLight = 1.8f, FloorOpenLight = 0.9f;
    /// <summary>Swells per second of the ticketed pulse.</summary>
    public const double PulseRate = 1.1;
    /// <summary>Chaser loops per second along a shaft.</summary>
    public const double ChaseRate = 1.25;
    /// <summary>The chaser's lag per ring up the shaft, in laps.</summary>
    public const double ChaseStep = 0.2;
    /// <summary>The ticks a collar ring stays hot after a lock edge.</summary>
    public const double RingPulseTicks = 12;
    /// <summary>The clamp's ramp time on screen (0.8 s).</summary>
    public const double ClampSeconds = 0.8;
    /// <summary>The lead before the release leg at which the clamp lets go.</summary>
    public const double ClampLeadTicks = 10;
    /// <summary>The alpha factor of a cue that sits in front of a body.</summary>
    public const float OverBodyDim = 0.3f;

    private MeshInstance3D? _grid;
    private MultiMeshInstance3D? _rings;
    private SpaceStrokes? _lines;

    /// <summary>The caller's active camera — a plain slot the driver wires and the tests point at a
    /// camera of their own, so the occlusion below answers to what the player actually looks at.</summary>
    public Camera3D? Camera { get; set; }

    private double _clock;
    private readonly float[] _clampShown = new float[3];
    private bool _clampKnown;
    private readonly LaneState[] _lanes = new LaneState[9];
    private readonly CollarState[] _collars = new CollarState[3];
    // One resolved door window per incoming plan, keyed by the plan object reference, which the
    // remote table keeps stable while the ship stands.
    private readonly Dictionary<FlightPlan, (double In, double Out)?> _doorWindows = new();
    // The live keys of the last pass: a delivered ship's plan drops out of the table, and the memo
    // above sweeps it rather than accreting over a session.
    private readonly HashSet<FlightPlan> _plansSeen = new();
    private readonly List<(int Lane, int Slot, bool Active)> _held = new();
    private readonly float[] _laneOffset = new float[9], _collarOffset = new float[3];

    /// <summary>One dash per repeat — dark, a white band, dark — shared by every strip light.</summary>
    private static readonly GradientTexture1D Dashes = new()
    {
        Width = 64,
        Gradient = new Gradient
        {
            Offsets = [0f, 0.08f, 0.3f, 0.4f, 1f],
            Colors = [new Color(0.15f, 0.15f, 0.15f, 1f), Colors.White, Colors.White,
                      new Color(0.15f, 0.15f, 0.15f, 1f), new Color(0.15f, 0.15f, 0.15f, 1f)]
        }
    };

    public SpaceLayout Layout { get; set; } = null!;
    public StationRig? Station { get; set; }

    /// <summary>What every lane needed drawn on the last pass.</summary>
    public IReadOnlyList<LaneState> Lanes => _lanes;

    /// <summary>What every collar needed drawn on the last pass.</summary>
    public IReadOnlyList<CollarState> Collars => _collars;

    /// <summary>The held ships' queue positions on the last pass.</summary>
    public IReadOnlyList<(int Lane, int Slot, bool Active)> Held => _held;

    /// <summary>Shows or hides the flight grid.</summary>
    public bool GridVisible
    {
        // _grid exists only after _Ready; reading or setting this before then dereferences null.
        get => _grid.Visible;
        set => _grid.Visible = value;
    }

    public override void _Ready()
    {
        // Layout distances are in sim units and the scene uses 1/1000 of them. For example, a half
        // side of 40000 becomes 40.
        float half = (float)(Layout.BoundsHalfSide / 1000.0);

        // The grid reads the layout's own structure: the square's outer reach and the column tops.
        var material = new ShaderMaterial { Shader = GridShader, RenderPriority = 2 };
        material.SetShaderParameter("half_side", half);
        material.SetShaderParameter("cell", 10f);
        material.SetShaderParameter("major_every", 4f);
        material.SetShaderParameter("flight_level", 5f);
        material.SetShaderParameter("fade_floor", 1.5f);
        var tops = new List<Vector2>();
        foreach (var c in Layout.Collars) tops.Add(Flat(c.Approach));
        foreach (var h in Layout.Hubs) tops.Add(Flat(h.Approach));
        foreach (var c in Layout.Climbs) tops.Add(Flat(c.Climb));
        material.SetShaderParameter("column_tops", tops.ToArray());
        material.SetShaderParameter("column_count", tops.Count);

        // The plane is two scene units wider on each side than the layout square, so the grid's
        // edge fade has room.
        float side = 2 * half + 4;
        _grid = new MeshInstance3D
        {
            Name = "FlightGrid",
            Mesh = new PlaneMesh { Size = new Vector2(side, side) },
            Position = new Vector3(0, 5f, 0),
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_grid);

        // A fixed pool of ring instances; Ring() drops any beyond it.
        const int Capacity = 129;
        _rings = new MultiMeshInstance3D
        {
            Name = "Rings",
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                UseCustomData = true,
                Mesh = new PlaneMesh { Size = new Vector2(2.4f, 2.4f) },
                InstanceCount = Capacity,
                VisibleInstanceCount = 0
            },
            MaterialOverride = new ShaderMaterial { Shader = RingShader, RenderPriority = 3 },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_rings);

        _lines = new SpaceStrokes("DropLines", radial: false, additive: false, depthTest: true);
        AddChild(_lines.Node);

        if (Station is not null)
        {
            // One white dash gradient, seven repeats along every strip.
            var lights = new List<StationLight>();
            for (int h = 0; h < Layout.Hubs.Count && h < Station.LightsIn.Length; h++)
            {
                lights.Add(Station.LightsIn[h]);
                lights.Add(Station.LightsOut[h]);
                if (Station.FloorIn[h] is { } fi) lights.Add(fi);
                if (Station.FloorOut[h] is { } fo) lights.Add(fo);
            }
            // The collar strips share the same dashes.
            for (int c = 0; c < Layout.Collars.Count && c < Station.CollarLights.Length; c++)
                if (Station.CollarLights[c] is { } cc) lights.Add(cc);
            foreach (var l in lights)
            {
                l.EmissionTexture = Dashes;
                l.Uv1Scale = new Vector3(7, 1, 1);
            }
        }
    }

    /// <summary>The same x,z plane the grid rides: approaches and climbs.</summary>
    private static Vector2 Flat(Vec3d p) => new((float)(p.X / 1000.0), (float)(p.Z / 1000.0));

    /// <summary>Rebuild the cues from the live remote table at this tick and the frame's delta
    /// (seconds, already pause-gated by the driver): the rings, the guide lines, the lights.
    /// <paramref name="drawn"/> is the ships drawn this frame and <paramref name="myPlayerId"/> the
    /// connected ship's id.</summary>
    public void Update(IReadOnlyDictionary<int, RemoteShip> ships, double tick,
                       IReadOnlyDictionary<int, SpaceShipsView.DrawnShip> drawn, int myPlayerId,
                       double delta)
    {
        _clock += delta;
        ReadLanes(ships, tick, myPlayerId);
        ReadDiscs();
        DrawRings();
        DrawLines(drawn, myPlayerId);
        LightStation(delta);
    }

    /// <summary>The collar a plan serves, or -1 for any other plan: it arrives on a collar lane, or
    /// it climbs out with a collar as its feeder. The one answer to "which collar" for this class,
    /// beside its sibling <see cref="SpaceTraffic.CollarOf"/>.</summary>
    public static int CollarOfPlan(FlightPlan plan)
    {
        var lane = SpaceLayout.LaneOf(plan.Lane);
        if (lane is { Kind: LaneKind.In, Part: StationPart.Collar }) return lane.Index;
        if (lane is { Kind: LaneKind.Out } && plan.Feeder == StationPart.Collar) return lane.Index;
        return -1;
    }

    /// <summary>One pass over the table: what every lane this tick needs drawn, once.</summary>
    private void ReadLanes(IReadOnlyDictionary<int, RemoteShip> ships, double tick, int myPlayerId)
    {
        // Everything is rebuilt from scratch each pass. A lane with no ships reads as all zeros
        // and false.
        Array.Clear(_lanes);
        Array.Clear(_collars);
        _held.Clear();
        _plansSeen.Clear();
        // Without a station there are no lanes to draw, and the whole door memo is dropped.
        if (!Layout.HasStation)
        {
            _doorWindows.Clear();
            return;
        }
        // Plan states are asked at the whole server tick, while positions and legs below are
        // sampled at the fractional tick.
        long server = (long)Math.Floor(tick);
        foreach (var ship in ships.Values)
        {
            var plan = ship.Plan;
            var lane = SpaceLayout.LaneOf(plan.Lane);
            if (lane.Kind is not (LaneKind.In or LaneKind.Out)) continue;
            _plansSeen.Add(plan);
            int slot = plan.Lane;
            int index = lane.Index;
            bool into = lane.Kind == LaneKind.In;
            var state = SpaceTraffic.StateOf(plan, server);
            var sample = plan.At(tick);
            // The sample's leg index can run past the last leg once the plan is finished; the leg
            // kind is then null.
            LegKind? legKind = sample.Leg < plan.Legs.Count ? plan.Legs[sample.Leg].Kind : null;
            ref var s = ref _lanes[slot];
            if (into)
            {
                // Ticketed while a ship bound for its destination waits or holds.
                if (plan.End == PlanEnd.Docked && state is ShipState.Queued or ShipState.Holding)
                    s.Ticketed = true;
                if (state == ShipState.Queued) s.Waiting++;
                if (legKind is LegKind.Descend && plan.End == PlanEnd.Docked)
                    s.ShipY = sample.Position.Y;
                if (legKind is LegKind.BayIn) s.InBay = true;
                // A held marker needs a real queue slot: 255 and slot 0 are skipped, and so is any
                // slot at or past the lane's position count. A queued ship only counts while
                // waiting or between legs.
                if (plan.Slot != 255 && plan.Slot > 0 && plan.Slot < SpaceLayout.PositionsOf(slot)
                    && (state is ShipState.Docking or ShipState.Queued
                        && (state is not ShipState.Queued || legKind is null or LegKind.Wait)))
                    _held.Add((slot, plan.Slot, state == ShipState.Queued));
            }
            else
            {
                if (state is ShipState.WaitingToUndock or ShipState.Undocking)
                    s.Ticketed = true;
                if (state == ShipState.WaitingToUndock)
                {
                    s.Waiting++;
                    if (plan.Feeder == StationPart.Hub) s.WaitingInHub++;
                }
                if (legKind is LegKind.Climb && state == ShipState.Undocking) s.ShipY = sample.Position.Y;
                if (legKind is LegKind.BayOut) s.InBay = true;
            }
            if (lane.Part == StationPart.Hub
                || (lane.Kind == LaneKind.Out && plan.Feeder == StationPart.Hub))
            {
                // The memo also stores a null window, so a plan whose door never opens is not
                // resolved again on later frames.
                if (!_doorWindows.TryGetValue(plan, out var window))
                    _doorWindows[plan] = window = plan.BayDoorWindow(Layout.Hubs[index]);
                // A lane's door shows the widest open of its ships' windows.
                if (window is { } d) s.Door = Math.Max(s.Door, DoorOpen(d, tick));
            }
            int c = CollarOfPlan(plan);
            if (c >= 0)
            {
                ref var col = ref _collars[c];
                if (legKind is LegKind.CollarIn or LegKind.CollarOut) col.Sliding = true;
                var (enter, leave) = plan.LockZoneTicks();
                col.Pulse = Math.Max(col.Pulse, Math.Max(RingPulse(enter, tick), RingPulse(leave, tick)));
                // Only the player's own ship drives the clamp: held shut until its release leg is
                // within the lead.
                if (ship.Plan.PlayerId == myPlayerId && SpaceTraffic.CollarOf(plan, server) == c)
                {
                    // With no release leg, release stays at double.MaxValue, release - tick never
                    // falls within the lead, and the clamp stays held shut.
                    double release = double.MaxValue;
                    for (int i = 0; i < plan.Legs.Count; i++)
                        if (plan.Legs[i].Kind == LegKind.CollarOut)
                        {
                            release = plan.LegStartTick(i);
                            break;
                        }
                    // For example, a release leg starting at tick 500 seen at tick 492 leaves 8 ≤
                    // 10, so the clamp lets go. A docked ship always keeps it held at 1.
                    col.Clamp = state != ShipState.Docked && release - tick <= ClampLeadTicks ? 0 : 1;
                }
            }
        }
        // Drop the windows of plans no longer in the table; the guard keeps the sweep rare.
        if (_doorWindows.Count > 2 * _plansSeen.Count + 16)
            foreach (var plan in new List<FlightPlan>(_doorWindows.Keys))
                if (!_plansSeen.Contains(plan)) _doorWindows.Remove(plan);
    }

    /// <summary>Full at the edge tick, fading out over <see cref="RingPulseTicks"/>; null (no edge)
    /// gives nothing.</summary>
    public static float RingPulse(double? edge, double tick) =>
        edge is { } e && tick >= e && tick - e < RingPulseTicks ? (float)(1 - (tick - e) / RingPulseTicks) : 0;

    /// <summary>Opens over <see cref="DoorTravelTicks"/> from the window's start and closes over the
    /// same from its end.</summary>
    public static float DoorOpen((double In, double Out) window, double tick) =>
        (float)Math.Min(Smooth((tick - window.In) / DoorTravelTicks),
                        1 - Smooth((tick - window.Out) / DoorTravelTicks));

    /// <summary>
    /// Smoothstep on a clamped input: 0.25 gives 0.15625 and 0.5 gives 0.5. The ends are flat, so
    /// the door and the clamp ease in and out.
    /// </summary>
    private static double Smooth(double x)
    {
        x = Math.Clamp(x, 0, 1);
        return x * x * (3 - 2 * x);
    }

    /// <summary>
    /// Swings between 0 and 1 with a period of 1/1.1 s, about 0.91 s, driven by the pause-gated
    /// clock.
    /// </summary>
    private double Pulse => 0.5 + 0.5 * Math.Sin(_clock * PulseRate * 2 * Math.PI);

    /// <summary>The screen discs of the bodies a cue can sit in front of — hull shells, the company
    /// sphere and the washpaper — each with its depth from the camera.</summary>
    private readonly List<(Vector2 Centre, float R, float Depth)> _discs = new();
    private void ReadDiscs()
    {
        _discs.Clear();
        if (Camera is null || !Camera.IsInsideTree()) return;
        var eye = Camera.GlobalPosition;
        var forward = -Camera.GlobalBasis.Z;
        // The focal length in pixels, from half the viewport height and half the vertical field of
        // view. It turns a world size at some depth into a screen radius.
        float focal = GetViewport().GetVisibleRect().Size.Y / 2f / Mathf.Tan(Mathf.DegToRad(Camera.Fov / 2f));
        foreach (var b in Layout.Bodies)
        {
            if (b.Body.Kind is not (BodyKind.HullShell or BodyKind.CompanySphere or BodyKind.Washpaper))
                continue;
            var centre = Conv.ToGd(b.Centre) / 1000;
            float radius = (float)(b.AllowanceRadius / 1000);
            float gap = (centre - eye).Length();
            float depth = (centre - eye).Dot(forward);
            // Skips a body whose centre is not ahead of the camera by more than its radius, and a
            // body the eye is inside. Either way the silhouette is not a proper disc, and the
            // square root below would fail.
            if (depth <= radius || gap <= radius) continue;
            // The screen radius comes from the sphere's tangent cone: focal × r / √(gap² − r²),
            // which is wider than focal × r / depth when the body is off-axis.
            _discs.Add((Camera.UnprojectPosition(centre), focal * radius / Mathf.Sqrt(gap * gap - radius * radius), depth));
        }
    }

    /// <summary>True where a cue's screen footprint overlaps the disc of a body behind it.</summary>
    private bool OverBody(Vec3d centre, double radius)
    {
        if (_discs.Count == 0) return false;
        var c = Conv.ToGd(centre) / 1000;
        // Projection of a point behind the camera gives a meaningless screen spot, so such a cue
        // is never dimmed.
        if (Camera!.IsPositionBehind(c)) return false;
        var delta = c - Camera.GlobalPosition;
        float depth = delta.Dot(-Camera.GlobalBasis.Z);
        float focal = GetViewport().GetVisibleRect().Size.Y / 2f / Mathf.Tan(Mathf.DegToRad(Camera.Fov / 2f));
        var hand = Camera.UnprojectPosition(c);
        // This is an approximate pixel radius for the cue. The floor on depth keeps it finite for
        // a cue at the camera plane.
        float px = (float)(radius / 1000) * focal / Mathf.Max(depth, 0.001f);
        foreach (var (centre0, radius0, depth0) in _discs)
            if (depth0 > depth && hand.DistanceTo(centre0) < radius0 + px) return true;
        return false;
    }

    /// <summary>The world position of a lane's queue slot.</summary>
    private Vec3d QueueAt(int lane, int slot)
    {
        var ref_ = SpaceLayout.LaneOf((byte)lane);
        return ref_.Part == StationPart.Collar
            ? Layout.Collars[ref_.Index].Queue[slot]
            : Layout.Hubs[ref_.Index].Queue[slot];
    }

    /// <summary>One ring per marker: each approach (bright when ticketed, dim otherwise), a shaft of
    /// rings under each ticketed approach and climb exit, and each held ship's queue position (amber).</summary>
    private void DrawRings()
    {
        var mm = _rings!.Multimesh;
        int n = 0;
        void Ring(Vec3d centre, double radius, Color colour, double energy, float alpha)
        {
            // Any ring past the 129 pooled instances is silently dropped for this frame.
            if (n >= mm.InstanceCount) return;
            mm.SetInstanceTransform(n, new Transform3D(Basis.Identity.Scaled(Vector3.One * (float)(radius / 1000)),
                Conv.ToGd(centre) / 1000));
            mm.SetInstanceColor(n, colour with { A = alpha });
            // The energy travels in the red channel of the custom data for the ring shader; the
            // instance colour carries hue and alpha.
            mm.SetInstanceCustomData(n, new Color((float)energy, 0, 0, 0));
            n++;
        }
        // Five rings up the shaft with a chaser running along them; the rings the ship has already
        // passed go dim.
        void Shaft(Vec3d foot, double? shipY, bool down, Color colour)
        {
            const int segments = 5;
            for (int i = 0; i < segments; i++)
            {
                // The ring heights are 0, 1000, 2000, 3000 and 4000 in sim units. For a drop the
                // order is reversed, so i = 0 is the top ring and the chaser runs downward.
                double yh = (down ? segments - 1 - i : i) * 80 * 12.5;
                double expand = 250 * SpaceScale.ShipDrawScale(yh);
                // A ring counts as passed when it is above a dropping ship or below a climbing
                // ship. With no ship height on the lane, no ring is dimmed.
                bool below = shipY is { } y && (down ? yh > y : yh < y);
                double phase = _clock * ChaseRate - i * ChaseStep;
                // This gives a sharp flash that decays within each lap, from 1 at the wrap to e⁻⁶
                // ≈ 0.0025 at the end. Each ring lags 0.2 of a lap behind the one before it.
                double chase = Math.Exp(-6 * (phase - Math.Floor(phase)));
                Ring(new Vec3d(foot.X, yh, foot.Z), expand, colour,
                     below ? 0.3 : 0.6 + 1.6 * chase, below ? 0.6f : 1f);
            }
        }
        double pulse = Pulse;
        const double ringExpand = 600;
        foreach (var (approach, entry, in_) in DockingPoints())
        {
            var ls = _lanes[in_];
            // The approach marker: bright and pulsing when ticketed, dimmed over a body otherwise.
            Ring(approach, ringExpand, DropColour, ls.Ticketed ? 1.3 + 0.9 * pulse : 0.5,
                 ls.Ticketed ? 1f : 0.55f * (OverBody(approach, ringExpand) ? OverBodyDim : 1f));
            if (ls.Ticketed) Shaft(entry, ls.ShipY, true, DropColour);
        }
        foreach (var c in Layout.Climbs)
        {
            var ls = _lanes[c.OutLane];
            if (ls.Ticketed) Shaft(c.Exit, ls.ShipY, false, ClimbColour);
        }
        foreach (var (slot, position, active) in _held)
        {
            var pos = QueueAt(slot, position);
            Ring(pos, LineMarkerRadius, LineColour, active ? 0.85 : 0.3,
                 (active ? FloorOpenLight : 0.45f) * (OverBody(pos, LineMarkerRadius) ? OverBodyDim : 1f));
        }
        // The instances past n keep last frame's data but are hidden by the visible count.
        mm.VisibleInstanceCount = n;
    }

    /// <summary>The docking points in drop order: the collars', then every hub's.</summary>
    private (Vec3d Approach, Vec3d Entry, int InLane)[]? _points;

    private (Vec3d Approach, Vec3d Entry, int InLane)[] DockingPoints()
    {
        // The points are built on first use and kept. A later change to the layout's collars or
        // hubs is not picked up.
        if (_points is not null) return _points;
        var points = new List<(Vec3d, Vec3d, int)>();
        foreach (var c in Layout.Collars) points.Add((c.Approach, c.Entry, c.InLane));
        foreach (var h in Layout.Hubs) points.Add((h.Approach, h.Entry, h.InLane));
        return _points = [.. points];
    }

    /// <summary>One stroke from every lined ship below the ceiling straight down to the flight level,
    /// in the player's own colour or a pale blue; skipped where the station stands between the eye
    /// and the ship. <paramref name="drawn"/> is SpaceShipsView's per-frame publication.</summary>
    private void DrawLines(IReadOnlyDictionary<int, SpaceShipsView.DrawnShip> drawn, int myPlayerId)
    {
        const float width = 1.4f;
        _lines!.Begin();
        if (Camera is not null)
        {
            float focal = GetViewport().GetVisibleRect().Size.Y / 2f / Mathf.Tan(Mathf.DegToRad(Camera.Fov / 2f));
            var eyeSim = Conv.ToSim(Camera.GlobalPosition) * 1000;
            foreach (var (playerId, ship) in drawn)
            {
                // A ship at 4990 or above, just under the flight level of 5000 sim units, gets no
                // line.
                if (ship.Position.Y >= 4990 || !LinedLeg(ship.Leg)) continue;
                var toGround = ship.Position - eyeSim;
                double gapToGround = toGround.Length;
                // The direction is normalised before the pick, and a zero-length ray is skipped. A
                // hit only hides the line when it lies nearer than the ship.
                if (gapToGround > 0 && Layout.StationPickHit(eyeSim, toGround * (1 / gapToGround), 200) is { } hit
                    && hit.T < gapToGround) continue;       // the station between the eye and the ship
                var peakGd = Conv.ToGd(ship.Position) / 1000;
                var footGd = new Vector3(peakGd.X, 5, peakGd.Z);
                var colour = playerId == myPlayerId ? ShipModels.Own : new Color(0.72f, 0.85f, 1f);
                _lines.Line(Camera, focal, footGd, peakGd, width,
                    colour with { A = 0.18f }, colour with { A = 0.5f }, 0f);
            }
        }
        _lines.End();
    }

    /// <summary>Whether a ship on this leg gets a guide line.</summary>
    public static bool LinedLeg(LegKind? leg) => leg is LegKind.Climb or LegKind.Descend or LegKind.Dip
        or LegKind.Land or LegKind.Glide or LegKind.Ascend;

    private void LightStation(double delta)
    {
        var r = Station;
        if (r is null) return;
        double pulse = Pulse;
        for (int h = 0; h < Layout.Hubs.Count && h < r.DoorIn.Length; h++)
        {
            var hub = Layout.Hubs[h];
            for (int inbound = 0; inbound < 2; inbound++)
            {
                int lane = inbound == 0 ? hub.InLane : hub.OutLane;
                var s = _lanes[lane];
                r.SetDoor(h, inbound == 0, s.Door);
                var lights = inbound == 0 ? r.LightsIn[h] : r.LightsOut[h];
                // While a ship is in the bay the strip scrolls, against the direction of travel.
                if (s.InBay) _laneOffset[lane] = (float)((_laneOffset[lane]
                    + (inbound == 0 ? -1 : 1) * delta * 1.6 + 1) % 1);
                lights.Uv1Offset = new Vector3(_laneOffset[lane], 0, 0);
                bool under = inbound == 0 ? s.Ticketed : s.InBay || s.WaitingInHub > 0 || s.Door > 0;
                int status = inbound == 0 ? s.Waiting : s.WaitingInHub;
                // A door below 0.3 open adds no light, and a door at 0.8 or more adds the full
                // DoorOpenLight.
                float open = (float)Smooth((s.Door - 0.3) / 0.5);    // the strip brightens as the door opens
                lights.EmissionEnergyMultiplier = (s.InBay ? 2.4f
                    : under ? 1.6f : FloorOpenLight) + DoorOpenLight * open;
                var floor = inbound == 0 ? r.FloorIn[h] : r.FloorOut[h];
                if (floor is not null)
                {
                    floor.Visible = open > 0;
                    floor.Uv1Offset = lights.Uv1Offset;      // follows the strip above it
                    floor.EmissionEnergyMultiplier = FloorOpenLight * open;
                }
                var dumb = inbound == 0 ? r.StatusIn[h] : r.StatusOut[h];
                dumb.Emission = status > 0 ? StatusWaiting : StatusClear;
                dumb.EmissionEnergyMultiplier = status > 0 ? DoorOpenLight : 1.2f;
            }
            // The hub frame pulses only while its inbound lane is ticketed.
            r.FrameMaterials[h].EmissionEnergyMultiplier = _lanes[hub.InLane].Ticketed
                ? (float)(3.4 + 1.2 * pulse) : 2.6f;
        }
        // The collar rings: brighter and pulsing while an arrival is ticketed, flaring on a lock edge.
        for (int c = 0; c < Layout.Collars.Count && c < r.CollarRings.Length; c++)
        {
            var s = _collars[c];
            bool ticketed = _lanes[Layout.Collars[c].InLane].Ticketed;
            var ring = r.CollarRings[c];
            if (ring is not null)
                ring.EmissionEnergyMultiplier = (ticketed ? (float)(2.8 + 0.8 * pulse)
                    : 2.2f) + 4f * s.Pulse;
            var flow = r.CollarLights[c];
            if (flow is not null)
            {
                // The same +1 wrap as the hub strips keeps the collar offset non-negative.
                if (s.Sliding) _collarOffset[c] = (float)((_collarOffset[c] - delta * 1.6 + 1) % 1);
                flow.Uv1Offset = new Vector3(_collarOffset[c], 0, 0);
                flow.EmissionEnergyMultiplier = s.Sliding ? 2.6f
                    : ticketed ? 1.8f : 1.2f;
            }
            // Ramped over ClampSeconds; the first frame snaps.
            float ramp = _clampKnown ? (float)(delta / ClampSeconds) : 1;
            _clampShown[c] = Mathf.MoveToward(_clampShown[c], s.Clamp, ramp);
            r.SetClamp(c, (float)Smooth(_clampShown[c]));
        }
        // This is set after all collars, so every collar snaps on the first frame, not only the
        // first collar.
        _clampKnown = true;
        // The beacons: a short flash every 1.6 s, each one 0.4 s behind the one before.
        for (int i = 0; i < r.Beacons.Length; i++)
        {
            var beacon = r.Beacons[i];
            if (beacon is null) continue;
            double cycle = (_clock - i * 0.4) / 1.6;
            // A fraction of 0.09375 of the 1.6 s cycle lights each beacon for 0.15 s.
            bool lit = cycle - Math.Floor(cycle) < 0.09375;
            beacon.EmissionEnergyMultiplier = lit ? 6f : 0.6f;
        }
    }

    /// <summary>What a collar needs drawn this tick.</summary>
    public struct CollarState
    {
        public bool Sliding;
        public float Pulse;
        public float Clamp;
    }

    /// <summary>What a lane needs drawn this tick.</summary>
    public struct LaneState
    {
        public bool Ticketed;
        public int Waiting;
        public int WaitingInHub;
        public double? ShipY;
        public bool InBay;
        public float Door;
    }
}
