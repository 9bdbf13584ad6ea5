/*
 * Draws a filled, antialiased circle across the control's smaller side, redrawn whenever Colour
 * changes.
 */
namespace ManKind.Client;
using Godot;

public partial class StatusDot : Control
{
    Color _colour = MainMenu.Grey;
    public Color Colour { get => _colour; set { _colour = value; QueueRedraw(); } }
    public override void _Draw() => DrawCircle(Size / 2f, Mathf.Min(Size.X, Size.Y) / 2f, _colour, true, -1f, true);
}
