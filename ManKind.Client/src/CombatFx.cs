using Godot;

namespace ManKind.Client;

/// <summary>
/// Short-lived combat visuals, all procedural: a shell streak with a muzzle spark, an expanding
/// impact ring with dust, a block destruction that flashes and puffs smoke, and a vehicle explosion
/// that scorches the ground and blows chunks upward. Anything without an AnimationPlayer has to
/// animate by hand — each effect is a tiny node pushed every frame until it fades, then it frees itself.
///
/// The materials that never change are shared statics: one material per effect kind, not one per
/// burst, so a steady stream of shots does not mean a stream of new materials. Effects that fade
/// their own colour get a material of their own.
/// </summary>
public partial class CombatFx : Node3D
{
    /// <summary>
    /// Built lazily on first use and shared by every instance of this class; none of these are ever
    /// recoloured at runtime.
    /// </summary>
    private static StandardMaterial3D _tracer, _spark, _flash, _shell;

    /// <summary>
    /// Unshaded and alpha-blended, so the colour alpha controls the fade and scene lighting does
    /// not dim the glow.
    /// </summary>
    private static StandardMaterial3D Glow(Color c, float energy) => new()
    {
        AlbedoColor = c, EmissionEnabled = true, Emission = c,
        EmissionEnergyMultiplier = energy, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
    };

    private static StandardMaterial3D TracerMat => _tracer ??= Glow(new Color(1.0f, 0.85f, 0.40f, 0.9f), 4f);
    private static StandardMaterial3D SparkMat => _spark ??= Glow(new Color(1.0f, 0.95f, 0.70f, 1f), 6f);
    private static StandardMaterial3D FlashMat => _flash ??= Glow(new Color(1.0f, 0.6f, 0.2f, 0.85f), 5f);
    private static StandardMaterial3D ShellMat => _shell ??= Glow(new Color(1.0f, 0.75f, 0.35f, 1f), 7f);

    /// <summary>How many shells and impacts have been drawn so far.</summary>
    public int ShellsDrawn { get; private set; }
    public int ImpactsDrawn { get; private set; }

    /// <summary>
    /// The arc steepens with distance: a near shot is nearly flat, a far one lobs. 10° up to 60 m,
    /// rising to 30° at 400 m and beyond.
    /// </summary>
    public static float ShellElevation(float meters) =>
        Mathf.DegToRad(10f + 20f * Mathf.Clamp((meters - 60f) / 340f, 0f, 1f));

    public void Shell(Vector3 from, Vector3 to, float seconds, Vector3 up)
    {
        ShellsDrawn++;

        // The spark at the muzzle.
        Spark(from, 0.8f);

        // Peak height is the segment span × tan(elev) / 4 — the parabola's own maximum between its
        // endpoints.
        var span = from.DistanceTo(to);
        // Worked number: at 400 m the elevation is 30°, so the apex is 400 × tan 30° / 4 ≈ 57.7 m;
        // at 60 m it is 60 × tan 10° / 4 ≈ 2.6 m.
        var apex = span * Mathf.Tan(ShellElevation(span)) / 4f;

        // The round itself: a sphere, since it is seen end-on as often as it is seen from the side.
        var mesh = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.3f, Height = 0.6f, RadialSegments = 8, Rings = 4 } };
        mesh.MaterialOverride = ShellMat;
        mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(mesh);
        mesh.GlobalPosition = from;

        // The trail, nearly still, thinning out behind the round.
        var trail = new CpuParticles3D
        {
            Amount = 24, Lifetime = 0.5, Emitting = true, LocalCoords = false,
            Gravity = Vector3.Zero, Spread = 5f,
            InitialVelocityMin = 0f, InitialVelocityMax = 0.2f,
            ScaleAmountMin = 0.5f, ScaleAmountMax = 0.9f,
            Mesh = new SphereMesh { Radius = 0.18f, Height = 0.36f, RadialSegments = 6, Rings = 3,
                                     Material = new StandardMaterial3D {
                                         AlbedoColor = new Color(0.7f, 0.68f, 0.64f, 0.45f),
                                         Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                                         ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded } },
        };
        mesh.AddChild(trail);

        var lift = up.Normalized();
        // A zero or negative duration becomes 0.1 s, so t never divides by zero and the round is
        // still seen for a moment.
        Play(mesh, Mathf.Max(0.1f, seconds), (n, t) =>
            n.GlobalPosition = from.Lerp(to, t) + lift * (4f * apex * t * (1f - t)));
    }

    /// <summary>An expanding ring at the surface and a puff of dust: the shell going in.</summary>
    public void Impact(Vector3 at, float radius, Vector3 up)
    {
        ImpactsDrawn++;
        var ring = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = Mathf.Max(0.1f, radius - 0.35f), OuterRadius = radius,
                                    Rings = 32, RingSegments = 6 },
        };
        // The ring fades its own alpha, so it needs its own material; fading the shared one would
        // dim every other effect that uses it.
        var ringMat = Glow(new Color(1.0f, 0.55f, 0.20f, 0.8f), 3f);
        ring.MaterialOverride = ringMat;
        ring.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(ring);
        ring.GlobalPosition = at + up.Normalized() * 0.3f;
        // The ring lies flat against the surface.
        ring.Basis = new Basis(new Quaternion(Vector3.Up, up.Normalized()));

        Play(ring, 0.6, (n, t) =>
        {
            // Sqrt makes the ring open fast and slow down: at t = 0.25 it is already at 0.35 +
            // 0.65 × 0.5 = 0.675 of its radius. Y stays at 0.2, keeping it flat.
            n.Scale = new Vector3(0.35f + 0.65f * Mathf.Sqrt(t), 0.2f, 0.35f + 0.65f * Mathf.Sqrt(t));
            // Only alpha changes; the rest of the colour is kept from the current albedo.
            ringMat.AlbedoColor = new Color(ringMat.AlbedoColor, 0.8f * (1 - t));
        });
        Spark(at + up.Normalized() * 0.6f, 1.6f);

        var dust = new CpuParticles3D
        {
            OneShot = true, Amount = 40, Lifetime = 1.6f, Explosiveness = 0.95f, Emitting = true,
            Direction = Vector3.Up, Spread = 70f, InitialVelocityMin = 2f, InitialVelocityMax = 6f,
            Gravity = new Vector3(0, -4f, 0), ScaleAmountMin = 0.7f, ScaleAmountMax = 1.6f,
            Mesh = new SphereMesh { Radius = 0.4f, Height = 0.8f, RadialSegments = 6, Rings = 3,
                                     Material = new StandardMaterial3D {
                                         AlbedoColor = new Color(0.42f, 0.36f, 0.30f, 0.6f),
                                         Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                                         ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded } },
        };
        AddChild(dust);
        dust.GlobalPosition = at + up.Normalized() * 0.4f;
        dust.Basis = new Basis(new Quaternion(Vector3.Up, up.Normalized()));
        // Kept past the 1.6 s particle lifetime so the last one-shot particles finish before the
        // node is freed.
        Play(dust, 1.9);
    }

    /// <summary>
    /// A line from muzzle to impact that thins away over a few frames — the cheapest readable
    /// "something happened here" there is.
    /// </summary>
    public void Tracer(Vector3 from, Vector3 to, Color? tint = null)
    {
        var length = from.DistanceTo(to);
        // Below 0.1 m the direction is unreliable and LookAt could be handed a near-zero vector,
        // so nothing is drawn.
        if (length < 0.1f) return;

        var mesh = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.12f, 0.12f, length) },
        };
        // A tinted tracer gets a fresh material each call; the untinted one shares the static one.
        mesh.MaterialOverride = tint is null ? TracerMat : Glow(tint.Value, 4f);
        mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(mesh);
        mesh.GlobalPosition = (from + to) / 2f;
        // A line that is nearly vertical switches to Right as its up hint, because LookAt cannot
        // use an up that is parallel to the view direction.
        mesh.LookAt(to, Mathf.Abs((to - from).Normalized().Dot(Vector3.Up)) > 0.99f ? Vector3.Right : Vector3.Up);

        // Shrinks only the cross-section; the length on Z stays at 1 until the node is freed.
        Play(mesh, 0.12, (n, t) => n.Scale = new Vector3(1f - t, 1f - t, 1));
        Spark(to, 0.5f);
    }

    /// <summary>A quick flash that grows and fades — for hits and for the scatter a miss leaves.</summary>
    public void Spark(Vector3 at, float radius = 0.4f)
    {
        var mesh = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = radius, Height = radius * 2, RadialSegments = 8, Rings = 4 },
        };
        mesh.MaterialOverride = SparkMat;
        mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(mesh);
        mesh.GlobalPosition = at;

        Play(mesh, 0.15, (n, t) => n.Scale = Vector3.One * (1 + t));
    }

    /// <summary>
    /// A destroyed block: one flash with a light on it, and a puff of smoke that drifts upward.
    /// </summary>
    public int Destructions { get; private set; }

    public void Destruction(Vector3 at, Vector3 up)
    {
        Destructions++;
        var flash = new MeshInstance3D { Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 12, Rings = 6 } };
        flash.MaterialOverride = FlashMat;
        flash.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(flash);
        // The flash sits one full up vector above the hit point, so the length of up changes the
        // offset here, and in the smoke position below.
        flash.GlobalPosition = at + up;

        var light = new OmniLight3D { LightColor = new Color(1, 0.6f, 0.25f), LightEnergy = 6f, OmniRange = 18f };
        flash.AddChild(light);

        Play(flash, 0.5, (n, t) =>
        {
            // Scales the unit sphere from radius 0.5 to 4 over the half second, while the light
            // fades out alongside it.
            n.Scale = Vector3.One * (0.5f + 3.5f * t);
            light.LightEnergy = 6f * (1 - t);
        });

        var smoke = new CpuParticles3D
        {
            OneShot = true, Amount = 30, Lifetime = 2.2f, Explosiveness = 0.9f, Emitting = true,
            Direction = Vector3.Up, Spread = 60f, InitialVelocityMin = 1.5f, InitialVelocityMax = 4f,
            Gravity = new Vector3(0, 0.6f, 0), ScaleAmountMin = 0.8f, ScaleAmountMax = 1.8f,
            Mesh = new SphereMesh { Radius = 0.45f, Height = 0.9f, RadialSegments = 6, Rings = 3,
                                     Material = new StandardMaterial3D {
                                         AlbedoColor = new Color(0.2f, 0.19f, 0.18f, 0.6f),
                                         Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                                         ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded } },
        };
        AddChild(smoke);
        smoke.GlobalPosition = at + up * 0.8f;
        smoke.Basis = new Basis(new Quaternion(Vector3.Up, up.Normalized()));
        Play(smoke, 2.6);
    }

    /// <summary>
    /// The fuel flash: a ball with a light on it, and a rim of shock. A vehicle is not a cube, so the
    /// burst is sized to the footprint of the wreck, never under a 2 m radius.
    /// </summary>
    public int Explosions { get; private set; }

    public void Explosion(Vector3 at, Vector3 up, Vector2 size, float height)
    {
        Explosions++;
        var u = up.Normalized();
        var basis = new Basis(new Quaternion(Vector3.Up, u));
        // Uses half the larger footprint side, never below 2: a 6 × 3 wreck gives 3, and a 2 × 2
        // wreck gives 2.
        var radius = Mathf.Max(2f, Mathf.Max(size.X, size.Y) * 0.5f);

        // The flash: a ball that swells past the wreck and dims — the one thing that makes a fuel
        // strike readable at range, and the one effect a small shell does not get.
        var fire = new MeshInstance3D { Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 16, Rings = 8 } };
        var fireMat = Glow(new Color(1f, 0.5f, 0.15f, 0.9f), 6f);
        fire.MaterialOverride = fireMat;
        fire.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(fire);
        // The flash is lifted to 40% of the wreck height, but never less than 1 m above the
        // ground.
        fire.GlobalPosition = at + u * Mathf.Max(1f, height * 0.4f);

        // The light reach grows with the wreck, at five times the burst radius.
        var light = new OmniLight3D { LightColor = new Color(1f, 0.55f, 0.2f), LightEnergy = 12f, OmniRange = radius * 5f };
        fire.AddChild(light);

        Play(fire, 1.1, (n, t) =>
        {
            // The fire ball goes from 0.4 to 1.5 times the radius, starting fast because of the
            // square root.
            n.Scale = Vector3.One * radius * (0.4f + 1.1f * Mathf.Sqrt(t));
            fireMat.AlbedoColor = new Color(fireMat.AlbedoColor, 0.9f * (1 - t));
            light.LightEnergy = 12f * (1 - t);
        });
        Spark(at + u * Mathf.Max(1f, height * 0.5f), radius * 0.6f);

        // The chunks: a vehicle coming apart is real mass moving.
        var chunks = new CpuParticles3D
        {
            OneShot = true, Amount = 48, Lifetime = 2.0, Explosiveness = 0.97f, Emitting = true,
            Direction = Vector3.Up, Spread = 55f, InitialVelocityMin = 6f, InitialVelocityMax = 15f,
            Gravity = new Vector3(0, -9.8f, 0),
            AngularVelocityMin = -360f, AngularVelocityMax = 360f,
            ScaleAmountMin = 0.5f, ScaleAmountMax = 1.4f,
            Mesh = new BoxMesh { Size = new Vector3(0.5f, 0.3f, 0.4f),
                                  Material = new StandardMaterial3D { AlbedoColor = new Color(0.12f, 0.10f, 0.09f) } },
        };
        AddChild(chunks);
        chunks.GlobalPosition = at + u * 0.8f;
        chunks.Basis = basis;
        Play(chunks, 2.3);

        // The shock ring: ground-hugging, spreading out past the wreck.
        var ringMat = Glow(new Color(0.55f, 0.47f, 0.4f, 0.7f), 0.5f);
        var ring = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 0.85f, OuterRadius = 1f, Rings = 40, RingSegments = 6 },
        };
        ring.MaterialOverride = ringMat;
        ring.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(ring);
        ring.GlobalPosition = at + u * 0.3f;
        ring.Basis = basis;
        Play(ring, 2.0, (n, t) =>
        {
            var r = radius * (0.6f + 1.4f * Mathf.Sqrt(t));
            // The ring is squashed on Y to 0.3 of its width so it hugs the ground as it spreads.
            n.Scale = new Vector3(r, 0.3f * r, r);
            ringMat.AlbedoColor = new Color(ringMat.AlbedoColor, 0.7f * (1 - t));
        });

        // The smoke: a heavy puff that climbs and thins.
        var smoke = new CpuParticles3D
        {
            OneShot = true, Amount = 60, Lifetime = 2.0, Explosiveness = 0.9f, Emitting = true,
            Direction = Vector3.Up, Spread = 80f, InitialVelocityMin = 2f, InitialVelocityMax = 7f,
            Gravity = new Vector3(0, -2f, 0), ScaleAmountMin = 1f, ScaleAmountMax = 2.4f,
            Mesh = new SphereMesh { Radius = 0.6f, Height = 1.2f, RadialSegments = 6, Rings = 3,
                                     Material = new StandardMaterial3D {
                                         AlbedoColor = new Color(0.3f, 0.27f, 0.24f, 0.55f),
                                         Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                                         ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded } },
        };
        AddChild(smoke);
        smoke.GlobalPosition = at + u * 0.5f;
        smoke.Basis = basis;
        Play(smoke, 2.4);

        // The scorch: one disc on the ground. It is the only effect that outlives the event: it
        // stays for ScorchSeconds and fades out over its last 30 s.
        var scorchMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.04f, 0.035f, 0.03f, 0.85f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 1f,
        };
        var scorch = new MeshInstance3D
        {
            Name = "Scorch",
            Mesh = new CylinderMesh { TopRadius = radius * 1.15f, BottomRadius = radius * 1.15f,
                                       Height = 0.06f, RadialSegments = 24 },
        };
        scorch.MaterialOverride = scorchMat;
        scorch.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(scorch);
        // Lifted 5 cm along up so the disc sits just above the surface.
        scorch.GlobalPosition = at + u * 0.05f;
        scorch.Basis = basis;
        // The scorch is tracked like any other effect, so Live stays above 0 for ScorchSeconds
        // after each explosion.
        Play(scorch, ScorchSeconds, (_, t) =>
        {
            // The alpha stays at full until the last 30 s, then falls linearly: t = 0.5 gives 90 s
            // left and a = 3, clamped to 1; t = 0.9 gives 18 s left and a = 0.6.
            var a = (float)Mathf.Clamp((1f - t) * ScorchSeconds / 30.0, 0.0, 1.0);
            scorchMat.AlbedoColor = new Color(scorchMat.AlbedoColor, 0.85f * a);
        });
    }

    // ── Lifetime ─────────────────────────────────────────────────────────
    /// <summary>
    /// The scorch outlives every other effect by over a minute, so it earned its own number.
    /// </summary>
    public const double ScorchSeconds = 180.0;

    /// <summary>
    /// Every node in here is a child of this node and is freed by _Process once its life runs out.
    /// </summary>
    private readonly System.Collections.Generic.List<Effect> _live = new();

    private sealed class Effect
    {
        public Node3D Node = null!;
        public double Age, Life;
        public System.Action<Node3D, float>? Update;
    }

    private void Play(Node3D node, double life, System.Action<Node3D, float>? update = null)
        => _live.Add(new Effect { Node = node, Life = life, Update = update });

    /// <summary>Effects alive right now — 0 once every burst has faded.</summary>
    public int Live => _live.Count;

    public override void _Process(double delta)
    {
        // Walks backwards so RemoveAt(i) does not shift entries still to be visited. Each entry
        // gets t = Age / Life, which stays under 1 here because an entry at or past its life is
        // removed instead of updated.
        for (var i = _live.Count - 1; i >= 0; i--)
        {
            var e = _live[i];
            e.Age += delta;
            // An effect whose node was freed elsewhere is dropped without calling its update, so
            // no callback ever touches a dead node.
            if (e.Age >= e.Life || !GodotObject.IsInstanceValid(e.Node))
            {
                if (GodotObject.IsInstanceValid(e.Node)) e.Node.QueueFree();
                _live.RemoveAt(i);
            }
            else e.Update?.Invoke(e.Node, (float)(e.Age / e.Life));
        }
    }
}
