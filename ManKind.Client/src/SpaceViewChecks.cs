using ManKind.Net;
using ManKind.Sim.Numerics;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;

namespace ManKind.Client;

/// <summary>
/// Self-checks of the space screen (<c>--space-check</c>) and of offline traffic (<c>--traffic-check</c>): each
/// yields one line per problem found, then a summary line.
/// </summary>
public static class SpaceViewChecks
{
    /// <summary>Checks a settled view: the camera's eye is out of every solid body and every ship stands somewhere sane.</summary>
    public static IEnumerable<string> Run(SystemView view)
    {
        int problems = 0;
        var layout = SpaceLayout.Of(view.System);
        var eye = view.CameraPose.Position;
        foreach (var body in layout.Bodies)
            if (Solid(body) && (eye - body.Centre).Length < body.Radius)
            {
                problems++;
                yield return $"space-check: the camera is inside {body.Body.Name}";
            }
        foreach (var line in Ships(layout, view.Source?.Ships, view.DrawTick))
        {
            problems++;
            yield return "space-check: " + line;
        }
        yield return $"space-check: {problems} problem(s), {view.Source?.Ships.Count ?? 0} ship(s), {layout.Bodies.Count} bodies";
    }

    /// <summary>Runs offline traffic for <paramref name="horizonSeconds"/> of traffic time, checking the ships every second.</summary>
    public static IEnumerable<string> Traffic(OfflineTraffic traffic, double horizonSeconds)
    {
        int problems = 0;
        for (double t = 0; t <= horizonSeconds; t += 1)
        {
            foreach (var line in Ships(traffic.Layout, traffic.Ships, traffic.TickNow))
            {
                problems++;
                yield return $"traffic-check: t={t:0}s {line}";
            }
            traffic.FastForward(1);
        }
        yield return $"traffic-check: {problems} problem(s) over {horizonSeconds:0} s with {traffic.Ships.Count} ship(s)";
    }

    static bool Solid(SpaceBody body) => body.Radius > 0 && body.Body.Kind is BodyKind.Star or BodyKind.GasGiant or BodyKind.Planet;

    static IEnumerable<string> Ships(SpaceLayout layout, IReadOnlyDictionary<int, RemoteShip> ships, double tick)
    {
        if (ships == null) yield break;
        foreach (var (id, ship) in ships)
        {
            Vec3d at = ship.Plan.At(tick).Position;
            if (!double.IsFinite(at.X) || !double.IsFinite(at.Y) || !double.IsFinite(at.Z))
                yield return $"ship {id}: position is not a number";
            else if (!layout.IsInsideBounds(at.X, at.Z))
                yield return $"ship {id}: outside the play area at ({at.X:0}, {at.Z:0})";
            else if (layout.Bodies.FirstOrDefault(b => Solid(b) && (at - b.Centre).Length < b.Radius * 0.99) is { } inside)
                yield return $"ship {id}: inside {inside.Body.Name}";
        }
    }
}
