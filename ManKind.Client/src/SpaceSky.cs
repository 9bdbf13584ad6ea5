/*
 * Gives each star system a sky: one Sky resource per galaxy zone, built from a nebula shader with
 * that zone's palette, and a per-system rotation drawn from a random stream keyed on the system
 * id. Apply is the entry point. It looks up the zone's sky in a static cache or creates it, then
 * sets the sky and the system's rotation on the environment. The shader is loaded on the first
 * Create and shared by every zone's material.
 */
using Godot;
using System.Collections.Generic;
using ManKind.Sim.Systems;
using ManKind.Sim.Numerics;

namespace ManKind.Client
{
    /// <summary>
    /// Each approach zone has its own nebula sky.
    /// </summary>
    public static class SpaceSky
    {
        /// <summary>
        /// Systems in the same zone share one Sky and differ only in rotation; the cache is static,
        /// so each zone's sky is built at most once per process.
        /// </summary>
        static readonly Dictionary<GalaxyZone, Sky> Skies = new();
        static Shader _shader;

        public static GalaxyZone ThemeOf(StarSystemDef system) => system.Zone;

        /// <summary>
        /// Each system still turns the sky around its own axis — the constellations above Korath
        /// are not the ones above Vekka.
        /// </summary>
        public static Vector3 RotationOf(StarSystemDef system)
        {
            // The stream is keyed on the id plus a fixed suffix. It gives a tilt within ±0.6 rad,
            // any heading within a full turn, and a roll within ±0.4 rad.
            var rng = DetRandom.Derive(0, system.Id + ":sky");
            return new Vector3(
                (float)rng.Range(-0.6, 0.6),
                (float)rng.Range(-Mathf.Pi, Mathf.Pi),
                (float)rng.Range(-0.4, 0.4));
        }

        public static void Apply(Godot.Environment environment, StarSystemDef system)
        {
            var zone = ThemeOf(system);
            // Create runs only on the first Apply for a zone; later systems in that zone reuse the
            // sky.
            if (!Skies.TryGetValue(zone, out var sky))
                Skies.Add(zone, sky = Create(zone));
            environment.BackgroundMode = Godot.Environment.BGMode.Sky;
            environment.Sky = sky;
            environment.SkyRotation = RotationOf(system);
            environment.ReflectedLightSource = Godot.Environment.ReflectionSource.Disabled;
        }

        /// <summary>
        /// Any zone not named in the switch falls through to the last palette.
        /// </summary>
        static Sky Create(GalaxyZone zone)
        {
            (Color primary, Color secondary, Color core, float strength, float width, float stars, float seed) = zone switch
            {
                GalaxyZone.SharedPve  => (new Color(.04f,.64f,.65f), new Color(.15f,.28f,.9f), new Color(.4f,.9f,.78f), 1.10f, .37f, 1.0f, 19f),
                GalaxyZone.FrontierPvp    => (new Color(.74f,.1f,.075f), new Color(.37f,.08f,.5f), new Color(.98f,.43f,.16f), 1.15f, .35f, .85f, 41f),
                GalaxyZone.DeepSpace   => (new Color(.36f,.1f,.72f), new Color(.055f,.25f,.52f), new Color(.64f,.4f,.95f), .90f, .28f, .65f, 73f),
                _                 => (new Color(.08f,.31f,.86f), new Color(.85f,.31f,.07f), new Color(.98f,.78f,.4f), 1.15f, .38f, 1.0f, 7f),
            };
            _shader ??= GD.Load<Shader>("res://Assets/Space/region_sky.gdshader");
            var material = new ShaderMaterial { Shader = _shader };
            material.SetShaderParameter("primary", primary);
            material.SetShaderParameter("secondary", secondary);
            material.SetShaderParameter("core_color", core);
            material.SetShaderParameter("strength", strength);
            material.SetShaderParameter("band_width", width);
            material.SetShaderParameter("star_density", stars);
            // One number is spread into three axes, e.g. seed 19 gives (19, 13.49, -8.17).
            material.SetShaderParameter("seed", new Vector3(seed, seed * 0.71f, -seed * 0.43f));
            return new Sky
            {
                SkyMaterial = material,
                RadianceSize = Sky.RadianceSizeEnum.Size256,
                ProcessMode = Sky.ProcessModeEnum.Quality,
            };
        }
    }
}
