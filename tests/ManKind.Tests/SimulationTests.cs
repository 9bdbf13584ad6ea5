using ManKind.Sim.Grid;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;
using Xunit;

namespace ManKind.Tests;

public class SimulationTests
{
    /// <summary>A colony ship lands on Cradle, raises an outpost core, and the core is finished
    /// after its build time; a second core on the same ground is refused.</summary>
    [Fact]
    public void LandedShipBuildsAnOutpostCore()
    {
        var sim = new PlanetSimulation(StarterPlanets.Cradle);
        var player = sim.AddPlayer(1, "Ada", 5000, 0);
        sim.MigrateShip(1, 1);
        player.Cargo.Settlers = 20;

        // A cell near the centre of face 0 where the core's footprint fits.
        var spec = StructureCatalog.Get(StructureKind.OutpostCore);
        int c = sim.Grid.N / 2;
        var site = Enumerable.Range(0, c).SelectMany(d => new[] { new CellId(CubeFace.PosX, c + d, c), new CellId(CubeFace.PosX, c, c + d) })
            .First(cell => sim.Nav.IsWalkable(cell) && sim.Validator.Validate(cell, spec.Footprint) == PlacementResult.Ok);
        Assert.Equal(CommandResult.Ok, sim.LandShip(1, site));

        var (placed, id) = sim.PlaceStructure(1, StructureKind.OutpostCore, site);
        Assert.Equal(CommandResult.Ok, placed);
        Assert.True(sim.GetStructure(id).BuildRemaining > 0);

        sim.AdvanceEconomy(spec.BuildSeconds + 5);
        Assert.Equal(0, sim.GetStructure(id).BuildRemaining);
        Assert.Equal(5000 - spec.CostCredits, player.Credits);

        var (refused, none) = sim.PlaceStructure(1, StructureKind.OutpostCore, site);
        Assert.Equal(CommandResult.InvalidPlacement, refused);
        Assert.Equal(0, none);
    }
}
