using System;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using ManKind.Net;
using ManKind.Sim.Systems;

namespace ManKind.Client;

/// <summary>Where login happens: the first screen.</summary>
public partial class MainMenu : Control
{
    /// <summary>How often the server's state is asked again while the player waits.</summary>
    public const double RefreshSeconds = 10;

    /// <summary>How long an edit of the address waits before being asked, so that typing one does not ask once per key.</summary>
    public const double DebounceSeconds = 0.6;

    /// <summary>How long an answer may take before the server is called unreachable.</summary>
    public const double StatusTimeoutSeconds = 5;

    public const string DefaultMaintenance = "Logins are paused while the server is in maintenance. Try again later.";

    /// <summary>
    /// Shown when the status line has nothing else to say. DrawFiles recognises it by its value.
    /// </summary>
    public const string Hint = "Passwords: 10+ characters.\nNames: 3–20 letters, digits, _ or -.";

    /// <summary>
    /// What NoAnswer returns for an address that could not be used.
    /// </summary>
    public const string NotAnAddress = "That is not a gateway address.\nWrite it like http://127.0.0.1:8080.";

    /// <summary>The gateway's address: the local server while writing, a game server in earnest.</summary>
    public string Gateway { get; set; } = "http://127.0.0.1:8080";

    /// <summary>The pin of a server's self-signed certificate, if any.</summary>
    public string Pin { get; set; } = "";

    /// <summary>The name to fill in, if any.</summary>
    public string UserName { get; set; } = "";

    /// <summary>Whether the login screen shows the live scene behind it at all.</summary>
    public bool BackdropEnabled { get; set; } = true;

    public LoginPreferences Preferences { get; set; }

    /// <summary>The live scene behind the login, or <c>null</c> when the backdrop is turned off.</summary>
    public LoginBackdrop Backdrop { get; private set; }

    private LineEdit _url, _pin, _name, _password;
    private CheckBox _remember;
    /// <summary>
    /// What was sent, kept until the login succeeds, fails or is abandoned; null when nothing is
    /// pending.
    /// </summary>
    private (string Name, string Password, bool RememberRequested)? _submittedLogin;
    private Label _status, _state, _detail;
    private Button _refresh, _settingsButton, _login, _register;
    private StatusDot _dot;
    private StyleBoxFlat _cardStyle;

    // The page scrolls, so every control on it can be reached on a screen too short to hold it.
    private ScrollContainer _page;

    /// <summary>The login's own panel.</summary>
    internal Control Panel => _panel;
    private PanelContainer _panel;

    // The settings page replaces everything while the player is there, and goes back exactly as it came.
    private SettingsMenu _settings;

    /// <summary>The game's released files, kept up to date. A seam, so a test puts a stand-in in its place.</summary>
    public GameFiles Files { get; set; }

    // The game's own files (see GameFiles) and how they are shown.
    private StatusDot _filesDot;
    private Label _filesLine, _filesDetail, _filesTiming;
    private Button _filesAction;
    private ProgressBar _filesBar;
    private StyleBoxFlat _filesStyle, _filesFill;
    /// <summary>
    /// Time.GetTicksMsec at the moment the action button was last locked.
    /// </summary>
    private ulong _filesActionAt;

    /// <summary>
    /// The block reason shown on the status line, or null once ShowStatus has written over it.
    /// </summary>
    private string _blockedShown;
    /// <summary>
    /// A login held by AutoSubmit until Files stops settling.
    /// </summary>
    private (string Password, bool Register)? _autoPending;

    /// <summary>How many lines are reserved for the explanation under the state from the start, so that the card does not grow once a check has come back.</summary>
    public const int DetailMinLines = 2;

    /// <summary>How many lines the explanation under the state may use at most.</summary>
    public const int DetailLines = 3;

    /// <summary>How many lines a status under the login may take before the rest are in the tooltip.</summary>
    public const int StatusLines = 2;

    /// <summary>How many lines the explanation under the game's files may take: two, so that whatever a sentence wraps to is on screen rather than cut.</summary>
    public const int FilesDetailLines = 2;

    private const float FilesBarHeight = 20;

    /// <summary>How long after the files are drawn a press of the button that was there is ignored, once: a press at the end of a check falls on whatever the check has left in its place.</summary>
    public const double FilesActionSettleSeconds = 0.5;
    private int _filesDrawn = -1;
    /// <summary>
    /// This numbers the asks and is raised by every refresh and every address edit.
    /// </summary>
    private int _asked;
    /// <summary>
    /// True from a refresh until its answer is shown, or until an address edit drops it.
    /// </summary>
    private bool _inFlight;
    private double _sinceCheck;
    /// <summary>
    /// Below zero means no edit is waiting. Otherwise it holds the seconds left before the edited
    /// address is asked.
    /// </summary>
    private double _debounce = -1;
    private CancellationTokenSource _cts;

    private Control _factionOverlay;
    private PanelContainer _factionPanel;
    private Button _factionConfirm, _factionCancel;
    private string _factionChoice;
    private readonly System.Collections.Generic.Dictionary<string, Button> _factionButtons = new();

    public event Action<string, string, string, string, bool> Submitted;
    public event Action QuitRequested;

    // --- what is on screen ---------------------------------------------------------------

    public Light State { get; private set; } = Light.Checking;
    public string StateText => _state.Text;
    public string Detail => _detail.Text;
    public Color StateColour => _dot.Colour;

    /// <summary>Whether a check has come back.</summary>
    public bool StatusSettled => State != Light.Checking;

    /// <summary>How many refreshes have been started. A test asks whether they go on.</summary>
    public int ChecksStarted { get; private set; }

    /// <summary>The status line under the login button.</summary>
    public string LoginStatus => _status.Text;

    /// <summary>Why login is switched off, or <c>null</c> when it is not: what the button explains itself with.</summary>
    public string LoginBlocked => _login.Disabled ? _login.TooltipText : null;

    /// <summary>The game's state: one short line.</summary>
    public string FilesLine => _filesLine.Text;

    /// <summary>What to do about it, or why there is nothing to do: one or two lines.</summary>
    public string FilesDetail => _filesDetail.Text;

    /// <summary>The words about the transfer on their own row, or <c>null</c> out of sight.</summary>
    public string FilesTiming => _filesTiming.Visible ? _filesTiming.Text : null;

    /// <summary>What the button beside it says now, or <c>null</c> out of sight. Read by the proof, which presses it like a player would.</summary>
    public string FilesAction => _filesAction.Visible ? _filesAction.Text : null;

    /// <summary>How far the download has got, 0..1, or <c>null</c> out of sight.</summary>
    public double? FilesProgress => _filesBar.Visible ? _filesBar.Value : null;

    /// <summary>The colour of the game files' own line of the card.</summary>
    public Color FilesColour => _filesDot.Colour;

    /// <summary>The settings page, while it is open.</summary>
    public SettingsMenu Settings => _settings;

    // For tests, and for nothing else.
    internal LineEdit UrlField => _url;
    internal LineEdit PinField => _pin;
    internal LineEdit NameField => _name;
    internal LineEdit PasswordField => _password;
    internal Button RefreshButton => _refresh;
    internal Button FilesButton => _filesAction;
    internal ProgressBar FilesBar => _filesBar;
    internal Label FilesTimingLabel => _filesTiming;
    internal Button LoginButton => _login;
    internal Button RegisterButton => _register;
    internal CheckBox RememberPasswordBox => _remember;

    public override void _Ready()
    {
        // Both defaults are set before anything is built, because the fields below read
        // Preferences and _Process reads Files every frame.
        Files ??= GameFiles.Development();
        Preferences ??= LoginPreferences.Load(Gateway, Pin);
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Behind everything this screen draws: the running game.
        if (BackdropEnabled)
        {
            Backdrop = new LoginBackdrop { Name = "LoginBackdrop" };
            AddChild(Backdrop);
        }

        // Behind the panel, which fades the scene so the form stays readable over a busy system image.
        var wash = new TextureRect { MouseFilter = MouseFilterEnum.Ignore };
        wash.Texture = new GradientTexture2D
        {
            Width = 1024,
            Height = 8,
            FillFrom = Vector2.Zero,
            FillTo = Vector2.Right,
            Gradient = new Gradient
            {
                Offsets = new[] { 0f, 0.5f, 1f },
                Colors = new[]
                {
                    new Color(0.008f, 0.016f, 0.030f, 0.82f),
                    new Color(0.008f, 0.016f, 0.030f, 0.35f),
                    new Color(0.008f, 0.016f, 0.030f, 0.06f),
                },
            },
        };
        AddChild(wash);
        wash.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var systemCaption = new Label
        {
            Name = "SystemCaption",
            Text = "HAVEN  /  SYSTEM OVERVIEW",
            HorizontalAlignment = HorizontalAlignment.Right,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = new Color(0.65f, 0.9f, 1f, 0.85f),
        };
        systemCaption.AddThemeFontSizeOverride("font_size", 15);
        AddChild(systemCaption);
        systemCaption.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomRight);
        systemCaption.OffsetLeft = -410;
        systemCaption.OffsetRight = -28;
        systemCaption.OffsetTop = -46;
        systemCaption.OffsetBottom = -20;
        if (Backdrop != null)
            Backdrop.SystemChanged += name => systemCaption.Text = name.ToUpperInvariant() + "  /  SYSTEM OVERVIEW";

        // Everything below lives in a scroll surface, so on a screen too short for the page it can still be scrolled into view.
        _page = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true };
        AddChild(_page);
        _page.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // The stretch flags are what fill this container on a window of any size, and an inner margin keeps the page off the window's edges.
        var frame = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        foreach (var side in new[] { "left", "right" })
            frame.AddThemeConstantOverride("margin_" + side, 32);
        foreach (var side in new[] { "top", "bottom" })
            frame.AddThemeConstantOverride("margin_" + side, 26);
        _page.AddChild(frame);

        var page = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        frame.AddChild(page);

        // --- the panel -------------------------------------------------------------------

        // The game's login panel: a plain holder.
        _panel = new PanelContainer { CustomMinimumSize = new Vector2(500, 0), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        var panelStyle = PanelStyle();
        panelStyle.BgColor = new Color(0.025f, 0.045f, 0.07f, 0.94f);
        panelStyle.BorderColor = new Color(0.35f, 0.75f, 0.9f, 0.42f);
        panelStyle.BorderWidthTop = 2;
        _panel.AddThemeStyleboxOverride("panel", panelStyle);
        page.AddChild(_panel);

        var inner = new VBoxContainer();
        inner.AddThemeConstantOverride("separation", 6);
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right" })
            margin.AddThemeConstantOverride("margin_" + side, 22);
        foreach (var side in new[] { "top", "bottom" })
            margin.AddThemeConstantOverride("margin_" + side, 18);
        _panel.AddChild(margin);
        margin.AddChild(inner);

        inner.AddChild(new Label { Text = "OUTER ACCORD", HorizontalAlignment = HorizontalAlignment.Center });
        // The last child is the title just added.
        inner.GetChild<Label>(inner.GetChildCount() - 1).AddThemeFontSizeOverride("font_size", 30);
        inner.GetChild<Label>(inner.GetChildCount() - 1).AddThemeColorOverride("font_color", new Color(0.75f, 0.92f, 1f));

        // Which build is this: a build that trusts a throwaway release key says so, in the open.
        var testBuild = ManKind.Net.Update.ReleaseVerifier.Trusted.TrustsBuildTestKey;
        var tagline = new Label
        {
            Text = testBuild ? "TEST BUILD: trusts a throwaway release key · not for players" : "A PERSISTENT GALAXY  /  YOUR FRONTIER",
            HorizontalAlignment = HorizontalAlignment.Center,
            Modulate = testBuild ? new Color(1, 1, 1, 0.95f) : new Color(1, 1, 1, 0.6f),
        };
        if (testBuild)
            tagline.AddThemeColorOverride("font_color", Red);
        inner.AddChild(tagline);

        // What the server says about itself, above the fields it would have to be told about: answered before anyone types.
        inner.AddChild(StatusCard());

        // The game's own files, below the server's state and above the connection: they depend on both, and decide what the login beneath them may send.
        inner.AddChild(FilesCard());

        // The gateway and the pin, hidden: a player rarely needs them.
        var connection = new HBoxContainer { Name = "ConnectionDetails", Visible = false };
        connection.AddThemeConstantOverride("separation", 10);
        _url = Field(connection, "Gateway", Gateway, 1.7f);
        _pin = Field(connection, "Certificate pin", Pin, 1f);
        _pin.PlaceholderText = "self-signed only";
        _pin.TooltipText = "Only for a server with a self-signed certificate: its SHA-256 fingerprint.";
        inner.AddChild(connection);

        // Another address is another server to ask.
        _url.TextChanged += _ => AddressChanged();
        _pin.TextChanged += _ => AddressChanged();

        inner.AddChild(new HSeparator());

        // A name given to this screen wins over the remembered one.
        _name = Field(inner, "Username", UserName.Length > 0 ? UserName : Preferences.UserName);
        _password = Field(inner, "Password", Preferences.PasswordForUser(_name.Text));
        _password.Secret = true;
        _remember = new CheckBox
        {
            Name = "RememberPassword",
            Text = "Remember password",
            ButtonPressed = Preferences.RememberPassword && _password.Text.Length > 0,
            Disabled = !Preferences.CanRememberPassword,
            TooltipText = Preferences.CanRememberPassword
                ? "Save this password for your Windows account on this PC. Uncheck to remove the saved password."
                : "Secure password storage is available on Windows when settings can be saved. Your username is still remembered.",
        };
        inner.AddChild(_remember);
        // Ticking the box saves nothing yet: the password is stored only by RecordSuccessfulLogin.
        // Unticking forgets the saved password at once.
        _remember.Toggled += remember =>
        {
            if (remember)
                return;

            // A login already sent keeps its name and password but no longer asks to be
            // remembered, so its success does not store the password.
            if (_submittedLogin is { } submitted)
                _submittedLogin = (submitted.Name, submitted.Password, false);

            if (!Preferences.ForgetPassword())
            {
                // The box is put back to what the preferences say without raising Toggled again,
                // so a failed removal does not come back here.
                _remember.SetPressedNoSignal(Preferences.RememberPassword);
                ShowStatus(Preferences.Notice ?? "The saved password could not be removed.", error: true);
            }
        };

        _name.TextChanged += name =>
        {
            // A different name invalidates the faction choice for the login already sent.
            if (FactionSelectionOpen)
            {
                _submittedLogin = null;
                CloseFactionSelection();
            }

            // The password field is refilled for the new name, and the box follows what was
            // filled.
            _password.Text = Preferences.PasswordForUser(name);
            _remember.SetPressedNoSignal(Preferences.RememberPassword && _password.Text.Length > 0);
        };
        _name.TextSubmitted += _ => _password.GrabFocus();
        _password.TextSubmitted += _ => Submit(register: false);

        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        buttons.AddThemeConstantOverride("separation", 12);
        _login = new Button { Text = "Log in", CustomMinimumSize = new Vector2(140, 34) };
        _register = new Button { Text = "Create account", CustomMinimumSize = new Vector2(140, 34) };
        _login.Pressed += () => Submit(register: false);
        _register.Pressed += () => Submit(register: true);
        buttons.AddChild(_login);
        buttons.AddChild(_register);
        inner.AddChild(buttons);

        // Two lines at most, and the sentence in full in its tooltip once it does hang over.
        _status = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MaxLinesVisible = StatusLines,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
        };
        _status.Resized += () => TipIfCut(_status);
        inner.AddChild(_status);
        ShowHint();

        inner.AddChild(new HSeparator());

        var exitRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        exitRow.AddThemeConstantOverride("separation", 12);
        _settingsButton = new Button { Text = "Settings", CustomMinimumSize = new Vector2(140, 34) };
        _settingsButton.Pressed += ShowSettings;
        var quit = new Button { Text = "Quit", CustomMinimumSize = new Vector2(140, 34) };
        quit.Pressed += () => QuitRequested?.Invoke();
        exitRow.AddChild(_settingsButton);
        exitRow.AddChild(quit);
        inner.AddChild(exitRow);

        DrawFiles();
        (_name.Text == "" ? _name : _password).GrabFocus();

        // A launch that could not be obeyed explains why, rather than looking like a bare client.
        if (Preferences.Notice is { } notice)
            ShowStatus(notice, error: true);

        // The first check starts with the screen. Later ones come from _Process.
        RefreshStatus(showChecking: true);
    }

    // --- panel styles ---------------------------------------------------------------------

    /// <summary>The small rounded panel the login form and the faction choice sit on.</summary>
    public static StyleBoxFlat PanelStyle() => new()
    {
        BgColor = new Color(0.068f, 0.07f, 0.078f, 0.98f),
        BorderColor = new Color(1f, 0.75f, 0.4f, 0.18f),
        BorderWidthLeft = 1,
        BorderWidthTop = 1,
        BorderWidthRight = 1,
        BorderWidthBottom = 1,
        CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3,
        CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3,
    };

    private static StyleBoxFlat CardStyle() => new()
    {
        BgColor = new Color(0.06f, 0.07f, 0.1f, 0.95f),
        BorderWidthLeft = 1,
        BorderWidthTop = 1,
        BorderWidthRight = 1,
        BorderWidthBottom = 1,
        CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4,
        CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
        ContentMarginLeft = 12,
        ContentMarginRight = 10,
        ContentMarginTop = 8,
        ContentMarginBottom = 9,
    };

    /// <summary>The card held above the connection, written to before anybody types. This only reads and reports.</summary>
    private Control StatusCard()
    {
        _cardStyle = CardStyle();
        var card = new PanelContainer { Name = "StatusCard" };
        card.AddThemeStyleboxOverride("panel", _cardStyle);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 4);
        card.AddChild(column);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 10);
        column.AddChild(head);

        _dot = new StatusDot { CustomMinimumSize = new Vector2(14, 14), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        head.AddChild(_dot);

        _state = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        _state.AddThemeFontSizeOverride("font_size", 19);
        head.AddChild(_state);

        _refresh = new Button { Text = "Refresh", TooltipText = "Ask the server again" };
        _refresh.Pressed += () => RefreshStatus(showChecking: true);
        head.AddChild(_refresh);

        _detail = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = new Color(1, 1, 1, 0.8f) };

        // Three lines at most, and whatever still overruns has its full text behind the mouse.
        _detail.MaxLinesVisible = DetailLines;
        _detail.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _detail.AddThemeFontSizeOverride("font_size", 14);

        // Two lines are reserved from the start, so the card does not jump when the first answer arrives.
        _detail.CustomMinimumSize = new Vector2(380, Mathf.Ceil(DetailMinLines * LineHeight(_detail, 14)));
        _detail.Resized += () => TipIfCut(_detail);
        column.AddChild(_detail);

        return card;
    }

    /// <summary>A label's line height at a font size: the font's height and the theme's line spacing.</summary>
    private static float LineHeight(Label label, int size) =>
        label.GetThemeFont("font").GetHeight(size) + label.GetThemeConstant("line_spacing");

    /// <summary>The card holding the game's own files, above the connection and below the state beside it. Its height is the same whatever it has to say, for the reason the state's is.</summary>
    private Control FilesCard()
    {
        _filesStyle = CardStyle();
        _filesStyle.ContentMarginTop = 6;
        _filesStyle.ContentMarginBottom = 7;
        var card = new PanelContainer { Name = "GameFilesCard" };
        card.AddThemeStyleboxOverride("panel", _filesStyle);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 3);
        card.AddChild(column);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 10);
        column.AddChild(head);

        _filesDot = new StatusDot { CustomMinimumSize = new Vector2(12, 12), SizeFlagsVertical = SizeFlags.ShrinkCenter };
        head.AddChild(_filesDot);

        // One line, cut short with an ellipsis and shown whole in its tooltip.
        _filesLine = new Label { SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        _filesLine.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _filesLine.ClipText = true;
        _filesLine.AddThemeFontSizeOverride("font_size", 15);
        _filesLine.Resized += () => TipIfClipped(_filesLine);
        head.AddChild(_filesLine);

        _filesAction = new Button { Visible = false, FocusMode = FocusModeEnum.None };
        _filesAction.Pressed += () =>
        {
            if (_filesAction.Disabled)
                return;

            // The button is held before acting, so a second press within the settle time does
            // nothing.
            HoldFilesAction();
            Files.Act(_url.Text, _pin.Text, _name.Text);
        };
        head.AddChild(_filesAction);

        // The transfer: the bar, the explanation and the timing beneath it.
        var transfer = new VBoxContainer();
        transfer.AddThemeConstantOverride("separation", 4);
        _filesBar = new ProgressBar
        {
            Name = "GameFilesProgress",
            MinValue = 0,
            MaxValue = 1,
            Step = 0,
            ShowPercentage = true,
            Visible = false,
            CustomMinimumSize = new Vector2(0, FilesBarHeight),
        };
        _filesBar.AddThemeFontSizeOverride("font_size", 13);
        _filesBar.AddThemeColorOverride("font_color", Colors.White);
        _filesBar.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
        _filesBar.AddThemeConstantOverride("outline_size", 2);
        _filesFill = new StyleBoxFlat { BgColor = Amber, CornerRadiusTopLeft = 2, CornerRadiusTopRight = 2, CornerRadiusBottomLeft = 2, CornerRadiusBottomRight = 2 };
        _filesBar.AddThemeStyleboxOverride("fill", _filesFill);
        _filesBar.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color(1f, 1f, 1f, 0.08f), CornerRadiusTopLeft = 2, CornerRadiusTopRight = 2, CornerRadiusBottomLeft = 2, CornerRadiusBottomRight = 2 });
        transfer.AddChild(_filesBar);

        _filesDetail = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, Modulate = new Color(1, 1, 1, 0.8f) };

        // Two lines at most, and the whole sentence behind the mouse when it wraps into more.
        _filesDetail.MaxLinesVisible = FilesDetailLines;
        _filesDetail.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _filesDetail.AddThemeFontSizeOverride("font_size", 14);
        _filesDetail.Resized += () => TipIfCut(_filesDetail);
        transfer.AddChild(_filesDetail);

        // Only while something is arriving.
        _filesTiming = new Label { Name = "GameFilesTiming", Visible = false, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis, Modulate = new Color(1, 1, 1, 0.95f) };
        _filesTiming.AddThemeFontSizeOverride("font_size", 14);
        _filesTiming.Resized += () => TipIfClipped(_filesTiming);
        transfer.AddChild(_filesTiming);

        // A fixed 28 px plus two lines of detail is reserved, so the card keeps its height
        // whatever it shows: at 19.5 px a line, 28 + 39 = 67 px.
        transfer.CustomMinimumSize = new Vector2(380, 28 + Mathf.Ceil(FilesDetailLines * LineHeight(_filesDetail, 14)));
        column.AddChild(transfer);
        return card;
    }

    private static LineEdit Field(BoxContainer parent, string label, string value, float share = 0)
    {
        // Each field's own width is its share of the row, not however long its own words happen to be.
        BoxContainer column = parent;
        if (share > 0)
        {
            column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = share };
            column.AddThemeConstantOverride("separation", 6);
            parent.AddChild(column);
        }

        column.AddChild(new Label { Text = label, Modulate = new Color(1, 1, 1, 0.75f) });
        var field = new LineEdit { Text = value, CustomMinimumSize = new Vector2(0, 32), KeepEditingOnTextSubmit = true };
        column.AddChild(field);
        return field;
    }

    private static void TipIfCut(Label label)
    {
        // Before layout the width is 0 and the line count means nothing, so no tooltip is set
        // then. A MaxLinesVisible below zero means no limit, which cannot cut.
        var cut = label.Size.X > 0 && label.MaxLinesVisible >= 0 && label.GetLineCount() > label.MaxLinesVisible;
        label.TooltipText = cut ? label.Text : "";

        // A hover is how the sentence whole is read, so the label must be the thing that gets it.
        label.MouseFilter = cut ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
    }

    /// <summary>Shown in full in its tooltip only when it will not all fit on its one line.</summary>
    private static void TipIfClipped(Label label)
    {
        // The text is measured on one line at the label's theme font size. Wider than the label
        // means the ellipsis is showing.
        var cut = label.Size.X > 0 && label.GetThemeFont("font").GetStringSize(label.Text, fontSize: label.GetThemeFontSize("font_size")).X > label.Size.X;
        label.TooltipText = cut ? label.Text : "";

        // A hover is how the rest of the figures are read, so the label must be the thing that gets it, and only then.
        label.MouseFilter = cut ? MouseFilterEnum.Pass : MouseFilterEnum.Ignore;
    }

    // --- for the proof, and nothing else -------------------------------------------------------

    internal bool DetailCut => _detail.GetLineCount() > _detail.MaxLinesVisible;
    internal bool LoginStatusCut => _status.GetLineCount() > _status.MaxLinesVisible;
    internal int DetailLineCount => _detail.GetLineCount();
    internal string DetailTip => _detail.TooltipText;
    internal string LoginStatusTip => _status.TooltipText;
    internal string FilesDetailTip => _filesDetail.TooltipText;
    internal string FilesLineTip => _filesLine.TooltipText;
    internal bool FilesDetailCut => _filesDetail.GetLineCount() > _filesDetail.MaxLinesVisible;
    internal bool FilesDetailFits(string text)
    {
        var font = _filesDetail.GetThemeFont("font");
        var size = _filesDetail.GetThemeFontSize("font_size");
        // The wrapped height divided by one line's height is the line count: 41 px of text at 20.5
        // px a line rounds to 2, which fits.
        return _filesDetail.Size.X > 0 && Mathf.RoundToInt(font.GetMultilineStringSize(
            text, width: _filesDetail.Size.X,
            fontSize: size).Y / font.GetHeight(size)) <= FilesDetailLines;
    }
    /// <summary>Whether the button beside the state line is there and would do something: the one acting must match what it says.</summary>
    internal bool FilesActionArmed => _filesAction.Visible && !_filesAction.Disabled;

    /// <summary>Locked for a moment and no longer, so that a press meant for the button that was there is not taken by this one.</summary>
    private void HoldFilesAction()
    {
        _filesActionAt = Time.GetTicksMsec();
        _filesAction.Disabled = true;
    }

    internal bool FilesLineFits(string text) => _filesLine.Size.X > 0 &&
        _filesLine.GetThemeFont("font").GetStringSize(text, fontSize: _filesLine.GetThemeFontSize("font_size")).X <= _filesLine.Size.X;

    // --- what the server says ------------------------------------------------------------

    /// <summary>Asks the gateway what state it is in.</summary>
    public static async Task<ServerStatus> AskGateway(string url, string pin, CancellationToken ct)
    {
        // The client is disposed when this method returns, after the answer or the failure.
        using var gateway = new GatewayClient(url, pin, TimeSpan.FromSeconds(StatusTimeoutSeconds));
        return await gateway.GetServerStatusAsync(ct);
    }

    /// <summary>Replaceable, so a test can answer without a server.</summary>
    public System.Func<string, string, CancellationToken, Task<ServerStatus>> StatusSource { get; set; } = AskGateway;

    public void RefreshStatus(bool showChecking)
    {
        // The earlier check's token is cancelled, and its answer would be dropped by the number
        // anyway.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        // Each refresh takes a new number. Ask shows its answer only while that number is still
        // the latest, so a slow answer for an older address or an earlier refresh never overwrites
        // a newer one.
        var ask = ++_asked;
        var url = _url.Text.Trim();
        var pin = _pin.Text.Trim();
        _inFlight = true;
        _sinceCheck = 0;
        _debounce = -1;
        ChecksStarted++;

        // Checking only when asked for, or before any answer: a quiet refresh leaves the answer being read on screen.
        if (showChecking || State == Light.Checking)
            Show(Light.Checking, "Checking…", "Connecting to the game server…");

        Ask(ask, url, pin, _cts.Token);
    }

    private async void Ask(int ask, string url, string pin, CancellationToken token)
    {
        (Light Light, string Head, string Detail) next;
        ServerStatus status = null;
        try
        {
            // The source is taken once, so replacing StatusSource during a check does not change
            // which source this ask uses.
            var source = StatusSource;
            status = await Task.Run(() => source(url, pin, token));
            // Read runs inside the try, so an exception from it is shown as a failure instead of
            // leaving this async void method.
            next = Read(status);
        }
        catch (Exception e)
        {
            next = Unreachable(e);
        }

        // The player may have gone to another screen, or a later refresh already decided.
        if (!GodotObject.IsInstanceValid(this) || ask != _asked)
            return;

        _inFlight = false;
        Show(next.Light, next.Head, next.Detail);
        // After a failure the status is still null, and Files is told so, with the address the
        // answer was for.
        Files.Consider(url, pin, status);
    }

    /// <summary>Typing another address means another answer is wanted, on top of a debounce.</summary>
    private void AddressChanged()
    {
        CloseFactionSelection();
        _submittedLogin = null;
        // Preferences belong to a gateway and pin, so a new address reloads what is saved for the
        // current name.
        Preferences = Preferences.ForServer(_url.Text, _pin.Text);
        _password.Text = Preferences.PasswordForUser(_name.Text);
        _remember.SetPressedNoSignal(Preferences.RememberPassword && _password.Text.Length > 0);
        // Raising the number drops any answer still on its way for the old address.
        _asked++;
        _cts?.Cancel();
        // The superseded Ask returns early on the number check and never clears this flag itself,
        // so it is cleared here.
        _inFlight = false;
        _debounce = DebounceSeconds;
        // Checking is shown at once, though the ask waits out the debounce, so the old address's
        // answer is not left on screen under the new one.
        Show(Light.Checking, "Checking…", "Connecting to the game server…");
        Files.AddressChanged();
    }

    public override void _Process(double delta)
    {
        // Cheap, and the Files may change without asking us.
        if (Files.Changes != _filesDrawn)
            DrawFiles();

        // The button is unlocked again once it has been held for the settle time.
        if (_filesAction.Disabled && Time.GetTicksMsec() - _filesActionAt >= (ulong)(FilesActionSettleSeconds * 1000))
            _filesAction.Disabled = false;

        // A login held back while the files settle goes out once they have.
        if (_autoPending is var (password, register) && !Files.Settling)
        {
            _autoPending = null;
            AutoSubmit(password, register);
        }

        if (_debounce >= 0)
        {
            // This counts down in frame time. Once it passes below zero the check goes out, and
            // RefreshStatus sets it back to -1. Each further edit restarts it at DebounceSeconds,
            // so typing an address key by key asks once, 0.6 s after the last key.
            if ((_debounce -= delta) < 0)
                RefreshStatus(showChecking: true);
            // Returning here keeps the periodic refresh from firing while an edited address is
            // still waiting out its debounce.
            return;
        }

        // No new check while one is still on its way.
        if (_inFlight || (_sinceCheck += delta) < RefreshSeconds)
            return;

        RefreshStatus(showChecking: false);
    }

    /// <summary>What the server's answer means on this screen, as a light and the two lines under it.</summary>
    public static (Light Light, string Head, string Detail) Read(ServerStatus status)
    {
        switch (status.State)
        {
            case "online":
                // N0 groups thousands by the current culture: 1234 shows as "1,234 players online"
                // in English, and 0 as "0 players online".
                return (Light.Online, "Online", status.Players == 1 ? "1 player online" : $"{status.Players:N0} players online");
            case "maintenance":
                // A blank or whitespace message falls back to DefaultMaintenance. Any other
                // message is trimmed.
                return (Light.Maintenance, "In maintenance", string.IsNullOrWhiteSpace(status.Message) ? DefaultMaintenance : status.Message.Trim());
            default:
                // Every state but "online" and "maintenance", including an unknown one, reads as
                // offline. A message "closed" gives "The gateway is up but not accepting players:
                // closed."
                return (Light.Offline, "Offline", "The gateway is up but not accepting players" + (string.IsNullOrWhiteSpace(status.Message) ? "." : ": " + status.Message.Trim() + "."));
        }
    }

    /// <summary>What is shown when nothing answers, for this reason.</summary>
    public static (Light Light, string Head, string Detail) Unreachable(Exception e)
    {
        // GetBaseException gives the innermost exception, so a wrapped failure is judged by what
        // actually went wrong.
        var cause = e is AggregateException a ? a.GetBaseException() : e;

        // An older server answers this route with the host's own 404: it is too old to say, not unreachable, so it says that instead.
        if (cause is GatewayException g)
            return g.Status switch
            {
                System.Net.HttpStatusCode.NotFound => (Light.Unknown, "Status unknown", "This gateway does not report its status (an older server). You can still log in."),
                System.Net.HttpStatusCode.TooManyRequests => (Light.Unknown, "Status unknown", "The gateway was asked too often. It is asked again shortly."),
                _ => (Light.Unknown, "Status unknown", "The gateway answered with an error: " + g.Message),
            };

        // Any cancellation reads as the time limit. One caused by a newer refresh never reaches
        // the screen, since Ask drops answers whose number is stale. The limit prints as "5 s".
        if (cause is OperationCanceledException)
            return (Light.Offline, "Offline", $"The gateway did not answer within {StatusTimeoutSeconds:0} s.");

        return (Light.Offline, "Offline", NoAnswer(cause));
    }

    /// <summary>What is said instead of the reason a server could not be asked - which means telling a malformed address apart from one nobody is behind.</summary>
    public static string NoAnswer(Exception e)
    {
        var cause = e is AggregateException a ? a.GetBaseException() : e;

        // The address itself is wrong: nothing was asked.
        if (cause is UriFormatException or NotSupportedException or ArgumentException or InvalidOperationException)
            return NotAnAddress;

        if (cause is OperationCanceledException)
            return "The gateway did not answer in time.";

        if (cause is System.Net.Http.HttpRequestException h)
            return "The gateway could not be reached: " + Why(h);

        return "The gateway could not be reached: " + cause.Message;
    }

    /// <summary>What is said of a connection failure instead of what it was called.</summary>
    private static string Why(System.Net.Http.HttpRequestException h)
    {
        var inner = h.InnerException;
        // Socket codes become short phrases. Any other code keeps the socket's own message.
        if (inner is System.Net.Sockets.SocketException s)
            return s.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.ConnectionRefused => "nothing is answering at that address.",
                System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain or System.Net.Sockets.SocketError.NoData => "no such host.",
                System.Net.Sockets.SocketError.TimedOut => "no answer.",
                _ => inner.Message,
            };

        // Without an inner exception, the request exception's own message is used.
        return inner is System.Security.Authentication.AuthenticationException ? "its certificate is not trusted, or does not match the pin." : inner?.Message ?? h.Message;
    }

    private void Show(Light light, string head, string detail)
    {
        State = light;
        var colour = light switch
        {
            Light.Online => Green,
            Light.Maintenance => Amber,
            Light.Offline => Red,
            _ => Grey,
        };
        _dot.Colour = colour;
        _state.Text = head;
        _state.AddThemeColorOverride("font_color", colour);
        _detail.Text = detail;
        // This is called directly as well as on Resized: a label can keep its size when only its
        // text changes, and then Resized does not fire.
        TipIfCut(_detail);
        _cardStyle.BorderColor = new Color(colour, 0.55f);
    }

    /// <summary>A tone's colour, in the same palette as the server's state, so a failing check is red before anybody reads it.</summary>
    public static Color ToneColour(GameFiles.Tone tone) => tone switch
    {
        GameFiles.Tone.Good => Green,
        GameFiles.Tone.Attention => Amber,
        GameFiles.Tone.Bad => Red,
        _ => Grey,
    };

    private void DrawFiles()
    {
        // The counter is recorded first, so _Process stops redrawing until Files changes again.
        _filesDrawn = Files.Changes;
        var view = Files.Current;
        var colour = ToneColour(view.Tone);
        _filesDot.Colour = colour;
        _filesLine.Text = view.Line;
        _filesLine.AddThemeColorOverride("font_color", colour);
        TipIfClipped(_filesLine);
        _filesStyle.BorderColor = new Color(colour, 0.45f);
        _filesBar.Visible = view.Progress.HasValue;
        _filesBar.Value = view.Progress ?? 0;
        // The fill is grey while the files are being checked, and amber otherwise.
        _filesFill.BgColor = view.Phase == GameFiles.Phase.Checking ? Grey : Amber;
        _filesTiming.Visible = view.Timing != null;
        _filesTiming.Text = view.Timing ?? "";
        TipIfClipped(_filesTiming);
        // While the bar is up, the detail keeps to one line.
        _filesDetail.MaxLinesVisible = view.Progress == null ? FilesDetailLines : 1;
        _filesDetail.Text = view.Detail;
        TipIfCut(_filesDetail);
        _filesAction.Visible = view.Action != null;

        // What stands there now may not be what was there a moment ago, so a press of it is held for a moment.
        if (_filesAction.Text != (view.Action ?? ""))
            HoldFilesAction();
        _filesAction.Text = view.Action ?? "";

        // Just what the button does, in the same words the screen says, so the two agree.
        _filesAction.TooltipText = _filesAction.Text switch
        {
            "Update" => "Download the files that changed, then restart the game to put them in place",
            "Repair" => "Download the files that are missing or changed, then restart the game to put them in place",
            "Cancel" => "Stop the download: what has arrived is kept for next time",
            "Check again" => "Ask the server for its release and check the game's files again",
            _ => "",
        };

        // The address cannot change while an update is running.
        _url.Editable = _pin.Editable = !Files.Updating;
        var blocked = view.LoginBlocked;
        // Both buttons are off exactly when the view gives a reason, and they show that reason as
        // their tooltip.
        _login.Disabled = _register.Disabled = blocked != null;
        _login.TooltipText = _register.TooltipText = blocked ?? "";

        // A block reason takes the status line only when the line is empty, shows the hint, or
        // shows an earlier block reason. An error or "Logging in…" written by ShowStatus stays,
        // since ShowStatus clears _blockedShown.
        if (blocked != null && (_blockedShown != null || _status.Text == "" || _status.Text == Hint))
            ShowBlocked(blocked);
        else if (blocked == null && _blockedShown != null)
        {
            // When the block lifts, the hint comes back only if the line still shows that reason.
            // Anything written since then stays.
            if (_status.Text == _blockedShown)
                ShowHint();
            _blockedShown = null;
        }
    }

    private void ShowBlocked(string reason)
    {
        _blockedShown = reason;
        _status.Text = reason;
        _status.Modulate = new Color(Amber, 1f);
        TipIfCut(_status);
    }

    private void ShowHint()
    {
        _status.Text = Hint;
        _status.Modulate = new Color(1, 1, 1, 0.45f);
        TipIfCut(_status);
    }

    public void ShowStatus(string text, bool error)
    {
        _blockedShown = null;
        _status.Text = text;
        _status.Modulate = error ? new Color(1f, 0.5f, 0.45f) : new Color(0.75f, 1f, 0.8f);
        TipIfCut(_status);
    }

    /// <summary>An attempt that could not be honoured refreshes what the login is waiting for, since the reason for refusing is usually that some of it has changed, and checks the files again when they were what was refused.</summary>
    public void LoginFailed(string reason, bool filesRefused = false)
    {
        // Everything tied to the refused attempt is cleared before the quiet refresh, so nothing
        // from it is sent or saved later.
        _submittedLogin = null;
        SelectedFactionId = null;
        CloseFactionSelection();
        ShowStatus(reason, error: true);
        RefreshStatus(showChecking: false);
        if (filesRefused)
            Files.Recheck(_url.Text, _pin.Text);
    }

    /// <summary>Logs in - or registers, when nobody has an account here - on the player's behalf.</summary>
    public void AutoSubmit(string password, bool register)
    {
        // A login is held until the files are settled, rather than asking for something the check is about to refuse.
        if (Files.Settling)
        {
            // Only the latest held login is kept: a second call replaces the first.
            _autoPending = (password, register);
            return;
        }

        _password.Text = password;
        // A registration sends ScriptedFactionId. When that is null or unknown, Submit opens the
        // faction choice instead.
        Submit(register, register ? ScriptedFactionId : null);
    }

    /// <summary>Sends the login, or the registration once a starting faction has been chosen.</summary>
    private void Submit(bool register, string factionId = null)
    {
        // Nothing is sent while the faction choice is open. Its Confirm closes it first and then
        // sends.
        if (FactionSelectionOpen)
            return;

        // Redundant with the disabled buttons, but an Enter in the password field sends too.
        if (Files.Current.LoginBlocked is { } blocked)
        {
            ShowBlocked(blocked);
            return;
        }

        // The name is checked trimmed and the password as typed, so a password of spaces counts as
        // entered.
        if (_name.Text.Trim() == "" || _password.Text == "")
        {
            ShowStatus("Enter a name and password.", error: true);
            return;
        }

        // A registration without a known faction opens the choice instead. Confirm comes back here
        // with the chosen id.
        if (register && !IsFactionChoice(factionId))
        {
            OpenFactionSelection(register: true);
            return;
        }

        SelectedFactionId = factionId;
        // This keeps what was first sent. Sending again after a faction choice does not replace
        // the name, password or remember request taken then.
        _submittedLogin ??= (_name.Text.Trim(), _password.Text, _remember.ButtonPressed);
        ShowStatus(register ? "Creating account…" : "Logging in…", error: false);
        Submitted?.Invoke(_url.Text, _pin.Text, _name.Text, _password.Text, register);
    }

    /// <summary>Called after a successful login: only then is the login remembered, as the player asked.</summary>
    public void RecordSuccessfulLogin(string userName)
    {
        // Only a success for the name that was sent records anything, compared without case. A
        // success for another name leaves the pending login alone.
        if (_submittedLogin is not { } submitted
            || !string.Equals(submitted.Name, userName, StringComparison.OrdinalIgnoreCase))
            return;

        _submittedLogin = null;
        SelectedFactionId = null;
        CloseFactionSelection();
        if (!Preferences.SaveSuccessfulLogin(userName, submitted.Password, submitted.RememberRequested))
            ShowStatus(Preferences.Notice ?? "Your login preferences could not be saved.", error: true);
        // The field is emptied after a success whether or not the password was saved.
        _password.Text = "";
    }

    public void ShowSettings()
    {
        // There is only one settings page at a time, and none over an open faction choice.
        if (_settings != null || FactionSelectionOpen)
            return;

        _page.Visible = false;
        _settings = new SettingsMenu();
        _settings.Back += CloseSettings;
        AddChild(_settings);
        InterfaceAudio.Play(this, UiSound.MenuOpen);
    }

    private void CloseSettings()
    {
        if (_settings == null)
            return;

        // It is taken out of the tree at once, because QueueFree frees it only at the end of the
        // frame.
        RemoveChild(_settings);
        _settings.QueueFree();
        _settings = null;
        _page.Visible = true;
        _settingsButton.GrabFocus();
        InterfaceAudio.Play(this, UiSound.MenuClose);
    }

    public override void _ExitTree()
    {
        // An answer arriving after this is also dropped by the instance check in Ask.
        _cts?.Cancel();

        // A login the player never saw answered must not ride along to the next screen and be submitted a second time from a place the player has gone.
        _submittedLogin = null;
        _autoPending = null;
        SelectedFactionId = null;
    }

    // --- scripted starting-faction selection ---------------------------------------

    public string SelectedFactionId { get; private set; }

    /// <summary>Proof-only: chooses a faction without opening the menu or moving the pointer.</summary>
    public string ScriptedFactionId { get; set; }

    public bool FactionSelectionOpen => _factionOverlay != null;

    internal PanelContainer FactionPanel => _factionPanel;
    internal System.Collections.Generic.IReadOnlyDictionary<string, Button> FactionButtons => _factionButtons;
    internal Button FactionConfirmButton => _factionConfirm;
    internal Button FactionCancelButton => _factionCancel;

    private static bool IsFactionChoice(string id)
    {
        foreach (var faction in FactionCatalog.All)
            if (faction.Id == id)
                return true;

        return false;
    }

    public void RequireFactionSelection()
    {
        // A faction can be chosen only for the login exactly as sent: the same trimmed name,
        // compared without case, and the same password.
        if (_submittedLogin is not { } submitted
            || !string.Equals(submitted.Name, _name.Text.Trim(), StringComparison.OrdinalIgnoreCase)
            || submitted.Password != _password.Text)
        {
            _submittedLogin = null;
            ShowStatus("Login details changed. Log in again to choose your starting faction.", error: true);
            return;
        }

        SelectedFactionId = null;
        ShowStatus("Choose your starting faction to begin a new journey.", error: false);
        OpenFactionSelection(register: false);
    }

    private void OpenFactionSelection(bool register)
    {
        if (FactionSelectionOpen)
            return;

        SelectedFactionId = null;
        _factionChoice = null;

        _factionOverlay = new Control { Name = "FactionSelection", MouseFilter = MouseFilterEnum.Stop };
        AddChild(_factionOverlay);
        _factionOverlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var dim = new ColorRect { Color = new Color(0.004f, 0.009f, 0.020f, 0.88f) };
        _factionOverlay.AddChild(dim);
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var centre = new CenterContainer { MouseFilter = MouseFilterEnum.Stop };
        _factionOverlay.AddChild(centre);
        centre.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        _factionPanel = new PanelContainer { CustomMinimumSize = new Vector2(640, 0) };
        var style = PanelStyle();
        style.BgColor = new Color(0.025f, 0.045f, 0.07f, 0.99f);
        style.BorderColor = new Color(0.35f, 0.75f, 0.9f, 0.85f);
        _factionPanel.AddThemeStyleboxOverride("panel", style);
        centre.AddChild(_factionPanel);

        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            margin.AddThemeConstantOverride("margin_" + side, 24);
        _factionPanel.AddChild(margin);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 14);
        margin.AddChild(box);

        var title = new Label { Text = "CHOOSE YOUR STARTING FACTION" };
        title.AddThemeFontSizeOverride("font_size", 23);
        title.AddThemeColorOverride("font_color", new Color(0.75f, 0.92f, 1f));
        box.AddChild(title);
        box.AddChild(new Label { Text = register
            ? "Your faction determines your home station and starting zone."
            : "Your account is kept. Choose a faction for your fresh start." });
        box.AddChild(new Label
        {
            Text = "All three receive the same starter ship, Ground Builder, cargo and credits.\nYour choice is permanent for this journey.",
            Modulate = new Color(0.75f, 0.85f, 0.94f),
        });

        // With AllowUnpress off, a pressed faction cannot be unpressed, so once Confirm is enabled
        // a choice stays made.
        var group = new ButtonGroup { AllowUnpress = false };
        foreach (var faction in FactionCatalog.All)
        {
            var home = FactionCatalog.HomeFor(faction.Id);
            var button = new Button
            {
                Name = "Faction_" + faction.Id,
                Text = faction.Name + "  /  " + home.StationName,
                ToggleMode = true,
                ButtonGroup = group,
                CustomMinimumSize = new Vector2(0, 58),
                Alignment = HorizontalAlignment.Left,
                TooltipText = "Start in " + home.Name + ". Equal starter kit and tutorial.",
            };
            button.AddThemeFontSizeOverride("font_size", 19);
            string id = faction.Id;
            button.Pressed += () =>
            {
                _factionChoice = id;
                // Confirm stays disabled until a faction has been pressed.
                _factionConfirm.Disabled = false;
            };
            _factionButtons.Add(id, button);
            box.AddChild(button);
        }

        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        row.AddThemeConstantOverride("separation", 12);
        _factionCancel = new Button { Name = "FactionCancel", Text = "Back", CustomMinimumSize = new Vector2(120, 38) };
        _factionConfirm = new Button
        {
            Name = "FactionConfirm",
            Text = register ? "Create account" : "Begin new journey",
            Disabled = true,
            CustomMinimumSize = new Vector2(200, 38),
        };
        _factionCancel.Pressed += () =>
        {
            _submittedLogin = null;
            CloseFactionSelection();
            ShowHint();
            _login.GrabFocus();
        };
        _factionConfirm.Pressed += () =>
        {
            // The choice is read before closing, because CloseFactionSelection clears
            // _factionChoice.
            string id = _factionChoice;
            CloseFactionSelection();
            // IsFactionChoice also rejects null, so a Confirm without a choice sends nothing.
            if (IsFactionChoice(id))
                Submit(register, id);
        };
        row.AddChild(_factionCancel);
        row.AddChild(_factionConfirm);
        box.AddChild(row);

        var pickers = new System.Collections.Generic.List<Button>(_factionButtons.Values);
        pickers.Add(_factionCancel);
        pickers.Add(_factionConfirm);
        for (int i = 0; i < pickers.Count; i++)
        {
            // The focus ring wraps both ways. With five buttons, index 4's next is 0, and index
            // 0's previous is (0 + 5 - 1) % 5 = 4.
            pickers[i].FocusNext = pickers[i].GetPathTo(pickers[(i + 1) % pickers.Count]);
            pickers[i].FocusPrevious = pickers[i].GetPathTo(pickers[(i + pickers.Count - 1) % pickers.Count]);
        }
        // Focus starts on Back, since Confirm is disabled until a choice is made.
        _factionCancel.GrabFocus();
        InterfaceAudio.Play(this, UiSound.MenuOpen);
    }

    private void CloseFactionSelection()
    {
        // The overlay may already have been freed. It is removed from the tree at once, so it
        // stops drawing and taking input, and it is freed at the end of the frame.
        if (_factionOverlay != null && GodotObject.IsInstanceValid(_factionOverlay))
        {
            RemoveChild(_factionOverlay);
            _factionOverlay.QueueFree();
        }

        _factionOverlay = null;
        _factionPanel = null;
        _factionConfirm = _factionCancel = null;
        // The dictionary is emptied so the next opening can Add the same ids again: Dictionary.Add
        // throws on a key already there.
        _factionButtons.Clear();
        _factionChoice = null;
        SelectedFactionId = null;
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (!FactionSelectionOpen || !@event.IsActionPressed("ui_cancel"))
            return;

        _submittedLogin = null; // abandon the pending login; the player returns to the login screen
        CloseFactionSelection();
        ShowHint();
        _login.GrabFocus();
        // The event is marked handled, so ui_cancel goes no further once it has closed the choice.
        GetViewport().SetInputAsHandled();
    }

    public enum Light { Checking, Online, Maintenance, Offline, Unknown }

    // The palette of the state language: one colour per tone.
    public static readonly Color Green = new(0.40f, 0.92f, 0.50f, 1f);
    public static readonly Color Amber = new(1.00f, 0.74f, 0.22f, 1f);
    public static readonly Color Red = new(1.00f, 0.38f, 0.33f, 1f);
    public static readonly Color Grey = new(0.62f, 0.64f, 0.70f, 1f);
}
