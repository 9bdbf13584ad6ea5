/*
 * Writes three host messages with PlanetCodec into one NetDataWriter, copies each out and feeds it
 * to PlanetClient.Receive. The test then checks that the welcome fields, the grid size and the
 * survey flag were stored, that CommandCompleted fired with the result, and that the structure
 * table holds the decoded depot with its docked unit and husk flag, with no faults counted.
 */
using LiteNetLib.Utils;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using Xunit;

namespace ManKind.Tests;

public class PlanetClientTests
{
    [Fact]
    public void HostMessagesReachWelcomeCommandsAndStructures()
    {
        using var client = new PlanetClient();
        var w = new NetDataWriter();
        var cell = new CellId(CubeFace.PosY, 3, 4);
        (int, CommandResult, int)? answered = null;
        // Captures the event's arguments so the command-result message can be checked after
        // Receive.
        client.CommandCompleted += (request, result, value) => answered = (request, result, value);

        // Besides the welcome itself, this carries a grid size of 64 and a resource-survey flag,
        // read back as PlanetGridN and ResourceSurveyRequired.
        PlanetCodec.WriteWelcome(w, new WelcomeInfo("test-planet", 7, 1200, 0.1f, cell), 64, true);
        client.Receive(new NetDataReader(w.CopyData()));
        PlanetCodec.WriteCommandResult(w, 5, CommandResult.NotOwner, 42);
        client.Receive(new NetDataReader(w.CopyData()));
        // Structure 11 is a depot owned by player 7, with rotation 2, unfinished, stock link 3 and
        // one Generic unit docked. HuskFlag must come back as Husk.
        PlanetCodec.WriteStructures(w, [new RemoteStructure(11, 7, StructureKind.Depot, cell, 2, false, 3, 0, 0,
            [UnitKind.Generic], RemoteStructure.HuskFlag)]);
        client.Receive(new NetDataReader(w.CopyData()));

        Assert.Equal(0, client.Faults);
        Assert.Equal(("test-planet", 7, 1200u, cell), (client.Welcome.PlanetId, client.Welcome.PlayerId,
            client.Welcome.ServerTick, client.Welcome.SpawnHint));
        Assert.Equal(64, client.PlanetGridN);
        Assert.True(client.ResourceSurveyRequired);
        Assert.Equal((5, CommandResult.NotOwner, 42), answered);
        var s = client.Structures[11];
        Assert.Equal((7, StructureKind.Depot, cell, 2, false, 3), (s.Owner, s.Kind, s.Anchor, s.Rotation, s.Finished, s.StockLink));
        Assert.Equal([UnitKind.Generic], s.Docked);
        Assert.True(s.Husk);
    }
}
