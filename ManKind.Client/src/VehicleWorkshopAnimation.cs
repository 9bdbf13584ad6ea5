/*
 * Runs a workshop model's AnimationPlayer by hand as a small state machine of idle, start, looping
 * production, stop and rollout clips. Attach checks the model and adds the node; ApplySnapshot and
 * ApplyRollouts record the requested state, and Reconcile turns it into a clip switch that resumes
 * at a matching position. Advance, called each frame, steps the player manually, chains clips at
 * their ends and blends moving parts out of the pose they held before a switch, while fans carry a
 * rotation offset so they don't snap. Park stops playback and restores rest transforms.
 */
using System;
using Godot;

namespace ManKind.Client;

public partial class VehicleWorkshopAnimation : Node
{
	/// <summary>
	/// Values index _duration and their names are passed to Play, so each name must match a clip in
	/// Clips and the order must stay within the five-slot array.
	/// </summary>
	public enum PlaybackState
	{
		Idle,
		StartProduction,
		Production,
		StopProduction,
		Rollout
	}

	private const double BlendSeconds = 0.3;
	private static readonly string[] Clips = ["RESET", "Idle", "StartProduction", "Production", "StopProduction", "Rollout"];
	private static readonly string[] MovingNames =
	[
		"Anim_RolloutDoor", "Anim_ArmLeft", "Anim_ArmRight", "Anim_ToolLeft", "Anim_ToolRight",
		"Anim_FanLeft", "Anim_FanRight", "Anim_FanRoof", "Anim_ComponentFeed"
	];
	public static readonly string[] Shown = ["Workpiece", "WeldSparkLeft", "WeldSparkRight", "Lamp_State_0"];

	private AnimationPlayer _player;
	private Node3D[] _moving = [];
	private Node3D[] _shown = [];
	private Transform3D[] _rest = [];
	private Transform3D[] _blendFrom = [];
	private Transform3D[] _shownRest = [];
	private readonly double[] _duration = new double[5];
	/// <summary>
	/// Rotation captured at a switch and premultiplied onto each fan after every step, keeping the
	/// fan's angle continuous across clips.
	/// </summary>
	private Basis[] _fanOffsets = [];
	private bool[] _isFan = [];
	private bool _initialized, _finished = true, _requestedProducing, _paused;
	/// <summary>
	/// Until the first ApplyRollouts call, _lastSequence is not a baseline, so that call only
	/// records the counter.
	/// </summary>
	private bool _hasSequence, _pendingRollout;
	private ulong _lastSequence;
	private PlaybackState _state;
	private double _position;
	/// <summary>
	/// A value equal to BlendSeconds means no blend is running.
	/// </summary>
	private double _blendElapsed = BlendSeconds;

	public bool IsAvailable => _initialized;
	public bool IsFinished => _finished;
	public bool IsProducing => _initialized && IsInsideTree() && _finished && _requestedProducing;
	public bool IsPlaying => _initialized && _finished && _state != PlaybackState.Idle && !_paused &&
		IsInsideTree() && !IsQueuedForDeletion() && !GetTree().Paused && CanProcess() && _player.IsPlaying();
	public PlaybackState State => _state;
	public double PositionSeconds => _position;
	public double DurationSeconds => _duration[(int)_state];
	public ulong LastRolloutSequence => _lastSequence;
	public bool HasPendingRollout => _pendingRollout;
	/// <summary>
	/// The player is touched only while initialized, in the tree and not Idle; otherwise only the
	/// flag changes and SwitchTo or _EnterTree applies it later.
	/// </summary>
	public bool Paused { get => _paused; set { if (_paused == value) return; _paused = value; if (_initialized && IsInsideTree() && _state != PlaybackState.Idle) { if (value) _player.Pause(); else _player.Play(); } } }

	/// <summary>
	/// Returns null unless some player holds every clip with a finite positive length, only
	/// Production loops linearly, and every named node exists; nothing is attached in that case.
	/// </summary>
	internal static VehicleWorkshopAnimation Attach(Node3D model)
	{
		AnimationPlayer player = null;
		foreach (var node in model.FindChildren("*", nameof(AnimationPlayer), true, false))
		{
			if (node is not AnimationPlayer candidate) continue;
			bool matches = true;
			foreach (var clip in Clips)
			{
				if (!candidate.HasAnimation(clip)) { matches = false; break; }
			}
			if (!matches) continue;
			player = candidate;
			break;
		}
		if (player == null) return null;
		foreach (var clip in Clips)
		{
			var animation = player.GetAnimation(clip);
			if (!double.IsFinite(animation.Length) || animation.Length <= 0 || animation.LoopMode != (clip == "Production" ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None))
				return null;
		}

		var moving = new Node3D[MovingNames.Length];
		var rest = new Transform3D[moving.Length];
		for (int index = 0; index < moving.Length; index++)
		{
			var node = model.FindChild(MovingNames[index], true, false) as Node3D;
			if (node == null) return null;
			moving[index] = node;
			rest[index] = node.Transform;
		}
		var shown = new Node3D[Shown.Length];
		var shownRest = new Transform3D[shown.Length];
		for (int index = 0; index < shown.Length; index++)
		{
			var node = model.FindChild(Shown[index], true, false) as Node3D;
			if (node == null) return null;
			shown[index] = node;
			shownRest[index] = node.Transform;
		}

		var animator = new VehicleWorkshopAnimation
		{
			Name = nameof(VehicleWorkshopAnimation),
			_player = player,
			_moving = moving,
			_rest = rest,
			_blendFrom = new Transform3D[moving.Length],
			_fanOffsets = new Basis[moving.Length],
			_isFan = new bool[moving.Length],
			_shown = shown,
			_shownRest = shownRest
		};
		// Fans are found by name prefix; their offsets start as identity so Step leaves them
		// unchanged until a switch.
		for (int index = 0; index < moving.Length; index++) { animator._isFan[index] = MovingNames[index].StartsWith("Anim_Fan", StringComparison.Ordinal); animator._fanOffsets[index] = Basis.Identity; }
		foreach (PlaybackState state in Enum.GetValues<PlaybackState>()) animator._duration[(int)state] = player.GetAnimation(state.ToString()).Length;
		player.Autoplay = "";
		// Manual callback mode means the player moves only through Step, so Advance controls all
		// timing.
		player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
		player.PlaybackAutoCapture = false;
		player.Stop();
		model.AddChild(animator);
		return animator;
	}

	/// <summary>
	/// Parks with fans at rest before the first Reconcile so playback starts from the stored rest
	/// pose.
	/// </summary>
	public override void _Ready()
	{
		_initialized = true;
		Park(false);
		Reconcile();
	}
	/// <summary>
	/// Re-entering the tree resumes a clip that _ExitTree paused, unless the user paused it.
	/// </summary>
	public override void _EnterTree()
	{
		if (!_initialized) return;
		if (!_paused && _state != PlaybackState.Idle) _player.Play();
		Reconcile();
	}
	/// <summary>
	/// Repeated identical snapshots are ignored once in the tree; going from finished to unfinished
	/// parks everything, fans included, and drops any queued rollout.
	/// </summary>
	public void ApplySnapshot(bool finished, bool producing)
	{
		if (_initialized && IsInsideTree() && _finished == finished && _requestedProducing == producing) return;
		if (_finished && !finished) Park(false);
		_finished = finished;
		_requestedProducing = producing;
		if (!finished) _pendingRollout = false;
		Reconcile();
	}

	public void ApplyRollouts(ulong rollouts)
	{
		if (_hasSequence && rollouts == _lastSequence) return;
		// Example: last counter 3, new 4 while finished queues one rollout; a later 2 cancels any
		// queued rollout and becomes the new baseline.
		if (_hasSequence && rollouts > _lastSequence && _finished) _pendingRollout = true;
		else if (_hasSequence && rollouts < _lastSequence) _pendingRollout = false;
		_hasSequence = true; _lastSequence = rollouts;
		Reconcile();
	}
	public void SetFinished(bool finished) => ApplySnapshot(finished, _requestedProducing);

	private void Reconcile()
	{
		if (!_initialized || !IsInsideTree() || IsQueuedForDeletion()) return;
		if (!_finished)
		{
			Park(false);
			return;
		}
		// A queued rollout takes priority over production requests and is consumed here.
		if (_pendingRollout && _state != PlaybackState.Rollout)
		{
			_pendingRollout = false;
			// Rollout start is capped at 2 s. Example: Rollout 5 s gives 2; from StartProduction
			// at 1 s of 4 s, progress is 2 × 0.25 = 0.5.
			double duration = Math.Min(2, _duration[(int)PlaybackState.Rollout]), progress;
			switch (_state)
			{
				case PlaybackState.Production: progress = duration; break;
				case PlaybackState.StartProduction: progress = duration * (_position / DurationSeconds); break;
				case PlaybackState.StopProduction: progress = duration * (1 - _position / DurationSeconds); break;
				default: progress = 0; break;
			}
			SwitchTo(PlaybackState.Rollout, progress);
			return;
		}
		if (_state != PlaybackState.Rollout && _requestedProducing && (_state == PlaybackState.Idle || _state == PlaybackState.StopProduction))
		{
			// Reverses a stop by mirroring its position. Example: StartProduction 2 s,
			// StopProduction 3 s at 1.5 s gives 2 × 0.5 = 1 s into StartProduction; at 0 s it
			// gives exactly 2, so Production starts at 0.
			double progress = _state == PlaybackState.StopProduction ? _duration[(int)PlaybackState.StartProduction] * (1 - _position / DurationSeconds) : 0;
			SwitchTo(progress < _duration[(int)PlaybackState.StartProduction] ? PlaybackState.StartProduction : PlaybackState.Production,
				progress < _duration[(int)PlaybackState.StartProduction] ? progress : 0);
		}
		else if (_state != PlaybackState.Rollout && !_requestedProducing && _state is PlaybackState.StartProduction or PlaybackState.Production)
		{
			double progress = _state == PlaybackState.StartProduction ? _duration[(int)PlaybackState.StopProduction] * (1 - _position / DurationSeconds) : 0;
			// Only a StartProduction at position 0 reaches the full stop length, so there is
			// nothing to play back and parking keeps fans where they are.
			if (progress >= _duration[(int)PlaybackState.StopProduction]) Park(true);
			else SwitchTo(PlaybackState.StopProduction, progress);
		}
	}

	/// <summary>
	/// Captures the current pose, seeks the new clip, then puts the captured pose back so Step
	/// blends from it; a blend starts only if a non-fan node would jump.
	/// </summary>
	private void SwitchTo(PlaybackState state, double position)
	{
		for (int index = 0; index < _moving.Length; index++) _blendFrom[index] = _moving[index].Transform;
		_state = state;
		_position = Math.Clamp(position, 0, DurationSeconds);
		_player.Play(state.ToString(), 0);
		_player.Seek(_position, true, true);
		_blendElapsed = BlendSeconds;
		for (int index = 0; index < _moving.Length; index++)
		{
			// Offset × new basis equals old basis, so the fan keeps its angle after the seek.
			if (_isFan[index]) _fanOffsets[index] = (_blendFrom[index].Basis * _moving[index].Basis.Inverse()).Orthonormalized();
			else if (!_moving[index].Transform.IsEqualApprox(_blendFrom[index])) _blendElapsed = 0;
		}
		for (int index = 0; index < _moving.Length; index++) _moving[index].Transform = _blendFrom[index];
		// Idle and paused states hold the seeked pose without running.
		if (_paused || state == PlaybackState.Idle) _player.Pause();
	}

	public override void _Process(double delta) => Advance(delta);

	/// <summary>
	/// Up to eight clip ends can be chained within one delta, so a long frame can finish
	/// StartProduction and continue into Production.
	/// </summary>
	public void Advance(double delta)
	{
		if (!IsPlaying || !double.IsFinite(delta) || delta <= 0) return;
		for (int iterations = 0; iterations < 8 && delta > 0 && _state != PlaybackState.Idle; iterations++)
		{
			if (_state == PlaybackState.Production)
			{
				// The looping clip advances by delta modulo its length, while the blend still
				// counts the full delta.
				Step(delta % DurationSeconds, delta);
				_position = _player.CurrentAnimationPosition % DurationSeconds;
				return;
			}
			double remaining = Math.Max(0, DurationSeconds - _position);
			// The 1e-10 tolerance treats rounding leftovers as reaching the end, so a clip isn't
			// left a hair short of completion.
			bool finishedClip = delta >= remaining || remaining - delta <= 1e-10;
			double step = finishedClip ? remaining : delta;
			Step(step, step);
			_position += step;
			if (!finishedClip) return;
			delta = Math.Max(0, delta - remaining);
			if (_state == PlaybackState.StartProduction) SwitchTo(PlaybackState.Production, 0);
			else { Park(true); Reconcile(); }
		}
	}

	private void Step(double step, double elapsed)
	{
		_player.Advance(step);
		_blendElapsed = Math.Min(BlendSeconds, _blendElapsed + elapsed);
		if (_blendElapsed < BlendSeconds)
		{
			float amount = (float)(_blendElapsed / BlendSeconds);
			// Smoothstep easing: 0.5 stays 0.5, 0.25 becomes about 0.156.
			amount = amount * amount * (3f - 2f * amount);
			for (int index = 0; index < _moving.Length; index++)
				if (!_isFan[index]) _moving[index].Transform = _blendFrom[index].InterpolateWith(_moving[index].Transform, amount);
		}
		for (int index = 0; index < _moving.Length; index++)
			if (_isFan[index]) _moving[index].Basis = _fanOffsets[index] * _moving[index].Basis;
	}

	private void Park(bool preserveFans = true)
	{
		for (int index = 0; index < _moving.Length; index++) _blendFrom[index] = _moving[index].Transform;
		if (GodotObject.IsInstanceValid(_player)) _player.Stop();
		// With preserveFans, fans keep their current angle instead of snapping back to rest.
		for (int index = 0; index < _moving.Length; index++) { _moving[index].Transform = preserveFans && _isFan[index] ? _blendFrom[index] : _rest[index]; _fanOffsets[index] = Basis.Identity; }
		for (int index = 0; index < _shown.Length; index++) if (GodotObject.IsInstanceValid(_shown[index])) _shown[index].Transform = _shownRest[index];
		_state = PlaybackState.Idle; _position = 0; _blendElapsed = BlendSeconds;
	}

	public void Pause() => Paused = true;
	public void Resume() => Paused = false;
	/// <summary>
	/// Clears requests and the rollout baseline, so the next counter value is only recorded.
	/// </summary>
	public void Reset() { _requestedProducing = false; _hasSequence = _pendingRollout = false; _lastSequence = 0; Park(false); }
	/// <summary>
	/// Pausing keeps the clip position for _EnterTree to resume.
	/// </summary>
	public override void _ExitTree() => _player.Pause();
}
