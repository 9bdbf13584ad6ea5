using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;

namespace ManKind.Client;

/// <summary>
/// Draws every known ship. A ship that is large enough on screen gets a full model, taken from a
/// pool per colour. Smaller ones get a chevron in one shared multimesh, shaded by where the star is
/// and never smaller than a minimum pixel size. Landings, take-offs and gate jumps fade the ship,
/// and a replanned ship is eased from where it was drawn onto its new plan.
/// </summary>
public partial class SpaceShipsView : Node3D
{
    public const double ModelLength = 27.1;
    public const float MinPixels = 12f;
    public const float MinPixelsOwn = 16f;
    public const float ModelPixels = 11.4f;
    public const float LodBand = 0.3f;
    public const double BlendSeconds = 0.25;
    public const double BlendMaxMetres = 1000;
    public const double BobMetres = 20;
    public const double BobPeriod = 7;
    public const double BobRampSeconds = 2;
    public const double LogoutSeconds = 1;
    public const double ShipHeight = 184.24999999999997;
    public const double LandFadeMetres = 225;
    public const double LandShrink = 0.3;
    public const double HeatAttack = 0.15;
    public const double HeatDecay = 1;
    public const double HeatLead = 1;
    public const double HeatTail = 0.3;
    public const double GateFlashSeconds = 0.6;
    public const double StreakSeconds = 0.35;
    public const float FlashGlowMaxPixels = 160f;
    public const float NearGoneKm = 2.5f;
    public const float NearFullKm = 5f;
    public const float NearFullPixels = 64f;
    public const float NearGonePixels = 96f;
    public const float NearFramePixels = 900f;
    public const float ChevronDark = 0.04f;
    public const float ChevronLit = 0.14f;
    public const float IconPixels = 7f;
    public const double MapShrinkFrom = 200000;
    public const float MapMinPixels = 5f;
    public const float MapMinPixelsOwn = 8f;
    public const double WarmSeconds = 2;
    public const int WarmModelsPerFrame = 4;
    public const int PrewarmRivals = 12;
    public const int NewModelsPerFrame = 1;
    public const double MaxRemovalLead = 3;
    const double BerthNear = 200;

    static readonly Color StreakColour = new(0.72f, 0.78f, 1f, 1f);
    static readonly Color FlashColour = new(0.78f, 0.8f, 1f, 1f);
    static readonly Color HeatColour = new(1f, 0.52f, 0.16f, 1f);

    public SpaceLayout Layout { get; set; }
    public Camera3D Camera { get; set; }
    public int MyPlayerId { get; set; }

    /// <summary>The camera's distance from the world. Set by its owner each frame, see <see cref="MapShrinkFrom"/>.</summary>
    public double CameraDistance { get; set; }

    /// <summary>
    /// The height of the surface at a direction from a planet's centre, in planet radii, as the
    /// client's own planet mesh reports it. Left null the sphere is used.
    /// </summary>
    public Func<SpaceBody, Vec3d, double> GroundRadius { get; set; }

    /// <summary>
    /// Each ship as it was last drawn, after blending, so an overlay follows the ship exactly.
    /// Keyed by the same player ids <c>Draw</c> is given.
    /// </summary>
    public IReadOnlyDictionary<int, DrawnShip> Drawn => _drawn;

    public IReadOnlyDictionary<int, float> GateFlash => _flash;

    /// <summary>
    /// The local ship as drawn this pass, or, while it is hidden inside the station, the point it
    /// is docked at.
    /// </summary>
    public (DrawnShip? Ship, Vec3d? DockedAt) Own { get; private set; }

    MultiMeshInstance3D _chevrons;
    readonly Dictionary<int, Ship> _ships = new();
    readonly Dictionary<int, DrawnShip> _drawn = new();
    readonly Dictionary<int, float> _flash = new();
    readonly Dictionary<Color, Stack<Rig>> _pool = new();
    readonly List<int> _drop = new();
    SpaceStrokes _glows;
    SpaceStrokes _streaks;
    SpaceStrokes _heat;

    Node3D _models;
    Vector3 _star;
    double _age;

    // The process frame the model budget was last reset in.
    ulong _madeFrame = ulong.MaxValue;
    int _madeThisFrame;

    public override void _Ready()
    {
        var surface = new SurfaceTool();
        surface.Begin(Mesh.PrimitiveType.Triangles);
        var tip = new Vector3(0, 0, -1) * 0.55f;
        var leftWing = new Vector3(-0.38f, 0, 0.45f);
        var notch = new Vector3(0, 0, 0.2f);
        var rightWing = new Vector3(0.38f, 0, 0.45f);
        foreach (var vertex in new[] { tip, leftWing, notch, tip, notch, rightWing })
            surface.AddVertex(vertex);

        _chevrons = new MultiMeshInstance3D
        {
            Name = "Chevrons",
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                Mesh = surface.Commit()
            },
            MaterialOverride = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Always
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_chevrons);

        _models = new Node3D { Name = "Models" };
        AddChild(_models);
        _glows = new SpaceStrokes("Glows", true, true, true);
        AddChild(_glows.Node);
        _heat = new SpaceStrokes("Heat", true, true, false);
        AddChild(_heat.Node);
        _streaks = new SpaceStrokes("Streaks", false, true, true);
        AddChild(_streaks.Node);

        var sun = Layout.Bodies.FirstOrDefault(b => b.Body.Kind == BodyKind.Star);
        _star = Conv.ToGd(sun?.Centre ?? Vec3d.Zero) / 1000f;

        for (var i = 0; i < PrewarmRivals; i++)
            HideModel(new Ship { Id = -1, Rig = Take(ShipModels.Rival) });
        HideModel(new Ship { Id = -1, Rig = Take(ShipModels.Own) });
    }

    /// <summary>
    /// The pixels one world unit spans at unit depth along the camera's axis, from the viewport and
    /// the field of view.
    /// </summary>
    public float FocalPixels =>
        GetViewport().GetVisibleRect().Size.Y / 2f /
            Mathf.Tan(Mathf.DegToRad(Camera.Fov / 2f));

    /// <summary>
    /// How many ships this pass were drawn as chevrons because no model could be made for them yet.
    /// </summary>
    public int WaitingForModels { get; private set; }

    /// <summary>How many models are currently shown.</summary>
    public int Models
    {
        get
        {
            var count = 0;
            foreach (var ship in _ships.Values)
                if (ship.Rig != null && ship.Rig.R.Root.Visible) count++;
            return count;
        }
    }

    /// <summary>
    /// Starts the removal animation of a ship. An accident is not animated, and a ship that is
    /// already being removed keeps its running animation.
    /// </summary>
    public void Removed(int playerId, RemovalReason reason)
    {
        if (reason == RemovalReason.Replaced || !_ships.TryGetValue(playerId, out var ship) || ship.Gone.HasValue) return;
        ship.Gone = reason;
        ship.GoneFor = 0;
    }

    public void Draw(IReadOnlyDictionary<int, RemoteShip> ships, double tick, double delta = 0)
    {
        _drawn.Clear();
        _flash.Clear();
        WaitingForModels = 0;
        _age += delta;
        _glows.Begin();
        _heat.Begin();
        _streaks.Begin();
        Own = (null, null);
        foreach (var (id, remote) in ships)
        {
            // A ship that is fading out and is reported again is treated as new, because its
            // removal state and blend would be stale.
            if (!_ships.TryGetValue(id, out var ship) || ship.Gone.HasValue)
            {
                // A ship that is still being removed but is reported again starts over as a new one.
                if (ship != null) Release(ship);
                _ships[id] = ship = new Ship { Id = id };
            }
            if (ship.Plan != remote.Plan) Replan(ship, remote.Plan);
            ship.Data = remote;
        }

        var capacity = _chevrons.Multimesh as MultiMesh;
        // Doubling keeps resizes rare as ships join. For example, a capacity of 8 with 9 ships
        // grows to 16, not to 9.
        if (capacity.InstanceCount < _ships.Count)
            capacity.InstanceCount = Math.Max(_ships.Count, capacity.InstanceCount * 2);
        var written = 0;
        var focal = FocalPixels;
        _drop.Clear();
        // Ships that were not reported this pass and are not being removed are dropped at once.
        // Ships that are being removed stay until their animation ends.
        foreach (var (id, ship) in _ships)
            if (!ship.Gone.HasValue && !ships.ContainsKey(id))
            {
                // Dropped after the loop, since _ships is being enumerated.
                _drop.Add(id);
            }
            else
            {
                if (ship.Gone.HasValue)
                {
                    ship.GoneFor += delta;
                    var finished = ship.Gone switch
                    {
                        RemovalReason.LoggedOut => ship.GoneFor > LogoutSeconds,
                        RemovalReason.Gated =>
                            tick >= ship.Plan.EndTick
                                ? (tick - ship.Plan.EndTick) / 10 > GateFlashSeconds
                                : ship.GoneFor > 3.6,
                        _ => ship.GoneFor > 2.15,
                    };
                    if (finished)
                    {
                        _drop.Add(id);
                        continue;
                    }
                }

                // Every ship that is not placed has its rig handed back, so the pool never holds a
                // rig that is still shown.
                if (!Place(ship, tick, delta, focal, capacity, ref written)) HideModel(ship);
            }
        foreach (var id in _drop)
        {
            Release(_ships[id]);
            _ships.Remove(id);
        }

        // Only the first written instances are drawn, so stale slots past that count never appear.
        capacity.VisibleInstanceCount = written;
        _glows.End();
        _heat.End();
        _streaks.End();
    }

    /// <summary>
    /// How small a chevron is allowed to get. Beyond <see cref="MapShrinkFrom"/> the floor shrinks
    /// towards the map's minimum as the camera climbs out.
    /// </summary>
    public float MinChevronPixels(bool mine)
    {
        var near = mine ? MinPixelsOwn : MinPixels;
        var far = mine ? MapMinPixelsOwn : MapMinPixels;
        // The negated test also returns the near floor when CameraDistance is NaN.
        if (!(CameraDistance > MapShrinkFrom)) return near;
        // The floor reaches the map minimum at six times MapShrinkFrom. For example, at 1,200,000
        // t is 1, and at 489,898 t is about 0.5, which gives a floor of 8.5 pixels for other
        // players' ships.
        var t = Math.Clamp(Math.Log(CameraDistance / MapShrinkFrom) / Math.Log(6), 0, 1);
        return (float)(near + (far - near) * t);
    }

    /// <summary>
    /// A chevron's colour, darkened by how much of the ship the eye sees lit by the star, and
    /// brightened back to the full colour as the chevron gets smaller than a model would be.
    /// </summary>
    public Color ChevronColour(Color team, Vector3 at, Vector3 eye, float projected)
    {
        var toEye = (eye - at).Normalized();
        var toStar = (_star - at).Normalized();
        var phase = Math.Acos(Math.Clamp(toEye.Dot(toStar), -1f, 1f));
        // This is the Lambert sphere phase function. It gives 1 when the eye is on the star's side
        // (phase 0) and 0 when the eye faces the unlit side (phase π).
        var lit = (float)(((Math.PI - phase) * Math.Cos(phase) + Math.Sin(phase)) / Math.PI);
        var shade = ChevronDark + (ChevronLit - ChevronDark) * Mathf.Clamp(lit, 0, 1);
        // Exaggeration is 0 at ModelPixels and above, and 1 at IconPixels and below, so a tiny
        // chevron shows its full team colour.
        var exaggeration = (float)Smooth(ModelPixels, IconPixels, projected);
        var light = shade + (1 - shade) * exaggeration;
        return new Color(team.R * light, team.G * light, team.B * light, team.A);
    }

    /// <summary>
    /// Takes over a new plan. The difference between where the ship was drawn and where the new
    /// plan puts it is eased away over <see cref="BlendSeconds"/>, unless it is larger than
    /// <see cref="BlendMaxMetres"/>, in which case the ship jumps.
    /// </summary>
    static void Replan(Ship s, FlightPlan plan)
    {
        var previous = s.Plan;
        s.Plan = plan;
        s.Ground = null;
        s.GroundFor = null;
        // A ship that was never drawn, or was hidden last pass, has no drawn position to ease
        // from, so it takes the new plan directly.
        if (previous is null || !s.Seen) return;

        var sample = plan.At(s.LastTick);
        // The bob is included on both sides so that only the real jump between plans is eased.
        var offset = s.Position - (sample.Position + Bob(s.Id, plan, s.LastTick));
        // The negated test also treats a NaN offset as too large. Clearing Seen makes the attitude
        // snap as well, and a BlendFor equal to BlendSeconds turns off any easing.
        if (!(offset.Length <= BlendMaxMetres))
        {
            s.Seen = false;
            s.Offset = Vec3d.Zero;
            s.ScaleOffset = 0;
            s.BlendFor = BlendSeconds;
            return;
        }
        s.Offset = offset;
        // The draw scale is eased as well as the position, so a change of leg kind does not pop
        // the size.
        s.ScaleOffset = s.Scale - ScaleAt(plan, sample);
        s.BlendFor = 0;
    }

    bool Place(Ship s, double tick, double delta, float focal, MultiMesh mm, ref int chevrons)
    {
        var plan = s.Plan;
        var mine = s.Id == MyPlayerId && !s.Gone.HasValue;
        var wasSeen = s.Seen;
        // Seen stays false on every early return, so the next pass treats the ship as newly
        // appeared.
        s.Seen = false;
        if (Hidden(plan, tick, out var sample))
        {
            if (mine) Own = (null, DockedAnchor(plan));
            return false;
        }

        var kind = KindAt(plan, sample);
        var functional = SpaceScale.DrawScale(kind, sample.Position.Y);
        var hull = HullCatalog.DrawScale(plan.Kind);
        var position = sample.Position + Bob(s.Id, plan, tick);
        double blend = 0;
        if (s.BlendFor < BlendSeconds)
        {
            s.BlendFor += delta;
            var t = Math.Clamp(s.BlendFor / BlendSeconds, 0, 1);
            // This is a smoothstep that falls from 1 to 0, so the offset is fully applied at the
            // moment of replanning and fully gone after BlendSeconds.
            blend = 1 - t * t * (3 - 2 * t);
        }
        position += s.Offset * blend;
        var scale = functional + s.ScaleOffset * blend;

        var heading = plan.HeadingAt(tick);
        // Attitude snaps to the heading when the ship first appears and otherwise turns towards it
        // gradually.
        if (!wasSeen) s.Attitude = DrawnAttitude.At(heading);
        else s.Attitude.Step(heading, delta, DrawnAttitude.AtRest(sample));

        // Near the ground a landing or launching ship fades and shrinks, and is not drawn at all
        // below its own height above the surface.
        double fade = 1;
        double shrink = 1;
        if (kind is LegKind.Land or LegKind.Ascend || s.Gone == RemovalReason.Landed)
        {
            var ground = GroundOf(s);
            if (ground != null)
            {
                Heat(ground, tick);
                var above = sample.Position.Y - ground.GroundY;
                // Below its own height the ship is hidden. The fade then rises over
                // LandFadeMetres, while the size goes from 30% to 100%. For example, 112.5 m above
                // ship height gives a fade of 0.5 and a shrink of 0.65.
                if (above < ShipHeight) return false;
                var rise = Math.Clamp((above - ShipHeight) / LandFadeMetres, 0, 1);
                fade = rise;
                shrink = 0.3 + 0.7 * rise;
            }
        }

        // A ship removed after landing still drives the heat glow above, but the ship itself is
        // never drawn.
        if (s.Gone == RemovalReason.Landed) return false;
        if (kind is LegKind.GateOut or LegKind.GateIn || s.Gone == RemovalReason.Gated)
        {
            if (Gate(s, plan, sample, kind, position, tick)) return false;
        }

        if (s.Gone == RemovalReason.LoggedOut)
            fade *= Math.Clamp(1 - s.GoneFor / LogoutSeconds, 0, 1);
        if (s.Id != MyPlayerId)
            fade *= SpaceTraffic.DrawAlpha(MyPlayerId, plan, tick);

        s.Seen = true;
        s.LastTick = tick;
        s.Position = position;
        s.Scale = scale;
        var cam = Camera.GlobalTransform;
        // World metres map to scene units of kilometres. The same division by 1000 is used for the
        // star, the gates and the ground points.
        var at = Conv.ToGd(position) / 1000f;
        var depth = (at - cam.Origin).Dot(-cam.Basis.Z);

        // Another player's ship fades out right next to the camera and when it fills too much of
        // the screen.
        if (s.Id != MyPlayerId)
        {
            // perFrame rescales the pixel thresholds to the current viewport height, measured
            // against a 900-pixel frame.
            var perFrame = focal * 2f * Mathf.Tan(Mathf.DegToRad(Camera.Fov / 2f)) / NearFramePixels;
            fade *= Smooth(NearGoneKm, NearFullKm, (at - cam.Origin).Length()) *
                (1 - Smooth(NearFullPixels * perFrame, NearGonePixels * perFrame,
                    ScreenExtent(cam, at, (float)(677.5 * hull * scale / 2000), focal)));
        }

        // A depth of 0.05 km or less is treated as at or behind the camera and gets zero pixels.
        var pixels = depth > 0.05f ? (float)(677.5 * hull * scale / 1000) * focal / depth : 0f;
        // A model already shown keeps its place a little below the size a new one needs.
        var model = depth > 0.05f && pixels >= (s.Rig != null ? ModelPixels - LodBand : ModelPixels);
        var minimum = MinChevronPixels(mine);
        var size = (model ? pixels : Mathf.Max(minimum, pixels)) * (float)shrink;
        if (model && s.Rig == null)
        {
            // When the model budget is spent, the ship stays a chevron at the minimum size until a
            // rig can be had.
            if (!CanTake(s.Id == MyPlayerId ? ShipModels.Own : ShipModels.Rival))
            {
                WaitingForModels++;
                model = false;
                size = minimum * (float)shrink;
            }
        }

        var drawn = new DrawnShip(position, size, model, hull * scale * shrink,
            sample.Leg >= plan.Legs.Count ? (LegKind?)null : plan.Legs[sample.Leg].Kind);
        // The drawn size is recorded before this check, but a ship this faint is neither drawn nor
        // reported in Drawn.
        if (fade <= 0.002) return false;
        _drawn[s.Id] = drawn;
        if (mine) Own = (drawn, null);
        // Ships behind the camera are still reported in Drawn and Own, but nothing is rendered for
        // them.
        if (depth <= 0.05f) return false;

        if (model)
        {
            var rig = s.Rig ??= Take(s.Id == MyPlayerId ? ShipModels.Own : ShipModels.Rival);
            var turn = new Basis(Vector3.Up, (float)s.Attitude.Heading) *
                new Basis(Vector3.Back, (float)s.Attitude.Bank);
            rig.R.Root.Transform = new Transform3D(
                turn.Scaled(Vector3.One * (float)(25 * hull * scale * shrink / 1000)),
                at);
            rig.R.Root.Visible = true;
            Light(rig, plan, tick, s.Attitude.Heading);
            // Godot's Transparency runs the opposite way to fade: 0 is fully opaque.
            SetFade(rig, (float)(1 - fade));
            return true;
        }

        HideModel(s);
        // The chevron lies flat along the ship's heading, turned about it to face the eye, and is
        // lifted to where the middle of the hull would be.
        var span = size * depth / focal;
        var lift = new Vector3(0, (float)(ShipHeight / 2 * hull * scale * shrink / 1000), 0);
        var forward = new Vector3(-Mathf.Sin((float)s.Attitude.Heading), 0, -Mathf.Cos((float)s.Attitude.Heading));
        var toEye = cam.Origin - at;
        // This is the eye direction with the heading removed, so the chevron turns about its own
        // long axis to face the camera.
        var across = (toEye - forward * toEye.Dot(forward)).Normalized();
        // When looking straight along the heading the projection degenerates, so the chevron lies
        // flat instead.
        if (!across.IsFinite() || across.LengthSquared() < 0.5f) across = Vector3.Up;
        var frame = new Basis(forward.Cross(across), across, -forward).Scaled(Vector3.One * span);
        mm.SetInstanceTransform(chevrons, new Transform3D(frame, at + lift));
        var colour = ChevronColour(s.Id == MyPlayerId ? ShipModels.Own : ShipModels.Rival, at, cam.Origin, pixels);
        colour.A = (float)fade;
        mm.SetInstanceColor(chevrons, colour);
        chevrons++;
        return true;
    }

    static LegKind KindAt(FlightPlan plan, FlightSample sample)
    {
        if (plan.Legs.Count == 0) return LegKind.Wait;
        // A sample past the last leg reads the last leg's kind.
        return plan.Legs[Math.Min(sample.Leg, plan.Legs.Count - 1)].Kind;
    }

    static double ScaleAt(FlightPlan plan, FlightSample sample) =>
        SpaceScale.DrawScale(KindAt(plan, sample), sample.Position.Y);

    /// <summary>
    /// A gentle vertical bob for a ship parked in open space at the end of its plan, ramped in over
    /// <see cref="BobRampSeconds"/> and phased by player so parked ships do not move in step.
    /// </summary>
    static Vec3d Bob(int id, FlightPlan plan, double tick)
    {
        // Only plans parked in open space (slot 255) bob, and only after the plan has ended.
        if (plan.End != PlanEnd.Holding || plan.Slot != 255 || tick < plan.EndTick) return Vec3d.Zero;
        var ramp = Math.Clamp((tick - plan.EndTick) / 10 / BobRampSeconds, 0, 1);
        ramp = ramp * ramp * (3 - 2 * ramp);
        // id × 1.7 radians offsets each player's phase. For example, players 1 and 2 are about 97°
        // apart.
        var phase = tick / 10 / BobPeriod * 2 * Math.PI + id * 1.7;
        return new Vec3d(0, BobMetres * ramp * Math.Sin(phase), 0);
    }

    /// <summary>
    /// The surface point under a plan's landing, or its launch, and the tick the ship passes its
    /// own height above it. Cached against the plan, so reference equality is the whole check.
    /// </summary>
    Landing GroundOf(Ship s)
    {
        if (ReferenceEquals(s.GroundFor, s.Plan)) return s.Ground;
        s.GroundFor = s.Plan;
        s.Ground = null;
        var plan = s.Plan;
        var land = -1;
        // The last landing is preferred. If there is none, the first launch is used.
        for (var i = plan.Legs.Count - 1; i >= 0 && land < 0; i--)
            if (plan.Legs[i].Kind == LegKind.Land) land = i;
        for (var i = 0; i < plan.Legs.Count && land < 0; i++)
            if (plan.Legs[i].Kind == LegKind.Ascend) land = i;
        if (land < 0) return null;
        var up = plan.Legs[land].Kind == LegKind.Ascend;
        var last = up ? plan.LegStart(land) : plan.Legs[land].End;
        SpaceBody body = null;
        var resting = double.MaxValue;
        foreach (var planet in Layout.Planets)
        {
            // The nearest planet is chosen by horizontal distance only, since the ground point is
            // found straight below the pad.
            var d = Math.Sqrt((planet.Centre.X - last.X) * (planet.Centre.X - last.X) +
                (planet.Centre.Z - last.Z) * (planet.Centre.Z - last.Z));
            if (d < resting) { resting = d; body = Layout.Bodies[planet.Index]; }
        }
        if (body == null) return null;

        var radius = body.Radius;
        var offsetX = last.X - body.Centre.X;
        var offsetZ = last.Z - body.Centre.Z;
        // For a pad off to the side, down is the height of the sphere's surface above the centre.
        // It is clamped to 0 if the pad lies outside the radius.
        var down = Math.Sqrt(Math.Max(0, radius * radius - resting * resting));
        // The sphere is refined towards the drawn terrain where the planet can report it.
        if (GroundRadius != null)
            for (var i = 0; i < 4; i++)
            {
                var height = radius * GroundRadius(body, new Vec3d(offsetX, down, offsetZ));
                down = Math.Sqrt(Math.Max(0, height * height - resting * resting));
            }
        var y = body.Centre.Y + down;

        var from = plan.LegStartTick(land);
        var to = plan.LegEndTick(land);
        var floating = y + ShipHeight;
        var upBefore = plan.At(from).Position.Y - floating;
        // Forty halvings narrow the crossing tick to the leg's length divided by 2^40. This
        // assumes the height crosses ship height only once within the leg.
        for (var i = 0; i < 40; i++)
        {
            var middle = (from + to) / 2;
            var upHere = plan.At(middle).Position.Y - floating;
            // This keeps the half whose two ends lie on opposite sides of the ship's height.
            if ((upHere <= 0) == (upBefore <= 0)) { from = middle; upBefore = upHere; }
            else to = middle;
        }
        s.Ground = new Landing(new Vec3d(last.X, y, last.Z), y, (from + to) / 2, up, body.Centre);
        return s.Ground;
    }

    /// <summary>
    /// The glow on the ground around the moment a landing or launching ship passes its own height
    /// above the pad.
    /// </summary>
    void Heat(Landing g, double tick)
    {
        var seconds = (tick - g.PassTick) / 10;
        // A launch glows from HeatLead seconds before the crossing until HeatTail after it. A
        // landing ramps up over HeatAttack and then fades quadratically over HeatDecay.
        var heating = g.Up
            ? seconds < -HeatLead || seconds > HeatTail ? 0
                : seconds < 0 ? 1 + seconds / HeatLead : 1 - seconds / HeatTail
            : seconds < -HeatAttack || seconds > HeatDecay ? 0
                : seconds < 0 ? 1 + seconds / HeatAttack : Math.Pow(1 - seconds / HeatDecay, 2);
        if (heating <= 0) return;
        var point = Conv.ToGd(g.GroundPoint) / 1000f;
        // Seen from the far side of the planet nothing is drawn.
        if (BehindPlanet(point, Conv.ToGd(g.Centre) / 1000f)) return;
        var glow = HeatColour;
        glow.A = (float)(0.85 * heating);
        _heat.Glow(Camera, point, 0.55f, glow);
        _heat.Glow(Camera, point, 0.2f, new Color(1f, 0.85f, 0.6f, (float)(0.9 * heating)));
    }

    /// <summary>
    /// Whether a world point is behind the body whose centre it is given, from the camera: a ray to
    /// it passing through a sphere a little inside the point's own radius.
    /// </summary>
    bool BehindPlanet(Vector3 point, Vector3 centre)
    {
        var eye = Camera.GlobalPosition;
        var ray = point - eye;
        var length = ray.Length();
        if (length <= 0) return false;
        ray /= length;
        // The sphere is 1.5% inside the point's radius, so the point's own surface does not hide
        // it.
        var radius = 0.985f * (point - centre).Length();
        var toCentre = eye - centre;
        var along = toCentre.Dot(ray);
        var discriminant = along * along - (toCentre.LengthSquared() - radius * radius);
        if (discriminant <= 0) return false;
        var near = -along - Mathf.Sqrt(discriminant);
        // The point is hidden only if the ray enters the sphere in front of the eye and before it
        // reaches the point.
        return near > 0 && near < length;
    }

    /// <summary>
    /// The flash at the gate a ship jumps through and the streak behind it. Returns true when the
    /// ship itself has already gone through and is not to be drawn.
    /// </summary>
    bool Gate(Ship s, FlightPlan plan, FlightSample sample, LegKind kind, Vec3d at, double tick)
    {
        if (plan.Legs.Count == 0) return s.Gone == RemovalReason.Gated;

        var leaving = s.Gone == RemovalReason.Gated || kind == LegKind.GateOut;
        var past = sample.Leg >= plan.Legs.Count;
        if (!leaving && past) return false;

        // An annihilated ship that was not on a gate-out leg fades straight away instead of flying
        // through.
        var fading = leaving && (past || s.Gone == RemovalReason.Gated && kind != LegKind.GateOut);
        var leg = Math.Min(sample.Leg, plan.Legs.Count - 1);
        var last = leaving ? plan.Legs[leg].End : plan.LegStart(leg);
        SpaceGate gate = null;
        var nearest = double.MaxValue;
        foreach (var g in Layout.Gates)
        {
            var d = (g.Centre - last).Length;
            if (d < nearest) { nearest = d; gate = g; }
        }
        if (gate is null) return fading;

        var strength = fading
            ? 1 - (past ? (tick - plan.EndTick) / 10 : s.GoneFor) / GateFlashSeconds
            : leaving ? Smooth(0.7, 1, sample.Phase)
            : 1 - Smooth(0, StreakSeconds, sample.Phase);
        if (strength > 0)
        {
            // Several ships at one gate share a single flash, which keeps the strongest.
            _flash[gate.Index] = Math.Max(_flash.GetValueOrDefault(gate.Index), (float)strength);
            var position = Conv.ToGd(gate.Centre) / 1000f;
            var size = 3.9f;
            var across = position - Camera.GlobalPosition;
            var view = Camera.GlobalBasis;
            var distance = across.Dot(-view.Z);
            // This caps the glow's on-screen size at FlashGlowMaxPixels when the gate is close.
            if (distance > 0) size = Mathf.Min(size, FlashGlowMaxPixels * distance / FocalPixels);
            var colour = FlashColour;
            colour.A = (float)(0.5 * strength);
            _glows.Glow(Camera, position, size, colour);
        }
        if (fading) return true;

        // A streak behind the ship along its direction of flight, at most StreakSeconds of travel long.
        var speed = sample.Speed;
        if (speed > 1)
        {
            var direction = sample.Velocity * (1 / speed);
            // The streak never reaches back past where it started, whether that is the start of
            // the leg or the gate.
            var length = Math.Min(leaving ? (at - plan.LegStart(leg)).Length : (at - gate.Centre).Length, speed * StreakSeconds);
            _streaks.Line(Camera, FocalPixels, Conv.ToGd(at - direction * length) / 1000f, Conv.ToGd(at) / 1000f, 2f,
                new Color(StreakColour, 0f), new Color(StreakColour, 0.85f), 0.307725f);
        }
        return false;
    }

    static double Smooth(double a, double b, double x)
    {
        // If a equals b this divides by zero, and the clamp does not catch the NaN.
        var t = Math.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// How many pixels a sphere of the given radius spans on screen, or <see cref="float.MaxValue"/>
    /// when the camera is inside it or it reaches the edge of the view.
    /// </summary>
    public static float ScreenExtent(Transform3D cam, Vector3 at, float radius, float focal)
    {
        var to = at - cam.Origin;
        var distance = to.Length();
        if (radius >= distance) return float.MaxValue;
        var along = Mathf.Acos(Mathf.Clamp(to.Dot(-cam.Basis.Z) / distance, -1, 1));
        var angular = Mathf.Asin(radius / distance);
        // 1.5393804 is 88.2°. Near 90° the tangent blows up, so the ship is reported as filling
        // the view.
        if (along + angular >= 1.5393804f) return float.MaxValue;
        return focal * (Mathf.Tan(along + angular) - Mathf.Tan(along - angular));
    }

    /// <summary>
    /// Whether a rig of this colour can be had this frame: one from the pool, or a new one within
    /// the per-frame budget, which is larger for the first <see cref="WarmSeconds"/>.
    /// </summary>
    bool CanTake(Color team)
    {
        if (_pool.TryGetValue(team, out var rest) && rest.Count > 0) return true;
        var frame = Godot.Engine.GetProcessFrames();
        // The budget resets once per process frame, however many times the view draws in that
        // frame.
        if (frame != _madeFrame) { _madeFrame = frame; _madeThisFrame = 0; }
        return _madeThisFrame < (_age < WarmSeconds ? WarmModelsPerFrame : NewModelsPerFrame);
    }

    Rig Take(Color team)
    {
        if (_pool.TryGetValue(team, out var rest) && rest.Count > 0) return rest.Pop();

        // Only newly built rigs count against the budget. Rigs taken from the pool are free.
        _madeThisFrame++;
        var set = ShipModels.Ship(team);
        ShipModels.FlightPose(set);
        var meshes = new List<GeometryInstance3D>();
        foreach (Node node in set.Root.FindChildren("*", "GeometryInstance3D", true, false))
            meshes.Add((GeometryInstance3D)node);
        foreach (var m in meshes) m.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // The thrust gets a material of its own, so its glow can follow this ship's acceleration.
        var thrust = new StandardMaterial3D
        {
            AlbedoColor = ShipModels.LampOff.AlbedoColor,
            EmissionEnabled = true, Emission = ShipModels.LampOn.Emission,
            EmissionEnergyMultiplier = 0, Roughness = 0.6f,
        };
        set.Thrust.MaterialOverride = thrust;
        _models.AddChild(set.Root);
        return new Rig { R = set, Team = team, Meshes = meshes.ToArray(), Thrust = thrust };
    }

    void HideModel(Ship s)
    {
        if (s.Rig == null) return;
        s.Rig.R.Root.Visible = false;
        if (!_pool.TryGetValue(s.Rig.Team, out var rest)) _pool[s.Rig.Team] = rest = new();
        rest.Push(s.Rig);
        s.Rig = null;
    }

    /// <summary>
    /// Returns the ship's rig to the pool and forgets that it was drawn.
    /// </summary>
    void Release(Ship s)
    {
        HideModel(s);
        s.Seen = false;
    }

    /// <summary>
    /// Lamps are lit while the ship is in one of its resting states, and the thrust glows with the
    /// ship's acceleration along its heading.
    /// </summary>
    static void Light(Rig rig, FlightPlan plan, double tick, double heading)
    {
        // The tick is floored because the traffic state is defined on whole ticks.
        var lit = SpaceTraffic.StateOf(plan, (long)Math.Floor(tick)) is ShipState.Holding or ShipState.MarkRemoval;
        if (lit != rig.LampsOn)
        {
            rig.LampsOn = lit;
            foreach (var lamp in rig.R.Lamps)
                lamp.MaterialOverride = lit ? null : ShipModels.LampOff;
        }

        // This is the velocity change over one tick, centred on the current tick.
        var change = plan.At(tick + 0.5).Velocity - plan.At(tick - 0.5).Velocity;
        // This is the acceleration along the nose, which points along −Z turned by the heading.
        // Dividing by 0.1 gives per second, and 2500 m/s² is full thrust. Braking clamps to 0.
        var level = (float)Math.Clamp((-Math.Sin(heading) * change.X - Math.Cos(heading) * change.Z) / 0.1 / 2500, 0, 1);
        // Small changes are skipped so the materials are not rewritten every frame.
        if (Math.Abs(level - rig.ThrustLevel) < 0.02f) return;
        rig.ThrustLevel = level;
        rig.Thrust.AlbedoColor = ShipModels.LampOff.AlbedoColor.Lerp(ShipModels.LampOn.AlbedoColor, level);
        rig.Thrust.EmissionEnergyMultiplier = ShipModels.LampOn.EmissionEnergyMultiplier * level;
    }

    static void SetFade(Rig rig, float transparency)
    {
        // The 0.004 threshold avoids setting transparency on every mesh each frame for changes too
        // small to see.
        if (Math.Abs(transparency - rig.Fade) < 0.004f) return;
        rig.Fade = transparency;
        foreach (var mesh in rig.Meshes) mesh.Transparency = transparency;
    }

    /// <summary>
    /// Where a ship hidden inside the station is docked: the mouth of its hub or the face of its
    /// collar, else the hub whose berth is nearest the plan's end.
    /// </summary>
    Vec3d DockedAnchor(FlightPlan plan)
    {
        var station = Layout.Station;
        if (station is null) return plan.Final;
        var lane = SpaceLayout.LaneOf(plan.Lane);
        if (lane.Kind == LaneKind.In)
            return lane.Part != StationPart.Collar ? Layout.Hubs[lane.Index].Mouth : Layout.Collars[lane.Index].Face;
        if (lane.Kind == LaneKind.Out)
            return plan.Feeder != StationPart.Collar ? Layout.Hubs[lane.Index].Mouth : Layout.Collars[lane.Index].Face;

        StationHub nearest = null;
        var best = double.MaxValue;
        foreach (var hub in Layout.Hubs)
            foreach (var berth in new[] { hub.BerthIn, hub.BerthOut })
            {
                var d = (berth - plan.Final).Length;
                if (d < best) { best = d; nearest = hub; }
            }
        // When no berth is within BerthNear metres, a fixed point 40 m up in station space is
        // used.
        if (nearest is null || !(best < BerthNear)) return station.ToSpace(new Vec3d(0, 40, 0));
        return nearest.Mouth;
    }

    /// <summary>
    /// Whether the ship is inside the station at this tick, and so not drawn. The sample at the
    /// tick is given back either way.
    /// </summary>
    public bool Hidden(FlightPlan plan, double tick, out FlightSample sample)
    {
        sample = plan.At(tick);
        var station = Layout.Station;
        if (station is null) return false;
        if (SpaceTraffic.IsInside(plan, (long)Math.Floor(tick))) return true;

        var lane = SpaceLayout.LaneOf(plan.Lane);
        var berthing = sample.Leg < plan.Legs.Count &&
            (plan.Legs[sample.Leg].Kind is LegKind.BayIn or LegKind.BayOut) &&
            (lane.Kind is LaneKind.In or LaneKind.Out);
        if (berthing && lane.Part != StationPart.Collar)
        {
            var hub = Layout.Hubs[lane.Index];
            var offset = sample.Position - station.Centre;
            var radius = plan.Legs[sample.Leg].Kind == LegKind.BayOut
                ? StationGeometry.HubDrawOutRadius(plan.Size)
                : StationGeometry.HubDrawInRadius(plan.Size);
            // The ship is hidden once its horizontal projection on the hub axis falls inside 12.5
            // times the hub's draw radius.
            if (offset.X * hub.Axis.X + offset.Z * hub.Axis.Z < radius * 12.5) return true;
        }
        return false;
    }

    public readonly record struct DrawnShip(Vec3d Position, float Pixels, bool Model, double Scale, LegKind? Leg = null);

    sealed class Ship
    {
        public required int Id;
        public RemoteShip Data;
        public FlightPlan Plan;
        public bool Seen;
        public double LastTick;
        public Vec3d Position;
        public DrawnAttitude Attitude;
        public Vec3d Offset;
        public double ScaleOffset;
        public RemovalReason? Gone;
        public double GoneFor;
        public Rig Rig;
        public Landing Ground;
        public FlightPlan GroundFor;
        public double Scale = 1;
        /// <summary>
        /// Starting at BlendSeconds means no easing is running.
        /// </summary>
        public double BlendFor = BlendSeconds;
    }

    sealed class Rig
    {
        public required ShipModels.ShipRig R;
        public required Color Team;
        public required GeometryInstance3D[] Meshes;
        public required StandardMaterial3D Thrust;
        public bool LampsOn;
        public float Fade;
        /// <summary>
        /// The −1 forces the first Light call to write the thrust material.
        /// </summary>
        public float ThrustLevel = -1f;
    }

    sealed record Landing(Vec3d GroundPoint, double GroundY, double PassTick, bool Up, Vec3d Centre);
}
