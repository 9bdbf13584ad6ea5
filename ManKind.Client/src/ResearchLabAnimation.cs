using System;
using Godot;

namespace ManKind.Client;

/// <summary>
/// Binds the validated, presentation-only Research Lab clips. Finished
/// Research visibly runs; other finished states idle.
/// </summary>
public partial class ResearchLabAnimation : Node
{
	public const string ResetClip = "RESET";
	public const string IdleClip = "Idle";
	public const string ResearchClip = "Research";
	/// <summary>
	/// Each name must resolve to a Node3D under the model or Attach gives up; these nodes are shown
	/// only while the Research clip runs.
	/// </summary>
	public static readonly string[] Effects =
	[
		"ResearchGlow",
		"ResearchScan",
		"ResearchSparkA",
		"ResearchSparkB",
	];

	AnimationPlayer? _player;
	Node3D? _dish;
	Node3D[] _effects = Array.Empty<Node3D>();
	Transform3D _rest;
	/// <summary>
	/// _finished starts true, so before any snapshot the lab counts as finished and only the
	/// researching request decides whether the clip runs.
	/// </summary>
	bool _initialized, _running, _finished = true, _requestedResearching, _paused;
	double _position, _duration;

	public bool IsAvailable => _initialized;
	public bool IsFinished => _finished;
	public bool IsRunning => _running;
	public bool IsResearching => _running;
	/// <summary>
	/// Unlike IsRunning, this also requires the node, tree and player to be live and unpaused, so
	/// Advance does nothing while any of these fails.
	/// </summary>
	public bool IsPlaying => _initialized && _running && _finished && !_paused
		&& IsInsideTree() && !IsQueuedForDeletion() && !GetTree().Paused
		&& CanProcess() && _player!.IsPlaying();
	public double PositionSeconds => _position;
	public double DurationSeconds => _duration;
	public bool Paused
	{
		get => _paused;
		set
		{
			if (_paused == value) return;
			_paused = value;
			// When not running, only the flag is stored; Reconcile applies it by pausing right
			// after the next start.
			if (!_initialized || !_running || !IsInsideTree()) return;
			if (value) _player!.Pause();
			else _player!.Play(fromEnd: false);
		}
	}

	internal static ResearchLabAnimation? Attach(Node3D model)
	{
		AnimationPlayer? player = null;
		foreach (Node n in model.FindChildren("*", nameof(AnimationPlayer), true, false))
		{
			if (n is AnimationPlayer p && p.HasAnimation(ResetClip) &&
				p.HasAnimation(IdleClip) && p.HasAnimation(ResearchClip))
			{ player = p; break; }
		}
		if (player is null || model.FindChild("Dish", true, false) is not Node3D dish)
			return null;

		Animation? clip = player.GetAnimation(ResearchClip);
		double duration = clip!.Length;
		// Only a linearly looping clip is accepted, because Advance and position tracking wrap
		// time modulo the clip length.
		if (!double.IsFinite(duration) || duration <= 0 ||
			clip.LoopMode != Animation.LoopModeEnum.Linear)
			return null;
		var effects = new Node3D[Effects.Length];
		for (int i = 0; i < Effects.Length; i++)
		{
			if (model.FindChild(Effects[i], true, false) is not Node3D effect)
				return null;
			effects[i] = effect;
		}
		var node = new ResearchLabAnimation
		{
			Name = nameof(ResearchLabAnimation),
			_player = player, _dish = dish, _rest = dish.Transform,
			_effects = effects, _duration = duration,
		};
		player.Autoplay = "";
		// Manual callback mode stops the player from advancing on its own, so only Advance moves
		// the clip.
		player.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
		player.PlaybackAutoCapture = false;
		player.Stop(keepState: false);
		node.SetEffects(false);
		// Adding the child triggers _EnterTree and _Ready once the model is in the tree; until
		// then the node stays uninitialized.
		model.AddChild(node, false, InternalMode.Disabled);
		return node;
	}

	public override void _Ready()
	{
		_player!.Stop(keepState: false);
		_dish!.Transform = _rest;
		_initialized = true;
		Reconcile();
	}
	public override void _EnterTree()
	{ if (_initialized) Reconcile(); }

	public void ApplySnapshot(bool finished, bool researching)
	{
		// Repeated snapshots are skipped only once ready and in the tree; otherwise Reconcile
		// still runs to re-check state.
		if (_initialized && IsInsideTree() && _finished == finished &&
			_requestedResearching == researching) return;
		if (_finished && !finished) StopResearch();
		_finished = finished;
		_requestedResearching = researching;
		Reconcile();
	}

	public void SetFinished(bool finished) => ApplySnapshot(finished, _requestedResearching);

	void Reconcile()
	{
		if (!_initialized || !IsInsideTree() || IsQueuedForDeletion())
		{ SetEffects(false); return; }
		if (!_finished || !_requestedResearching) { StopResearch(); return; }
		if (_running) return;
		_player!.Play(ResearchClip, 0);
		// Resumes from the stored position, so research stopped at 1.5 seconds restarts at 1.5
		// seconds rather than at zero.
		_player.Seek(_position, update: true, updateOnly: true);
		if (_paused) _player.Pause();
		_running = true;
		SetEffects(true);
	}

	public override void _Process(double delta) => Advance(delta);
	/// <summary>
	/// Deterministically advance the manual mixer.
	/// </summary>
	public void Advance(double delta)
	{
		if (!IsPlaying || !double.IsFinite(delta) || delta <= 0) return;
		// Advancing by the remainder gives the same pose as the full delta on a looping clip: with
		// duration 2 and delta 5, the player advances 1.
		_player!.Advance(delta % _duration);
		_position = _player.CurrentAnimationPosition % _duration;
	}
	void StopResearch()
	{
		if (_initialized && IsInsideTree())
		{
			if (_running) _position = _player!.CurrentAnimationPosition % _duration;
			// The dish transform is saved and restored around the idle seek, so stopping freezes
			// the dish where it was instead of snapping to the idle pose.
			var restored = _dish!.Transform;
			_player!.Play(IdleClip, 0);
			_player.Seek(0, update: true, updateOnly: true);
			_player.Pause(); _dish.Transform = restored;
		}
		else if (GodotObject.IsInstanceValid(_player)) _player!.Pause();
		_running = false; SetEffects(false);
	}
	void SetEffects(bool enabled)
	{ foreach (Node3D e in _effects) if (GodotObject.IsInstanceValid(e)) e.Visible = enabled; }
	public void Pause() => Paused = true;
	public void Resume() => Paused = false;
	public void Reset()
	{
		_requestedResearching = false;
		StopResearch();
		// Unlike a plain stop, Reset clears the saved position and returns the dish to the
		// transform captured in Attach.
		_position = 0;
		if (GodotObject.IsInstanceValid(_player)) _player!.Stop(false);
		if (GodotObject.IsInstanceValid(_dish)) _dish!.Transform = _rest;
	}
	public override void _ExitTree()
	{
		// The wrapped position is saved before leaving the tree, so re-entering resumes through
		// Reconcile from the same point.
		if (_running) _position = _player!.CurrentAnimationPosition % _duration;
		_player!.Pause(); _running = false;
	}
}
