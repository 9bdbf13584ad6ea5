/*
 * Manages the Mining animation of an extractor model. Attach finds an AnimationPlayer that has all
 * three clips and a Node3D named Drill, then switches the player to manual processing and adds the
 * controller under the model. ApplySnapshot turns the finished and mining state into running or
 * reset. If the node is not ready or not in the tree yet, the start is stored in a pending flag
 * and applied in _Ready or _EnterTree. While playing, Advance wraps a position inside the clip
 * length and seeks the held player to that point.
 */
using Godot;

namespace ManKind.Client;
/// <summary>
/// Plays an imported Extractor model's Mining clip, stepped manually, only while
/// its construction is finished and it is mining; the Idle clip is never advanced.
/// </summary>
public partial class ExtractorAnimation : Node
{
    public const string ResetClip = "RESET", IdleClip = "Idle", MiningClip = "Mining";
    AnimationPlayer _player;
    Node3D _drill;
    Transform3D _rest;
    /// <summary>
    /// _finished starts true, so a controller that has had no snapshot can still start once it is
    /// ready.
    /// </summary>
    bool _initialized, _running, _finished = true, _pendingRunning;
    double _position, _duration;
    public bool IsAvailable => _initialized;
    public bool IsFinished => _finished;
    public bool IsRunning => _running;
    public bool IsPlaying => _initialized && _running && _finished && !Paused && IsInsideTree() && !GetTree().Paused;
    public bool Paused { get; set; }
    public double PositionSeconds => _position;
    public double DurationSeconds => _duration;
    internal static ExtractorAnimation Attach(Node3D model)
    {
        AnimationPlayer player = null;
        foreach (var child in model.FindChildren("*", nameof(AnimationPlayer), true, false))
            if (child is AnimationPlayer candidate && candidate.HasAnimation(ResetClip) &&
                candidate.HasAnimation(IdleClip) && candidate.HasAnimation(MiningClip)) { player = candidate; break; }
        // Returns null when no player has all three clips or there is no Drill Node3D, so the
        // model gets no controller.
        if (player == null || model.FindChild("Drill", true, false) is not Node3D drill) return null;
        double duration = player.GetAnimation(MiningClip).Length;
        // A zero or non-finite length would break the modulo wrap in Advance.
        if (!double.IsFinite(duration) || duration <= 0) return null;
        var controller = new ExtractorAnimation { Name = "ExtractorAnimation", _player = player,
            _drill = drill, _rest = drill.Transform, _duration = duration };
        player.Autoplay = "";
        // In manual mode the player never advances by itself and only moves when Advance seeks it.
        player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
        player.PlaybackAutoCapture = false;
        player.Stop();
        model.AddChild(controller); return controller;
    }
    public override void _Ready()
    {
        _player.Stop(); _drill.Transform = _rest; _initialized = true; ApplyPending();
    }
    public override void _EnterTree() { if (_initialized) ApplyPending(); }
    void ApplyPending() { if (!_pendingRunning) return; _pendingRunning = false; SetRunning(true); }
    public void ApplySnapshot(bool finished, bool mining)
    {
        SetFinished(finished); if (!finished || !mining) { Reset(); return; }
        // The start is kept as pending and applied later by _Ready or _EnterTree.
        if (!_initialized || !IsInsideTree()) { _pendingRunning = true; return; }
        _pendingRunning = false; SetRunning(true);
    }
    public override void _Process(double delta) => Advance(delta);
    public void Advance(double delta)
    {
        if (!IsPlaying || !double.IsFinite(delta) || delta <= 0) return;
        // With duration 2, position 1.5 and delta 5.2: 5.2 % 2 = 1.2, then (1.5 + 1.2) % 2 = 0.7.
        _position = (_position + delta % _duration) % _duration;
        // Play at speed 0 selects the clip, the updating seek applies the pose, and Pause holds it
        // until the next frame.
        _player.Play(MiningClip, 0); _player.Seek(_position, true, true); _player.Pause();
    }
    public bool SetRunning(bool running)
    {
        if (!running) { Reset(); return true; }
        // Returns false and leaves _running unchanged; the caller must try again later.
        if (!_initialized || !_finished || !IsInsideTree() || IsQueuedForDeletion()) return false;
        if (_running) return true;
        _position = 0; _drill.Transform = _rest; _running = true; return true;
    }
    public void Pause() => Paused = true;
    public void Resume() => Paused = false;
    public void Reset()
    {
        _running = _pendingRunning = false; _position = 0;
        // Reset also runs from _ExitTree and SetFinished, so freed nodes are skipped.
        if (GodotObject.IsInstanceValid(_player)) _player.Stop();
        if (GodotObject.IsInstanceValid(_drill)) _drill.Transform = _rest;
    }
    /// <summary>
    /// Reset runs before the flag is cleared, so unfinishing always stops the drill.
    /// </summary>
    public void SetFinished(bool finished) { if (!finished) Reset(); _finished = finished; }
    public override void _ExitTree() => Reset();
}
