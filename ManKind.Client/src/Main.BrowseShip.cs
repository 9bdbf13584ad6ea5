using System;
using Godot;
using ManKind.Net;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;

namespace ManKind.Client;

/// <summary>
/// Controller for the main scene: the live game view over a <see cref="NetSession"/>.
/// </summary>
public partial class Main : Node3D
{
    /// <summary>The observer's own ship on <paramref name="planetId"/>, or null. A ship
    /// landed on the surface reports its cell and position. A ship on a space flight plan
    /// that lands on the planet reports the entry point while it is on its
    /// surface-zone leg, with the elapsed time and duration of that leg.</summary>
    private PlanetBrowseView.BrowseShipState? BrowseShipState(string planetId)
    {
        var welcome = _net?.Client.Welcome;
        if (welcome == null)
            return null;
        var client = _net!.Client;
        int me = _net.PlayerId;
        if (welcome.PlanetId == planetId)
        {
            var surface = _planetBrowse?.Surface;
            if (surface != null && client.LandedShips.TryGetValue(me, out var cell))
                return new PlanetBrowseView.BrowseShipState(
                    me, cell, client.ShipPositionOf(me, surface.Grid) ?? surface.Grid.CellCenter(cell),
                    client.ShipMoving(me), client.ShipTransition(me));
        }
        // The landed check above falls through here when the ship is not found on the surface.
        if (StarSystems.IsSpace(welcome.PlanetId) && client.Layout is { } layout
            && client.Traffic.TryGetValue(me, out var ship) && layout.PlanetOf(planetId) is { } here
            && ship.Plan.Target == here.Index && ship.Plan.End == PlanEnd.Departing)
        {
            var plan = ship.Plan;
            double now = client.SpaceTickNow;
            // Only the first surface-zone leg is considered: whatever its timing, the loop returns
            // on it and never looks at a later one.
            for (int i = 0; i < plan.Legs.Count; i++)
            {
                if (plan.Legs[i].Kind != LegKind.Land)
                    continue;
                // Ticks scale to seconds by 0.1 per tick, so a leg that started 30 ticks ago
                // reports 3.0 elapsed; duration uses the same scale so the two compare directly.
                double elapsed = (now - plan.LegStartTick(i)) * 0.1;
                double duration = plan.Legs[i].Ticks * 0.1;
                // Outside that leg's window, before it starts or after it ends, the ship is not
                // shown on this planet at all.
                if (elapsed < 0 || elapsed > duration || _planetBrowse?.Surface is not { } surface)
                    return null;
                var entry = here.Column(me).EntryDirection;
                return new PlanetBrowseView.BrowseShipState(
                    me, surface.Grid.CellOf(entry), entry, true,
                    new SurfaceTransitionRecord(me, entry, elapsed, duration, Ascending: false));
            }
        }
        return null;
    }
}
