/*
 * Builds an escape-menu overlay in code and switches it between three views: the button list, a
 * confirmation question for leaving or quitting, and a settings menu created on demand. Open and
 * Close toggle the layer's visibility. Ask swaps the button list for the question and disables the
 * confirm button until _Process sees the settle delay pass. Confirmed closes the menu, then raises
 * MainMenuRequested or QuitRequested. A fresh Escape press backs out one level: it cancels a
 * question or closes the menu, and does nothing while settings are shown.
 */
using System;
using Godot;

namespace ManKind.Client;

/// <summary>
/// In-game escape menu layer.
/// </summary>
public partial class EscMenu : CanvasLayer
{
    public const int MenuLayer = 50;
    /// <summary>
    /// Delay before a shown question's confirm button accepts presses; _Process compares it as 500
    /// ms against Time.GetTicksMsec.
    /// </summary>
    public const double ConfirmSettleSeconds = 0.5;
    /// <summary>
    /// Chooses between the disconnect wording and the offline wording of each question in Ask.
    /// </summary>
    public bool Online { get; set; }
    public enum Question { None, MainMenu, Quit }

    public event Action? MainMenuRequested;
    public event Action? QuitRequested;
    /// <summary>
    /// Millisecond tick count taken when the current question was shown; the settle delay is
    /// measured from it.
    /// </summary>
    private ulong _askedAt;
    public bool IsOpen => Visible;
    /// <summary>
    /// True only while a SettingsMenu exists, which is from ShowSettings until CloseSettings.
    /// </summary>
    public bool ShowingSettings => _settings is not null;
    public Question Asking { get; private set; } = Question.None;
    public SettingsMenu? Settings => _settings;
    public Control? Root => _root;

    private Control? _root;
    private PanelContainer? _panel;
    private VBoxContainer? _menu, _ask;
    private Label? _question;
    private Button? _resume, _settingsButton, _mainMenuButton, _quitButton, _yes, _no;
    private SettingsMenu? _settings;

    public override void _Ready()
    {
        Layer = MenuLayer;
        Visible = false;
        InputGate.Register(this, () => Visible);
        // Root and dim rect both stop mouse events, so clicks on the darkened area are consumed
        // here rather than reaching controls beneath this layer.
        _root = new Control { Name = "EscMenuRoot", MouseFilter = Control.MouseFilterEnum.Stop };
        AddChild(_root, false, Node.InternalMode.Disabled);
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var dim = new ColorRect { Color = new Color(0.01f, 0.012f, 0.025f, 0.62f), MouseFilter = Control.MouseFilterEnum.Stop };
        _root.AddChild(dim);
        dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The center container ignores the mouse so it does not take events meant for the panel.
        var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.AddChild(center);
        center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _panel = new PanelContainer { CustomMinimumSize = new Vector2(340, 0) };
        _panel.AddThemeStyleboxOverride("panel", MainMenu.PanelStyle());
        center.AddChild(_panel);
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" }) margin.AddThemeConstantOverride("margin_" + side, 22);
        _panel.AddChild(margin);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        margin.AddChild(box);
        var title = new Label { Text = "OUTER ACCORD", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 24);
        title.AddThemeColorOverride("font_color", new Color(1f, 0.78f, 0.4f));
        box.AddChild(title);
        _menu = new VBoxContainer();
        _menu.AddThemeConstantOverride("separation", 10);
        box.AddChild(_menu);
        _menu.AddChild(Note("The game goes on while this menu is open."));
        _resume = MenuButton(_menu, "Resume", () => Close());
        _settingsButton = MenuButton(_menu, "Settings", ShowSettings);
        _mainMenuButton = MenuButton(_menu, "Main menu", () => Ask(Question.MainMenu));
        _quitButton = MenuButton(_menu, "Quit game", () => Ask(Question.Quit));
        // Hidden until Ask runs; _menu and _ask are never shown together.
        _ask = new VBoxContainer { Visible = false };
        _ask.AddThemeConstantOverride("separation", 14);
        box.AddChild(_ask);
        _question = new Label { HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(296, 0) };
        _ask.AddChild(_question);
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 12);
        _ask.AddChild(row);
        _yes = new Button { CustomMinimumSize = new Vector2(130, 36) };
        _yes.Pressed += Confirmed;
        _no = new Button { Text = "Cancel", CustomMinimumSize = new Vector2(130, 36) };
        _no.Pressed += CancelQuestion;
        row.AddChild(_yes);
        row.AddChild(_no);
    }

    private static Label Note(string text)
    {
        var note = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center, Modulate = new Color(1, 1, 1, 0.55f) };
        note.AddThemeFontSizeOverride("font_size", 14);
        return note;
    }

    private static Button MenuButton(VBoxContainer box, string text, Action pressed)
    {
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(296, 38) };
        button.Pressed += pressed;
        box.AddChild(button);
        return button;
    }

    public void Open()
    {
        // Opening while already visible does nothing, so focus and sound are not repeated.
        if (Visible) return;
        Visible = true;
        ShowMenu();
        _resume!.GrabFocus();
        InterfaceAudio.Play(this, UiSound.MenuOpen);
    }

    public void Close(bool sound = true)
    {
        // Views are reset before the visibility check, so even a hidden menu next opens on the
        // button list with any settings dropped; false skips the settings-button focus and its
        // sound.
        CloseSettings(false);
        Asking = Question.None;
        _ask!.Visible = false;
        _menu!.Visible = true;
        _panel!.Visible = true;
        if (!Visible) return;
        Visible = false;
        // Releasing GUI focus needs the viewport, so it is only done while in the tree.
        if (IsInsideTree()) GetViewport().GuiReleaseFocus();
        if (sound) InterfaceAudio.Play(this, UiSound.MenuClose);
    }

    private void ShowMenu()
    {
        Asking = Question.None;
        _ask!.Visible = false;
        _menu!.Visible = true;
        _panel!.Visible = true;
    }

    private void CancelQuestion()
    {
        if (Asking == Question.None) return;
        // Copied before ShowMenu resets Asking, so focus returns to the button that raised the
        // question, e.g. Quit goes back to _quitButton.
        var chosenWhenAsked = Asking;
        ShowMenu();
        (chosenWhenAsked == Question.Quit ? _quitButton : _mainMenuButton)!.GrabFocus();
        InterfaceAudio.Play(this, UiSound.MenuClose);
    }

    private void Ask(Question question)
    {
        // Asking the question already shown does nothing, so the settle timer does not restart.
        if (Asking == question) return;
        Asking = question;
        _question!.Text = question == Question.Quit
            ? (Online ? "Quit Outer Accord? You will be disconnected. Your ship and colonies stay where they are." : "Quit Outer Accord?")
            : (Online ? "Leave the game for the main menu? You will be disconnected. Your ship and colonies stay where they are, and you can log in again." : "Leave this offline view for the main menu?");
        _yes!.Text = question == Question.Quit ? "Quit" : "Leave";
        _menu!.Visible = false;
        _ask!.Visible = true;
        _no!.GrabFocus();
        // Confirm starts disabled and unfocusable, with focus on Cancel, until _Process enables
        // it.
        _yes.Disabled = true;
        _yes.FocusMode = Control.FocusModeEnum.None;
        _askedAt = Time.GetTicksMsec();
        InterfaceAudio.Play(this, UiSound.MenuOpen);
    }

    public bool ConfirmArmed => Asking != Question.None && !_yes!.Disabled;

    public override void _Process(double delta)
    {
        // Returns while Confirm is already enabled or the delay has not passed; asked at 10000 ms,
        // it still returns at 10300 and enables at 10500.
        if (!_yes!.Disabled || Time.GetTicksMsec() - _askedAt < ConfirmSettleSeconds * 1000.0) return;
        _yes.Disabled = false;
        _yes.FocusMode = Control.FocusModeEnum.All;
    }

    private void Confirmed()
    {
        // Ignores presses that arrive before the settle delay has enabled Confirm.
        if (_yes!.Disabled) return;
        // Read before Close resets Asking to None; the event fires only after the menu has closed.
        var chosen = Asking;
        Close();
        if (chosen == Question.MainMenu) MainMenuRequested?.Invoke();
        else if (chosen == Question.Quit) QuitRequested?.Invoke();
    }

    private void ShowSettings()
    {
        // Only one settings menu exists at a time.
        if (_settings is not null) return;
        // The panel is hidden while settings show, but the dim background under the root stays.
        _panel!.Visible = false;
        _settings = new SettingsMenu();
        _settings.Back += () => CloseSettings(true);
        _root!.AddChild(_settings);
        InterfaceAudio.Play(this, UiSound.MenuOpen);
    }

    private void CloseSettings(bool focus)
    {
        if (_settings is null) return;
        // Removed from the tree at once and freed later by QueueFree; clearing the field lets
        // ShowSettings build a fresh one.
        _root!.RemoveChild(_settings);
        _settings.QueueFree();
        _settings = null;
        _panel!.Visible = true;
        // Only the settings Back handler passes true, returning focus to the Settings button.
        if (focus)
        {
            _settingsButton!.GrabFocus();
            InterfaceAudio.Play(this, UiSound.MenuClose);
        }
    }

    public override void _Input(InputEvent e)
    {
        // Only a fresh Escape press while visible is taken; key repeats from holding Escape are
        // ignored.
        if (!Visible || e is not InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }) return;
        // While settings are shown, Escape is returned without being marked handled.
        if (_settings is not null) return;
        if (Asking != Question.None) CancelQuestion();
        else Close();
        // Marking Escape handled keeps it from reaching other input handlers.
        GetViewport().SetInputAsHandled();
    }
}
