using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Godot;

namespace ManKind.Client;

/// <summary>
/// Scripted camera pass over a planet with frame-time stats per phase. The caller sets the colony direction,
/// the camera, the renderer and the output path; the phases below are the same for every planet and every
/// resolution.
/// </summary>
public partial class Benchmark : Node
{
    private sealed record Phase(string Name, double Seconds, Action<double, double> Drive);

    private sealed class Stats
    {
        public readonly List<double> FrameMs = new();
        public int UnsettledFrames;
        public int MaxPending;
        public int ChunkSum;
        public long UnitSum;
        public int Gen0, Gen2;
    }

    /// <summary>Display name of the planet, echoed in the results.</summary>
    public string PlanetName { get; set; } = "";

    /// <summary>Where the JSON results go as well; empty is stdout only.</summary>
    public string OutputPath { get; set; } = "";

    /// <summary>Extra gate that must come true, after the globe settles, before the passes start.</summary>
    public Func<bool> StartWhen { get; set; } = () => true;

    /// <summary>How many units are visible right now. Zero by default.</summary>
    public Func<int> UnitCount { get; set; } = () => 0;

    public OrbitCamera Camera { get; set; }
    public PlanetRenderer Renderer { get; set; }
    public float Radius { get; set; }

    /// <summary>The colony site on the globe (unit vector on the sphere).</summary>
    public Vector3 ColonyDirection { get; set; }

    private float OrbitDistance => Radius * 2.3f;

    private readonly List<string> _longFrames = new();
    private readonly List<Phase> _phases = new();
    private readonly Dictionary<string, Stats> _stats = new();
    private int _phase = -1;

    public override void _Ready()
    {
        // Uncapped frames isolate the cost without the vsync ceiling; the session is one run, no restore needed.
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
        Engine.MaxFps = 0;
        Camera.LookAtDirection(ColonyDirection, OrbitDistance);

        var start = Camera.Focus;
        _phases.Add(new Phase("orbit", 8, (t, dt) => Camera.Yaw(0.25f * (float)dt)));
        _phases.Add(new Phase("zoom", 6, (t, dt) =>
        {
            // Zoom down to 140 while the focus drifts back to the colony
            var k = t / 6.0;
            // The focus reaches the colony at two thirds of the phase, after 4 of 6 s. The Min
            // holds it there for the rest of the phase.
            var direction = start.Slerp(ColonyDirection, (float)Math.Min(1.0, k * 1.5));
            // Geometric interpolation from the orbit distance to 140. With Radius 100 the orbit is
            // 230, so k = 0.5 gives 230 * (140/230)^0.5 ≈ 179.4, and k = 1 gives exactly 140.
            var distance = (float)(OrbitDistance * Math.Pow(140f / OrbitDistance, k));
            Camera.LookAtDirection(direction, distance, Camera.Heading);
        }));
        _phases.Add(new Phase("colony", 8, (t, dt) =>
        {
            // Flying over the colony
            Camera.Pan(4f * (float)dt, 0, false);
        }));
        _phases.Add(new Phase("pan-colony", 8, (t, dt) =>
        {
            // Pan across the colony, speed scaled by the camera distance
            Camera.Pan(0, 1.2f * (float)dt * Camera.Distance, false);
        }));
        _phases.Add(new Phase("pan-fast", 12, (t, dt) =>
        {
            // Zoomed out: one full circumference of the globe over the phase
            if (t == 0) Camera.LookAtDirection(Camera.Focus, 600f, Camera.Heading);
            // Pan rate is 2πR / 12 per second. Over the 12 s phase that adds up to one
            // circumference; with R = 100 it is about 52.4 per second.
            Camera.Pan(0, (float)(2 * Math.PI * Radius / 12.0 * dt), false);
        }));
        foreach (var p in _phases) _stats[p.Name] = new Stats();

        GD.Print($"Benchmark: {PlanetName}, waiting for the globe to settle…");
    }

    // The passes wait for the renderer's first settle, the start gate and a still camera (startup has its own
    // long frames, they are not in the stats).
    private double _phaseTime, _sinceStart, _warmup;
    private double? _firstSettle;
    private ulong _lastTicks;
    private int _gen0, _gen1, _gen2;

    public override void _Process(double delta)
    {
        var ticks = Time.GetTicksUsec();
        // Wall-clock time between _Process calls in ms, taken from the microsecond tick counter.
        // Only the very first call falls back to the engine delta, since no previous tick exists
        // yet.
        var frame = _lastTicks == 0 ? delta * 1000 : (ticks - _lastTicks) / 1000.0;
        _lastTicks = ticks;
        _sinceStart += delta;

        // Count collections per frame, so long frames can be attributed to a GC
        var g0 = GC.CollectionCount(0);
        var g1 = GC.CollectionCount(1);
        var g2 = GC.CollectionCount(2);
        // Collections since the previous frame
        var gen0 = g0 - _gen0;
        var gen1 = g1 - _gen1;
        var gen2 = g2 - _gen2;
        _gen0 = g0; _gen1 = g1; _gen2 = g2;

        if (_phase < 0)
        {
            // The settle time is taken once, at the first frame the renderer reports settled.
            // Later unsettled spells do not reset it.
            if (_firstSettle is null && Renderer.Settled) _firstSettle = _sinceStart;
            if (_firstSettle is null || !StartWhen() || Camera.Gliding)
                return;
            // Warmup only accumulates on frames where every gate holds. A frame that fails a gate
            // returns early and keeps the time gathered so far.
            _warmup += delta;          // a last second of warmup once the state is there
            if (_warmup < 1.0) return;
            _phase = 0;
            _phaseTime = 0;
        }

        if (_phase >= _phases.Count) return;

        var current = _phases[_phase];
        var stats = _stats[current.Name];

        // Stats skip the first frame of a phase: the duration/progress of the move just began is still zero
        if (_phaseTime > 0)
        {
            stats.FrameMs.Add(frame);
            if (!Renderer.Settled) stats.UnsettledFrames++;
            stats.MaxPending = Math.Max(stats.MaxPending, Renderer.PendingBuilds);
            stats.ChunkSum += Renderer.VisibleChunks;
            stats.UnitSum += UnitCount();
            stats.Gen0 += gen0;
            stats.Gen2 += gen2;
            if (frame > 100)
            {
                // Invariant formatting keeps decimal points stable across locales. The note is
                // passed through Esc before it goes into the JSON.
                var note = FormattableString.Invariant($"{frame:0} ms in {current.Name} at {_phaseTime:0.00} s (scripts {Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000:0} ms; GC gen0/1/2 during it: {gen0}/{gen1}/{gen2}; window {(DisplayServer.WindowIsFocused() ? "focused" : "not focused" )}, {DisplayServer.WindowGetMode()})");
                _longFrames.Add(note);
                GD.Print("  long frame: " + note);
            }
        }

        // Drive receives the time before this frame's delta is added. A phase therefore starts at
        // t = 0 and never sees t equal to its full duration.
        current.Drive(_phaseTime, delta);
        _phaseTime += delta;

        // Any overshoot past the phase length is dropped, and the next phase restarts at zero.
        // Phase boundaries can drift by up to one frame each.
        if (_phaseTime >= current.Seconds)
        {
            _phase++;
            _phaseTime = 0;
            // Finish runs exactly once. After it, the bounds check above returns early until the
            // quit takes effect.
            if (_phase >= _phases.Count) Finish();
        }
    }

    private void Finish()
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var size = DisplayServer.WindowGetSize();
        var gpu = RenderingServer.GetVideoAdapterName();
        var api = RenderingServer.GetVideoAdapterApiVersion();
        var renderer = RenderingServer.GetCurrentRenderingMethod();
        var projectMethod = (string)ProjectSettings.GetSetting("rendering/renderer/rendering_method");

        // Environment block first, so two result files are interpretable without the source tree around
        var json = new StringBuilder();
        json.Append("{\n");
        // Unlike the adapter strings, the planet name is written without Esc.
        json.Append($"  \"planet\": \"{PlanetName}\",\n");
        json.Append($"  \"adapter\": \"{Esc(gpu)}\",\n");
        json.Append($"  \"vendor\": \"{Esc(RenderingServer.GetVideoAdapterVendor())}\",\n");
        json.Append($"  \"api\": \"{Esc(api)}\",\n");
        json.Append($"  \"renderer\": \"{Esc(renderer)}\",\n");
        json.Append($"  \"resolution\": \"{size.X}x{size.Y}\",\n");
        json.Append($"  \"msaa3d\": {(int)ProjectSettings.GetSetting("rendering/anti_aliasing/quality/msaa_3d").AsInt32()},\n");
        // vsync is switched off for the run in _Ready
        json.Append("  \"vsync\": false,\n");
        json.Append(FormattableString.Invariant($"  \"firstSettleSec\": {_firstSettle ?? 0:0.00},\n"));
        json.Append("  \"phases\": [\n");

        var env = FormattableString.Invariant(
            $"Benchmark {PlanetName} on {gpu} ({api}, {renderer}, {size.X}x{size.Y}, VSync off; project default {projectMethod})");
        GD.Print(env);
        GD.Print(FormattableString.Invariant($"  first settle {_firstSettle ?? 0:0.00} s"));
        GD.Print("  phase        avg FPS  1% low  worst ms  >33ms  unsettled  chunks  max building  units  GC0  GC2");

        for (var i = 0; i < _phases.Count; i++)
        {
            var name = _phases[i].Name;
            var stats = _stats[name];
            var sorted = stats.FrameMs.OrderBy(x => x).ToList();
            // Averages divide by at least one, so a phase that recorded no frames prints zeros
            // instead of NaN.
            var n = Math.Max(1, sorted.Count);
            var avg = sorted.Count == 0 ? 0 : sorted.Average();
            // Nearest-rank 99th percentile, the frame time that 99% of frames stay at or under.
            // With 500 frames, ceil(495) - 1 = 494, the 495th fastest frame. The Min keeps one
            // frame in range, where ceil(0.99) - 1 = 0 picks its only value.
            var p99 = sorted.Count == 0 ? 0 : sorted[Math.Min(sorted.Count - 1, (int)Math.Ceiling(sorted.Count * 0.99) - 1)];
            var worst = sorted.Count == 0 ? 0 : sorted[sorted.Count - 1];
            var slow = sorted.Count(x => x > 33.3);
            var unsettled = 100.0 * stats.UnsettledFrames / n;
            var chunks = (double)stats.ChunkSum / n;
            var fps = avg > 0 ? 1000 / avg : 0;
            var low = p99 > 0 ? 1000 / p99 : 0;
            var units = (double)stats.UnitSum / n;
            GD.Print(FormattableString.Invariant($"  {name,-11} {fps,8:0} {low,7:0} {worst,9:0.0} {slow,6} {unsettled,9:0}% {chunks,7:0} {stats.MaxPending,13} {units,6:0} {stats.Gen0,4} {stats.Gen2,4}"));
            // A comma follows every entry except the last, keeping the array valid JSON.
            json.Append(FormattableString.Invariant($"    {{ \"name\": \"{name}\", \"frames\": {sorted.Count}, \"avgFps\": {fps:0.0}, \"low1Fps\": {low:0.0}, \"worstMs\": {worst:0.0}, \"over33ms\": {slow}, \"unsettledPct\": {unsettled:0.0}, \"avgChunks\": {chunks:0}, \"maxBuilding\": {stats.MaxPending}, \"avgUnits\": {units:0}, \"gcGen0\": {stats.Gen0}, \"gcGen2\": {stats.Gen2} }}{(i < _phases.Count - 1 ? "," : "")}\n"));
        }

        json.Append("  ],\n  \"longFrames\": [");
        json.Append(string.Join(",", _longFrames.Select(f => $"\n    \"{Esc(f)}\"")));
        // An empty list closes as "[]" on the same line. A non-empty list closes on a new line.
        json.Append(_longFrames.Count > 0 ? "\n  ]\n}\n" : "]\n}\n");

        if (OutputPath.Length > 0)
        {
            // The full path is resolved first, so a bare file name still yields its working
            // directory and any missing parent folders get created.
            var dir = Path.GetDirectoryName(Path.GetFullPath(OutputPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(OutputPath, json.ToString());
            GD.Print("  written to " + OutputPath);
        }
        GetTree().Quit(0);
    }

    /// <summary>
    /// Escapes only backslash and double quote. Control characters pass through unchanged.
    /// </summary>
    private static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
