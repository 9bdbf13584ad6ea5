/*
 * Declares enums for terrain: biome, cell flag bits, resource type, richness and feature kind.
 * CellFlags combine, so a steep land cell is Land | Steep, value 5; TerrainFeatureKind alone has
 * the default int backing.
 */
namespace ManKind.Sim.Terrain;

public enum Biome : byte
{
    Temperate,
    Volcanic,
    Oceanic,
    Desert,
    Barren,
    Frozen,
    Gas,
}

[Flags]
public enum CellFlags : byte
{
    None = 0,
    Land = 1 << 0,
    Lava = 1 << 1,
    Steep = 1 << 2,
}

public enum ResourceType : byte
{
    Soil,
    Rock,
    Water,
    Food,
    Iron,
    Copper,
    Oil,
    Gas,
    Titanium,
    Iridium,
    Uranium,
    Hydrogen,
    Silver,
    Gold,
    Runnel,
    Concrete,
    Polymer,
}

public enum Richness : byte
{
    None,
    Poor,
    Medium,
    Rich,
}

public enum TerrainFeatureKind
{
    Hill,
    Crater,
}
