/*
 * Builds the section pages for export routes, the fleet, docked ships, a pool's food reserve, the
 * permit office and Haven credit gifts. Each row registers closures in _live and _liveButtons that
 * recompute its text, caption and disabled state from _client.View, so a page built once keeps up
 * with the server. The signature methods put the layout-relevant state into one string, which is
 * handed to Rebuild together with a page builder. Orders go through Act or ActTransaction, and
 * their explain callbacks turn refusal codes into reasons; a null reason falls back to
 * CompleteCommand's generic description. RefreshHavenNotices removes duplicate notices through
 * _havenNotices for the session and through NoticesSeen across sessions.
 */
using Godot;
using ManKind.Net;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Station;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using System;
using System.Linq;
using System.Collections.Generic;

namespace ManKind.Client
{
    public partial class GameUi : CanvasLayer
    {
        /// <summary>
        /// Raised with an environment id when the player asks to move the camera there, from a
        /// fleet card's Go to button or the Follow button.
        /// </summary>
        public event Action<string> CameraToRequested;
        /// <summary>
        /// Raised after SelectedHull has been set to the chosen hull, so handlers read the new
        /// selection.
        /// </summary>
        public event Action SelectSpaceShipRequested;

        /// <summary>
        /// Environment id the Follow button moves the camera to; null hides the button.
        /// </summary>
        public string FollowDestination
        {
            get;
            set;
        }

        /// <summary>
        /// Status line for a Lander waiting on its export route.
        /// </summary>
        private string WaitingLine(PlayerView.LanderView lander)
        {
            // A non-null refusal means a reset is not allowed right now.
            string mark = ResetRefusal(lander);
            // Only the text before the first colon of the refusal is shown as a short label;
            // "Reset" is shown when a reset is allowed.
            return $"Waiting: export route ({lander.Resource}) · "
                + (mark != null ? mark[..mark.IndexOf(':')] : "Reset");
        }

        // The button says what a reset will do: an idle lander restarts at once.
        private static string ResetCaption(PlayerView.LanderView lander) =>
            lander.Idle ? "Reset" : "Reset (24 h)";

        /// <summary>
        /// The explain callback covers three refusal codes and returns null for the rest, so
        /// CompleteCommand falls back to its generic description for those.
        /// </summary>
        private void ResetExportRoute(int routeId)
        {
            Act(
                $"export route #{routeId} reset",
                () => _client.ResetExportRoute(routeId),
                completed: null, explain: (result) => result switch
                {
                    CommandResult.NotDocked => "out of reach: drive its Lander within 60 m of its core",
                    CommandResult.InvalidArgument => "its Lander is loaded or damaged",
                    CommandResult.NotTraded => "the station no longer buys that resource",
                    _ => null
                });
        }

        /// <summary>
        /// Builds one route row for a Lander id. Every closure looks the Lander up again on each
        /// refresh, so a Lander that is gone gives empty text, a plain "Reset" caption and a
        /// disabled button instead of a failure.
        /// </summary>
        private void BuildExportRouteRow(VBoxContainer box, int id)
        {
            HBoxContainer line = Row(box);
            // One route is two sentences, and at the width an ordinary value
            // label wraps its word soup into four unreadable lines.
            Label story = new Label { CustomMinimumSize = new Vector2(310, 0), AutowrapMode = TextServer.AutowrapMode.WordSmart };
            line.AddChild(story);
            // The story label holds two lines: the route text, then the export run line.
            _live.Add((story, () =>
            {
                PlayerView.LanderView lander = _client.View.Landers.FirstOrDefault(r => r.Id == id);
                return lander == null ? ""
                    : LanderRouteText(lander) + "\n" + ExportRunLine(lander);
            }));
            // The build-time caption is replaced by the live caption from ResetCaption on the next
            // refresh.
            Button reset = Btn(line, "Reset (24 h)", () => ResetExportRoute(id));
            reset.Name = $"ResetExportRoute{id}";
            reset.TooltipText = "Keep this export route flowing: it runs 24 hours from now. A waiting Lander lifts off again.";
            // The tuple is button, caption, disabled. The button is disabled while the Lander is
            // missing or ResetRefusal gives a reason.
            _liveButtons.Add((reset,
                () =>
                {
                    PlayerView.LanderView lander = _client.View.Landers.FirstOrDefault(r => r.Id == id);
                    return lander == null ? "Reset" : ResetCaption(lander);
                },
                () =>
                {
                    PlayerView.LanderView lander = _client.View.Landers.FirstOrDefault(r => r.Id == id);
                    return lander == null || ResetRefusal(lander) != null;
                }));
            // Recall sends a LanderRoute order with zero, default and empty arguments. It has no
            // explain callback, so a refusal gets the generic text.
            Btn(line, "Recall", () => Act("lander recalled", () => _client.LanderRoute(id, 0, default, default, "", 0)));
            // Shows the reset refusal, indented, under the row, or empty text while a reset is
            // allowed.
            Live(box, () =>
            {
                PlayerView.LanderView lander = _client.View.Landers.FirstOrDefault(r => r.Id == id);
                string refusal = lander == null ? null : ResetRefusal(lander);
                return refusal == null ? "" : $"  {refusal}";
            });
        }

        /// <summary>
        /// The route panel's layout in one string, so the panel is rebuilt only
        /// when a route appears, goes or turns idle.
        /// </summary>
        private string LanderRoutesSignature() => string.Join(",",
            LandersSoonestFirst(_client.View)
                .Select(lander => $"{lander.Id}{(lander.Idle ? "w" : "")}"));

        /// <summary>
        /// Covers each ship's hull, kind, environment, state and station, plus HasFleet, the
        /// current planet, the selected hull and ShipSelected. The select captions are fixed at
        /// build time, so a change of selection has to change this string for them to be redrawn.
        /// </summary>
        private string FleetSignature()
        {
            string ships = string.Join("|", _client.Fleet.Select(
                ship => $"{ship.Hull}:{ship.Kind}:{ship.Environment}:{ship.State}:{ship.StationId}"));
            return ships +
                $"|{_client.HasFleet}|{_client.Welcome?.PlanetId}|{_client.SelectedHull}|{ShipSelected}";
        }

        /// <summary>
        /// Looks for a world first, then a star system by its space environment, and falls back to
        /// the raw id.
        /// </summary>
        private static string EnvironmentName(string environment) =>
            Worlds.ById(environment)?.DisplayName ??
                StarSystems.BySpaceEnvironment(environment)?.Name ??
                environment;

        private void BuildFleet(VBoxContainer box)
        {
            Heading(box, "Your fleet");
            Text(box, "Ships keep their orders while you look elsewhere. Go to moves your camera; it leaves the ship where it is.", 0.75f);
            // HasFleet tells an empty fleet apart from a fleet list that has not arrived yet.
            if (_client.Fleet.Count == 0)
                Text(box, _client.HasFleet ? "You currently have no ships." : "Waiting for your fleet from the server.", 0.65f);
            // Sorting by hull keeps the cards in a stable order from one rebuild to the next.
            foreach (var ship in _client.Fleet.OrderBy(s => s.Hull))
            {
                VBoxContainer card = StationCard(box, $"{ship.Kind} · hull #{ship.Hull}");
                Text(card, EnvironmentName(ship.Environment) + (ship.State == (byte)ShipState.Arriving ? " · arriving" : ""), 0.85f);
                if (ship.StationId.Length > 0)
                    Text(card, "Station · " + ship.StationId, 0.85f);
                // A null Welcome makes this false for every ship.
                bool here = ship.Environment == _client.Welcome?.PlanetId;
                // The fourth argument enables the button, so "Camera here" is shown but disabled
                // for a ship that is already in view.
                Button goTo = Btn(card, here ? "Camera here" : "Go to " + EnvironmentName(ship.Environment),
                    () => CameraToRequested?.Invoke(ship.Environment), !here);
                goTo.Name = $"FleetGoTo{ship.Hull}";
                // A ship is commanded only from its own environment.
                if (here && InSpace)
                {
                    // A Select button is offered only for a ship in the current environment, and
                    // only while in space.
                    Button select = Btn(card,
                        _client.SelectedHull == ship.Hull && ShipSelected ? "Ship selected" : "Select ship",
                        () =>
                        {
                            // The hull is set before the event is raised, so listeners already see
                            // it.
                            _client.SelectedHull = ship.Hull;
                            SelectSpaceShipRequested?.Invoke();
                        });
                    select.Name = $"FleetSelect{ship.Hull}";
                }
                else if (!here)
                    Text(card, "Go to this environment to command the ship.", 0.65f);
            }
        }

        /// <summary>
        /// The player's own ship while it is docked: the hull cargo transfers use,
        /// and its undock order.
        /// </summary>
        private void BuildStationShips(VBoxContainer box)
        {
            // Lists the one docked ship of this player and its undock order.
            VBoxContainer card = StationCard(box, "Your ships at this station");
            RemoteShip local = _client.MyShip;
            // Needs both a local ship and a dock the server has confirmed.
            if (local == null || !_client.IsDockConfirmed)
            {
                StationText(card, "No ship of yours is docked here. Dock a ship in this system to open station services.", 0.8f);
                return;
            }
            // Only used for the kind name; without a matching fleet entry the label falls back to
            // "Plumbline".
            FleetShipView docked = _client.Fleet.FirstOrDefault(s => s.Hull == local.Hull);
            OptionButton choice = new OptionButton
            {
                Name = "StationShipChoice",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            // The item id is the hull number, so ItemSelected can map the chosen entry straight
            // back to a hull.
            choice.AddItem($"{docked?.Kind.ToString() ?? "Plumbline"} · hull #{local.Hull}", local.Hull);
            choice.ItemSelected += index => _client.SelectedHull = choice.GetItemId((int)index);
            card.AddChild(choice);
            // Selecting the hull while building makes cargo transfers use it even if the player
            // never touches the dropdown.
            _client.SelectedHull = local.Hull;
            StationText(card, "Cargo transfers use the selected docked ship.", 0.65f);
            // The caption is a closure, so the undock ETA can be recomputed after the card is
            // built.
            OrderBtn(card, () => $"Undock hull #{local.Hull}{Eta(ShipOrder.Undock)}", ShipOrder.Undock, "undocking selected ship")
                .Name = "StationUndockShip";
        }

        /// <summary>
        /// Rebuilds the Fleet page when FleetSignature changes and keeps the Follow button in step
        /// with FollowDestination.
        /// </summary>
        private void RefreshFleetNavigation()
        {
            Rebuild("Fleet", FleetSignature(), BuildFleet);
            // The button is created lazily on the navigation row and created again if its node has
            // been freed.
            if (_followTo == null || !GodotObject.IsInstanceValid(_followTo))
            {
                _followTo = Btn(_navigationRow, "Follow to …", () =>
                {
                    if (FollowDestination is string destination)
                        CameraToRequested?.Invoke(destination);
                });
                _followTo.Name = "FollowToEnvironment";
            }
            // Hidden when there is no destination or when the destination is the planet already in
            // view.
            _followTo.Visible = FollowDestination != null && FollowDestination != _client.Welcome?.PlanetId;
            if (FollowDestination is string target)
                _followTo.Text = "Follow to " + EnvironmentName(target);
        }

        /// <summary>
        /// The core whose pool a structure stores into: a core is its own pool,
        /// a storage building joins the pool it is linked to, anything else has none.
        /// </summary>
        private int ReservePoolOf(RemoteStructure s)
        {
            if (StructureCatalog.IsValid(s.Kind) && StructureCatalog.IsCore(s.Kind))
                return s.Id;
            if (StructureCatalog.IsValid(s.Kind) && StructureCatalog.Get(s.Kind).StorageGrams > 0)
                return s.StockLink;
            // Zero means the structure has no pool, and BuildFoodReserve then draws nothing.
            return 0;
        }

        /// <summary>
        /// 0 when the view has no reserve entry for the core.
        /// </summary>
        private int ReservePercentOf(int coreId) =>
            _client.View.FoodReserves.FirstOrDefault(r => r.CoreId == coreId)?.Percent ?? 0;

        private void BuildFoodReserve(VBoxContainer box, RemoteStructure s)
        {
            int coreId = ReservePoolOf(s);
            // Structures that are neither cores nor storage get no reserve section.
            if (coreId == 0)
                return;
            Heading(box, "Food reserve");
            Live(box, () => FoodReserveLine(coreId)).Name = "FoodReserveLine";
            HBoxContainer line = Row(box);
            // Whole percents from 0 to 100, starting at the current reserve.
            HSlider slider = new HSlider
            {
                Name = "FoodReserveSlider",
                MinValue = 0,
                MaxValue = 100,
                Step = 1,
                Value = ReservePercentOf(coreId),
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(220, 24)
            };
            Label chosen = new Label
            {
                Name = "FoodReserveChosen",
                Text = $"{slider.Value:0} %",
                CustomMinimumSize = new Vector2(64, 0),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            // Moving the slider only updates the local label; nothing is sent until Set is
            // pressed.
            slider.ValueChanged += value => chosen.Text = $"{value:0} %";
            line.AddChild(slider);
            line.AddChild(chosen);
            HFlowContainer buttons = new HFlowContainer();
            box.AddChild(buttons);
            Button set = Btn(buttons, $"Set {slider.Value:0} %", () => SetFoodReserve(coreId, (int)slider.Value));
            set.Name = "FoodReserveSet";
            // Disabled unless the pool's core is this player's finished core and the slider
            // differs from the current reserve, so an order that changes nothing is never sent.
            _liveButtons.Add((set,
                () => $"Set {slider.Value:0} %",
                () => !OwnFinishedCore(coreId) || (int)slider.Value == ReservePercentOf(coreId)));
            // Suggest only moves the slider; the player still confirms with Set.
            Button suggest = Btn(buttons, "Suggest", () =>
            {
                if (SuggestedReserve(coreId) is int percent)
                    slider.Value = percent;
            });
            suggest.Name = "FoodReserveSuggest";
            suggest.TooltipText = "A full city's day of meals (480 residents) as a share of this pool, rounded up: what founding the city set.";
            // Disabled when there is no suggestion, which is any core other than the city's own.
            _liveButtons.Add((suggest,
                () => SuggestedReserve(coreId) is int percent ? $"Suggest {percent} %" : "Suggest",
                () => SuggestedReserve(coreId) == null));
            Text(box, "Room in this pool that only Food may fill: other resources stop at the pool's capacity less the reserve, while Food still lands. It keeps nothing in: meals, Habitats, haulers and Landers draw Food out as before, and the room they free is Food's again.", 0.7f);
        }

        /// <summary>
        /// Food may use all free room; other resources lose the unfilled part of the reserve.
        /// Example: 500 t free with a 200 t gap leaves 300 t for others and 500 t for Food.
        /// </summary>
        private long RoomFor(PlayerView.CoreView core, ResourceType resource) =>
            resource == ResourceType.Food
                ? core.FreeGrams
                : Math.Max(0, core.FreeGrams - FoodGapOf(core));

        /// <summary>
        /// The unfilled part of the reserve, floored at 0. Example: a 300 t reserve holding 100 t
        /// of Food gives a 200 t gap.
        /// </summary>
        private long FoodGapOf(PlayerView.CoreView core) =>
            Math.Max(0, PlanetSimulation.ReserveGrams(core.CapacityGrams, ReservePercentOf(core.Id))
                - core.StockGrams[(int)ResourceType.Food]);

        /// <summary>
        /// True only for a known structure that is this player's, finished and of a core kind.
        /// </summary>
        private bool OwnFinishedCore(int coreId) =>
            _client.Structures.TryGetValue(coreId, out RemoteStructure core)
                && core.Owner == PlayerId
                && core.Finished
                && StructureCatalog.IsCore(core.Kind);

        private string FoodReserveLine(int coreId)
        {
            int percent = ReservePercentOf(coreId);
            PlayerView.CoreView core = _client.View.Cores.FirstOrDefault(c => c.Id == coreId);
            if (core == null)
                return "The pool's core is not finished.";
            if (percent == 0)
                return "No food reserve: every resource shares the pool's room.";
            long reserve = PlanetSimulation.ReserveGrams(core.CapacityGrams, percent);
            long food = core.StockGrams[(int)ResourceType.Food];
            // The Food counted as in the reserve is capped at the reserve's size; the line about
            // room kept appears only while Food is below the reserve.
            return $"Food reserve {percent} % · {Tons(reserve)} · {Tons(Math.Min(food, reserve))} of Food in it"
                + (food < reserve ? " · " + Tons(reserve - food) + " of room kept for Food" : "");
        }

        /// <summary>
        /// The reserve founding the city set, for the city's own core only.
        /// </summary>
        private int? SuggestedReserve(int coreId)
        {
            // Suggestions are offered only for the city's own core.
            if (_client.View.City?.Id != coreId)
                return null;
            PlayerView.CoreView core = _client.View.Cores.FirstOrDefault(c => c.Id == coreId);
            // A missing core or one with no capacity gets no suggestion.
            if (core == null || core.CapacityGrams <= 0)
                return null;
            return CityRules.FullCityReservePercent(core.CapacityGrams);
        }

        private void SetFoodReserve(int coreId, int percent)
        {
            // Repeats the Set button's ownership check, so a stale click sends nothing.
            if (!OwnFinishedCore(coreId))
                return;
            Act(
                $"food reserve {percent} %",
                () => _client.SetFoodReserve(coreId, percent),
                completed: null, explain: (result) => result == CommandResult.InvalidArgument ? "a reserve is a whole percent from 0 to 100" : null);
        }

        /// <summary>
        /// Hours until the pool is full at its current rates with the given
        /// reserve: other resources stop at the reserve's edge and Food alone
        /// fills what remains. Null when nothing flows in, or when only the
        /// reserve would be left and no Food arrives to fill it.
        /// </summary>
        internal static double? PoolFullHours(PlayerView.CoreView core, int percent)
        {
            // Rates are grams per second; the result is converted to hours at the end.
            long food = core.RateGramsPerSecond[(int)ResourceType.Food];
            long other = core.RateGramsPerSecond.Sum() - food;
            long free = core.FreeGrams;
            // A total inflow of zero or less never fills the pool.
            if (food + other <= 0)
                return null;
            long gap = Math.Max(0, PlanetSimulation.ReserveGrams(core.CapacityGrams, percent) - core.StockGrams[(int)ResourceType.Food]);
            long otherRoom = Math.Max(0, free - gap);
            double together = (double)free / (food + other);
            // If others fit into their room in the time both flows together fill the free space,
            // that time is the answer.
            if (other == 0 || together * other <= otherRoom)
                return together / 3600;
            // Otherwise the others stop when their room is full, and Food alone fills the rest.
            // Example: 3600 g free, Food 1 g/s, others 2 g/s, gap 1800 g: others stop at 900 s,
            // 900 g remain, Food needs 900 s more, giving 0.5 h.
            double othersStop = (double)otherRoom / other;
            if (food == 0)
                return null;
            return (othersStop + (free - (food + other) * othersStop) / food) / 3600;
        }

        /// <summary>
        /// Live label whose text passes through HomeText, with a fixed message while the server
        /// sends no Haven view.
        /// </summary>
        private Label HavenLive(Control box, Func<HavenView, string> text) =>
            Live(box, () => _client.View.Haven is HavenView haven
                ? HomeText(text(haven))
                : "Home-zone status is unavailable from this server.");

        /// <summary>
        /// With storage set, only whether each storage slot is non-empty enters the string, so
        /// changing amounts do not force a rebuild.
        /// </summary>
        private string HavenSignature(bool storage = false)
        {
            HavenView haven = _client.View.Haven;
            // Servers without a Haven view only vary by the test-closure gate flag.
            if (haven == null)
                return $"{HomeSystem.Id}|legacy|gates:{_client.View.GatePolicy?.TestClosuresOpen}";
            // The gift allowance is evaluated at the view's current time, so the page also
            // rebuilds when the allowance changes.
            string head = $"{HomeSystem.Id}|{haven.Live}:{haven.Graduation}:{haven.StorageOpen}:{haven.GateReopened}:{haven.ReopeningPlannedUnixMs}:{haven.EndOfCoverUnixMs}:{haven.PricePerDay}:{haven.EffectiveGiftAllowance(haven.NowUnixMs)}:{haven.GiftLimitEndsUnixMs}:";
            // One 0 or 1 per contact, in contact order.
            string graduated = string.Join("", haven.ContactGraduated.Select(done => done ? "1" : "0"));
            return head + graduated + $"|gates:{_client.View.GatePolicy?.TestClosuresOpen}"
                + (storage ? "|" + string.Join(",", haven.StorageGrams.Select(grams => grams > 0)) : "");
        }

        /// <summary>
        /// Clears the notice state kept for this session; a refund shown of -1 means none has been
        /// shown yet.
        /// </summary>
        public void ResetHavenNotices()
        {
            _havenNotices.Clear();
            _havenSawNew = false;
            _havenRefundShown = -1;
            _tutorialSoundStage = null;
            _advancedTutorialOpen = false;
        }

        private void RefreshHavenNotices()
        {
            // Skipped while the UI is hidden, so the notices wait until it is shown.
            if (!Visible)
                return;
            HavenView haven = _client.View.Haven;
            if (haven == null || !haven.Live)
                return;
            long now = haven.NowUnixMs;
            // Set once the player has seen the Haven before graduation in this session;
            // GraduationNoticeDue takes it into account.
            if (!haven.Graduated)
                _havenSawNew = true;
            List<string> notices = new();
            // HashSet.Add returns false for a key it already holds, so each planned reopening time
            // is announced once.
            if (!haven.GateReopened && haven.ReopeningPlannedUnixMs > 0
                && _havenNotices.Add($"reopening:{haven.ReopeningPlannedUnixMs}"))
                notices.Add(HavenPresentation.ReopeningNotice(haven, now));
            // The persistent store is keyed per server, player and Haven and holds the refund
            // credits last told.
            string key = HavenNoticesSeen.Key(ServerKey, PlayerId, haven);
            bool seen = NoticesSeen.TryGet(key, out long seenRefund);
            // Add runs only when the notice is due, so the key is recorded only when the notice is
            // actually added.
            bool graduation = HavenPresentation.GraduationNoticeDue(haven, now, _havenSawNew, seen)
                && _havenNotices.Add($"graduation:{haven.Graduation}");
            if (graduation)
            {
                notices.Add(HavenPresentation.GraduationNotice(haven, now));
                _havenRefundShown = haven.RefundCredits;
                // Persisted only once the Haven has graduated.
                if (haven.Graduated)
                    NoticesSeen.Set(key, haven.RefundCredits);
            }
            else if (haven.Graduated
                && (_havenRefundShown >= 0 ? _havenRefundShown : seen ? seenRefund : -1) == 0
                && haven.RefundCredits > 0)
            {
                // The refund arrived after the fall was already told: say it once.
                notices.Add(HavenPresentation.RefundNotice(haven));
                // Reached when the last refund told, taken from this session or else from the
                // persisted value, was 0 and a positive refund now exists; storing it in both
                // places keeps it from repeating.
                _havenRefundShown = haven.RefundCredits;
                NoticesSeen.Set(key, haven.RefundCredits);
            }
            string stage = HavenPresentation.WarningStage(haven, now);
            // The stage key is added before the graduation test, so a stage that coincides with a
            // graduation notice is marked as seen and never shown later.
            if (stage != null
                && _havenNotices.Add($"{haven.EndOfCoverUnixMs}:{haven.Graduation}:{stage}")
                && !graduation && stage != "graduated")
                notices.Add(HavenPresentation.Cover(haven, now));
            // All new notices share one panel, separated by line breaks; ShowNotice plays its
            // sound only when the text changes.
            if (notices.Count > 0)
                ShowNotice(HomeText(string.Join("\n", notices)));
        }

        private void BuildHavenPermit(VBoxContainer box)
        {
            // Only stations that offer permits, and only when the server sends a Haven view.
            if (!NpcStationServices.HasPermits(this.System) || _client.View.Haven is not HavenView haven)
                return;
            Heading(box, "Permit office");
            // long.MaxValue marks cover held for the gate reopening and 0 marks cover not yet
            // started; otherwise the time left to cover end, then to removal, is counted down.
            Label countdown = HavenLive(box, h =>
                !h.Live ? "TEST WORLD · settlement permits disabled"
                : h.EndOfCoverUnixMs == long.MaxValue ? "COVER HELD · awaiting gate reopening"
                : h.EndOfCoverUnixMs == 0 ? "FREE COVER · begins with your first building"
                : h.NowUnixMs < h.EndOfCoverUnixMs ? "Cover ends in " + HavenPresentation.Remaining(h.EndOfCoverUnixMs, h.NowUnixMs)
                : h.NowUnixMs < h.DestructionUnixMs ? "Colony removal in " + HavenPresentation.Remaining(h.DestructionUnixMs, h.NowUnixMs)
                : "SETTLEMENT COVER ENDED");
            countdown.Name = "PermitCountdown";
            countdown.AddThemeFontSizeOverride("font_size", 20);
            countdown.Modulate = new Color(0.65f, 0.9f, 1f);
            HavenLive(box, h => HavenPresentation.Cover(h, h.NowUnixMs));
            // Extension buttons appear only on a live, ungraduated Haven whose cover has begun.
            if (haven.Live && !haven.Graduated && haven.EndOfCoverUnixMs > 0)
            {
                PermitButton(box, true);
                PermitButton(box, false);
                Text(box, "Extensions start at your existing cover while colonies stand, or now once they are gone. Maximum cover: 28 days ahead. Buy only while docked here.", 0.65f);
            }
            Heading(box, "Gate status");
            HavenLive(box, h => HavenPresentation.GateNotice(h, h.NowUnixMs));
        }

        /// <summary>
        /// The enabled state at build time and the live disabled predicate both come from
        /// PermitRefused, so they agree.
        /// </summary>
        private void PermitButton(Control row, bool seven)
        {
            Button button = Btn(row, PermitCaption(seven), () => BuyPermit(seven), !PermitRefused(seven));
            _liveButtons.Add((button, () => PermitCaption(seven), () => PermitRefused(seven)));
        }

        /// <summary>Permit days one button buys: seven, or every day that still fits (at most 28).</summary>
        private int PermitDays(bool seven) =>
            _client.View.Haven is { } h ? Math.Min(seven ? 7 : 28, HavenPresentation.ExtendDays(h, h.NowUnixMs)) : 0;

        /// <summary>
        /// Example: 7 days at 1,000 cr per day reads "Extend 7 days · 7,000 cr".
        /// </summary>
        private string PermitCaption(bool seven)
        {
            int days = PermitDays(seven);
            return days <= 0 ? "No permit days to add"
                : $"Extend {days} day{(days == 1 ? "" : "s")} · {days * _client.View.Haven.PricePerDay:N0} cr";
        }

        /// <summary>Refused without days to add, away from the station, or short of credits.</summary>
        private bool PermitRefused(bool seven)
        {
            int days = PermitDays(seven);
            // days <= 0 short-circuits first, which also covers the case without a Haven, where
            // PermitDays is 0.
            return days <= 0 || !Docked || _client.View.Credits < days * _client.View.Haven.PricePerDay;
        }

        private void BuyPermit(bool seven)
        {
            // Days are computed again at click time; with at most 28 they fit the byte argument.
            int days = PermitDays(seven);
            // As a transaction, an accepted purchase plays the transaction sound.
            if (days > 0)
                ActTransaction($"settlement permit extended by {days} days",
                    () => _client.StationTrade(StationOp.BuyPermit, (byte)days));
        }

        private static bool GiftContact(Contact contact, int player) => contact.PlayerId == player;

        /// <summary>A gift needs a live, graduated Haven, the amount in hand and within the allowance.</summary>
        private string GiftRefused(int player, long amount)
        {
            var haven = _client.View.Haven;
            long now = haven?.NowUnixMs ?? 0;
            // -1 when the player is not among the contacts; GiftRowNote receives the index either
            // way.
            int index = _client.View.Contacts.FindIndex(contact => GiftContact(contact, player));
            if (HavenPresentation.GiftRowNote(haven, index, now) is { } note) return note;
            if (_client.View.Credits < amount) return "not enough credits";
            // -1 without a Haven, which skips the allowance check.
            long left = haven?.EffectiveGiftAllowance(now) ?? -1;
            // Null means the gift is allowed.
            return left >= 0 && amount > left ? HavenPresentation.GiftLimitRefusal(haven, now) : null;
        }

        private bool GiftEnabled(int player, long amount) => GiftRefused(player, amount) is null;

        private string GiftCaption(int player, long amount) =>
            GiftRefused(player, amount) is { } why ? $"Give {amount:N0} cr · {why}" : $"Give {amount:N0} cr";

        /// <summary>
        /// A refusal for the gift limit is worded in CompleteCommand through GiftLimitRefusal.
        /// </summary>
        private void GiveHaven(int player, string name, long amount) =>
            Act($"gave {amount:N0} cr to {name}", () => _client.GiveCredits(player, amount));

        private void BuildHavenGiftButtons(Control row, int player, string name)
        {
            PlayerView view = _client.View;
            HavenView haven = view.Haven;
            long now = haven?.NowUnixMs ?? 0;
            string note = HavenPresentation.GiftRowNote(haven, view.Contacts.FindIndex(contact => GiftContact(contact, player)), now);
            // A row note replaces every gift button for that player.
            if (note != null)
            {
                row.AddChild(new Label
                {
                    Name = "GiftNote",
                    Text = note,
                    Modulate = new Color(1f, 1f, 1f, 0.65f)
                });
                return;
            }
            // One button for each amount the Haven offers now, each with a live caption and live
            // enabled state.
            foreach (long amount in HavenPresentation.GiftAmounts(haven, now))
            {
                Button give = Btn(row, $"Give {amount:N0} cr", () => GiveHaven(player, name, amount), GiftEnabled(player, amount));
                _liveButtons.Add((give, () => GiftCaption(player, amount), () => !GiftEnabled(player, amount)));
            }
        }
    }
}
