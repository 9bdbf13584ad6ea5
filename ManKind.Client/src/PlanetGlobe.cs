using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

/// <summary>
/// A world seen from outside: the same cube-sphere grid the colony lies on, drawn at
/// the resolution of a frame rather than of a tile. Every vertex is coloured by
/// running the planet's own definition, and the ground's relief becomes visible relief.
/// </summary>
public sealed partial class PlanetGlobe
{
    /// <summary>
    /// 96 a face, 55,296 faces: the smooth far-away ball, and the cheap fallback.
    /// </summary>
    public const int DefaultDetail = 96;
    /// <summary>
    /// Multiplier on the relief above sea level.
    /// </summary>
    public const float ReliefScale = 1f;

    private Vector3[] _pos;
    private Vector3[] _nrm;
    private Color[] _col;
    private int[] _idx;

    public PlanetDefinition Definition { get; }
    public int Detail { get; }
    public bool HasSea { get; }
    public float TopRadius { get; }
    public int VertexCount { get; }
    public double BuildMs { get; }
    public double UploadMs { get; private set; }
    public ArrayMesh Mesh { get; private set; }

    private static readonly Dictionary<(string, int), Task<PlanetGlobe>> Builds = new();
    private static readonly HashSet<(string, int)> Reported = new();

    /// <summary>Starts the mesh build on a worker, once per world and detail.</summary>
    public static void Request(PlanetDefinition world, int detail = DefaultDetail)
    {
        // The dictionaries are plain, not concurrent, so Request, Get and the sketch calls are
        // meant for one thread; only the tasks themselves run on workers.
        if (!Builds.ContainsKey((world.Id, detail)))
        {
            Builds[(world.Id, detail)] = Task.Run(() => new PlanetGlobe(world, detail));
        }
    }

    /// <summary>
    /// The globe, or null until it exists; uploading is spread over frames so that the
    /// turn to land stays smooth even on the first visit to a colony.
    /// </summary>
    public static PlanetGlobe Get(PlanetDefinition world, int detail = DefaultDetail)
    {
        Request(world, detail);
        Task<PlanetGlobe> task = Builds[(world.Id, detail)];
        if (!task.IsCompleted)
        {
            return null;
        }

        // A faulted build stays in Builds, so Request never retries it; Failed lets the caller see
        // this and ask at another detail.
        if (!task.IsCompletedSuccessfully)
        {
            // Reported once, so a failed build does not log on every frame.
            if (Reported.Add((world.Id, detail)))
            {
                GD.PrintErr($"Globe for {world.DisplayName} failed: {task.Exception?.GetBaseException().Message}");
            }
            return null;
        }

        PlanetGlobe globe = task.Result;
        if (globe.Mesh != null)
        {
            return globe;
        }

        // One upload per frame, so several globes finishing together do not stall a
        // single frame.
        ulong frame = Engine.GetProcessFrames();
        // The first frame always differs from the initial ulong.MaxValue, so the first finished
        // globe uploads at once; a second finishing in the same frame returns null and is uploaded
        // on a later call.
        if (frame == _uploadFrame)
        {
            return null;
        }

        _uploadFrame = frame;
        globe.Upload();
        return globe;
    }

    /// <summary>Whether the globe at this level should ask again: the build is over
    /// and it came back with nothing to show.</summary>
    public static bool Failed(PlanetDefinition world, int detail = DefaultDetail)
    {
        return Builds.TryGetValue((world.Id, detail), out Task<PlanetGlobe> task)
            && task.IsCompleted && !task.IsCompletedSuccessfully;
    }

    private static ulong _uploadFrame = ulong.MaxValue;

    /// <summary>
    /// The hovering view's sketch, computed once per planet on a worker: an average
    /// colour and how much of the surface stands high.
    /// </summary>
    public readonly record struct Sketch(Color Flat, float HighGround);

    private static readonly Dictionary<string, Task<Sketch>> Sketches = new();

    /// <summary>Every world's sketch, each on its own worker.</summary>
    public static void PrepareSketches(IEnumerable<PlanetDefinition> worlds)
    {
        foreach (PlanetDefinition world in worlds)
        {
            if (!Sketches.ContainsKey(world.Id))
            {
                Sketches[world.Id] = Task.Run(() => SampleSketch(world));
            }
        }
    }

    public static Sketch SketchOf(PlanetDefinition world)
    {
        PrepareSketches(new[] { world });
        Task<Sketch> task = Sketches[world.Id];
        try
        {
            // Blocks the caller until the sketch is ready; the catch swallows the fault so the
            // check below decides what to return.
            task.Wait();
        }
        catch (AggregateException)
        {
        }
        if (task.IsCompletedSuccessfully)
        {
            return task.Result;
        }

        // Detail -1 keeps sketch failures apart from globe failures in the same once-only set.
        if (Reported.Add((world.Id, -1)))
        {
            GD.PrintErr($"Sketch for {world.DisplayName} failed: {task.Exception?.GetBaseException().Message}");
        }
        // A mid grey, fully highland sketch stands in for a world whose sampling failed.
        return new Sketch(new Color(0.5f, 0.5f, 0.5f), 1f);
    }

    private static readonly ConcurrentDictionary<string, Lazy<(TerrainSampler, TerrainLevels)>> Grounds = new();

    private static (TerrainSampler, TerrainLevels) GroundOf(PlanetDefinition world)
    {
        // The Lazy with ExecutionAndPublication makes sure concurrent callers for one world build
        // the sampler and its level estimate only once, even if GetOrAdd runs the factory twice.
        return Grounds.GetOrAdd(world.Id, _ => new Lazy<(TerrainSampler, TerrainLevels)>(() =>
        {
            var sampler = new TerrainSampler(world);
            return (sampler, sampler.EstimateLevels(64));
        }, LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>
    /// The planet's radius at a direction, in planet radii: the relief averaged over a
    /// small cap around the direction, with sea level as the floor.
    /// </summary>
    public static double GroundRadiusAt(PlanetDefinition world, Vec3d unitDir, int detail = DefaultDetail)
    {
        var (sampler, levels) = GroundOf(world);
        Vec3d direction = unitDir.Normalized();
        // The cross axis is chosen from whichever of Y or X lies far from the direction, so the
        // cross product never collapses near the poles; side and other then span the tangent
        // plane.
        Vec3d side = (Math.Abs(direction.Y) < 0.9 ? direction.Cross(Vec3d.UnitY) : direction.Cross(Vec3d.UnitX)).Normalized();
        Vec3d other = direction.Cross(side);
        // Four taps across half a face cell, so the height is smoothed at the mesh's
        // own resolution.
        double step = Math.PI / 2.0 / detail / 4.0;
        double elevation = 0.0;
        for (int i = 0; i < 4; i++)
        {
            // Bits 0 and 1 of i pick the sign on each tangent axis, giving the four corners (-,-),
            // (+,-), (-,+), (+,+).
            Vec3d probe = direction + side * ((i & 1) == 0 ? -step : step) + other * ((i & 2) == 0 ? -step : step);
            elevation += sampler.Sample(probe.Normalized(), levels, false).HeightCm / 100.0;
        }
        // Heights are in metres after the division by 100, so dividing by the world radius turns
        // them into planet radii; a mean below sea level is floored at zero, so the result is
        // never under 1.
        return 1.0 + Math.Max(elevation / 4.0, 0.0) * ReliefScale / world.Radius;
    }

    /// <summary>
    /// Puts k, or n - k for a negative direction, on the first axis the direction has
    /// a component along.
    /// </summary>
    private static void Place(Span<int> axis, Vec3d unit, int k, int n)
    {
        // Only one axis is written; an all-zero direction falls through to Z and gets n - k.
        if (unit.X != 0)
        {
            axis[0] = unit.X > 0 ? k : n - k;
        }
        else if (unit.Y != 0)
        {
            axis[1] = unit.Y > 0 ? k : n - k;
        }
        else
        {
            axis[2] = unit.Z > 0 ? k : n - k;
        }
    }

    /// <summary>
    /// Builds the globe on a worker: every face a (detail+1)² lattice of equal-angle directions,
    /// each lifted by its relief above sea level (in planet radii) and coloured as the surface is.
    /// </summary>
    private PlanetGlobe(PlanetDefinition world, int detail)
    {
        var clock = Stopwatch.StartNew();
        Definition = world;
        Detail = detail;
        var (sampler, levels) = GroundOf(world);
        int side = detail + 1, perFace = side * side;
        _pos = new Vector3[6 * perFace];
        _nrm = new Vector3[6 * perFace];
        _col = new Color[6 * perFace];
        var heights = new float[6 * perFace];
        bool sea = false;
        float top = 1f;
        for (int f = 0; f < 6; f++)
        {
            for (int j = 0; j < side; j++)
            {
                for (int i = 0; i < side; i++)
                {
                    double x = Math.Tan((i / (double)detail - 0.5) * Math.PI / 2);
                    double y = Math.Tan((j / (double)detail - 0.5) * Math.PI / 2);
                    Vec3d dir = PlanetGrid.DirectionFromPlane((CubeFace)(byte)f, x, y);
                    var sample = sampler.Sample(dir, levels, true);
                    float h = (float)sample.HeightMeters;
                    int v = f * perFace + j * side + i;
                    heights[v] = h;
                    float r = 1f + Math.Max(h, 0f) * ReliefScale / (float)world.Radius;
                    top = Math.Max(top, r);
                    sea |= !sample.IsLand;
                    _pos[v] = dir.ToGd() * r;
                    _col[v] = PlanetSurface.BaseColor(world, dir, h, sample.IsLand, sample.IsLava, sample.IsSteep);
                }
            }
        }
        var idx = new List<int>(6 * detail * detail * 6);
        for (int f = 0; f < 6; f++)
        {
            for (int j = 0; j < detail; j++)
            {
                for (int i = 0; i < detail; i++)
                {
                    int a = f * perFace + j * side + i, b = a + 1, c = a + side, d = c + 1;
                    Vector3 n = (_pos[b] - _pos[a]).Cross(_pos[d] - _pos[a]);
                    // Godot's front faces wind clockwise seen from outside.
                    if (n.Dot(_pos[a]) > 0) idx.AddRange(new[] { a, d, b, a, c, d });
                    else idx.AddRange(new[] { a, b, d, a, d, c });
                    n = n.Dot(_pos[a]) > 0 ? n : -n;
                    _nrm[a] += n; _nrm[b] += n; _nrm[c] += n; _nrm[d] += n;
                }
            }
        }
        for (int v = 0; v < _nrm.Length; v++) _nrm[v] = _nrm[v].Normalized();
        _idx = idx.ToArray();
        HasSea = sea && !levels.AllLand;
        TopRadius = top;
        VertexCount = _pos.Length;
        BuildMs = clock.Elapsed.TotalMilliseconds;
    }

    /// <summary>A coarse sampling of the world: the mean surface colour, and the share of land
    /// standing more than a quarter of the world's relief above sea level.</summary>
    private static Sketch SampleSketch(PlanetDefinition world)
    {
        var (sampler, levels) = GroundOf(world);
        const int steps = 16;
        float r = 0, g = 0, b = 0, high = 0;
        int count = 0;
        for (int f = 0; f < 6; f++)
        {
            for (int j = 0; j < steps; j++)
            {
                for (int i = 0; i < steps; i++)
                {
                    Vec3d dir = PlanetGrid.DirectionFromPlane((CubeFace)(byte)f, (i + 0.5) / steps * 2 - 1, (j + 0.5) / steps * 2 - 1);
                    var sample = sampler.Sample(dir, levels, true);
                    float h = (float)sample.HeightMeters;
                    Color c = PlanetSurface.BaseColor(world, dir, h, sample.IsLand, sample.IsLava, sample.IsSteep);
                    r += c.R; g += c.G; b += c.B;
                    if (sample.IsLand && h > world.ReliefMeters * 0.25) high++;
                    count++;
                }
            }
        }
        return new Sketch(new Color(r / count, g / count, b / count), high / count);
    }

    private void Upload()
    {
        var clock = Stopwatch.StartNew();
        // Vertices, normals, colours and indices; the other surface arrays stay empty.
        Godot.Collections.Array surface = new();
        // The array must hold exactly ArrayType.Max slots for AddSurfaceFromArrays, with unused
        // ones left null.
        surface.Resize((int)Godot.Mesh.ArrayType.Max);
        surface[(int)Godot.Mesh.ArrayType.Vertex] = _pos;
        surface[(int)Godot.Mesh.ArrayType.Normal] = _nrm;
        surface[(int)Godot.Mesh.ArrayType.Color] = _col;
        surface[(int)Godot.Mesh.ArrayType.Index] = _idx;
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Godot.Mesh.PrimitiveType.Triangles, surface);
        mesh.SurfaceSetMaterial(0, SpaceLooks.Globe);
        // Mesh is set before the arrays are cleared, so Get sees a non-null Mesh and never uploads
        // this globe twice.
        Mesh = mesh;
        UploadMs = clock.Elapsed.TotalMilliseconds;
        // The CPU copy is nothing once the server owns a copy of its own, and keeping
        // it doubles what this held about the planet.
        _pos = _nrm = null;
        _col = null;
        _idx = null;
        GD.Print($"Globe {Definition.DisplayName}: {Detail} per face edge, {VertexCount} vertices, top {(TopRadius - 1.0f) * 100.0f:0.0}% over sea level; built in {BuildMs:0} ms on a worker, uploaded in {UploadMs:0.0} ms");
    }
}
