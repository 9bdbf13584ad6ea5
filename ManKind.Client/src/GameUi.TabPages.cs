/*
 * Fills the Contracts, Travel, Build and Research tab pages of the game UI, each by appending
 * controls to a given VBoxContainer through the shared helpers Heading, Text, Row, Btn, Live,
 * HavenLive and OrderBtn. Every page reads `_client` and its `View`, and shows a different message
 * depending on whether the player is docked, which system they are in, which technologies they
 * know and what state each gate is in. Buttons either raise UI events, switch tabs, or send orders
 * and station trades through `_client`. Labels and handlers that must follow changing state are
 * passed as lambdas rather than fixed strings.
 */
using Godot;
using System;
using System.Linq;
using ManKind.Net;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Station;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Client;

public partial class GameUi : CanvasLayer
{
    /// <summary>
    /// Lists the delivery contract board, or only a loading line while `_client.Contracts` is still
    /// null. Deliver buttons exist for every undelivered contract but are enabled only while
    /// `ServicesOpen` holds.
    /// </summary>
    private void BuildContracts(VBoxContainer box)
    {
        Heading(box, "Delivery contracts");
        var bd = _client.Contracts;
        if (bd == null) { Text(box, "Loading…", 0.85f); return; }
        Text(box, "Deliveries use goods aboard your ship. A new board every game day (one real hour); each contract pays once per player, well above market price.", 0.6f);
        var inService = ServicesOpen;
        if (!inService)
        {
            // Picks one of three reasons services are closed: not docked at all, docked but the
            // undock is due (`Leaving`), or docked and still waiting for the station to confirm.
            var notice = Text(box, !Docked
                ? "Not docked: deliveries are made at " + System.StationName + "."
                : Leaving
                    ? "Leaving " + System.StationName + ": your ship's undock is due, so deliveries have closed."
                    : "Docking at " + System.StationName + "… deliveries open as soon as the station confirms you are docked.", 1f);
            notice.Modulate = new Color(1f, 0.75f, 0.45f, 1f);
        }
        foreach (var c in bd.Contracts)
        {
            // A contract whose id appears in the board's `Done` set has already been paid to this
            // player.
            var done = bd.Done.Contains(c.Id);
            var row = Row(box);
            row.AddChild(new Label { Text = $"{Tons(c.Grams)} {Res(c.Resource)} → " +
                $"{c.Reward:N0} credits", CustomMinimumSize = new Vector2(250, 0) });
            // `continue` skips the Deliver button, so a finished contract shows only the green
            // label and cannot be submitted again.
            if (done) { var d = new Label { Text = "delivered" }; d.Modulate = new Color(0.6f, 1f, 0.6f, 1f); row.AddChild(d); continue; }
            // The lambdas capture `c`; in C# a foreach variable is fresh on every iteration, so
            // each button fulfils its own contract id.
            Btn(row, "Deliver", () => ActTransaction(
                $"delivered {Tons(c.Grams)} {c.Resource} for {c.Reward:N0} credits",
                () => _client.StationTrade(StationOp.Fulfill, 0, c.Id)), inService);
        }
    }

    /// <summary>
    /// Builds the Travel page from the current system's `SpaceLayout`. Land and Jump orders are
    /// built from layout indices, not from planet or gate ids.
    /// </summary>
    private void BuildTravel(VBoxContainer box)
    {
        ulong techs = _client.View.Techs; var layout = SpaceLayout.Of(System);
        Heading(box, $"{System.Name} system · {System.Region}");
        // The page still renders when the selected hull is elsewhere, but the per-planet send
        // buttons further down are then left out.
        if (!_client.ShipHere(_client.SelectedHull))
        {
            Text(box, "Your ship is elsewhere. Go to it from Fleet to give flight orders.", 0.8f);
        }
        Btn(box, "Open galaxy map", () => { BrowseGalaxyRequested?.Invoke(); });

        // The introduction hints only appear in the home system and only for hulls that use a
        // collar.
        if (InHomeSystem && !NoCollar)
        {
            var stage = _client.View.Introduction;
            // The two early introduction stages point back to the Station tab's guide.
            if (stage == StarterIntroduction.CollectBuilder || stage == StarterIntroduction.Undock)
            {
                Text(box, "Select the station to start your first flight: dock, load your Ground Builder, then undock.", 0.85f);
                // A persistent route back into the guided demo, even out of the purchase view.
                Btn(box, "Open the Station guide", () => SelectTab("Station", false));
            }
            else if (_client.View.Introduction == StarterIntroduction.Complete && techs == 0ul)
            {
                // Shown once the introduction is complete while `techs` is still zero.
                Text(box, "View a surface to look around. Send your ship to that planet from Navigation, then use Fleet’s Go to when it arrives. Choose a surface destination, select the hovering ship, and build your first Outpost Core within 150 m.", 0.85f);
                // The checklist button is only added when a tutorial view exists.
                if (Tutorial != null) Btn(box, "Open first-colony checklist", ShowTutorial);
            }
        }

        // The help text depends on three conditions: whether the system has a station, whether the
        // hull is collarless, and whether it is docked. The docked variants drop the H hint and
        // describe what a right-click on the hub does while docked.
        Text(box, !System.HasStation
            ? "No NPC station in this system. Select a planet to inspect its surface or right-click open space to move. H holds your ship in place."
            : NoCollar
            ? (Docked
                ? "A Heavy hull never uses a collar or lands: a right-click on the station, on its hub or on an arm, parks it in the hangars (while you are docked it keeps your ship where it is). Right-click anywhere else to fly there; U undocks."
                : "A Heavy hull never uses a collar or lands: a right-click on the station, on its hub or on an arm, parks it in the hangars. Right-click anywhere else to fly there; H holds, U undocks.")
            : (Docked
                ? "Select a planet to view its surface; right-click an arm of the station to dock at that arm's collar (while you are docked, a right-click on its hub keeps your ship where it is; from the hangars, the ship card's Visit goes to the collar that docks soonest); Ctrl + right-click the station to park in its hangars. Right-click anywhere else to fly there; U undocks."
                : "Select a planet to view its surface; right-click the station to dock at a collar (on an arm: that arm's collar); Ctrl + right-click it to park in its hangars. Right-click anywhere else to fly there; H holds, U undocks."),
            0.6f);
        // Dock and Park are offered whenever a station exists and the ship is not docked. Labels
        // are passed as functions so the `Eta` part can change after the button is built.
        if (System.HasStation && !Docked)
        {
            OrderBtn(box, () => "Dock at " + System.StationName + Eta(ShipOrder.Dock), ShipOrder.Dock,
                "docking at " + System.StationName);
            OrderBtn(box, () => "Park in " + System.StationName + "'s hangars" + Eta(ShipOrder.Park), ShipOrder.Park,
                "parking in " + System.StationName + "'s hangars");
        }
        foreach (var sp in layout.Planets)
        {
            var body = sp.Body;
            var def = Worlds.ById(body.PlanetId);
            // Each resource is followed by as many '●' as its value cast to int, so a value of 3
            // gives "●●●".
            var res = string.Join(", ", def.Resources.Select(kv => Res(kv.Key) + " " + new string('●', (int)kv.Value)));
            Text(box, $"{body.Name} · radius {def.Radius:0} m · {def.Biome} · {res}", 0.8f);
            Btn(box, "View surface · " + body.Name, () => BrowsePlanetRequested?.Invoke(body.PlanetId));
            if (_client.ShipHere(_client.SelectedHull))
            {
                var to = OrderBtn(box, () => $"Send hull #{_client.SelectedHull} to {body.Name}{Eta(ShipOrder.Land(sp.Index))}",
                    ShipOrder.Land(sp.Index), "sending ship to " + body.Name);
                // Godot node names may not contain '.', so a planet id such as "a.b" gives the
                // node name "TravelShipTo_a_b".
                to.Name = "TravelShipTo_" + body.PlanetId.Replace('.', '_');
            }
        }
        Heading(box, "Gates");
        // The live gate notice needs both a permit-issuing station in this system and a non-null
        // Haven view.
        if (NpcStationServices.HasPermits(System) && _client.View.Haven != null)
            HavenLive(box, h => HavenPresentation.GateNotice(h, h.NowUnixMs));
        foreach (var gate in System.Gates)
        {
            // One state per gate drives its branch: no destination (awake or dormant), open,
            // closed by the home permits, or still locked by technology.
            var w = HavenPresentation.GateState(_client.View, System, gate);
            if (gate.GateTo == null)
            {
                // When `WakeTech` is 0, `wake` is empty and the dormant text omits the "It stirs
                // once you know" clause.
                var wake = gate.WakeTech == 0 ? "" : TechCatalog.Get(gate.WakeTech).Name;
                // Its wake technology is complete, so do not present the generic
                // "awaiting" case as though the player has not unlocked it.
                Text(box, w == GateState.Awake
                    ? gate.Name + ": awake. Your " + wake + " is complete and it answers your ship, but nothing answers from the other side yet: Tech Level 4 is the next part of the game."
                    : gate.Name + ": dormant." + (wake == "" ? "" : " It stirs once you know " + wake + "."), 0.7f);
                // Gates without a destination end here, because the branches below need a
                // destination system.
                continue;
            }
            var to = StarSystems.ById(gate.GateTo);
            if (w == GateState.Open)
            {
                // The extra carry hint appears only when `FuelNeeded` exceeds five times `T`.
                var need = GateRules.FuelNeeded(System, to);
                var fuel = $"5 t {Res(gate.GateFuel)} per transit"
                    + (need > 5 * T ? $"; carry {need / T} t to set off (the way home too)" : "");
                // Avoids naming the destination twice when the gate's name already contains it.
                var where = gate.Name.Contains(to.Name) ? gate.Name : gate.Name + " to " + to.Name;
                // The order is built once and reused by both the label lambda and the button.
                var jumpOrder = ShipOrder.Jump(layout.IndexOf(gate.Id));
                // The carried amount indexes cargo `Grams` by the gate's fuel resource, cast to
                // int.
                OrderBtn(box, () => $"Jump to {to.Name}{Eta(jumpOrder)} · {where} · {fuel} · you carry {Tons(_client.View.Cargo.Grams[(int)gate.GateFuel])}",
                    jumpOrder, "jumping to " + to.Name);
            }
            else if (HavenPresentation.IsGateClosed(_client.View, System, gate))
            {
                // A gate closed by the permit system is reported as temporary; this system is then
                // the whole playable area.
                Text(box, $"{gate.Name}: closed for now. Beyond it lies {to.Name}, where the Tech Level {to.TechLevel} resources are; {System.Name} is the whole game until it reopens.", 0.6f);
            }
            else
            {
                // A destination with no entry technology falls back to requiring the full previous
                // tech level.
                var what = to.EntryTech != 0 ? TechCatalog.Get(to.EntryTech).Name : $"all of Tech Level {to.TechLevel - 1}";
                Text(box, $"{gate.Name}: closed. It opens with {what}; beyond it lies {to.Name}, where the Tech Level {to.TechLevel} resources are.", 0.6f);
            }
        }
    }

    /// <summary>
    /// Shows structures the current constructor could place, grouped by tech level, followed by the
    /// construction queue. Without a constructor selected it shows only a hint and returns.
    /// </summary>
    private void BuildBuildMenu(VBoxContainer box)
    {
        if (!CanBuildFromSelection)
        {
            Text(box, "Select your Ground Builder or hovering construction ship to issue a build order.", 0.85f);
            return;
        }
        var v = _client.View;
        Heading(box, HasGroundBuilder ? "Ground Builder / 60 m range" : "Plumbline / 150 m range");
        Text(box, "Choose a structure, then click terrain near your constructor. T rotates / Esc cancels.", 0.8f);
        Live(box, () => SurfaceWorkforceSummary() + $" · {_client.View.Cargo.Settlers:N0} colonists aboard").Name = "BuildWorkforceSummary";
        Text(box, "Construction reserves workers from free colonists here, or the stationary ship within 150 m. Turning a producing building off frees its operating crew; restarting needs its full crew free on this planet.", 0.7f);
        // Keeps only structures that the system allows, that are not retired and that are not
        // withheld. Tech 0 forms group 0 ("Starter kit"), and groups are listed in ascending
        // level.
        foreach (var group in StructureCatalog.All
            .Where(s => System.Allows(s.Tech) && !s.Retired && !Withheld(s.Tech))
            .GroupBy(s => s.Tech == 0 ? 0 : TechCatalog.Get(s.Tech).Level).OrderBy(g => g.Key))
        {
            Heading(box, group.Key == 0 ? "Starter kit" : $"Tech Level {group.Key}");
            var grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            grid.AddThemeConstantOverride("h_separation", 8); grid.AddThemeConstantOverride("v_separation", 8);
            box.AddChild(grid);
            foreach (var s in group)
            {
                var known = TechCatalog.Knows(v.Techs, s.Tech);
                // A plain construction ship can only build structures marked `ShipCanBuild`; a
                // Ground Builder can build any of them.
                var ship = HasGroundBuilder || s.ShipCanBuild;
                var card = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(205, 0) };
                grid.AddChild(card);
                var btn = Btn(card, s.Name, () =>
                {
                    // Rechecked at click time, because the selection can change after the page is
                    // built while the button stays enabled.
                    if (!CanBuildFromSelection || (!HasGroundBuilder && !s.ShipCanBuild)) return;
                    BuildSelected?.Invoke((int)s.Kind);
                }, known && ship);
                btn.Alignment = HorizontalAlignment.Left;
                // The tooltip gives costs and crew, then the first unmet requirement: the missing
                // technology before the missing Ground Builder.
                btn.TooltipText = $"{s.CostCredits:N0} cr{Costs(s.CostResources)}\nAssign {s.CrewSettlers} workers / {Duration(s.BuildSeconds)}" + (!known ? "\nRequires " + TechCatalog.Get(s.Tech).Name : (!ship ? "\nSelect a Ground Builder" : ""));
                var cost = new Label { Text = $"{s.CostCredits:N0} cr{Costs(s.CostResources)}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
                cost.AddThemeFontSizeOverride("font_size", 12); cost.AddThemeColorOverride("font_color", CommandTheme.Muted); card.AddChild(cost);
                // Produced power takes precedence: a structure with both values shows only "+N
                // power".
                var power = s.PowerProduced > 0 ? $" / +{s.PowerProduced} power" : s.PowerUsed > 0 ? $" / {s.PowerUsed} power" : "";
                var detail = new Label { Text = !known ? "Requires " + TechCatalog.Get(s.Tech).Name : !ship ? "Ground Builder required" : $"{Duration(s.BuildSeconds)} / {s.CrewSettlers} workers{power}", AutowrapMode = TextServer.AutowrapMode.WordSmart };
                detail.AddThemeFontSizeOverride("font_size", 12); detail.AddThemeColorOverride("font_color", known && ship ? CommandTheme.White : CommandTheme.Muted); card.AddChild(detail);
            }
        }
        Heading(box, "Construction queue");
        Live(box, () => _client.View.Constructions.Count == 0 ? "No structures under construction."
            : string.Join("\n", _client.View.Constructions.Select(c =>
            {
                // `Math.Max` guards a zero build time. With BuildSeconds 120 and Remaining 30, pct
                // is 100 - 3000/120 = 75.
                var spec = StructureCatalog.Get(c.Kind); var pct = 100 - 100 * c.Remaining / Math.Max(1, spec.BuildSeconds);
                // Ceiling division by the number of builders: Remaining 30 with 4 builders gives
                // (30+3)/4 = 8. With no builders it shows "waiting for a builder" and skips the
                // division.
                return $"{spec.Name} #{c.Id} / {pct}% / " + (c.Builders > 0 ? Duration((c.Remaining + c.Builders - 1) / c.Builders) + " left" : "waiting for a builder");
            })));
        Text(box, "Place colony buildings within 120 m of a core. Extractors need a deposit. The placement overlay checks terrain, resources and power.", 0.6f);
    }

    /// <summary>
    /// Lists every tech level with a suffix for gate restrictions, then one row per technology with
    /// a status note or a Research button, and ends with a milestone message for the highest
    /// completed level.
    /// </summary>
    private void BuildResearch(VBoxContainer box)
    {
        var v = _client.View;
        // Progress is capped at the tech's `LabSeconds`, so the display never exceeds its total.
        // Without a lab it shows the lab's power requirement instead.
        Heading(box, "Research"); Live(box, () => $"Studying: {(v.ResearchTarget == 0 ? "idle" : TechCatalog.Get(v.ResearchTarget).Name)} / {(v.ResearchLabs > 0 ? $"powered, {Math.Min(v.ResearchProgress[(int)v.ResearchTarget], TechCatalog.Get(v.ResearchTarget).LabSeconds):N0} / {TechCatalog.Get(v.ResearchTarget).LabSeconds:N0} lab s"
            : $"need {StructureCatalog.Get(StructureKind.ResearchLab).PowerUsed} power")}");
        Text(box, "Research needs a powered lab and keeps running while you're away. Several labs work together. Resource costs come from one of your cores on this planet, and payment and progress stay with this planet.", 0.6f);
        foreach (var level in TechCatalog.Levels)
        {
            // Only counts as "beyond the gate" when this level lies above the system's tech level
            // and the player isn't held behind a closed gate. Every system of a lower tech level
            // must also be open to the player, not beyond a closed gate.
            var beyondGate = level > System.TechLevel && !HavenPresentation.BeyondClosedGate(v, System)
                && StarSystems.All.Where(s => s.TechLevel < level).All(s => !HavenPresentation.BeyondClosedGate(v, s));
            // Any level above the system's tech level is out of reach here; `beyondGate` only
            // refines the reason shown.
            var awaitingGate = level > System.TechLevel;
            var why = System.Region != SystemRegion.PvP ? "requires PvP" : $"requires a TL{level} system";
            Heading(box, (level == 1 ? "Tech Level 1" : level == 2 ? "Tech Level 2 (frontier)" : level == 3 ? "Tech Level 3 (deep space)" : $"Tech Level {level}")
                + (beyondGate ? " · beyond the gate" : awaitingGate ? " · " + why : ""));
            // The first entry of `TechCatalog.All` is skipped.
            foreach (var t in TechCatalog.All.Skip(1).Where(t => t.Level == level))
            {
                var row = Row(box);
                var known = TechCatalog.Knows(v.Techs, t.Id);
                var ready = TechCatalog.Available(v.Techs, t.Id);
                var lock_ = t.Level >= 2 && t.IsBranch ? $"needs all of TL{t.Level - 1}" : "locked";
                // The first matching note wins: known, researching, beyond the gate, the regional
                // reason, then the lock text. An empty note means the tech is available and gets a
                // Research button.
                var note = known ? "known" : v.ResearchTarget == t.Id ? "researching" : beyondGate ? "beyond the gate" : awaitingGate ? why : ready ? "" : lock_;
                // The prerequisite name is added only for the plain "locked" note, not for the
                // branch message, and only when a prerequisite exists that is not yet known.
                var wall = note == "locked" && t.Requires != 0 && !TechCatalog.Knows(v.Techs, t.Requires)
                    ? " · needs " + TechCatalog.Get(t.Requires).Name : "";
                var name = new Label { Text = (t.IsBranch ? "◆ " : "  ") + t.Name + $" · {t.CostCredits} cr{Costs(t.CostResources)} · {t.LabSeconds / 60} lab-min" + wall };
                // Unknown techs at a level above this system are drawn at half opacity.
                name.Modulate = (beyondGate || awaitingGate) && !known ? new Color(1f, 1f, 1f, 0.5f) : Colors.White;
                name.CustomMinimumSize = new Vector2(300, 0);
                name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                row.AddChild(name);
                if (note != "") { var l = new Label { Text = note }; l.Modulate = known ? new Color(0.6f, 1f, 0.6f, 1f) : new Color(1, 1, 1, 0.6f); row.AddChild(l); }
                else Btn(row, "Research", () => BeginResearch(t), true);
            }
        }
        // `tl` selects the closing message.
        var tl = TechCatalog.HighestCompleteLevel(v.Techs);
        // `Math.Max` clamps the end time to now, so an expired permit is shown as now-to-now
        // rather than a negative span.
        if (v.Haven != null && tl == 0)
            HavenLive(box, h => "The home permit runs out: "
                + HavenPresentation.Remaining(Math.Max(h.NowUnixMs, h.EndOfCoverUnixMs), h.NowUnixMs));
        if (v.Haven != null && tl == 1)
        {
            HavenLive(box, h => HavenPresentation.GateNotice(h, h.NowUnixMs)).Modulate = new Color(0.75f, 0.75f, 1f, 1f);
            // Returning here means the Tech Level 1 text below only appears when there is no Haven
            // view.
            return;
        }
        if (tl >= 3) Text(box, "Tech Level 3 complete: the Far Gate in Gloam Verge stirs. Nothing answers from beyond it yet.", 1f).Modulate = new Color(0.75f, 0.75f, 1f, 1f);
        else if (tl == 2) Text(box, "Tech Level 2 complete: the Deep Gate to Gloam Verge is open (hydrogen for fuel).", 1f).Modulate = new Color(0.75f, 0.75f, 1f, 1f);
        else if (tl == 1) Text(box,
            HavenPresentation.HavenExitsClosed(v)
                ? "Tech Level 1 complete. Every " + HomeName + " building is yours. Its regional gates are closed for now."
                : "Tech Level 1 complete. The " + HomeName + " regional gates are open. Inspect the galaxy map for routes and fuel needs.", 1f).Modulate = new Color(0.75f, 0.75f, 1f, 1f);
    }

}
