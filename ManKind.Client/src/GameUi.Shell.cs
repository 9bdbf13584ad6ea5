/*
 * Builds and maintains the game UI's command shell: a status bar, a row of page buttons, a
 * right-side command panel holding the pages, and a bottom-left selection card. CreateCommandShell
 * creates these controls once and stores them in fields. The other methods later refill, toggle or
 * refresh those fields. BuildNavigation rebuilds the page buttons for the current view, space or
 * planet, and RefreshNavigation keeps each button's pressed state in step with CurrentTab.
 * SetSelection and SetSpaceShipSelection record what the player selected, refresh the card, and
 * rebuild or close the Selection and Build pages that depend on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManKind.Net;
using ManKind.Sim.Station;
using ManKind.Sim.Units;
using Godot;

namespace ManKind.Client;

public partial class GameUi : CanvasLayer
{
    /// <summary>
    /// Creates every shell control and keeps it in a field, so it must run before BuildNavigation,
    /// RefreshSpaceSelection or the panel methods touch those fields; ClosePanel and SetSelection
    /// return early while the fields are still null.
    /// </summary>
    private void CreateCommandShell(Control root)
    {
        root.Theme = CommandTheme.Create();
        // The status bar spans the top edge with 16 px side margins; Ignore lets clicks pass
        // through to the view underneath.
        var contextBar = new PanelContainer
        {
            Name = "CommandStatus",
            AnchorRight = 1,
            OffsetLeft = 16,
            OffsetRight = -16,
            OffsetTop = 10,
            OffsetBottom = 56,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        contextBar.AddThemeStyleboxOverride("panel", CommandTheme.Panel(false, 10));
        var content = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _sectorLabel = new Label { Text = "HAVEN / SYSTEM SPACE", MouseFilter = Control.MouseFilterEnum.Ignore };
        _sectorLabel.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        _sectorLabel.AddThemeFontSizeOverride("font_size", 13);
        content.AddChild(_sectorLabel);
        _topBar = new Label
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        content.AddChild(_topBar);
        contextBar.AddChild(content);
        root.AddChild(contextBar);
        // The navigation row sits just below the status bar (status bar bottom 56, row top 66) and
        // is filled by BuildNavigation.
        _navigationRow = new HBoxContainer
        {
            Name = "CommandNavigation",
            OffsetLeft = 16,
            OffsetTop = 66,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        root.AddChild(_navigationRow);
        // Anchored to the right edge: offsets -496 to -16 give a 480 px wide panel running from
        // 112 px below the top to 16 px above the bottom, hidden until a page opens.
        _commandPanel = new PanelContainer
        {
            Name = "CommandPanel",
            Visible = false,
            AnchorLeft = 1,
            AnchorRight = 1,
            AnchorBottom = 1,
            OffsetLeft = -496,
            OffsetRight = -16,
            OffsetTop = 112,
            OffsetBottom = -16
        };
        _commandPanel.AddThemeStyleboxOverride("panel", CommandTheme.Panel(true, 14));
        var panel = new VBoxContainer();
        var title = new HBoxContainer();
        _panelTitle = new Label { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        _panelTitle.AddThemeFontSizeOverride("font_size", 20);
        _panelTitle.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        title.AddChild(_panelTitle);
        var close = Btn(title, "Close", ClosePanel, enabled: true);
        close.TooltipText = "Close this panel · Esc";
        panel.AddChild(title);
        // Tab headers are hidden, so pages change only through SelectTab, driven by the navigation
        // buttons and order buttons.
        _tabs = new TabContainer
        {
            Name = "CommandPages",
            TabsVisible = false,
            TabFocusMode = Control.FocusModeEnum.None,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        panel.AddChild(_tabs);
        _commandPanel.AddChild(panel);
        root.AddChild(_commandPanel);
        // Anchored to the bottom-left corner, 640 px wide; growing toward Begin makes extra
        // content push the card upward rather than off-screen.
        _selectionPanel = new PanelContainer
        {
            Name = "SelectionCard", AnchorTop = 1, AnchorBottom = 1, OffsetLeft = 16, OffsetRight = 656,
            OffsetTop = -212, OffsetBottom = -16, GrowVertical = Control.GrowDirection.Begin
        };
        _selectionPanel.AddThemeStyleboxOverride("panel", CommandTheme.Panel(true, 14));
        var box = new VBoxContainer();
        _selectionTitle = new Label { Text = "SURFACE COMMAND", TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        _selectionTitle.AddThemeFontSizeOverride("font_size", 19);
        _selectionTitle.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        box.AddChild(_selectionTitle);
        // The 580 px minimum width gives word wrapping a width to break at; two visible lines cap
        // the status text's height.
        _selectionStatus = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(580, 0), MaxLinesVisible = 2 };
        box.AddChild(_selectionStatus);
        _selectionWorkforce = new Label { Name = "SelectedBuildingWorkforce", Visible = false, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        _selectionWorkforce.AddThemeFontSizeOverride("font_size", 13);
        _selectionWorkforce.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        box.AddChild(_selectionWorkforce);
        _selectionOrders = new HFlowContainer();
        box.AddChild(_selectionOrders);
        _selectionHint = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, MaxLinesVisible = 2 };
        _selectionHint.AddThemeFontSizeOverride("font_size", 13);
        _selectionHint.AddThemeColorOverride("font_color", CommandTheme.Muted);
        box.AddChild(_selectionHint);
        _selectionPanel.AddChild(box);
        root.AddChild(_selectionPanel);
        CreateTutorialCard(root);
    }
    /// <summary>
    /// Rebuilds the page buttons from scratch, because the page list differs between space and
    /// planet views and with the system's station services.
    /// </summary>
    private void BuildNavigation()
    {
        foreach (var child in _navigationRow.GetChildren(false).ToArray())
        {
            // Removing each child before QueueFree empties the row at once, so the new buttons are
            // not laid out beside old ones still waiting to be freed.
            _navigationRow.RemoveChild(child);
            child.QueueFree();
        }
        _navigation.Clear();
        var pages = InSpace
            ? new[] { "Galaxy", "System", "Station", "Travel", "Contracts", "Research", "Fleet",
"Social", "Tutorial" }
            : new[] { "Galaxy", "System", "Research", "Colony", "Survey", "Ship", "Fleet",
"Social", "Tutorial" };
        foreach (var page in pages)
        {
            // Station and Contracts pages need a station in the system, and Contracts also needs
            // that station to offer contracts.
            if (!System.HasStation && (page is "Station" or "Contracts"))
                continue;
            if (page == "Contracts" && !NpcStationServices.HasContracts(System))
                continue;
            var target = page;
            // The Travel and Social pages are shown as "Navigation" and "Contacts"; the page key
            // stays unchanged for naming, lookup and SelectTab.
            var open = Btn(_navigationRow, page == "Travel" ? "Navigation" : page == "Social" ? "Contacts" : page,
                () =>
            {
                if (target == "Galaxy")
                {
                    ClosePanel();
                    BrowseGalaxyRequested?.Invoke();
                    return;
                }
                if (target == "System")
                {
                    ClosePanel();
                    BrowseSystemRequested?.Invoke();
                    return;
                }
                // Survey opens through ShowResourceSurvey only when it isn't already current;
                // pressing it again falls through to the toggle below and closes the panel.
                if (target == "Survey" && CurrentTab != target) { ShowResourceSurvey(); return; }
                if (target == "Tutorial") { ShowTutorial(); return; }
                // Pressing the button of the open page closes the panel, and any other page is
                // opened in place.
                if (CurrentTab == target) ClosePanel(); else SelectTab(target, false);
            }, enabled: !InSpace || page != "Research");
            open.Name = "Open" + page;
            // Galaxy and System close the panel and raise an event instead of opening a page, so
            // they are not toggle buttons.
            open.ToggleMode = page is not ("System" or "Galaxy");
            if (InSpace && page == "Research")
                open.TooltipText = "View your colony on a planet to manage its research labs.";
            _navigation[page] = open;
        }
        AddDisplayButtons();
        // The card shows on planets by default; in space, RefreshSpaceSelection shows it only
        // while the ship is selected.
        _selectionPanel.Visible = !InSpace;
        RefreshTutorial();
        RefreshSelection();
    }
    private void RefreshNavigation()
    {
        // SetPressedNoSignal changes the look without firing the button's press handler, so
        // syncing cannot reopen or close a page.
        foreach (var (page, button) in _navigation)
            button.SetPressedNoSignal(CurrentTab == page);
    }
    public void ClosePanel()
    {
        if (_commandPanel == null)
            return;
        var wasVisible = _commandPanel.Visible;
        _commandPanel.Visible = false;
        RefreshNavigation();
        // The close sound plays only on a real visible-to-hidden change, so repeated or redundant
        // closes are silent.
        if (wasVisible)
            InterfaceAudio.Play(this, UiSound.MenuClose);
    }
    /// <summary>
    /// True only on a planet, and then either when a ground builder is available or when the
    /// selected ship is landed, not moving and not in an orbit transfer; for example, a selected
    /// landed ship that is still flying gives false unless a ground builder exists.
    /// </summary>
    public bool CanBuildFromSelection => !InSpace && (HasGroundBuilder || (ShipSelected && !ShipOrbitTransition && _client?.View.ShipLanded.HasValue == true && !_client.View.ShipMoving));
    public event Action<PlanOp> PlanSelectionRequested;
    public event Action MoveSelectionRequested;
    public event Action ClearSelectionRequested;
    /// <summary>
    /// Replaces the selection with a copy of the given ids, disarms any space move, then rebuilds
    /// or closes the Selection and Build pages to match.
    /// </summary>
    public void SetSelection(IReadOnlyCollection<int> units, int? structureId, bool shipSelected)
    {
        _selectedUnits.Clear();
        foreach (var id in units) _selectedUnits.Add(id);
        SelectedStructureId = structureId;
        ShipSelected = shipSelected;
        SpaceMoveArmed = false;
        // The selection is stored even before the shell or client exists; only the UI refresh is
        // skipped.
        if (_client == null || _selectionTitle == null)
            return;
        RefreshSelection();
        // Dropping the cached signature forces the following Rebuild to redraw the Selection page
        // even if the signature string looks unchanged.
        _signatures.Remove("Selection");
        // Structure details stay open only for a structure the player owns and the client still
        // knows; anything else closes the page.
        if (CurrentTab == "Selection" && SelectedStructureId is int selectedId && _client.Structures.TryGetValue(selectedId, out var structure) && structure.Owner == PlayerId)
            Rebuild("Selection", SelectionDetailSignature(), BuildSelectionDetails);
        else if (CurrentTab == "Selection")
            ClosePanel();
        if (CurrentTab == "Build" && CanBuildFromSelection)
        {
            _signatures.Remove("Build");
            // The signature combines techs and the flags that decide which build options appear,
            // so the menu redraws when any of them changes.
            Rebuild("Build", $"{_client.View.Techs}|{CanBuildFromSelection}|{ShipSelected}|{HasGroundBuilder}", BuildBuildMenu);
        }
        // && binds tighter than ||: the panel closes when Build is open but building is no longer
        // possible, or when Selection is open with no structure selected.
        if (CurrentTab == "Build" && !CanBuildFromSelection || CurrentTab == "Selection" && SelectedStructureId is null)
            ClosePanel();
    }
    /// <summary>
    /// Space-only selection: clears units and structures, and arms a move only when the ship is
    /// actually selected.
    /// </summary>
    public void SetSpaceShipSelection(bool selected, bool moveArmed = false)
    {
        if (!InSpace) return;
        _selectedUnits.Clear();
        SelectedStructureId = null;
        ShipSelected = selected;
        SpaceMoveArmed = selected && moveArmed;
        RefreshSelection();
    }
    /// <summary>
    /// Space version of the selection card: hidden unless the ship is selected. The texts are
    /// refreshed on every call, but the order buttons are rebuilt only when their key changes.
    /// </summary>
    private void RefreshSpaceSelection()
    {
        _selectionPanel.Visible = ShipSelected;
        if (!ShipSelected) return;
        _selectionTitle.Text = "PLUMBLINE / SYSTEM SPACE";
        _selectionStatus.Text = System.HasStation
            ? "Move to a station to dock, choose a planet surface, or fly to a point in space."
            : "Choose a planet surface, travel through a gate, or fly to a point in space. No NPC station in this system.";
        _selectionHint.Text = SpaceMoveArmed ? "Click a destination · Esc cancels." : "Right-click a destination to move · Move arms a destination click.";
        // The key holds every value that changes which buttons appear or whether they are enabled;
        // an unchanged key keeps the existing buttons.
        string key = $"space|{System.Id}|{ShipSelected}|{SpaceMoveArmed}|{Leaving}";
        if (_selectionOrderKey == key) return;
        _selectionOrderKey = key;
        foreach (var child in _selectionOrders.GetChildren(false).ToArray()) { _selectionOrders.RemoveChild(child); child.QueueFree(); }
        // The space card has no Build order, so the stored build button reference is cleared along
        // with the old buttons.
        _buildOrder = null;
        // Move is disabled while the ship is leaving the system.
        var move = Btn(_selectionOrders, "Move", () => MoveSelectionRequested?.Invoke(), enabled: !Leaving);
        move.Name = "SelectedSpaceShipMove";
        if (System.HasStation)
        {
            var station = Btn(_selectionOrders, "Station", () => SelectTab("Station", false), enabled: true);
            station.Name = "SelectedSpaceShipStation";
        }
        // Clear raises the event for the world view and also deselects locally, so the card hides
        // at once.
        var clear = Btn(_selectionOrders, "Clear selection", () => { ClearSelectionRequested?.Invoke(); SetSpaceShipSelection(false, false); }, enabled: true);
        clear.Name = "SelectedSpaceShipClear";
    }
}
