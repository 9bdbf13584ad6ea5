/*
 * Shows a planet summary card next to the mouse pointer. ShowPlanet stores the cursor and
 * overview, and it calls Build to rebuild the whole label tree when the overview object or the
 * computed card width changes. It then queues a deferred SettleLayout pass that sizes the panel to
 * its content height and positions it with Place. The card stays fully transparent until that pass
 * finds it fits inside the viewport, minus the reserved right strip. HidePlanet clears the
 * overview, so the next ShowPlanet always rebuilds.
 */
using Godot;
using System;
using System.Linq;
using Sim = ManKind.Sim.Terrain;
using ManKind.Sim.Systems;

namespace ManKind.Client;

/// <summary>
/// Lightweight game-style mouse-over card. It follows the pointer and neither
/// blocks clicks nor requests the network, keeping dense system views fast.
/// </summary>
public partial class PlanetHoverCard : PanelContainer
{
    /// <summary>
    /// Holds the content tree that Build makes. Build replaces it on every rebuild, and
    /// SettleLayout does nothing while it is null.
    /// </summary>
    private VBoxContainer _content;
    private Label _action;
    /// <summary>
    /// Holds the card width used by the last Build. Label reads it for every label's minimum width,
    /// so it must be set before any label is created.
    /// </summary>
    private float _width;
    private Vector2 _cursor;
    /// <summary>
    /// Pixels at the viewport's right edge that placement and the fit test treat as unavailable.
    /// </summary>
    private float _reservedRight;
    /// <summary>
    /// Ensures at most one deferred SettleLayout is pending at a time.
    /// </summary>
    private bool _layoutQueued;
    /// <summary>
    /// This is true only after SettleLayout confirms the card fits on screen. It decides whether
    /// ShowPlanet can place the card at once and whether the card is opaque.
    /// </summary>
    private bool _layoutReady;
    public PlanetOverview Overview { get; private set; }
    public string ActionHint { get; private set; } = "";

    public PlanetHoverCard()
    {
        Name = "PlanetHoverCard";
        MouseFilter = MouseFilterEnum.Ignore;
        FocusMode = FocusModeEnum.None;
        Visible = false;
        Theme = CommandTheme.Create();
        AddThemeStyleboxOverride("panel", CommandTheme.Panel(true, 12));
        // Wrapped labels can change the minimum height after they are first laid out, so any
        // change triggers another layout pass.
        MinimumSizeChanged += QueueLayout;
    }

    public void ShowPlanet(PlanetOverview overview, Vector2 cursor,
        string actionHint = null, float reservedRight = 0)
    {
        var viewport = GetViewportRect().Size;
        // Example: with a 1280 px viewport and 300 reserved, visible is 980 and the width is 390,
        // the cap. With a 400 px viewport, visible is floored at 160 and the width at 144.
        float visible = Math.Max(160, viewport.X - Math.Max(0, reservedRight));
        float width = Math.Min(390, Math.Max(144, visible - 16));
        // Compares by reference, so an equal but new overview object still causes a rebuild. Width
        // changes under half a pixel are ignored.
        bool rebuild = !ReferenceEquals(Overview, overview) || Math.Abs(_width - width) > 0.5f;
        // A changed hint only updates the existing action label's text, but it still requeues
        // layout because wrapping may change the height.
        bool actionChanged = ActionHint != (actionHint ?? "");
        _cursor = cursor;
        _reservedRight = reservedRight;
        Overview = overview;

        if (rebuild)
        {
            _layoutReady = false;
            // Hides the card through alpha rather than Visible while the new content has no
            // settled size, so the control stays in layout.
            Modulate = new Color(1, 1, 1, 0);
            Build(width);
        }
        ActionHint = actionHint ?? "";
        if (_action != null)
        {
            _action.Text = ActionHint;
            _action.Visible = ActionHint.Length > 0;
        }
        Visible = true;
        if (rebuild || actionChanged || !_layoutReady) QueueLayout();
        // Once layout has settled, later calls just move the card to follow the cursor without
        // waiting a frame.
        if (_layoutReady) Place();
    }

    private void QueueLayout()
    {
        // Does nothing when the card is off the tree or has no overview. MinimumSizeChanged can
        // call it again later.
        if (_layoutQueued || Overview == null || !IsInsideTree()) return;
        _layoutQueued = true;
        // Deferred so the containers have computed their minimum sizes before the height is
        // measured.
        Callable.From(SettleLayout).CallDeferred();
    }

    private void SettleLayout()
    {
        _layoutQueued = false;
        // The card may have been freed, detached or hidden between queueing and this call.
        if (!IsInstanceValid(this) || !IsInsideTree() || Overview == null || _content == null)
            return;
        // The width stays fixed at the built width, and only the height follows the content's
        // combined minimum size.
        var target = new Vector2(_width, GetCombinedMinimumSize().Y);
        if (!Size.IsEqualApprox(target)) Size = target;
        Place();
        var viewport = GetViewportRect().Size;
        // Example: in a 720 px tall viewport, a 710 px card fails the 704 px limit, so it stays
        // transparent.
        _layoutReady = Size.Y <= viewport.Y - 16
            && Size.X <= viewport.X - Math.Max(0, _reservedRight) - 16;
        Modulate = new Color(1, 1, 1, _layoutReady ? 1 : 0);
    }

    private void Place()
    {
        var viewport = GetViewportRect().Size;
        float visible = Math.Max(160, viewport.X - Math.Max(0, _reservedRight));
        float x = _cursor.X + 18;
        float y = _cursor.Y + 22;
        // Prefers a spot right of and below the pointer, and flips to the left or above when it
        // would cross the 8 px margin. Example: cursor x 900, width 390, visible 980 gives 918 +
        // 390 > 972, so x becomes 492.
        if (x + Size.X > visible - 8) x = _cursor.X - Size.X - 18;
        if (y + Size.Y > viewport.Y - 8) y = _cursor.Y - Size.Y - 14;
        // The clamp keeps an 8 px margin. When the card is larger than the space, the upper bound
        // drops to 8 and the card pins to the top-left.
        Position = new Vector2(Math.Clamp(x, 8, Math.Max(8, visible - Size.X - 8)),
                               Math.Clamp(y, 8, Math.Max(8, viewport.Y - Size.Y - 8)));
    }

    public void HidePlanet()
    {
        Visible = false;
        Overview = null;
        ActionHint = "";
        _layoutReady = false;
    }

    private void Build(float width)
    {
        _width = width;
        if (_content != null)
        {
            // Removing the child before QueueFree takes the old content out of the minimum-size
            // calculation at once, instead of at the end of the frame.
            RemoveChild(_content);
            _content.QueueFree();
        }
        _content = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(width - 24, 0),
            Size = new Vector2(width - 24, 0)
        };
        _content.AddThemeConstantOverride("separation", 5);
        AddChild(_content);

        var info = Overview;
        var title = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        title.AddThemeConstantOverride("separation", 8);
        var swatch = new ColorRect
        {
            Name = "PlanetPaletteSwatch",
            MouseFilter = MouseFilterEnum.Ignore,
            Color = info.PlanetId is { } swatchId
                ? PlanetRockPalette.BaseColor(swatchId)
                : new Color(.48f, .59f, .69f),
            CustomMinimumSize = new Vector2(18, 18),
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        title.AddChild(swatch);
        var name = Label(info.Name, CommandTheme.Cyan, 19);
        name.Name = "PlanetOverviewName";
        // Width minus 50 is the content width (width - 24) less the 18 px swatch and the 8 px
        // separation.
        name.CustomMinimumSize = new Vector2(width - 50, 0);
        name.Size = name.CustomMinimumSize;
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        title.AddChild(name);
        _content.AddChild(title);
        // Any region other than Haven or PvE is shown as PvP.
        string region = info.Region switch
        {
            SystemRegion.Haven => "Safe starting zone",
            SystemRegion.PvE => "PvE region",
            _ => "PvP region"
        };
        var regionLabel = Add(info.SystemName + " / " + region, CommandTheme.Muted, 12);
        regionLabel.Name = "PlanetOverviewRegion";
        var techLabel = Add($"TECH LIMIT · TL{info.TechLevel}", CommandTheme.Cyan, 12);
        techLabel.Name = "PlanetOverviewTechLimit";
        var limitLabel = Add(
            $"Research, buildings and new vehicles above TL{info.TechLevel} are unavailable here.",
            CommandTheme.Muted, 12);
        limitLabel.Name = "PlanetOverviewTechLimitNote";
        var colonization = Add(
            info.IsGasGiant ? "GAS GIANT · NO SURFACE COLONIES"
                : info.Colonizable ? $"COLONIZABLE · {TerrainName(info.Biome)}"
                : "NO SURFACE COLONIES",
            CommandTheme.White,
            13);
        colonization.Name = "PlanetOverviewColonization";
        // Example: a radius of 6371000 m shows as "Radius 6371 km". A zero or negative radius
        // shows as uncatalogued, and surface area is added only when known.
        string geometry = (info.RadiusMeters > 0
            ? $"Radius {info.RadiusMeters / 1000d:0.##} km" : "Radius uncatalogued")
            + (info.SurfaceAreaKm2 is { } area ? $" · surface {area:0.##} km²" : "");
        var geometryLabel = Add(geometry, CommandTheme.White, 13);
        geometryLabel.Name = "PlanetOverviewSize";
        if (!info.IsGasGiant && info.PlanetId is { } paletteId)
        {
            var palette = Add(PlanetRockPalette.PaletteName(paletteId),
                CommandTheme.Muted, 12);
            palette.Name = "PlanetOverviewPalette";
        }
        // The relief fraction is shown as a percentage, so 0.123 becomes "~12.3% surface cover".
        if (info.FeatureAreaFraction is { } relief)
        {
            var reliefLabel = Add(
                $"{info.Hills} hills · {info.Craters} craters · ~{relief * 100d:0.#}% surface cover",
                CommandTheme.Muted, 12);
            reliefLabel.Name = "PlanetOverviewRelief";
        }
        if (info.IsGasGiant)
        {
            var resource = Add("Hydrogen atmosphere", CommandTheme.Cyan, 13);
            resource.Name = "PlanetOverviewOrbitalResource";
            var skimmer = Add(
                info.SkimmerAvailable
                    ? "Station skimmers collect Hydrogen from orbit."
                    : "No station skimmer service in this system.",
                CommandTheme.White,
                12);
            skimmer.Name = "PlanetOverviewSkimmer";
        }
        else
        {
            var heading = Add("EXPECTED RESOURCES", CommandTheme.Cyan, 12);
            heading.Name = "PlanetOverviewResourcesHeading";
            var resources = new GridContainer
            {
                Columns = 2,
                MouseFilter = MouseFilterEnum.Ignore
            };
            resources.AddThemeConstantOverride("h_separation", 12);
            resources.AddThemeConstantOverride("v_separation", 3);
            foreach (var expected in info.ExpectedResources)
            {
                var label = Label(
                    $"{expected.Resource} · {expected.Richness}",
                    CommandTheme.White,
                    12);
                // Two columns with a 12 px gap share the content width: (width - 24 - 12) / 2.
                label.CustomMinimumSize = new Vector2((width - 36) / 2f, 0);
                label.Size = label.CustomMinimumSize;
                label.Name = "PlanetExpected" + expected.Resource;
                label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                resources.AddChild(label);
            }
            _content.AddChild(resources);
            // The empty grid is still added. The note tells a known but empty profile apart from a
            // missing one.
            if (info.ExpectedResources.Count == 0)
                Add(info.HasResourceProfile
                        ? "No surface resources listed."
                        : "Resource profile uncatalogued.",
                    CommandTheme.Muted, 12);
            var hint = Add(
                "Public regional expectations. Survey the surface for actual deposits and footprint yields.",
                CommandTheme.Muted, 12);
            hint.Name = "PlanetOverviewSurveyNotice";
        }
        // Created last and empty; ShowPlanet fills it after Build and hides it when the hint is
        // empty.
        _action = Add("", CommandTheme.Cyan, 12);
        _action.Name = "PlanetOverviewAction";
    }

    private Label Add(string text, Color color, int size)
    {
        var label = Label(text, color, size);
        _content.AddChild(label);
        return label;
    }

    private Label Label(string text, Color color, int size)
    {
        var label = new Label
        {
            Text = text,
            MouseFilter = MouseFilterEnum.Ignore,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(_width - 24, 0),
            Size = new Vector2(_width - 24, 0)
        };
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeFontSizeOverride("font_size", size);
        return label;
    }

    /// <summary>
    /// A null or unlisted biome falls back to "SURFACE".
    /// </summary>
    private static string TerrainName(Sim.Terrain.Biome? biome) => biome switch
    {
        Sim.Terrain.Biome.Oceanic => "OCEANIC",
        Sim.Terrain.Biome.Volcanic => "VOLCANIC",
        Sim.Terrain.Biome.Temperate => "TEMPERATE",
        Sim.Terrain.Biome.Desert => "DESERT",
        Sim.Terrain.Biome.Barren => "DRY ROCK",
        Sim.Terrain.Biome.Frozen => "FROZEN",
        _ => "SURFACE"
    };
}

/// <summary>
/// Pairs a resource type with its richness as an immutable value with record value equality.
/// </summary>
public readonly record struct PlanetResourceExpectation(
    ManKind.Sim.Terrain.ResourceType Resource,
    ManKind.Sim.Terrain.Richness Richness);
