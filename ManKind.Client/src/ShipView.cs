/*
 * Draws each landed pilot's hovering ship and its six totes, and syncs that set with the Landed
 * callback every frame: new pilots get a ship built, and ships of pilots no longer listed are
 * freed. For each ship, Fly eases the hull toward its site's hold point or the surface hover
 * point, keeps its heading by parallel transport, applies the launch or landing arc and a
 * camera-driven slide, and then poses the rig, the line and the totes. Totes run a state machine
 * from Drop through Rise back to Docked, or Recall from anywhere. Each leg is a timed Path whose
 * endpoints may be in world space or in the ship's frame. All game state comes from the host's
 * callbacks (Landed, DirectionOf, SiteOf, FrameOf, WorkOf and the rest), and Initialize must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;

namespace ManKind.Client;

/// <summary>Every player's ship, at its own patch of ice, and its crew flying the tote loop.</summary>
public partial class ShipView : Node3D
{
    /// <summary>How far the ship goes to reach orbit, straight up.</summary>
    public const float OrbitRiseMeters = 1400;

    /// <summary>How far the ship travels away from its site once it is climbing out.</summary>
    public const float OrbitAwayMeters = 420;

    /// <summary>How high the ship hovers over the ground.</summary>
    public const float HoverBelly = 46f;

    /// <summary>
    /// Upper bound on hull travel per second in Advance; the exponential approach there is capped
    /// to this.
    /// </summary>
    const float MaxSpeed = 22f;
    /// <summary>
    /// Rates for the 0-to-1 fractions, as full moves per second; at 0.7 the column takes about 1.4
    /// s to draw out fully.
    /// </summary>
    const float LegsPerSecond = 0.8f;
    const float SwingPerSecond = 0.5f;
    const float ColumnPerSecond = 0.7f;
    const float MastPerSecond = 0.8f;
    /// <summary>
    /// Metres per second the bob moves toward its work target; when returning to rest it moves at
    /// twice this.
    /// </summary>
    const float BobSpeed = 6f;
    const float BobHeight = 1.45f;
    /// <summary>
    /// Default tote speed in Go: a leg lasts its length divided by this, stretched by 1.5 or 2
    /// depending on its ease.
    /// </summary>
    const float ToteSpeed = 14f;
    /// <summary>
    /// Seconds Fly lets working totes fly home before snapping the stragglers onto their docks.
    /// </summary>
    const float RecallSeconds = 6f;
    /// <summary>
    /// Metres per second that SlideShown moves toward Slide.
    /// </summary>
    const float SlideSpeed = 40f;

    /// <summary>
    /// Arm lengths: Pose starts from StowLength and adds the extra hang reach weighted by ColumnOut
    /// and the extra swing reach weighted by Swing.
    /// </summary>
    const float HangLength = 3.65f;
    const float SwingLength = 11.77f;
    const float StowLength = 0.6f;
    const float SwingDegrees = 73.81f;
    /// <summary>
    /// Subtracted from the ground drop when Pose caps the swung arm's length.
    /// </summary>
    const float DeckThickness = 0.7f;
    /// <summary>
    /// Column puts each tote's ride point this far below the hull and at least ColumnRadius from
    /// its axis.
    /// </summary>
    const float ColumnDepth = 7f;
    const float ColumnRadius = 4.6f;
    /// <summary>
    /// Margin kept between a set point and the site edge, on top of the fixed insets in SetPoint.
    /// </summary>
    const float ToteReach = 1.65f;
    /// <summary>
    /// Height of the load under the bob or tote; it raises bob targets and lowers the bob's rest
    /// height.
    /// </summary>
    const float CargoHang = 1.45f;
    /// <summary>
    /// Smallest ground-plane distance allowed between two totes' set points.
    /// </summary>
    const float ToteSpacing = 3.35f;
    const float LineClear = 2f;
    /// <summary>
    /// Clearance that a tote's climb back to the column must keep from the reel's line in SlotFree.
    /// </summary>
    const float LaneClear = 1.8f;
    /// <summary>
    /// Set points sit this far above the current work height; it is also the Z of the two rear gear
    /// pads.
    /// </summary>
    const float SetHeight = 2.4f;
    /// <summary>
    /// Dip when setting onto the work; a set on top of the scaffold uses TopDip instead.
    /// </summary>
    const float SetDip = 0.9f;

    const float TopDip = 0.6f;
    /// <summary>
    /// Fixed duration of the Set leg; the other legs take their length from Go.
    /// </summary>
    const float SetSeconds = 1.4f;
    /// <summary>
    /// Wait after a finished run before that tote can be released again.
    /// </summary>
    const float ReloadSeconds = 1f;
    /// <summary>
    /// Seconds between tote releases.
    /// </summary>
    const float ReleaseGap = 1.6f;

    /// <summary>
    /// Ships keyed by pilot id; created on a pilot's first appearance in Landed and freed once the
    /// pilot drops out.
    /// </summary>
    readonly Dictionary<int, Ship> _ships = new();
    /// <summary>
    /// Scratch lists reused each frame: _gone holds pilots to free, _home and _held serve the
    /// release pass.
    /// </summary>
    readonly List<int> _gone = new();
    readonly List<Tote> _home = new();
    readonly List<Vector3> _held = new();

    PlanetSurface? _surface;

    /// <summary>
    /// From Docked, a released tote runs Drop, Descend, Lower, Set, Raise, Ascend and Rise in that
    /// order and then docks; Recall flies it home from wherever it is.
    /// </summary>
    enum ToteState { Docked, Drop, Descend, Lower, Set, Raise, Ascend, Rise, Recall }
    /// <summary>
    /// Curve applied to a Path's t: Smooth is smoothstep, In is t², Out is 1-(1-t)².
    /// </summary>
    enum Ease { Smooth, In, Out }

    /// <summary>Where a launching or landing ship is: how high, how far along the ground, and how visible.</summary>
    public readonly record struct OrbitTransferSample(float Height, float Away, float Alpha);

    /// <summary>
    /// One carrier: its dock index, its state, progress T over Duration along Leg, and the Wait
    /// before it may leave again.
    /// </summary>
    sealed class Tote
    {
        public ShipModels.ToteRig Rig = null!;
        public int Dock;
        public ToteState State;
        public float T, Duration, Wait;
        /// <summary>
        /// Release number of its last run; the release pass sorts on this so the tote out least
        /// recently goes first.
        /// </summary>
        public int LastOut;
        public Path Leg;
        /// <summary>
        /// Last world position and heading, used as the start of new legs and to keep the heading
        /// when the tote stands still.
        /// </summary>
        public Vector3 At, Facing = Vector3.Forward;
        public float Dip = SetDip;
    }

    /// <summary>A straight line, or two of them joined at the scaffold's top corner.</summary>
    struct Path
    {
        public Vector3 A, C, B;
        public bool ALocal, CLocal, BLocal, Curved;
        public Ease Ease;

        /// <summary>
        /// Eases t, turns each flagged endpoint from ship-local to world, then lerps, or for Curved
        /// evaluates a quadratic Bézier with C as the control point; e.g. t 0.5 stays 0.5 under
        /// Smooth and becomes 0.25 under In.
        /// </summary>
        public Vector3 At(float t, Transform3D ship)
        {
            t = Ease switch { Ease.In => t * t, Ease.Out => 1 - (1 - t) * (1 - t), _ => t * t * (3 - 2 * t) };
            // Local endpoints are re-read through the ship's current transform on every call, so a
            // leg follows the moving hull.
            var a = ALocal ? ship * A : A;
            var b = BLocal ? ship * B : B;
            if (!Curved) return a.Lerp(b, t);
            var c = CLocal ? ship * C : C;
            var u = 1 - t;
            return a * (u * u) + c * (2 * u * t) + b * (t * t);
        }
    }

    /// <summary>
    /// Per-pilot state: rig nodes, six totes, motion and heading vectors, and the 0-to-1 fractions
    /// that Fly eases each frame.
    /// </summary>
    sealed class Ship
    {
        public ShipModels.ShipRig Rig = null!;
        /// <summary>
        /// Six totes, matching the six docks and the six lamps lit in Pose.
        /// </summary>
        public readonly Tote[] Totes = new Tote[6];
        /// <summary>
        /// Every geometry node under the hull, gathered once at build time so transparency can be
        /// written in one pass.
        /// </summary>
        public readonly List<GeometryInstance3D> Geometry = new();
        public CellId Cell;
        public Color Team;
        /// <summary>
        /// Right and Up form the hull's heading frame; PreviousDirection is last frame's surface
        /// direction, used for a fallback heading.
        /// </summary>
        public Vector3 Position, Right, Up, PreviousDirection;
        /// <summary>
        /// Heading toward the destination, recorded in the tangent plane of FlightUp and carried to
        /// the current normal before use.
        /// </summary>
        public Vector3 FlightForward, FlightUp;
        public Vector3 Slide, SlideShown;   // the slide wanted, and the one shown easing toward it
        public bool HasFlightForward;

        // 0 = legs raised, 1 = legs lowered.
        public float LegsDown;

        // 0 = the arm is still on the ship, 1 = it is out over the side of the scaffold.
        public float Swing;

        // 0 = arm packed at the top, 1 = arm drawn to its full depth.
        public float ColumnOut;
        public float MastUp;                // 0 = mast packed, 1 = raised
        public readonly MeshInstance3D[] Plumes = new MeshInstance3D[3];
        public MeshInstance3D Line = null!, Ring = null!;
        public MeshInstance3D? Downwash;
        /// <summary>
        /// Bob height above the site, the height it heads for, and the seconds spent recalling
        /// totes.
        /// </summary>
        public float BobH, BobTarget, Recall;
        /// <summary>
        /// True once the bob is back at rest; the column only retracts while packing after this
        /// holds.
        /// </summary>
        public bool ReeledIn = true;
        /// <summary>
        /// Site the downwash mesh was built for; -1 means none, so the first site always builds
        /// one.
        /// </summary>
        public int DownwashSite = -1;
        public HoverEase Ease;
        /// <summary>
        /// Site being worked; it only changes once the column is fully in, through the leaving
        /// branch in Fly.
        /// </summary>
        public int? Site;
        public bool Arrived, Leaving;
        /// <summary>
        /// Countdown to the next release, and a running count that is stamped into Tote.LastOut.
        /// </summary>
        public float NextRelease;
        public int Releases;
        /// <summary>
        /// Cached values so materials are reassigned only when they change; -1 forces the first
        /// lamp update.
        /// </summary>
        public int LitLamps = -1;
        public bool Thrusting = true;
        /// <summary>
        /// -1 so the first frame always writes transparency.
        /// </summary>
        public float Alpha = -1;
    }

    /// <summary>
    /// Accumulated time that drives the hull's rock.
    /// </summary>
    double _time;

    /// <summary>Cargo ships that have finished landing, by pilot.</summary>
    public Func<IReadOnlyDictionary<int, CellId>> Landed { get; set; } = () => new Dictionary<int, CellId>();

    /// <summary>Where each pilot's ship is, around the planet.</summary>
    public Func<int, Vec3d?> DirectionOf { get; set; } = _ => null;

    /// <summary>
    /// Whether a pilot is under way; a moving ship turns toward its destination.
    /// </summary>
    public Func<int, bool> IsMoving { get; set; } = _ => false;

    /// <summary>A moored pilot's launch or landing: climbing, or coming down, and where in it the ship is; null otherwise.</summary>
    public Func<int, (double Elapsed, double Duration, bool Ascending)?> TransitionOf { get; set; } = _ => null;
    /// <summary>
    /// A pilot's destination cell; having one counts as flying.
    /// </summary>
    public Func<int, CellId?> DestinationOf { get; set; } = _ => null;
    public Func<int, CellId, int?> SiteOf { get; set; } = (_, _) => null;
    /// <summary>
    /// Site frame with centre At, Up, Right, Size and Height, as read throughout this class.
    /// </summary>
    public Func<int, PlacementTool.SiteFrameInfo?> FrameOf { get; set; } = _ => null;
    /// <summary>
    /// Current work height and completion fraction at a site; null when nothing is being worked.
    /// </summary>
    public Func<int, (float height, float done)?> WorkOf { get; set; } = _ => null;

    public Camera3D? Camera { get; set; }
    /// <summary>
    /// Pilot whose ship is built with the own-team look.
    /// </summary>
    public int Me { get; set; }

    /// <summary>The pilot's ship model, while it is there.</summary>
    public Node3D? Shown(int owner) => _ships.TryGetValue(owner, out var s) && GodotObject.IsInstanceValid(s.Rig.Root)
        ? s.Rig.Root : null;

    /// <summary>Height, distance along the ground and opacity of a ship that far into its launch or landing.</summary>
    public static OrbitTransferSample SampleOrbitTransfer(double elapsed, double duration, bool ascending)
    {
        // Non-finite or non-positive durations give zero progress instead of being divided by.
        var progress = double.IsFinite(elapsed) && double.IsFinite(duration) && duration > 0
            ? Math.Clamp(elapsed / duration, 0d, 1d) : 0d;
        // A landing runs the same curve backwards, so climb is 1 as the landing starts and 0 at
        // touchdown.
        var climb = (float)(ascending ? progress : 1 - progress);
        // Smoothstep of climb: 0.5 stays 0.5 and 0.25 gives 0.15625, i.e. 218.75 m of the 1400 m
        // rise.
        var eased = climb * climb * (3 - 2 * climb);

        // Fades out over the last tenth of the climb.
        var fade = Math.Clamp((climb - 0.9f) / 0.1f, 0f, 1f);
        // Example: climb 0.95 gives fade 0.5, smoothstepped to 0.5, so alpha 0.5; at climb 1 alpha
        // is 0.
        var alpha = 1 - fade * fade * (3 - 2 * fade);
        // Away is negated on landing, so the ship comes down from the other side of the pad to the
        // side it climbs away toward.
        return new OrbitTransferSample(OrbitRiseMeters * eased, (ascending ? 1 : -1) * OrbitAwayMeters * eased, alpha);
    }

    /// <summary>
    /// Must run before _Process does anything; it also preloads the ship models.
    /// </summary>
    public void Initialize(PlanetSurface surface, int me)
    {
        _surface = surface;
        Me = me;
        ShipModels.Preload();
    }

    /// <summary>
    /// Syncs ships with Landed each frame: frees pilots no longer landed, builds ships for new
    /// ones, then flies every landed one.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_surface is null) return;

        var dt = (float)delta;
        _time += delta;
        var landed = Landed();

        // Pilots to drop are gathered first, because removing dictionary entries while enumerating
        // it would throw.
        _gone.Clear();
        foreach (var (owner, _) in _ships)
            if (!landed.ContainsKey(owner)) _gone.Add(owner);
        foreach (var owner in _gone)
        {
            Free(_ships[owner]);
            _ships.Remove(owner);
        }

        foreach (var (owner, cell) in landed)
        {
            if (!_ships.TryGetValue(owner, out var s))
                _ships[owner] = s = Build(cell, owner == Me, DirectionOf(owner));

            // Refreshed every frame, since the landed cell of an existing pilot can change.
            s.Cell = cell;
            Fly(s, owner, dt);
        }
    }

    /// <summary>
    /// One frame for one ship. Order matters: Advance and Arrived come before the arm fractions,
    /// and the root transform is set before UpdateLine and UpdateTotes read reel and dock positions
    /// from the posed rig.
    /// </summary>
    void Fly(Ship s, int owner, float dt)
    {
        var surface = _surface!;
        // Falls back to the cell centre when the pilot's direction is unknown.
        var here = (DirectionOf(owner) ?? surface.Grid.CellCenter(s.Cell)).ToGd();
        var direction = here.Normalized();
        // Surface hover point: planet radius plus ground height plus HoverBelly, along the
        // direction.
        var up = direction * (surface.Radius + surface.GroundHeight(direction.ToSim()) + HoverBelly);
        var moving = IsMoving(owner);
        var destination = DestinationOf(owner);
        var transition = TransitionOf(owner);
        // Movement, a destination or a transition each count as flying, which drops the owned site
        // and holds the ship at the surface hover point.
        var flying = moving || destination is not null || transition is not null;

        // Launching or landing: every tote goes home and the arm is packed away at once.
        if (transition is not null)
        {
            // A transition skips the recall wait: totes dock and the arm fractions zero in the
            // same frame.
            foreach (var tote in s.Totes) Dock(tote);
            s.Site = null;
            s.ColumnOut = s.Swing = s.MastUp = 0;
            s.Line.Visible = s.Ring.Visible = s.Rig.Bob.Visible = false;
            if (s.Downwash is not null) s.Downwash.Visible = false;
        }

        // While flying the owned site is null, so a ship that was working starts leaving.
        var owned = flying ? null : SiteOf(owner, s.Cell);
        // True whenever the owned site differs from the one being worked, including a change from
        // one site to another.
        var site = owned != s.Site;
        s.Leaving = site;
        var packing = false;

        // Back aboard: pull every working tote in, then pack the arm away once the last one is sealed.
        if (s.Leaving)
        {
            // Totes get RecallSeconds to come home; after that any left out are snapped to their
            // docks.
            if (AllDocked(s) || s.Recall > RecallSeconds)
            {
                foreach (var tote in s.Totes)
                    if (tote.State != ToteState.Docked) Dock(tote);
                packing = true;
                // Only once the column is fully in does the new site take over; Arrived and Recall
                // reset so the next site starts fresh.
                if (s.ColumnOut <= 0) { s.Site = owned; s.Arrived = false; s.Recall = 0; s.Leaving = packing = false; }
            }
            else
            {
                s.Recall += dt;
                // Drop and Rise legs finish on their own and docked or recalling totes are left
                // alone; every other tote switches to Recall once.
                foreach (var tote in s.Totes)
                    if (tote.State is not (ToteState.Docked or ToteState.Drop or ToteState.Recall or ToteState.Rise)) RecallTote(s, tote);
            }
        }

        var frame = s.Site is int next ? FrameOf(next) : null;
        // Hold point: the site centre raised HoverBelly along its up, or the surface hover point
        // when flying or without a frame.
        var hold = flying || frame is null ? up : frame.Value.At + frame.Value.Up * HoverBelly;

        Advance(s, hold, dt);
        s.LegsDown = Mathf.MoveToward(s.LegsDown, 0, LegsPerSecond * dt);

        // Landed over the outlined footprint, not over empty ice.
        s.Arrived = !flying && frame is not null && s.Position.DistanceTo(hold) < 2f;

        s.Swing = Mathf.MoveToward(s.Swing, 0, SwingPerSecond * dt);
        // The column draws out only when arrived with the arm swung in; while packing it keeps its
        // target until the bob has reeled in, then retracts.
        s.ColumnOut = Mathf.MoveToward(s.ColumnOut,
            s.Arrived && s.Swing <= 0 && !(packing && s.ReeledIn) ? 1f : 0,
            ColumnPerSecond * dt);
        // The mast rises while arrived and folds otherwise.
        s.MastUp = Mathf.MoveToward(s.MastUp, s.Arrived ? 1f : 0, MastPerSecond * dt);

        UpdateHeading(s, direction, moving, destination, dt);

        // Hull basis from its radial up and Right; replaced by the arc's basis during a
        // transition.
        var basis = Frame(s.Position, s.Right);
        var rise = s.Position;
        OrbitTransferSample? arc = null;
        if (transition is { } move)
        {
            var sample = SampleOrbitTransfer(move.Elapsed, move.Duration, move.Ascending);
            arc = sample;
            var surfaceBasis = Frame(up, s.Right);

            // Straight up from the pad, and some way along the ground as it goes.
            rise = up + direction * sample.Height - surfaceBasis.Z * sample.Away;
            basis = Frame(rise, s.Right);

            // No site and no slide while in transit.
            frame = null;
            // Both zeroed, so the slide ends at once instead of easing out.
            s.Slide = s.SlideShown = Vector3.Zero;
        }

        UpdateSlide(s, frame, basis, dt);
        // Shown slide eases toward the wanted one instead of jumping.
        s.SlideShown = s.SlideShown.MoveToward(s.Slide, SlideSpeed * dt);

        // A slow rock, which dies away as the legs come down.
        var gripped = 1 - s.LegsDown;
        // ±0.3 m along the hull's up with a period of about 4.8 s (2π/1.3), scaled to zero as the
        // legs come fully down.
        var rock = basis.Y * (Mathf.Sin((float)_time * 1.3f) * 0.3f * gripped);
        s.Rig.Root.Transform = new Transform3D(basis, rise + s.SlideShown + rock);
        Pose(s);

        // Fade the ship out near the top of its climb, and back in on the way down.
        var alpha = arc?.Alpha ?? 1f;
        // Transparency is written only when alpha changes, not to every geometry node every frame.
        if (!Mathf.IsEqualApprox(s.Alpha, alpha))
        {
            s.Alpha = alpha;
            foreach (var geometry in s.Geometry) geometry.Transparency = 1f - alpha;
        }
        s.Rig.Root.Visible = alpha > 0.001f;

        // Hidden while the camera is inside the hull.
        var camera = Camera ?? GetViewport()?.GetCamera3D();
        if (camera is not null)
        {
            // Camera position in the ship's local frame, tested against a box about the hull:
            // |x|<12, -6<y<10, -16<z<13.
            var toCamera = s.Rig.Root.Transform.AffineInverse() * camera.GlobalPosition;
            s.Rig.Root.Visible = alpha > 0.001f
                && !(Mathf.Abs(toCamera.X) < 12 && toCamera.Y > -6 && toCamera.Y < 10
                    && toCamera.Z > -16 && toCamera.Z < 13);
        }
        // Both read the reel and dock positions from the rig posed above.
        UpdateLine(s, frame, dt);
        UpdateTotes(s, frame, dt);
    }

    /// <summary>
    /// Moves the hull toward goal over the sphere: the step is an exponential approach at rate 1.6,
    /// at least 1.5 m/s and at most MaxSpeed; direction is slerped and radius lerped by the same
    /// fraction. Example: 10 m away at dt 0.1 steps 10·(1-e^-0.16) ≈ 1.48 m, under the 2.2 m cap.
    /// </summary>
    void Advance(Ship s, Vector3 goal, float dt)
    {
        var distance = s.Position.DistanceTo(goal);
        if (distance < 0.001f) { s.Position = goal; return; }

        var step = Mathf.Min(Mathf.Max(distance * (1 - Mathf.Exp(-1.6f * dt)), 1.5f * dt), MaxSpeed * dt);
        if (step >= distance) { s.Position = goal; return; }

        var startDir = s.Position.Normalized();
        var goalDir = goal.Normalized();
        // Arc length over the surface; t is the step's share of the longer of this and the
        // straight distance.
        var angle = startDir.AngleTo(goalDir) * _surface!.Radius;
        var t = step / Mathf.Max(distance, angle);
        var direction = startDir.Slerp(goalDir, t).Normalized();
        var radius = Mathf.Lerp(s.Position.Length(), goal.Length(), t);
        // Never below the hover height over the ground at the new direction, so the path lifts
        // over rising terrain.
        radius = Mathf.Max(radius, _surface.Radius + _surface.GroundHeight(direction.ToSim()) + HoverBelly);
        s.Position = direction * radius;
    }

    /// <summary>
    /// Carries Right along as the surface normal changes, and while moving turns it toward the
    /// destination, or the travel direction, at a limited rate.
    /// </summary>
    void UpdateHeading(Ship s, Vector3 direction, bool moving, CellId? destination, float dt)
    {
        var surfaceNormal = s.Position.Normalized();
        s.Right = Transport(s.Right, s.Up, surfaceNormal);
        s.Up = surfaceNormal;

        if (moving)
        {
            var tangent = Vector3.Zero;
            if (destination is { } cell)
            {
                var target = _surface!.Grid.CellCenter(cell).ToGd();
                // Target projected onto the tangent plane at the current direction.
                tangent = target - direction * target.Dot(direction);
            }
            if (tangent.LengthSquared() < 1e-12f)
                tangent = direction * s.PreviousDirection.Dot(direction) - s.PreviousDirection;
            if (tangent.LengthSquared() >= 1e-12f)
            {
                s.FlightForward = tangent.Normalized();
                s.FlightUp = direction;
                s.HasFlightForward = true;
            }

            if (s.HasFlightForward)
            {
                var transportedForward = Transport(s.FlightForward, s.FlightUp, surfaceNormal);
                var right = surfaceNormal.Cross(s.Right);
                // Signed angle from the hull's heading to the transported forward, measured about
                // the normal.
                var signedAngle = Mathf.Atan2(surfaceNormal.Dot(right.Cross(transportedForward)),
                    Mathf.Clamp(right.Dot(transportedForward), -1, 1));

                // Turns at most a quarter turn a second.
                var maxTurn = Mathf.Pi / 2 * dt;
                // Example: a 90° error at dt 0.016 asks for about 5.6° but is capped at 1.44°.
                var turn = Mathf.Clamp(signedAngle * (1 - Mathf.Exp(-4f * dt)), -maxTurn, maxTurn);
                s.Right = s.Right.Rotated(surfaceNormal, turn).Normalized();
            }
        }

        s.PreviousDirection = direction;
    }

    /// <summary>
    /// Rotates tangent by the rotation carrying `from` onto `to`, then reprojects it onto the plane
    /// at `to`; opposite normals turn it half a turn, and near-equal normals only reproject.
    /// </summary>
    static Vector3 Transport(Vector3 tangent, Vector3 from, Vector3 to)
    {
        var axis = from.Cross(to);
        var sine = axis.Length();
        var cosine = Mathf.Clamp(from.Dot(to), -1, 1);
        if (sine > 1e-6f) tangent = tangent.Rotated(axis / sine, Mathf.Atan2(sine, cosine));
        else if (cosine < 0) tangent = tangent.Rotated(Frame(from, tangent).X, Mathf.Pi);
        return Frame(to, tangent).X;
    }

    // Parked over a site, the hover ease slides the ship sideways from where the camera stands and looks;
    // anywhere else the slide eases back to nothing.
    void UpdateSlide(Ship s, PlacementTool.SiteFrameInfo? frame, Basis basis, float dt)
    {
        var camera = Camera ?? GetViewport()?.GetCamera3D();
        if (frame is null || !s.Arrived || camera is null)
        {
            // Without a parked site or a camera the slide's length shrinks at 20 m/s while keeping
            // its last direction.
            s.Ease.Distance = Mathf.MoveToward(s.Ease.Distance, 0, 20 * dt);
            s.Slide = s.Slide.Length() > 0.001f ? s.Slide.Normalized() * s.Ease.Distance : Vector3.Zero;
            return;
        }

        var f = frame.Value;
        var right = f.Right;
        var forward = right.Cross(f.Up);
        // Planar projects onto the site's right/forward plane; Unit normalises that, falling back
        // to (0,1) for a vector along the site's up.
        System.Numerics.Vector2 Planar(Vector3 v) => new(v.Dot(right), v.Dot(forward));
        System.Numerics.Vector2 Unit(Vector3 v)
        {
            var p = Planar(v);
            return p.LengthSquared() > 1e-8f ? System.Numerics.Vector2.Normalize(p) : new System.Numerics.Vector2(0, 1);
        }

        var toPilot = camera.GlobalPosition - f.At;
        var toOwnRun = -camera.GlobalBasis.Z;
        var headingOwn = -basis.Z;
        var size = new System.Numerics.Vector2(f.Size.X / 2, f.Size.Y / 2);
        // Scaffold roof plus a small margin, passed with the camera's offset and look, the site
        // half-size and the hull heading to the hover ease.
        var roofTop = ConstructionSite.ScaffoldHeight(f.Height) + 0.04f;

        var step = s.Ease.Step(dt, Planar(toPilot), toPilot.Dot(f.Up), Unit(toOwnRun), size, roofTop, HoverBelly,
            Unit(headingOwn), Unit(basis.X), HoverSlide.Plumbline);
        // Converts the returned site-plane step (x along right, y along forward) back to a world
        // vector.
        s.Slide = right * step.X + forward * step.Y;
    }

    /// <summary>
    /// Sets every rig part from the ship's 0-to-1 fractions and root transform; Build calls it once
    /// before any flying.
    /// </summary>
    void Pose(Ship s)
    {
        var rig = s.Rig;

        // The gear folds flat at these pads and swings down onto its pivots as the legs lower.
        Vector3[] hangPads =
        {
            new(0, 0.8f, -8.2f),
            new(-8.6f, 1.03f, SetHeight),
            new(8.6f, 1.03f, SetHeight),
        };

        for (var i = 0; i < 3; i++)
        {
            var p = s.LegsDown;
            rig.Gear[i].Visible = p > 0.02f;
            // At p=0 the gear is turned -90° and sits at its folded pad; at p=1 it is upright at
            // its pivot.
            rig.Gear[i].Transform = new Transform3D(new Basis(Vector3.Right, Mathf.DegToRad(-90) * (1 - p)),
                hangPads[i].Lerp(rig.GearPivot[i], p));
            rig.GearBay[i].Visible = p > 0.02f;
            rig.GearDoor[i].Visible = p <= 0.02f;
        }

        // Swing the arm out over the side, and keep it short of the ground below.
        var angle = Mathf.DegToRad(-SwingDegrees) * s.Swing;
        // Example: ColumnOut 1 and Swing 0 give 0.6 + 3.05 = 3.65, the full hang length.
        var length = StowLength + (HangLength - StowLength) * s.ColumnOut + (SwingLength - StowLength) * s.Swing;
        // Two passes because the ground sampled under the arm's end moves as the length shrinks;
        // each pass caps the length so its vertical reach stays above that ground.
        if (s.Swing > 0)
            for (var solve = 0; solve < 2; solve++)
            {
                var aft = length * Mathf.Sin(-angle);
                var drop = GroundDrop(rig.Root.Transform, aft);
                length = Mathf.Min(length, (drop + rig.LiftPivot.Y - DeckThickness - 0.45f * s.Swing) / Mathf.Cos(angle));
            }

        // The arm shows as stowed once it is back in.
        var deployed = s.ColumnOut > 0.02f || s.Swing > 0.02f;
        rig.Lift.Visible = deployed;
        rig.Stowed.Visible = !deployed;
        rig.Lift.Transform = new Transform3D(new Basis(Vector3.Right, angle), rig.LiftPivot);

        // The tube telescopes; the top of it stays against the pivot.
        var extended = new[] { 0f, 0.2933f, 0.6267f };
        for (var i = 0; i < 3; i++)
        {
            // Example: length 3.65 puts the third section at -(0.55 + 0.6267·3.1) ≈ -2.49, with
            // every section at scale 1.
            rig.Columns[i].Position = new Vector3(0, -(0.55f + extended[i] * (length - 0.55f)), 0);
            rig.Columns[i].Scale = new Vector3(1, Mathf.Max(0.01f, (length - 0.55f) / 3.1f), 1);
        }
        rig.Knuckle.Visible = s.Swing > 0.05f;
        rig.Knuckle.Position = new Vector3(0, -length, 0);
        rig.Ramp.Visible = s.Swing > 0.5f;
        rig.Reel.Visible = s.Swing < 0.05f;

        // The deck hangs at the arm's end, turned back level, and drops a little as the arm swings out.
        const float DeckDrop = 0.45f;
        // Turned by -angle so the deck stays level while the arm tilts.
        rig.Deck.Transform = new Transform3D(new Basis(Vector3.Right, -angle),
            new Vector3(0, -length, 0) + new Basis(Vector3.Right, -angle) * new Vector3(0, -DeckDrop * s.Swing, 0));
        rig.DoorL.Rotation = new Vector3(0, 0, Mathf.DegToRad(178f) * s.Swing);
        rig.DoorR.Rotation = new Vector3(0, 0, Mathf.DegToRad(-178f) * s.Swing);

        // The mast climbs from its packed height to its raised one.
        var mast = rig.MastUp;
        mast.Y = 2.9f + (rig.MastUp.Y - 2.9f) * s.MastUp;
        rig.Mast.Position = mast;

        var thrusting = true;
        // Plume and thrust-lamp state is written only when the flag flips.
        if (thrusting != s.Thrusting)
        {
            s.Thrusting = thrusting;
            rig.Thrust.MaterialOverride = thrusting ? null : ShipModels.LampOff;
            foreach (var plume in s.Plumes) plume.Visible = thrusting;
        }

        var burning = 0;
        // One lamp lit per docked tote; four docked and two out lights lamps 0 to 3.
        foreach (var tote in s.Totes) if (tote.State == ToteState.Docked) burning++;
        if (burning != s.LitLamps)
        {
            s.LitLamps = burning;
            for (var i = 0; i < 6; i++)
                rig.Lamps[i].MaterialOverride = i < burning ? null : ShipModels.LampOff;
        }
    }

    /// <summary>
    /// Lowers the bob toward the work while the column is out and the site is worked, otherwise
    /// returns it to rest; also places the line, the course ring and the downwash.
    /// </summary>
    void UpdateLine(Ship s, PlacementTool.SiteFrameInfo? frame, float dt)
    {
        var reel = s.Rig.Reel.GlobalPosition;
        var work = s.Site is int owned && !s.Leaving && s.ColumnOut >= 0.99f ? WorkOf(owned) : null;
        // Rest height: the reel's height above the site less a 5 cm gap and the cargo hang; 0
        // without a frame.
        var rest = frame is { } sf ? (reel - sf.At).Dot(sf.Up) - 0.05f - CargoHang : 0;
        var reelH = rest;
        var hangs = s.ColumnOut > 0.02f && frame is not null;
        if (work is not null && frame is { } fr)
        {
            // Target is 1 m above the work but never above rest.
            s.BobTarget = Mathf.Min(work.Value.height + 1, rest);
            s.BobH = Mathf.MoveToward(s.BobH, s.BobTarget, BobSpeed * dt);
            s.Ring.GlobalTransform = new Transform3D(Frame(fr.At, fr.Right), fr.At + fr.Up * (work.Value.height + 0.06f));
            s.Ring.Visible = true;
        }
        else
        {
            // Returns at twice BobSpeed while hanging, and snaps to rest when nothing hangs.
            s.BobH = hangs ? Mathf.MoveToward(s.BobH, rest, 2 * BobSpeed * dt) : rest;
            s.Ring.Visible = false;
        }
        s.Rig.Bob.Visible = hangs;

        if (hangs)
        {
            var f = frame!.Value;
            var top = BobTop(s, f, reel, reelH);
            s.Rig.Bob.GlobalTransform = new Transform3D(Frame(f.At, f.Right), top);
            ShipFx.SetLine(s.Line, reel, top);
            // The line shows only once the bob has dropped more than 0.2 m below rest.
            s.Line.Visible = s.BobH < rest - 0.2f;
        }
        else s.Line.Visible = false;

        // Reeled in once the bob is back up at rest.
        s.ReeledIn = frame is null || s.BobH >= rest - 0.2f;

        if (frame is { } fd)
        {
            int? siteNow = s.Site;
            // The downwash mesh is rebuilt only when the worked site changes, shaped to the ground
            // heights over that site.
            if (siteNow is int site && s.DownwashSite != site)
            {
                s.Downwash?.QueueFree();
                s.Downwash = ShipFx.Downwash((x, z) => GroundAbove(fd, x, z));
                AddChild(s.Downwash);
                s.Downwash.GlobalTransform = new Transform3D(Frame(fd.At, fd.Right), fd.At);
                s.DownwashSite = site;
            }
        }
        // The downwash shows only while arrived at a site.
        if (s.Downwash is not null) s.Downwash.Visible = frame is not null && s.Arrived;
    }

    /// Where the bob hangs: from just under the reel, lowered toward its target above the work as the line pays out.
    static Vector3 BobTop(Ship s, PlacementTool.SiteFrameInfo f, Vector3 reel, float reelH)
    {
        // foot is just under the reel; follow is how far the bob has come down as a share of its
        // whole span. Example: reelH 10, target 3 and BobH 6.5 give follow 0.5, halfway between.
        var foot = reel - f.Up * 0.05f;
        var top = f.At + f.Up * (s.BobTarget + CargoHang);
        var span = reelH - s.BobTarget;
        var follow = span > 0.01f ? Mathf.Clamp((reelH - s.BobH) / span, 0, 1) : 0;
        return foot.Lerp(top, follow);
    }

    /// <summary>
    /// Height of a point on the hull's Z axis above the highest corner of the cell below it,
    /// measured along the hull's up.
    /// </summary>
    float GroundDrop(Transform3D ship, float aft)
    {
        var pivot = ship * new Vector3(0, 0, aft);
        var direction = pivot.Normalized();
        var cell = _surface!.Grid.CellOf(direction.ToSim());
        var height = float.MinValue;
        for (var di = 0; di <= 1; di++)
            for (var dj = 0; dj <= 1; dj++)
                height = Mathf.Max(height, _surface.HeightAtCorner(cell.Face, cell.I + di, cell.J + dj));
        var ground = pivot - direction * (_surface.Radius + height);
        return ground.Dot(ship.Basis.Y.Normalized());
    }

    /// <summary>
    /// Height above the site's plane of the ground at offset (x, z), taken from the highest corner
    /// of the cell there.
    /// </summary>
    float GroundAbove(PlacementTool.SiteFrameInfo f, float x, float z)
    {
        var forward = f.Right.Cross(f.Up);
        var direction = (f.At + f.Right * x + forward * z).Normalized();
        var cell = _surface!.Grid.CellOf(direction.ToSim());
        var height = float.MinValue;
        for (var di = 0; di <= 1; di++)
            for (var dj = 0; dj <= 1; dj++)
                height = Mathf.Max(height, _surface.HeightAtCorner(cell.Face, cell.I + di, cell.J + dj));
        return (direction * (_surface.Radius + height) - f.At).Dot(f.Up);
    }

    /// <summary>
    /// Cargo a tote carries out, by completion p: frames early on, a block in the middle, nothing
    /// near the end.
    /// </summary>
    static ShipModels.Cargo LoadIn(float p) => p < 0.15f ? ShipModels.Cargo.Frames
        : p < 0.86f ? ShipModels.Cargo.Block : ShipModels.Cargo.None;
    /// <summary>
    /// Cargo brought back: nothing until p 0.86, then frames; e.g. at p 0.5 a block goes out and
    /// the tote returns empty.
    /// </summary>
    static ShipModels.Cargo LoadOut(float p) => p < 0.86f ? ShipModels.Cargo.None : ShipModels.Cargo.Frames;

    /// <summary>
    /// Releases at most one docked tote per ReleaseGap while the site is worked, then advances
    /// every tote along its leg and faces it along its motion.
    /// </summary>
    void UpdateTotes(Ship s, PlacementTool.SiteFrameInfo? frame, float dt)
    {
        var shipT = s.Rig.Root.Transform;
        var work = s.Site is int id ? WorkOf(id) : null;
        // Working needs a frame, arrival, no leaving, the column fully out and work to do.
        var online = frame is not null && s.Arrived && !s.Leaving && s.ColumnOut >= 0.99f && work is not null;

        // One release every so often, once the bob is down at its work.
        if (online)
        {
            s.NextRelease -= dt;

            // Releases only when the countdown has run out and the bob is within 5 cm of its
            // target.
            if (s.NextRelease <= 0 && s.BobH <= s.BobTarget + 0.05f)
            {
                // Round-robin: every tote gets worked before any is worked twice. The dock index breaks ties.
                _home.Clear();
                _held.Clear();
                foreach (var t in s.Totes) if (t.State == ToteState.Docked) _home.Add(t);
                // Never-released totes have LastOut 0, so on the first passes they go out in dock
                // order.
                _home.Sort((a, b) => a.LastOut != b.LastOut ? a.LastOut.CompareTo(b.LastOut) : a.Dock.CompareTo(b.Dock));
                foreach (var tote in _home)
                {
                    var landing = SetPoint(frame!.Value, tote, s);
                    // Held when still waiting after a run or when its spot is not free.
                    var held = tote.Wait > 0 || !SlotFree(s, frame.Value, tote);

                    // A tote held back still keeps its spot, so no later one lands beside it.
                    foreach (var taken in _held) held |= Across(frame.Value, taken - landing) < ToteSpacing;
                    if (held) { _held.Add(landing); continue; }

                    tote.LastOut = ++s.Releases;
                    tote.Facing = -shipT.Basis.Z;
                    tote.Rig.Carry(LoadIn(work!.Value.done));
                    // Drop leg runs from the dock to the column under it, both in ship-local space
                    // so it follows the hull.
                    Go(s, tote, ToteState.Drop,
                        new Path { A = ShipModels.Docks[tote.Dock], ALocal = true, B = Column(tote.Dock), BLocal = true, Ease = Ease.In });
                    s.NextRelease = ReleaseGap;
                    // One release per interval; the rest wait for the next countdown.
                    break;
                }
            }
        }

        foreach (var tote in s.Totes)
        {
            if (tote.State == ToteState.Docked)
            {
                // Docked totes ride along on their docks while they wait their turn.
                tote.Wait -= dt;
                // Docked totes follow their dock on the moving hull, and their wait runs down.
                tote.At = shipT * ShipModels.Docks[tote.Dock];
                tote.Rig.Root.Transform = new Transform3D(shipT.Basis, tote.At);
                continue;
            }

            tote.T += dt / tote.Duration;
            // Next may dock the tote, in which case the rest of this frame's motion is skipped.
            if (tote.T >= 1) Next(s, tote, frame, work?.done ?? 1, online);
            if (tote.State == ToteState.Docked) continue;

            var u = Mathf.Min(tote.T, 1);
            Vector3 ride;
            if (tote.State == ToteState.Set)
            {
                // Set stays at its point and dips toward the planet centre by Dip along a
                // half-sine, the full dip at u 0.5.
                ride = tote.Leg.A - tote.Leg.A.Normalized() * (Mathf.Sin(u * Mathf.Pi) * tote.Dip);
                // Cargo swaps halfway through the set.
                if (u >= 0.5f) tote.Rig.Carry(LoadOut(work?.done ?? 1));
            }
            else
            {
                if (tote.State == ToteState.Lower && frame is { } fr)
                    tote.Leg.B = SetPoint(fr, tote, s, out tote.Dip, out _);
                ride = tote.Leg.At(u, shipT);
            }

            // Face along the run, level with the ground below.
            var surface = ride.Normalized();
            // Heading comes from the horizontal part of this frame's motion; when that is too
            // small the old facing is kept, then the ship's forward is used.
            var ahead = ride - tote.At - surface * (ride - tote.At).Dot(surface);
            if (ahead.LengthSquared() < 1e-4f) ahead = tote.Facing - surface * tote.Facing.Dot(surface);
            if (ahead.LengthSquared() < 1e-4f) ahead = -shipT.Basis.Z - surface * (-shipT.Basis.Z).Dot(surface);
            tote.Facing = ahead.Normalized();
            tote.At = ride;
            tote.Rig.Root.Transform = new Transform3D(Basis.LookingAt(tote.Facing, surface), ride);
        }
    }

    /// <summary>
    /// Picks each tote's next leg when its current one ends; Recall and Rise dock instead.
    /// </summary>
    void Next(Ship s, Tote t, PlacementTool.SiteFrameInfo? frame, float p, bool working)
    {
        // Home again: dock, and after a run wait a moment before going out again.
        if (t.State == ToteState.Recall) { Dock(t); return; }
        if (t.State == ToteState.Rise) { Dock(t); t.Wait = ReloadSeconds; return; }
        // Once work stops or the frame is lost, a tote mid-run is sent home.
        if (!working || frame is not PlacementTool.SiteFrameInfo f) { RecallTote(s, t); return; }

        switch (t.State)
        {
            case ToteState.Drop:
                Go(s, t, ToteState.Descend,
                    new Path { A = Column(t.Dock), ALocal = true, B = Above(f, SetPoint(f, t, s)), Ease = Ease.Out });
                break;
            case ToteState.Descend:
                Go(s, t, ToteState.Lower, new() { A = t.At, B = SetPoint(f, t, s, out t.Dip, out _) });
                break;
            case ToteState.Lower:
                // Set has the fixed SetSeconds duration and no path motion; UpdateTotes applies
                // the dip.
                Go(s, t, ToteState.Set, new() { A = t.At, B = t.At }, SetSeconds);
                break;
            case ToteState.Set:
                t.Rig.Carry(LoadOut(p));
                Go(s, t, ToteState.Raise, new() { A = t.At, B = Above(f, t.At) });
                break;
            case ToteState.Raise:
                Go(s, t, ToteState.Ascend, new() { A = t.At, B = Column(t.Dock), BLocal = true, Ease = Ease.In });
                break;
            case ToteState.Ascend:
                Go(s, t, ToteState.Rise,
                    new Path { A = Column(t.Dock), ALocal = true, B = ShipModels.Docks[t.Dock], BLocal = true, Ease = Ease.Out });
                break;
        }
    }

    // Where a tote rides the column under its dock, pushed out to at least the column radius.
    static Vector3 Column(int dock)
    {
        var pad = ShipModels.Docks[dock];
        var xz = new Vector2(pad.X, pad.Z);
        // Example: a dock at x 2 on the axis plane becomes (4.6, -7, 0); a dock on the axis itself
        // goes to (0, -7, 4.6).
        if (xz.Length() < ColumnRadius) xz = xz.LengthSquared() > 1e-4f ? xz.Normalized() * ColumnRadius : new Vector2(0, ColumnRadius);
        return new Vector3(xz.X, -ColumnDepth, xz.Y);
    }

    /// <summary>
    /// Set point only, dropping the dip and clearance results.
    /// </summary>
    Vector3 SetPoint(PlacementTool.SiteFrameInfo f, Tote t, Ship s)
        => SetPoint(f, t, s, out _, out _);

    /// Where a tote sets its load on the site, and how deep (`dip`) it dips there. Each tote heads for the point
    /// under its own column, kept inside the site; one within 2 m of the middle is pushed out to 2 m along the
    /// roomier axis. `clear` is false where the point still falls that close.
    Vector3 SetPoint(PlacementTool.SiteFrameInfo f, Tote t, Ship s, out float dip, out bool clear)
    {
        // Work height at the current site, or 0 when none is known.
        var height = s.Site is int id && WorkOf(id) is { } work ? work.height : 0;
        var axis = s.Rig.Root.Transform.Basis;
        var port = Column(t.Dock);
        // The column's offset turned into world axes of the hull, ignoring its depth.
        var mark = axis.X * port.X + axis.Z * port.Z;
        var right = f.Right;
        var ahead = right.Cross(f.Up);

        // Half-extents inset by fixed margins and tote reach, floored at 0; e.g. a 10 m site gives
        // 4.9 - 0.08 - 1.65 - 0.1 = 3.07.
        var limitU = Mathf.Max(0, f.Size.X * 0.49f - 0.08f - ToteReach - 0.1f);
        var limitV = Mathf.Max(0, f.Size.Y * 0.49f - 1.1f - ToteReach - 0.1f);
        var along = mark.Dot(right);
        var across = mark.Dot(ahead);
        var u = Mathf.Clamp(along, -limitU, limitU);
        var v = Mathf.Clamp(across, -limitV, limitV);

        // Within 2 m of the middle: pushed out along the roomier axis to the 2 m circle. Example:
        // u 0.5, v 1 with along 0.5 gives u = √3 ≈ 1.73; with no lean, docks below 3 go to the
        // negative side.
        if (new Vector2(u, v).Length() < 2)
        {
            var onU = limitU >= limitV;
            var lean = onU ? along : across;
            float side = Mathf.Abs(lean) > 0.3f ? Mathf.Sign(lean) : t.Dock < 3 ? -1 : 1;
            if (onU) u = side * Mathf.Min(limitU, Mathf.Sqrt(Mathf.Max(0, 4 - v * v)));
            else v = side * Mathf.Min(limitV, Mathf.Sqrt(Mathf.Max(0, 4 - u * u)));
        }
        // 1.99 rather than 2 absorbs rounding from the push just above.
        clear = new Vector2(u, v).Length() >= 1.99f;

        // Still too near the middle: go out along the site's long side and set down on top of the scaffold.
        if (!clear)
        {
            var wide = f.Size.X >= f.Size.Y;
            var lean = wide ? along : across;
            float side = Mathf.Abs(lean) > 0.3f ? Mathf.Sign(lean) : t.Dock < 3 ? -1 : 1;
            var reach = (wide ? f.Size.X : f.Size.Y) / 2 - 0.3f;
            var offset = Mathf.Clamp(wide ? across : along, -0.5f, 0.5f);
            var outward = Mathf.Min(reach, Mathf.Sqrt(Mathf.Max(0, 4 - offset * offset)));
            if (wide) { u = side * outward; v = offset; }
            else { v = side * outward; u = offset; }
            clear = new Vector2(u, v).Length() >= 1.99f;
            dip = TopDip;
            // Aims 1.75 m above the roof (load hang plus 0.3 m) and TopDip higher, so the dip
            // bottoms out at 1.75 m.
            return f.At + f.Up * (ConstructionSite.ScaffoldHeight(f.Height) + 1.45f + 0.3f + TopDip) + right * u + ahead * v;
        }

        dip = SetDip;
        // SetHeight above the work; with SetDip 0.9 the lowest point of the dip is 1.5 m above it.
        return f.At + f.Up * (height + SetHeight) + right * u + ahead * v;
    }

    /// <summary>
    /// Raises a point to 1.75 m over the scaffold roof; points already higher stay as they are.
    /// </summary>
    static Vector3 Above(PlacementTool.SiteFrameInfo f, Vector3 set)
        => set + f.Up * Mathf.Max(0, ConstructionSite.ScaffoldHeight(f.Height) + 1.45f + 0.3f - (set - f.At).Dot(f.Up));

    /// <summary>
    /// Distance with the component along the site's up removed.
    /// </summary>
    static float Across(PlacementTool.SiteFrameInfo f, Vector3 d) => (d - f.Up * d.Dot(f.Up)).Length();

    /// Whether a tote can go for its spot: a clear one, away from every other tote out working, and with its
    /// drop onto it and its climb back to the column both clear of the reel's line.
    bool SlotFree(Ship s, PlacementTool.SiteFrameInfo f, Tote t)
    {
        // An unclear spot is refused before any line checks.
        var landing = SetPoint(f, t, s, out _, out var clear);
        if (!clear) return false;
        foreach (var taken in s.Totes)
            if (!ReferenceEquals(taken, t) && taken.State != ToteState.Docked && Across(f, SetPoint(f, taken, s) - landing) < ToteSpacing)
                return false;

        var right = f.Right;
        var forward = right.Cross(f.Up);
        var reel = s.Rig.Reel.GlobalPosition;
        // Bob's top height above the site, where the line ends.
        var bobY = s.BobTarget + CargoHang;
        var reelY = Height(reel);
        Vector2 Planar(Vector3 v)
        {
            var d = v - f.At;
            return new Vector2(d.Dot(right), d.Dot(forward));
        }
        float Height(Vector3 v) => (v - f.At).Dot(f.Up);
        var reelPlanar = Planar(reel);

        // Where the line, running from the reel down to the bob, is at a given height.
        Vector2 LineAt(float y) => reelY - bobY > 0.1f
            ? reelPlanar * Mathf.Clamp((y - bobY) / (reelY - bobY), 0, 1)
            : Vector2.Zero;

        var lifted = Above(f, landing);
        var rideTop = s.Rig.Root.Transform * Column(t.Dock);
        var heightL = Height(landing);
        var heightU = Height(lifted);
        var ascendH = Height(rideTop);
        var spot = Planar(landing);

        // The drop onto the spot, then the climb back to the column.
        if (Near(spot - LineAt(heightL), spot - LineAt(heightU), 1.98f)) return false;
        var anchor = Planar(rideTop);
        return !Near(spot - LineAt(heightU), anchor - LineAt(ascendH), LaneClear);
    }

    /// <summary>
    /// Distance from the origin to segment a→b, by projecting the origin onto it and clamping to
    /// its ends. Example: a (-1,1), b (1,1) gives at 0.5, point (0,1), distance 1.
    /// </summary>
    static bool Near(Vector2 a, Vector2 b, float clear)
    {
        var wire = b - a;
        var at = wire.LengthSquared() > 1e-6f ? Mathf.Clamp(-a.Dot(wire) / wire.LengthSquared(), 0, 1) : 0;
        return (a + wire * at).Length() < clear;
    }

    /// <summary>
    /// Curved path from wherever the tote is, bent through its column, onto its dock, at 18 m/s.
    /// </summary>
    void RecallTote(Ship s, Tote t)
        => Go(s, t, ToteState.Recall, new()
        {
            A = t.At,
            C = Column(t.Dock), CLocal = true,
            B = ShipModels.Docks[t.Dock], BLocal = true,
            Curved = true,
        }, speed: 18f);

    /// <summary>
    /// Wait is left as is, so a tote docked from Rise keeps the ReloadSeconds set just after.
    /// </summary>
    static void Dock(Tote t)
    {
        t.State = ToteState.Docked;
        t.T = 0;
        t.Rig.Carry(ShipModels.Cargo.None);
    }

    static bool AllDocked(Ship s)
    {
        foreach (var t in s.Totes) if (t.State != ToteState.Docked) return false;
        return true;
    }

    /// <summary>
    /// Without a fixed time, duration is the leg's length sampled as 8 chords, over speed, times
    /// 1.5 for Smooth or 2 for In and Out, and at least 0.4 s; e.g. 14 m at ToteSpeed with Smooth
    /// takes 1.5 s.
    /// </summary>
    static void Go(Ship s, Tote t, ToteState state, Path leg, float seconds = 0, float speed = ToteSpeed)
    {
        t.State = state;
        t.Leg = leg;
        t.T = 0;
        if (seconds <= 0)
        {
            var xf = s.Rig.Root.Transform;
            float length = 0; Vector3 p = leg.At(0, xf);
            for (var i = 1; i <= 8; i++) { var q = leg.At(i / 8f, xf); length += q.DistanceTo(p); p = q; }
            seconds = Mathf.Max(0.4f, length / speed * (leg.Ease == Ease.Smooth ? 1.5f : 2));
        }
        t.Duration = seconds;
    }

    /// <summary>
    /// Orthonormal basis: Y is the radial up, X is the given right projected onto the tangent plane
    /// (or any perpendicular when they are parallel), and Z is X × Y.
    /// </summary>
    static Basis Frame(Vector3 at, Vector3 right)
    {
        var surface = at.Normalized();
        var facing = right - surface * right.Dot(surface);
        if (facing.LengthSquared() < 1e-12f) facing = surface.Cross(Mathf.Abs(surface.X) < 0.8f ? Vector3.Right : Vector3.Up);
        facing = facing.Normalized();
        return new Basis(facing, surface, facing.Cross(surface));
    }

    Ship Build(CellId cell, bool mine, Vec3d? direction)
    {
        var pad = (direction ?? _surface!.Grid.CellCenter(cell)).ToGd().Normalized();
        // Starting right is perpendicular to the pad and world forward, or to world right when the
        // pad lies near the forward axis.
        var across = pad.Cross(Vector3.Forward).LengthSquared() > 0.1f ? pad.Cross(Vector3.Forward).Normalized()
            : pad.Cross(Vector3.Right).Normalized();
        var team = mine ? ShipModels.Own : ShipModels.Rival;
        var s = new Ship { Rig = ShipModels.Ship(team), Cell = cell, Right = across, Up = pad, PreviousDirection = pad, Team = team };
        AddChild(s.Rig.Root);
        AddChild(s.Rig.Bob);
        s.Rig.Bob.Visible = false;
        s.Line = ShipFx.Line(team);
        s.Line.Visible = false;
        AddChild(s.Line);
        s.Ring = ShipFx.CourseRing(team);
        s.Ring.Visible = false;
        AddChild(s.Ring);

        for (var i = 0; i < 3; i++)
        {
            s.Plumes[i] = ShipFx.Plume();
            s.Plumes[i].Position = ShipModels.Jets[i];
            s.Plumes[i].Visible = false;
            s.Rig.Root.AddChild(s.Plumes[i]);
        }

        // Hovering its belly height over the ground.
        s.Position = pad * (_surface!.Radius + _surface.GroundHeight(pad.ToSim()) + HoverBelly);
        s.Rig.Root.Transform = new Transform3D(Frame(s.Position, across), s.Position);

        for (var i = 0; i < 6; i++)
        {
            var tote = new Tote { Rig = ShipModels.Tote(team), Dock = i };
            AddChild(tote.Rig.Root);
            s.Totes[i] = tote;
            // Every tote starts docked, with no cargo.
            Dock(tote);
        }

        // Forces the first Pose to see a change, which shows the plumes and clears the thrust lamp
        // override.
        s.Thrusting = false;
        Pose(s);

        // Gathered after the plumes are added, so the recursive search includes them and they fade
        // with the hull.
        foreach (var node in s.Rig.Root.FindChildren("*", "GeometryInstance3D", true, false))
            if (node is GeometryInstance3D geometry) s.Geometry.Add(geometry);

        return s;
    }

    /// <summary>
    /// Queues every node the ship added for freeing: hull, bob, line, ring, downwash and each tote.
    /// </summary>
    static void Free(Ship ship)
    {
        ship.Rig.Root.QueueFree();
        ship.Rig.Bob.QueueFree();
        ship.Line.QueueFree();
        ship.Ring.QueueFree();
        ship.Downwash?.QueueFree();
        foreach (var tote in ship.Totes)
            tote.Rig.Root.QueueFree();
    }
}
