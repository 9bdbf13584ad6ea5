/*
 * Turns a plant model's drum about its local X axis, driven by frame time. Attach finds the drum,
 * stores its rest transform and adds this node under the model; _Ready then marks it usable and
 * poses it. Outside snapshots set the finished and turning flags, and becoming unfinished or Reset
 * puts the drum back at its rest angle.
 */
using System;
using Godot;

namespace ManKind.Client;

public partial class ProcessingPlantAnimation : Node
{
    public const double DegreesPerSecond = 45.0;
    public const double TurnSeconds = 8.0;

    private Node3D _drum;
    private Transform3D _rest;
    private bool _initialized;
    private bool _turning;
    private bool _finished = true;
    private double _angle;

    public bool IsAvailable => _initialized;
    public bool IsFinished => _finished;
    public bool IsTurning => _initialized && _finished && _turning && IsInsideTree() && !IsQueuedForDeletion();
    public bool IsPlaying => IsTurning && !Paused && !GetTree().Paused;
    public bool Paused { get; set; }

    public double AngleDegrees => _angle;

    internal static ProcessingPlantAnimation Attach(Node3D model)
    {
        // Searches all descendants by name, including nodes without an owner; anything that is not
        // a MeshInstance3D counts as no drum.
        var drum = model.FindChild("Drum", true, false) as MeshInstance3D;

        // No drum means no animation, not a broken plant.
        if (drum == null || drum.Mesh == null)
        {
            return null;
        }

        // A drum that is already rotated is left alone rather than overwritten.
        if (!drum.Transform.Basis.IsEqualApprox(Basis.Identity))
        {
            return null;
        }

        var animation = new ProcessingPlantAnimation
        {
            Name = "ProcessingPlantAnimation",
            _drum = drum,
            _rest = drum.Transform,
        };
        // Once the model is in the tree, adding the child runs _Ready, which sets _initialized;
        // until then IsAvailable is false and Advance does nothing.
        model.AddChild(animation);
        return animation;
    }

    public override void _Ready()
    {
        _initialized = true;
        Pose();
    }

    public void ApplySnapshot(bool finished, bool turning)
    {
        _turning = turning;

        // The turning flag is always stored, but finished only acts on a change, so a repeated
        // snapshot never resets the angle.
        if (finished == _finished)
        {
            return;
        }

        _finished = finished;

        if (!finished)
        {
            ParkAtRest();
        }
    }

    public void SetFinished(bool finished)
    {
        ApplySnapshot(finished, _turning);
    }

    public override void _Process(double delta)
    {
        Advance(delta);
    }

    public void Advance(double delta)
    {
        if (!IsPlaying || !double.IsFinite(delta) || delta <= 0)
        {
            return;
        }

        // The remainder against TurnSeconds caps one step below eight seconds of travel: a delta
        // of 0.5 adds 22.5 degrees, while a delta of 10 counts as 2 and adds 90; the sum wraps at
        // 360.
        _angle = (_angle + (delta % TurnSeconds) * DegreesPerSecond) % 360.0;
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
        _turning = false;
        ParkAtRest();
    }

    private void ParkAtRest()
    {
        _angle = 0.0;
        Pose();
    }

    private void Pose()
    {
        if (!GodotObject.IsInstanceValid(_drum))
        {
            return;
        }

        // Each pose is rebuilt from the stored rest basis and origin plus the current angle, so
        // repeated frames do not compound rotation.
        _drum.Transform = new Transform3D(_rest.Basis * new Basis(Vector3.Right, (float)(_angle * Math.PI / 180.0)), _rest.Origin);
    }
}
