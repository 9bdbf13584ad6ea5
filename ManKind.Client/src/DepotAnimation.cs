using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ManKind.Client;

/// <summary>
/// One depot, animated: its model's lift gondolas and bridge crane playing the model's own
/// <see cref="CycleClip"/>. <see cref="Attach"/> finds the model's AnimationPlayer and the driven
/// nodes, and the server's state is applied through <see cref="ApplySnapshot"/>: a finished,
/// running depot cycles its clip forever, any other holds the rest pose.
/// </summary>
public partial class DepotAnimation : Node
{
    /// <summary>The resting-pose clip the player must carry.</summary>
    public const string ResetClip = "RESET";

    /// <summary>The model's own looping crane/lift cycle.</summary>
    public const string CycleClip = "CargoCycle";

    /// <summary>The two lift gondolas and the bridge crane — the nodes whose rest pose is restored.</summary>
    private static readonly string[] DrivenNames =
    [
        "LiftA_PlatformMotion", "LiftA_SplitLid_-1", "LiftA_SplitLid_1",
        "LiftB_PlatformMotion", "LiftB_SplitLid_-1", "LiftB_SplitLid_1",
        "Crane_TravelBridge", "Crane_Trolley", "Crane_LoadAndSpreader",
        "Crane_Cable_-0_33", "Crane_Cable_0_33"
    ];

    private AnimationPlayer _player;
    private readonly List<Node3D> _driven = new();
    private readonly List<Transform3D> _rest = new();
    private bool _initialized;
    private bool _finished = true;
    private bool _running;
    private bool _pendingRunning;
    private double _position;
    private double _duration;

    public bool IsAvailable => _initialized;
    public bool IsFinished => _finished;
    public bool IsRunning => _running;
    public bool IsPlaying =>
        _initialized && _running && _finished && !Paused &&
        IsInsideTree() && !IsQueuedForDeletion() && !GetTree().Paused;

    /// <summary>Set by <see cref="Pause"/>/<see cref="Resume"/>.</summary>
    public bool Paused { get; set; }

    public double PositionSeconds => _position;
    public double DurationSeconds => _duration;

    /// <summary>
    /// Wraps the model's AnimationPlayer and adds the wrapper to the model. Null when the model has no
    /// player carrying both clips, the cycle has no valid length, or a driven node is missing.
    /// </summary>
    internal static DepotAnimation Attach(Node3D model)
    {
        AnimationPlayer player = null;
        // The first player carrying both clips wins, searched recursively including unowned nodes
        // from the instanced scene.
        foreach (var child in model.FindChildren("*", nameof(AnimationPlayer), recursive: true, owned: false))
        {
            if (child is AnimationPlayer candidate &&
                candidate.HasAnimation(ResetClip) && candidate.HasAnimation(CycleClip))
            {
                player = candidate; break;
            }
        }
        if (player == null)
            return null;

        // A zero-length cycle cannot be looped.
        double duration = player.GetAnimation(CycleClip).Length;
        if (!double.IsFinite(duration) || duration <= 0.0)
            return null;

        var wrapper = new DepotAnimation
        {
            Name = nameof(DepotAnimation),
            _player = player,
            _duration = duration,
        };
        foreach (var drivenName in DrivenNames)
        {
            var found = model.FindChild(drivenName, recursive: true, owned: false);
            if (found is not Node3D driven)
            {
                // The wrapper is not yet in the tree, so it must be freed here or it would leak.
                wrapper.Free();
                return null;
            }
            wrapper._driven.Add(driven);
            // The rest pose is captured before any playback, so it is the model's pose as loaded.
            wrapper._rest.Add(driven.Transform);
        }
        // Nothing plays until a snapshot says the cycle should run.
        player.Autoplay = "";
        // Advance with our delta.
        player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
        // Without auto-capture, the first Play does not blend from the current pose; the seek
        // alone sets the frame.
        player.PlaybackAutoCapture = false;
        player.Stop();
        model.AddChild(wrapper, forceReadableName: false, @internal: InternalMode.Disabled);
        return wrapper;
    }

    /// <summary>
    /// The player is stopped again and the pose restored here, because a start requested before the
    /// node was ready is only replayed after this.
    /// </summary>
    public override void _Ready()
    {
        _player.Stop();
        RestoreRest();
        _initialized = true;
        ApplyPending();
    }

    /// <summary>
    /// Re-entering the tree replays a start that arrived while the node was out of it.
    /// </summary>
    public override void _EnterTree()
    {
        if (_initialized)
            ApplyPending();
    }

    private void ApplyPending()
    {
        if (!_pendingRunning)
            return;
        _pendingRunning = false;
        SetRunning(true);
    }

    /// <summary>
    /// Applies the finished/running pair: resets unless a finished job is running, and starts the
    /// cycle then — deferred until the instance is ready and inside the tree.
    /// </summary>
    public void ApplySnapshot(bool finished, bool running)
    {
        SetFinished(finished);
        // Any snapshot other than finished and running drops a pending start as well as the
        // running cycle.
        if (!finished || !running)
        {
            Reset();
        }
        else if (!_initialized || !IsInsideTree())
        {
            // The start is remembered rather than refused, because SetRunning would return false
            // before the node is ready and inside the tree.
            _pendingRunning = true;
        }
        else
        {
            _pendingRunning = false;
            SetRunning(true);
        }
    }

    public override void _Process(double delta) => Advance(delta);

    /// <summary>
    /// Steps the clock by <paramref name="delta"/> and renders the new time, only while
    /// <see cref="IsPlaying"/>. Non-positive and non-finite deltas are ignored.
    /// </summary>
    public void Advance(double delta)
    {
        if (!IsPlaying || !double.IsFinite(delta) || delta <= 0.0)
            return;
        // Taking delta modulo the duration first keeps a long hitch from overflowing the sum, and
        // the outer modulo keeps the position within [0, duration). With a 4 s cycle at 3.5 s and
        // delta 1, the position wraps to 0.5.
        _position = (_position + (delta % _duration)) % _duration;
        // The player runs in manual process mode, so it never moves on its own. Play, seek with
        // update and pause render exactly the time this wrapper tracks.
        _player.Play(CycleClip);
        _player.Seek(_position, update: true);
        _player.Pause();
    }

    /// <summary>
    /// Starts the cycle from frame zero, or resets when asked not to run. Returns false only when a
    /// start was refused; an already running cycle is left as it is.
    /// </summary>
    public bool SetRunning(bool running)
    {
        if (!running)
        {
            Reset();
            return true;
        }
        // A start is refused until the node is ready, in the tree, not being deleted, and holding
        // a finished job.
        if (!_initialized || !_finished || !IsInsideTree() || IsQueuedForDeletion())
            return false;
        // An already running cycle keeps its position.
        if (_running)
            return true;
        // A fresh start always begins at frame zero from the captured rest pose.
        _position = 0.0;
        RestoreRest();
        _running = true;
        return true;
    }

    public void Pause() => Paused = true;
    public void Resume() => Paused = false;

    private void RestoreRest()
    {
        // The pose captured at Attach.
        for (int i = 0; i < _driven.Count; i++)
        {
            // Driven nodes may have been freed with the model; those are skipped.
            if (GodotObject.IsInstanceValid(_driven[i]))
                _driven[i].Transform = _rest[i];
        }
    }

    /// <summary>
    /// Returns the model to its rest pose and rewinds the clock.
    /// </summary>
    public void Reset()
    {
        _running = _pendingRunning = false;
        _position = 0.0;
        // The player may already be freed when this runs from _ExitTree during teardown.
        if (GodotObject.IsInstanceValid(_player))
            _player.Stop();
        RestoreRest();
    }

    /// <summary>
    /// Records whether the current job is finished, independent of whether the instance is running.
    /// Unfinished work holds the reset pose; the finished model cycles.
    /// </summary>
    public void SetFinished(bool finished)
    {
        // The reset happens before the flag is stored, so unfinished work always leaves the model
        // at rest.
        if (!finished)
            Reset();
        _finished = finished;
    }

    public override void _ExitTree()
    {
        // Leaving the tree stops the cycle.
        Reset();
    }
}
