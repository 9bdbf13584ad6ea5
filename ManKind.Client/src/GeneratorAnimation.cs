/*
 * Plays a generator model's fan animation on an AnimationPlayer switched to manual processing, so
 * the fan moves only when this class advances it. Callers pass finished and supplying flags
 * through ApplySnapshot or SetFinished. Reconcile turns those flags into moves between Idle,
 * SpinUp, Running and SpinDown. Advance moves the playhead each frame and chains SpinUp into
 * Running and SpinDown into Idle. An interrupted ramp is mapped proportionally into the opposite
 * ramp, and a rotation offset keeps the fan pose continuous across clip changes.
 */
using System;
using Godot;

namespace ManKind.Client;

public partial class GeneratorAnimation : Node
{
    public enum PlaybackState
    {
        Idle,
        SpinUp,
        Running,
        SpinDown
    }

    /// <summary>
    /// A remaining time within this much of zero counts as reaching the clip end, so floating-point
    /// sums cannot leave a tiny unplayed tail.
    /// </summary>
    private const double TimingToleranceSeconds = 1e-10;

    public const string ResetClip = "RESET";
    public const string IdleClip = "Idle";
    public const string SpinUpClip = "SpinUp";
    public const string RunningClip = "Running";
    public const string SpinDownClip = "SpinDown";

    private AnimationPlayer _player;
    private Node3D _fan;
    private Transform3D _rest;
    /// <summary>
    /// Rotation laid over each pose the clip samples, so the fan keeps the orientation it had when
    /// the clip changed instead of snapping to the new clip's pose.
    /// </summary>
    private Basis _phaseOffset = Basis.Identity;

    private bool _initialized;
    private bool _requestedSupplying;
    /// <summary>
    /// While false, Reconcile keeps the fan parked at its rest transform and no clip plays.
    /// </summary>
    private bool _finished = true;
    private bool _paused;

    /// <summary>
    /// Seconds into the current clip, tracked here because the player is stepped by hand.
    /// </summary>
    private double _position;
    private double _upDuration;
    private double _runningDuration;
    private double _downDuration;
    private double _idleDuration;
    private PlaybackState _state;

    public bool IsAvailable => _initialized;

    public bool IsFinished => _finished;

    public bool IsSupplying => _initialized && IsInsideTree() && _finished && _requestedSupplying;

    public bool IsRunning => _state == PlaybackState.Running;

    /// <summary>
    /// Advance uses this as its gate, so any one of these conditions failing freezes the fan.
    /// </summary>
    public bool IsPlaying => _initialized && _state != PlaybackState.Idle && _finished && !_paused
        && IsInsideTree() && !IsQueuedForDeletion() && !GetTree().Paused && CanProcess() && _player.IsPlaying();

    public PlaybackState State => _state;

    public double PositionSeconds => _position;

    public double DurationSeconds => Duration(_state);

    public bool Paused
    {
        get => _paused;
        set
        {
            if (_paused == value)
            {
                return;
            }

            _paused = value;
            // The flag is stored even when the player is left alone; SwitchTo and _EnterTree apply
            // it later.
            if (!_initialized || _state == PlaybackState.Idle || !IsInsideTree())
            {
                return;
            }

            if (value)
            {
                _player.Pause();
            }
            else
            {
                _player.Play();
            }
        }
    }

    /// <summary>
    /// Takes the first descendant AnimationPlayer that has all five clips, plus a descendant named
    /// "Fan". Returns null if either is missing, or if any clip has a non-finite or non-positive
    /// length. It also returns null on a wrong loop mode: only Running may loop linearly. Clip
    /// lengths are cached for the timing math.
    /// </summary>
    internal static GeneratorAnimation? Attach(Node3D model)
    {
        AnimationPlayer? player = null;
        foreach (Node node in model.FindChildren("*", nameof(AnimationPlayer), true, false))
        {
            if (node is AnimationPlayer candidate
                && candidate.HasAnimation(ResetClip)
                && candidate.HasAnimation(IdleClip)
                && candidate.HasAnimation(SpinUpClip)
                && candidate.HasAnimation(RunningClip)
                && candidate.HasAnimation(SpinDownClip))
            {
                player = candidate;
                break;
            }
        }

        if (player is null || model.FindChild("Fan", true, false) is not Node3D fan)
        {
            return null;
        }

        foreach (string clip in new[] { ResetClip, IdleClip, SpinUpClip, RunningClip, SpinDownClip })
        {
            Animation animation = player.GetAnimation(clip);
            if (!double.IsFinite(animation.Length)
                || animation.Length <= 0
                || animation.LoopMode != (clip == RunningClip ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None))
            {
                return null;
            }
        }

        GeneratorAnimation controller = new()
        {
            Name = nameof(GeneratorAnimation),
            _player = player,
            _fan = fan,
            _rest = fan.Transform,
            _upDuration = player.GetAnimation(SpinUpClip).Length,
            _runningDuration = player.GetAnimation(RunningClip).Length,
            _downDuration = player.GetAnimation(SpinDownClip).Length,
            _idleDuration = player.GetAnimation(IdleClip).Length
        };

        // Clears autoplay and switches to manual callback mode, so the player moves only through
        // the Advance and Seek calls made here.
        player.Autoplay = string.Empty;
        player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
        player.PlaybackAutoCapture = false;
        player.Stop();
        model.AddChild(controller, forceReadableName: false, Node.InternalMode.Disabled);
        return controller;
    }

    /// <summary>
    /// Runs after Attach has set the player, fan and durations. It restores the rest pose, then
    /// acts on any snapshot stored before initialization.
    /// </summary>
    public override void _Ready()
    {
        _player.Stop();
        _fan.Transform = _rest;
        _initialized = true;
        Reconcile();
    }

    public override void _EnterTree()
    {
        if (!_initialized)
        {
            return;
        }

        // _ExitTree only paused the player, so on re-entry the clip is restarted and sought to the
        // stored position. The phase offset is applied again because the seek rewrote the fan
        // basis.
        _player.Play(Clip(_state), customBlend: 0);
        _player.Seek(_position, update: true, updateOnly: true);
        ApplyOffset();
        if (_paused || _state == PlaybackState.Idle)
        {
            _player.Pause();
        }

        Reconcile();
    }

    public void ApplySnapshot(bool finished, bool supplying)
    {
        // Nothing changed, so the current state is kept. Before initialization or outside the
        // tree, the values are still stored for Reconcile to use later.
        if (_initialized && IsInsideTree() && _finished == finished && _requestedSupplying == supplying)
        {
            return;
        }

        // Leaving the finished state parks the fan at once, even if Reconcile returns early
        // because the node is outside the tree.
        if (_finished && !finished)
        {
            ParkAtRest();
        }

        _finished = finished;
        _requestedSupplying = supplying;
        Reconcile();
    }

    public void SetFinished(bool finished) => ApplySnapshot(finished, _requestedSupplying);

    private void Reconcile()
    {
        if (!_initialized || !IsInsideTree() || IsQueuedForDeletion())
        {
            return;
        }

        if (!_finished)
        {
            ParkAtRest();
            return;
        }

        if (_requestedSupplying)
        {
            // Running and SpinUp already lead toward supplying, so they are left as they are.
            switch (_state)
            {
                case PlaybackState.Idle:
                    SwitchTo(PlaybackState.SpinUp, 0);
                    break;
                case PlaybackState.SpinDown:
                    // Maps the spin-down point back to the matching spin-up point. For example,
                    // with 2 s up, 4 s down and 1 s into SpinDown, 2 × (1 − 1/4) gives 1.5 s into
                    // SpinUp. At 0 s into SpinDown the result equals the full up length, so
                    // playback goes straight to Running.
                    double originalUpPosition = _upDuration * (1 - _position / _downDuration);
                    if (originalUpPosition >= _upDuration)
                    {
                        SwitchTo(PlaybackState.Running, 0);
                    }
                    else
                    {
                        SwitchTo(PlaybackState.SpinUp, originalUpPosition);
                    }

                    break;
            }

            return;
        }

        switch (_state)
        {
            case PlaybackState.Running:
                SwitchTo(PlaybackState.SpinDown, 0);
                break;
            case PlaybackState.SpinUp:
                // The mirror mapping: with 2 s up, 4 s down and 0.5 s into SpinUp, 4 × (1 − 0.25)
                // gives 3 s into SpinDown. At 0 s into SpinUp it goes straight to Idle.
                double originalDownPosition = _downDuration * (1 - _position / _upDuration);
                if (originalDownPosition >= _downDuration)
                {
                    SwitchTo(PlaybackState.Idle, 0);
                }
                else
                {
                    SwitchTo(PlaybackState.SpinDown, originalDownPosition);
                }

                break;
        }
    }

    private void SwitchTo(PlaybackState state, double position)
    {
        // Saves the pose before Play and Seek overwrite it. The old basis times the inverse of the
        // newly sampled basis reproduces the old pose now, and later frames turn relative to it.
        Transform3D currentFanPose = _fan.Transform;
        _state = state;
        _position = Math.Clamp(position, 0, Duration(state));
        _player.Play(Clip(state), customBlend: 0);
        _player.Seek(_position, update: true, updateOnly: true);
        _phaseOffset = (currentFanPose.Basis * _fan.Basis.Inverse()).Orthonormalized();
        _fan.Transform = currentFanPose;
        if (_paused || state == PlaybackState.Idle)
        {
            _player.Pause();
        }
    }

    public override void _Process(double delta) => Advance(delta);

    public void Advance(double delta)
    {
        if (!IsPlaying || !double.IsFinite(delta) || delta <= 0)
        {
            return;
        }

        if (_state == PlaybackState.Running)
        {
            AdvanceRunning(delta);
            return;
        }

        // Ramp clips end at their length. A completing step plays only the remainder, then chains
        // into the next state.
        double remaining = Math.Max(0, Duration(_state) - _position);
        bool completes = delta >= remaining || remaining - delta <= TimingToleranceSeconds;
        double amount = completes ? remaining : delta;
        if (amount > 0)
        {
            _player.Advance(amount);
            ApplyOffset();
            _position += amount;
        }

        if (!completes)
        {
            return;
        }

        if (_state == PlaybackState.SpinDown)
        {
            SwitchTo(PlaybackState.Idle, 0);
            return;
        }

        SwitchTo(PlaybackState.Running, 0);
        // Carries the leftover time into the loop, wrapped to one loop length. For example, with a
        // 1 s loop, 0.3 s remaining and a delta of 2.5 s: (0.5 − 0.3 + 1) % 1 = 0.2, which matches
        // 2.2 % 1.
        double overshoot = delta <= remaining
            ? 0
            : (delta % _runningDuration - remaining % _runningDuration + _runningDuration) % _runningDuration;
        if (overshoot > 0)
        {
            AdvanceRunning(overshoot);
        }
    }

    private void AdvanceRunning(double delta)
    {
        // Advances by at most one loop, then reads the position back from the looping player and
        // wraps it.
        _player.Advance(delta % _runningDuration);
        ApplyOffset();
        _position = _player.CurrentAnimationPosition % _runningDuration;
    }

    private void ApplyOffset()
    {
        // Premultiplied after every sample, since each Advance or Seek rewrites the fan basis from
        // the clip.
        _fan.Basis = _phaseOffset * _fan.Basis;
    }

    private void ParkAtRest()
    {
        // ParkAtRest can run from ApplySnapshot before the node is ready or after these nodes were
        // freed, hence the validity checks.
        if (GodotObject.IsInstanceValid(_player))
        {
            _player.Stop();
        }

        if (GodotObject.IsInstanceValid(_fan))
        {
            _fan.Transform = _rest;
        }

        _state = PlaybackState.Idle;
        _position = 0;
        _phaseOffset = Basis.Identity;
    }

    public void Pause() => Paused = true;

    public void Resume() => Paused = false;

    /// <summary>
    /// Drops the supplying request and parks the fan. The finished flag is left unchanged, and
    /// Reconcile is not called.
    /// </summary>
    public void Reset()
    {
        _requestedSupplying = false;
        ParkAtRest();
    }

    /// <summary>
    /// Paused rather than stopped, so _EnterTree can resume from the stored clip and position.
    /// </summary>
    public override void _ExitTree() => _player.Pause();

    /// <summary>
    /// Idle falls to the default arm and uses the Idle clip's length.
    /// </summary>
    private double Duration(PlaybackState state) => state switch
    {
        PlaybackState.SpinUp => _upDuration,
        PlaybackState.Running => _runningDuration,
        PlaybackState.SpinDown => _downDuration,
        _ => _idleDuration
    };

    private static string Clip(PlaybackState state) => state switch
    {
        PlaybackState.SpinUp => SpinUpClip,
        PlaybackState.Running => RunningClip,
        PlaybackState.SpinDown => SpinDownClip,
        _ => IdleClip
    };
}
