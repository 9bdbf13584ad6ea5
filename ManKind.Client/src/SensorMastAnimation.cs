using System;
using Godot;

namespace ManKind.Client;

/// <summary>Turns a sensor mast's dish slowly about its vertical axis, one full turn every
/// <see cref="DishTurnSeconds"/> seconds, while the mast is finished and the simulation runs.
/// The animation is purely visual: pausing or resetting returns nothing to the simulation,
/// and an unfinished mast puts the dish back to its rest transform.</summary>
public partial class SensorMastAnimation : Node
{
    public const double DishTurnSeconds = 16d;

    private Node3D _dish;
    private Transform3D _dishRest;
    private bool _initialized;
    /// <summary>
    /// Starting as finished means a first snapshot saying unfinished still resets the pose.
    /// </summary>
    private bool _finished = true;
    private bool _running;
    private double _angle;

    public bool IsAvailable => _initialized;

    public bool IsFinished => _finished;

    public bool IsTurning =>
        _initialized && _finished && _running && IsInsideTree() && !IsQueuedForDeletion();

    public bool Paused { get; set; }

    public double DishDegrees => _angle;

    /// <summary>
    /// Turning also halts while Paused is set or the scene tree is paused.
    /// </summary>
    private bool CanAdvance =>
        _initialized && _finished && _running && !Paused && IsInsideTree() && !IsQueuedForDeletion() && !GetTree().Paused;

    /// <summary>Attaches the animation to a model whose "Dish" node sits at an unrotated basis.
    /// Returns null when there is no such dish.</summary>
    internal static SensorMastAnimation Attach(Node3D model)
    {
        var dish = model.FindChild("Dish", true, false) as Node3D;
        // The rotation is multiplied onto the rest basis, so only a dish with an unrotated basis
        // is accepted.
        if (dish is null || !dish.Transform.Basis.IsEqualApprox(Basis.Identity))
        {
            return null;
        }

        var animation = new SensorMastAnimation
        {
            Name = "SensorMastAnimation",
            _dish = dish,
            _dishRest = dish.Transform,
        };
        model.AddChild(animation);
        return animation;
    }

    public override void _Ready()
    {
        _initialized = true;
        Pose();
    }

    public void ApplySnapshot(bool finished, bool running)
    {
        _running = running;
        // A repeated finished value leaves the angle alone. Only a change to unfinished returns
        // the dish to rest.
        if (finished == _finished)
        {
            return;
        }

        _finished = finished;
        if (!finished)
        {
            Rest();
        }
    }

    public void SetFinished(bool finished)
    {
        ApplySnapshot(finished, _running);
    }

    public override void _Process(double delta)
    {
        Advance(delta);
    }

    public void Advance(double delta)
    {
        if (!CanAdvance || !double.IsFinite(delta) || delta <= 0d)
        {
            return;
        }

        // 22.5 is 360 / DishTurnSeconds degrees per second. Taking delta modulo 16 drops whole
        // turns first, so a 20 s step adds 4 × 22.5 = 90°, and the angle stays in [0, 360).
        _angle = (_angle + delta % DishTurnSeconds * 22.5) % 360d;
        Pose();
    }

    public void Pause()
    {
        Paused = true;
    }

    public void Resume()
    {
        Paused = false;
    }

    public void Reset()
    {
        // Reset clears running, so turning resumes only after a snapshot reports running again.
        _running = false;
        Rest();
    }

    private void Rest()
    {
        _angle = 0d;
        Pose();
    }

    private void Pose()
    {
        // The dish node may already have been freed.
        if (IsInstanceValid(_dish))
        {
            _dish.Transform = new Transform3D(
                _dishRest.Basis * new Basis(Vector3.Up, (float)(_angle * Math.PI / 180d)),
                _dishRest.Origin);
        }
    }
}
