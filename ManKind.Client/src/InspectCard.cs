/*
 * Shows a Godot panel that describes a picked ship or system body, with its status text and order
 * buttons. Show clears the previous buttons and fills the title and text for the pick's kind. It
 * also registers any live text and order buttons, then calls Refresh. Refresh is called again and
 * again to recompute the live text, button labels and enabled state from the current view, and it
 * rebuilds the card through Show when a gate's jump order appears or disappears. Before raising
 * Ordered, an order button checks again that input is enabled, the view is not frozen and, for a
 * jump, that a jump is still offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

/// <summary>
/// A small card over the system that describes the picked object (a ship, or a
/// place), with its live status and the orders that can be given for it.
/// </summary>
public partial class InspectCard : PanelContainer
{
    /// <summary>
    /// Grams in a tonne, as Tons and GateText use it: 5 * T is five tonnes.
    /// </summary>
    const long T = 1_000_000;

    VBoxContainer _box = null!;
    Label _title = null!, _text = null!;
    HBoxContainer _buttons = null!;
    /// <summary>
    /// Order buttons whose label is rebuilt from the view on each Refresh, with the order each one
    /// sends, so Refresh can also disable them.
    /// </summary>
    readonly List<(Button Button, Func<SystemView, string> Text, ShipOrder Order)> _live = new();
    /// <summary>
    /// Null unless a gate is picked. Otherwise it records whether the view offered a jump order
    /// when Show ran, so Refresh can notice a change and rebuild.
    /// </summary>
    bool? _gateOrderAvailable;
    /// <summary>
    /// The view from the latest Show. Button handlers read it when pressed, not when they were
    /// created.
    /// </summary>
    SystemView? _orderView;
    /// <summary>
    /// Null for picks whose text is fixed (planet, star, gas giant, other). Refresh then leaves the
    /// text set by Show alone.
    /// </summary>
    Func<SystemView, string>? _liveText;

    /// <summary>Raised when one of the card's order buttons is pressed while
    /// orders are allowed.</summary>
    public event Action<ShipOrder, string>? Ordered;

    /// <summary>Whether the card offers the friend and enemy buttons.</summary>
    public bool SocialEnabled { get; set; }

    /// <summary>Raised when the player marks the ship friend or enemy.</summary>
    public event Action<int, string, Relation>? Social;

    /// <summary>
    /// Kept so that Refresh can rebuild the card for the same pick.
    /// </summary>
    public SpacePick Pick { get; private set; } = SpacePick.None;

    /// <summary>
    /// Optional sources for gate text. Without Haven no haven notice is added, and without Cargo
    /// the sentence about what the ship carries is left out.
    /// </summary>
    public Func<HavenView?>? Haven { get; set; }
    public Func<PlayerView?>? GateView { get; set; }
    public Func<ResourceType, long>? Cargo { get; set; }

    public override void _Ready()
    {
        // Anchored at the left with a fixed width, below the top of the screen.
        AnchorLeft = AnchorRight = 0f;
        OffsetLeft = 16;
        // The right offset minus the left gives a fixed width of 480.
        OffsetRight = 496;
        OffsetTop = 280;
        Theme = CommandTheme.Create();
        AddThemeStyleboxOverride("panel", ShipCard.CardStyle());

        _box = new VBoxContainer();
        _box.AddThemeConstantOverride("separation", 4);
        AddChild(_box);

        _title = new Label();
        _title.AddThemeFontSizeOverride("font_size", 17);
        _title.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        _box.AddChild(_title);

        // Wraps within the card's width; the height follows what the card holds.
        _text = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(456, 0),
        };
        _text.AddThemeFontSizeOverride("font_size", 15);
        _text.Modulate = new Color(1, 1, 1, 0.85f);
        _box.AddChild(_text);

        _buttons = new HBoxContainer();
        _buttons.AddThemeConstantOverride("separation", 8);
        _box.AddChild(_buttons);

        Visible = false;
    }

    public void Close()
    {
        Pick = SpacePick.None;
        Visible = false;
    }

    public void Show(SystemView view, SpacePick pick)
    {
        // Each child is removed at once and then queued for freeing, so old buttons do not sit
        // beside the new ones until the end of the frame.
        foreach (var child in _buttons.GetChildren())
        {
            _buttons.RemoveChild(child);
            child.QueueFree();
        }
        _live.Clear();
        _gateOrderAvailable = null;
        _liveText = null;
        _orderView = view;
        Pick = pick;
        var layout = view.Layout;

        switch (pick.Kind)
        {
            case SpacePickKind.Ship:
                {
                    // A ship that is no longer in the source closes the card instead of showing
                    // it.
                    if (!view.Source.Ships.TryGetValue(pick.Ship, out var remote))
                        { Close(); return; }
                    int id = pick.Ship;
                    string name = remote.Name;
                    _title.Text = id == view.MyPlayerId ? name + " (you)" : name;
                    // Captures the id and name, so a ship that leaves later reads "name · gone"
                    // rather than closing the card.
                    _liveText = v => v.Source.Ships.TryGetValue(id, out var r)
                        ? ShipStatus.Brief(v.Layout, r.Name, r.Plan, v.DrawTick, v.TickRate)
                        : name + " · gone";
                    // Players are not offered buttons to mark their own ship.
                    if (SocialEnabled && id != view.MyPlayerId)
                    {
                        Button("Friend", () => Social?.Invoke(id, name, Relation.Friend));
                        Button("Enemy", () => Social?.Invoke(id, name, Relation.Enemy));
                    }
                    break;
                }
            case SpacePickKind.Body:
                {
                    var body = layout.Bodies[pick.Body].Body;
                    _title.Text = body.Name;
                    switch (body.Kind)
                    {
                        case BodyKind.Planet:
                            {
                                var def = body.PlanetId == null ? null : Worlds.ById(body.PlanetId);
                                var res = def == null ? "" : string.Join(", ",
                                    def.Resources.Select(kv => $"{kv.Key} {new string('●', (int)kv.Value)}"));
                                _text.Text = def == null
                                    ? (body.Landable ? "A planet." : "A planet. Nobody lands here.")
                                    : $"{def.Biome} · radius {def.Radius:0} m · {res}";
                                // A land button appears only when the view offers an order for
                                // this body. The parameter e is the view's estimate text for the
                                // order.
                                if (view.OrderFor(pick.Body) is { } land)
                                    OrderButton(land.Order, land.Words, e =>
                                        view.SurfaceSelectionEnabled ? "Choose surface destination" : "Land · " + e);
                                break;
                            }
                        case BodyKind.Gate:
                            // True only when the offered order is a jump. Any other order, or
                            // none, gives false, which Refresh later compares against.
                            _gateOrderAvailable = view.OrderFor(pick.Body) is { } gateOrder
                                && gateOrder.Order.Kind == OrderKind.Jump;
                            _liveText = v => GateText(v, body);
                            _text.Text = GateText(view, body);
                            // No jump button when the gate's destination system is not known.
                            if (view.OrderFor(pick.Body) is { } go && StarSystems.ById(body.GateTo) != null)
                                OrderButton(go.Order, go.Words,
                                    e => $"Jump · 5 t {body.GateFuel} · {e}");
                            break;
                        case BodyKind.Station:
                            _liveText = v =>
                            {
                                var t = v.Source.Counts(v.Layout);
                                return $"{t.Docked} docked · {v.Visiting} visiting · {t.Queued} in line · {t.InFlight} in flight";
                            };
                            OrderButton(ShipOrder.Dock, "docking at " + body.Name, e => "Dock · " + e);
                            OrderButton(ShipOrder.Park, "parking in " + body.Name + "'s hangars", e => "Park · " + e);
                            break;
                        case BodyKind.Star:
                            _text.Text = "The system's star. Ships go round it.";
                            break;
                        case BodyKind.GasGiant:
                            _text.Text = layout.System.HasStation && layout.System.SkimmerGiant == body.Name
                                ? $"A gas giant. Skimmers bought at {layout.System.StationName} collect its hydrogen."
                                : "A gas giant. Ships go round it.";
                            break;
                        default:
                            // Clears the text left over from the previous pick.
                            _text.Text = "";
                            break;
                    }
                    break;
                }
            default:
                Close();
                return;
        }
        // Shown before Refresh, because Refresh does nothing while the card is hidden.
        Visible = true;
        Refresh(view);
    }

    // Live: the gate's state, where it leads, the fuel a transit takes and
    // what the ship carries.
    string GateText(SystemView view, SystemBody gate)
    {
        // A view without a gate-state source counts the gate as dormant.
        var state = view.GateStateOf?.Invoke(gate) ?? GateState.Dormant;
        var here = view.Layout.System;
        var there = gate.GateTo == null ? null : StarSystems.ById(gate.GateTo);
        if (there == null)
        {
            // Nothing a transit could cross to.
            return state == GateState.Awake
                ? "Awake: it answers your ship, but nothing answers from the other side yet."
                : "Dormant.";
        }
        // The haven's notice for a haven exit, named after the player's home faction.
        var notice = GateRules.IsHavenExit(here, there)
            ? Haven?.Invoke() is { } h ? "\n" + HavenPresentation.GateNotice(h, h.NowUnixMs) : null
            : null;
        // "Haven Station" is replaced before "Haven". In the other order, the station would read
        // as the faction name followed by "Station" instead of the station's own name.
        notice = notice?.Replace("Haven Station",
                FactionCatalog.HomeFor(GateView?.Invoke()?.FactionId).StationName, System.StringComparison.Ordinal)
            .Replace("Haven", FactionCatalog.HomeFor(GateView?.Invoke()?.FactionId).Name, System.StringComparison.Ordinal);
        notice ??= "";
        // Any state other than Open, dormant or awake, reads as closed.
        if (state != GateState.Open)
        {
            // Names the entry technique when there is one, else the tech level it waits for.
            var player = GateView?.Invoke();
            // Without a player view, the closed check falls back to GateRules with false as its
            // last argument.
            var closed = player != null
                ? HavenPresentation.IsGateClosed(player, here, gate)
                : GateRules.IsClosed(here, gate, false);
            if (closed)
                return "Closed for now. Beyond it lies " + there.Name + "." + notice;
            string how = there.EntryTech != TechId.None
                ? TechCatalog.Get(there.EntryTech).Name
                : $"all of Tech Level {there.TechLevel - 1}";
            return $"Closed. It opens with {how}; beyond it lies {there.Name}." + notice;
        }
        // When the fuel needed is over one transit's 5 t, the text asks the player to carry it.
        // need / T is integer division, so 12_500_000 grams reads "12 t".
        long need = GateRules.FuelNeeded(here, there);
        string carried = Cargo == null ? "" : " You carry " + Tons(Cargo(gate.GateFuel)) + ".";
        return need > 5 * T
            ? $"Open to {there.Name}. 5 t {gate.GateFuel} a transit; " +
              $"carry {need / T} t to set off (the way home too).{carried}" + notice
            : $"Open to {there.Name}. 5 t {gate.GateFuel} a transit.{carried}" + notice;
    }

    /// <summary>
    /// Whole tonnes print without decimals; otherwise up to two places are kept, so 5_000_000 gives
    /// "5 t" and 2_500_000 gives "2.5 t".
    /// </summary>
    static string Tons(long grams) => grams % T == 0 ? $"{grams / T} t" : $"{grams / 1e6:0.##} t";

    void Button(string text, Action pressed)
    {
        var button = new Button { Text = text, FocusMode = FocusModeEnum.None };
        button.Pressed += pressed;
        _buttons.AddChild(button);
    }

    void OrderButton(ShipOrder order, string words, Func<string, string> text)
    {
        var button = new Button { FocusMode = FocusModeEnum.None };
        // The same conditions as the Disabled rule in Refresh are checked again at press time, so
        // a press that lands before the next Refresh sends no stale order.
        button.Pressed += () =>
        {
            var view = _orderView;
            if (view != null && view.InputEnabled && !view.Frozen
                && (order.Kind != OrderKind.Jump
                    || view.OrderFor(order.Body) is { Order.Kind: OrderKind.Jump }))
                Ordered?.Invoke(order, words);
        };
        _buttons.AddChild(button);
        // The label is computed on Refresh from the view's current estimate for this order, not
        // fixed at creation.
        _live.Add((button, v => text(v.EstimateText(order)), order));
    }

    /// <summary>
    /// Keep the text and the state of the buttons true: the estimate changes and a
    /// standing order lands and releases, and the actions must say both.
    /// </summary>
    public void Refresh(SystemView view)
    {
        if (!Visible)
            return;
        // A view that was freed or taken out of the tree closes the card.
        if (view == null || !GodotObject.IsInstanceValid(view) || !view.IsInsideTree())
        {
            // The view is gone: close rather than reach a disposed view.
            Close();
            return;
        }

        // The gate's jump order appeared or vanished since Show ran, for example when a gate
        // opens. Show rebuilds the buttons and records the new value.
        if (_gateOrderAvailable is { } expectedGateOrder
            && Pick.Kind == SpacePickKind.Body
            && expectedGateOrder != (view.OrderFor(Pick.Body) is
                { Order.Kind: OrderKind.Jump }))
        {
            Show(view, Pick);
            return;
        }

        if (_liveText != null)
        {
            string next = _liveText(view);
            // A label is assigned only when its text differs, so an unchanged label is left
            // untouched on every refresh.
            if (_text.Text != next)
                _text.Text = next;
        }

        bool live = view.InputEnabled && !view.Frozen;
        foreach (var (button, text, order) in _live)
        {
            string next = text(view);
            if (button.Text != next)
                button.Text = next;
            // Reads as !live || (jump && no jump offered). Every button is disabled while input is
            // off or the view is frozen, and a jump button is also disabled while the view offers
            // no jump for its body.
            button.Disabled = !live || order.Kind == OrderKind.Jump
                && view.OrderFor(order.Body) is not { Order.Kind: OrderKind.Jump };
        }
    }
}
