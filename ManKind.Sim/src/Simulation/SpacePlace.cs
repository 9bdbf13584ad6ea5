using System.Text.Json.Serialization;
using ManKind.Sim.Numerics;

namespace ManKind.Sim.Simulation;

/// <summary>Where the ship is in space: holding at a point on the shared plane, or at a
/// specific planet or gate.</summary>
public sealed record SpacePlace
{
    /// <summary>
    /// Body is kept non-null here; a null init becomes empty.
    /// </summary>
    private readonly string _body = "";

    public SpacePlace() { }

    /// <summary>
    /// All defaults: Body empty, X and Z zero.
    /// </summary>
    public static readonly SpacePlace Docked = new();

    public SpacePlaceKind Kind { get; init; }

    /// <summary>The specific place, for <see cref="SpacePlaceKind.Planet"/> and
    /// <see cref="SpacePlaceKind.Gate"/>; empty for holding.</summary>
    public string Body { get => _body; init => _body = value ?? ""; }

    /// <summary>X and Z along the shared space plane while holding; zero for planets and
    /// gates, and when a holding position is not finite.</summary>
    public double X { get; init; }
    public double Z { get; init; }

    /// <summary>
    /// Any non-finite coordinate yields Docked, not a holding place with NaN or infinity.
    /// </summary>
    public static SpacePlace HoldingAt(double x, double z) =>
        double.IsFinite(x) && double.IsFinite(z)
            ? new SpacePlace { Kind = SpacePlaceKind.Holding, X = x, Z = z }
            : Docked;
    public static SpacePlace AtPlanet(string planetId) =>
        new() { Kind = SpacePlaceKind.Planet, Body = planetId };
    public static SpacePlace AtGate(string gateId) =>
        new() { Kind = SpacePlaceKind.Gate, Body = gateId };
}
