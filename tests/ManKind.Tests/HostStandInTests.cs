// The project's own GatewayClient and PlanetClient played against the gateway and planet host stand-in on loopback.
using System.Diagnostics;
using System.Net;
using ManKind.HostStandIn;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Units;
using ManKind.Sim.Simulation;
using Xunit;

namespace ManKind.Tests;

public class HostStandInTests
{
    [Fact]
    public async Task ClientLogsInLandsBuildsAndChatsAgainstTheStandIn()
    {
        using var host = StandIn.Start(0, StandIn.DefaultPlanet);
        using var gateway = new GatewayClient($"http://127.0.0.1:{host.Port}", timeout: TimeSpan.FromSeconds(10));
        int id = await gateway.RegisterAsync("tester", "secret");
        var refused = await Assert.ThrowsAsync<GatewayException>(() => gateway.LoginAsync("tester", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);
        var login = await gateway.LoginAsync("tester", "secret");
        Assert.Equal(id, login.PlayerId);

        using var client = new PlanetClient();
        var results = new Dictionary<int, (CommandResult Result, int Value)>();
        client.CommandCompleted += (request, result, value) => results[request] = (result, value);
        client.Connect(login.Host, login.Port, login.PlayerId, login.Name, login.Token, login.SessionKey, login.Environment);
        Until(client, () => client.Welcome is not null);
        Assert.Equal(login.Environment, client.Welcome.PlanetId);
        var site = client.Welcome.SpawnHint;
        client.SendView(site, 500);

        var landed = Answer(client, results, client.LandShip(site));
        Assert.Equal(CommandResult.Ok, landed.Result);
        var placed = Answer(client, results, client.PlaceStructure(StructureKind.OutpostCore, site));
        Assert.Equal(CommandResult.Ok, placed.Result);
        Until(client, () => client.Structures.ContainsKey(placed.Value));
        Assert.Equal(StructureKind.OutpostCore, client.Structures[placed.Value].Kind);
        // The same ground again: the rules refuse it, and the refusal comes back as the answer.
        var again = Answer(client, results, client.PlaceStructure(StructureKind.OutpostCore, site));
        Assert.Equal(CommandResult.InvalidPlacement, again.Result);

        // The host surveys around the landed ship and sends the cells to the player.
        Until(client, () => client.ResourceKnowledge.Contains(site));

        // A patrol keeps its units on the map while the player is connected.
        Assert.Equal(CommandResult.Ok, Answer(client, results, client.SpawnUnits(2, site, 5f)).Result);
        Until(client, () => client.Units.Values.Count(u => u.Owner == id) == 2);
        var grid = new PlanetGrid(client.PlanetRadius, client.PlanetGridN);
        var rovers = client.Units.Values.Where(u => u.Owner == id).ToList();
        var points = rovers.Select(u => grid.CellOf(u.KeyPosition)).Reverse().ToList();
        Assert.Equal(CommandResult.Ok, Answer(client, results, client.UnitOrder(PlanOp.Patrol, 0, rovers.Select(u => u.Id).ToList(), points, 0)).Result);
        var clock = Stopwatch.StartNew();
        Until(client, () => clock.Elapsed > TimeSpan.FromSeconds(2));
        Assert.All(rovers, u => Assert.True(client.Units.ContainsKey(u.Id)));

        client.SendChat("hello, planet");
        Until(client, () => client.ChatLines.Any(line => line.PlayerId == id && line.Text == "hello, planet"));
    }

    static (CommandResult Result, int Value) Answer(PlanetClient client, Dictionary<int, (CommandResult, int)> results, int request)
    {
        Until(client, () => results.ContainsKey(request));
        return results[request];
    }

    static void Until(PlanetClient client, Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), $"no answer in 15 s (last fault: {client.LastFault?.Message})");
            client.Poll();
            Thread.Sleep(10);
        }
    }
}
