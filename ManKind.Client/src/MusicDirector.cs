/*
 * Keeps background music going by alternating between two players, one per track, and starts with
 * whichever track loaded. Each frame, Advance checks whether the active track has stopped or is
 * within FadeSeconds of its end. If so, BeginNext starts the other player silently. Over the next
 * frames that player rises along a sine curve while the active one falls along a cosine, keeping
 * summed power constant. FinishFade then stops the old player and swaps ActiveTrack. If only one
 * track loaded, it restarts alone without fading.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ManKind.Client;

// Autoloaded soundtrack. Two players keep playing across scene changes and
// crossfade shortly before the active track ends with a cosine/sine curve.
public partial class MusicDirector : Node
{
    public const double FadeSeconds = 4.0;

    /// <summary>
    /// Indices 0 and 1 map to First and Second, and the 1 - ActiveTrack arithmetic assumes exactly
    /// two entries.
    /// </summary>
    static readonly string[] Tracks =
    [
        "res://Assets/Audio/Music/HavenCircuit.mp3",
        "res://Assets/Audio/Music/FrontierVigil.mp3",
    ];

    double _fadingFor;

    public AudioStreamPlayer First { get; private set; } = null!;
    public AudioStreamPlayer Second { get; private set; } = null!;
    public int ActiveTrack { get; private set; }
    public bool IsCrossfading { get; private set; }

    public static MusicDirector Ensure(SceneTree tree)
    {
        // Reusing the node named "Soundtrack" keeps repeated calls from stacking players.
        // ProcessModeEnum.Always keeps the fade advancing while the tree is paused.
        if (tree.Root.GetNodeOrNull<MusicDirector>("Soundtrack") is { } existing)
        {
            return existing;
        }
        var director = new MusicDirector { Name = "Soundtrack", ProcessMode = Node.ProcessModeEnum.Always };
        tree.Root.AddChild(director);
        return director;
    }

    public static bool ShouldPlay(IReadOnlyDictionary<string, string> args, bool headless)
    {
        if (headless)
        {
            return false;
        }
        // Uses ordinal, case-sensitive matching, so any key beginning with "shot", or equal to one
        // of the listed names, suppresses music.
        foreach (string key in args.Keys)
        {
            if (key.StartsWith("shot", StringComparison.Ordinal) ||
                key is "bench" or "record" or "fps" or "space-check" or "traffic-check" or
                    "script-input" or "default-settings")
            {
                return false;
            }
        }
        return true;
    }

    public override void _Ready()
    {
        GameSettings.EnsureBuses();
        First = CreatePlayer(0);
        Second = CreatePlayer(1);
        // If track 0 failed to load, playback starts on track 1. If both are missing, nothing
        // plays and Advance returns early every frame.
        ActiveTrack = First.Stream == null ? 1 : 0;
        AudioStreamPlayer active = Player(ActiveTrack);
        if (active.Stream == null)
        {
            return;
        }
        active.VolumeLinear = 1f;
        active.Play();
    }

    AudioStreamPlayer CreatePlayer(int track)
    {
        var player = new AudioStreamPlayer
        {
            Name = track == 0 ? "HavenCircuit" : "FrontierVigil",
            Bus = "Music",
            VolumeLinear = 0f,
        };
        if (ResourceLoader.Exists(Tracks[track]))
        {
            player.Stream = GD.Load<AudioStreamMP3>(Tracks[track]);
        }
        else
        {
            GD.PushWarning("Music: missing " + Tracks[track]);
        }
        AddChild(player);
        player.Finished += () => Finished(track);
        return player;
    }

    AudioStreamPlayer Player(int track) => track == 0 ? First : Second;

    public override void _Process(double delta) => Advance(delta);

    public void Advance(double delta)
    {
        if (!double.IsFinite(delta) || delta < 0)
        {
            return;
        }
        AudioStreamPlayer active = Player(ActiveTrack);
        if (active.Stream == null)
        {
            return;
        }
        if (!IsCrossfading)
        {
            // Example: a 180 s track plays alone until position 176 s, then BeginNext starts the
            // fade.
            if (active.Playing && active.GetPlaybackPosition() < active.Stream.GetLength() - FadeSeconds)
            {
                return;
            }
            BeginNext();
            return;
        }
        // The clamp stops the angle at π/2. After 2 s the angle is π/4 and both volumes are about
        // 0.707.
        _fadingFor = Math.Min(FadeSeconds, _fadingFor + delta);
        double angle = _fadingFor / FadeSeconds * Math.PI / 2;
        active.VolumeLinear = (float)Math.Cos(angle);
        Player(1 - ActiveTrack).VolumeLinear = (float)Math.Sin(angle);
        if (_fadingFor >= FadeSeconds)
        {
            FinishFade();
        }
    }

    void BeginNext()
    {
        AudioStreamPlayer next = Player(1 - ActiveTrack);
        if (next.Stream == null)
        {
            Player(ActiveTrack).Play();
            return;
        }
        _fadingFor = 0;
        IsCrossfading = true;
        next.VolumeLinear = 0f;
        next.Play();
    }

    void FinishFade()
    {
        AudioStreamPlayer active = Player(ActiveTrack);
        active.Stop();
        active.VolumeLinear = 0f;
        ActiveTrack = 1 - ActiveTrack;
        Player(ActiveTrack).VolumeLinear = 1f;
        IsCrossfading = false;
        _fadingFor = 0;
    }

    void Finished(int track)
    {
        if (track != ActiveTrack)
        {
            return;
        }
        // If the active track ends before a fade began, the fade starts and is then completed at
        // once, jumping to the next track at full volume. If BeginNext only replayed a lone track,
        // IsCrossfading stays false and FinishFade is skipped.
        if (!IsCrossfading)
        {
            BeginNext();
        }
        if (IsCrossfading)
        {
            FinishFade();
        }
    }
}
