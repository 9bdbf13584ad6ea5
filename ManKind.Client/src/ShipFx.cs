using Godot;

namespace ManKind.Client;

/// <summary>Ship rendering primitives.</summary>
public static class ShipFx
{
    // A team-colored plumb line: a camera-facing quad built in the vertex
    // shader, never thinner than a couple of pixels, with a faint halo.
    private const string LineShaderCode =
        "shader_type spatial;\n"
        + "render_mode unshaded, cull_disabled, blend_mix, depth_draw_never, skip_vertex_transform, shadows_disabled;\n"
        + "uniform vec3 top;\n"
        + "uniform vec3 bottom;\n"
        + "uniform vec4 color : source_color = vec4(0.3, 1.0, 1.0, 1.0);\n"
        + "uniform float core_width = 0.24;\n"
        + "uniform float min_pixels = 2.0;\n"
        + "uniform float halo = 2.5;\n"
        + "void vertex() {\n"
        + "    vec3 v = (VIEW_MATRIX * vec4(mix(top, bottom, UV.y), 1.0)).xyz;\n"
        + "    vec3 axis = mat3(VIEW_MATRIX) * (bottom - top);\n"
        + "    vec3 side = cross(axis, v);\n"
        + "    side = length(side) > 1e-6 ? normalize(side) : vec3(1.0, 0.0, 0.0);\n"
        + "    float per_px = -v.z * 2.0 / (PROJECTION_MATRIX[1][1] * VIEWPORT_SIZE.y);\n"
        + "    VERTEX = v + side * (UV.x - 0.5) * max(core_width, min_pixels * per_px) * halo;\n"
        + "    NORMAL = vec3(0.0, 0.0, 1.0);\n"
        + "}\n"
        + "void fragment() {\n"
        + "    float d = abs(UV.x - 0.5) * 2.0 * halo;\n"
        + "    ALBEDO = color.rgb;\n"
        + "    ALPHA = color.a * max(1.0 - smoothstep(0.75, 1.0, d), 0.22 * (1.0 - smoothstep(1.0, halo, d)));\n"
        + "}";
    /// <summary>
    /// Compiled once and shared by every plumb line; each line gets its own ShaderMaterial so top,
    /// bottom and color stay per line.
    /// </summary>
    private static readonly Shader LineShader = new Shader { Code = LineShaderCode };
    private static readonly StringName Top = "top", Bottom = "bottom";

    /// <summary>A plumb line between two world points; place it with SetLine.</summary>
    public static MeshInstance3D Line(Color team)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Two triangles over UV (0,0)-(1,1); the vertex shader reads only UV, with x across the
        // width and y from top to bottom.
        foreach (var (u, v) in new[] { (0f, 0f), (1f, 0f), (1f, 1f), (0f, 0f), (1f, 1f), (0f, 1f) })
        {
            st.SetUV(new Vector2(u, v));
            st.AddVertex(new Vector3(u, -v, 0)); // unit quad; the shader does the rest
        }
        // A new material per line, not a cached one, because SetLine writes top and bottom into
        // it.
        var mat = new ShaderMaterial { Shader = LineShader };
        mat.SetShaderParameter("color", team);
        return new MeshInstance3D
        {
            Name = "PlumbLine",
            Mesh = st.Commit(),
            MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    public static void SetLine(MeshInstance3D line, Vector3 top, Vector3 bottom)
    {
        // Only works on a mesh made by Line: the cast throws if MaterialOverride was replaced by
        // anything else.
        var mat = (ShaderMaterial)line.MaterialOverride;
        mat.SetShaderParameter(Top, top);
        mat.SetShaderParameter(Bottom, bottom);
        // Local space is a no-op for a world line; the AABB still has to cover
        // the shader's widened screen quads or the line is culled.
        Vector3 lo = top.Min(bottom) - Vector3.One * 2, extent = top.Max(bottom) + Vector3.One * 2 - lo;
        line.CustomAabb = new Aabb(lo, extent);
    }

    // Vertex alpha follows the (radius, alpha) stops across the band; the
    // material says unshaded/cull_disabled/depth_draw_never.
    static ArrayMesh Ring((float r, float a)[] stops, int segments, System.Func<float, float, float> lift = null)
    {
        var st = new SurfaceTool();
        // The lift callback gets world-plane x and z and returns y; with no callback the ring lies
        // flat at y = 0.
        Vector3 P(float r, float a) => new Vector3(
            r * Mathf.Cos(a), lift?.Invoke(r * Mathf.Cos(a), r * Mathf.Sin(a)) ?? 0, r * Mathf.Sin(a));
        // Vertex color's alpha is the fade.
        void V(float r, float a, float alpha)
        {
            st.SetColor(new Color(1, 1, 1, alpha));
            st.AddVertex(P(r, a));
        }
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Each pair of neighboring stops makes one band, so n stops give n-1 bands; fewer than two
        // stops yield an empty mesh.
        for (int i = 0; i + 1 < stops.Length; i++)
            for (int s = 0; s < segments; s++)
            {
                // The last segment ends at Tau rather than wrapping to 0, so the seam vertices
                // coincide but are not shared.
                float a0 = Mathf.Tau * s / segments, a1 = Mathf.Tau * (s + 1) / segments;
                var (r0, c0) = stops[i];
                var (r1, c1) = stops[i + 1];
                // Two triangles per segment between the inner radius r0 and the outer radius r1,
                // each vertex carrying its stop's alpha.
                V(r0, a0, c0);
                V(r1, a1, c1);
                V(r1, a0, c1);
                V(r0, a0, c0);
                V(r0, a1, c0);
                V(r1, a1, c1);
            }
        return st.Commit();
    }

    /// <summary>
    /// Vertex color times albedo gives the final tint, so the per-vertex alpha from Ring or the
    /// plume fades the team color.
    /// </summary>
    static StandardMaterial3D Glow(Color c, BaseMaterial3D.BlendModeEnum blend = BaseMaterial3D.BlendModeEnum.Mix) =>
        new StandardMaterial3D
        {
            AlbedoColor = c,
            VertexColorUseAsAlbedo = true,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = blend,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled,
        };

    /// <summary>
    /// Built once and shared by every course ring; alpha rises from 0 near the center, peaks at
    /// radius 1.04 and falls to 0 at 2.6.
    /// </summary>
    static readonly ArrayMesh CourseRingMesh = Ring(new (float, float)[]
    {
        (0.05f, 0), (0.39f, 0.38f), (1.04f, 0.48f), (1.82f, 0.16f), (2.6f, 0),
    }, 32);
    /// <summary>
    /// One material per team color, created lazily on first use and kept for the life of the
    /// program.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<Color, StandardMaterial3D> CourseMats = new();

    public static MeshInstance3D CourseRing(Color team)
    {
        if (!CourseMats.TryGetValue(team, out var mat))
            CourseMats[team] = mat = Glow(team);
        return new MeshInstance3D
        {
            Name = "CourseRing",
            Mesh = CourseRingMesh,
            MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    // The downwash: a faint annulus on the ground under the ship, with one
    // shared material. Its height comes from a function, not a constant, so
    // the ring follows the floor instead of floating where the ground drops
    // away underneath it.
    static readonly StandardMaterial3D DownwashMat = Glow(
        new Color(0.8f, 0.8f, 0.62f, 1f));

    public static MeshInstance3D Downwash(System.Func<float, float, float> groundAt)
    {
        // Built per call, not cached, because its heights depend on the ground under this ship;
        // 0.15 keeps it just above the floor.
        var mesh = Ring(new (float, float)[] // (r, alpha)
        {
            (11.96f, 0), (15.6f, .2f), (19.24f, .12f), (26, 0),
        }, 64, (x, z) => groundAt(x, z) + 0.15f);
        return new MeshInstance3D
        {
            Name = "Downwash",
            Mesh = mesh,
            MaterialOverride = DownwashMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    // The engine plume: a faceted cone reaching down from the jets, drawn
    // additively. Three rings and two bands, so the light steps at its edges.
    private static ArrayMesh BuildPlume()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        void V((float y, float r, float a) row, float ang)
        {
            // Brighter toward the jets.
            st.SetColor(new Color(1, 1, 1, row.a));
            st.AddVertex(new Vector3(row.r * Mathf.Cos(ang), row.y, row.r * Mathf.Sin(ang)));
        }
        // Each row is (y, radius, alpha); the cone widens from 0.9 at the jets to 1.05 at y =
        // -2.4, where it fades to zero.
        var rows = new[] // (y, radius, light)
        {
            (0f, 0.9f, 0.32f), (-0.84f, 0.95f, 0.1f), (-2.4f, 1.05f, 0f),
        };
        const int Segments = 14;
        for (int i = 0; i + 1 < rows.Length; i++)
            for (int s = 0; s < Segments; s++)
            {
                float a0 = Mathf.Tau * s / Segments, a1 = Mathf.Tau * (s + 1) / Segments;
                // The same quad winding as Ring, with rows standing in for radius stops.
                V(rows[i], a0);     V(rows[i + 1], a1); V(rows[i + 1], a0);
                V(rows[i], a0);     V(rows[i], a1);     V(rows[i + 1], a1);
            }
        return st.Commit();
    }

    static readonly ArrayMesh PlumeMesh = BuildPlume();
    /// <summary>
    /// Additive blending, so overlapping plumes brighten rather than hide one another.
    /// </summary>
    static readonly StandardMaterial3D PlumeMat = Glow(
        new Color(1, 0.735f, 0.506f, 1), BaseMaterial3D.BlendModeEnum.Add);

    public static MeshInstance3D Plume() => new MeshInstance3D
    {
        Name = "Plume",
        Mesh = PlumeMesh,
        MaterialOverride = PlumeMat,
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
    };
}
