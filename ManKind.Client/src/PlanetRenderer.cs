using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using ManKind.Sim.Grid;

namespace ManKind.Client;

/// <summary>
/// Draws a <see cref="PlanetSurface"/> as square patches of its cube-sphere grid. Patches past the
/// horizon are hidden, nearer ones use finer vertex steps, and meshes are built on workers and
/// uploaded a few per frame. <see cref="Invalidate"/> rebuilds every patch (overlays changed).
/// </summary>
public partial class PlanetRenderer : Node3D
{
    const int PatchCells = 64, MaxStep = 16, UploadsPerFrame = 6;
    static readonly int Workers = Math.Max(1, System.Environment.ProcessorCount - 1);
    static ShaderMaterial _material;

    sealed class Patch
    {
        public CubeFace Face; public int I0, J0, I1, J1;
        public Vector3 Center; public float Reach;
        public MeshInstance3D Node; public int Step, Revision = -1;
        public bool Wanted; public int WantStep;
        public Task<Godot.Collections.Array> Build; public int BuildStep, BuildRevision;
    }

    PlanetSurface _surface;
    readonly List<Patch> _patches = [];
    int _revision;

    /// <summary>Patches shown with a mesh this frame.</summary>
    public int VisibleChunks { get; private set; }
    /// <summary>Wanted patches whose mesh is missing or out of date, building or waiting.</summary>
    public int PendingBuilds { get; private set; }
    /// <summary>Every wanted patch shows its current mesh and nothing is building.</summary>
    public bool Settled => _surface != null && PendingBuilds == 0 && _updated;
    bool _updated;

    /// <summary>Vertex colours lit plainly: the surface's colours already carry its shading.</summary>
    public static ShaderMaterial TerrainMaterial() => new()
    {
        Shader = new Shader
        {
            Code = "shader_type spatial;\nrender_mode cull_back;\nvoid fragment() {\n\tALBEDO = COLOR.rgb;\n\tROUGHNESS = 0.92;\n\tSPECULAR = 0.2;\n}\n"
        }
    };

    public void Initialize(PlanetSurface surface)
    {
        foreach (var p in _patches) p.Node?.QueueFree();
        _patches.Clear();
        _surface = surface;
        _updated = false;
        _material ??= TerrainMaterial();
        int n = surface.N;
        for (int f = 0; f < 6; f++)
            for (int j = 0; j < n; j += PatchCells)
                for (int i = 0; i < n; i += PatchCells)
                {
                    var p = new Patch { Face = (CubeFace)(byte)f, I0 = i, J0 = j,
                        I1 = Math.Min(n, i + PatchCells), J1 = Math.Min(n, j + PatchCells) };
                    p.Center = surface.CornerPosition(p.Face, (p.I0 + p.I1) / 2, (p.J0 + p.J1) / 2);
                    p.Reach = Math.Max(p.Center.DistanceTo(surface.CornerPosition(p.Face, p.I0, p.J0)),
                        p.Center.DistanceTo(surface.CornerPosition(p.Face, p.I1, p.J1)));
                    _patches.Add(p);
                }
    }

    /// <summary>Every patch is rebuilt; the old meshes stay up until their replacements arrive.</summary>
    public void Invalidate()
    {
        _revision++;
        _updated = false;
    }

    public void UpdateLod(Camera3D camera, double delta)
    {
        if (_surface is null || camera is null) return;
        Vector3 eye = ToLocal(camera.GlobalPosition);
        float radius = _surface.Radius, far = eye.Length();
        // Beyond the horizon angle (plus a patch's own spread) a patch cannot be seen.
        float horizon = far > radius ? Mathf.Acos(Math.Clamp(radius / far, -1f, 1f)) : 0.3f;
        float cell = (float)_surface.Grid.CellSize;
        int running = 0, uploads = 0, pending = 0, visible = 0;
        foreach (var p in _patches) if (p.Build is { IsCompleted: false }) running++;
        foreach (var p in _patches)
        {
            float spread = p.Reach / Math.Max(radius, 1f);
            float angle = eye.Normalized().AngleTo(p.Center.Normalized());
            p.Wanted = angle <= horizon + spread + 0.05f;
            if (!p.Wanted)
            {
                if (p.Node != null) p.Node.Visible = false;
                continue;
            }
            // One vertex per cell up close; coarser steps as the patch falls away.
            float distance = Math.Max(1f, eye.DistanceTo(p.Center) - p.Reach);
            int step = 1;
            while (step < MaxStep && step * cell * 48f < distance) step *= 2;
            p.WantStep = step;
            if (p.Build is { IsCompleted: true } done)
            {
                if (done.IsCompletedSuccessfully && uploads < UploadsPerFrame)
                {
                    Upload(p, done.Result);
                    uploads++;
                    p.Build = null;
                }
                else if (!done.IsCompletedSuccessfully)
                {
                    GD.PrintErr($"Terrain patch {p.Face} {p.I0},{p.J0} failed: {done.Exception?.GetBaseException().Message}");
                    p.Build = null;
                    p.Revision = _revision; p.Step = step;
                }
            }
            bool current = p.Node != null && p.Revision == _revision && p.Step == step;
            if (!current)
            {
                pending++;
                if (p.Build is null && running < Workers)
                {
                    running++;
                    p.BuildStep = step; p.BuildRevision = _revision;
                    var surface = _surface;
                    p.Build = Task.Run(() => Arrays(surface, p.Face, p.I0, p.J0, p.I1, p.J1, step));
                }
            }
            if (p.Node != null)
            {
                p.Node.Visible = true;
                visible++;
            }
        }
        PendingBuilds = pending;
        VisibleChunks = visible;
        _updated = true;
    }

    void Upload(Patch p, Godot.Collections.Array arrays)
    {
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        mesh.SurfaceSetMaterial(0, _material);
        if (p.Node == null)
        {
            p.Node = new MeshInstance3D { Name = $"Patch{(int)p.Face}_{p.I0}_{p.J0}" };
            AddChild(p.Node);
        }
        p.Node.Mesh = mesh;
        p.Step = p.BuildStep;
        p.Revision = p.BuildRevision;
    }

    /// <summary>A patch's grid, sampled every <paramref name="step"/> corners, with a skirt hanging
    /// from its rim so that neighbours at other steps leave no gap.</summary>
    static Godot.Collections.Array Arrays(PlanetSurface s, CubeFace face, int i0, int j0, int i1, int j1, int step)
    {
        var xs = Axis(i0, i1, step);
        var ys = Axis(j0, j1, step);
        int w = xs.Count, h = ys.Count;
        var corners = new List<(int I, int J)>(w * h);
        foreach (int j in ys) foreach (int i in xs) corners.Add((i, j));
        var colors = s.CaptureCornerColors(face, corners);
        var pos = new Vector3[w * h];
        for (int k = 0; k < pos.Length; k++) pos[k] = s.CornerPosition(face, corners[k].I, corners[k].J);
        var nrm = new Vector3[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Vector3 dx = pos[y * w + Math.Min(x + 1, w - 1)] - pos[y * w + Math.Max(x - 1, 0)];
                Vector3 dy = pos[Math.Min(y + 1, h - 1) * w + x] - pos[Math.Max(y - 1, 0) * w + x];
                Vector3 n = dx.Cross(dy).Normalized();
                // The cube's faces differ in handedness: the normal always points away from the centre.
                nrm[y * w + x] = n.Dot(pos[y * w + x]) < 0 ? -n : n;
            }
        var idx = new List<int>((w - 1) * (h - 1) * 6);
        for (int y = 0; y + 1 < h; y++)
            for (int x = 0; x + 1 < w; x++)
            {
                int a = y * w + x, b = a + 1, c = a + w, d = c + 1;
                Quad(idx, pos, a, b, d, c, pos[a]);
            }
        // The skirt: each rim vertex again, dropped by a few steps' worth of ground.
        var rim = new List<int>();
        for (int x = 0; x < w; x++) rim.Add(x);
        for (int y = 1; y < h; y++) rim.Add(y * w + w - 1);
        for (int x = w - 2; x >= 0; x--) rim.Add((h - 1) * w + x);
        for (int y = h - 2; y > 0; y--) rim.Add(y * w);
        float drop = (float)s.Grid.CellSize * step * 2f + 2f;
        var allPos = new List<Vector3>(pos); var allNrm = new List<Vector3>(nrm); var allCol = new List<Color>(colors);
        int first = allPos.Count;
        foreach (int r in rim)
        {
            allPos.Add(pos[r] - pos[r].Normalized() * drop);
            allNrm.Add(nrm[r]);
            allCol.Add(colors[r]);
        }
        for (int k = 0; k < rim.Count; k++)
        {
            int top0 = rim[k], top1 = rim[(k + 1) % rim.Count];
            int low0 = first + k, low1 = first + (k + 1) % rim.Count;
            Quad(idx, allPos, top0, top1, low1, low0, pos[top0] - pos[(w * h) / 2]);
        }
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = allPos.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = allNrm.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = allCol.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = idx.ToArray();
        return arrays;
    }

    static List<int> Axis(int from, int to, int step)
    {
        var list = new List<int>();
        for (int v = from; v < to; v += step) list.Add(v);
        list.Add(to);
        return list;
    }

    /// <summary>Two triangles wound to face <paramref name="outside"/> (Godot's front faces are clockwise).</summary>
    static void Quad(List<int> idx, IReadOnlyList<Vector3> pos, int a, int b, int c, int d, Vector3 outside)
    {
        Vector3 n = (pos[b] - pos[a]).Cross(pos[c] - pos[a]);
        bool outward = n.Dot(outside) > 0;
        if (outward) idx.AddRange([a, c, b, a, d, c]);
        else idx.AddRange([a, b, c, a, c, d]);
    }
}
