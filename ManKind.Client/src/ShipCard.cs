using System;
using Godot;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;

namespace ManKind.Client;

/// <summary>
/// The piloting card. It appears once your ship is yours and alive in space, and leaves when
/// the ship is gone. Its buttons come from <see cref="ShipStatus.Buttons"/>, so it offers only
/// the orders that can work.
/// </summary>
public partial class ShipCard : PanelContainer
{
    public const float Width = 480;
    public const float Top = 172;

    /// <summary>An order the card chose: the order, and what was said.</summary>
    public event Action<ShipOrder, string>? Ordered;

    Label _line = null!;
    Button _undock = null!, _visit = null!, _dock = null!, _park = null!, _hold = null!;
    SystemView? _view;

    public override void _Ready()
    {
        AnchorLeft = AnchorRight = 0;
        OffsetLeft = 16;
        OffsetRight = 16 + Width;
        OffsetTop = Top;

        Theme = CommandTheme.Create();
        AddThemeStyleboxOverride("panel", CardStyle());
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        AddChild(box);

        _line = new Label
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(Width - 28, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _line.AddThemeFontSizeOverride("font_size", 15);
        _line.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        box.AddChild(_line);

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 8);
        box.AddChild(buttons);
        _undock = Button(buttons, "Undock", () => Ordered?.Invoke(ShipOrder.Undock, "undocking"));
        _visit = Button(buttons, "Visit", () =>
        {
            // With no view the collar falls back to 0, so the order and its message always carry a
            // number.
            var collar = _view?.SoonestCollar() ?? 0;
            Ordered?.Invoke(ShipOrder.DockAt(collar), $"visiting collar {collar}");
        });
        _dock = Button(buttons, "Dock", () => Ordered?.Invoke(ShipOrder.Dock, "docking"));
        _park = Button(buttons, "Park", () => Ordered?.Invoke(ShipOrder.Park, "parking in the hangars"));
        _hold = Button(buttons, "Hold", () => Ordered?.Invoke(ShipOrder.Hold, "holding"));

        // The card starts hidden and is shown only by Refresh, once a live ship is in view.
        Visible = false;
    }

    static Button Button(Control parent, string text, Action pressed)
    {
        // Without focus, the buttons cannot take keyboard input meant for piloting.
        var b = new Button { Text = text, FocusMode = FocusModeEnum.None };
        b.Pressed += () => pressed();
        parent.AddChild(b);
        return b;
    }

    /// <summary>The card's panel style.</summary>
    public static StyleBoxFlat CardStyle() => CommandTheme.Panel(true, 14);

    /// <summary>Shows what the ship is doing, rewriting text only when it changes. Buttons
    /// appear only when they can work.</summary>
    public void Refresh(SystemView? view)
    {
        // The card appears once your ship is yours and alive in space, and leaves when it is
        // gone.
        if (view is null || !GodotObject.IsInstanceValid(view) || !view.IsInsideTree()
            || view.Layout is null || (!view.Frozen && !view.Source.Ships.ContainsKey(view.MyPlayerId)))
        {
            // The view is dropped so that a later Visit press cannot read a view that has left the
            // tree or been freed.
            _view = null;
            Visible = false;
            return;
        }
        _view = view;
        Visible = true;

        // Set skips the write when the text is unchanged, so a Refresh on every frame does not
        // reassign equal text to the label and its buttons.
        Set(_line, view.StatusLine);
        var buttons = view.Source.Ships.TryGetValue(view.MyPlayerId, out var snap)
            ? ShipStatus.Buttons(snap.Plan, view.DrawTick, view.TickRate)
            : default;
        // A frozen view still shows the card while its status line plays out, but then every order
        // button stays hidden.
        var commandable = view.InputEnabled && !view.Frozen;
        _undock.Visible = buttons.Undock && commandable && view.Layout.HasStation;
        _visit.Visible = buttons.Visit && commandable && view.Layout.HasStation;
        _dock.Visible = buttons.Dock && commandable && view.Layout.HasStation;
        _park.Visible = buttons.Park && commandable && view.Layout.HasStation;
        // Hold needs no station, so it is the only order still offered in a layout without one.
        _hold.Visible = buttons.Hold && commandable;
        if (_hold.Visible)
            Set(_hold, view.OwnState == ShipState.Docked ? "Stay docked" : "Hold");
        // The Visit estimate targets the same soonest collar the button would order, so the time
        // shown matches the order given.
        if (_visit.Visible) Set(_visit, Eta("Visit", view, ShipOrder.DockAt(view.SoonestCollar())));
        if (_dock.Visible) Set(_dock, Eta("Dock", view, ShipOrder.Dock));
        if (_park.Visible) Set(_park, Eta("Park", view, ShipOrder.Park));
    }

    /// <summary>The button's label with what it would cost in time: "Visit · 2:05", when the
    /// order can be estimated.</summary>
    static string Eta(string what, SystemView view, ShipOrder order)
    {
        var e = view.Estimate(order);
        // A time is shown only when the estimate is accepted with a non-negative tick count;
        // otherwise the bare label stays, as with a null estimate.
        return e is { Result: CommandResult.Ok, Ticks: >= 0 }
            ? $"{what} · {view.Clock(e.Value.Ticks)}"
            : what;
    }

    /// <summary>Set a Label's text only when it changed.</summary>
    static void Set(Label l, string text) { if (l.Text != text) l.Text = text; }

    /// <summary>As <see cref="Set(Label,string)"/>, for a Button's text.</summary>
    static void Set(Button b, string text) { if (b.Text != text) b.Text = text; }
}
