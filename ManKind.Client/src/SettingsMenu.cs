/*
 * Builds a settings panel in code, with a Video tab and an Audio tab, where each control turns a
 * pick into a new GameSettings value and passes it to Apply. Apply hands that value to
 * GameSettings.Change at once and arms a countdown in _saveIn. _Process runs the countdown down by
 * frame time, and Save writes the settings when it drops below zero. Sync copies
 * GameSettings.Current back into every control while _syncing is raised, so that this copying
 * never re-enters Apply. The Back button, Escape and leaving the tree all flush a pending save
 * before anything else happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ManKind.Client;

/// The settings window: video, audio. What changes takes effect at once, while it is written down
/// a beat later. Closing it writes down what is left over.
public partial class SettingsMenu : Control
{
    /// The pause between the last change and the writing down.
    public const double SaveDelay = 0.4;

    private TabContainer _tabs;
    private OptionButton _mode, _size, _vsync, _fps, _aa;
    private HSlider _scale;
    private Label _scaleValue;
    private Label _note;
    private Button _muteAll, _muteBackground;

    /// <summary>
    /// Keyed by bus name and filled by AudioPage. Sync and Volume read it, and Volume throws
    /// KeyNotFoundException for a name that was never added.
    /// </summary>
    private readonly Dictionary<string, (HSlider Slider, Label Value)> _volumes = new();
    /// <summary>
    /// Kept index-aligned with the items of _size, so an item index picks its size. It stays empty
    /// until VideoPage runs, and Sync rebuilds it.
    /// </summary>
    private Vector2I[] _sizes = System.Array.Empty<Vector2I>();
    /// <summary>
    /// Raised only while Sync writes into the controls, so Apply ignores any events that this
    /// writing fires.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Seconds left before the save. Any negative value means nothing is pending, and -1 is the
    /// resting value.
    /// </summary>
    private double _saveIn = -1;

    public event Action Back;

    private static readonly (DisplayMode Mode, string Label)[] Modes =
        { (DisplayMode.Windowed, "Windowed"), (DisplayMode.Borderless, "Borderless fullscreen"), (DisplayMode.Exclusive, "Fullscreen (exclusive)") };
    private static readonly (VSyncChoice Sync, string Label)[] Syncs =
        { (VSyncChoice.On, "On"), (VSyncChoice.Adaptive, "Adaptive"), (VSyncChoice.Off, "Off") };
    private static readonly (AntiAliasing Aa, string Label)[] Aas =
        { (AntiAliasing.Off, "Off"), (AntiAliasing.Fxaa, "FXAA"), (AntiAliasing.Msaa2, "MSAA 2×"),
          (AntiAliasing.Msaa4, "MSAA 4×"), (AntiAliasing.Msaa8, "MSAA 8×") };

    // interface: pages, controls
    internal TabContainer Tabs => _tabs;
    internal OptionButton DisplayModeChoice => _mode;
    internal OptionButton WindowSizeChoice => _size;
    internal OptionButton AntiAliasingChoice => _aa;
    internal OptionButton FrameLimitChoice => _fps;
    internal HSlider RenderScaleSlider => _scale;
    internal HSlider Volume(string bus) => _volumes[bus].Slider;
    internal Button MuteAllToggle => _muteAll;
    internal Button MuteInBackgroundToggle => _muteBackground;
    /// <summary>
    /// True from the first unsaved change until Save runs.
    /// </summary>
    public bool SavePending => _saveIn >= 0;
    // interface: end

    public override void _Ready()
    {
        Name = "Settings";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The root and the center container let the mouse through; only the panel stops it.
        MouseFilter = MouseFilterEnum.Ignore;

        // a panel that swallows the input of the controls behind it
        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(center);
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(560, 0) };
        panel.AddThemeStyleboxOverride("panel", MainMenu.PanelStyle());
        center.AddChild(panel);
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" })
        {
            margin.AddThemeConstantOverride("margin_" + side, 20);
        }
        panel.AddChild(margin);
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);
        margin.AddChild(column);

        var title = new Label { Text = "SETTINGS", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 24);
        title.AddThemeColorOverride("font_color", new Color(1, 0.78f, 0.4f, 1));
        column.AddChild(title);

        // Sizes the tabs to the larger page, so switching tabs does not resize the panel.
        _tabs = new TabContainer { UseHiddenTabsForMinSize = true };
        column.AddChild(_tabs);
        // Page sets each page's Name, and the container shows that name as the tab title. The
        // order of these calls gives the tab order.
        _tabs.AddChild(VideoPage());
        _tabs.AddChild(AudioPage());

        _note = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false,
        };
        _note.AddThemeColorOverride("font_color", new Color(1, 0.5f, 0.45f, 1));
        column.AddChild(_note);

        var foot = new HBoxContainer();
        foot.AddThemeConstantOverride("separation", 12);
        var reset = new Button { Text = "Reset to defaults", CustomMinimumSize = new Vector2(170, 34) };
        // Goes through the same path as any other edit, so the defaults take effect at once and
        // are saved after the delay.
        reset.Pressed += () => Apply(GameSettings.Defaults);
        foot.AddChild(reset);
        foot.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        var back = new Button { Text = "Back", CustomMinimumSize = new Vector2(140, 34) };
        back.Pressed += GoBack;
        foot.AddChild(back);
        column.AddChild(foot);

        // Must come after both pages exist, because it touches every control. It also fills the
        // window-size list, which is still empty at this point.
        Sync();
        // the first tab under the hand, after the layout has settled its size
        Callable.From(() => { if (IsInstanceValid(this) && IsVisibleInTree()) _tabs.GetTabBar().GrabFocus(); }).CallDeferred();
    }

    private VBoxContainer VideoPage()
    {
        var page = Page("Video", out var grid);
        _mode = Choice(grid, "Display mode", Modes.Select(m => m.Label));
        _mode.AllowReselect = true; // picking the one already there again means "put it back", over a failed fullscreen
        // The item index maps straight into Modes, because Choice adds the labels in array order.
        _mode.ItemSelected += i => Apply(GameSettings.Current with { DisplayMode = Modes[(int)i].Mode }, windowPicked: true);

        // A first list only; the Sync call in _Ready replaces it together with the items.
        _sizes = GameSettings.SizesFitting(GetWindow());
        _size = Choice(grid, "Window size", System.Array.Empty<string>());
        _size.AllowReselect = true;
        // Reads through _sizes, which Sync keeps in the same order as the items.
        _size.ItemSelected += i => Apply(GameSettings.Current with { WindowSize = _sizes[(int)i] }, windowPicked: true);

        _vsync = Choice(grid, "VSync", Syncs.Select(s => s.Label));
        _vsync.ItemSelected += i => Apply(GameSettings.Current with { VSync = Syncs[(int)i].Sync });

        // A limit of 0 is shown as "Unlimited".
        _fps = Choice(grid, "Frame rate limit", GameSettings.FrameLimits.Select(f => f == 0 ? "Unlimited" : $"{f} FPS"));
        _fps.ItemSelected += i => Apply(GameSettings.Current with { MaxFps = GameSettings.FrameLimits[(int)i] });

        (_scale, _scaleValue) = Slider(grid, "Render scale", 50, 100, 5);
        // The slider gives a double, and rounding turns it into a whole percent.
        _scale.ValueChanged += v => Apply(GameSettings.Current with { RenderScale = (int)Math.Round(v) });
        _aa = Choice(grid, "Anti-aliasing", Aas.Select(a => a.Label));
        _aa.ItemSelected += i => Apply(GameSettings.Current with { AntiAliasing = Aas[(int)i].Aa });
        // FXAA is a Godot screen-space filter (Forward+ only); shown disabled on Compatibility
        // instead of silently saving a choice the player can never see the effect of.
        bool fxaaOk = GameSettings.FxaaAvailable;
        // Finds the FXAA item by its value rather than by a fixed position, so reordering Aas
        // keeps this right.
        _aa.SetItemDisabled(Array.FindIndex(Aas, a => a.Aa == AntiAliasing.Fxaa), !fxaaOk);
        if (!fxaaOk) _aa.SetItemTooltip(Array.FindIndex(Aas, a => a.Aa == AntiAliasing.Fxaa), "Needs the Forward+ renderer");

        page.AddChild(Hint("The window size is for windowed mode. A render scale under 100 % draws the world at a lower resolution and scales it up: faster, a little softer. The panels and text stay sharp." + (fxaaOk ? "" : " FXAA needs the Forward+ renderer (this is Compatibility).")));
        return page;
    }

    private VBoxContainer AudioPage()
    {
        var page = Page("Audio", out var grid);
        // These bus names must match the switches in With and Sync. A name that neither switch
        // lists falls into the Interface branch.
        var rows = new (string Bus, string Label)[] { ("Master", "Master volume"), ("Music", "Music"), ("Effects", "Effects"), ("Interface", "Interface") };
        foreach (var (bus, text) in rows)
        {
            var (slider, value) = Slider(grid, text, 0, 100, 1);
            // Each iteration captures its own bus, so every slider writes its own field.
            slider.ValueChanged += v => Apply(With(GameSettings.Current, bus, (int)Math.Round(v)));
            _volumes[bus] = (slider, value);
        }
        _muteAll = Check(grid, "Mute all");
        _muteAll.Toggled += on => Apply(GameSettings.Current with { MuteAll = on });
        _muteBackground = Check(grid, "Mute when in the background");
        _muteBackground.TooltipText = "Silent while the game's window does not have the focus";
        _muteBackground.Toggled += on => Apply(GameSettings.Current with { MuteInBackground = on });

        page.AddChild(Hint("Music controls the soundtrack; Interface controls buttons, menus and notifications. Master controls all audio. Mute in the background silences the game while its window does not have the focus."));
        return page;
    }

    /// <summary>
    /// Copies s with one volume replaced. For example, ("Music", 40) gives s with Music = 40.
    /// </summary>
    private static GameSettings With(GameSettings s, string bus, int percent) => bus switch
    {
        "Master" => s with { Master = percent },
        "Music" => s with { Music = percent },
        "Effects" => s with { Effects = percent },
        _ => s with { Interface = percent },
    };

    // ---------------- layout primitives ----------------

    private static VBoxContainer Page(string name, out GridContainer grid)
    {
        var page = new VBoxContainer { Name = name };
        page.AddThemeConstantOverride("separation", 12);
        var margin = new MarginContainer();
        // There is no bottom margin; the hint below gives the gap.
        foreach (var side in new[] { "left", "right", "top" })
        {
            margin.AddThemeConstantOverride("margin_" + side, 10);
        }
        page.AddChild(margin);
        // Two columns: RowLabel puts a label in column one, and each helper adds its control right
        // after it.
        grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 16);
        grid.AddThemeConstantOverride("v_separation", 10);
        margin.AddChild(grid);
        return page;
    }

    private static Label RowLabel(GridContainer grid, string text)
    {
        var label = new Label { Text = text, CustomMinimumSize = new Vector2(190, 0), Modulate = new Color(1, 1, 1, 0.8f) };
        grid.AddChild(label);
        return label;
    }

    private static OptionButton Choice(GridContainer grid, string text, IEnumerable<string> items)
    {
        RowLabel(grid, text);
        var option = new OptionButton { CustomMinimumSize = new Vector2(280, 32), SizeFlagsHorizontal = SizeFlags.ExpandFill };
        foreach (var item in items)
        {
            option.AddItem(item);
        }
        grid.AddChild(option);
        return option;
    }

    private static (HSlider Slider, Label Value) Slider(GridContainer grid, string text, int min, int max, int step)
    {
        RowLabel(grid, text);
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 10);
        var slider = new HSlider { MinValue = min, MaxValue = max, Step = step, CustomMinimumSize = new Vector2(220, 28), SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        var value = new Label { CustomMinimumSize = new Vector2(52, 0), HorizontalAlignment = HorizontalAlignment.Right };
        row.AddChild(slider);
        row.AddChild(value);
        grid.AddChild(row);
        return (slider, value);
    }

    private static Button Check(GridContainer grid, string text)
    {
        RowLabel(grid, text);
        // Starts as "Off"; Sync sets the text to "On" or "Off" from the saved value.
        var button = new Button { ToggleMode = true, Text = "Off", CustomMinimumSize = new Vector2(90, 32), SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        grid.AddChild(button);
        return button;
    }

    private static Label Hint(string text)
    {
        var label = new Label
        {
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(500, 0),
            Modulate = new Color(1, 1, 1, 0.5f),
        };
        label.AddThemeFontSizeOverride("font_size", 14);
        return label;
    }

    // ---------------- behaviour ----------------

    /// One new value: it is exact at once and takes effect at once, and it is written down a beat
    /// later. Saving on every step of a slider is a disk write per pixel of its travel; saving on
    /// mouse-up alone is a setting that stays unsaved until somebody looks for the button.
    private void Apply(GameSettings next, bool windowPicked = false)
    {
        // Sync changes sliders without signals, but this guard also covers any event that fires
        // while Sync runs.
        if (_syncing)
        {
            return; // our own reflection of the state into the controls
        }
        // Suppose a slider is dragged from 60 to 70 in steps of 1. That makes ten calls, and each
        // one rearms the timer, so one write happens 0.4 s after the last step.
        bool changed = next != GameSettings.Current;
        if (!changed && !windowPicked)
        {
            return; // the row already says this
        }
        // Runs even when nothing changed, as long as a window item was picked. Picking the current
        // display mode again still reaches Change with windowPicked set.
        GameSettings.Change(next, GetWindow(), windowPicked);
        if (changed)
        {
            _saveIn = SaveDelay; // a re-pick of the size alone is not a change worth a save
        }
        // Reads back GameSettings.Current, whatever Change left in it, so the rows show what is in
        // force.
        Sync();
    }

    private void Sync()
    {
        _syncing = true;
        var s = GameSettings.Current;
        _mode.Select(Array.FindIndex(Modes, m => m.Mode == s.DisplayMode));

        // The offered sizes are the screen's, plus the saved size if the screen does not offer it.
        var sizes = GameSettings.SizesFitting(GetWindow()).ToList();
        if (!sizes.Contains(s.WindowSize))
        {
            sizes.Add(s.WindowSize);
        }
        // OrderBy is stable, so sizes of equal width keep the order the screen gave them.
        _sizes = sizes.OrderBy(v => v.X).ToArray();
        _size.Clear();
        foreach (var size in _sizes)
        {
            _size.AddItem($"{size.X} × {size.Y}" + (size == GameSettings.DefaultWindowSize ? " (default)" : ""));
        }
        // The saved size was added above if it was missing, so this index is found.
        _size.Select(Array.IndexOf(_sizes, s.WindowSize));
        // Outside Windowed mode the size list is greyed out, but its selection is still kept up to
        // date.
        _size.Disabled = s.DisplayMode != DisplayMode.Windowed;
        _size.TooltipText = _size.Disabled ? "Windowed mode only: fullscreen uses the whole screen" : "";

        _vsync.Select(Array.FindIndex(Syncs, v => v.Sync == s.VSync));
        // A MaxFps that is not in FrameLimits, such as 75, selects item 0.
        _fps.Select(Math.Max(0, Array.IndexOf(GameSettings.FrameLimits, s.MaxFps)));
        // SetValueNoSignal keeps ValueChanged from firing and calling Apply again.
        _scale.SetValueNoSignal(s.RenderScale);
        _scaleValue.Text = $"{s.RenderScale} %";
        _aa.Select(Array.FindIndex(Aas, a => a.Aa == s.AntiAliasing));

        foreach (var (bus, (slider, value)) in _volumes)
        {
            int percent = bus switch { "Master" => s.Master, "Music" => s.Music, "Effects" => s.Effects, _ => s.Interface };
            slider.SetValueNoSignal(percent);
            value.Text = $"{percent} %";
        }
        _muteAll.SetPressedNoSignal(s.MuteAll);
        _muteAll.Text = s.MuteAll ? "On" : "Off";
        _muteBackground.SetPressedNoSignal(s.MuteInBackground);
        _muteBackground.Text = s.MuteInBackground ? "On" : "Off";
        // Cleared only after every control holds the new state.
        _syncing = false;
    }

    public override void _Process(double delta)
    {
        // Counts down only while armed. At 60 frames a second, 0.4 s comes to about 24 frames
        // before Save runs.
        if (_saveIn >= 0 && (_saveIn -= delta) < 0)
        {
            Save();
        }
    }

    private void Save()
    {
        // Disarms before writing, so a failed write is not retried every frame; the next change
        // arms the timer again.
        _saveIn = -1;
        Godot.Error error = GameSettings.SaveCurrent();
        // A null FilePath is told apart from a write error, so the note can name the cause.
        _note.Text = error == Godot.Error.Ok ? ""
            : GameSettings.FilePath == null ? "The settings are in force but not saved: --settings-path names no file."
            : $"The settings are in force but could not be saved ({error}).";
        // The note shows only on failure and clears itself after the next successful save.
        _note.Visible = error != Godot.Error.Ok;
    }

    /// Write down what a change left unwritten. Leaving the screen must not wait on the timer.
    public void Flush()
    {
        // Does nothing when no change is waiting.
        if (_saveIn >= 0)
        {
            Save();
        }
    }

    private void GoBack()
    {
        Flush();
        // The save happens before listeners hear about Back, so they see the settings already on
        // disk.
        Back?.Invoke();
    }

    public override void _Input(InputEvent e)
    {
        // Echo is excluded, so holding Escape goes back once. A hidden menu ignores the key.
        if (e is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape && IsVisibleInTree())
        {
            // Marks the key as handled, so the same Escape does not also reach other nodes.
            GetViewport().SetInputAsHandled();
            GoBack();
        }
    }

    public override void _ExitTree()
    {
        // Covers leaving without Back, such as the node being freed with a save still pending.
        Flush();
    }
}
