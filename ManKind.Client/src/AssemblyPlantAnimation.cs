using Godot;

namespace ManKind.Client;

/// <summary>A single-bay assembly plant's animation. While the plant is building, its gantry
/// crane shuttles the bay end to end at <see cref="Speed"/> and pauses <see cref="PauseSeconds"/>
/// at each end. Each new rollout lifts one of the bay's two doors, holds it open and lowers it
/// again. This is a passive child of the plant model. It finds the crane and the doors by node
/// name and leaves the structure untouched when any of them is missing.</summary>
public partial class AssemblyPlantAnimation : Node
{
    /// <summary>Names the doors answer to: the left door, then the right.</summary>
    public static readonly string[] DoorNames = { "Door_L", "Door_R" };

    /// <summary>Traversal range in crane-local metres, measured from the crane's rest position.</summary>
    public const double Travel = 4.2;

    /// <summary>m/s. The crane's speed.</summary>
    public const double Speed = 0.5;

    /// <summary>Pause after each end of the shuttling, before reversing.</summary>
    public const double PauseSeconds = 4.0;

    /// <summary>The outbound leg in seconds, from <see cref="Travel"/> and <see cref="Speed"/>.</summary>
    public const double LegSeconds = Travel / Speed;

    /// <summary>One full cycle in seconds: out, pause, back, pause. A step longer than this is
    /// taken modulo the cycle.</summary>
    public const double CycleSeconds = 2 * (LegSeconds + PauseSeconds);

    /// <summary>How far a door rises when it opens.</summary>
    public const double Lift = 3.8;

    /// <summary>Seconds a door takes to rise, and again to fall.</summary>
    public const double DoorSeconds = 2.0;

    /// <summary>Seconds a door stays fully open before it starts down.</summary>
    public const double OpenSeconds = 3.0;

    /// <summary>Seconds one whole door cycle takes.</summary>
    public const double DoorCycleSeconds = 2 * DoorSeconds + OpenSeconds;

    /// <summary>
    /// Tolerance for time and distance comparisons, far below a frame's length.
    /// </summary>
    private const double Epsilon = 1e-9;

    private Node3D _model;
    private Node3D _crane;
    private readonly Node3D[] _doors = new Node3D[2];
    private readonly Transform3D[] _doorRest = new Transform3D[2];
    private Transform3D _craneRest;

    /// <summary>
    /// Pose is a no-op on state until _Ready sets this flag, and Advance does nothing before then.
    /// </summary>
    private bool _initialized;
    // A plant starts out finished until a snapshot says otherwise.
    private bool _finished = true;
    private bool _building;
    private bool _hasRollouts;
    private ulong _rollouts;
    // The right door is the default until the rollouts are aimed.
    private int _rolloutDoor = 1;
    private double _x;
    /// <summary>
    /// +1 is outbound toward Travel, -1 is back toward 0.
    /// </summary>
    private int _dir = 1;
    /// <summary>
    /// Seconds left at the current end. While above zero, the crane does not move.
    /// </summary>
    private double _pause;
    private readonly double[] _lift = new double[2];
    /// <summary>
    /// Seconds elapsed in the door's current stage.
    /// </summary>
    private readonly double[] _doorT = new double[2];
    // 0 rest, 1 opening, 2 holding open, 3 closing.
    private readonly int[] _doorStage = new int[2];

    /// <summary>True once the animation has entered the tree.</summary>
    public bool IsAvailable
    {
        get { return _initialized; }
    }

    /// <summary>Whether the mission this plant is for has been built. If it has not, the crane
    /// rests at its start, the doors stay shut and nothing advances.</summary>
    public bool IsFinished
    {
        get { return _finished; }
    }

    /// <summary>Whether the plant is building. The crane shuttles only while it is. Otherwise it
    /// returns to its start.</summary>
    public bool IsBuilding
    {
        get { return _building; }
    }

    /// <summary>User intent, independent of the snapshot: while set the animation holds still.</summary>
    public bool Paused { get; set; }

    /// <summary>Current crane position in metres from its rest position. Tests read this.</summary>
    public double CraneX
    {
        get { return _x; }
    }

    /// <summary>+1 heading away from the start, -1 heading back. Tests read this.</summary>
    public int CraneDirection
    {
        get { return _dir; }
    }

    /// <summary>Remaining pause at the current bay end, seconds. Tests read this.</summary>
    public double CranePause
    {
        get { return _pause; }
    }

    /// <summary>Whether the crane is in motion. This is true on a finished plant while it is
    /// building, or while the crane is still returning to its start. Tests read this.</summary>
    public bool IsShuttling
    {
        // Stays true after building stops until the crane has driven back to 0.
        get { return _initialized && _finished && (_building || _x > 0.0); }
    }

    /// <summary>How far a door (DoorNames[door]) is risen; 0 when shut. Tests read this.</summary>
    public double DoorLift(int door)
    {
        return _lift[door];
    }

    /// <summary>Whether a door (DoorNames[door]) is mid-cycle. Tests read this.</summary>
    public bool IsDoorCycling(int door)
    {
        return _doorStage[door] != 0;
    }

    /// <summary>Which door new rollouts open (index into DoorNames). Tests read this.</summary>
    public int RolloutDoor
    {
        get { return _rolloutDoor; }
    }

    /// <summary>The snapshot sequence of the last rollouts seen; 0 before any. Tests read this
    /// to tell a poller that has caught up from one that never queried.</summary>
    public ulong LastRolloutSequence
    {
        get { return _rollouts; }
    }

    private bool CanAdvance
    {
        get
        {
            // IsInsideTree is checked before GetTree, which is only valid while the node is in a
            // tree.
            return _initialized && _finished && !Paused && IsInsideTree() && !IsQueuedForDeletion()
                && !GetTree().Paused;
        }
    }

    public void Pause()
    {
        Paused = true;
    }

    public void Resume()
    {
        Paused = false;
    }

    /// <summary>Attaches the animation as a child of a spawned plant model and returns it. It
    /// returns null if the model has no "Crane" node or no door named in
    /// <see cref="DoorNames"/>, or if any of them is rotated or scaled. The rollouts are aimed
    /// from the model's "size" meta, or from a 20 x 12 default when the meta is absent.</summary>
    internal static AssemblyPlantAnimation Attach(Node3D model)
    {
        var crane = model.FindChild("Crane", true, false) as Node3D;
        // Pose adds its offsets along the parent's axes. An identity basis keeps that the crane's
        // own X travel and each door's own Y lift, which is why rotated or scaled nodes are
        // refused.
        if (crane == null || !crane.Transform.Basis.IsEqualApprox(Basis.Identity))
        {
            return null;
        }
        var doors = new Node3D[DoorNames.Length];
        for (int d = 0; d < DoorNames.Length; d++)
        {
            var door = model.FindChild(DoorNames[d], true, false) as Node3D;
            if (door == null || !door.Transform.Basis.IsEqualApprox(Basis.Identity))
            {
                return null;
            }
            doors[d] = door;
        }
        var animation = new AssemblyPlantAnimation
        {
            Name = "AssemblyPlantAnimation",
            _model = model,
            _crane = crane,
            _craneRest = crane.Transform,
        };
        for (int d = 0; d < DoorNames.Length; d++)
        {
            animation._doors[d] = doors[d];
            animation._doorRest[d] = doors[d].Transform;
        }
        var size = model.HasMeta("size") ? model.GetMeta("size").AsVector2() : new Vector2(20.0f, 12.0f);
        // The default point is a corner of the footprint. A 20 x 12 plant gives (-10, 0, 6).
        animation.AimRollouts(new Vector3(-size.X / 2.0f, 0.0f, size.Y / 2.0f));
        model.AddChild(animation);
        return animation;
    }

    public override void _Ready()
    {
        // Set before Pose so IsAvailable and CanAdvance hold from the first frame.
        _initialized = true;
        Pose();
    }

    /// <summary>Applies the plant's snapshot state. The building flag is always taken over. When a
    /// plant stops being finished, the crane and doors return to rest.</summary>
    public void ApplySnapshot(bool finished, bool building)
    {
        _building = building;
        // An unchanged finished state leaves the pose alone. Only the building flag above is
        // updated, and AdvanceCrane picks it up on the next step.
        if (finished == _finished)
        {
            return;
        }
        _finished = finished;
        // Becoming finished keeps the current state. Only losing it returns everything to rest.
        if (!finished)
        {
            Rest();
        }
        Pose();
    }

    /// <summary>Applies only the finished state and keeps the building flag as it is.</summary>
    public void SetFinished(bool finished)
    {
        ApplySnapshot(finished, _building);
    }

    /// <summary>Aims rollouts that begin at <paramref name="point"/> at the nearer door. The right
    /// door is used only when it is nearer by more than a millimetre.</summary>
    public void AimRollouts(Vector3 point)
    {
        // Compared in the model's frame.
        double left = point.DistanceTo(InModel(0));
        double right = point.DistanceTo(InModel(1));
        // Distances within a millimetre of each other, including exact ties, fall to the left
        // door.
        _rolloutDoor = right < left - 0.001 ? 1 : 0;
    }

    private Vector3 InModel(int door)
    {
        var t = _doorRest[door];
        // Compose the door's rest transform with each Node3D ancestor up to the model, so the door
        // position is expressed in the same frame as the rollout point.
        for (Node n = _doors[door].GetParent(); n != null && n != (Node)_model; n = n.GetParent())
        {
            if (n is Node3D step)
            {
                t = step.Transform * t;
            }
        }
        return t.Origin;
    }

    /// <summary>Applies a snapshot's rollout sequence. On a finished plant, a sequence higher than
    /// the last one seen opens the aimed door. The first sequence seen is only recorded, and an
    /// equal sequence does nothing.</summary>
    public void ApplyRollouts(ulong sequence)
    {
        // An unchanged sequence returns before recording, so repeated polls of the same snapshot
        // never reopen a door.
        if (_hasRollouts && sequence == _rollouts)
        {
            return;
        }
        // A lower sequence and any sequence on an unfinished plant are recorded without opening a
        // door. This keeps a later higher sequence the only trigger.
        if (_hasRollouts && sequence > _rollouts && _finished)
        {
            Open(_rolloutDoor);
        }
        _hasRollouts = true;
        _rollouts = sequence;
    }

    private void Open(int door)
    {
        switch (_doorStage[door])
        {
        default:
            return;
        case 0:
            _doorStage[door] = 1;
            _doorT[door] = 0.0;
            break;
        case 2:
            // Already open: hold it open afresh.
            _doorT[door] = 0.0;
            break;
        case 3:
            // Already shutting: rise again from wherever it is now.
            _doorStage[door] = 1;
            // Restart the rise from the door's current height so it does not jump. For example, a
            // door lowered to 1.9 of its 3.8 is put 1.0 s into its 2 s rise.
            _doorT[door] = _lift[door] / Lift * DoorSeconds;
            break;
        }
    }

    public override void _Process(double delta)
    {
        Advance(delta);
    }

    /// <summary>Steps the animation forward by <paramref name="delta"/> seconds. Tests call this
    /// too. Godot's SceneTree defers node removal, so the gates below keep a node that is queued
    /// for deletion or out of the tree from writing its pose.</summary>
    public void Advance(double delta)
    {
        // Non-finite, zero or negative steps are ignored, so the state never runs backwards or
        // turns NaN.
        if (!CanAdvance || !double.IsFinite(delta) || delta <= 0.0)
        {
            return;
        }
        AdvanceCrane(delta);
        for (int d = 0; d < DoorNames.Length; d++)
        {
            AdvanceDoor(d, delta);
        }
        Pose();
    }

    // A step longer than a whole cycle is reduced modulo the cycle first. The loop cap only
    // guards against pathological input.
    private void AdvanceCrane(double left)
    {
        // Reset direction and pause so building later starts with a fresh outbound leg.
        if (!_building)
        {
            // The switched-off plant runs back to its start at the crane's speed rather than jumping.
            _x = System.Math.Max(0.0, _x - left * Speed);
            _dir = 1;
            _pause = 0.0;
            return;
        }
        if (left >= CycleSeconds)
        {
            // CycleSeconds is 2 * (8.4 + 4) = 24.8 s. A whole number of cycles ends where it
            // began, so only the remainder needs stepping, and the loop cap stays enough.
            left %= CycleSeconds;
        }
        // One cycle has four segments (leg, pause, leg, pause), so 16 passes cover a sub-cycle
        // step with room to spare.
        for (int i = 0; i < 16 && left > Epsilon; i++)
        {
            if (_pause > 0.0)
            {
                double wait = System.Math.Min(left, _pause);
                _pause -= wait;
                left -= wait;
                if (_pause < Epsilon)
                {
                    _pause = 0.0;
                }
                continue;
            }
            double goal = _dir > 0 ? Travel : 0.0;
            double dist = System.Math.Abs(goal - _x);
            double move = System.Math.Min(left, dist / Speed);
            // The clamp keeps rounding from pushing the crane past either end of the bay.
            _x = System.Math.Clamp(_x + _dir * move * Speed, 0.0, Travel);
            left -= move;
            // Compare remaining time rather than position, so float drift cannot leave the crane a
            // hair short of the end without reversing.
            if (dist / Speed - move < Epsilon)
            {
                _x = goal;
                _dir = -_dir;
                _pause = PauseSeconds;
            }
        }
    }

    private void AdvanceDoor(int d, double left)
    {
        // A door passes through at most three stages per cycle. The cap of 8 only bounds the loop,
        // because a step longer than DoorCycleSeconds leaves the door shut.
        for (int i = 0; i < 8 && _doorStage[d] != 0 && left > Epsilon; i++)
        {
            double stage = _doorStage[d] == 2 ? OpenSeconds : DoorSeconds;
            double move = System.Math.Min(left, stage - _doorT[d]);
            _doorT[d] += move;
            left -= move;
            // Snap to the end value on completion so the lift lands exactly on Lift or 0.
            bool done = stage - _doorT[d] < Epsilon;
            _lift[d] = _doorStage[d] switch
            {
                1 => done ? Lift : _doorT[d] / DoorSeconds * Lift,
                3 => done ? 0.0 : (1.0 - _doorT[d] / DoorSeconds) * Lift,
                _ => Lift,
            };
            if (done)
            {
                // Stages advance 1 to 2 to 3, then back to 0 at rest.
                _doorStage[d] = _doorStage[d] == 3 ? 0 : _doorStage[d] + 1;
                _doorT[d] = 0.0;
            }
        }
    }

    /// <summary>Clears the building flag and the rollout state, then returns to rest.</summary>
    public void Reset()
    {
        _building = false;
        _hasRollouts = false;
        _rollouts = 0UL;
        Rest();
    }

    /// <summary>Rest: the crane at its start heading out, no pause, every door shut.</summary>
    private void Rest()
    {
        _x = 0.0;
        _dir = 1;
        _pause = 0.0;
        for (int d = 0; d < DoorNames.Length; d++)
        {
            _lift[d] = 0.0;
            _doorStage[d] = 0;
            _doorT[d] = 0.0;
        }
        Pose();
    }

    private void Pose()
    {
        // The crane or a door may have been freed with the model. Skip any that is gone rather
        // than touching a freed object.
        if (GodotObject.IsInstanceValid(_crane))
        {
            // Float conversion for the transform. The double state stays authoritative between
            // frames.
            _crane.Transform = _craneRest.Translated(new Vector3((float)_x, 0.0f, 0.0f));
        }
        for (int d = 0; d < DoorNames.Length; d++)
        {
            if (GodotObject.IsInstanceValid(_doors[d]))
            {
                _doors[d].Transform = _doorRest[d].Translated(new Vector3(0f, (float)_lift[d], 0f));
            }
        }
    }
}
