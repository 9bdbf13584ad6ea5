using System.Collections.Generic;
using Godot;

namespace ManKind.Client;

/// <summary>
/// One bounded voice pool for every control in the interface - buttons, tabs and popup menus
/// alike. Each play takes a free voice or, when none is free, <b>steals the oldest</b> one: the
/// pool can then never overload, whatever is clicked, and the voice given up is the one least
/// worth keeping.
/// </summary>
public partial class InterfaceAudio : Node
{
	/// <summary>Cues that can sound at once.</summary>
	public const int MaxVoices = 4;

	// Each cue and the file it plays, under res://Assets/Audio/Interface/.
	private static readonly (UiSound Sound, string File)[] Assets =
	{
		(UiSound.ButtonPress, "ButtonPress.mp3"),
		(UiSound.Selection, "UnitBuildingSelected.mp3"),
		(UiSound.MenuOpen, "MenuOpen.mp3"),
		(UiSound.MenuClose, "MenuClose.mp3"),
		(UiSound.TransactionAccepted, "TransactionAccepted.mp3"),
		(UiSound.Notification, "RoutineNotification.mp3"),
	};

	private readonly Dictionary<UiSound, AudioStreamMP3> _streams = new();

	// Cues are collapsed per frame: a cue queued in the same frame is replaced by a
	// higher-priority one, and the pending slot is flushed once on a deferred call.
	private SceneTree _tree;
	private UiSound? _pending;
	private bool _flushQueued;

	/// <summary>When each <see cref="UiSound"/> last sounded, so every cue keeps a minimum gap
	/// before it plays again.</summary>
	private readonly Dictionary<UiSound, ulong> _lastPlayed = new();

	// Signal subscriptions per tracked control, keyed by instance id, so they can be undone.
	private readonly Dictionary<ulong, Binding> _bindings = new();

	private readonly AudioStreamPlayer[] _players = new AudioStreamPlayer[MaxVoices];

	// Voice age: a monotonically rising stamp, so the pool always knows which voice started
	// last and can steal the one that started first.
	private readonly long[] _voiceOrder = new long[MaxVoices];
	private long _serial;

	// Interface cues play a little below full level.
	private const float CueVolumeDb = -6f;

	/// <summary>The pooled voices, for tests. Stable for the node's life.</summary>
	public System.Collections.Generic.IReadOnlyList<AudioStreamPlayer> Players => _players;

	/// <summary>Raised for every cue that gets voiced - the test observer.</summary>
	public event System.Action<UiSound> CuePlayed;

	/// <summary>The one interface audio node for the whole client.</summary>
	public static InterfaceAudio Ensure(SceneTree tree)
	{
		// Lookup is by node name under the root, so repeated calls share one pool.
		if (tree.Root.GetNodeOrNull("InterfaceAudio") is InterfaceAudio existing)
			return existing;

		// One node for the whole interface: its child list is the pool, so there is nothing
		// to allocate per event.
		var node = new InterfaceAudio { Name = "InterfaceAudio", ProcessMode = ProcessModeEnum.Always };
		tree.Root.AddChild(node);
		return node;
	}

	/// <summary>Play a cue through the shared interface audio node; a no-op when there is none.</summary>
	public static void Play(Node context, UiSound sound)
	{
		// A freed context, or one outside the tree, has no tree to search.
		if (!GodotObject.IsInstanceValid(context) || !context.IsInsideTree())
			return;

		context.GetTree().Root.GetNodeOrNull<InterfaceAudio>("InterfaceAudio")?.Queue(sound);
	}

	/// <inheritdoc />
	public override void _Ready()
	{
		// Make sure the named audio buses exist before any voice is routed to them.
		GameSettings.EnsureBuses();

		foreach (var (sound, file) in Assets)
		{
			var path = "res://Assets/Audio/Interface/" + file;
			// A missing file silences one cue rather than the whole interface.
			if (ResourceLoader.Exists(path) && GD.Load<AudioStreamMP3>(path) is { } stream)
				_streams[sound] = stream;
			else
				GD.PushWarning("Interface audio: missing " + path);
		}

		for (var index = 0; index < MaxVoices; index++)
		{
			_players[index] = new AudioStreamPlayer
			{
				Name = "Voice" + index,
				// Routed through the interface bus.
				Bus = "Interface",
				VolumeDb = CueVolumeDb,
			};
			AddChild(_players[index]);
		}

		// The tree is kept so that _ExitTree unsubscribes from the same tree it subscribed to.
		_tree = GetTree();
		_tree.NodeAdded += Added;
		_tree.NodeRemoved += Removed;

		// Controls may already exist when this node becomes ready; NodeAdded only reports later
		// additions, so walk the existing tree once from the root down.
		AttachExisting(_tree.Root);
	}

	private void AttachExisting(Node node)
	{
		Added(node);
		// Internal children are included, so controls that containers create for themselves get
		// cues too.
		foreach (Node child in node.GetChildren(true))
			AttachExisting(child);
	}

	private static bool Usable(Control control)
		=> GodotObject.IsInstanceValid(control) && control.IsInsideTree() && control.IsVisibleInTree();

	private void Added(Node node)
	{
		var id = node.GetInstanceId();
		// AttachExisting and NodeAdded can both report the same node, so each control is bound at
		// most once.
		if (_bindings.ContainsKey(id))
			return;

		// A button is armed when it goes down while usable and enabled; the arming is cleared
		// after the release has been handled. A press voices if it was armed or is usable now.
		if (node is BaseButton button)
		{
			var armed = false;
			System.Action down = () => armed = Usable(button) && !button.Disabled;
			// Clearing is deferred so that a Pressed signal handled in the same frame still sees
			// the arming, whichever order the button raises its signals in.
			System.Action up = () => Callable.From<bool>(() => armed = false).CallDeferred();
			System.Action pressed = () =>
			{
				// A press with no prior ButtonDown, such as one from a shortcut, still voices if
				// the button is usable and enabled at that moment.
				var released = armed || (Usable(button) && !button.Disabled);
				armed = false;
				if (released)
					Queue(UiSound.ButtonPress);
			};
			button.ButtonDown += down;
			button.ButtonUp += up;
			button.Pressed += pressed;
			_bindings.Add(id, new Binding(button, () =>
			{
				button.ButtonDown -= down;
				button.ButtonUp -= up;
				button.Pressed -= pressed;
			}));
			return;
		}

		// A tab click voices only for a visible tab bar and an existing, enabled tab.
		if (node is TabBar tabs)
		{
			TabBar.TabClickedEventHandler clicked = tab =>
			{
				// The tab index arrives as a long, so it is range-checked before the cast to int.
				if (Usable(tabs) && tab >= 0 && tab < tabs.TabCount && !tabs.IsTabDisabled((int)tab))
					Queue(UiSound.ButtonPress);
			};
			tabs.TabClicked += clicked;
			_bindings.Add(id, new Binding(tabs, () => tabs.TabClicked -= clicked));
			return;
		}

		// A popup menu voices only for an existing, enabled item.
		if (node is PopupMenu popup)
		{
			PopupMenu.IdPressedEventHandler pressed = item =>
			{
				// An id that matches no item gives a negative index, which is rejected below.
				var index = popup.GetItemIndex((int)item);
				if (popup.IsInsideTree() && index >= 0 && !popup.IsItemDisabled(index))
					Queue(UiSound.ButtonPress);
			};
			popup.IdPressed += pressed;
			_bindings.Add(id, new Binding(popup, () => popup.IdPressed -= pressed));
		}
	}

	private void Removed(Node node)
	{
		if (!_bindings.Remove(node.GetInstanceId(), out var binding))
			return;

		// The control may already be freed by the time removal is reported, and a freed object
		// cannot be disconnected.
		if (GodotObject.IsInstanceValid(binding.Owner))
			binding.Disconnect();
	}

	/// <summary>Same-frame enqueues collapse to the higher-priority cue, then flush once on a
	/// deferred call. Among cues of equal priority the first one queued wins.</summary>
	private void Queue(UiSound sound)
	{
		// A cue whose file failed to load is dropped here, so it can never displace a pending cue
		// that can actually play.
		if (!_streams.ContainsKey(sound))
			return;

		// `>=` means a same-priority cue replaces the one already queued only when it ranks at least as high.
		if (_pending == null || Priority(sound) >= Priority(_pending.Value))
			_pending = sound;

		if (_flushQueued)
			return;

		_flushQueued = true;
		Callable.From(Flush).CallDeferred();
	}

	private static int Priority(UiSound sound) => sound switch
	{
		UiSound.TransactionAccepted => 50,
		UiSound.Selection => 40,
		UiSound.MenuOpen or UiSound.MenuClose => 30,
		UiSound.Notification => 20,
		_ => 10, // ButtonPress
	};

	private static ulong CooldownMs(UiSound sound) => sound switch
	{
		UiSound.ButtonPress => 60UL,
		UiSound.Selection or UiSound.MenuOpen or UiSound.MenuClose => 80UL,
		UiSound.TransactionAccepted => 120UL,
		// Notifications sound at most once a second.
		_ => 1000UL,
	};

	private void Flush()
	{
		// The flag is reset before any early return, so the next Queue always schedules a fresh
		// flush.
		_flushQueued = false;
		var sound = _pending;
		_pending = null;
		// The flush runs deferred, and the node may have left the tree in between.
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || sound == null)
			return;

		var now = Time.GetTicksMsec();
		// For example, if ButtonPress last sounded at 1000 ms and now is 1050 ms, the gap of 50 is
		// under 60, so the cue is skipped. Engine ticks only rise, so the unsigned subtraction
		// does not wrap.
		if (_lastPlayed.TryGetValue(sound.Value, out var last) && now - last < CooldownMs(sound.Value))
			return;

		// A free voice first; otherwise the oldest voice = lowest stamp = play order.
		var oldest = 0;
		// For example, if all four voices are playing with stamps 5, 6, 7 and 8, voice 0 is stolen
		// and restamped 9. The first idle voice ends the search at once.
		for (var next = 0; next < MaxVoices; next++)
		{
			if (!_players[next].Playing) { oldest = next; break; }
			if (_voiceOrder[next] < _voiceOrder[oldest])
				oldest = next;
		}

		var player = _players[oldest];
		// Stopping first cuts off the stolen cue before its stream is swapped.
		player.Stop();
		player.Stream = _streams[sound.Value];
		player.Play();
		// The stamp is taken from a counter, not the clock, so two cues started in the same
		// millisecond still have a strict order.
		_voiceOrder[oldest] = ++_serial;
		_lastPlayed[sound.Value] = now;
		CuePlayed?.Invoke(sound.Value);
	}

	/// <inheritdoc />
	public override void _ExitTree()
	{
		if (_tree != null)
		{
			_tree.NodeAdded -= Added;
			_tree.NodeRemoved -= Removed;
		}

		foreach (var binding in _bindings.Values)
		{
			if (GodotObject.IsInstanceValid(binding.Owner))
				binding.Disconnect();
		}
		_bindings.Clear();
		// A pending cue is dropped on exit, and Flush also returns early once the node is outside
		// the tree.
		_pending = null;
	}

	private sealed record Binding(Node Owner, System.Action Disconnect);
}
