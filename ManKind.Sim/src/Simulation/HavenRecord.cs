/*
 * Holds where and when one player's haven was established: system, galaxy coordinate, planet
 * index, home terrain, founding and assigned cells, and room index and count.
 */
using ManKind.Sim.Generation;
using ManKind.Sim.Grid;

namespace ManKind.Sim.Simulation;

public sealed class HavenRecord
{
    public int PlayerId { get; set; }
    public long EstablishedSeconds { get; set; }
    public string SolarSystemId { get; set; } = "";
    public WorldCoordinate GalaxyCoordinate { get; set; }
    public int PlanetIndex { get; set; }
    public string HomeTerrain { get; set; } = "";
    public CellId FoundingCell { get; set; }
    public CellId AssignedZero { get; set; }
    public int RoomIndex { get; set; }
    public int RoomCount { get; set; }
}
