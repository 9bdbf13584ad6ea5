using System;
using ManKind.Sim.Simulation;

namespace ManKind.Client;

/// <summary>
/// Local render/interaction toggle for the war layer. F7 = soldiers and ships, F8 = workers.
/// It only hides sprites; the map dimmer, antiquity and the wars simulation are unchanged, because
/// the F1-F6 guidance keeps pointing at those surfaces whether or not the units are drawn.
/// </summary>
public static class UnitDisplay
{
    /// <summary>Raised when either flag changes, so a hidden unit's open HUD panel can be released.</summary>
    public static event Action Changed;

    private static bool _military = true;
    private static bool _civilian = true;

    /// <summary>Default ON.</summary>
    public static bool ShowMilitary
    {
        get => _military;
        set
        {
            // Equal writes return early so Changed fires only on a real flip; a repeated key press
            // handler setting the same value raises nothing.
            if (_military == value) return;
            _military = value;
            Changed?.Invoke();
        }
    }

    /// <summary>Default ON.</summary>
    public static bool ShowCivilian
    {
        get => _civilian;
        set
        {
            if (_civilian == value) return;
            _civilian = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Every kind falls under exactly one flag: anything the catalog does not class as military
    /// follows ShowCivilian.
    /// </summary>
    public static bool Shown(UnitKind kind) => UnitCatalog.IsMilitary(kind) ? ShowMilitary : ShowCivilian;

    /// <returns>A status line for the log.</returns>
    public static string Toggle(bool military)
    {
        if (military) ShowMilitary = !ShowMilitary;
        else ShowCivilian = !ShowCivilian;

        string kind = military ? "War units" : "Civil units";
        // Read after the flip, so the line reports the new state and names the key action that
        // reverses it, e.g. "War units hidden (F7 to show)".
        bool on = military ? ShowMilitary : ShowCivilian;
        return $"{kind} {(on ? "shown" : "hidden")} ({(military ? "F7" : "F8")} to {(on ? "hide" : "show")})";
    }
}
