/*
 * Builds a renderable asteroid belt node from the rock list that AsteroidBeltLayout produces for a
 * star system, and animates it. Create groups the rocks by mesh variant and puts each group into
 * one MultiMesh, with per-rock transform, tint and spin data. Every group shares one shader
 * material. The three rock meshes and the shader are built or loaded once and kept in static
 * fields shared by every belt. After creation, Advance moves a clock that reaches the shader as a
 * cycle value from 0 up to 1.
 */
using System;
using System.Collections.Generic;
using Godot;
using ManKind.Sim.Numerics;
using ManKind.Sim.Systems;

namespace ManKind.Client;

public partial class AsteroidBelt : Node3D
{
    public IReadOnlyList<AsteroidRock> Rocks => _rocks;
    public int RockCount => _rocks.Count;
    /// <summary>
    /// Number of MultiMeshInstance3D children added: one per variant that has at least one rock, so
    /// at most three.
    /// </summary>
    public int BatchCount { get; private set; }

    /// <summary>
    /// The clock wraps at this value, so Cycle runs from 0 up to but not including 1.
    /// </summary>
    public const double LoopSeconds = 600.0;

    /// <summary>
    /// Built by the first Create call and reused by every later belt; the array index is the rock
    /// variant.
    /// </summary>
    private static ArrayMesh[] _meshes;
    private static Shader _shader;

    private ShaderMaterial _material;
    /// <summary>
    /// Seconds into the current loop, kept in [0, LoopSeconds) by Advance.
    /// </summary>
    private double _clock;
    private IReadOnlyList<AsteroidRock> _rocks = Array.Empty<AsteroidRock>();

    public double Cycle => _clock / LoopSeconds;

    /// <summary>
    /// Returns null when the layout yields no rocks, so callers must handle a missing belt.
    /// </summary>
    public static AsteroidBelt Create(StarSystemDef system)
    {
        IReadOnlyList<AsteroidRock> rocks = AsteroidBeltLayout.Create(system);
        if (rocks.Count == 0) return null;
        _meshes ??= new[] { RockMesh(0), RockMesh(1), RockMesh(2) };
        _shader ??= GD.Load<Shader>("res://Assets/Space/asteroid.gdshader");
        var belt = new AsteroidBelt
        {
            Name = "AsteroidBelt",
            _rocks = rocks,
            _material = new ShaderMaterial { Shader = _shader },
        };
        // Deterministic random stream for per-rock spin axes and speeds.
        DetRandom spinRng = DetRandom.Derive(0UL, system.Id + ":asteroid-spin");
        // Rocks are counted first because InstanceCount sizes the per-instance buffers and must be
        // set before any instance data is written.
        for (int variant = 0; variant < _meshes.Length; variant += 1)
        {
            int count = 0;
            foreach (AsteroidRock rock in rocks) if (rock.Variant == variant) count += 1;
            // A variant with no rocks gets no child and does not raise BatchCount.
            if (count == 0) continue;
            var mm = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                UseCustomData = true,
                Mesh = _meshes[variant],
                InstanceCount = count,
            };
            // Union of every instance's box, set as the custom AABB so culling covers all rocks in
            // the batch.
            Aabb? bounds = null;
            int j = 0;
            foreach (AsteroidRock rock in rocks)
            {
                if (rock.Variant != variant) continue;
                // Scale is applied before the YXZ rotation, so the rock is stretched along its own
                // axes and then turned.
                Basis basis = Basis.FromEuler(Conv.ToGd(rock.Rotation), EulerOrder.Yxz)
                                   * Basis.FromScale(Conv.ToGd(rock.Scale));
                mm.SetInstanceTransform(j, new Transform3D(basis, Conv.ToGd(rock.Position)));
                // Deterministic per-instance spin axis + signed speed in custom data.
                var axis = new Vector3(
                    (float)spinRng.Range(-1.0, 1.0),
                    (float)spinRng.Range(-1.0, 1.0),
                    (float)spinRng.Range(-1.0, 1.0));
                // A near-zero random vector cannot be normalized reliably, so it falls back to
                // straight up.
                axis = axis.LengthSquared() < 1e-4f ? Vector3.Up : axis.Normalized();
                // Speed is 2 to 5 with a random sign, for example 3 * -1 = -3, and it is stored in
                // the alpha channel beside the xyz axis.
                int spinSpeed = (2 + spinRng.NextInt(4)) * (spinRng.NextInt(2) == 0 ? -1 : 1);
                mm.SetInstanceCustomData(j, new Color(axis.X, axis.Y, axis.Z, spinSpeed));
                // Mesh points lie within the unit sphere, so after scaling no point is farther
                // than Scale.Length from the centre; a cube of that half-width plus a small margin
                // contains the rock at any rotation.
                Vector3 extent = Vector3.One * ((float)AsteroidBeltLayout.BoundingRadius(rock) + 0.001f);
                var instanceBounds = new Aabb(Conv.ToGd(rock.Position) - extent, extent * 2f);
                bounds = bounds is { } b ? b.Merge(instanceBounds) : instanceBounds;
                // Shade sets brightness, with green slightly and blue more reduced: Shade 0.5
                // gives red 0.81, green about 0.79 and blue about 0.75.
                float value = 0.64f + rock.Shade * 0.34f;
                mm.SetInstanceColor(j++, new Color(value, value * (0.96f + rock.Shade * 0.04f), value * 0.92f));
            }
            // bounds is always set here, because count was nonzero and at least one rock went
            // through the loop.
            mm.CustomAabb = bounds!.Value;
            belt.AddChild(new MultiMeshInstance3D
            {
                Name = "RockVariant" + variant,
                Multimesh = mm,
                MaterialOverride = belt._material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            }, false, InternalMode.Disabled);
            belt.BatchCount += 1;
        }
        return belt;
    }

    public void Advance(double delta)
    {
        // Non-finite, zero or negative steps are ignored, so the clock never runs backwards or
        // becomes NaN.
        if (!double.IsFinite(delta) || delta <= 0.0) return;
        // Reducing delta first keeps a huge step from losing precision; clock 590 plus delta 25
        // gives 615 % 600 = 15.
        _clock = (_clock + delta % LoopSeconds) % LoopSeconds;
        // Every batch shares _material, so this one update drives all rocks.
        _material.SetShaderParameter("cycle", (float)Cycle);
    }

    // Subdivided icosahedron, deterministically displaced to a low-poly
    // rock silhouette with flat facets.
    private static ArrayMesh RockMesh(int variant)
    {
        // Golden ratio; the twelve points are the vertices of a regular icosahedron and are
        // normalized onto the unit sphere below.
        float t = (1f + Mathf.Sqrt(5f)) / 2f;
        var points = new List<Vector3>
        {
            new(-1, t, 0), new(1, t, 0), new(-1, -t, 0), new(1, -t, 0),
            new(0, -1, t), new(0, 1, t), new(0, -1, -t), new(0, 1, -t),
            new(t, 0, -1), new(t, 0, 1), new(-t, 0, -1), new(-t, 0, 1),
        };
        for (int i = 0; i < points.Count; i += 1) points[i] = points[i].Normalized();
        int[] baseTriangles =
        {
            0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11,
            1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
            3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9,
            4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1,
        };
        // Caches the new vertex for each undirected edge so that neighbouring triangles share it
        // instead of adding duplicates; the ordered key makes (a, b) and (b, a) equal.
        var midpoints = new Dictionary<(int, int), int>();
        int Midpoint(int a, int b)
        {
            (int, int) key = a < b ? (a, b) : (b, a);
            if (midpoints.TryGetValue(key, out int existing)) return existing;
            int indexOfMidpoint = points.Count;
            points.Add((points[a] + points[b]).Normalized());
            midpoints.Add(key, indexOfMidpoint);
            return indexOfMidpoint;
        }
        var triangles = new List<int>(20 * 4 * 3);
        // Each base triangle splits into three corner triangles and one middle triangle, giving 80
        // triangles over 42 points.
        for (int t2 = 0; t2 < baseTriangles.Length; t2 += 3)
        {
            int a = baseTriangles[t2], b = baseTriangles[t2 + 1], c = baseTriangles[t2 + 2];
            int ab = Midpoint(a, b), bc = Midpoint(b, c), ca = Midpoint(c, a);
            triangles.AddRange(new[] { a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca });
        }

        // Seeded by variant, so each of the three meshes gets its own shape.
        var rng = DetRandom.Derive(0UL, "asteroid.mesh." + variant);
        var bump = new Vector3((float)rng.Range(-1.0, 1.0), (float)rng.Range(-1.0, 1.0), (float)rng.Range(-1.0, 1.0)).Normalized();
        for (int i = 0; i < points.Count; i += 1)
        {
            // Points within the cone around the bump direction (dot above 0.70) are pulled inward
            // by up to 0.18 more, denting one side; a draw of 0.9 at the cone centre becomes 0.72.
            float lobe = Mathf.SmoothStep(0.70f, 1f, points[i].Dot(bump)) * 0.18f;
            points[i] *= (float)rng.Range(0.76, 1.0) - lobe;
        }
        // Hard normals: duplicate each index, no smoothing.
        var vertices = new Vector3[triangles.Count];
        var normals = new Vector3[vertices.Length];
        var colors = new Color[vertices.Length];
        for (int i = 0; i < triangles.Count; i += 3)
        {
            Vector3 a = points[triangles[i]], b = points[triangles[i + 1]], c = points[triangles[i + 2]];
            Vector3 normal = (b - a).Cross(c - a).Normalized();
            // A normal pointing toward the centre means the winding was inward, so b and c are
            // swapped and the normal is flipped to face outward.
            if (normal.Dot(a + b + c) < 0f)
            {
                Vector3 tmp = c; c = b; b = tmp; normal = -normal;
            }
            // Written as a, c, b, reversing the counterclockwise order, because Godot treats
            // clockwise winding as front-facing.
            vertices[i] = a; vertices[i + 1] = c; vertices[i + 2] = b;
            // One random grey per triangle gives each facet a slightly different shade.
            float luminance = (float)rng.Range(0.87, 1.00);
            for (int j = i; j < i + 3; j += 1)
            {
                normals[j] = normal;
                colors[j] = new Color(luminance, luminance, luminance);
            }
        }
        var arrays = new Godot.Collections.Array();
        // The surface array needs one slot per ArrayType; unused slots stay null.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.Normal] = normals;
        arrays[(int)Mesh.ArrayType.Color] = colors;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        mesh.SurfaceSetMaterial(0, new StandardMaterial3D
        {
            AlbedoColor = new Color(0.58f, 0.56f, 0.53f),
            VertexColorUseAsAlbedo = true,
            Roughness = 0.96f,
            Metallic = 0.06f,
        });
        return mesh;
    }
}
