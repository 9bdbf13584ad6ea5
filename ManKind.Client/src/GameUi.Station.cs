/*
 * Builds the Station tab and the confirmation dialogs shown before Haven graduation, and describes
 * the plan of the current selection. A station transaction follows a fixed path. StationButton
 * checks its unavailable function, then StationTransaction sets _storagePending and records a
 * Pending entry marked as a transaction. StationCanTransact stays false until the completion
 * callback clears the flag. Every station button is registered in _liveButtons with its caption
 * and availability functions so it can be refreshed later, and each press rebuilds the Station
 * page. Both graduation paths go through ConfirmHaven, which keeps at most one dialog open and
 * starts the action only from its custom proceed button.
 */
using System;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Combat;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Station;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;

namespace ManKind.Client;

public partial class GameUi : CanvasLayer
{
    /// <summary>
    /// A note from HavenPresentation takes priority. Without one, a planet view sums the stock of
    /// every core on the planet, while the space view can only point the player to the Colony
    /// panels.
    /// </summary>
    private string LocalStockNote()
    {
        string? scope = HavenPresentation.StockNote(_client.View.Haven);
        return scope switch
        {
            null when !InSpace => "Stock in core stores on this planet: " +
                Tons(_client.View.Cores.Sum(c => c.StockGrams.Sum())) + ". Other planets' stock is not included.",
            null => "Stock at risk across your Haven planets is not available in this space view; check their Colony panels before leaving.",
            _ => scope
        };
    }

    private void Research(TechSpec tech) => Act("researching " + tech.Name, () => _client.StartResearch(tech.Id));

    /// <summary>
    /// Only the last required TL1 technology, for a Haven that exists and has not graduated, needs
    /// a confirmation first. Every other research starts directly.
    /// </summary>
    private void BeginResearch(TechSpec tech)
    {
        var view = _client.View;
        var haven = view.Haven;
        if (haven is null || haven.Graduated || !HavenPresentation.IsLastTl1(view.Techs, tech.Id))
        {
            Research(tech);
            return;
        }
        long now = haven.NowUnixMs;
        // The remaining lab seconds are clamped at zero and then divided by the number of labs,
        // rounding up: 1000 seconds with 3 labs gives (1000 + 2) / 3 = 334 seconds.
        long remaining = Math.Max(0, tech.LabSeconds - view.ResearchProgress[(byte)tech.Id]);
        long seconds = view.ResearchLabs > 0 ? (remaining + view.ResearchLabs - 1) / view.ResearchLabs : 0;
        // Zero means no estimate exists. The checks below use it to skip the destruction estimate
        // and to choose the paused-schedule text.
        long completion = view.ResearchLabs > 0 ? Graduation.Add(now, seconds * 1000) : 0;
        string schedule = completion == 0
            ? "No powered labs: completion is paused until a lab works."
            : $"Estimated TL1 completion: {HavenPresentation.Date(completion)}, at the current {view.ResearchLabs} powered lab(s).";

        // Not live means a test server. If the gate has reopened, destruction is shown as
        // completion plus 43,200,000 ms (12 hours), capped by the permit deadline; a deadline of
        // zero counts as none. Otherwise the gate notice is shown, with a warning when the
        // estimate lands after the planned reopening.
        string consequence = !haven.Live
            ? "On this test server, TL1 does not graduate you. Your station inventory is already available."
            : haven.GateReopened
                ? "Finishing TL1 graduates you. Haven cover ends then (or sooner if your permit expires); colonies are destroyed at approximately " + HavenPresentation.Date(completion == 0 ? 0 : Math.Min(Graduation.Add(completion, 43_200_000L), haven.DestructionUnixMs == 0 ? long.MaxValue : haven.DestructionUnixMs)) + "."
                : HavenPresentation.GateNotice(haven, now) + (completion > 0 && haven.ReopeningPlannedUnixMs > 0 && completion > haven.ReopeningPlannedUnixMs
                    ? " This estimate finishes after the planned reopening: expect the ordinary 12-hour evacuation, not reopening grace." : "");
        string destruction = "";
        if (haven.Live && completion > 0)
        {
            // Finishing on or before a planned reopening adds a week of grace after the reopening
            // and then the 12-hour evacuation. Otherwise the 12 hours are counted from completion.
            long estimate = Graduation.Add(haven.GateReopened || haven.ReopeningPlannedUnixMs == 0 || completion > haven.ReopeningPlannedUnixMs
                ? completion : Graduation.Add(haven.ReopeningPlannedUnixMs, Graduation.ReopeningGraceMs),
                Graduation.DestructionDelayMs);
            // The permit deadline caps the estimate in every case but one: the gate is still
            // closed, completion falls on or before a planned reopening, and the deadline lies
            // after that reopening. In that grace case the deadline is not applied. A deadline of
            // zero never caps.
            if (!(!haven.GateReopened && haven.ReopeningPlannedUnixMs > 0 && completion <= haven.ReopeningPlannedUnixMs && haven.DestructionUnixMs > haven.ReopeningPlannedUnixMs) && haven.DestructionUnixMs > 0)
                estimate = Math.Min(estimate, haven.DestructionUnixMs);
            // While the gate is closed and no reopening is planned, no graduation estimate can be
            // made, so only the current permit deadline is shown.
            destruction = !haven.GateReopened && haven.ReopeningPlannedUnixMs == 0
                ? "Current permit destruction deadline: " + HavenPresentation.Date(haven.DestructionUnixMs) + ". A graduation destruction estimate needs the reopening date.\n"
                : "Estimated colony destruction: " + HavenPresentation.Date(estimate) + "; assumes the current permit and announced reopening, if any. Renewals or a delayed reopening can change it.\n";
        }

        string text =
            $"{tech.Name} is your last required TL1 technology.\n{schedule}\n{consequence}\n{destruction}{LocalStockNote()}\n" +
            (haven.Live
                ? $"Graduation stops further Haven permits and building, keeps your station inventory available, and refunds unused paid permit time (current immediate-departure estimate: {haven.RefundableCredits:N0} cr; the actual refund depends on completion time). Graduates trade only with graduates. Gifts are capped at 3,000 cr total until seven days after the cut, or fourteen days after a reopening graduation.\n"
                : "") +
            "Research runs offline and cannot be cancelled. Put every working Research Lab on Standby to pause it.";
        // The OK button is the stay choice. Research starts only through the proceed button.
        ConfirmHaven("Last TL1 research", text, "Keep preparing", "Start research", () => Research(tech));
    }

    /// <summary>
    /// The arrival time is never earlier than now. Destruction is arrival plus 12 hours, capped by
    /// a positive permit deadline. Without a Haven, now comes from the UTC clock and the refund
    /// shows as 0.
    /// </summary>
    public void ConfirmEarlyGraduation(System.Action accept, long estimatedArrivalUnixMs = 0)
    {
        var view = _client.View; var haven = view.Haven;
        long now = haven?.NowUnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        long liveArrival = Math.Max(estimatedArrivalUnixMs, now);
        // Counts the required TL1 technologies already known against the full required list, shown
        // as for example 5/7.
        int known = TechCatalog.Required(1).Count(t => TechCatalog.Knows(view.Techs, t.Id));
        int required = TechCatalog.Required(1).Count();
        long destruction = Graduation.Add(liveArrival, 43_200_000L);
        if (haven is not null && haven.DestructionUnixMs > 0)
            destruction = Math.Min(destruction, haven.DestructionUnixMs);
        string text =
            $"You have {known}/{required} required TL1 technologies. Leaving Haven is early graduation.\n" +
            $"Your Haven permit stops at the jump; unused paid time is refunded (estimate now: {haven?.RefundableCredits ?? 0:N0} cr). Colonies keep working for at most 12 hours, then their buildings and stored goods are destroyed: approximately {HavenPresentation.Date(destruction)}.\n" +
            $"{LocalStockNote()}\n" +
            "You cannot build in Haven again or extend its permits. Your station account at Haven (3,000 t) remains available; dock there to transfer goods.\n" +
            "Player trading is only between graduates. Gifts are limited to 3,000 cr in total until seven days after graduation. TL2 research still requires all of TL1.\nGraduate and jump, or stay to prepare?";
        ConfirmHaven("Leave Haven and graduate?", text, "Stay in Haven", "Graduate and jump", accept);
    }

    /// <summary>
    /// Any open dialog is closed silently first, so only one confirmation is ever open. The OK
    /// button is labeled with the stay text and takes the focus, so confirming by default keeps the
    /// player where they are. OK and Cancel only close; the accept action runs only on the custom
    /// "proceed" action, after the dialog is closed.
    /// </summary>
    private void ConfirmHaven(string title, string text, string stay, string proceed, System.Action accept)
    {
        CloseHavenDialog(false);
        var dialog = new AcceptDialog { Name = "HavenConfirmation", Title = HomeText(title), DialogText = HomeText(text),
            OkButtonText = HomeText(stay), Exclusive = true, Transient = true, MinSize = new Vector2I(680, 0) };
        _havenDialog = dialog;
        dialog.GetLabel().AutowrapMode = TextServer.AutowrapMode.WordSmart;
        dialog.GetLabel().CustomMinimumSize = new Vector2(650, 0);
        dialog.AddButton(proceed, false, "proceed");
        dialog.Confirmed += () => CloseHavenDialog();
        dialog.Canceled += () => CloseHavenDialog();
        dialog.CustomAction += action => { if (action == "proceed") { CloseHavenDialog(); accept(); } };
        AddChild(dialog);
        dialog.PopupCentered(new Vector2I(700, 0));
        InterfaceAudio.Play(this, UiSound.MenuOpen);
        dialog.GetOkButton().GrabFocus();
        FitHavenDialog(dialog);
    }

    /// <summary>
    /// Waits two process frames before measuring, then gives up if the dialog was freed or hidden
    /// in the meantime. It resets the size and centers the dialog, clamping at zero so its top-left
    /// corner stays on screen when the dialog is larger than the viewport.
    /// </summary>
    private async void FitHavenDialog(AcceptDialog dialog)
    {
        for (int frame = 0; frame < 2; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (!GodotObject.IsInstanceValid(dialog) || !dialog.Visible) return;
        dialog.ResetSize();
        var viewport = GetViewport().GetVisibleRect().Size;
        dialog.Position = new Vector2I((int)Math.Max(0, (viewport.X - dialog.Size.X) / 2),
            (int)Math.Max(0, (viewport.Y - dialog.Size.Y) / 2));
    }

    /// <summary>
    /// The close sound plays only when asked for and only if the dialog was actually showing. The
    /// field is cleared even when the dialog was already invalid.
    /// </summary>
    private void CloseHavenDialog(bool playSound = true)
    {
        if (_havenDialog is not null && GodotObject.IsInstanceValid(_havenDialog))
        {
            bool wasVisible = _havenDialog.Visible;
            _havenDialog.Hide();
            _havenDialog.QueueFree();
            if (playSound && wasVisible) InterfaceAudio.Play(this, UiSound.MenuClose);
        }
        _havenDialog = null;
    }

    /// <summary>
    /// The home system comes from the player's faction, and the Haven wording is shown under that
    /// system's names.
    /// </summary>
    private StarSystemDef HomeSystem => FactionCatalog.HomeFor(_client?.View.FactionId);
    private bool InHomeSystem => System.Id == HomeSystem.Id;
    private string HomeName => HomeSystem.Name;
    private string HomeStationName => HomeSystem.StationName;

    /// <summary>
    /// "Haven Station" must be replaced before "Haven". In the other order the phrase would become
    /// the home name followed by "Station" rather than the station name.
    /// </summary>
    private string HomeText(string text)
        => text.Replace("Haven Station", HomeStationName, StringComparison.Ordinal)
               .Replace("Haven", HomeName, StringComparison.Ordinal);

    /// <summary>
    /// Takes the plan of the lowest-id selected unit that has one, so the result does not depend on
    /// the order in which units were selected.
    /// </summary>
    private PlanRecord? SelectedPlan()
        => _selectedUnits.OrderBy(id => id).Select(id => _client.PlanOf(id)).FirstOrDefault(p => p is not null);

    /// <summary>How many points the current selection's first plan has.</summary>
    private int SelectedRoutePoints() => SelectedPlan()?.Points.Length ?? 0;

    /// <summary>What the selection is doing, echoed from the plan the server stored.</summary>
    private string? SelectedPlanLine()
    {
        string Unit(int id) => _client.Units.TryGetValue(id, out var u)
            ? $"{UnitCatalog.Get(u.Kind).Name} #{id}" : $"#{id}";
        string Building(int id) => _client.Structures.TryGetValue(id, out var s)
            ? StructureCatalog.Get(s.Kind).Name : "a garage";
        var plan = SelectedPlan();
        if (plan is null) return null;
        // Shown 1-based: Next = 1 on a 4-point route reads "point 2 of 4". Once Next reaches the
        // end, the progress text is left out.
        string progress = plan.Next < plan.Points.Length ? $" · point {plan.Next + 1} of {plan.Points.Length}" : "";
        // The sheltering and pending-board states take priority over the description of the plan's
        // operation.
        if (plan.State == PlanState.Sheltering) return "Guarding · sheltering from the raid";
        if (plan.State == PlanState.ActPending && plan.Op == PlanOp.Board) return "Waiting: board when you return";
        return plan.Op switch
        {
            PlanOp.Waypoints => "Route" + progress,
            PlanOp.Patrol => $"Patrol · {plan.Points.Length} points",
            PlanOp.Follow => "Following " + Unit(plan.Target) + progress,
            PlanOp.Escort => "Escorting " + Unit(plan.Target) + progress,
            PlanOp.Dock => "Docking at " + Building(plan.Target) + progress,
            PlanOp.Board => "Boarding the ship" + progress,
            PlanOp.Guard => "Guarding",
            PlanOp.Attack => "Attacking the " + (_client.Hostiles.TryGetValue(plan.Target, out var h) ? HostileCatalog.Get(h.Kind).Name : "Stray"),
            _ => null
        };
    }

    private StationAccountView? CurrentStationAccount
    {
        get
        {
            var account = _client.View.StationAccount;
            // The account counts only when it belongs to this system's station. Elsewhere the
            // result is null, which disables transactions and shows the waiting text.
            return account is not null && System.Station is { } here && account.StationId == here.Id ? account : null;
        }
    }

    private bool StationTransactionPending
        => _storagePending || _pending.Values.Any(p => p.Transaction);

    private bool StationCanTransact => ServicesOpen && CurrentStationAccount is not null && !StationTransactionPending;

    private long StationGrams(ResourceType resource) => CurrentStationAccount?.Grams[(byte)resource] ?? 0;
    private int StationUnits(UnitKind kind) => CurrentStationAccount?.GroundUnits[(byte)kind] ?? 0;
    /// <summary>
    /// Negative amounts clamp to zero, and integer division then rounds down to a whole multiple of
    /// T.
    /// </summary>
    private static long WholeTonnes(long grams) => Math.Max(0, grams) / T * T;

    public void SelectStationSection(string section)
    {
        // && binds tighter than ||, so unknown sections are ignored, and Permits is ignored where
        // the system has no permit office.
        if (!StationSections.Contains(section) || section == "Permits" && !NpcStationServices.HasPermits(System)) return;
        StationSection = section;
        SelectTab("Station", false);
        Rebuild("Station", StationSignature(), BuildStation);
    }

    private static VBoxContainer StationCard(Control parent, string title)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", CommandTheme.Panel(false, 12));
        parent.AddChild(panel);
        var box = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 8);
        panel.AddChild(box);
        Heading(box, title).AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return box;
    }

    private static Label StationText(Control parent, string text, float alpha = 0.8f)
    {
        var label = Text(parent, text, alpha);
        label.CustomMinimumSize = Vector2.Zero;
        return label;
    }

    private Label StationLive(Control parent, Func<string> text)
    {
        var label = Live(parent, text);
        label.CustomMinimumSize = Vector2.Zero;
        return label;
    }

    private void StationTransaction(string description, StationOp operation, byte argument = 0, long amount = 0)
    {
        // Does nothing while another transaction is pending or services are closed. The flag is
        // set before sending, and the completion callback clears it whatever the result.
        if (!StationCanTransact) return;
        _storagePending = true;
        int id = _client.StationTrade(operation, argument, amount);
        _pending[id] = new Pending(description, false, null, _ => _storagePending = false, Transaction: true);
    }

    private Button StationButton(Control parent, string name, Func<string> caption, Func<bool> unavailable, Action send)
    {
        // Availability is checked again at press time because state may have changed since the
        // button was built. The button starts enabled or disabled from the same function, and its
        // registration lets the caption and state follow later changes.
        var button = Btn(parent, caption(), () => { if (!unavailable()) { send(); Rebuild("Station", StationSignature(), BuildStation); } }, !unavailable());
        button.Name = name; button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _liveButtons.Add((button, caption, unavailable));
        return button;
    }

    private void BuildStation(VBoxContainer box)
    {
        if (!System.HasStation) { Heading(box, "No NPC station in this system"); StationText(box, "Trade and hangars are available at faction hubs and the three Blackwake pirate stations."); return; }
        BuildStationShips(box);
        // Falls back to Hangar if Permits was selected in a system without a permit office.
        if (StationSection == "Permits" && !NpcStationServices.HasPermits(System)) StationSection = "Hangar";
        var facility = StationCard(box, System.StationRole == NpcStationRole.PirateHub ? "Blackwake pirate station" : "Station services");
        StationText(facility, System.StationBlurb);
        // Priority order: services open, then docked and leaving, then docked and awaiting
        // confirmation, then browsing only.
        var status = StationLive(facility, () => ServicesOpen ? "DOCKED · SERVICES ONLINE" :
            Docked ? Leaving ? "DEPARTING · SERVICES CLOSED" : "DOCKING · AWAITING SERVER CONFIRMATION" : "BROWSING · DOCK TO USE SERVICES");
        status.Name = "StationServiceStatus";
        status.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        StationLive(facility, () => { string text = $"ACCOUNT  {_client.View.Credits:N0} cr";
            var account = CurrentStationAccount;
            // The recovered-stock warning appears only while the stored grams exceed the account's
            // capacity.
            return text + (account is not null && account.Grams.Sum() > account.CapacityGrams ? $"\nRECOVERED STOCK · {Tons(account.Grams.Sum())} / {Tons(account.CapacityGrams)}. Load or sell goods before adding more." : ""); }).AddThemeFontSizeOverride("font_size", 18);
        StationText(facility, "Plumbline · 200 t hold · 60 colonists · 4 vehicle slots");
        if (ServicesOpen)
        {
            // The pattern also matches a null Haven, so only a graduated Haven hides the Undock
            // button.
            if (_client.View.Haven is not { Graduated: true })
                OrderBtn(facility, () => "Undock" + Eta(ShipOrder.Undock), ShipOrder.Undock, "undocking");
        }
        else if (!Docked)
            OrderBtn(facility, () => "Dock at " + System.StationName + Eta(ShipOrder.Dock), ShipOrder.Dock, "docking at " + System.StationName).Name = "StationDockShip";
        if (InHomeSystem && !NoCollar) BuildStarterIntroduction(box);
        var sections = StationSections.Where(section => section != "Permits" || NpcStationServices.HasPermits(System)).ToArray();
        // One column per visible section keeps every tab on a single row.
        var tabs = new GridContainer { Name = "StationSections", Columns = sections.Length };
        tabs.AddThemeConstantOverride("h_separation", 6); tabs.AddThemeConstantOverride("v_separation", 6);
        box.AddChild(tabs); var group = new ButtonGroup();
        foreach (string section in sections)
        {
            var tab = Btn(tabs, section, () => SelectStationSection(section));
            tab.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; tab.ToggleMode = true; tab.ButtonGroup = group; tab.ButtonPressed = section == StationSection;
        }
        StationLive(box, () => StationTransactionPending ? "Transaction pending · waiting for the station receipt."
            : CurrentStationAccount is null ? "Waiting for your station account from the server."
            : ServicesOpen ? "Your inventory at this station · available from the start."
            : "Inventory is available to browse. Docking must be confirmed before any transaction.");
        switch (StationSection) { case "Hangar": BuildStationHangar(box); break; case "Cargo": BuildStationCargo(box); break; case "Trade": BuildStationMarket(box); break;
            case "Permits": if (NpcStationServices.HasPermits(System) && _client.View.Haven is not null) BuildHavenPermit(box);
                else { Heading(box, "Permit office"); StationText(box, "Your settlement permits are issued at " + HomeStationName + "."); } break; }
    }

    private void BuildStationHangar(VBoxContainer box)
    {
        var ship = StationCard(box, "Selected docked ship");
        StationText(ship, "Plumbline · unarmed construction ship\nReady for construction, surveying and cargo transport.");
        StationLive(ship, () => $"Aboard: {_client.View.Cargo.Settlers}/60 colonists · {_client.View.Cargo.Vehicles.Count}/4 vehicle slots\nResources: {Tons(_client.View.Cargo.TotalGrams)} / {Tons(200_000_000L)}");
        var hulls = CurrentStationAccount?.StoredHulls ?? Array.Empty<HullKind>();
        // Groups the stored hulls by kind, so two hulls of one kind read as "kind ×2".
        StationText(ship, hulls.Length == 0 ? "Stored hulls at this station: none." : "Stored hulls at this station: " + string.Join(", ", hulls.GroupBy(kind => kind).Select(group => $"{group.Key} ×{group.Count()}")));
        // Shown disabled, with an empty action, whenever hulls are stored.
        if (hulls.Length > 0) Btn(ship, "Stored hull controls · unavailable", () => { }, false);
        var hangar = StationCard(box, "Ground vehicle hangar");
        StationText(hangar, "Load or unload one owned vehicle at a time. Purchasing a vehicle places it in this station's hangar, not directly in the ship.");
        foreach (var spec in UnitCatalog.All)
        {
            var kind = spec.Kind;
            // Skips kinds that are not buildable, and kinds with none at the station and none
            // aboard.
            if (!UnitCatalog.IsBuildable(kind) || StationUnits(kind) == 0 && _client.View.Cargo.Vehicles.Count(v => v == kind) == 0) continue;
            Heading(hangar, spec.Name);
            StationLive(hangar, () => $"Station {StationUnits(kind):N0} · aboard {_client.View.Cargo.Vehicles.Count(v => v == kind):N0}");
            // Moves one vehicle per press. The button is disabled when none is stored, when every
            // vehicle slot is taken, or while transactions are blocked.
            StationButton(hangar, $"StationLoad{kind}", () => System.StationName == null ? "Load aboard Plumbline" : $"Load 1 at {System.StationName}", () => StationUnits(kind) == 0 || _client.View.Cargo.Vehicles.Count >= ShipCargo.VehicleSlots || !StationCanTransact, () => StationTransaction($"Loading 1 {spec.Name}", StationOp.LoadVehicle, (byte)kind, 1));
            StationButton(hangar, $"StationUnload{kind}", () => $"Unload at {System.StationName}", () => !_client.View.Cargo.Vehicles.Contains(kind) || !StationCanTransact, () => StationTransaction($"Unloading 1 {spec.Name}", StationOp.UnloadVehicle, (byte)kind, 1));
        }
        // The empty-hangar note appears only when no starter builder is waiting and nothing is
        // stored or aboard.
        if (!(CurrentStationAccount?.StarterBuilderWaiting ?? false) && (CurrentStationAccount?.GroundUnits.Sum() ?? 0) == 0 && _client.View.Cargo.Vehicles.Count == 0)
            StationText(hangar, "No ground vehicles at this station or aboard. Vehicle purchases are in Trade.", 0.65f);
        StationText(hangar, "On a planet, vehicles must be transferred into an owned compatible building before rolling out. The ship cannot deploy them directly.", 0.65f);
        Btn(hangar, "Vehicle purchases · Trade", () => SelectStationSection("Trade"));
    }
}
