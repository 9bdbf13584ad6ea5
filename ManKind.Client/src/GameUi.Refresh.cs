/*
 * Drives the game console each frame. It expires the banner, repaints chat, the selection panel
 * and the top bar, and rewrites every registered live label and button. Every quarter second it
 * asks each page to rebuild, and Rebuild replaces a page's box only when the signature string
 * folded from that page's state differs from the stored one. The static helpers add styled
 * controls to a box. Live and OrderBtn also register closures in _live and _liveButtons, and
 * _Process re-evaluates those closures until a rebuild of their box prunes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Net;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using Godot;

namespace ManKind.Client;

public partial class GameUi : CanvasLayer
{
    public override void _Process(double delta)
    {
        if (_client == null)
            return;
        if (_banner.Visible && Time.GetTicksMsec() >= _bannerUntil)
            _banner.Visible = false;
        // Repaints when the line count moves; at exactly 100 lines it repaints every frame, since
        // the count alone no longer tells it apart.
        if (_client.ChatLines.Count != _chatShown || _client.ChatLines.Count > 0 && _chatShown == 100)
        {
            _chatShown = _client.ChatLines.Count;
            // Only the last 8 lines are shown, each stamped with its Unix millisecond time
            // converted to local HH:mm.
            _chat.Text = string.Join("\n", _client.ChatLines.TakeLast(8).Select(l =>
                $"[{DateTimeOffset.FromUnixTimeMilliseconds(l.UnixMs).ToLocalTime():HH:mm}] {l.Name}: {l.Text}"));
        }
        // During a survey the log is hidden and chat shows only while typing; otherwise chat
        // always shows and the log yields to the chat editor.
        _chat.Visible = !MiningSurveyActive || ChatEditing;
        _log.Visible = !MiningSurveyActive && !ChatEditing;
        // Everything below reads the view, so nothing past here runs until the client has one.
        if (!_client.HasView)
            return;
        var view = _client.View;
        RefreshSelection();

        if (MiningSurveyActive && !ChatEditing)
        {
            // A message over 90 characters keeps 87 and gains "...", so a 120-character message
            // shows as exactly 90.
            var latest = _messages.LastOrDefault() ?? "";
            if (latest.Length > 90)
                latest = latest[..87] + "...";
            _selectionHint.Text = "Resource survey active · Enter to chat" + (latest.Length == 0 ? "" : "\n" + latest);
        }
        RefreshHavenNotices();
        RefreshTutorial();

        var cargo = view.Cargo;
        var hold = $"hold {cargo.TotalGrams / (double)T:0.#}/200 t · " +
            $"{cargo.Settlers} settlers · {cargo.Vehicles.Count}/4 vehicles";
        // With a fleet whose selected hull is elsewhere, this hold's figures would describe the
        // wrong ship, so they are replaced.
        if (_client.HasFleet && !_client.ShipHere(_client.SelectedHull))
            hold = "ship elsewhere · Fleet";
        _sectorLabel.Text = System.Name.ToUpperInvariant() + " / " + (InSpace ? "SYSTEM SPACE" : "SURFACE COMMAND");
        // The surface bar inserts the workforce summary between credits and hold; the space bar
        // omits it.
        _topBar.Text = InSpace
            ? $"{_client.Credits:N0} CR    /    {hold}"
            : $"{_client.Credits:N0} CR    /    {SurfaceWorkforceSummary()}    /    {hold}";
        // Live numbers rewrite themselves every frame while the page sits untouched,
        // rather than once every quarter second.
        foreach (var (label, text) in _live)
        {
            // A label freed by a rebuild can linger in the list until the next Rebuild prunes it,
            // so dead ones are skipped.
            if (GodotObject.IsInstanceValid(label))
                label.Text = text();
        }
        foreach (var (button, text, disabled) in _liveButtons)
        {
            if (!GodotObject.IsInstanceValid(button))
                continue;
            var label = text();
            // Text is assigned only when it differs, so an unchanged button is left alone each
            // frame.
            if (button.Text != label)
                button.Text = label;
            // The disabled predicate is optional; a null one leaves the button's enabled state as
            // it was built.
            if (disabled != null)
                button.Disabled = disabled();
        }
        // The countdown runs on frame time: at 60 fps about 15 frames pass between rebuild passes,
        // and none run before any page exists.
        _refresh -= delta;
        if (_refresh > 0 || _pages.Count == 0)
            return;
        _refresh = 0.25;

        // The tutorial page is rebuilt on both surface and space; the other pages depend on which
        // side is shown.
        Rebuild("Tutorial", TutorialSignature(), BuildTutorial);
        RefreshFleetNavigation();
        if (InSpace)
        {
            Rebuild("Station", StationSignature(), BuildStation);
            Rebuild("Contracts", ContractsSignature(), BuildContracts);
            // Travel's signature ends with the fuel grams for each gate that leads somewhere, so a
            // fuel change relabels the travel options.
            Rebuild("Travel",
                FleetSignature() + $"|travel|{HavenSignature(false)}|{System.Id}|{_client.View.Techs}|{Docked}|{NoCollar}|{_client.View.Introduction}|" +
                string.Join(",", System.Gates.Where(g => g.GateTo != null).Select(g => _client.View.Cargo.Grams[(int)g.GateFuel])),
                BuildTravel);
            Rebuild("Social", SocialSignature(), BuildSocial);
            Rebuild("Survey", SurveySignature(), BuildSurvey);
            // The return keeps the surface pages from being rebuilt while in space; Social and
            // Survey appear in both branches.
            return;
        }
        Rebuild("Build",
            $"{view.Techs}|{CanBuildFromSelection}|{ShipSelected}|{HasGroundBuilder}",
            BuildBuildMenu);
        Rebuild("Selection", SelectionDetailSignature(), BuildSelectionDetails);
        Rebuild("Research", $"{view.Techs}|{view.ResearchTarget}|{HavenSignature(false)}", BuildResearch);
        // Each workshop contributes id, queue length and structure kind, so a queue change or a
        // kind change repaints the page.
        Rebuild("Workshops",
            string.Join(",", view.Workshops.Select(w =>
                $"{w.Id}:{w.Queue.Count}:{_client.Structures.GetValueOrDefault(w.Id)?.Kind}")) + $"|{view.Techs}",
            box => BuildWorkshops(box));
        Rebuild("Ship", ShipSignature(), BuildShip);
        // Any part changing rebuilds the whole Colony page. Keys and ids are sorted so that the
        // same state always yields the same string whatever the dictionary order.
        Rebuild("Colony",
            $"{ResourceKnowledge?.LayoutId}:{ResourceKnowledge?.Revision}|" +
            string.Join(",", view.Cores.Select(c => c.Id)) + "|" +
            string.Join(",", view.Extractors.Select(e => $"{e.Id}{e.Resource}")) + "|" +
            string.Join(",", view.Routes.Select(r => r.Id)) + "|" +
            string.Join(",", _client.Structures.Keys.OrderBy(k => k)) + "|" +
            _client.Units.Values.Count(u => u.Owner == PlayerId && u.Kind == UnitKind.RoverScout) + "|" + LanderRoutesSignature() + "|" +
            _client.Units.Values.Count(u => u.Owner == PlayerId && UnitCatalog.IsLander(u.Kind)) + "|" +
            string.Join(",", _client.Structures.Values.Where(s => s.Owner == PlayerId)
                .OrderBy(s => s.Id).Select(s => $"{s.StockLink}:{s.PowerLink}:{s.Finished}")) + "|" +
            string.Join(",", view.Statuses.OrderBy(x => x.Key).Select(x => $"{x.Key}:{(int)x.Value}")) + "|" +
            string.Join(",", view.Groups.Select(g => g.Head)) + "|" +
            string.Join(",", view.Plants.Select(p => $"{p.Id}:{p.Recipe}:{p.Batch}")) + "|" +
            string.Join(",", view.Parking.Select(p =>
                $"{p.Id}:{string.Join("/", p.Slots.Select(d => $"{d.Kind}{d.Resource}{d.Grams}{d.Damage > 0}{d.Unpaid}"))}")) +
            $"|{view.ReceivingCore}|" +
            string.Join(",", view.Damage.OrderBy(x => x.Key).Select(x =>
                $"{x.Key}:{x.Value.Damage - x.Value.RepairLeft}:{x.Value.IsHusk}:{x.Value.HuskRepair}")) + "|" +
            string.Join(",", _client.Structures.Values.Where(s => s.Husk).Select(s => s.Id).OrderBy(k => k)) + "|" +
            string.Join(",", view.UnitCargo.Keys.Concat(view.UnitDamage.Keys).Distinct().OrderBy(k => k)) +
            $"|{HavenSignature(false)}|{LogisticsSignature()}|{ShipVehiclesSignature()}",
            BuildColony);
        Rebuild("Social", SocialSignature(), BuildSocial);
        Rebuild("Survey", SurveySignature(), BuildSurvey);
    }

    /// Replaces a page only when its signature changed, so what is being read is
    /// not torn down for nothing.
    private void Rebuild(string page, string signature, Action<VBoxContainer> build)
    {
        // A page that was never created is skipped silently.
        if (!_pages.TryGetValue(page, out var box))
            return;
        if (_signatures.TryGetValue(page, out var old) && old == signature)
            return;
        // The signature is stored before building, so a builder that throws is not retried every
        // pass with the same state.
        _signatures[page] = signature;
        // Entries whose controls sit inside this box are dropped along with freed or dying ones,
        // because those controls are about to be discarded below.
        _live.RemoveAll(x => !GodotObject.IsInstanceValid(x.Item1) || x.Item1.IsQueuedForDeletion()
            || box.IsAncestorOf(x.Item1));
        _liveButtons.RemoveAll(x => !GodotObject.IsInstanceValid(x.Item1) || x.Item1.IsQueuedForDeletion()
            || box.IsAncestorOf(x.Item1));
        // RemoveChild empties the box at once; QueueFree alone would leave the old children
        // visible beside the new ones until the frame ends.
        foreach (Node child in box.GetChildren()) { box.RemoveChild(child); child.QueueFree(); }
        build(box);
    }

    // --- builders for the page boxes ---

    private static Label Heading(Control box, string text)
    {
        var label = new Label { Text = text };
        // Headings are 17-point cyan so they stand apart from the 0.85-alpha body text.
        label.AddThemeFontSizeOverride("font_size", 17);
        label.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        box.AddChild(label);
        return label;
    }

    private static Label Text(Control box, string text, float alpha = 0.85f)
    {
        // The 380-pixel minimum width gives autowrap a width to break at inside the page box.
        var label = new Label { Text = text, Modulate = new Color(1, 1, 1, alpha), AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(380, 0) };
        box.AddChild(label);
        return label;
    }

    private Label Live(Control box, Func<string> text)
    {
        // Wrapped, like every other console line.
        var label = new Label { Text = text(), AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(380, 0) };
        box.AddChild(label);
        // The closure is evaluated once for the initial text and then every frame through _live
        // until its box is rebuilt.
        _live.Add((label, text));
        return label;
    }

    private static Button Btn(Control box, string text, Action onPress, bool enabled = true)
    {
        // Only buttons stacked in a vertical box wrap their text; buttons in a row keep it on one
        // line. FocusMode None keeps them from taking keyboard focus.
        var full = box is VBoxContainer;
        var button = new Button
        {
            Text = text,
            Disabled = !enabled,
            AutowrapMode = full ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off,
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 34)
        };
        button.Pressed += onPress;
        box.AddChild(button);
        return button;
    }

    private static HBoxContainer Row(Control box)
    {
        var row = new HBoxContainer();
        // Rows space their children 6 pixels apart.
        row.AddThemeConstantOverride("separation", 6);
        box.AddChild(row);
        return row;
    }

    /// Shipped amounts are asked in tonnes.
    private static SpinBox TonneQuantity(Control box, string name, long value, long maximum, Action<long> changed)
    {
        var row = Row(box);
        row.AddChild(new Label { Text = "Quantity", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        var tonnes = new SpinBox
        {
            Name = name,
            MinValue = 1,
            MaxValue = Math.Max(1, maximum),
            Step = 1,
            Rounded = true,
            Value = value,
            Suffix = "t",
            CustomMinimumSize = new Vector2(155, 0)
        };
        // The initial value is reported at once, after the range has clamped it: asking for 0 with
        // a maximum of 5 reports 1.
        changed((long)tonnes.Value);
        tonnes.ValueChanged += n => changed((long)n);
        row.AddChild(tonnes);
        return tonnes;
    }

    /// <summary>
    /// An exact multiple of T prints as whole tonnes; anything else prints with up to two decimals.
    /// </summary>
    private static string Tons(long grams)
        => grams % T == 0 ? $"{grams / T} t" : $"{grams / (double)T:0.##} t";

    private static string Res(ResourceType r) => r.ToString();

    /// A duration as the console says it: minutes (and any leftover seconds) from a
    /// minute up, otherwise seconds.
    private static string Duration(int seconds)
        => seconds >= 60 ? (seconds % 60 == 0 ? $"{seconds / 60} min" : $"{seconds / 60} min {seconds % 60} s") : $"{seconds} s";

    /// Extra costs appended to a line: " + 12 t Platinum, 3 t Water"; no cost appends
    /// nothing.
    private static string Costs(ResourceAmount[] cost)
        => cost.Length == 0 ? "" : " + " + string.Join(", ", cost.Select(c => $"{Tons(c.Grams)} {Res(c.Resource)}"));

    /// <summary>
    /// Cargo, account stock and ground units enter as one '1' or '0' per slot, so only a resource
    /// appearing or running out rebuilds the station page, not every change in amount.
    /// </summary>
    private string StationSignature()
    {
        var account = _client.View.StationAccount;
        return FleetSignature() + "|" + StationSection + "|" + HavenSignature(false) +
            $"|{_client.View.Techs}|{System.Id}|{_client.View.Skimmers}|{Docked}|{ServicesOpen}|{Leaving}|{_client.View.Introduction}|" +
            string.Join(",", _client.View.Cargo.Vehicles) + "|" +
            string.Concat(_client.View.Cargo.Grams.Select(g => g > 0 ? '1' : '0')) + "|" +
            (account != null
                ? $"{account.StationId}:{account.StarterBuilderWaiting}:{account.Colonists > 0}:" +
                  string.Concat(account.Grams.Select(g => g > 0 ? '1' : '0')) + ":" +
                  string.Concat(account.GroundUnits.Select(n => n > 0 ? '1' : '0')) + ":" +
                  string.Join(",", account.StoredHulls)
                : "awaiting-account");
    }

    /// The time an order would take, as a suffix for its button.
    private string Eta(ShipOrder order)
    {
        // A missing estimator or a null estimate gives no suffix; so does any result not matched
        // below, including Ok with a negative tick count.
        if (Estimate?.Invoke(order) is { } estimate)
        {
            switch (estimate.Result)
            {
                case CommandResult.Ok when estimate.Ticks >= 0:
                    // Ticks become a clock at the provided tick rate, falling back to 10 when no
                    // rate is supplied.
                    return " · " + ShipStatus.Clock(estimate.Ticks, TickRate?.Invoke() ?? 10);
                case CommandResult.Busy:
                    return " · busy";
                case CommandResult.NotEnoughResources:
                    return " · " + Describe(CommandResult.NotEnoughResources);
            }
        }
        return "";
    }

    private bool GateOrderAvailable(ShipOrder order)
    {
        // In space the selected hull must be here and the client must have its own ship; otherwise
        // no order is allowed at all.
        if (InSpace && (!_client.ShipHere(_client.SelectedHull) || _client.MyShip == null))
            return false;
        if (order.Kind != OrderKind.Jump)
            return true;
        var layout = SpaceLayout.Of(System);
        // A jump also needs a body index inside the layout and a gate at that body whose state is
        // Open.
        return _client.HasView && order.Body >= 0 && order.Body < layout.Bodies.Count
            && HavenPresentation.GateState(_client.View, System, layout.Bodies[order.Body].Body) == GateState.Open;
    }

    /// A button that sends a ship order, relabeled with its time and disabled while the
    /// order cannot be given.
    private Button OrderBtn(Control box, Func<string> text, ShipOrder order, string words)
    {
        // The press re-checks availability, because the state can change between the frame that
        // enabled the button and the click.
        var button = Btn(box, text(), () =>
        {
            if (GateOrderAvailable(order))
                SpaceOrderRequested?.Invoke(order, words);
        });
        // The button disables itself with no estimate, while busy, or when the order is
        // unavailable, and its label with its ETA is re-evaluated every frame.
        _liveButtons.Add((button, text, () =>
            Estimate?.Invoke(order) is not { } estimate || estimate.Result == CommandResult.Busy
            || !GateOrderAvailable(order)));
        return button;
    }

    /// <summary>
    /// Walks the three first-flight steps by the view's introduction stage, choosing text by
    /// docking and service state.
    /// </summary>
    private void BuildStarterIntroduction(VBoxContainer box)
    {
        switch (_client.View.Introduction)
        {
            case StarterIntroduction.CollectBuilder:
                Text(box, "Your Plumbline is an unarmed construction ship.");
                Heading(box, ServicesOpen ? "First flight · 2 of 3: load your builder" : "First flight · 1 of 3: dock");
                Text(box, "Your Ground Builder is waiting at " + HomeStationName + ". It already belongs to you and costs nothing to load.");
                if (ServicesOpen)
                {
                    // The vehicle room check uses the same limit of 4 that the top bar shows.
                    var room = _client.View.Cargo.Vehicles.Count < 4;
                    Text(box, room
                        ? "Open Hangar and load it into your ship's hold, then undock to finish the first flight."
                        : "The hold is full (4/4 vehicles). Make room before loading your builder.", 0.7f);
                    if (StationSection != "Hangar")
                        Btn(box, "Open Hangar", () => SelectStationSection("Hangar"));
                }
                else
                {
                    Text(box, Docked
                        ? "Wait for docking to finish, then load your builder."
                        : "Use Dock above, or right-click the station. Once docked, load your builder and undock.", 0.7f);
                }
                break;
            case StarterIntroduction.Undock:
                Text(box, "Your Plumbline is an unarmed construction ship.");
                Heading(box, "First flight · 3 of 3: undock");
                Text(box, "Your Ground Builder is aboard. Undock to finish the first flight; then choose where to found your colony.");
                if (ServicesOpen)
                {
                    // This break leaves the switch, so the waiting text below is skipped once
                    // services are open.
                    OrderBtn(box, () => "Undock" + Eta(ShipOrder.Undock), ShipOrder.Undock, "undocking");
                    break;
                }
                Text(box, Docked && !Leaving
                    ? "Wait for docking to finish."
                    : "Departure in progress. The guide updates once the ship clears the station.", 0.7f);
                break;
            case StarterIntroduction.Complete:
                // The completion panel is shown only while no technology has been researched.
                if (_client.View.Techs == 0)
                {
                    Heading(box, "First flight complete");
                    Text(box, "Choose any " + HomeName + " planet for your colony. Travel compares their resources; you can come back to the station whenever you need it.");
                    Btn(box, "Choose a planet · Travel", () => SelectTab("Travel", false));
                    if (Tutorial != null)
                        Btn(box, "Continue the first-colony guide", ShowTutorial);
                }
                break;
        }
    }

    private string ContractsSignature()
    {
        var board = _client.Contracts;
        // With no board the signature is fixed, so the page stays as it is until a board arrives.
        if (board == null)
            return "none";
        return $"{board.Day}|{string.Join(",", board.Done)}|{Docked}|{ServicesOpen}|{Leaving}";
    }
}
