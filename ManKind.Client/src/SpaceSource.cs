using Godot;
using ManKind.Net;
using ManKind.Sim.Space;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ManKind.Client
{
    /// <summary>
    /// What the view reads to know where the ships are and how busy the lanes are:
    /// the live connection's traffic, or a frozen copy of it.
    /// </summary>
    public abstract class SpaceSource
    {
        public abstract double TickNow { get; }
        public abstract IReadOnlyDictionary<int, RemoteShip> Ships { get; }
        SpaceTraffic _estimates;
        uint _estimatesAt;

        public virtual void Update(double delta) { }

        /// <summary>Fires when the server says a ship is gone, with the reason the view words — so
        /// the picker, the line and the information panel all let go of it instead of going on
        /// pointing at a ship that is not coming back. Only the source knows when that is: the
        /// view reads this table every frame and cannot tell "not here" from "removed".</summary>
        public event Action<int, RemovalReason> Removed;
        protected void RaiseRemoved(int playerId, RemovalReason reason) => Removed?.Invoke(playerId, reason);

        /// <summary>Stop listening. The view stays open over a source it switches away from, and
        /// without this it keeps the old connection's handler — one Space screen then forwards
        /// every later removal and the next draw-clock reset into the one before it.</summary>
        public virtual void Detach() { }

        /// <summary>
        /// The ships are copied into a new dictionary, but each RemoteShip is shared with the live
        /// table, and the copy runs at this source's current rate.
        /// </summary>
        public FrozenSpaceSource Freeze(double tick) =>
            new FrozenSpaceSource(new Dictionary<int, RemoteShip>(Ships), tick, TickRate);

        public virtual double TickRate => 10;

        /// <summary>
        /// Orders are estimated for the next whole tick; a negative clock counts as tick zero, so
        /// the earliest order tick is 1.
        /// </summary>
        public virtual uint OrderTick => (uint)Math.Max(0, Math.Floor(TickNow)) + 1;

        /// <summary>Every ship's plan on the rule the server applies, cached per order tick.</summary>
        public virtual OrderEstimate Estimate(SpaceLayout layout, int playerId, ShipOrder order)
        {
            var tick = OrderTick;
            // The cached traffic is rebuilt when the order tick moves on or a different layout is
            // passed; within one tick every Estimate call reuses it.
            if (_estimates == null || _estimatesAt != tick || _estimates.Layout != layout)
            {
                // Plans are taken in dictionary order; the cache holds this snapshot until the
                // tick changes, so ships added mid-tick are not seen until then.
                var plans = new List<FlightPlan>(Ships.Count);
                foreach (var s in Ships.Values)
                    plans.Add(s.Plan);
                _estimates = SpaceTraffic.FromPlans(layout, plans, tick);
                _estimatesAt = tick;
            }
            return _estimates.Estimate(playerId, order, tick);
        }
        public virtual TrafficCounts Counts(SpaceLayout layout)
        {
            // Counts use the whole tick the clock is in, while Estimate looks one tick ahead.
            var tick = (long)Math.Floor(TickNow);
            int inFlight = 0, docked = 0, queued = 0;
            foreach (var ship in Ships.Values)
            {
                var state = SpaceTraffic.StateOf(ship.Plan, tick);
                // Docked, berthed and waiting to undock all count as docked. An overflow plan counts as queued
                // even when its state would otherwise make it in flight.
                if (state is ShipState.Docked or ShipState.Berthed or ShipState.WaitingToUndock)
                    docked++;
                else if (state is ShipState.Approaching or ShipState.Queued
                      || SpaceTraffic.IsOverflow(ship.Plan, layout))
                    queued++;
                else
                    inFlight++;
            }
            return new TrafficCounts(inFlight, docked, queued);
        }
    }

    /// <summary>The live connection's traffic, on the server's clock.</summary>
    public sealed class OnlineSpaceSource : SpaceSource
    {
        readonly PlanetClient _client;

        public OnlineSpaceSource(PlanetClient client)
        {
            _client = client;
            // Subscribed for the source's whole life; Detach is the only place this handler is
            // removed.
            _client.ShipRemoved += OnRemoved;
        }
        public override double TickNow => _client.SpaceTickNow;
        public override IReadOnlyDictionary<int, RemoteShip> Ships => _client.Traffic;
        public override double TickRate => _client.SpaceClockRate;
        public override TrafficCounts Counts(SpaceLayout layout)
        {
            var c = _client.SpaceCounts;
            // An all-zero count from the server is taken as "no count yet" and replaced by one
            // worked out locally. A real all-empty space ends up computing zero locally as well.
            return c.InFlight != 0 || c.Docked != 0 || c.Queued != 0 ? c : base.Counts(layout);
        }
        public override void Detach() => _client.ShipRemoved -= OnRemoved;
        void OnRemoved(int playerId, RemovalReason reason) => RaiseRemoved(playerId, reason);
    }

    /// <summary>
    /// A copy of the ships taken when it was opened, on a clock that runs on from the
    /// tick it was taken at.
    /// </summary>
    public sealed class FrozenSpaceSource : SpaceSource
    {
        readonly Dictionary<int, RemoteShip> _ships;
        readonly double _tick;
        readonly double _rate;
        readonly Stopwatch _since = Stopwatch.StartNew();
        public FrozenSpaceSource(Dictionary<int, RemoteShip> ships, double tick, double rate = 10)
        {
            _ships = ships;
            _tick = tick;
            // A zero or negative rate would stop the clock or run it backwards, so it falls back
            // to 10 ticks a second.
            _rate = rate > 0 ? rate : 10;
        }
        /// <summary>
        /// Runs on real time from construction. At rate 10 a snapshot taken at tick 500 reads 530
        /// three seconds later.
        /// </summary>
        public override double TickNow => _tick + _since.Elapsed.TotalSeconds * _rate;
        public override double TickRate => _rate;
        public override IReadOnlyDictionary<int, RemoteShip> Ships => _ships;
    }

    /// <summary>
    /// The clock that positions are computed on. It follows the server forwards and
    /// never runs back: when the server steps back by less than ResetTicks, it runs
    /// on at a reduced rate instead.
    /// </summary>
    public sealed class SpaceDrawClock
    {
        /// <summary>How the clock's rate relates to the server's while it is ahead of it, and
        /// how far ahead it may be before it resets. Named, because a quarter-rate chase reads as
        /// ships moving slower than the times in the panel say they are.</summary>
        public const double CatchUpRate = 0.25;
        public const double ResetTicks = 600;
        public double Tick { get; private set; }
        bool _started;

        public double Update(double source, double delta)
        {
            // The clock jumps to the source on the first call, whenever the source is level or
            // ahead, or when the source has fallen back more than ResetTicks (a restart or a
            // reconnect).
            if (!_started || source >= Tick || Tick - source > ResetTicks)
            {
                Tick = source;
                _started = true;
            }
            else Tick = Math.Max(source, Tick + delta * 10 * CatchUpRate);
            return Tick;
        }
    }

    /// <summary>
    /// One geometry of strokes, unlit, blended or additive: the map's paths, rings, tethers,
    /// the cross over "here", the glow under a selected ship. Rebuilt wholesale each
    /// frame, and the same frame as the ships themselves.
    /// </summary>
    public sealed class SpaceStrokes
    {
        readonly ArrayMesh _mesh = new ArrayMesh();
        readonly List<Vector3> _vertices = new List<Vector3>();
        readonly List<Color> _colours = new List<Color>();
        readonly List<Vector2> _uvs = new List<Vector2>();
        public MeshInstance3D Node { get; }

        /// <summary>
        /// The compatibility renderer blends in sRGB space, so there a stroke's alpha is
        /// lifted to keep its fade reading the same as on the other renderers.
        /// </summary>
        static readonly bool Srgb =
            RenderingServer.GetCurrentRenderingMethod() == "gl_compatibility";

        public SpaceStrokes(string name, bool radial, bool additive, bool depthTest = true)
        {
            // One texture per kind. Radial for a glow; a tapering alpha along
            // U for a stroke (strongest in the middle). White, because the
            // vertex colour is what gets tinted.
            var gradient = new Gradient();
            if (radial)
            {
                gradient.Offsets = new[] { 0f, .25f, 1f };
                gradient.Colors = new[] { Colors.White, new Color(1, 1, 1, .45f), new Color(1, 1, 1, 0) };
            }
            else
            {
                gradient.Offsets = new[] { 0f, .30f, .70f, 1f };
                gradient.Colors = new[] { new Color(1, 1, 1, 0), Colors.White, Colors.White, new Color(1, 1, 1, 0) };
            }
            var texture = new GradientTexture2D
            {
                Gradient = gradient,
                Width = 64, Height = radial ? 64 : 1,
                Fill = radial ? GradientTexture2D.FillEnum.Radial : GradientTexture2D.FillEnum.Linear,
                FillFrom = radial ? new Vector2(.5f, .5f) : Vector2.Zero,
                FillTo = radial ? new Vector2(1, .5f) : new Vector2(1, 0),
            };
            Node = new MeshInstance3D { Name = name, Mesh = _mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            var material = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                VertexColorUseAsAlbedo = true,
                AlbedoTexture = texture,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = additive ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
                NoDepthTest = !depthTest,
                TextureRepeat = false,
            };
            Node.MaterialOverride = material;
        }

        /// <summary>The colour a stroke is shown at; see Srgb.</summary>
        static Color Shown(Color c)
        {
            if (!Srgb)
                return c;
            var shown = c;
            // Alpha is raised to 1/2.2 to offset sRGB blending: 0.25 becomes about 0.53.
            shown.A = Mathf.Pow(Mathf.Clamp(c.A, 0, 1), 0.45454545f);
            return shown;
        }

        public void Begin()
        {
            // Call Begin, then the strokes, then End each frame. Begin only clears the lists; the
            // mesh keeps last frame's strokes until End.
            _vertices.Clear(); _colours.Clear(); _uvs.Clear();
        }

        /// <summary>
        /// A stroke of constant apparent width from a to b: always turned toward the
        /// camera, at the width it wants at each end's distance from the camera.
        /// A line that was given a fixed width in space becomes a sliver at range.
        /// </summary>
        public void Line(Camera3D camera, float focal,
                         Vector3 a, Vector3 b, float pixels, Color ca, Color cb,
                         float width = 0)
        {
            var eye = camera.GlobalPosition;
            var toward = -camera.GlobalBasis.Z;
            var axis = b - a;
            // The width direction is perpendicular both to the line and to the view from its
            // midpoint, so the quad faces the camera.
            var offset = axis.Cross(eye - (a + b) / 2);
            if (offset.LengthSquared() < 1e-12f)
                return;          // looking straight down the line
            offset = offset.Normalized();
            // Depth along the view direction, held at .001 or more, so an end behind or at the
            // camera still gets a small, positive width.
            var near = Mathf.Max((a - eye).Dot(toward), .001f);
            var far = Mathf.Max((b - eye).Dot(toward), .001f);
            // Half-width in world units: pixels × depth / focal gives the apparent width in
            // pixels. A nonzero width is a floor in world units.
            var h0 = Mathf.Max(width, pixels * near / focal) / 2;
            var h1 = Mathf.Max(width, pixels * far / focal) / 2;
            // U runs across the stroke and picks up the fade texture; V runs from a to b.
            Quad(a - offset * h0, a + offset * h0, b + offset * h1, b - offset * h1, ca, cb, new Vector2(0, 0), new Vector2(1, 1));
        }

        /// <summary>A disc of a given size, turned to the camera.</summary>
        public void Glow(Camera3D camera, Vector3 centre, float radius, Color colour)
        {
            // Strokes that are nearly invisible or have no size add no geometry.
            if (colour.A <= .002f || radius <= 0)
                return;
            var basis = camera.GlobalBasis;
            var right = basis.X * radius;
            var up = basis.Y * radius;
            Quad(centre - right - up, centre + right - up, centre + right + up, centre - right + up, colour, colour, Vector2.Zero, Vector2.One);
        }

        public void End()
        {
            _mesh.ClearSurfaces();
            // With nothing drawn this frame the mesh is left with no surfaces rather than given an
            // empty array.
            if (_vertices.Count == 0)
                return;
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = _vertices.ToArray();
            arrays[(int)Mesh.ArrayType.Color] = _colours.ToArray();
            arrays[(int)Mesh.ArrayType.TexUV] = _uvs.ToArray();
            _mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null, 0);
        }

        void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Color c0, Color c1, Vector2 uv0, Vector2 uv1)
        {
            void V(Vector3 p, Color c, float u, float v)
            { _vertices.Add(p); _colours.Add(Shown(c)); _uvs.Add(new Vector2(u, v)); }
            V(p0, c0, uv0.X, uv0.Y); V(p1, c0, uv1.X, uv0.Y); V(p2, c1, uv1.X, uv1.Y);
            // Two triangles, p0-p1-p2 and p0-p2-p3; with culling disabled their winding does not
            // matter.
            V(p0, c0, uv0.X, uv0.Y); V(p2, c1, uv1.X, uv1.Y); V(p3, c1, uv0.X, uv1.Y);
        }
    }
}
