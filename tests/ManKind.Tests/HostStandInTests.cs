// The project's own GatewayClient and PlanetClient played against the gateway and planet host stand-in on loopback.
using System.Diagnostics;
using System.Net;
using ManKind.HostStandIn;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Units;
using ManKind.Sim.Simulation;
using ManKind.Sim.Station;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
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
        int friend = await gateway.RegisterAsync("friend", "secret");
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

        // Leave to orbit: the planet hands the ship to its system's space, and the client follows the redirect.
        client.Redirected += (address, port, token, key) => client.Connect(address, port, id, login.Name, token, key);
        var system = StarSystems.ByPlanet(login.Environment);
        Assert.Equal(CommandResult.Ok, Answer(client, results, client.Travel(system.SpaceEnvironmentId)).Result);
        Until(client, () => client.Welcome?.PlanetId == system.SpaceEnvironmentId && client.MyShip is not null);

        // The station serves only a docked ship. Dock there, the stand-in's clock run on in steps rather than waited for.
        var resource = Enum.GetValues<ResourceType>().First(system.Trades);
        Assert.Equal(CommandResult.NotDocked, Answer(client, results, client.StationTrade(StationOp.Buy, (byte)resource, 2_000_000)).Result);
        var space = host.HostFor(system.SpaceEnvironmentId);
        Assert.Equal(CommandResult.Ok, Answer(client, results, client.Travel(system.Station.Id)).Result);
        Until(client, () => { space.Advance(50); return client.IsDocked; });

        // The new player's starter builder waits here: loading it moves the introduction on to Undock.
        Assert.Equal(CommandResult.Ok, Answer(client, results, client.StationTrade(StationOp.LoadStarterBuilder, 0, 0)).Result);
        Until(client, () => client.View.Introduction == StarterIntroduction.Undock && client.View.Cargo.Vehicles.Contains(UnitKind.GroundBuilder));

        // Buy into the station account and sell from it: credits move by the station's prices.
        var (buy, sell) = HavenStation.Prices[(int)resource];
        Until(client, () => client.View.StationAccount is not null);
        long credits = client.View.Credits;
        Assert.Equal(CommandResult.Ok, Answer(client, results, client.StationTrade(StationOp.Buy, (byte)resource, 2_000_000)).Result);
        Until(client, () => client.View.Credits == credits - 2 * buy);
        Assert.Equal(CommandResult.Ok, Answer(client, results, client.StationTrade(StationOp.Sell, (byte)resource, 2_000_000)).Result);
        Until(client, () => client.View.Credits == credits - 2 * buy + 2 * sell);

        Assert.Equal(CommandResult.Ok, Answer(client, results, client.SetRelation(friend, "friend", Relation.Friend)).Result);
        Until(client, () => client.View.Contacts.Any(c => c.PlayerId == friend && c.Relation == Relation.Friend));

        // Land back on the planet: the ship comes down there with the player.
        Assert.Equal(CommandResult.Ok, Answer(client, results, client.Travel(login.Environment)).Result);
        Until(client, () => { space.Advance(50); return client.Welcome?.PlanetId == login.Environment; });
        Until(client, () => client.LandedShips.ContainsKey(id));
        // Clearing the station completed the introduction, and the first-colony guide follows on the planet.
        Until(client, () => client.View.Introduction == StarterIntroduction.Complete && client.View.Tutorial?.Stage > StarterTutorialStage.Undock);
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
