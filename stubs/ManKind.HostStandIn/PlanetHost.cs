// A stand-in for the game's planet host: one PlanetSimulation served through the shared Host.
using LiteNetLib.Utils;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.HostStandIn;

/// <summary>The planet host: every command is applied to the simulation and answered, then the changed
/// state follows; a ship leaves it for the system's space and lands on it from there.</summary>
sealed partial class PlanetHost : Host
{
    const float MaxViewMeters = 3000;

    readonly PlanetSimulation _sim;
    readonly Dictionary<int, CellId> _spawn = new();

    public override string EnvironmentId => _sim.Definition.Id;

    public PlanetHost(StandIn world, object gate, PlanetDefinition planet, int port) : base(world, gate, port)
    {
        _sim = new PlanetSimulation(planet);
        Start();
    }

    /// <summary>The player joins the simulation the first time with a ship in orbit, carrying what
    /// their profile holds.</summary>
    protected override void Admitted(int playerId)
    {
        if (_sim.GetPlayer(playerId) is null)
        {
            _sim.Arrive(World.Profile(playerId));
            _sim.MigrateShip(playerId, 1);
            _sim.SetAway(playerId, true);
        }
        if (!_spawn.ContainsKey(playerId)) _spawn[playerId] = SpawnHint(playerId);
    }

    internal PlayerState Player(int playerId) => _sim.GetPlayer(playerId);

    /// <summary>A ship coming down from space: the profile arrives, and the ship with its hold lands
    /// near the player's spawn.</summary>
    public void Land(PlayerProfile profile)
    {
        _sim.Arrive(profile);
        Admitted(profile.Id);
        string receipt = $"{EnvironmentId}:{profile.Id}:{_tick}:in";
        // She sets down on open ground nearest the player's spawn, which their buildings may cover by now.
        var cell = _sim.FreeCellsNear(_spawn[profile.Id], 1).FirstOrDefault(_spawn[profile.Id]);
        _sim.ReceiveShip(new ShipRecord(profile.Id, 1, profile.Name, profile.Cargo.Clone(), cell), receipt);
        _sim.AcknowledgeShipArrival(receipt);
        _sim.SetAway(profile.Id, true);
        profile.Location = EnvironmentId;
    }

    /// <summary>The ship leaves for the system's space: the planet writes the player back to the
    /// profile, the hold goes with the ship, and the player is away here.</summary>
    CommandResult LiftOff(int owner, int hull)
    {
        var profile = World.Profile(owner);
        var space = World.HostFor(StarSystems.ByPlanet(EnvironmentId).SpaceEnvironmentId) as SpaceHost;
        if (space is null) return CommandResult.NotHere;
        profile.Cargo = _sim.GetPlayer(owner).Cargo.Clone();
        _sim.WriteBack(owner, profile);
        string receipt = $"{EnvironmentId}:{owner}:{_tick}:out";
        var sealedOff = _sim.SealShipDeparture(owner, hull, receipt);
        if (sealedOff != CommandResult.Ok) return sealedOff;
        _sim.AcknowledgeShipDeparture(receipt);
        _sim.SetAway(owner, true);
        space.Enter(profile, SpacePlace.AtPlanet(EnvironmentId));
        return CommandResult.Ok;
    }

    /// <summary>A cell on the player's own face where an outpost core fits, searched outward from the face centre.</summary>
    CellId SpawnHint(int playerId)
    {
        var grid = _sim.Grid;
        var face = (CubeFace)((playerId - 1) % 6);
        var spec = StructureCatalog.Get(StructureKind.OutpostCore).Footprint;
        int c = grid.N / 2;
        for (int ring = 0; ring < c - 8; ring += 4)
            for (int di = -ring; di <= ring; di += 4)
                for (int dj = -ring; dj <= ring; dj += 4)
                {
                    if (Math.Max(Math.Abs(di), Math.Abs(dj)) != ring) continue;
                    var cell = new CellId(face, c + di, c + dj);
                    if (_sim.Nav.IsWalkable(cell) && _sim.Validator.Validate(cell, spec) == PlacementResult.Ok) return cell;
                }
        var centre = new CellId(face, c, c);
        return _sim.FreeCellsNear(centre, 1).FirstOrDefault(centre);
    }

    protected override void Tick()
    {
        _sim.TickMovement(TickSeconds);
        // Survey work is claimed in bounded shares every tick; combat shoots every tick
        // (shell flight is counted in these ticks) and is upkept once a second.
        _sim.StepSurveys();
        _sim.TickCombat(TickSeconds);
        if (_tick % 10 == 0)
        {
            _sim.AdvanceEconomy(1);
            _sim.CombatSecond();
        }
        SendCombatReports();
        if (_tick % 5 == 0) SyncAll();
    }

    protected override void Left(int playerId)
    {
        if (!Connected(playerId)) _sim.SetAway(playerId, true);
        // Plans are attended while anybody is connected; with nobody they go on rails.
        if (!Players.Any()) _sim.SetPlansAttended(false);
    }

    protected override void Welcome(Session session)
    {
        int playerId = session.PlayerId;
        _sim.SetAway(playerId, false);
        _sim.SetPlansAttended(true);
        _sim.MarkVisited(playerId);
        var welcome = new WelcomeInfo(EnvironmentId, playerId, _tick, TickSeconds, _spawn[playerId]);
        PlanetCodec.WriteWelcome(_w, welcome, _sim.Grid.N, _sim.Rules.RequireSurvey);
        Send(session);
        Sync(session, _sim.ReadOverview());
    }

    protected override bool Other(Session session, MsgType type, byte[] bytes, NetDataReader r)
    {
        switch (type)
        {
            case MsgType.View:
                var focus = Codec.GetCell(r);
                session.View = (focus, Math.Clamp(r.GetFloat(), 0, MaxViewMeters));
                session.Forget();
                Sync(session, _sim.ReadOverview());
                return true;
            case MsgType.ColonyLandmarksRequest:
                if (!ColonyLandmarkCodec.TryReadRequest(bytes, out int request, out var planet))
                    Answer(session, request, CommandResult.InvalidArgument, 0);
                else if (planet != EnvironmentId) Answer(session, request, CommandResult.NotHere, 0);
                else SendLandmarks(session, request);
                return true;
        }
        return false;
    }

    public override void Changed(int playerId) => SyncAll();

    void SendLandmarks(Session session, int request)
    {
        var buildings = _sim.CaptureColonyLandmarks().SelectMany(o => o.Buildings).ToList();
        int offset = 0;
        do
        {
            var part = buildings.Skip(offset).Take(ColonyLandmarkCodec.MaxBuildings).ToList();
            ColonyLandmarkCodec.Write(_w, new ColonyLandmarkBatch(request, EnvironmentId, _sim.SimSeconds, offset, buildings.Count, part));
            Send(session);
            offset += part.Count;
        } while (offset < buildings.Count);
    }
}
