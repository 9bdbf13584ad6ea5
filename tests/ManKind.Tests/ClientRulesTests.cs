/*
 * Tests for the client rules that need no engine. SurfaceOrderRules.Resolve turns a clicked
 * target, the selected vehicles, an optional selected ship and the Ctrl key into a verb, a list of
 * steps and an explaining text. UnitSelectionRules.BoxSelection merges a box drag into the current
 * selection. The shared fixtures below fix the distances and ids that the assertions trace.
 */
using ManKind.Client;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Units;
using Xunit;

namespace ManKind.Tests;

/// <summary>The engine-free rules behind a right-click on the surface and a box drag.</summary>
public class ClientRulesTests
{
    /// <summary>
    /// Moves onto terrain, and moves forced with Ctrl, aim at Cell. Attacks, and the move beside a
    /// flying ship, aim at Anchor.
    /// </summary>
    static readonly CellId Cell = new(CubeFace.PosX, 3, 4), Anchor = new(CubeFace.PosX, 5, 5);
    /// <summary>
    /// The third value is the vehicle's distance in meters: the Hauler at 10 is nearer than the
    /// Rover at 12, and that order decides who takes a single free berth.
    /// </summary>
    static readonly SelectedVehicle Hauler = new(7, UnitKind.GroundHauler, 10);
    static readonly SelectedVehicle Rover = new(8, UnitKind.GunRover, 12);
    static readonly SelectedShip Ship = new(true, 20, []);

    /// <summary>
    /// The same flag is passed for both finished arguments. The id 42 is what the dock steps must
    /// target.
    /// </summary>
    static SurfaceTarget Bay(bool finished = true, int freeSlots = 8) =>
        new(TargetKind.OwnStructure, Cell, Anchor, 42, StructureKind.VehicleBay, finished, finished, freeSlots, Name: "Bay");

    [Fact]
    public void GroundClicksMoveAndCtrlForcesAMove()
    {
        // A ship in the selection adds a second step, MoveShip after MoveUnits, and both steps go
        // to the clicked cell.
        var move = SurfaceOrderRules.Resolve(SurfaceTarget.Terrain(Cell), [Hauler], Ship, ctrl: false);
        Assert.Equal(SurfaceVerb.Move, move.Verb);
        Assert.Equal(new[] { StepKind.MoveUnits, StepKind.MoveShip }, move.Steps.Select(s => s.Kind));
        Assert.All(move.Steps, s => Assert.Equal(Cell, s.Goal));

        var rival = new SurfaceTarget(TargetKind.Rival, Cell, Anchor, 9, Name: "rival Bay");
        // A rival gives no steps unless Ctrl is held; then it gives a plain move to Cell.
        Assert.Empty(SurfaceOrderRules.Resolve(rival, [Hauler], null, ctrl: false).Steps);
        var forced = SurfaceOrderRules.Resolve(rival, [Hauler], null, ctrl: true);
        Assert.Equal(SurfaceVerb.Move, forced.Verb);
        Assert.Equal(Cell, forced.Steps.Single().Goal);
        Assert.Empty(SurfaceOrderRules.Resolve(SurfaceTarget.Nothing, [Hauler], Ship, ctrl: false).Steps);
    }

    [Fact]
    public void StraysAreAttackedByArmedVehiclesOnly()
    {
        var stray = new SurfaceTarget(TargetKind.Stray, Cell, Anchor, 3, Name: "Hound");
        // Only the Rover is armed, so the Hauler is left out of the single attack step rather than
        // failing the order.
        var attack = SurfaceOrderRules.Resolve(stray, [Hauler, Rover], null, ctrl: false);
        Assert.Equal(SurfaceVerb.Attack, attack.Verb);
        var step = attack.Steps.Single();
        Assert.Equal((StepKind.Attack, 3, Anchor), (step.Kind, step.Target, step.Goal));
        Assert.Equal(new[] { Rover.Id }, step.Units);
        Assert.Empty(SurfaceOrderRules.Resolve(stray, [Hauler], null, ctrl: false).Steps);
    }

    [Fact]
    public void OwnBuildingsDockNearbyVehiclesOrExplainWhyNot()
    {
        var dock = SurfaceOrderRules.Resolve(Bay(), [Hauler], null, ctrl: false);
        Assert.Equal(SurfaceVerb.Dock, dock.Verb);
        Assert.Equal(42, dock.Steps.Single().Target);
        Assert.Contains(dock.Steps.Single().Kind, new[] { StepKind.DockNear, StepKind.DockUnit });

        // Far away: one order drives there, then docks.
        var far = SurfaceOrderRules.Resolve(Bay(), [Hauler with { Meters = 90 }], null, ctrl: false);
        Assert.Equal((StepKind.UnitOrder, PlanOp.Dock), (far.Steps.Single().Kind, far.Steps.Single().Op));

        // An unfinished or full building only gets a move beside it, with the reason.
        var unfinished = SurfaceOrderRules.Resolve(Bay(finished: false), [Hauler], null, ctrl: false);
        Assert.Equal(StepKind.MoveUnits, unfinished.Steps.Single().Kind);
        Assert.Contains("unfinished", unfinished.Words);
        Assert.Contains("full", SurfaceOrderRules.Resolve(Bay(freeSlots: 0), [Hauler], null, ctrl: false).Words);
    }

    [Fact]
    public void OwnShipIsBoardedWhenIdleWithBerths()
    {
        var ship = new SurfaceTarget(TargetKind.OwnShip, Cell, Anchor, Name: "ship", ShipIdle: true, FreeBerths: 1);
        var board = SurfaceOrderRules.Resolve(ship, [Hauler, Rover], null, ctrl: false);
        Assert.Equal(SurfaceVerb.Board, board.Verb);
        Assert.Equal(new[] { Hauler.Id }, board.Steps.Single().Units); // one berth: the nearest boards

        var flying = SurfaceOrderRules.Resolve(ship with { ShipIdle = false }, [Hauler], null, ctrl: false);
        Assert.Equal((SurfaceVerb.Move, Anchor), (flying.Verb, flying.Steps.Single().Goal));
        Assert.Contains("flying", flying.Words);
    }

    [Fact]
    public void BoxKeepsFightersOverCiviliansAndAddsWithShift()
    {
        Func<int, bool> military = id => id >= 10;
        // The box {12,3,10,12} holds fighters, so only 10 and 12 are kept, sorted and without
        // duplicates. Without add, the prior 1 is dropped.
        Assert.Equal(new[] { 10, 12 }, UnitSelectionRules.BoxSelection(new[] { 1 }, new[] { 12, 3, 10, 12 }, add: false, military));
        // With no fighter in the box, the civilians 3 and 4 are kept, sorted.
        Assert.Equal(new[] { 3, 4 }, UnitSelectionRules.BoxSelection(new[] { 1 }, new[] { 4, 3 }, add: false, military));
        // The box yields only fighter 11; with add it joins the prior 5 and 1, giving 1,5,11.
        Assert.Equal(new[] { 1, 5, 11 }, UnitSelectionRules.BoxSelection(new[] { 5, 1 }, new[] { 11, 2, 1 }, add: true, military));
    }
}
