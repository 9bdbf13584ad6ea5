using System;
using System.Collections.Generic;
using Godot;
using ManKind.Sim.Numerics;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

/// <summary>
/// How bodies look from space: the air around a world, the bands and storms of gas giants, the surface and halo of
/// stars, and the space environment itself. Looks of giants and stars are keyed by the simulation's body ids.
/// </summary>
public static class SpaceLooks
{
    /// <summary>
    /// Looks keyed by the simulation's body ids; GiantOf falls back to one of these for any id not
    /// listed.
    /// </summary>
    private static readonly Dictionary<string, GiantLook> Giants = new()
    {
        ["haven.bellows"]   = new GiantLook(new(0.70f, 0.58f, 0.42f, 1f), new(0.55f, 0.40f, 0.30f, 1f), new(0.64f, 0.50f, 0.38f, 1f), 7f,  0.08f, 0.05f, 0f),
        ["cinder.maelstrom"] = new GiantLook(new(0.60f, 0.64f, 0.68f, 1f), new(0.34f, 0.40f, 0.48f, 1f), new(0.70f, 0.62f, 0.54f, 1f), 11f, 0.07f, 0.10f, 0.20f),
        ["kestrel.zephyr"]  = new GiantLook(new(0.48f, 0.42f, 0.66f, 1f), new(0.22f, 0.18f, 0.32f, 1f), new(0.71f, 0.61f, 0.76f, 1f), 14f, 0.12f, 0.07f, 0.11f),
    };

    /// <summary>
    /// StarOf falls back to the "haven.star" entry, so that key must stay in this table.
    /// </summary>
    private static readonly Dictionary<string, StarLook> Stars = new()
    {
        ["haven.star"]   = new StarLook(new(1.00f, 0.85f, 0.45f, 1f), 1.30f, 0.45f, new(1.00f, 0.97f, 0.92f, 1f), 2.2f),
        ["cinder.star"]  = new StarLook(new(1.00f, 0.58f, 0.30f, 1f), 1.30f, 0.45f, new(1.00f, 0.97f, 0.93f, 1f), 2.3f),
        ["gloam.star"]   = new StarLook(new(0.85f, 0.40f, 0.32f, 1f), 1.00f, 0.25f, new(1.00f, 0.97f, 0.95f, 1f), 1.7f),
        ["serein.star"]  = new StarLook(new(0.99f, 0.93f, 0.79f, 1f), 1.10f, 0.35f, new(1.00f, 0.98f, 0.96f, 1f), 2.0f),
        ["morrow.star"]  = new StarLook(new(0.97f, 0.72f, 0.55f, 1f), 1.15f, 0.32f, new(1.00f, 0.97f, 0.94f, 1f), 2.1f),
        ["amber.star"]   = new StarLook(new(0.98f, 0.68f, 0.24f, 1f), 1.20f, 0.40f, new(1.00f, 0.97f, 0.93f, 1f), 2.1f),
        ["kestrel.star"] = new StarLook(new(0.58f, 0.75f, 1.00f, 1f), 1.10f, 0.36f, new(0.96f, 0.98f, 1.00f, 1f), 2.2f),
        ["redoubt.star"] = new StarLook(new(0.82f, 0.28f, 0.38f, 1f), 1.00f, 0.30f, new(1.00f, 0.96f, 0.96f, 1f), 1.9f),
    };

    private static readonly Shader AtmosphereShader = GD.Load<Shader>("res://Assets/Space/atmosphere.gdshader");
    private static readonly Shader GiantShader = GD.Load<Shader>("res://Assets/Space/gas_giant.gdshader");
    private static readonly Shader StarShader = GD.Load<Shader>("res://Assets/Space/star.gdshader");
    private static readonly Shader HaloShader = GD.Load<Shader>("res://Assets/Space/star_halo.gdshader");

    public static readonly SphereMesh Sphere = new() { Radius = 1f, Height = 2f, RadialSegments = 64, Rings = 32 };
    /// <summary>A finer unit sphere for the ocean's own shell.</summary>
    public static readonly SphereMesh SeaShell = new() { Radius = 1f, Height = 2f, RadialSegments = 128, Rings = 64 };
    public static readonly StandardMaterial3D Sea = SpaceSea();
    public static readonly ShaderMaterial Globe = PlanetRenderer.TerrainMaterial();

    public const double LoopSeconds = 600;
    public const float HaloRadii = 2.6f;

    /// <summary>The star viewed as a disc: a billboard quad whose fragment shader draws the corona.</summary>
    public static readonly QuadMesh HaloQuad = new() { Size = new(2f, 2f) };
    public const float StarRange = 2000f;
    public const float StarAttenuation = 0.2f;
    public const float SpaceAmbientEnergy = 0.4f;

    private static StandardMaterial3D SpaceSea()
    {
        // The surface ocean material is reused with a rougher, non-metallic finish so the sea
        // reads softer from orbit.
        var water = PlanetSurface.OceanMaterial();
        water.Roughness = 0.6f;
        water.Metallic = 0f;
        water.MetallicSpecular = 0.25f;
        return water;
    }

    /// <summary>
    /// Touching the terrain material's RID in the static constructor makes it exist on the
    /// rendering server as soon as this class is first used.
    /// </summary>
    static SpaceLooks() => Globe.GetRid();

    /// <summary>
    /// The air a world wears, chosen by its biome; a barren world has none.
    /// </summary>
    public static Air? AirOf(PlanetDefinition world) => world.Biome switch
    {
        Biome.Temperate => new Air(new(0.42f, 0.62f, 1.00f, 1f), 0.045f, 0.17f),
        Biome.Oceanic => new Air(new(0.36f, 0.58f, 1.00f, 1f), 0.045f, 0.17f),
        Biome.Frozen => new Air(new(0.80f, 0.52f, 0.34f, 1f), 0.040f, 0.15f),
        Biome.Volcanic => new Air(new(0.92f, 0.72f, 0.50f, 1f), 0.040f, 0.30f),
        Biome.Barren => null,
        Biome.Gas => new Air(new(0.66f, 0.80f, 1.00f, 1f), 0.035f, 0.35f),
        _ => new Air(new(0.55f, 0.62f, 0.80f, 1f), 0.040f, 0.25f)
    };

    /// <summary>
    /// A translucent shell over the globe, drawn by the atmosphere shader and scaled out to the top of the air.
    /// </summary>
    public static MeshInstance3D AirShell(Air air, Vector3 starPosition, float highGround = 1f)
    {
        // Priority 1 puts the translucent shell after default-priority transparent materials, so
        // it is drawn over them.
        ShaderMaterial material = new()
        {
            Shader = AtmosphereShader,
            RenderPriority = 1
        };
        material.SetShaderParameter("tint", air.Tint);
        material.SetShaderParameter("density", air.Density);
        material.SetShaderParameter("star_position", starPosition);
        // The shell's radius is the highest ground plus the air's thickness, both in units of the
        // globe's radius.
        float outer = highGround + air.Thickness;
        // The shader gets the ground radius as a fraction of the shell, because the mesh is a unit
        // sphere scaled by outer: ground 1 and thickness 0.045 give outer 1.045 and inner about
        // 0.957.
        material.SetShaderParameter("inner", 1f / outer);

        return new MeshInstance3D
        {
            Mesh = Sphere,
            MaterialOverride = material,
            Scale = Vector3.One * outer
        };
    }

    public static GiantLook GiantOf(SystemBody giant)
    {
        if (Giants.TryGetValue(giant.Id, out GiantLook known))
        {
            return known;
        }

        // An unknown giant borrows one of the known looks, picked from its id so it stays the same every time.
        DetRandom random = DetRandom.Derive(0, giant.Id + ":look");
        // One draw in two takes the banded look with its storm cleared, the other takes the calm
        // one; the key ":look" keeps this draw apart from the seed stream that GiantMaterial
        // derives from the bare id.
        if (random.NextInt(2) != 0)
        {
            return Giants["cinder.maelstrom"] with { Storm = 0f };
        }
        return Giants["haven.bellows"];
    }

    /// <summary>
    /// The giant's bands and storm, seeded by its id; the storm sits at the longitude the given direction faces.
    /// </summary>
    public static ShaderMaterial GiantMaterial(SystemBody giant, Vector3 facing)
    {
        GiantLook look = GiantOf(giant);
        // The same id always yields the same seed, so a giant looks alike each time its material
        // is built.
        DetRandom random = DetRandom.Derive(0, giant.Id);
        ShaderMaterial material = new() { Shader = GiantShader };
        material.SetShaderParameter("band_light", look.Light);
        material.SetShaderParameter("band_dark", look.Dark);
        material.SetShaderParameter("accent", look.Accent);
        material.SetShaderParameter("seed", new Vector3(
            (float)random.Range(-60, 60), (float)random.Range(-60, 60), (float)random.Range(-60, 60)));
        material.SetShaderParameter("bands", look.Bands);
        material.SetShaderParameter("turbulence", look.Turbulence);
        material.SetShaderParameter("wind", look.Wind);
        material.SetShaderParameter("storm", look.Storm);
        // The storm's longitude is the angle of the facing direction in the XZ plane, in radians
        // from -π to π; its latitude is drawn from the same seeded stream after the three seed
        // values, so reordering these calls moves the storm.
        material.SetShaderParameter("storm_at", new Vector2(
            Mathf.Atan2(facing.Z, facing.X), (float)random.Range(-0.45, -0.25)));
        return material;
    }

    /// <summary>A giant's air takes the colour of its light bands.</summary>
    public static Air GiantAir(SystemBody giant) => new(GiantOf(giant).Light, 0.05f, 0.35f);

    public static StarLook StarOf(SystemBody star) =>
        star != null && Stars.TryGetValue(star.Id, out StarLook look) ? look : Stars["haven.star"];

    /// <summary>
    /// The share of a star's light that reaches this far: a soft power falloff that fades smoothly to nothing at
    /// <see cref="StarRange"/>.
    /// </summary>
    public static float StarLightAt(float distance)
    {
        // The floor keeps the negative power below finite at distance zero.
        float falloff = Mathf.Max(distance, 0.0001f);
        // The fourth power keeps reach near 1 close in and drops it to 0 at StarRange; at 1000,
        // half the range, reach is 1 - 0.0625 = 0.9375. Beyond the range the Max holds it at 0 so
        // the square cannot climb back up.
        float reach = Mathf.Max(1f - Mathf.Pow(falloff / StarRange, 4f), 0f);
        // Squaring reach flattens the fade at the edge, and the -0.2 power dims slowly with
        // distance: at 100 it gives about 0.40, times 0.9975 squared for reach.
        return reach * reach * Mathf.Pow(falloff, -0.2f);
    }

    /// <summary>
    /// The star's surface, drawn by its own shader, seeded by the star's id and looping over <see cref="LoopSeconds"/>.
    /// </summary>
    public static ShaderMaterial StarMaterial(SystemBody star)
    {
        StarLook look = StarOf(star);
        DetRandom random = DetRandom.Derive(0, star.Id);
        ShaderMaterial material = new() { Shader = StarShader };
        material.SetShaderParameter("color", look.Surface);
        material.SetShaderParameter("energy", look.Energy);
        material.SetShaderParameter("seed", new Vector3(
            (float)random.Range(-60, 60), (float)random.Range(-60, 60), (float)random.Range(-60, 60)));
        // The shader takes a float, so the double loop length is narrowed here.
        material.SetShaderParameter("loop_seconds", (float)LoopSeconds);
        return material;
    }

    /// <summary>The corona around a star, in the star's colour and glow.</summary>
    public static ShaderMaterial HaloMaterial(SystemBody star)
    {
        StarLook look = StarOf(star);
        ShaderMaterial material = new() { Shader = HaloShader };
        material.SetShaderParameter("color", look.Surface);
        material.SetShaderParameter("strength", look.Glow);
        // The halo quad spans HaloRadii star radii, so the star's edge sits at 1 / 2.6, about
        // 0.385, of the quad's half-size.
        material.SetShaderParameter("inner", 1f / HaloRadii);
        return material;
    }

    public static Godot.Environment Environment(StarSystemDef system = null)
    {
        // Glow is turned off under the compatibility renderer and on under every other one.
        bool glow = RenderingServer.GetCurrentRenderingMethod() != "gl_compatibility";
        var environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.010f, 0.012f, 0.025f, 1f),
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color(0.35f, 0.38f, 0.45f, 1f),
            AmbientLightEnergy = SpaceAmbientEnergy,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
            GlowEnabled = glow,
            GlowIntensity = 0.6f,
            GlowHdrThreshold = 1f
        };

        // Without a given system the backdrop is the Haven system's sky.
        SpaceSky.Apply(environment, system ?? StarSystems.Haven);
        return environment;
    }

    /// <summary>
    /// An atmosphere: its colour, how far it reaches above the ground and how dense it looks.
    /// </summary>
    public readonly record struct Air(Color Tint, float Thickness, float Density);

    /// <summary>
    /// How a gas giant looks: light and dark band colours, an accent colour, how many bands, how
    /// much they churn, how fast they drift, and the strength of its storm, where zero means none.
    /// </summary>
    public readonly record struct GiantLook(
        Color Light, Color Dark, Color Accent, float Bands, float Turbulence, float Wind, float Storm);

    // A star's surface colour and energy, the strength of its halo, and the light it casts.
    public readonly record struct StarLook(Color Surface, float Energy, float Glow, Color Light, float LightEnergy);
}
