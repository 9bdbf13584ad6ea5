using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Station;
using ManKind.Sim.Terrain;
using Godot;

namespace ManKind.Client;

/// <summary>2D command panel over the 3D view. Order messages go through <see cref="PlanetClient"/>;
/// authoritative outcomes arrive later on the same command request ID and are matched to the
/// message that was sent.</summary>
public partial class GameUi : CanvasLayer
{
    public void Initialize(PlanetClient client)
    {
        _client = client;

        // The whole command interface hangs off one full-rect container rather than the
        // CanvasLayer itself, which is not a Control.
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _root = root;
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        CreateCommandShell(root);
        _log = new Label
        {
            AnchorTop = 1f, AnchorBottom = 1f,
            OffsetTop = -300f, OffsetBottom = -222f,
            OffsetLeft = 18f, OffsetRight = 680f,
            VerticalAlignment = VerticalAlignment.Bottom,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MaxLinesVisible = 3,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _log.AddThemeColorOverride("font_color", CommandTheme.Muted);
        _log.AddThemeColorOverride("font_shadow_color", Colors.Black);
        _log.Resized += ShowNewestLog;
        root.AddChild(_log);

        _chat = new Label
        {
            AnchorTop = 1f, AnchorBottom = 1f,
            OffsetTop = -460f, OffsetBottom = -310f,
            OffsetLeft = 18f, OffsetRight = 680f,
            VerticalAlignment = VerticalAlignment.Bottom,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        _chat.AddThemeColorOverride("font_color", new Color(0.75f, 0.9f, 1f));
        _chat.AddThemeColorOverride("font_shadow_color", Colors.Black);
        root.AddChild(_chat);

        _chatInput = new LineEdit
        {
            AnchorTop = 1f, AnchorBottom = 1f,
            OffsetTop = -304f, OffsetBottom = -270f,
            OffsetLeft = 18f, OffsetRight = 680f,
            Visible = false,
            PlaceholderText = "say something to everyone in this star system…",
            MaxLength = 200,
        };
        _chatInput.TextSubmitted += text =>
        {
            if (text.Trim().Length > 0) _client.SendChat(text);
            _chatInput.Text = "";
            _chatInput.Visible = false;
            _chatInput.ReleaseFocus();
        };
        root.AddChild(_chatInput);

        // Transient flood warning near the top of the screen (shown for about 4 s).
        _banner = new PanelContainer
        {
            Name = "RateBanner", Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore,
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0f, AnchorBottom = 0f,
            OffsetLeft = -260f, OffsetRight = 260f, OffsetTop = 112f, OffsetBottom = 112f,
            GrowHorizontal = Control.GrowDirection.Both,
        };
        _banner.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.09f, 0.07f, 0.04f, 0.94f),
            BorderColor = new Color(1f, 0.74f, 0.22f, 0.85f),
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 3,
            ContentMarginLeft = 14, ContentMarginRight = 14, ContentMarginTop = 8, ContentMarginBottom = 8,
        });
        _bannerText = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _bannerText.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.55f));
        _bannerText.AddThemeFontSizeOverride("font_size", 16);
        _banner.AddChild(_bannerText);
        root.AddChild(_banner);

        _client.CommandCompleted += CompleteCommand;
        _client.ChatReceived += ChatNotification;
    }

    public override void _ExitTree()
    {
        // Nothing to unhook if Initialize never ran.
        if (_client == null) return;
        _client.CommandCompleted -= CompleteCommand;
        _client.ChatReceived -= ChatNotification;
    }

    /// <summary>Plays the notification sound when someone else's chat line arrives while the UI is
    /// shown; own echoes stay silent.</summary>
    private void ChatNotification(ChatMessage message)
    {
        if (Visible && message.PlayerId != PlayerId)
            InterfaceAudio.Play(this, UiSound.Notification);
    }

    /// <summary>Settles one order with the server's answer and writes the outcome, named after what
    /// the player asked for, to the command log.</summary>
    private void CompleteCommand(int req, CommandResult result, int id)
    {
        if (result == CommandResult.RateLimited)
        {
            if (_pending.Remove(req, out var refused)) refused.Completed?.Invoke(result);
            _acknowledged.Remove(req);                  // a refusal is an answer too
            // A rate-limit refusal bypasses the normal log path: it settles the order at once,
            // fires its callback and shows the flood warning instead of a "✗" line. Request 0 with
            // id 24 is treated as the chat channel's refusal, anything else as orders.
            WarnRateLimited(req == 0 && id == 24);
            return;
        }
        // A request ID with no pending entry (already settled, evicted or forgotten) still reaches
        // the log, just without an order name.
        var space = _pending.TryGetValue(req, out var sent) && sent.Space;
        // Only a space order that actually started is held for a report still to come; every other
        // answer settles the order at once.
        if (space && result == CommandResult.Ok)
            Acknowledge(req);
        else
        {
            _pending.Remove(req);
            _acknowledged.Remove(req);
        }
        // The completion callback runs before the quiet check, so a silenced order still advances
        // chained work such as the demo purchase queue.
        sent?.Completed?.Invoke(result);
        if (sent?.Quiet?.Invoke(result) == true) return;
        if (sent is not null && sent.Transaction && result == CommandResult.Ok)
            InterfaceAudio.Play(this, UiSound.TransactionAccepted);
        var what = sent is null ? "" : sent.What;
        if (result == CommandResult.NotDocked)
        {
            Log((System.HasStation
                ? "Not docked: dock at " + System.StationName + " to trade"
                : "No station services in this system. Visit a starting hub or pirate station to trade.")
                + (what == "" ? "" : " (" + what + ": not done)"));
            return;
        }
        // Precedence for the refusal text: the order's own explanation, then the gift-limit
        // wording when the view has a haven, then the generic description.
        var reason = sent?.Explain?.Invoke(result) is { } station
            ? station
            : (result == CommandResult.GiftLimit && _client.View.Haven is { } vault
                ? HavenPresentation.GiftLimitRefusal(vault, vault.NowUnixMs)
                : HomeText(Describe(result)));
        Log(result == CommandResult.Ok
            ? ("✓ " + what).TrimEnd()
            : "✗ " + what + (what == "" ? "" : ": ") + reason);
    }

    /// <summary>The flood warning on screen right now, if any — tests read gating off this instead of
    /// relying on the log line staying in view.</summary>
    public string? Banner => _banner is { Visible: true } ? _bannerText.Text : null;

    /// <summary>Times a too-fast warning has been shown.</summary>
    public int Warnings { get; private set; }

    private void WarnRateLimited(bool chat)
    {
        var now = Time.GetTicksMsec();
        // Each channel has its own 5000 ms cool-down, so a burst of refusals produces one warning,
        // while a chat warning and an order warning can still show back to back. Warnings only
        // counts warnings actually shown.
        if ((chat ? _chatWarnedAt : _ordersWarnedAt) is { } last && now - last < 5000)
            return;
        if (chat) _chatWarnedAt = now;
        else _ordersWarnedAt = now;
        var text = chat ? ChatTooFast : OrdersTooFast;
        Warnings++;
        Log(text);
        _bannerText.Text = text;
        _banner.Visible = true;
        // The banner is hidden once this deadline, 4000 ms after the warning, has passed.
        _bannerUntil = now + 4000;
        InterfaceAudio.Play(this, UiSound.Notification);
    }

    /// <summary>Records a space order as held for its report, evicting the oldest held report past
    /// the cap.</summary>
    private void Acknowledge(int req)
    {
        // Removing first moves a repeated request to the newest end instead of listing it twice.
        _acknowledged.Remove(req);
        _acknowledged.Add(req);
        // Held space orders are dropped oldest-first. With a cap of N, the (N+1)th acknowledgement
        // forgets the first, and a later report for that request logs with no order name.
        while (_acknowledged.Count > KeptSpaceOrders)
        {
            _pending.Remove(_acknowledged[0]);
            _acknowledged.RemoveAt(0);
        }
    }

    /// <summary>Sends an order and holds its name against the request, so the rejection the server
    /// sends back is answered with what the player asked for rather than a bare number.</summary>
    public void Act(string what, Func<int> send) => _pending[send()] = new Pending(what, false, null, null);

    /// <summary>As <see cref="Act(string, Func{int})"/>, with a callback for the outcome, an optional
    /// check that silences the log line, and an optional explanation of a refusal.</summary>
    public void Act(string what, Func<int> send, Action<CommandResult> completed,
                    Func<CommandResult, bool>? quiet = null,
                    Func<CommandResult, string>? explain = null)
        => _pending[send()] = new Pending(what, false, explain, completed, false, quiet);

    public void ActTransaction(string what, Func<int> send) =>
        _pending[send()] = new Pending(what, false, null, null, true, null);

    /// <summary>Buys a Rover Scout and 20 t of iron at the station and loads them, one order after the
    /// other; in the exercise introduction the Ground Builder is loaded first.</summary>
    public void RunStationDemoPurchases()
    {
        var orders = new Queue<(StationOp Op, byte Catalog, long Amount, string What)>();
        if (_client.View.Introduction == StarterIntroduction.CollectBuilder)
            orders.Enqueue((StationOp.LoadStarterBuilder, 0, 0, "Ground Builder loaded"));
        orders.Enqueue((StationOp.BuyVehicle, (byte)UnitKind.RoverScout, 0,
            "Rover Scout bought into station hangar"));
        orders.Enqueue((StationOp.LoadVehicle, (byte)UnitKind.RoverScout, 0, "Rover Scout loaded"));
        // 20_000_000 is the amount passed for "20 t" in this order's units.
        orders.Enqueue((StationOp.Buy, (byte)ResourceType.Iron, 20_000_000L,
            "20 t Iron bought into station storage"));
        orders.Enqueue((StationOp.TakeGoods, (byte)ResourceType.Iron, 20_000_000L,
            "20 t Iron loaded"));

        // Each order is sent only after the previous one is answered, whatever the result, so a
        // refusal does not stop the chain. Every step is quiet, so none of them writes a log line.
        void SendNext()
        {
            if (orders.Count == 0) return;
            var order = orders.Dequeue();
            Act(order.What, () => _client.StationTrade(order.Op, order.Catalog, order.Amount),
                _ => SendNext(), quiet: _ => true);
        }
        SendNext();
    }

    /// <summary>
    /// Space orders that succeed stay pending until the report that follows arrives; see
    /// CompleteCommand and Acknowledge.
    /// </summary>
    public void ActSpace(string what, Func<int> send,
                         Func<CommandResult, string>? explain = null,
                         Action<CommandResult>? completed = null)
        => _pending[send()] = new Pending(what, true, explain, completed);

    /// <summary>
    /// Drops every held order name, so answers that arrive later log without a name. Also closes
    /// the haven dialog.
    /// </summary>
    public void ForgetPending()
    {
        _pending.Clear();
        _acknowledged.Clear();
        _storagePending = false;
        CloseHavenDialog(true);
    }

    // Chat entry: Enter opens chat when no other text field has focus; Escape closes it again.
    public override void _Input(InputEvent e)
    {
        // Key handling stays off while the UI is hidden, before Initialize has created the chat
        // field, or while input is gated.
        if (e is not InputEventKey key || !key.Pressed || _chatInput == null || !Visible || InputGate.Blocked) return;
        var focus = GetViewport().GuiGetFocusOwner();
        // Typing in another text field never opens chat.
        if (focus is LineEdit owner && owner != _chatInput) return;
        // Key repeats are ignored, so holding Enter opens chat once and does not reopen it after a
        // submit closes it.
        if ((key.Keycode == Key.Enter || key.Keycode == Key.KpEnter)
            && !key.Echo && !_chatInput.Visible)
        {
            _chatInput.Visible = true;
            _chatInput.GrabFocus();
            GetViewport().SetInputAsHandled();
        }
        // Escape closes the chat field without sending.
        else if (key.Keycode == Key.Escape && !key.Echo && _chatInput.Visible)
        {
            _chatInput.Visible = false;
            _chatInput.ReleaseFocus();
            GetViewport().SetInputAsHandled();
        }
    }

    public void Log(string message)
    {
        if (PrintLog) GD.Print("[log] " + message);
        _messages.Add(message);
        // Only the last five lines are kept. With three lines visible, older wrapped text scrolls
        // off.
        if (_messages.Count > 5) _messages.RemoveAt(0);
        _log.Text = string.Join("\n", _messages);
        // Scroll so the newest line stays visible.
        ShowNewestLog();
        Logged?.Invoke(message);
    }

    /// <summary>Raised for every line <see cref="Log"/> writes.</summary>
    public event Action<string>? Logged;

    private void ShowNewestLog()
    {
        // Before the first layout the width is zero and the line count would be meaningless, so
        // this waits for the Resized callback.
        if (_log.Size.X > 0)
            _log.LinesSkipped = Math.Max(0, _log.GetLineCount() - _log.MaxLinesVisible);
    }

    /// <summary>The persistent notice the player must dismiss; null when none.</summary>
    public string? Notice => _notice is { Visible: true } ? _noticeText.Text : null;
    internal Control? NoticePanel => _notice;

    /// <summary>Puts a line of text in a panel until the player dismisses it. The log only keeps the
    /// last few lines, and an explanation nobody saw for long enough is the same as no explanation.</summary>
    public void ShowNotice(string text)
    {
        // Compared before Log and before the panel exists, so the first notice always counts as a
        // change.
        var changed = Notice != text;      // sound only when the text changes
        Log(text);
        // The panel is built lazily on the first notice and reused afterwards. OK only hides it.
        if (_notice == null)
        {
            _notice = new PanelContainer
            {
                Name = "Notice",
                AnchorLeft = 1, AnchorRight = 1, AnchorTop = 1, AnchorBottom = 1,
                OffsetLeft = -480, OffsetRight = -10, OffsetTop = -14, OffsetBottom = -14,
                GrowVertical = Control.GrowDirection.Begin,
            };
            _notice.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = new Color(0.07f, 0.065f, 0.05f, 0.97f),
                BorderColor = new Color(1f, 0.74f, 0.22f, 0.8f),
                BorderWidthLeft = 3, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                ContentMarginLeft = 12, ContentMarginRight = 8, ContentMarginTop = 8, ContentMarginBottom = 8,
            });
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);
            _noticeText = new Label
            {
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _noticeText.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.55f));
            row.AddChild(_noticeText);
            var ok = new Button
            {
                Text = "OK",
                FocusMode = Control.FocusModeEnum.None,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                TooltipText = "Dismiss",
            };
            // OK only hides the panel; the next notice shows it again with the new text.
            ok.Pressed += () => _notice.Visible = false;
            row.AddChild(ok);
            _notice.AddChild(row);
            _root.AddChild(_notice);
        }
        _noticeText.Text = text;
        _notice.Visible = true;
        if (changed) InterfaceAudio.Play(this, UiSound.Notification);
    }

    /// <summary>The tab row name currently shown, or null while the panel is closed.</summary>
    public string? CurrentTab =>
        PanelOpen && _tabs.CurrentTab >= 0 && _tabs.CurrentTab < _pages.Count
            ? _pages.Keys.ElementAt(_tabs.CurrentTab) : null;

    /// <summary>Tests read this to exercise the shell's own buttons (rect of a nav control by name).</summary>
    public Rect2? TabRect(string name)
    {
        if (_navigation.TryGetValue(name, out var nav) && nav.IsVisibleInTree() && !nav.Disabled)
            return nav.GetGlobalRect();
        if (name == "Build" && _buildOrder is { } build && build.IsVisibleInTree())
            return build.GetGlobalRect();
        return null;
    }

    /// <summary>Finds a panel control by its text, for automatic GUI walks. With <paramref name="row"/>,
    /// only the row of that name.</summary>
    public Button? FindButton(string text, string? row = null) => FindButton(_root, row, text);

    /// <summary>Rebuilds the section pages for space or the planet surface. Called when travel changes
    /// the mode.</summary>
    public void SetMode(bool inSpace, PlanetTerrain? terrain)
    {
        InSpace = inSpace;
        Terrain = terrain;
        // Survey state belongs to the old terrain, so it is reset along with the pages.
        _surveyCell = null;
        SurveyOverlayActive = false;

        // Free every old page before the new ones are added.
        foreach (var child in _tabs.GetChildren())
        {
            // Children are detached immediately and freed later, so the tab indices of the new
            // pages start at zero at once.
            _tabs.RemoveChild(child);
            child.QueueFree();
        }
        _pages.Clear();
        _signatures.Clear();
        // Persistent runtime widgets lose their controls with their page.
        _live.Clear();
        _liveButtons.Clear();

        foreach (var section in inSpace
            ? new[] { "Station", "Contracts", "Travel", "Fleet", "Social", "Tutorial" }
            : new[] { "Build", "Research", "Workshops", "Ship", "Colony", "Survey", "Social", "Selection", "Fleet", "Tutorial" })
        {
            // Systems without a station get no Station or Contracts page. Without contract
            // services there is also no Contracts page, so tab indices shift accordingly.
            if (!System.HasStation && section is "Station" or "Contracts") continue;
            if (section == "Contracts" && !NpcStationServices.HasContracts(System)) continue;
            var scroll = new ScrollContainer { Name = section, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FocusMode = Control.FocusModeEnum.None };
            var page = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            page.AddThemeConstantOverride("separation", 6);
            scroll.AddChild(page);
            _tabs.AddChild(scroll);
            _pages[section] = page;
        }

        // Clear the selection along with the old pages.
        SetSelection([], null, false);
        BuildNavigation();
        ClosePanel();
    }

    /// <summary>Shows a section; <paramref name="scrollToEnd"/> scrolls it to the bottom
    /// (newest queued row at the bottom after a buy); <paramref name="openTray"/> false switches the
    /// page without opening the command panel.</summary>
    public void SelectTab(string name, bool scrollToEnd = false, bool openTray = true)
    {
        // The Build tab is refused outright while the selection can't build, so no page switch or
        // sound happens.
        if (name == "Build" && !CanBuildFromSelection) return;
        // Tab index matches page insertion order, because the pages were added to _tabs in the
        // same order as the dictionary.
        var index = _pages.Keys.ToList().IndexOf(name);
        if (index < 0) return;
        var shownBefore = CurrentTab;
        _tabs.CurrentTab = index;
        if (openTray) _commandPanel.Visible = true;
        _panelTitle.Text = name switch
        {
            "Station" => System.StationName,
            "Build" => "Construction",
            "Selection" => "Building control",
            "Travel" => "Navigation",
            "Workshops" => "Vehicle production",
            _ => name
        };
        RefreshNavigation();
        // The open sound plays only when the shown section actually changes.
        if (shownBefore != name) InterfaceAudio.Play(this, UiSound.MenuOpen);
        // Station browsing/queues list newest offers or rows at the bottom after a buy.
        if (scrollToEnd && _tabs.GetTabControl(index) is ScrollContainer scroll)
            scroll.ScrollVertical = int.MaxValue / 2;
    }
}
