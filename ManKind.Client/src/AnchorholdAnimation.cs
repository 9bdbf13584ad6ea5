using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ManKind.Client;

/// <summary>Drives the imported Anchorhold authored animations.</summary>
public partial class AnchorholdAnimation : Node
{
    /// <summary>The asset's 1.2 s fully-open garage dwell before closing.</summary>
    public const double GarageHoldSeconds = 1.2;
    private static readonly PlaneMesh ShaftMaskMesh = new() { Size = new Vector2(2.9f, 4.1f) };
    private static readonly StandardMaterial3D ShaftMaskMaterial = new()
    {
        ResourceName = "AnchorholdShaftDepth",
        AlbedoColor = new Color(0.008f, 0.01f, 0.013f, 1f),
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Roughness = 1f,
    };
    private sealed class Motor
    {
        public AnchorholdPart Part;
        public double Position;
        public double Duration;
        public int Direction;
        public bool Moving;
        public bool Paused;
        public string Forward = "";
        public string Backward = "";
        public readonly List<Node3D> Nodes = new();
        // Authored rest transforms, put back on every reset.
        public readonly List<Transform3D> Rest = new();
    }

    private readonly Motor[] _motors = new Motor[3];
    private readonly Node3D[] _anchors = new Node3D[2];
    private AnimationPlayer _player;
    private bool _initialized;
    private bool _finished = true;
    private bool _hasDocks, _pendingGarage;
    private ulong _docks;
    // The garage shows both cargo holds, so when the next hold comes open it
    // rolls up, dwells at the 1.2 s hold, then rolls down for the hold below.
    private int _garageStage;
    private double _garageDwell;

    /// <summary>True only after the bound AnimationPlayer and three motors validated.</summary>
    public bool IsAvailable => _initialized;
    public bool IsFinished => _finished;
    public bool Paused { get; set; }
    /// <summary>True while a garage cycle is queued or running, or any unpaused motor is moving.</summary>
    public bool IsPlaying => CanAdvance && !(!_pendingGarage && _garageStage == 0)
        || (CanAdvance && System.Array.Exists(_motors, m => !m.Paused && m.Moving));
    public bool IsBusy(AnchorholdPart part) => MotorOf(part)?.Moving ?? false;
    public bool IsPartPaused(AnchorholdPart part) => MotorOf(part)?.Paused ?? false;
    public double PositionSeconds(AnchorholdPart part) => MotorOf(part)?.Position ?? 0;
    public double DurationSeconds(AnchorholdPart part) => MotorOf(part)?.Duration ?? 0;
    /// <summary>The bone-attached holder whose authored pose defines a loaded cargo item's rest transform.</summary>
    public Node3D CargoAnchor(int index)
        => index is < 0 or >= 2 ? throw new ArgumentOutOfRangeException(nameof(index)) : _anchors[index];
    public ulong LastDockSequence => _docks;
    /// <summary>A queued garage cycle that has not started yet.</summary>
    public bool HasPendingDock => _pendingGarage;
    /// <summary>True while a hold's roll-up→dwell→roll-down garage cycle is in flight.</summary>
    public bool IsGarageCycling => _garageStage != 0;
    public event Action<AnchorholdPart, bool> Completed;
    private bool CanAdvance => _initialized && _finished && !Paused && IsInsideTree()
        && !IsQueuedForDeletion() && CanProcess() && !GetTree().Paused;
    private Motor MotorOf(AnchorholdPart part) => (int)part is < 0 or >= 3 ? null : _motors[(int)part];

    internal static AnchorholdAnimation Attach(Node3D model)
    {
        AnimationPlayer player = null;
        foreach (Node found in model.FindChildren("*", nameof(AnimationPlayer), true, false))
        {
            if (found is AnimationPlayer candidate && candidate.HasAnimation("RESET")
                && candidate.HasAnimation("Lift_A_Up") && candidate.HasAnimation("Lift_A_Down") && candidate.HasAnimation("Lift_B_Up")
                && candidate.HasAnimation("Lift_B_Down") && candidate.HasAnimation("Garage_Open") && candidate.HasAnimation("Garage_Close"))
            { player = candidate; break; }
        }
        if (player == null) return null;
        var root = new AnchorholdAnimation { Name = nameof(AnchorholdAnimation), _player = player };
        var nodeNames = new[]
        {
            new[] { "Lift_A" }, new[] { "Lift_B" },
            new[] { "GaragePanel_0", "GaragePanel_1", "GaragePanel_2", "GaragePanel_3" },
        };
        var forward = new[] { "Lift_A_Up", "Lift_B_Up", "Garage_Open" };
        var backward = new[] { "Lift_A_Down", "Lift_B_Down", "Garage_Close" };
        for (int i = 0; i < 3; i++)
        {
            var item = new Motor { Part = (AnchorholdPart)i, Forward = forward[i], Backward = backward[i] };
            root._motors[i] = item;
            foreach (string name in nodeNames[i])
            {
                // Any missing node makes the whole attach fail. The half-built node is freed, and
                // the caller gets null instead of a model that is only partly driven.
                if (model.FindChild(name, true, false) is not Node3D found) { root.Free(); return null; }
                item.Nodes.Add(found);
                item.Rest.Add(found.Transform);
            }
            item.Duration = player.GetAnimation(item.Forward).Length;
            if (!double.IsFinite(item.Duration) || item.Duration <= 0
                || Math.Abs(player.GetAnimation(item.Backward).Length - item.Duration) > 0.002) { root.Free(); return null; }
            // Validate the authored revision without stacking a second DV state on
            // the four outer bones during seek/form rebuild. Full axis/order/value
            // comparison is the asset-pair test; these properties must match too.
            foreach (string animationName in new[] { item.Forward, item.Backward })
            {
                Animation authored = player.GetAnimation(animationName);
                // Looping clips are rejected because seeking past the end must hold the final
                // pose, not wrap around.
                if (authored.LoopMode != Animation.LoopModeEnum.None) { root.Free(); return null; }
                for (int track = 0; track < authored.GetTrackCount(); track++)
                {
                    NodePath path = authored.TrackGetPath(track);
                    string target = path.GetName(path.GetNameCount() - 1);
                    bool knownTarget = Array.Exists(nodeNames[i], name => name == target);
                    knownTarget = knownTarget && authored.TrackGetType(track) is Animation.TrackType.Position3D
                        or Animation.TrackType.Rotation3D or Animation.TrackType.Scale3D;
                    // Every track must move only this motor's own nodes by position, rotation or
                    // scale. A clip touching other nodes would disturb them whenever this motor is
                    // sampled.
                    if (!knownTarget) { root.Free(); return null; }
                }
            }
            // Lifts begin fully lowered, heading down, with Position at Duration. The garage
            // begins closed at 0, heading up. Reset restores the same start.
            item.Position = i < 2 ? item.Duration : 0;
            item.Direction = i < 2 ? -1 : 1;
        }
        // These bone-attached holders are the only valid visual truth for chunk
        // attachment. Resolve them after the animation proof, before loaded-state
        // rebasing; neither holder may be absent or parented outside its lift.
        for (int i = 0; i < 2; i++)
        {
            Node3D found = model.FindChild(i == 0 ? "CargoAnchor_A" : "CargoAnchor_B", true, false) as Node3D;
            // Each anchor must be a direct child of its lift node so cargo follows the lift.
            if (found == null || found.GetParent() != root._motors[i].Nodes[0]) { root.Free(); return null; }
            root._anchors[i] = found;
        }
        // The editor-authored mask is retained groundwork; these two near-coplanar
        // planes are the actual runtime clip. Bone-local positions mirror X for
        // lift B and must exactly match the two CargoAnchors' local X values.
        for (int i = 0; i < 2; i++)
        {
            Node3D bone = root._motors[i].Nodes[0];
            var parent = (Node3D)bone.GetParent();
            var mask = new MeshInstance3D
            {
                Name = i == 0 ? "AnchorholdShaftMask_A" : "AnchorholdShaftMask_B",
                Mesh = ShaftMaskMesh,
                MaterialOverride = ShaftMaskMaterial,
                Position = new Vector3(bone.Position.X, 0.03f, bone.Position.Z),
            };
            parent.AddChild(mask);
        }
        player.Autoplay = "";
        // Manual processing plus Stop means the player never advances by itself. Poses change only
        // through Sample.
        player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
        player.PlaybackAutoCapture = false;
        player.Stop();
        model.AddChild(root);
        return root;
    }
    public override void _Ready()
    {
        _player.Stop();
        // Clean-create player before any retained-form/restoration seek so a
        // future asset revision cannot leak loaded transforms.
        RestoreRest();
        _initialized = true;
    }
    /// <summary>Harness seam for the retained-only blocked-instance pose.</summary>
    public void SetFinished(bool finished)
    {
        // BlockedInstance has no close animation. Acceptance returns to the clean
        // retained pose immediately rather than holding either stale pose.
        if (!finished) Reset();
        _finished = finished;
    }
    public void ApplyDocks(ulong sequence)
    {
        // A repeated sequence is ignored, so the same dock never opens the garage twice.
        if (_hasDocks && sequence == _docks) return;
        // Two entries onto the same established hold still roll the garage up and
        // back down so the open reads as passing thresholds, not a jump cut. It
        // must not wait for the coalesced Closing→retained clear-order refresh.
        if (_hasDocks && sequence > _docks && _finished) _pendingGarage = true;
        else if (_hasDocks && sequence < _docks) _pendingGarage = false;
        _hasDocks = true; _docks = sequence;
    }

    public override void _Process(double delta) => Advance(delta);
    private void AdvanceGarage(double delta)
    {
        Motor g = _motors[2];
        // Wait for the unpause catch-up to settle before starting the cycle so
        // the rise still reads as rolling forward instead of jump-cutting open.
        if (_pendingGarage && !g.Paused)
        {
            // The queued cycle starts from wherever the garage is. If it is already fully open,
            // Head leaves it idle and the dwell begins on the next line.
            _pendingGarage = false; Head(g, true); _garageStage = 1; _garageDwell = 0;
        }
        // The dwell counts only after the opening stops. Stage 1 then heads closed, and stage 2
        // ends the cycle after a second dwell once the panels are shut.
        if (_garageStage == 0 || g.Moving || g.Paused) return;
        // Count the dwell only while the open panel is actually still, so a hold
        // that lands mid-open is not cut short and snapped shut.
        _garageDwell += delta;
        if (_garageDwell < GarageHoldSeconds) return;
        _garageDwell = 0;
        if (_garageStage == 1) { Head(g, false); _garageStage = 2; }
        else _garageStage = 0;
    }
    /// <summary>Harness-visible wall-clock/speed proof; the editor uses Godot's real frame delta.</summary>
    public void Advance(double delta)
    {
        // A zero, negative or non-finite delta is ignored, so Position never moves backward or
        // becomes NaN.
        if (!CanAdvance || !double.IsFinite(delta) || delta <= 0) return;
        AdvanceGarage(delta);
        foreach (Motor m in _motors)
        {
            if (m.Paused || !m.Moving) continue;
            double remaining = m.Direction > 0 ? m.Duration - m.Position : m.Position;
            double step = Math.Min(delta, remaining);
            // The step is capped at the distance left, so one long frame finishes the movement
            // exactly on a limit. For example, 0.5 s left and delta 0.8 gives step 0.5 and stops
            // there.
            m.Position = Math.Clamp(m.Position + step * m.Direction, 0, m.Duration);
            Sample(m);
            // The movement is complete only when this frame used up the whole remaining distance.
            // A step shorter than that keeps the motor moving.
            if (step < remaining) continue;
            m.Moving = false;
            // The flag is true when the motor stopped fully forward, meaning raised or open. It is
            // false when it stopped at zero.
            Completed?.Invoke(m.Part, m.Position >= m.Duration);
        }
    }
    public bool MoveLift(int index, bool raise) => index is >= 0 and < 2 && Move((AnchorholdPart)index, raise);
    public bool SetGarageOpen(bool open) => Move(AnchorholdPart.Garage, open);
    // A head change keeps the motor's current Position; a motor already at its
    // limit stays idle.
    private bool Move(AnchorholdPart part, bool forward)
    { Motor m = MotorOf(part); if (!CanAdvance || m == null || m.Paused) return false; Head(m, forward); return true; }
    private static void Head(Motor motor, bool forward) { motor.Direction = forward ? 1 : -1; motor.Moving = forward ? motor.Position < motor.Duration : motor.Position > 0; }
    /// <summary>
    /// The new head is forward when at zero, or when part way through and heading backward.
    /// Otherwise it is backward, so a fully open or raised part reverses toward zero.
    /// </summary>
    public bool Reverse(AnchorholdPart part) { Motor m = MotorOf(part); return m != null && Move(part, m.Position <= 0 || (m.Position < m.Duration && m.Direction < 0)); }
    public bool Seek(AnchorholdPart part, double seconds)
    { Motor m = MotorOf(part); if (!CanAdvance || m == null || m.Paused || !double.IsFinite(seconds)) return false; m.Moving = false; m.Position = Math.Clamp(seconds, 0, m.Duration); m.Direction = 1; Sample(m); return true; }
    public bool SetPaused(AnchorholdPart part, bool paused) { Motor m = MotorOf(part); if (m == null) return false; m.Paused = paused; return true; }
    public void Pause() => Paused = true;
    public void Resume() => Paused = false;
    /// <summary>
    /// Each motor is written by replaying its own clip at one fixed time. Backward plays the
    /// reverse clip at Duration - Position, so Position always counts from closed (garage) or
    /// lowered (lift) toward open or raised, whichever clip is sampled.
    /// </summary>
    private void Sample(Motor motor)
    { _player.Play(motor.Direction > 0 ? motor.Forward : motor.Backward, 0); _player.Seek(motor.Direction > 0 ? motor.Position : motor.Duration - motor.Position, true, true); _player.Pause(); }
    private void RestoreRest()
    {
        foreach (Motor motor in _motors)
            for (int i = 0; i < motor.Nodes.Count; i++)
                if (GodotObject.IsInstanceValid(motor.Nodes[i])) motor.Nodes[i].Transform = motor.Rest[i];
    }
    public void Reset()
    {
        _hasDocks = _pendingGarage = false; _docks = 0;
        _garageStage = 0; _garageDwell = 0;
        foreach (Motor m in _motors) { m.Moving = false; m.Position = m.Part == AnchorholdPart.Garage ? 0 : m.Duration; m.Direction = m.Part == AnchorholdPart.Garage ? 1 : -1; }
        // The player may already be freed during teardown, so it is checked before Stop is called.
        if (GodotObject.IsInstanceValid(_player)) _player.Stop();
        RestoreRest();
    }
}
