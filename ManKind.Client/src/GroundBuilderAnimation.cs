/*
 * Turns vehicle snapshots (ground speed and an optional site) into a pose for every pivot of a
 * GroundBuilderModel. ApplySnapshot picks state transitions, and Advance moves the playback
 * position by frame time and chains finished one-shot clips into the next state. After each
 * change, UpdatePose samples the model into Local and composes World. Settling is a timed
 * cross-fade from a captured pose to the first frame of the Idle or Working clip.
 */
using System;

namespace ManKind.Client;

/// <summary>
/// Deterministic playback controller for the ground builder's pose clips.
/// Driving playback is scaled by the vehicle's reported ground speed
/// relative to the clip's native driving speed.
/// </summary>
public sealed class GroundBuilderAnimation
{
    public enum PlaybackState { Idle, Driving, WorkStartup, Working, Settling, Shutdown }

    /// <summary>
    /// Ground speed at which Driving plays at its authored rate; a reported speed of twice this
    /// value plays Driving at 2x.
    /// </summary>
    public const double NativeDrivingSpeed = 2.356194490192345;

    private readonly GroundBuilderModel _model;
    private readonly int[] _wheels;
    private readonly int _weld;
    /// <summary>
    /// Start and target poses of a Settling blend, interpolated by UpdatePose.
    /// </summary>
    private readonly Godot.Transform3D[] _from, _to;
    private double _speed, _position, _blendDuration;
    private bool _blendToTravel;
    private int? _site;
    /// <summary>
    /// Rotation captured from the front-left wheel when leaving Driving and pre-multiplied onto
    /// every wheel in each sampled pose, so wheel spin continues from where driving stopped.
    /// </summary>
    private Godot.Basis _wheelOffset = Godot.Basis.Identity;

    internal Godot.Transform3D[] Local { get; }
    internal Godot.Transform3D[] World { get; }
    public PlaybackState State { get; private set; }
    public double PositionSeconds => _position;
    /// <summary>
    /// Shutdown runs at 5x while moving, so work interrupted by motion packs up quickly.
    /// </summary>
    public double PlaybackSpeed => State switch
    {
        PlaybackState.Driving => _speed / NativeDrivingSpeed,
        PlaybackState.Shutdown => Moving ? 5.0 : 1.0,
        _ => 1.0,
    };
    public bool PackingForTravel => Moving && State is not (PlaybackState.Driving or PlaybackState.Idle);
    public int? SiteId => _site;
    /// <summary>
    /// Speeds at or below 0.05 count as stopped.
    /// </summary>
    private bool Moving => _speed > 0.05;
    private bool WorkingRequested => !Moving && _site is not null;

    public GroundBuilderAnimation(GroundBuilderModel model)
    {
        _model = model;
        Local = new Godot.Transform3D[model.PivotCount];
        World = new Godot.Transform3D[model.PivotCount];
        _from = new Godot.Transform3D[model.PivotCount];
        _to = new Godot.Transform3D[model.PivotCount];
        _wheels = new[]
        {
            model.IndexOfPivot("Wheel_FL"), model.IndexOfPivot("Wheel_FR"),
            model.IndexOfPivot("Wheel_RL"), model.IndexOfPivot("Wheel_RR"),
        };
        // UpdatePose touches the weld pivot only when this index is non-negative.
        _weld = model.IndexOfPivot("WeldEffects");
        // State starts as Idle at position 0, so Local and World hold Idle frame 0 immediately.
        UpdatePose();
    }

    public void ApplySnapshot(double speedMetersPerSecond, int? site)
    {
        // NaN, infinite and negative speeds become 0, which means stopped.
        _speed = double.IsFinite(speedMetersPerSecond) ? Math.Max(0d, speedMetersPerSecond) : 0d;
        _site = site;
        if (Moving)
        {
            // A reversal starts the opposite clip at the mirrored point: with a 2 s WorkStartup at
            // 0.5 s and a 4 s Shutdown, Shutdown starts at 4*(1-0.25)=3 s.
            if (State == PlaybackState.Idle)
                SwitchTo(PlaybackState.Driving, 0);
            else if (State == PlaybackState.WorkStartup)
                SwitchTo(PlaybackState.Shutdown,
                    _model.Duration(nameof(PlaybackState.Shutdown)) *
                    (1 - _position / _model.Duration(nameof(PlaybackState.WorkStartup))));
            else if (State == PlaybackState.Working)
                BlendToWorkBoundary(.12);
        }
        else if (State == PlaybackState.Driving)
            BlendToTravel(.15);
        else if (WorkingRequested)
        {
            if (State == PlaybackState.Idle)
                SwitchTo(PlaybackState.WorkStartup, 0);
            else if (State == PlaybackState.Shutdown)
                SwitchTo(PlaybackState.WorkStartup,
                    _model.Duration(nameof(PlaybackState.WorkStartup)) *
                    (1 - _position / _model.Duration(nameof(PlaybackState.Shutdown))));
        }
        else if (State == PlaybackState.Working)
            BlendToWorkBoundary(.2);
        else if (State == PlaybackState.WorkStartup)
            SwitchTo(PlaybackState.Shutdown,
                _model.Duration(nameof(PlaybackState.Shutdown)) *
                (1 - _position / _model.Duration(nameof(PlaybackState.WorkStartup))));
        UpdatePose();
    }

    private void BlendToTravel(double seconds)
    {
        // The offset is captured only when leaving Driving; otherwise the earlier offset is kept.
        if (State == PlaybackState.Driving) _wheelOffset = Local[_wheels[0]].Basis;
        Array.Copy(Local, _from, Local.Length);
        Sample(nameof(PlaybackState.Idle), 0, _to);
        State = PlaybackState.Settling;
        _position = 0;
        _blendDuration = seconds;
        // Tells Advance whether a finished blend picks a travel state or a work state.
        _blendToTravel = true;
    }

    private void BlendToWorkBoundary(double seconds)
    {
        Array.Copy(Local, _from, Local.Length);
        Sample(nameof(PlaybackState.Working), 0, _to);
        State = PlaybackState.Settling;
        _position = 0;
        _blendDuration = seconds;
        _blendToTravel = false;
    }

    private void SwitchTo(PlaybackState state, double position)
    {
        State = state;
        // A mirrored position can go negative when _position ran past the clip's length.
        _position = Math.Max(0, position);
        UpdatePose();
    }

    public void Advance(double delta)
    {
        if (!double.IsFinite(delta) || delta <= 0) return;
        // At most 8 state changes per call; any delta left after that is dropped.
        for (int guard = 0; guard < 8 && delta > 0; guard++)
        {
            if (State is PlaybackState.Idle or PlaybackState.Driving or PlaybackState.Working)
            {
                // Looping clips wrap: with a 2 s clip at 1.5 s, delta 1 at rate 1 gives 0.5 s.
                _position = (_position + delta * PlaybackSpeed) %
                    _model.Duration(Clip(State));
                UpdatePose();
                return;
            }
            double duration = State == PlaybackState.Settling
                ? _blendDuration : _model.Duration(Clip(State));
            double remaining = Math.Max(0, duration - _position);
            double rate = State == PlaybackState.Shutdown ? PlaybackSpeed : 1;
            // Dividing by rate converts clip time to real time: Shutdown at 5x with 1 s left uses
            // 0.2 s of delta, and the rest feeds the next state.
            double step = Math.Min(delta, remaining / rate);
            _position += step * rate;
            delta -= step;
            UpdatePose();
            // The 1e-10 tolerance counts floating rounding as finished.
            if (duration - _position > 1e-10) return;
            // A work-boundary blend ends in Working if work is still requested, otherwise in
            // Shutdown.
            if (State == PlaybackState.WorkStartup) SwitchTo(PlaybackState.Working, 0);
            else if (State == PlaybackState.Shutdown || _blendToTravel)
                SwitchTo(Moving ? PlaybackState.Driving :
                    WorkingRequested ? PlaybackState.WorkStartup : PlaybackState.Idle, 0);
            else SwitchTo(WorkingRequested ? PlaybackState.Working :
                PlaybackState.Shutdown, 0);
        }
    }

    private void Sample(string clip, double seconds, Godot.Transform3D[] into)
    {
        _model.Sample(clip, seconds, into);
        // Applying the offset here covers both blend targets and live clip frames.
        foreach (int wheel in _wheels)
            into[wheel] = new Godot.Transform3D(
                _wheelOffset * into[wheel].Basis, into[wheel].Origin);
    }

    private void UpdatePose()
    {
        if (State == PlaybackState.Settling)
        {
            double t = Math.Clamp(_position / _blendDuration, 0, 1);
            // Smootherstep 6t^5-15t^4+10t^3 has zero slope at both ends, and t=0.5 gives 0.5.
            float smooth = (float)(t * t * t * (10 + t * (-15 + 6 * t)));
            for (int i = 0; i < Local.Length; i++)
                Local[i] = _from[i].InterpolateWith(_to[i], smooth);
        }
        else Sample(Clip(State), _position, Local);
        // The weld pivot is shrunk to 0.001 scale, keeping its orientation and origin, except
        // while Working with work still requested.
        if (State != PlaybackState.Working || !WorkingRequested)
            if (_weld >= 0)
                Local[_weld] = new Godot.Transform3D(
                    Local[_weld].Basis.Orthonormalized()
                        .Scaled(new Godot.Vector3(.001f, .001f, .001f)),
                    Local[_weld].Origin);
        _model.Compose(Local, World);
    }

    /// <summary>
    /// Settling and Idle both map to the Idle clip.
    /// </summary>
    private static string Clip(PlaybackState state) => state switch
    {
        PlaybackState.Driving => nameof(PlaybackState.Driving),
        PlaybackState.WorkStartup => nameof(PlaybackState.WorkStartup),
        PlaybackState.Working => nameof(PlaybackState.Working),
        PlaybackState.Shutdown => nameof(PlaybackState.Shutdown),
        _ => nameof(PlaybackState.Idle),
    };
}
