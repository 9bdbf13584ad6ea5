using Godot;

namespace ManKind.Client;

/// <summary>
/// One shared input lock. An owner registers itself with a predicate. Player key handlers ask
/// <see cref="Blocked"/> before they act, and it holds only while the owner is valid, in the tree
/// and its predicate returns true.
/// </summary>
public static class InputGate
{
    static Node _owner;
    static System.Func<bool> _blocking = () => false;

    /// <summary>
    /// A later registration replaces the earlier owner, so only one lock holds at a time.
    /// </summary>
    public static void Register(Node owner, System.Func<bool> blocking) { _owner = owner; _blocking = blocking; }
    /// <summary>
    /// A freed owner or one out of the tree never blocks, even if its predicate would still return
    /// true.
    /// </summary>
    public static bool Blocked => _owner != null && GodotObject.IsInstanceValid(_owner) && _owner.IsInsideTree() && _blocking();
}
