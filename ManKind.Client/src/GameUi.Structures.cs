/*
 * Builds the player's structure list with health, repair and link controls, the contacts and chat
 * lists, the unit display toggles, and the lander export text, and turns statuses and command
 * results into player-facing messages. Structure rows read _client.Structures and _client.View,
 * and each button sends its command through Act with a log message. RepairPrice picks one of the
 * Repair pricing functions, and both the health line and the repair buttons use it through
 * HuskPrice. The display toggles hook UnitDisplay.Changed once and unhook it on TreeExiting;
 * refreshing sets their state without emitting signals. The lander helpers order export routes and
 * explain why a resupply run can't start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using ManKind.Net;
using ManKind.Sim.Simulation;

namespace ManKind.Client
{
    public partial class GameUi : CanvasLayer
    {
        /// <summary>
        /// An id not in _client.Structures gives the plain word "Structure".
        /// </summary>
        string StructureName(int id) => _client.Structures.TryGetValue(id, out var st) ? StructureName(st.Kind) : "Structure";


        /// <summary>
        /// Joins the phrase for each set flag, in a fixed order, with ", ". No flags gives an empty
        /// string; Unpowered with InputsMissing gives "unpowered, inputs missing".
        /// </summary>
        public static string StatusText(StructureStatus s)
        {
            var parts = new List<string>();
            if (s.HasFlag(StructureStatus.Disabled)) parts.Add("a husk at 0 HP: it runs nothing, and explodes 24 hours after it fell unless bought back");
            if (s.HasFlag(StructureStatus.CoreUnfinished)) parts.Add("its core isn't built");
            if (s.HasFlag(StructureStatus.PowerUnlinked)) parts.Add("no power link");
            if (s.HasFlag(StructureStatus.Unpowered)) parts.Add("unpowered");
            if (s.HasFlag(StructureStatus.Standby)) parts.Add("Off");
            if (s.HasFlag(StructureStatus.StorageFull)) parts.Add("storage full");
            if (s.HasFlag(StructureStatus.InputsMissing)) parts.Add("inputs missing");
            if (s.HasFlag(StructureStatus.GrowthPaused)) parts.Add("growth paused (housing full, or no Food 2 t and Water 2 t in reach)");
            return string.Join(", ", parts);
        }

        /// <summary>
        /// A structure with no damage entry, or an id no longer in _client.Structures, is reported
        /// as whole again. A husk shows its explosion countdown and either its buy-back price or
        /// its paid order. Otherwise HP is the catalog maximum minus Damage, floored at 0: 500 HP
        /// with 120 damage reads "HP 380 / 500".
        /// </summary>
        string HealthText(int id)
        {
            if (!_client.View.Damage.TryGetValue(id, out var h) || !_client.Structures.TryGetValue(id, out var st))
                return $"#{id} whole again";
            int hp = StructureCatalog.Get(st.Kind).Hp;
            if (h.IsHusk)
            {
                string order = h.HuskRepair
                    ? (h.Builders > 0 ? $" Paid: lifted at the next builder's second ({h.Builders} in reach)" : " Paid: 0 builders in reach")
                    : " Buy it back: " + HuskPrice(st.Kind, h);
                return $"#{id} Husk: explodes in {HuskLook.Countdown(h.HuskLeft)}.{order}";
            }
            // The repair rate shown is 10 HP/s per builder in reach; 3 builders read 30 HP/s.
            string repair = h.RepairLeft <= 0 ? "" : h.Builders > 0 ? $" · repairing, {h.Builders} builder(s), {h.Builders * 10} HP/s" : " · repair paid: waiting for a builder in reach";
            string mode = h.HuskRepair ? " · bought back" : "";
            return $"#{id} HP {Math.Max(0, hp - h.Damage):N0} / {hp:N0}{mode}{repair}";
        }

        /// <summary>
        /// For a non-husk, only the damage not yet under repair (Damage minus RepairLeft) is
        /// priced. A bought-back structure uses HuskRate, which includes materials; otherwise
        /// StructureCost gives credits with no materials. A husk's price comes from HuskOrder.
        /// </summary>
        static (long Price, ResourceAmount[] Materials) RepairPrice(StructureKind kind, PlayerView.StructureHealth h)
        {
            if (!h.IsHusk)
                return h.HuskRepair
                    ? ((long Price, ResourceAmount[] Materials))Repair.HuskRate(kind, h.Damage - h.RepairLeft)
                    : (Repair.StructureCost(kind, h.Damage - h.RepairLeft), Array.Empty<ResourceAmount>());
            return Repair.HuskOrder(kind, h.Damage, h.RepairLeft, h.HuskRepair);
        }

        static string HuskPrice(StructureKind kind, PlayerView.StructureHealth h)
        {
            var (price, materials) = RepairPrice(kind, h);
            // Material grams are divided by 1e6 and shown in tonnes with at most one decimal:
            // 2,500,000 g reads "2.5 t".
            return $"{price:N0} cr" + string.Concat(materials.Select(m => $", {m.Resource} {m.Grams / 1e6:0.#} t"));
        }

        /// <summary>Parking condition next to a docked unit. Empty at full health, as with structures.</summary>
        string SlotHealth(int structureId, int slot)
        {
            var slots = _client.View.Parking.FirstOrDefault(x => x.Id == structureId);
            // An unknown structure, an out-of-range slot, an empty slot or an undamaged vehicle
            // all give an empty string, so the caller can append the result unconditionally.
            if (slots == null || slot >= slots.Slots.Count) return "";
            var v = slots.Slots[slot];
            if (v == null || v.Damage <= 0) return "";
            int hp = UnitCatalog.Get(v.Kind).Hp;
            return $" · HP {hp - v.Damage} / {hp}" + (v.Repairing ? " · repairing, 5 HP/s" : "");
        }

        /// <summary>
        /// Does nothing with no owned structures or no terrain. selectedId only decides whether the
        /// operating toggle appears in each link row.
        /// </summary>
        void BuildStructureList(VBoxContainer box, int? selectedId = null)
        {
            var all = _client.Structures.Values.Where(st => st.Owner == PlayerId).OrderBy(st => st.Id).ToList();
            if (all.Count == 0 || Terrain == null) return;
            var view = _client.View;
            Heading(box, "Structures");
            Text(box, "Dismantling refunds 50% of the credits (all of it if unfinished; nothing for a husk) and frees the crew. A core goes last, and its stock is lost. " +
                      "A consumer draws from a core or a generator within 120 m; a generator pools into a core or stands alone. K shows your links.", 0.6f);
            foreach (var st in all.Where(st => StructureCatalog.IsValid(st.Kind)))
            {
                int id = st.Id;
                var status = view.Statuses.GetValueOrDefault(id);
                // A consumer with no link shows " · no power link" only when the status does not
                // already carry PowerUnlinked, because StatusText already says it in that case. A
                // producer shows its pool target or "standalone".
                string link = StructureCatalog.IsConsumer(st.Kind)
                    ? st.PowerLink > 0 ? $" · power from #{st.PowerLink}" : status.HasFlag(StructureStatus.PowerUnlinked) ? "" : " · no power link"
                    : StructureCatalog.IsProducer(st.Kind) ? st.PowerLink > 0 ? $" · pools into #{st.PowerLink}" : " · standalone" : "";
                // A non-core whose StockLink id no longer exists in _client.Structures is told to
                // relink.
                string stockLink = StructureCatalog.IsCore(st.Kind) ? "" : _client.Structures.ContainsKey(st.StockLink) ? $" · core #{st.StockLink}" : " · no core: its core is gone, relink it";
                var head = Text(box, $"#{id} {StructureName(st.Kind)}" + (st.Finished ? "" : " (building)") + stockLink + link + (status == 0 ? "" : " · " + StatusText(status)), 0.85f);
                head.Modulate = status != 0 ? LinkView.Glyph(status).Item2.Lightened(0.3f) : Colors.White;
                var actions = new HFlowContainer();
                box.AddChild(actions);
                Btn(actions, "Dismantle", () => Act($"#{id} dismantled", () => _client.Dismantle(id)), true);
                if (view.Damage.TryGetValue(id, out var h))
                {
                    Live(box, () => HealthText(id));
                    var repair = new HFlowContainer();
                    box.AddChild(repair);
                    // The damage not yet under a repair order; a Repair button appears only when
                    // this is positive.
                    int free = h.Damage - h.RepairLeft;
                    // An unbought husk gets only the buy-back button, and a husk already bought
                    // back gets no button here. Both buttons send the same RepairStructure
                    // command.
                    if (h.IsHusk && !h.HuskRepair)
                        Btn(repair, "Buy back (" + HuskPrice(st.Kind, h) + ")", () => Act("Buying the husk back", () => _client.RepairStructure(id)), true);
                    else if (free > 0)
                        Btn(repair, "Repair (" + HuskPrice(st.Kind, h) + ")", () => Act("Repairing", () => _client.RepairStructure(id)), true);
                }
                // Cores take no links, so they get no link row.
                if (StructureCatalog.IsCore(st.Kind)) continue;
                var linkRow = new HFlowContainer();
                box.AddChild(linkRow);
                var label = new Label { Text = $"#{id} links", CustomMinimumSize = new Vector2(70, 0) };
                label.Modulate = new Color(1, 1, 1, 0.55f);
                linkRow.AddChild(label);
                if (selectedId == null) BuildOperatingToggle(linkRow, st);
                if (StructureCatalog.HasPowerLink(st.Kind))
                {
                    bool producer = StructureCatalog.IsProducer(st.Kind);
                    // A producer is offered cores and a consumer is offered sources (cores and
                    // generators), all within 120 m. At most the four nearest are shown, with ties
                    // broken by id so the order stays stable.
                    foreach (var t in all.Where(t => t.Id != id && (producer ? StructureCatalog.IsCore(t.Kind) : StructureCatalog.IsSource(t.Kind)) && Terrain.Grid.Distance(t.Anchor, st.Anchor) <= 120)
                                         .OrderBy(t => Terrain.Grid.Distance(t.Anchor, st.Anchor)).ThenBy(t => t.Id).Take(4))
                    {
                        int to = t.Id;
                        Btn(linkRow, (producer ? "pool" : "power") + $"→#{to}", () => Act($"#{id} power linked to #{to}", () => _client.Relink(id, LinkKind.Power, to)), true);
                    }
                    if (st.PowerLink > 0)
                        Btn(linkRow, producer ? "Stand alone" : "Unlink", () => Act($"#{id} power unlinked", () => _client.Relink(id, LinkKind.Power, -1)), true);
                }
                // Every other core within 120 m is offered as a stock link, without the four-item
                // limit used for power links.
                foreach (var c in all.Where(c => StructureCatalog.IsCore(c.Kind) && c.Id != id && Terrain.Grid.Distance(c.Anchor, st.Anchor) <= 120))
                {
                    int coreId = c.Id;
                    Btn(linkRow, $"core→#{coreId}", () => Act($"#{id} uses core #{coreId}", () => _client.Relink(id, LinkKind.Stock, coreId)), true);
                }
                // A row holding only its label has no controls, so it is freed.
                if (linkRow.GetChildCount() == 1) linkRow.QueueFree();
            }
        }

        /// <summary>
        /// Changes when any contact's relation changes, when a new player speaks in chat, or when
        /// the Haven signature changes. Chat ids are distinct and sorted, so new lines from known
        /// speakers do not change it.
        /// </summary>
        string SocialSignature() =>
            string.Join(",", _client.View.Contacts.Select(c => $"{c.PlayerId}{c.Relation}")) + "|" +
            string.Join(",", _client.ChatLines.Select(l => l.PlayerId).Distinct().OrderBy(x => x)) + "|" + HavenSignature();

        void BuildSocial(VBoxContainer box)
        {
            var view = _client.View;
            Heading(box, "Contacts");
            // Players in Haven are not told they can send credits to friends.
            Text(box, view.Haven == null
                ? "Mark players as friends or enemies. You can send credits to friends. Press Enter to chat with everyone in your current star system."
                : "Mark players as friends or enemies. Press Enter to chat with everyone in your current star system.", 0.6f);
            if (view.Haven != null) HavenLive(box, h => HavenPresentation.Gifts(h, h.NowUnixMs));
            if (view.Contacts.Count == 0)
                Text(box, "No contacts yet.", 0.6f);
            // Relations sort in enum order, then by name. Gift buttons are added only for friends.
            foreach (var contact in view.Contacts.OrderBy(c => c.Relation).ThenBy(c => c.Name))
            {
                var row = Row(box);
                var label = new Label { Text = contact.Name + " · " + contact.Relation.ToString().ToLowerInvariant(), CustomMinimumSize = new Vector2(170, 0) };
                label.Modulate = contact.Relation == Relation.Friend ? new Color(0.6f, 1, 0.7f) : new Color(1, 0.6f, 0.5f);
                row.AddChild(label);
                int pid = contact.PlayerId; string name = contact.Name;
                if (contact.Relation == Relation.Friend) BuildHavenGiftButtons(row, pid, name);
                Btn(row, "Remove", () => Act(name + " removed", () => _client.SetRelation(pid, name, Relation.Neutral)), true);
            }
            var known = view.Contacts.Select(c => c.PlayerId).ToHashSet();
            // Takes chat speakers who are neither the player nor a contact and keeps each one's
            // last line. GroupBy keeps groups in the order each speaker first appeared, so
            // TakeLast(10) keeps the ten whose first line came latest.
            var others = _client.ChatLines.Where(l => l.PlayerId != PlayerId && !known.Contains(l.PlayerId))
                .GroupBy(l => l.PlayerId).Select(g => g.Last()).TakeLast(10).ToList();
            if (others.Count > 0) Heading(box, "Recently in chat");
            foreach (var line in others)
            {
                var row = Row(box);
                row.AddChild(new Label { Text = line.Name, CustomMinimumSize = new Vector2(170, 0) });
                Btn(row, "Friend", () => Act(line.Name + " is a friend", () => _client.SetRelation(line.PlayerId, line.Name, Relation.Friend)), true);
                Btn(row, "Enemy", () => Act(line.Name + " marked as enemy", () => _client.SetRelation(line.PlayerId, line.Name, Relation.Enemy)), true);
            }
        }

        /// <summary>
        /// A result without a message of its own falls back to the enum name.
        /// </summary>
        public static string Describe(CommandResult r) => r switch
        {
            CommandResult.NoPermit => "your Haven permit has ended: extend it at Haven Station",
            CommandResult.Graduated => "graduates cannot build in Haven or buy its permits",
            CommandResult.GraduationRequired => "confirm early graduation before leaving Haven",
            CommandResult.TradeRestricted => "player trading requires both players to have graduated",
            CommandResult.GiftLimit => "your initial graduate gift allowance is exhausted; check Social for its end date and credits left",
            CommandResult.NotEnoughCredits => "not enough credits",
            CommandResult.NotEnoughSettlers => "not enough settlers (idle ones here, or aboard the hovering ship within 150 m)",
            CommandResult.InvalidPlacement => "can't build or move there",
            CommandResult.NoCoreInRange => "no core of yours within 120 m",
            CommandResult.NoBuilderInRange => "no builder in range (the hovering ship for the starter kit, a Ground Builder for everything)",
            CommandResult.NotEnoughResources => "not enough resources (in the core it links to; for a Command Core, in the hovering ship's hold within 150 m and your cores within 120 m together)",
            CommandResult.TechLocked => "not researched yet",
            CommandResult.AlreadyKnown => "already researched",
            CommandResult.ShipNotLanded => "the ship has no surface destination yet",
            CommandResult.ShipAlreadyLanded => "the ship is already on the surface",
            CommandResult.CargoFull => "no room (hold, settlers, vehicle slots or storage)",
            CommandResult.QueueFull => $"the queue is full",
            CommandResult.ContractDone => "contract already delivered",
            CommandResult.NoSuchContract => "that contract has expired",
            CommandResult.NoPath => "can't go there",
            CommandResult.NotTraded => "not traded here",
            CommandResult.DepositShareFull => "deposit share full: at most 4 Extractors on titanium in Haven, or 3 structures on one Runnel deposit; others need room too",
            CommandResult.NotDocked => "dock at the station first",
            CommandResult.NotHere => "go to the ship’s environment to use this command",
            CommandResult.NotCharted => "uncharted: send a ship into this system first",
            CommandResult.Busy => "already committed (moving between environments or jumping)",
            CommandResult.HangarFull => "no room: the station's hangars hold 8 of your hulls",
            CommandResult.ClassTooLarge => "too large: a Vehicle Workshop builds and an Outpost Core parks small vehicles only; Landers are built at an Assembly Plant and park in a Vehicle Bay or a Command Core",
            CommandResult.BayOccupied => "vehicles are parked in it: undock them first",
            CommandResult.NotRunning => "it isn't running (unpowered, unlinked, on Standby, a husk at 0 HP, or its core unbuilt); nothing new links to a husk, and undocking still works",
            CommandResult.NoDeposit => "no deposit under it: an extractor must stand over one",
            CommandResult.Unsurveyed => "survey the whole footprint first: move your construction ship or scout into range",
            CommandResult.OutOfRange => "out of range: a link reaches 120 m",
            CommandResult.HousingFull => "not enough free housing: build a Habitat, or keep them aboard to crew buildings near the ship",
            CommandResult.LinkFull => $"Depot cap: a core takes {StructureCatalog.Get(StructureKind.Depot).MaxPerCore} Depots (a Large Depot or another core adds room)",
            CommandResult.RateLimited => "skipped: you're sending orders very fast",
            CommandResult.CityWarded => "civilian buildings stand outside the faction wards",
            CommandResult.CityLimit => "your city on this planet is at another core: build within 120 m of it",
            CommandResult.VehicleInTheWay => $"a vehicle is in the way, under it or walled in by it: move it, or build a little further on (a vehicle left idle for {IdleMinutes} minutes is moved aside)",
            _ => r.ToString()
        };

        /// <summary>One toggle for a whole class of units.</summary>
        void AddDisplayButtons()
        {
            // Both fields are cleared first, so in space, where no buttons are made, a refresh
            // cannot touch buttons from an earlier layout.
            _warUnitsButton = _civilUnitsButton = null;
            if (InSpace) return;
            _warUnitsButton = DisplayButton(true);
            _civilUnitsButton = DisplayButton(false);
            // Subscribing only once stops repeated rebuilds from stacking handlers. TreeExiting
            // unsubscribes and resets the flag, so a later re-entry hooks again.
            if (!_displayHooked)
            {
                _displayHooked = true;
                UnitDisplay.Changed += RefreshDisplayButtons;
                TreeExiting += () => { UnitDisplay.Changed -= RefreshDisplayButtons; _displayHooked = false; };
            }
            RefreshDisplayButtons();
        }

        Button DisplayButton(bool military)
        {
            // The button's action toggles the class and logs whatever UnitDisplay.Toggle returns.
            var b = Btn(_navigationRow, military ? "War units" : "Civil units", () => Log(UnitDisplay.Toggle(military)), true);
            b.Name = military ? "ShowWarUnits" : "ShowCivilUnits";
            b.ToggleMode = true;
            b.TooltipText = military ? "Show or hide war units (the Gun Rover) · F7" : "Show or hide civil units · F8";
            return b;
        }

        void RefreshDisplayButtons()
        {
            // SetPressedNoSignal matches the pressed state to UnitDisplay without emitting the
            // toggle signal. Freed buttons are skipped.
            if (_warUnitsButton != null && GodotObject.IsInstanceValid(_warUnitsButton)) _warUnitsButton.SetPressedNoSignal(UnitDisplay.ShowMilitary);
            if (_civilUnitsButton != null && GodotObject.IsInstanceValid(_civilUnitsButton)) _civilUnitsButton.SetPressedNoSignal(UnitDisplay.ShowCivilian);
        }

        // --- Exports ---

        /// <summary>Landers ordered parked ones first, then idle ones, then by running time left, then by id.</summary>
        static List<PlayerView.LanderView> LandersSoonestFirst(PlayerView v) =>
            v.Landers.OrderBy(l => l.LandedUnit != 0 ? 0 : 1).ThenBy(l => l.Idle ? 0 : 1).ThenBy(l => l.RunsLeft).ThenBy(l => l.Id).ToList();

        /// <summary>The parked Lander whose unit this is. Null for a Lander that is flying, or a unit that isn't one.</summary>
        PlayerView.LanderView WaitingRouteOf(int unitId) =>
            unitId <= 0 ? null : _client.View.Landers.FirstOrDefault(l => l.Idle && l.LandedUnit == unitId);

        /// <summary>
        /// Under 60 s reads "under a minute", under an hour reads whole minutes (125 → "2 min"),
        /// and longer reads hours and zero-padded minutes (3725 → "1 h 02 min").
        /// </summary>
        static string RunsFor(int seconds)
        {
            if (seconds < 3600) return seconds < 60 ? "under a minute" : $"{seconds / 60} min";
            return $"{seconds / 3600} h {seconds % 3600 / 60:00} min";
        }

        /// <summary>
        /// RunsLeft of 0 or less on a running lander means its final trip is under way.
        /// </summary>
        static string ExportRunLine(PlayerView.LanderView x) =>
            x.Idle ? "Waiting at its core" : x.RunsLeft <= 0 ? "Last trip under way: then it lands at its core" : $"Runs {RunsFor(x.RunsLeft)} more";

        /// <summary>Why a resupply run can't start now, or null when it can.</summary>
        string ResetRefusal(PlayerView.LanderView x)
        {
            // Only idle landers are checked; a running one always returns null. The checks run in
            // order, so the first one that fails gives the message.
            if (!x.Idle) return null;
            if (_client.View.UnitCargo.ContainsKey(x.LandedUnit)) return "Loaded: unload it first";
            if (_client.View.UnitDamage.ContainsKey(x.LandedUnit)) return "Damaged: repair needs a Vehicle Bay or a Command Core";
            // The position difference is scaled by the grid Radius to get metres. A missing
            // terrain, unit or core is reported as out of reach, the same as a distance over 60 m.
            if (Terrain == null || !_client.Units.TryGetValue(x.LandedUnit, out var u) || !_client.Structures.TryGetValue(x.Core, out var core) || (_client.PositionOf(u) - Terrain.Grid.CellCenter(core.Anchor)).Length * Terrain.Grid.Radius > 60)
                return "Out of reach: drive it within 60 m of its core";
            if (!System.Trades(x.Resource)) return "The station no longer buys it: recall the route";
            return null;
        }
    }
}
