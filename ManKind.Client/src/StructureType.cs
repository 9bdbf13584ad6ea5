/*
 * Groups a structure's name, footprint and height into one record compared by value.
 */
using ManKind.Sim.Placement;

namespace ManKind.Client;

public sealed record StructureType(
    string Name,
    FootprintSpec Footprint,
    float HeightM);
