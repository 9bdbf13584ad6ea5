/*
 * Tracks one hold's settlers, per-resource grams and vehicle list, and derives its total and free
 * mass from the gram array.
 */
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

/// <summary>A ship manifest hold: a fixed 200t pool, room for 60 settlers and four vehicle slots.</summary>
public sealed class ShipCargo
{
    public const long CapacityGrams = 200_000_000;
    public const int SettlerCapacity = 60;
    public const int VehicleSlots = 4;
    public const VehicleSize MaxVehicle = VehicleSize.Lander;

    public int Settlers { get; set; }
    private long[] _grams = new long[ResourceTypes.Count];
    /// <summary>
    /// Assigned arrays pass through ResourceTypes.Fit, and the Vehicles setter turns null into an
    /// empty list.
    /// </summary>
    public long[] Grams { get => _grams; set => _grams = ResourceTypes.Fit(value); }
    private List<UnitKind> _vehicles = new();
    public List<UnitKind> Vehicles { get => _vehicles; set => _vehicles = value ?? new(); }
    public long TotalGrams => Grams.Sum();
    /// <summary>
    /// The value is not clamped, so it turns negative whenever the stored grams exceed
    /// CapacityGrams.
    /// </summary>
    public long FreeGrams => CapacityGrams - TotalGrams;
    /// <summary>
    /// Copies the gram array and the vehicle list, so changing either collection on the clone
    /// leaves this hold unchanged.
    /// </summary>
    public ShipCargo Clone() => new() { Settlers = Settlers, Grams = (long[])Grams.Clone(), Vehicles = new(Vehicles) };
}
