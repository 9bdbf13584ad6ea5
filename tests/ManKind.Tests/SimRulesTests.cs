/*
 * Checks simulation rules on one Cradle PlanetSimulation shared through CradleFixture. State
 * carries over between tests, so each test adds its own player ids, 101 to 108, and the landers
 * use different cube faces. Site finds the nearest valid placement around a cell, and Lander adds
 * a funded player, moves its ship and lands it. The tests cover research, placement refusals and
 * the depot cap, the factory queue and dismantling, surveys and crews, graduation dates, capped
 * extraction and the accuracy of DetMath.
 */
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;
using Xunit;

namespace ManKind.Tests;

using R = CommandResult;
using K = StructureKind;
using U = UnitKind;
using T = TechId;
using GK = GraduationKind;
using static Graduation;

// One Cradle for the whole class: terrain generation is slow.
public sealed class CradleFixture { public readonly PlanetSimulation Sim = new(StarterPlanets.Cradle); }

/// <summary>
/// xUnit builds one fixture for the class and hands it to every test, so all tests share one
/// simulation.
/// </summary>
public class SimRulesTests : IClassFixture<CradleFixture>
{
    readonly PlanetSimulation _sim;
    public SimRulesTests(CradleFixture f) => _sim = f.Sim;

    /// <summary>
    /// Scans a square of r cells on each side of near, with r = within / CellSize truncated (for
    /// example 300 / 50 gives 6, so 13 × 13 cells). It keeps in-grid cells no farther than within
    /// and returns the nearest one that is walkable and where the footprint validates. If none
    /// fits, it returns the default CellId.
    /// </summary>
    CellId Site(CellId near, K kind, double within)
    {
        var fp = StructureCatalog.Get(kind).Footprint;
        var g = _sim.Grid;
        int r = (int)(within / g.CellSize);
        return (from i in Enumerable.Range(near.I - r, 2 * r + 1) from j in Enumerable.Range(near.J - r, 2 * r + 1)
                where i >= 0 && j >= 0 && i < g.N && j < g.N let c = new CellId(near.Face, i, j)
                let d = g.Distance(c, near) where d <= within orderby d select c)
            .FirstOrDefault(c => _sim.Nav.IsWalkable(c) && _sim.Validator.Validate(c, fp) == PlacementResult.Ok);
    }

    (PlayerState, CellId) Lander(int id, CubeFace face)
    {
        // Each lander starts with 5000 credits and gets 20 settlers in cargo.
        var p = _sim.AddPlayer(id, "P" + id, 5000, 0);
        _sim.MigrateShip(id, 1);
        p.Cargo.Settlers = 20;
        // Lands near the middle of the given face, where the outpost-core footprint fits.
        var at = Site(new CellId(face, _sim.Grid.N / 2, _sim.Grid.N / 2), K.OutpostCore, 300);
        Assert.Equal(R.Ok, _sim.LandShip(id, at));
        return (p, at);
    }

    [Fact]
    public void ResearchNeedsPrerequisitesAndIsPaidOncePerTech()
    {
        var p = _sim.AddPlayer(101, "R", 500, 0);
        Assert.Equal(R.UnknownPlayer, _sim.StartResearch(999, T.SurfaceEngineering));
        Assert.Equal(R.InvalidArgument, _sim.StartResearch(101, (T)200));
        Assert.Equal(R.TechLocked, _sim.StartResearch(101, T.SensorMast)); // needs Surface Engineering
        Assert.Equal(R.Ok, _sim.StartResearch(101, T.SurfaceEngineering));
        // SurfaceEngineering cost 400 of the 500 credits.
        Assert.Equal((100L, T.SurfaceEngineering), (p.Credits, p.ResearchTarget));

        // Setting the bit directly marks the tech known without running a lab.
        p.Techs |= TechCatalog.Bit(T.SurfaceEngineering); // as the lab finishing it does
        Assert.Equal(R.AlreadyKnown, _sim.StartResearch(101, T.SurfaceEngineering));
        // The remaining 100 credits do not cover SensorMast.
        Assert.Equal(R.NotEnoughCredits, _sim.StartResearch(101, T.SensorMast));
        p.Credits = 1000;
        Assert.Equal(R.Ok, _sim.StartResearch(101, T.SensorMast));
        Assert.Equal(R.Ok, _sim.StartResearch(101, T.LargeDepot));
        // Switching back to SensorMast charges nothing again.
        Assert.Equal(R.Ok, _sim.StartResearch(101, T.SensorMast)); // back again: already paid
        Assert.Equal(R.NotEnoughResources, _sim.StartResearch(101, T.HeavyGenerator)); // no core holds its titanium
        // SensorMast and LargeDepot together cost 450 of the 1000 credits, and the failed
        // HeavyGenerator start left the target at SensorMast.
        Assert.Equal((550L, T.SensorMast), (p.Credits, p.ResearchTarget));
    }

    [Fact]
    public void PlacementRefusalsCostNothingAndDepotsAreCappedPerCore()
    {
        var (p, ship) = Lander(102, CubeFace.NegY);
        // Player 103 has too few credits for a core, and player 104 has credits but no landed
        // ship.
        _sim.AddPlayer(103, "", 100, 10);
        _sim.AddPlayer(104, "", 5000, 10); // no ship
        Assert.Equal((R.UnknownPlayer, 0), _sim.PlaceStructure(999, K.OutpostCore, ship));
        Assert.Equal((R.InvalidArgument, 0), _sim.PlaceStructure(102, (K)200, ship));
        Assert.Equal((R.InvalidArgument, 0), _sim.PlaceStructure(102, K.City, ship)); // retired
        Assert.Equal((R.TechLocked, 0), _sim.PlaceStructure(102, K.SensorMast, ship));
        Assert.Equal((R.NotEnoughCredits, 0), _sim.PlaceStructure(103, K.OutpostCore, ship));
        Assert.Equal((R.NoBuilderInRange, 0), _sim.PlaceStructure(104, K.OutpostCore, ship));
        Assert.Equal((R.NoCoreInRange, 0), _sim.PlaceStructure(102, K.Depot, ship));
        // None of the refusals took any credits.
        Assert.Equal(5000, p.Credits);

        var (_, core) = _sim.PlaceStructure(102, K.OutpostCore, ship);
        var depots = Enumerable.Range(0, 3).Select(_ => _sim.PlaceStructure(102, K.Depot, Site(ship, K.Depot, 100))).ToList();
        Assert.Equal(new[] { R.Ok, R.Ok, R.LinkFull }, depots.Select(d => d.Item1)); // two depots per outpost
        Assert.All(depots.Take(2), d => Assert.Equal(core, _sim.GetStructure(d.Item2).CoreId));
        // A core costs 300 and each accepted depot 80. The refused third depot costs nothing.
        Assert.Equal(5000 - 300 - 2 * 80, p.Credits);
    }

    [Fact]
    public void FactoryQueueRefusesWrongOrdersAndDismantleRefundsTheFrame()
    {
        var (p, ship) = Lander(105, CubeFace.NegZ);
        var (_, core) = _sim.PlaceStructure(105, K.OutpostCore, ship);
        var (ok, shop) = _sim.PlaceStructure(105, K.VehicleWorkshop, Site(ship, K.VehicleWorkshop, 100));
        Assert.Equal(R.Ok, ok);
        _sim.AddPlayer(106, "", 5000, 10);
        Assert.Equal(R.UnknownStructure, _sim.QueueVehicle(105, core, U.RoverScout));
        Assert.Equal(R.NotOwner, _sim.QueueVehicle(106, shop, U.RoverScout));
        Assert.Equal(R.InvalidArgument, _sim.QueueVehicle(105, shop, U.Generic)); // the test unit
        Assert.Equal(R.TechLocked, _sim.QueueVehicle(105, shop, U.GunRover));
        p.Techs |= TechCatalog.Bit(T.AssemblyPlant);
        // With AssemblyPlant known, a Lander is refused by the workshop's size limit rather than
        // its tech.
        Assert.Equal(R.ClassTooLarge, _sim.QueueVehicle(105, shop, U.Lander)); // a workshop builds ground only
        long credits = p.Credits;
        p.Credits = 100;
        Assert.Equal(R.NotEnoughCredits, _sim.QueueVehicle(105, shop, U.RoverScout));
        p.Credits = credits;
        // Crew is counted across settlers on the ground and in cargo, since queueing draws one
        // settler per vehicle.
        int crew = p.Settlers + p.Cargo.Settlers;
        for (int k = 0; k < 8; k++) Assert.Equal(R.Ok, _sim.QueueVehicle(105, shop, U.RoverScout));
        Assert.Equal(R.QueueFull, _sim.QueueVehicle(105, shop, U.RoverScout));
        // The queue holds eight vehicles, each charging 150 credits and one settler.
        Assert.Equal((credits - 8 * 150, crew - 8), (p.Credits, p.Settlers + p.Cargo.Settlers));

        Assert.Equal(R.InvalidArgument, _sim.Dismantle(105, core)); // the workshop still hangs on it
        Assert.Equal(R.Ok, _sim.Dismantle(105, shop)); // unfinished: full cost and the queue back
        // The refund is 2100: the queue's 1200 plus 900 for the unfinished workshop.
        Assert.Equal(credits + 900, p.Credits);
    }

    [Fact]
    public void ALandedShipSurveysItsGroundAndCrewsOnlyItsOwnersSites()
    {
        var (_, ship) = Lander(107, CubeFace.PosZ);
        // StepSurveys returns how much work remains, so this loops until every survey is done.
        while (_sim.StepSurveys() > 0) { }
        Assert.True(_sim.IsSurveyed(107, [ship]));

        var (_, core) = _sim.PlaceStructure(107, K.OutpostCore, ship);
        _sim.AddPlayer(108, "P108", 5000, 0);
        _sim.MigrateShip(108, 1);
        // Player 108 lands within 40 of player 107's core.
        Assert.Equal(R.Ok, _sim.LandShip(108, Site(ship, K.Depot, 40))); // beside the other player's site
        // The core still has one crew, so the other player's ship adds none.
        Assert.Equal(1, _sim.ConstructionCrews()[core]);
    }

    [Fact]
    public void GraduationDatesFollowScoreReopeningAndCover()
    {
        const long day = DayMs;
        var tl1 = new HavenRecord { Cover = 10 * day, Tl1At = 5000, Credit = 2000 };
        // A gate whose LiveFrom is unset graduates no one. Cover then ends at Cover, and
        // destruction follows DestructionDelayMs later.
        var g = Of(tl1, new HavenGateRecord()); // gate not live: nobody graduates
        Assert.Equal((false, GK.New, 10 * day, 10 * day + DestructionDelayMs),
            (g.Graduated, g.Kind, g.EndOfCover, g.DestructionAt));

        var gate = new HavenGateRecord { LiveFrom = 1, ReopenedAt = 1000 };
        g = Of(tl1, gate);
        // TL1 at 5000 comes after the reopening, so graduation and cut are both 5000. Cover ends
        // at cut plus Credit, 5000 + 2000 = 7000, and the gift limit ends seven days after
        // graduation.
        Assert.Equal((GK.Tl1, 5000L, 5000L, 7000L, 5000 + 7 * day, StorageGrams),
            (g.Kind, g.GraduatedAt, g.Cut, g.EndOfCover, g.GiftLimitEndsAt, g.StorageCapacityGrams));
        // TL1 at 500 comes before the reopening at 1000, so graduation counts from 1000. The cut
        // is seven days later, and cover ends a further Credit (one day) after the cut.
        g = Of(new HavenRecord { Cover = 30 * day, Tl1At = 500, Credit = day }, gate);
        Assert.Equal((GK.Reopening, 1000L, 1000 + 7 * day, 1000 + 8 * day), (g.Kind, g.GraduatedAt, g.Cut, g.EndOfCover));
        g = Of(new HavenRecord { Cover = day, LeftAt = 2000, Tl1At = 3000 }, gate); // left before TL1
        // Leaving at 2000 before TL1 at 3000 makes the graduation Early, dated at the leave.
        Assert.Equal((GK.Early, 2000L), (g.Kind, g.GraduatedAt));
        Assert.Equal(2000, GiftAllowance(tl1, gate, 1000, 6000));
        // Once the last argument reaches GiftLimitEndsAt, there is no allowance left.
        Assert.Null(GiftAllowance(tl1, gate, 1000, 5000 + 7 * day));
    }

    [Fact]
    public void ExtractionUnderAFoodReserveStopsAtCapacity()
    {
        // Soil and Iron each fit the room left after eight seconds; both together do not.
        var rate = new long[Enum.GetValues<ResourceType>().Length];
        rate[(int)ResourceType.Soil] = rate[(int)ResourceType.Iron] = 50;
        var stock = new long[rate.Length];
        // Stock starts at 200 against a capacity of 1050, so 850 room remains.
        stock[(int)ResourceType.Food] = 200; // the 10 % reserve is already met
        PlanetSimulation.ExtractWithReserve(rate, stock, 1050, 0, 10, 100, new long[rate.Length]);
        // The total must land exactly on the capacity: extraction is trimmed to fit rather than
        // skipped or overshot.
        Assert.Equal(1050, stock.Sum());
    }

    [Fact]
    public void DetMathMatchesTheTrigonometryEverywhere()
    {
        // A step of 0.37 over ±1000 samples hundreds of periods at uneven phases.
        for (double x = -1000; x <= 1000; x += 0.37)
        {
            Assert.Equal(Math.Sin(x), DetMath.Sin(x), 1e-12);
            Assert.Equal(Math.Cos(x), DetMath.Cos(x), 1e-12);
        }
        for (double t = -DetMath.Pi + 0.01; t < DetMath.Pi; t += 0.05)
            Assert.Equal(t, DetMath.Atan2(3 * Math.Sin(t), 3 * Math.Cos(t)), 1e-13);
        // The edge cases: the negative x axis gives π, the origin gives 0, straight down gives
        // −π/2, Acos of the out-of-range 1.5 gives 0, and Acos(−1) gives π.
        Assert.Equal((DetMath.Pi, 0.0, -DetMath.HalfPi, 0.0, DetMath.Pi),
            (DetMath.Atan2(0, -1), DetMath.Atan2(0, 0), DetMath.Atan2(-2, 0), DetMath.Acos(1.5), DetMath.Acos(-1)));
    }
}
