/*
 * Shows a floating panel describing what a mine footprint under the placement overlay would
 * extract. _Ready builds a heading and a BBCode body and hides the panel. Refresh chooses one of
 * four messages: no survey, partly surveyed, no resource, or per-resource lines with
 * MiningSiteEconomics figures. It then sizes and shows the panel, rewriting the body only when the
 * text changed.
 */
using System.Linq;
using ManKind.Sim.Simulation;

namespace ManKind.Client;
using Godot;
using Sim.Terrain;
using Sim.Systems;

/// <summary>
/// AutomaticResource marks the yield that gets the "selected" tag.
/// </summary>
public sealed record MiningSurveyView(int Width, int Depth, bool Surveyed,
    System.Collections.Generic.IReadOnlyList<MiningFootprint.Yield> Resources, ResourceType? AutomaticResource);

public partial class MiningSurveyCard : PanelContainer
{
    Label _heading = null!; RichTextLabel _body = null!;
    /// <summary>
    /// Compared in Refresh so the label text is only reset when the message differs.
    /// </summary>
    string _lastText = "";

    public override void _Ready()
    {
        Theme = CommandTheme.Create();
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", CommandTheme.Panel(true, 12));
        var root = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        root.AddThemeConstantOverride("separation", 8);
        AddChild(root);
        _heading = new Label { Text = "RESOURCE SURVEY", MouseFilter = MouseFilterEnum.Ignore };
        _heading.AddThemeColorOverride("font_color", CommandTheme.Cyan);
        _heading.AddThemeFontSizeOverride("font_size", 15);
        root.AddChild(_heading);
        _body = new RichTextLabel { BbcodeEnabled = true, FitContent = true, ScrollActive = false, MouseFilter = MouseFilterEnum.Stop };
        _body.AddThemeFontSizeOverride("normal_font_size", 14);
        _body.AddThemeColorOverride("default_color", CommandTheme.White);
        root.AddChild(_body);
        Visible = false;
    }

    public void Refresh(PlacementOverlay overlay)
    {
        var survey = overlay.MiningSurvey;
        // The client and home faction are only looked up when per-resource lines will be shown;
        // without a view, home stays null and Estimate gives no market figures.
        var client = survey is { Surveyed: true, Resources.Count: > 0 } ? overlay.Client() : null;
        var home = client?.HasView == true ? FactionCatalog.HomeFor(client.View.FactionId) : null;
        string text = survey is null ? "Point at surveyed ground to inspect the mine footprint." :
            !survey.Surveyed ? $"{survey.Width} × {survey.Depth} cell footprint\n\n[color=#efbf69]Footprint not fully surveyed[/color]\nMove your construction ship over the unknown ground. Earlier discoveries remain known." :
            survey.Resources.Count == 0 ? $"{survey.Width} × {survey.Depth} cell footprint\n\n[color=#efbf69]No resource beneath this footprint[/color]\nMove the mine onto a colored deposit." :
            $"{survey.Width} × {survey.Depth} cells · average resource coverage\n\n" + string.Join("\n", survey.Resources.Select(y =>
            {
                string color = PlanetSurface.ResourceColor(y.Resource).Lightened(0.15f).ToHtml(false);
                string selected = y.Resource == survey.AutomaticResource ? "  • selected" : "";
                var estimate = MiningSiteEconomics.Estimate(y, survey.Surveyed, home);
                string economics = estimate is null ? "" :
                    "\n    " + MiningSiteEconomics.Describe(estimate).Replace("\n", "\n    ");
                return $"[color=#{color}]■ {y.Resource}[/color]{selected}  {y.Incidence}%\n" +
                       $"    {y.GramsPerSecond/1000.0:0.###} kg/s  ·  {y.GramsPerSecond*0.0036:0.###} t/h" + economics;
            })) + "\n\n[color=#94b3c7]Output when powered, with storage space.\nGross/payback exclude other costs and transport.\nCompare footprints; keep rich sites free for mines.[/color]";
        if (_lastText != text) { _lastText = text; _body.Text = text; }
        var size = GetViewportRect().Size;
        Position = new Vector2(16, 176);
        // Width tracks the viewport within 300–420: a 1280-wide viewport gives 720, clamped to
        // 420.
        float width = Mathf.Clamp(size.X - 560, 300, 420);
        float height = Mathf.Max(90, size.Y - 450);
        // Switching to scrolling lets the body's height be capped: its content height, at least
        // 20, at most the viewport-derived limit.
        _body.FitContent = false;
        _body.ScrollActive = true;
        float bodyHeight = Mathf.Min(height, Mathf.Max(20, _body.GetContentHeight()));
        _body.CustomMinimumSize = new Vector2(width - 24, bodyHeight);
        _body.Size = new Vector2(width - 24, bodyHeight);
        // The zero height is raised by the container to its children's minimum size.
        Size = new Vector2(width, 0);
        Visible = true;
    }
}
