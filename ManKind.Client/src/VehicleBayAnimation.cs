using System;
using System.Linq;
using ManKind.Sim.Simulation;
using Godot;

namespace ManKind.Client;

/// <summary>
/// Crane pass for a vehicle bay. The crane reaches out along one side by
/// <see cref="Travel"/> units, waits there, and comes back, easing in and out on
/// each leg. It is descriptive, not authoritative: the host's snapshots alone
/// decide what has been built.
/// </summary>
public partial class VehicleBayAnimation : Node
{
    /// <summary>How far the crane reaches along its side, in units.</summary>
    public const double Travel = 5.6;

    /// <summary>Units per second, squared: the acceleration while the speed eases in and out (<see cref="EaseSeconds"/>).</summary>
    public const double Speed = 1.0;
    public const double EaseSeconds = 1.0;

    /// <summary>The pause at the far end of a pass.</summary>
    public const double WaitSeconds = 4.0;

    /// <summary>One crane leg's length in seconds.</summary>
    public const double LegSeconds = 6.6;

    private Node3D? _crane;
    private Transform3D _rest;
    private bool _initialized;
    private bool _finished = true;
    private bool _running;
    private bool _hasDocks;

    private UnitKind[] _parked = System.Array.Empty<UnitKind>();
    private bool _hasParked;
    private bool _pending;
    private ulong _docks;
    private int _served;

    /// <summary>
    /// The side the next pass will work, set when a new dock arrives; -1 until then.
    /// </summary>
    private int _pendingSide = -1;
    private int _side = -1;

    /// <summary>
    /// The crane's stage within a pass: 0 resting, 1 outbound, 2 waiting at the
    /// far end, 3 homebound.
    /// </summary>
    private int _stage;
    private double _t;

    /// <summary>Remainders below this are too small to keep a leg going.</summary>
    private const double Epsilon = 1e-9;

    /// <summary>True once the node has been readied.</summary>
    public bool IsAvailable => _initialized;

    /// <summary>Whether the lot is finished. True until told otherwise.</summary>
    public bool IsFinished => _finished;

    public bool Paused { get; set; }

    /// <summary>
    /// The crane's offset from its rest position along the side it works:
    /// 0 at rest, <see cref="Travel"/> at the far end.
    /// </summary>
    public double CraneX => _side * Offset();

    /// <summary>True while a pass is under way or waiting to start.</summary>
    public bool IsCycling => _stage != 0 || _pending;

    /// <summary>
    /// Whether the node is readied, its lot finished and running, it is still in
    /// the tree, and the crane is away from rest.
    /// </summary>
    public bool IsMoving =>
        _initialized && _finished && _running && IsInsideTree() &&
        !IsQueuedForDeletion() && _stage != 0;

    /// <summary>The side the crane is working, the side of a pending pass, or 0 when idle.</summary>
    public int Side => _stage != 0 ? _side : _pending ? _pendingSide : 0;

    /// <summary>The slot of the most recently parked vehicle.</summary>
    public int ServedSlot => _served;

    /// <summary>Sequence of the last dock seen - 0 if none has been.</summary>
    public ulong LastDockSequence => _docks;

    public bool IsShown => GodotObject.IsInstanceValid(_crane) && _crane!.Visible;

    /// <summary>
    /// Both the node's own pause flag and the tree's pause stop the crane's motion.
    /// </summary>
    private bool CanAdvance =>
        _initialized && _finished && _running && !Paused &&
        IsInsideTree() && !IsQueuedForDeletion() && !GetTree().Paused;

    internal static VehicleBayAnimation? Attach(Node3D model)
    {
        // An identity basis is required so the X offset applied in Pose moves the crane along the
        // bay's side without any rotation or scale.
        if (model.FindChild(pattern: "Crane", recursive: true, owned: false) is not Node3D crane ||
            !crane.Transform.Basis.IsEqualApprox(Basis.Identity))
        {
            return null;
        }

        var animation = new VehicleBayAnimation{Name = nameof(VehicleBayAnimation), _crane = crane, _rest = crane.Transform};
        model.AddChild(animation);
        return animation;
    }

    /// <summary>
    /// Even slots are worked on the -1 side and odd slots on the +1 side.
    /// </summary>
    public static int SideOf(int slot) => (slot & 1) == 0 ? -1 : 1;

    public override void _Ready()
    {
        _initialized = true;
        Pose();
    }

    public void ApplySnapshot(bool finished, bool running)
    {
        // Running is updated even when the finished state is unchanged.
        _running = running;

        if (finished == _finished)
        {
            return;
        }

        _finished = finished;

        // An unfinished lot drops any pass in progress or pending and puts the crane back at rest.
        if (!finished)
        {
            Rest();
        }

        Pose();
    }

    public void SetFinished(bool finished) => ApplySnapshot(finished, _running);

    public void ApplyParked(UnitKind[] kinds)
    {
        if (_hasParked && System.Linq.Enumerable.SequenceEqual(kinds, _parked))
        {
            return;
        }

        var was = _parked.Length;
        var now = kinds.Length;
        // When the count changes, the served slot is the last index of the longer list: 3 to 4
        // vehicles gives 3, and 4 to 3 also gives 3. On the first list, or when only the contents
        // change, it is the last index, never below 0.
        _served = _hasParked && now != was
            ? Math.Max(now, was) - 1
            : Math.Max(now - 1, 0);

        _parked = (UnitKind[]) kinds.Clone();
        _hasParked = true;
    }

    public void ApplyDocks(ulong sequence, UnitKind[]? kinds = null)
    {
        if (kinds != null)
        {
            ApplyParked(kinds);
        }

        // A repeated sequence changes nothing, so the same snapshot can arrive any number of
        // times.
        if (_hasDocks && sequence == _docks)
        {
            return;
        }

        // The parked list is applied before the sequence check so that the side of a new pass
        // comes from the slot it has just filled.
        if (_hasDocks && sequence > _docks && _finished && _running)
        {
            _pending = true;
            _pendingSide = SideOf(_served);
        }
        else if (_hasDocks && sequence < _docks)
        {
            _pending = false;              // lot restarted
        }

        _hasDocks = true;
        _docks = sequence;
    }

    public override void _Process(double delta) => Advance(delta);

    /// <summary>
    /// Moves the crane on by <paramref name="delta"/> seconds. A pending pass starts
    /// once the crane is at rest; one for the side already being worked, while the
    /// crane is outbound or waiting, is folded into the current pass and restarts
    /// the wait.
    /// </summary>
    public void Advance(double delta)
    {
        if (!CanAdvance || !double.IsFinite(delta) || delta <= 0)
        {
            return;
        }

        // Time left over when a stage ends carries into the next stage, so a large delta can cover
        // several stages in one call.
        var remaining = delta;
        while (true)
        {
            if (_pending)
            {
                if (_stage == 0)
                {
                    _pending = false;
                    _side = _pendingSide;
                    _stage = 1;
                    _t = 0;
                }
                else if (_pendingSide == _side && _stage is 1 or 2)
                {
                    _pending = false;
                    if (_stage == 2)
                    {
                        _t = 0;
                    }
                }
            }

            // The Epsilon check ends the loop on floating-point leftovers instead of starting a
            // stage with almost no time.
            if (_stage == 0 || remaining <= Epsilon)
            {
                break;
            }

            var length = _stage == 2 ? WaitSeconds : LegSeconds;
            var step = Math.Min(remaining, length - _t);
            _t += step;
            remaining -= step;

            // Ending a stage within Epsilon of its length keeps rounding from leaving a stage
            // unfinished. Stage 3 wraps to 0.
            if (length - _t < Epsilon)
            {
                _stage = _stage == 3 ? 0 : _stage + 1;
                _t = 0;
            }
        }

        Pose();
    }

    public void Pause() => Paused = true;

    public void Resume() => Paused = false;

    public void Reset()
    {
        // Clearing the dock and parked state makes the next snapshot a fresh baseline, so it
        // starts no pass.
        _running = false;
        _hasDocks = false;
        _docks = 0;
        _hasParked = false;
        _parked = System.Array.Empty<UnitKind>();
        _served = 0;
        Rest();
    }

    /// <summary>Back at the rest position, with nothing pending.</summary>
    private void Rest()
    {
        _stage = 0;
        _t = 0;
        _pending = false;
        Pose();
    }

    /// <summary>Where the crane is along its path for the current stage; <see cref="CraneX"/> applies it.</summary>
    private double Offset()
    {
        switch (_stage)
        {
            case 1: return Distance(_t);
            case 2: return Travel;
            case 3: return Travel - Distance(_t);
            default: return 0;
        }
    }

    /// <summary>
    /// How far a crane is along a leg <c>t</c> seconds in: zero, its full reach
    /// (<see cref="Travel"/>), or anywhere between, easing in and out at each end.
    /// </summary>
    public static double Distance(double t)
    {
        t = Math.Clamp(t, 0, LegSeconds);

        // With these constants, 1 s in gives 0.5, 3 s gives 0.5 + 2 = 2.5, and 5.6 s gives 5.1
        // from both the middle and end formulas, so the curve is continuous. At 6.6 s it reaches
        // Travel.
        if (t <= Speed) return Speed * t * t / 2;
        if (t >= Travel) return Travel - Speed * (LegSeconds - t) * (LegSeconds - t) / 2;
        return Speed * EaseSeconds * EaseSeconds / 2 + Speed * (t - EaseSeconds);
    }

    private void Pose()
    {
        if (!GodotObject.IsInstanceValid(_crane))
        {
            return;
        }

        // The offset is applied to the rest transform each time, never added to the current one,
        // so poses do not build up.
        _crane!.Transform = _rest.Translated(new Vector3((float)CraneX, 0, 0));
        // The crane is shown only while the lot is finished.
        _crane.Visible = _finished;
    }
}
