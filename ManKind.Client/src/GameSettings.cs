using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ManKind.Client;

using Godot;

/// <summary>
/// The game's settings — what a player picks in <c>SettingsMenu</c>, kept in an <c>.cfg</c>.
///
/// There is exactly one copy, <see cref="Current"/>, which the whole client reads: the main menu,
/// the sim host behind the menu, and the folded client the host starts when somebody joins — which
/// is why this is a static and not something handed around. Everything that applies a setting — the
/// display, the anti-aliasing, the volumes — reads *Current*; the menu does no more than change it
/// and ask the game to apply it.
///
/// Two things about the file are worth saying. A field the file does not carry keeps its default,
/// so a file from an older build still loads. And a file that cannot be read, or a value that makes
/// no sense, is *not* applied: the defaults are, and the problem is said aloud (<see cref="Load"/>).
/// </summary>
public sealed record GameSettings
{
    /// <summary>
    /// Where the settings live: in the user's area, which Godot keeps between sessions on every
    /// platform. (<c>--settings-path</c> overrides it.)
    /// </summary>
    public const string DefaultPath = "user://settings.cfg";

    /// <summary>The window size <see cref="Defaults"/> names: 1600×900.</summary>
    public static readonly Godot.Vector2I DefaultWindowSize = new(1600, 900);

    /// <summary>The window sizes offered, all 16:9.</summary>
    public static readonly Godot.Vector2I[] WindowSizes =
    [
        new(1280, 720), new(1600, 900), new(1920, 1080), new(2560, 1440), new(3840, 2160),
    ];

    /// <summary>The lowest render scale offered: percent, below it a frame stops looking like the world and starts looking like the loading screen.</summary>
    public const int RenderScaleMin = 50;

    /// <summary>The highest render scale offered: native resolution.</summary>
    public const int RenderScaleMax = 100;

    /// <summary>The step the render scale moves in, in percent.</summary>
    public const int RenderScaleStep = 5;

    /// <summary>
    /// What the volume sliders say a bus's volume is when its percentage is 0: silence.
    /// Anything above it reads as <c>linear_to_db(percentage / 100)</c>.
    /// </summary>
    public const float SilentDb = -80f;

    /// <summary>
    /// The frame-rate limits offered, per second: <i>off</i> (0), the common monitor rates and a
    /// little above the best of them. A number that is none of these (a hand-edited file) is not
    /// used: the fallback is, and the problem is said.
    /// </summary>
    public static readonly int[] FrameLimits = [0, 30, 60, 120, 144, 165, 240];

    // ----- the values -----

    /// <summary>Fullscreen, or an ordinary window (<c>video/display_mode</c>).</summary>
    public DisplayMode DisplayMode { get; init; }

    /// <summary>
    /// The window's size in <i>windowed</i> mode (<c>video/window_size</c>, "1600x900",
    /// <see cref="SizeName"/>). Borderless ignores it — that window is the screen's own size; exclusive
    /// fullscreen has the size the screen is switched to. Offered so that it always fits the screen
    /// it would open on (<see cref="SizesFitting(Rect2I, Vector2I)"/>), whose own origin need not be 0, 0.
    /// </summary>
    public Godot.Vector2I WindowSize { get; init; } = DefaultWindowSize;

    /// <summary>How frames meet the monitor's beats (<c>video/vsync</c>).</summary>
    public VSyncChoice VSync { get; init; }

    /// <summary>Frames per second, 0 for no limit (<c>video/max_fps</c>, one of <see cref="FrameLimits"/>).</summary>
    public int MaxFps { get; init; }

    /// <summary>The 3D scale, percent of native (<c>video/render_scale</c>, clamped to
    /// <see cref="RenderScaleMin"/>–<see cref="RenderScaleMax"/>, in <see cref="RenderScaleStep"/>s).</summary>
    public int RenderScale { get; init; } = RenderScaleMax;

    /// <summary>Multisampling, or of which kind, the 3D scene is drawn with (<c>video/anti_aliasing</c>).</summary>
    public AntiAliasing AntiAliasing { get; init; } = AntiAliasing.Msaa4;

    // ----- the volumes, 0–100 percent (audio bus) -----

    /// <summary>The Master bus's volume in percent (<c>audio/master</c>).</summary>
    public int Master { get; init; } = RenderScaleMax;

    /// <summary>The Music bus's volume in percent (<c>audio/music</c>).</summary>
    public int Music { get; init; } = RenderScaleMax;

    /// <summary>The Effects bus's volume in percent (<c>audio/effects</c>).</summary>
    public int Effects { get; init; } = RenderScaleMax;

    /// <summary>The Interface bus's volume in percent (<c>audio/interface</c>).</summary>
    public int Interface { get; init; } = RenderScaleMax;

    // ----- the mutes (audio bus) -----

    /// <summary>Mute everything, the Master bus included (<c>audio/mute_all</c>).</summary>
    public bool MuteAll { get; init; }

    /// <summary>Mute while another window has the focus (<c>audio/mute_in_background</c>).</summary>
    public bool MuteInBackground { get; init; }

    /// <summary>The settings a fresh profile starts from.</summary>
    public static GameSettings Defaults => new();

    /// <summary>A window size's <see cref="WindowSize"/> name, "1600x900".</summary>
    public static string SizeName(Godot.Vector2I size) => $"{size.X}x{size.Y}";

    // ----- the file -----

    /// <summary>
    /// Reads a file, bringing the result together with what could not be read out of it.
    /// A missing file is not kept as a problem: no file is the normal case of having
    /// never saved anything.
    /// </summary>
    public static GameSettings Load(string path, List<string>? problems = null)
    {
        var defaults = Defaults;
        // A missing file is the normal first run: the defaults are used and nothing is reported.
        if (!FileAccess.FileExists(path)) return defaults;

        var cfg = new ConfigFile();
        var read = cfg.Load(path);
        if (read != Error.Ok)
        {
            // An unreadable file replaces all values with defaults, not just the bad ones.
            problems?.Add($"{path} could not be read ({read}): the defaults are used");
            return defaults;
        }

        // From here each field falls back on its own. A file with one bad value keeps every other
        // value it holds.
        var r = new Reader(cfg, problems);
        return new GameSettings
        {
            DisplayMode = r.Choice("video", "display_mode", ModeNames, defaults.DisplayMode),
            WindowSize = r.Size("video", "window_size", defaults.WindowSize),
            VSync = r.Choice("video", "vsync", VSyncNames, defaults.VSync),
            MaxFps = r.OneOf("video", "max_fps", FrameLimits, defaults.MaxFps),
            RenderScale = r.Percent("video", "render_scale", RenderScaleMin, RenderScaleMax,
                RenderScaleStep, defaults.RenderScale),
            AntiAliasing = r.Choice("video", "anti_aliasing", AaNames, defaults.AntiAliasing),

            Master = r.Percent("audio", "master", 0, RenderScaleMax, 1, defaults.Master),
            Music = r.Percent("audio", "music", 0, RenderScaleMax, 1, defaults.Music),
            Effects = r.Percent("audio", "effects", 0, RenderScaleMax, 1, defaults.Effects),
            Interface = r.Percent("audio", "interface", 0, RenderScaleMax, 1, defaults.Interface),
            MuteAll = r.Flag("audio", "mute_all", defaults.MuteAll),
            MuteInBackground = r.Flag("audio", "mute_in_background", defaults.MuteInBackground),
        };
    }

    /// <summary>Writes the file, making its directory first unless it lies under <c>user://</c> or <c>res://</c>.</summary>
    public Godot.Error Save(string path)
    {
        var cfg = new ConfigFile();
        // Name uses First, which throws when a value has no entry. Every enum member written needs
        // a row in its table.
        cfg.SetValue("video", "display_mode", Name(ModeNames, DisplayMode));
        cfg.SetValue("video", "window_size", SizeName(WindowSize));
        cfg.SetValue("video", "vsync", Name(VSyncNames, VSync));
        cfg.SetValue("video", "max_fps", MaxFps);
        cfg.SetValue("video", "render_scale", RenderScale);
        cfg.SetValue("video", "anti_aliasing", Name(AaNames, AntiAliasing));

        cfg.SetValue("audio", "master", Master);
        cfg.SetValue("audio", "music", Music);
        cfg.SetValue("audio", "effects", Effects);
        cfg.SetValue("audio", "interface", Interface);
        cfg.SetValue("audio", "mute_all", MuteAll);
        cfg.SetValue("audio", "mute_in_background", MuteInBackground);

        // user:// is made by Godot; anywhere else names a directory that may not exist yet.
        if (!path.StartsWith("user://") && !path.StartsWith("res://"))
        {
            var directory = Path.GetDirectoryName(path);
            // A bare file name has no directory part and is saved in place. A failure to make the
            // directory shows up as cfg.Save's error.
            if (directory is { Length: > 0 }) DirAccess.MakeDirRecursiveAbsolute(directory);
        }

        return cfg.Save(path);
    }

    /// <summary>The name a value is written under and found by.</summary>
    static string Name<T>((T Value, string Name)[] names, T value) where T : struct, Enum
        => names.First(n => EqualityComparer<T>.Default.Equals(n.Value, value)).Name;

    // ----- the process's one copy -----

    /// <summary>
    /// The settings in force. Never null: before <see cref="Start"/> (a test that names no
    /// <c>--settings-path</c>, say) it is <see cref="Defaults"/>.
    /// </summary>
    public static GameSettings Current { get; private set; } = new();

    /// <summary>The bus names the menu's volumes drive besides Master.</summary>
    public static readonly string[] Buses = ["Music", "Effects", "Interface"];

    /// <summary>The file <see cref="Save"/> writes; <c>--settings-path</c> changes it, <c>null</c> keeps settings from being saved at all.</summary>
    public static string? FilePath { get; set; } = DefaultPath;

    /// <summary>Whether some window of the process has the focus, which <see cref="MuteInBackground"/> follows.</summary>
    public static bool WindowFocused { get; set; } = true;

    /// <summary>Reads the file (or not) and applies what it says.</summary>
    /// <param name="useDefaults">Do not read the file at all (<c>--settings</c>): the defaults are used.</param>
    /// <param name="applyVideo">False for a process with no window to apply video to (a server); the volumes are applied either way, and cost it nothing.</param>
    public static void Start(string? path, bool useDefaults, bool applyVideo, Window window)
    {
        FilePath = path;
        var problems = new List<string>();
        // Neither useDefaults nor a null path reads the file, so problems stays empty. A null path
        // also makes SaveCurrent refuse to write.
        Current = useDefaults || path is null ? Defaults : Load(path, problems);
        foreach (var p in problems) GD.PrintErr("Settings: " + p);

        EnsureBuses();
        Current.ApplyAudio();
        // Start passes null as previous, so this is the first application and every video value
        // is set here, whatever the window already has.
        if (applyVideo) Current.ApplyVideo(window, null!);
    }

    /// <summary>Makes <paramref name="next"/> the settings in force and applies what changed.</summary>
    /// <param name="windowPicked">The window's <see cref="WindowSize"/> was just picked in the menu, so the window is resized even when the size is unchanged.</param>
    public static void Change(GameSettings next, Window window, bool windowPicked = false)
    {
        var previous = Current;
        Current = next;
        // previous must be captured before Current is replaced, since ApplyVideo compares against
        // it to decide what to reapply.
        next.ApplyVideo(window, previous, windowPicked);
        next.ApplyAudio();
    }

    /// <summary>Writes <see cref="Current"/> to <see cref="FilePath"/>, said aloud if it could not be.</summary>
    public static Godot.Error SaveCurrent()
    {
        // Without a path nothing is written and Error.Unconfigured is returned, so callers can
        // tell this from a write failure.
        if (FilePath is null)
        {
            GD.PrintErr("Settings: not saved: --settings-path names no file");
            return Error.Unconfigured;
        }

        var error = Current.Save(FilePath);
        if (error != Error.Ok) GD.PrintErr($"Settings: could not write {FilePath} ({error})");
        return error;
    }

    /// <summary>
    /// Adds any of <see cref="Buses"/> the audio layout lacks, each at the end and sending to
    /// <c>Master</c>, so that the buses already there keep their indices.
    /// </summary>
    public static void EnsureBuses()
    {
        foreach (var name in Buses)
        {
            // A bus already in the layout is left untouched, its send included.
            if (AudioServer.GetBusIndex(name) >= 0) continue;

            // AddBus appends, so the new bus is the last index. SetBusName and SetBusSend must
            // target that index, before the next name is added.
            AudioServer.AddBus(); // appended at the end, so the buses already there keep their indices
            var added = AudioServer.BusCount - 1;
            AudioServer.SetBusName(added, name);
            AudioServer.SetBusSend(added, "Master");
        }
    }

    /// <summary>
    /// Sets the buses' volumes and mutes to match these settings; Master is muted as well while
    /// <see cref="MuteInBackground"/> holds and no window has the focus.
    /// </summary>
    public void ApplyAudio()
    {
        EnsureBuses();
        // Only Master carries the mutes: muting it silences every bus that sends to it. The
        // background mute follows WindowFocused, so this needs calling again whenever the focus
        // changes.
        SetBus("Master", Master, MuteAll || (MuteInBackground && !WindowFocused));
        // The other buses are muted only at 0 percent; the mute flags never touch them.
        SetBus("Music", Music, false);
        SetBus("Effects", Effects, false);
        SetBus("Interface", Interface, false);
    }

    /// <summary>A bus's volume from a 0–100 percentage, muted when told so (a 0 percent percentage is always muted: there is nothing to hear).</summary>
    static void SetBus(string name, int percent, bool mute)
    {
        var index = AudioServer.GetBusIndex(name);
        if (index < 0) return; // an unknown bus is no bus to set

        // linear_to_db(0) has no finite value, so 0 percent is pinned to SilentDb. Otherwise 100
        // gives 0 dB and 50 gives about -6 dB. A negative percentage is treated like 0.
        AudioServer.SetBusVolumeDb(index, percent <= 0 ? SilentDb : Mathf.LinearToDb(percent / 100f));
        // At 0 percent the bus is muted as well as silenced, whatever the flags say.
        AudioServer.SetBusMute(index, mute || percent <= 0);
    }

    // ----- the file's vocabulary -----

    /// <summary>Display modes, by the name the <c>.cfg</c> and the menu use for each.</summary>
    static readonly (DisplayMode Value, string Name)[] ModeNames =
    [
        (DisplayMode.Windowed, "windowed"), (DisplayMode.Borderless, "borderless"), (DisplayMode.Exclusive, "exclusive"),
    ];

    /// <summary>
    /// These names are the file's spelling. Renaming one makes older files fall back, with a
    /// problem reported, instead of loading that value.
    /// </summary>
    static readonly (VSyncChoice Value, string Name)[] VSyncNames =
    [
        (VSyncChoice.On, "on"), (VSyncChoice.Adaptive, "adaptive"), (VSyncChoice.Off, "off"),
    ];

    static readonly (AntiAliasing Value, string Name)[] AaNames =
    [
        (AntiAliasing.Off, "off"), (AntiAliasing.Fxaa, "fxaa"),
        (AntiAliasing.Msaa2, "msaa2"), (AntiAliasing.Msaa4, "msaa4"), (AntiAliasing.Msaa8, "msaa8"),
    ];

    /// <summary>
    /// Whether the renderer draws <see cref="AntiAliasing.Fxaa"/>: Godot draws none under the
    /// GL Compatibility renderer, and the menu must not offer what nothing will do.
    /// </summary>
    public static bool FxaaAvailable => RenderingServer.GetCurrentRenderingMethod() != "gl_compatibility";

    // ----- applying, against whatever the screen is now -----

    /// <summary>What the display allows a window to be: the usable rectangle of the window's screen.</summary>
    public static Godot.Rect2I UsableArea(Window window)
        => DisplayServer.ScreenGetUsableRect(window.CurrentScreen);

    /// <summary>The window's typical frame — title bar and borders — used when Godot cannot say what it is.</summary>
    public static readonly (Godot.Vector2I Size, Godot.Vector2I Position) TypicalFrame = (new(16, 39), new(8, 31));

    /// <summary>A window's frame: the extra size its decorations add, and where the client area lies from the frame's own top-left.</summary>
    public static (Godot.Vector2I Size, Godot.Vector2I Position) Frame(Window window)
    {
        // headless: there is no window to frame.
        if (DisplayServer.GetName() == "headless") return default;

        var id = window.GetWindowId();
        // The frame size is the decorated size minus the client size. With TypicalFrame that is 8
        // pixels on each side (16 in all) plus a 31-pixel title bar over an 8-pixel bottom border
        // (39 in all).
        var decorated = DisplayServer.WindowGetSizeWithDecorations(id) - DisplayServer.WindowGetSize(id);
        // This is the client area's offset from the frame's top-left, such as 8, 31. A position of
        // 0 or less in Y means no title bar was reported.
        var framePosition = DisplayServer.WindowGetPosition(id) - DisplayServer.WindowGetPositionWithDecorations(id);

        // When the window is not an ordinary decorated one, or Godot cannot say what the frame is
        // (some platforms do not report it), a known guess is used instead.
        if (window.Mode != Window.ModeEnum.Windowed || window.Borderless
            || decorated.X <= 0 || decorated.Y <= 0 || framePosition.Y <= 0)
        {
            return TypicalFrame;
        }

        return (decorated, framePosition);
    }

    /// <summary>The window sizes that fit the usable rectangle; when it is not measured, all of them.</summary>
    /// <param name="frame">The frame around the window (<see cref="Frame(Window)"/>'s size), which each size must leave room for; headless, no frame.</param>
    public static Godot.Vector2I[] SizesFitting(Godot.Rect2I usable, Godot.Vector2I frame = default) => usable.Size is { X: > 0, Y: > 0 }
        ? WindowSizes.Where(size => Fits(size + frame, usable)).ToArray()
        : WindowSizes;

    /// <summary>The window sizes that fit the window's own screen.</summary>
    public static Godot.Vector2I[] SizesFitting(Window window)
    {
        var (size, _) = Frame(window);
        return SizesFitting(UsableArea(window), size);
    }

    static bool Fits(Godot.Vector2I size, Godot.Rect2I usable)
        => size.X <= usable.Size.X && size.Y <= usable.Size.Y;

    /// <summary>The position that centres a frame of that size in its free space, offset by the frame's own top-left corner.</summary>
    public static Godot.Vector2I CentredPosition(Godot.Rect2I usable, Godot.Vector2I size, (Godot.Vector2I Size, Godot.Vector2I Position) frame)
        => usable.Position + (usable.Size - (size + frame.Size)) / 2 + frame.Position;

    /// <summary>Restores the windowed size and puts the window where the screen has free room, centred with whatever frame is around it.</summary>
    static void Resize(Window window, Godot.Vector2I size)
    {
        var usable = UsableArea(window);
        // A zero-size usable rectangle means the screen could not be measured. The size is then
        // set without a fit check and the position is left alone.
        var measured = usable.Size is { X: > 0, Y: > 0 };
        var frame = Frame(window);

        // a size the screen cannot hold is said aloud, and the window is not changed.
        if (measured && !Fits(size + frame.Size, usable))
        {
            GD.PrintErr($"Settings: a {SizeName(size)} window (with its frame {SizeName(size + frame.Size)}) does not fit this screen "
                + $"({SizeName(usable.Size)} usable); the window is left as it is");
            return;
        }

        window.Size = size;
        if (measured) window.Position = CentredPosition(usable, size, frame);
    }

    /// <summary>Puts the video settings onto the window, changing only what differs from <paramref name="previous"/>.</summary>
    public void ApplyVideo(Window window, GameSettings previous, bool windowPicked = false)
    {
        // whether this is the first application, so that nothing may be left as it is
        var first = previous == null;
        var mode = DisplayMode == DisplayMode.Borderless ? Window.ModeEnum.Fullscreen
            : DisplayMode == DisplayMode.Exclusive ? Window.ModeEnum.ExclusiveFullscreen
            : Window.ModeEnum.Windowed;

        // The mode is only written when it changed, so a mode the player changed by other means is
        // not undone by an unrelated setting.
        if (first || previous.DisplayMode != DisplayMode) window.Mode = mode;

        // a mode carried over from an earlier setting is left be, unless this picked the window
        // size.
        if (windowPicked && window.Mode != mode) window.Mode = mode;

        // In windowed (and only windowed) mode the window is sized by its own setting; the
        // fullscreen modes have the size the screen names.
        if (DisplayMode == DisplayMode.Windowed
            && (first || previous.DisplayMode != DisplayMode || windowPicked || previous.WindowSize != WindowSize))
        {
            // Window.Size only sizes the windowed state, so the window is made windowed before
            // Resize.
            if (window.Mode != Window.ModeEnum.Windowed) window.Mode = Window.ModeEnum.Windowed;
            Resize(window, WindowSize);
        }

        if (first || previous.VSync != VSync)
        {
            DisplayServer.WindowSetVsyncMode(VSync == VSyncChoice.Adaptive ? DisplayServer.VSyncMode.Adaptive
                : VSync == VSyncChoice.Off ? DisplayServer.VSyncMode.Disabled
                : DisplayServer.VSyncMode.Enabled, window.GetWindowId());
        }

        // Engine.MaxFps of 0 means no limit, which matches the 0 in FrameLimits.
        if (first || previous.MaxFps != MaxFps) Engine.MaxFps = MaxFps;

        if (first || previous.RenderScale != RenderScale)
        {
            // RenderScale is a percentage, so 75 becomes a 3D scale of 0.75 and 100 is native.
            window.Scaling3DScale = RenderScale / (float)RenderScaleMax;
        }

        if (first || previous.AntiAliasing != AntiAliasing)
        {
            // MSAA and FXAA are exclusive: Fxaa and Off both turn MSAA off, and every MSAA choice
            // turns FXAA off.
            window.Msaa3D = AntiAliasing switch
            {
                AntiAliasing.Msaa2 => Viewport.Msaa.Msaa2X,
                AntiAliasing.Msaa4 => Viewport.Msaa.Msaa4X,
                AntiAliasing.Msaa8 => Viewport.Msaa.Msaa8X,
                _ => Viewport.Msaa.Disabled,
            };

            window.ScreenSpaceAA = AntiAliasing == AntiAliasing.Fxaa
                ? Viewport.ScreenSpaceAAEnum.Fxaa : Viewport.ScreenSpaceAAEnum.Disabled;
        }
    }

    /// <summary>
    /// Reads the file's values one by one: a value the file does not carry keeps its fallback
    /// quietly, one that makes no sense keeps it too and is added to the problems.
    /// </summary>
    sealed class Reader
    {
        readonly ConfigFile cfg;
        readonly List<string>? problems;

        public Reader(ConfigFile cfg, List<string>? problems)
        {
            this.cfg = cfg;
            this.problems = problems;
        }

        /// <summary>The stored value, or nothing when the file does not carry it.</summary>
        Variant? Raw(string section, string key)
            => cfg.HasSectionKey(section, key) ? cfg.GetValue(section, key) : (Variant?)null;

        /// <summary>Notes that a stored value was not used and returns the one that is.</summary>
        T Fallback<T>(string section, string key, Variant raw, T value, string why)
        {
            // This reads, for example, "[video] max_fps = 75: not one of 0, 30, 60, 120, 144, 165,
            // 240, 0 used".
            problems?.Add($"[{section}] {key} = {raw}: {why}, {value} used");
            return value;
        }

        /// <summary>One of the named values, by its name in any case.</summary>
        public T Choice<T>(string section, string key, (T Value, string Name)[] names, T fallback) where T : struct, Enum
        {
            // A missing key falls back quietly, so older files load. Only a key that is present
            // but wrong is reported.
            if (Raw(section, key) is not { } raw) return fallback;

            // Only a string is matched: a number stored for a choice falls back and is reported.
            if (raw.VariantType == Variant.Type.String)
            {
                // Matching ignores case and surrounding spaces, so " Borderless " reads as
                // borderless.
                var text = raw.AsString().Trim().ToLowerInvariant();
                foreach (var (value, name) in names)
                {
                    if (name == text) return value;
                }
            }

            return Fallback(section, key, raw, fallback, "not one of " + string.Join(", ", names.Select(n => n.Name)));
        }

        /// <summary>One of <see cref="WindowSizes"/>, by its <see cref="SizeName"/>.</summary>
        public Godot.Vector2I Size(string section, string key, Godot.Vector2I fallback)
        {
            if (Raw(section, key) is not { } raw) return fallback;

            if (raw.VariantType == Variant.Type.String)
            {
                // "1920X1080" matches after lowercasing. A size not in WindowSizes, such as
                // 1366x768, falls back even when it is well formed.
                var text = raw.AsString().Trim().ToLowerInvariant();
                foreach (var size in WindowSizes)
                {
                    if (SizeName(size) == text) return size;
                }
            }

            return Fallback(section, key, raw, fallback, "not one of the window sizes");
        }

        /// <summary>A whole number that is one of <paramref name="allowed"/>.</summary>
        public int OneOf(string section, string key, int[] allowed, int fallback)
        {
            if (Raw(section, key) is not { } raw) return fallback;

            // Only a whole number counts, so 60 and 60.0 are accepted and 60.5 or 75 fall back.
            // The rounded value must also be listed in allowed.
            if (Number(raw) is { } number
                && Math.Abs(number - Math.Round(number)) < 1e-9
                && Array.IndexOf(allowed, (int)Math.Round(number)) >= 0)
            {
                return (int)Math.Round(number);
            }

            return Fallback(section, key, raw, fallback, "not one of " + string.Join(", ", allowed));
        }

        /// <summary>A number brought into <paramref name="min"/>–<paramref name="max"/> and onto a step, said aloud if that changed it.</summary>
        public int Percent(string section, string key, int min, int max, int step, int fallback)
        {
            if (Raw(section, key) is not { } raw) return fallback;

            if (Number(raw) is not { } number) return Fallback(section, key, raw, fallback, "not a number");

            // Clamp first, then snap to the nearest step, with halves rounding up. For render
            // scale, 73 becomes 14.6 steps, which rounds to 15 and gives 75. 72.5 gives 14.5,
            // which also rounds to 15 and gives 75. 130 is clamped to 100 and 30 is clamped to 50.
            // Min and max are multiples of the step here, so the snapped value stays inside the
            // range.
            var used = (int)Math.Round(Math.Clamp(number, min, max) / step, MidpointRounding.AwayFromZero) * step;
            // A value that is already in range and on a step, such as 75 or 75.0, passes without a
            // problem. The tolerance keeps a float stored for a whole number from being reported.
            if (Math.Abs(used - number) > 1e-9)
            {
                problems?.Add($"[{section}] {key} = {raw}: {used} used ({min}–{max}, steps of {step})");
            }

            return used;
        }

        /// <summary>True or false, also as 1 or 0 and as yes/no or on/off.</summary>
        public bool Flag(string section, string key, bool fallback)
        {
            if (Raw(section, key) is not { } raw) return fallback;

            switch (raw.VariantType)
            {
                case Variant.Type.Bool:
                    return raw.AsBool();
                // Only 0 and 1 count as an integer flag. Any other integer skips this case and
                // falls back.
                case Variant.Type.Int when raw.AsInt64() is 0 or 1:
                    return raw.AsInt64() == 1;
                case Variant.Type.String:
                    switch (raw.AsString().Trim().ToLowerInvariant())
                    {
                        case "true":
                        case "yes":
                        case "on":
                        case "1":
                            return true;
                        case "false":
                        case "no":
                        case "off":
                        case "0":
                            return false;
                    }
                    // An unrecognised string, such as "maybe", reaches the fallback below.
                    break;
            }

            return Fallback(section, key, raw, fallback, "not true or false");
        }

        /// <summary>A stored number, or a string that reads as one; nothing when it is neither or not finite.</summary>
        static double? Number(Variant raw)
        {
            double value;
            switch (raw.VariantType)
            {
                case Variant.Type.Int:
                    value = raw.AsInt64();
                    break;
                case Variant.Type.Float:
                    value = raw.AsDouble();
                    break;
                case Variant.Type.String
                    when double.TryParse(raw.AsString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                    value = parsed;
                    break;
                default:
                    return null;
            }

            // NaN and infinities count as not a number, so Percent reports them and never clamps
            // them.
            return double.IsFinite(value) ? value : null;
        }
    }
}
