/*
 * Turns the --script-input text into a queue of steps at _Ready, then each frame runs the step at
 * the head of the queue until one has to wait. The host wires the Func and Action properties to
 * the live game. Conditions and presses only read those properties, while key and click steps go
 * through Godot's Input singleton. One elapsed-time counter, reset whenever a step finishes, times
 * both wait steps and the two-minute limit on until, press and login.
 */
using Godot;
using ManKind.Net;

namespace ManKind.Client;

/// <summary>
/// Drives the game from <c>--script-input</c>: a file, or the steps themselves, one per line or
/// split by <c>;</c>. Steps run in order, one at a time: <c>wait S</c>, <c>until
/// planet|space|leaving|menu|ui|settled|files</c> (fails the run after two minutes), <c>login USER
/// PASS</c>, <c>press NODE</c> (a button in the open menu), <c>key KEY</c>, <c>click X Y [right]</c>,
/// <c>shot PATH</c>, <c>quit [CODE]</c>. Each view accessor answers null unless that view is live.
/// </summary>
public partial class ScriptedInput : Node
{
    /// <summary>
    /// Seconds after the previous step finished before until, press or login gives up and quits
    /// with code 1.
    /// </summary>
    const double UntilSeconds = 120;

    public string Script { get; set; } = "";
    public PlanetClient Client { get; set; }
    public Func<SystemView> View { get; set; } = () => null;
    public Func<GameUi> Ui { get; set; } = () => null;
    public Func<OrbitCamera> OrbitView { get; set; } = () => null;
    public Func<bool> OnPlanet { get; set; } = () => false;
    public Func<bool> Leaving { get; set; } = () => false;
    public Action<string> Shot { get; set; }
    public Func<Control> Menu { get; set; } = () => null;
    public Func<MainMenu> ShowingMainMenu { get; set; } = () => null;
    /// <summary>The first step waits for the main menu to show.</summary>
    public bool StartAtMenu { get; set; }
    public Func<GameFiles> Files { get; set; } = () => null;
    public Func<PlacementTool> Placement { get; set; } = () => null;
    public Func<UnitSelection> Selection { get; set; } = () => null;
    public Func<bool> OrdersSettled { get; set; } = () => true;

    readonly Queue<string> _steps = new();
    double _waited;

    public override void _Ready()
    {
        // A Script that names an existing file is read from disk; any other text is taken as the
        // steps themselves.
        string text = File.Exists(Script) ? File.ReadAllText(Script) : Script;
        // This is queued ahead of the script's own steps, so they start only once the main menu
        // shows.
        if (StartAtMenu) _steps.Enqueue("until menu");
        // Splitting on both '\n' and ';' makes "wait 1; shot a.png" two steps. TrimEntries also
        // drops a trailing '\r', and lines starting with # are skipped.
        foreach (var step in text.Split(['\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!step.StartsWith('#')) _steps.Enqueue(step);
    }

    public override void _Process(double delta)
    {
        _waited += delta;
        // Several steps can finish in one frame. The loop stops at the first step that must wait
        // and leaves it at the head, to be retried next frame.
        while (_steps.TryPeek(out var step))
        {
            if (!Run(step.Split(' ', StringSplitOptions.RemoveEmptyEntries))) return;
            GD.Print("script: " + step);
            _steps.Dequeue();
            // Because of this reset, "wait 2" means two seconds after the previous step ended.
            _waited = 0;
        }
    }

    /// <summary>Runs one step; false while it still has to wait.</summary>
    bool Run(string[] w)
    {
        // A missing argument reads as "", so for "click 10 20" Arg(3) is "" and the left button is
        // used.
        string Arg(int i) => i < w.Length ? w[i] : "";
        switch (w[0])
        {
            case "wait":
                return _waited >= double.Parse(Arg(1), System.Globalization.CultureInfo.InvariantCulture);
            case "until":
                if (Holds(Arg(1))) return true;
                if (_waited > UntilSeconds) Fail($"'{Arg(1)}' not reached in {UntilSeconds} s");
                return false;
            // Cases are tried in order, so this one runs only while the main menu shows. Otherwise
            // the plain login case further down keeps the step waiting.
            case "login" when ShowingMainMenu() is { } menu:
                menu.NameField.Text = Arg(1);
                menu.PasswordField.Text = Arg(2);
                menu.LoginButton.EmitSignal(BaseButton.SignalName.Pressed);
                return true;
            case "press":
                if (Menu()?.FindChild(Arg(1), true, false) is BaseButton { Disabled: false } button)
                {
                    button.EmitSignal(BaseButton.SignalName.Pressed);
                    return true;
                }
                if (_waited > UntilSeconds) Fail($"no button '{Arg(1)}' to press");
                return false;
            case "key":
                // The key is pressed and released in the same frame. Key names match Godot's Key
                // enum ignoring case, so "escape" gives Key.Escape.
                foreach (bool down in new[] { true, false })
                    Input.ParseInputEvent(new InputEventKey { Keycode = Enum.Parse<Key>(Arg(1), true), Pressed = down });
                return true;
            case "click":
                var at = new Vector2(float.Parse(Arg(1), System.Globalization.CultureInfo.InvariantCulture), float.Parse(Arg(2), System.Globalization.CultureInfo.InvariantCulture));
                Input.WarpMouse(at);
                foreach (bool down in new[] { true, false })
                    Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = Arg(3) == "right" ? MouseButton.Right : MouseButton.Left, Position = at, GlobalPosition = at, Pressed = down });
                return true;
            case "shot":
                Shot?.Invoke(Arg(1));
                return true;
            case "quit":
                // Clearing the queue makes TryPeek fail, which ends the loop in _Process.
                // Returning false skips the print and the dequeue.
                GetTree().Quit(w.Length > 1 ? int.Parse(Arg(1)) : 0);
                _steps.Clear();
                return false;
            case "login":
                if (_waited > UntilSeconds) Fail("no main menu to log in from");
                return false;
            default:
                Fail($"unknown step '{string.Join(' ', w)}'");
                return false;
        }
    }

    /// <summary>
    /// The "files" condition holds once a GameFiles exists that is not settling. An unknown name
    /// throws instead of waiting.
    /// </summary>
    bool Holds(string what) => what switch
    {
        "planet" => OnPlanet(),
        "space" => View() != null,
        "leaving" => Leaving(),
        "menu" => ShowingMainMenu() != null,
        "ui" => Ui() != null,
        "settled" => OrdersSettled(),
        "files" => Files() is { Settling: false },
        _ => throw new ArgumentException($"script: no condition '{what}'"),
    };

    /// <summary>
    /// Clearing the queue keeps any later step from running before the tree quits.
    /// </summary>
    void Fail(string why)
    {
        GD.PrintErr("script: " + why);
        _steps.Clear();
        GetTree().Quit(1);
    }
}
