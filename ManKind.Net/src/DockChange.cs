/*
 * Three byte-backed choices, where None is the zero value and so the default.
 */
namespace ManKind.Net;

public enum DockChange : byte
{
    None,
    Dock,
    Undock
}
