using Godot;

namespace ManKind.Client;

public partial class GameUi : CanvasLayer
{
}
