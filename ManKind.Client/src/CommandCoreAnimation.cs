using System;
using Godot;

namespace ManKind.Client;

/// <summary>
/// The Command Core's own ceremony.  The two transmission dishes turn on the
/// vertical axis while the battle is running.  A newer dock settlement cycles
/// the dock doors: they slide open, stand open for a breath, and close again.
/// All motion is authored locally; Advance consumes an explicit delta.
/// </summary>
public partial class CommandCoreAnimation : Node
{
	/// <summary>One rotation of the dishes (about their vertical axis).</summary>
	public const double DishTurnSeconds = 6.0;

	/// <summary>How far each door slides up when fully open.</summary>
	public const double DoorSlideMeters = 2.2;

	/// <summary>Time the doors take to open, and again to close.</summary>
	public const double DoorSeconds = 2.0;

	/// <summary>Time both doors stand open before they close.</summary>
	public const double DoorHoldSeconds = 4.0;

	private Node3D _dish;
	private readonly Node3D[] _doors = new Node3D[2];
	private Transform3D _dishRest;
	private readonly Transform3D[] _doorRest = new Transform3D[2];
	private bool _initialized;
	private bool _finished = true;
	private bool _running;

	/// <summary>A confirmed settlement waiting to be replayed by the door cycle.</summary>
	private bool _hasDocks;
	private bool _pendingDoors;
	private ulong _docks;

	/// <summary>Dish rotation in degrees, 0 ≤ _angle &lt; 360.</summary>
	private double _angle;

	/// <summary>How far the doors are open, 0 (closed) to 1 (open).</summary>
	private double _open;

	/// <summary>Seconds the doors have stood open in the current hold.</summary>
	private double _held;

	/// <summary>Door cycle stage: 0 idle, 1 opening, 2 holding open, 3 closing.</summary>
	private int _stage;

	private const double Epsilon = 1e-9;

	/// <summary>Whether the node is ready and the model is posed.</summary>
	public bool IsAvailable => _initialized;

	/// <summary>The confirmed finality the animation holds; nothing advances without it.</summary>
	public bool IsFinished => _finished;

	/// <summary>Whether the dishes are turning: ready, finished, running, in a live tree.</summary>
	public bool IsTurning => _initialized && _finished && _running && IsInsideTree() && !IsQueuedForDeletion();

	/// <summary>When true, Advance leaves the ceremony still.</summary>
	public bool Paused { get; set; }

	/// <summary>Current dish rotation in degrees.</summary>
	public double DishDegrees => _angle;

	/// <summary>How far the doors are open, 0 to 1.</summary>
	public double DoorsOpen => _open;

	/// <summary>Whether a door cycle is running or queued.</summary>
	public bool IsDoorCycling => _stage != 0 || _pendingDoors;

	/// <summary>The last dock settlement sequence recorded.</summary>
	public ulong LastDockSequence => _docks;

	/// <summary>
	/// The tree pause check gives up the whole frame's delta instead of replaying it after resume.
	/// </summary>
	private bool CanAdvance => _initialized && _finished && !Paused && IsInsideTree() && !IsQueuedForDeletion() && !GetTree().Paused;

	/// <summary>
	/// Attach to a freshly cloned instance, only when the dish and both doors
	/// are found at rest.  Returns null otherwise.
	/// </summary>
	internal static CommandCoreAnimation Attach(Node3D model)
	{
		// owned: false lets the search find nodes of an instanced scene whose owner is not this
		// model.
		var dish = model.FindChild("Dish", recursive: true, owned: false) as Node3D;
		if (dish == null || !AtRest(dish)) return null;

		var doors = new Node3D[2];
		for (var i = 0; i < 2; i++)
		{
			var door = model.FindChild("Door_" + i, recursive: true, owned: false) as Node3D;
			if (door == null || !AtRest(door)) return null;
			doors[i] = door;
		}

		var animation = new CommandCoreAnimation
		{
			Name = nameof(CommandCoreAnimation),
			_dish = dish,
			_dishRest = dish.Transform,
		};
		for (var i = 0; i < 2; i++)
		{
			animation._doors[i] = doors[i];
			animation._doorRest[i] = doors[i].Transform;
		}

		// Adding the node to the model triggers _Ready and the first pose once the model is inside
		// the tree.
		model.AddChild(animation);
		return animation;
	}

	/// <summary>
	/// Only rotation and scale must be identity. The rest origin may be anywhere, and the doors
	/// slide from it.
	/// </summary>
	private static bool AtRest(Node3D part)
	{
		var local = part.Transform;
		return local.Basis.IsEqualApprox(Basis.Identity);
	}

	public override void _Ready()
	{
		_initialized = true;
		Pose();
	}

	/// <summary>
	/// Apply one confirmed snapshot: finality (+ running for dishes).
	/// Leaving finality returns the ceremony to rest.
	/// </summary>
	public void ApplySnapshot(bool finished, bool running)
	{
		_running = running;
		// Only a change in finality acts below. Running is stored either way, so the dishes can
		// start or stop without a reset.
		if (finished == _finished)
		{
			return;
		}
		_finished = finished;
		// Leaving finality clears the pose and any queued cycle. Entering it leaves the pose as it
		// was.
		if (!finished)
		{
			Rest();
		}
	}

	/// <summary>Apply finality alone, keeping the current running state.</summary>
	public void SetFinished(bool finished)
	{
		ApplySnapshot(finished, _running);
	}

	/// <summary>
	/// Record one confirmed dock settlement.  A newer sequence while finished
	/// queues one door cycle, an older one cancels a queued cycle, and a
	/// repeat is ignored.
	/// </summary>
	public void ApplyDocks(ulong sequence)
	{
		// The first sequence ever seen is only recorded. It never cycles, because there is nothing
		// to compare it against.
		if (_hasDocks && sequence == _docks)
		{
			return;
		}
		// A newer sequence queues a cycle only while finished, yet it is still recorded. A
		// settlement seen while unfinished therefore never plays later.
		if (_hasDocks && sequence > _docks && _finished)
		{
			// A newer settlement, superseding one not yet acted on, still cycles once.
			_pendingDoors = true;
		}
		else if (_hasDocks && sequence < _docks)
		{
			_pendingDoors = false;
		}
		_hasDocks = true;
		_docks = sequence;
	}

	public override void _Process(double delta) => Advance(delta);

	/// <summary>
	/// Consume one frame of rotation and/or the door cycle of a confirmed
	/// settlement.  Invalid time is discarded.
	/// </summary>
	public void Advance(double delta)
	{
		// With no advance allowed, the pose is not rewritten either.
		if (!CanAdvance) return;
		if (double.IsNaN(delta) || double.IsInfinity(delta) || delta <= 0.0) return;

		if (_running)
		{
			// One full turn every DishTurnSeconds.
			_angle = (_angle + delta % DishTurnSeconds * (360.0 / DishTurnSeconds)) % 360.0;
		}

		// A queued cycle restarts the door cycle from the current opening. Closing doors reopen
		// from where they are, and holding doors restart their full hold.
		if (_pendingDoors)
		{
			_pendingDoors = false;
			switch (_stage)
			{
				case 0:
				case 3:
					_stage = 1;
					break;
				case 2:
					_held = 0;
					break;
			}
		}

		var remaining = delta;
		// Epsilon keeps floating-point leftovers from looping on steps too small to move a stage.
		while (remaining > Epsilon && _stage != 0)
		{
			switch (_stage)
			{
				case 1:
				{
					// The step is capped at the time still needed to finish opening. Whatever
					// delta is left over carries into the hold within the same frame.
					var step = Math.Min(remaining, (1.0 - _open) * DoorSeconds);
					_open = Math.Min(1.0, _open + step / DoorSeconds);
					remaining -= step;
					// Snapping to exactly 1 lets the hold and closing stages start from a clean
					// value.
					if ((1.0 - _open) * DoorSeconds < Epsilon)
					{
						_open = 1.0;
						_stage = 2;
						_held = 0;
					}
					break;
				}
				case 2:
				{
					var step = Math.Min(remaining, DoorHoldSeconds - _held);
					_held += step;
					remaining -= step;
					if (DoorHoldSeconds - _held < Epsilon)
					{
						_stage = 3;
					}
					break;
				}
				default:
				{
					// This mirrors opening. Doors half open (0.5) take 0.5 × 2 = 1 s to close.
					var step = Math.Min(remaining, _open * DoorSeconds);
					_open = Math.Max(0, _open - step / DoorSeconds);
					remaining -= step;
					if (_open * DoorSeconds < Epsilon)
					{
						_open = 0;
						_stage = 0;
					}
					break;
				}
			}
		}

		Pose();
	}

	/// <summary>Hold the presentation still.</summary>
	public void Pause() => Paused = true;

	/// <summary>Resume presentation after a pause.</summary>
	public void Resume() => Paused = false;

	/// <summary>Return the ceremony to rest and forget recorded settlements (new visit).</summary>
	public void Reset()
	{
		// Unlike Rest, Reset also forgets the last sequence, so the next settlement counts as the
		// first.
		_running = false;
		_hasDocks = false;
		_docks = 0;
		Rest();
	}

	private void Rest()
	{
		_angle = 0;
		_open = 0;
		_held = 0;
		_stage = 0;
		_pendingDoors = false;
		Pose();
	}

	private void Pose()
	{
		// A dish or door freed with the model is skipped rather than written to.
		if (IsInstanceValid(_dish))
		{
			_dish.Transform = new Transform3D(_dishRest.Basis
				* new Basis(Vector3.Up, (float)(_angle * Math.PI / 180.0)), _dishRest.Origin);
		}
		for (var i = 0; i < 2; i++)
		{
			if (IsInstanceValid(_doors[i]))
			{
				// Doors move along the model's up axis by at most 2.2 m when fully open.
				_doors[i].Transform = _doorRest[i].Translated(new Vector3(0f, (float)(_open * DoorSlideMeters), 0f));
			}
		}
	}
}
