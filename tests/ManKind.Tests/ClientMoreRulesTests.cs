using ManKind.Client;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Units;
using Xunit;

namespace ManKind.Tests;

/// <summary>Engine-free client rules: Shift-queued routes and the digit-key groups.</summary>
public class ClientMoreRulesTests
{
    [Fact]
    public void ShiftRouteSendsEightAtATimeKeepsTheEndLastAndResendsOnNoPath()
    {
        var route = new ShiftRoute();
        var cells = Enumerable.Range(0, 10).Select(i => new CellId(CubeFace.PosZ, i, i)).ToArray();
        foreach (var c in cells) route.Add([1, 2], PlanOp.Waypoints, c);
        route.Add([2, 1], PlanOp.Dock, default, 42);                  // same units in another order: same round

        var first = route.Next();
        Assert.Equal((PlanOp.Waypoints, 7), (first.Op, first.Points.Length));   // one slot kept for the end
        route.Sent(1, first);
        Assert.Null(route.Next());                                     // one in flight at a time
        route.Answered(9, CommandResult.Ok, 5);                        // not ours: ignored
        Assert.True(route.InFlight);
        route.Answered(1, CommandResult.NoPath, 0);
        Assert.Equal(cells, route.Pending);                            // points back in order

        route.Sent(2, route.Next());
        route.Answered(2, CommandResult.Ok, 55);
        var last = route.Next();
        Assert.Equal((PlanOp.Dock, 55, 42), (last.Op, last.Plan, last.Target));
        Assert.Equal(cells[7..], last.Points);
        route.Sent(3, last);
        route.Answered(3, CommandResult.Ok, 55);
        Assert.Null(route.Next());

        route.Add([1, 2], PlanOp.Waypoints, cells[0]);                 // the plan ended: a fresh one
        Assert.Equal((0, 1), (route.Plan, route.Pending.Count));
        route.Add([3], PlanOp.Waypoints, cells[1]);                    // other units: a fresh one too
        Assert.Equal(new[] { 3 }, route.Units);
        Assert.Equal(new[] { cells[1] }, route.Pending);
    }

    [Fact]
    public void ControlGroupsStoreRecallPruneAndLoadOnlyWellFormedEntries()
    {
        var groups = new ControlGroups();
        groups.Store(1, [9, 3, 9]);
        groups.Add(1, [4]);
        groups.Store(2, [7]);
        groups.Store(2, []);                                           // no units clears the digit
        Assert.Equal("1:3,4,9", groups.Save());
        Assert.Throws<ArgumentOutOfRangeException>(() => groups.Store(10, [1]));

        var (units, arrive) = groups.Recall(1, id => id != 4, 10.0);
        Assert.Equal(new[] { 3, 9 }, units);
        Assert.False(arrive);
        Assert.True(groups.Recall(1, _ => true, 10.3).Arrive);
        Assert.False(groups.Recall(1, _ => true, 11.0).Arrive);
        Assert.Equal("1:3,9", groups.Save());                          // the gone member is forgotten
        Assert.Empty(groups.Recall(1, _ => false, 20).Units);
        Assert.Equal("", groups.Save());

        Assert.Equal("0:4,7;3:5", ControlGroups.Load("0:7,4,7;x:1;12:3;3:-1,0,5;:9;+4:2;5:").Save());
        Assert.Equal("", ControlGroups.Load(null).Save());
    }
}
