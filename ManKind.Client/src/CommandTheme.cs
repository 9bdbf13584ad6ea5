/*
 * Builds the console's Godot Theme in code from a fixed six-color palette. Create gives each
 * Button state a framed StyleBoxFlat from the shared ButtonBox helper, sets button and label font
 * colors, and gives Panel and PanelContainer the plain Panel box. Panel can also be called
 * directly for an elevated box. Each call builds new style box objects rather than sharing one.
 */
using Godot;

namespace ManKind.Client;

/// <summary>
/// Diegetic presentation authored in code rather than as a saved theme
/// resource: navigation-console palette and framed button boxes.
/// </summary>
public static class CommandTheme
{
	public static readonly Color Ink = new(0.025f, 0.045f, 0.075f, 0.97f);
	public static readonly Color Surface = new(0.055f, 0.09f, 0.135f, 1.0f);
	public static readonly Color Line = new(0.15f, 0.28f, 0.36f, 1.0f);
	public static readonly Color Cyan = new(0.40f, 0.87f, 0.94f, 1.0f);
	public static readonly Color Muted = new(0.58f, 0.70f, 0.78f, 1.0f);
	public static readonly Color White = new(0.88f, 0.95f, 0.98f, 1.0f);

	/// <summary>
	/// Draws a 1-pixel border on every side with 3-pixel corners and 12 by 8 content margins. Panel
	/// starts from this box and then overrides the margins and corners.
	/// </summary>
	private static StyleBoxFlat ButtonBox(Color fill, Color border) => new()
	{
		BgColor = fill,
		BorderColor = border,
		BorderWidthLeft = 1,
		BorderWidthRight = 1,
		BorderWidthTop = 1,
		BorderWidthBottom = 1,
		CornerRadiusTopLeft = 3,
		CornerRadiusTopRight = 3,
		CornerRadiusBottomLeft = 3,
		CornerRadiusBottomRight = 3,
		ContentMarginLeft = 12,
		ContentMarginRight = 12,
		ContentMarginTop = 8,
		ContentMarginBottom = 8,
	};
	/// <summary>The console theme: framed buttons, white labels and inked panels.</summary>
	public static Theme Create()
	{
		var theme = new Theme { DefaultFontSize = 14 };
		theme.SetStylebox("normal", "Button", ButtonBox(Surface, Line));
		// The hover fill moves 12 percent of the way from Surface toward Cyan, a slight tint,
		// while the border turns full Cyan.
		theme.SetStylebox("hover", "Button", ButtonBox(Surface.Lerp(Cyan, 0.12f), Cyan));
		theme.SetStylebox("pressed", "Button", ButtonBox(Cyan.Darkened(0.55f), Cyan));
		theme.SetStylebox("disabled", "Button", ButtonBox(Ink, Line.Darkened(0.3f)));
		// An empty focus box means no focus outline is drawn over the button.
		theme.SetStylebox("focus", "Button", new StyleBoxEmpty());
		theme.SetColor("font_color", "Button", White);
		theme.SetColor("font_hover_color", "Button", Cyan);
		theme.SetColor("font_pressed_color", "Button", White);
		theme.SetColor("font_disabled_color", "Button", Muted.Darkened(0.35f));
		theme.SetColor("font_color", "Label", White);
		theme.SetStylebox("panel", "PanelContainer", Panel(false));
		theme.SetStylebox("panel", "Panel", Panel(false));
		return theme;
	}

	/// <summary>A framed panel; an elevated one is darker, bordered in cyan and casts a shadow.</summary>
	public static StyleBoxFlat Panel(bool elevated, int margin = 12)
	{
		var box = ButtonBox(elevated ? Ink : Surface, elevated ? Cyan.Darkened(0.45f) : Line);
		// Replaces the 12 by 8 button margins with one margin on all four sides, 12 by default.
		box.SetContentMarginAll(margin);
		box.SetCornerRadiusAll(4);
		if (elevated)
		{
			box.ShadowColor = new Color(0, 0, 0, 0.45f);
			box.ShadowSize = 6;
		}
		return box;
	}
}
