// A stand-in for the game's gateway and planet host: one PlanetSimulation served over LiteNetLib through SecureLayer.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using ManKind.Net;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Placement;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.HostStandIn;

/// <summary>The planet host: players the gateway admitted connect with their session key, and every
/// command they send is applied to the simulation and answered, then the changed state follows.</summary>
sealed partial class PlanetHost : IDisposable
{
    public const float TickSeconds = 0.1f;
    /// <summary>The stand-in's opening stake for a new player: credits on the planet, settlers aboard the ship.</summary>
    const long StartCredits = 5000;
    const int StartSettlers = 20;
    const float MaxViewMeters = 3000;

    sealed record Admission(string Name, string Faction, string Token, string KeyId);

    readonly object _gate = new();
    readonly PlanetSimulation _sim;
    readonly SecureLayer _security;
    readonly EventBasedNetListener _listener = new();
    readonly NetManager _net;
    readonly ConcurrentDictionary<string, SessionKey> _keys = new();
    readonly Dictionary<int, Admission> _admitted = new();
    readonly Dictionary<int, CellId> _spawn = new();
    readonly Dictionary<NetPeer, Session> _sessions = new();
    readonly NetDataWriter _w = new();
    readonly Thread _loop;
    volatile bool _stop;
    uint _tick;

    public string PlanetId => _sim.Definition.Id;
    public int Online { get { lock (_gate) return _sessions.Values.Count(s => s.PlayerId != 0); } }

    public PlanetHost(PlanetDefinition world, int port)
    {
        _sim = new PlanetSimulation(world);
        _security = new SecureLayer { RequireEncryption = true, Resolve = id => _keys.GetValueOrDefault(id) };
        _net = new NetManager(_listener, _security)
        {
            ChannelsCount = Protocol.ChannelCount,
            AutoRecycle = true,
            DisconnectTimeout = 10000,
            IPv6Enabled = false,
        };
        _listener.ConnectionRequestEvent += request => request.AcceptIfKey(Protocol.ConnectionKey);
        _listener.PeerConnectedEvent += peer => _sessions[peer] = new Session(peer);
        _listener.PeerDisconnectedEvent += (peer, _) => Leave(peer);
        _listener.NetworkReceiveEvent += (peer, reader, _, _) =>
        {
            var bytes = reader.GetRemainingBytes();
            if (_sessions.TryGetValue(peer, out var session) && bytes.Length > 0) Receive(session, bytes);
        };
        if (!_net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port))
            throw new InvalidOperationException($"UDP port {port} is taken");
        _loop = new Thread(Run) { IsBackground = true, Name = "planet host" };
        _loop.Start();
    }

    /// <summary>Lets a logged-in player in: the session key opens the secure layer, and the player
    /// joins the simulation with a ship in orbit the first time.</summary>
    public void Admit(int playerId, string name, string faction, string token, SessionKey key)
    {
        lock (_gate)
        {
            _keys[key.IdHex] = key;
            _admitted[playerId] = new Admission(name, faction, token, key.IdHex);
            if (_sim.GetPlayer(playerId) is null)
            {
                var player = _sim.AddPlayer(playerId, name, StartCredits, 0);
                _sim.MigrateShip(playerId, 1);
                player.Cargo.Settlers = StartSettlers;
                player.Away = true;
            }
            if (!_spawn.ContainsKey(playerId)) _spawn[playerId] = SpawnHint(playerId);
        }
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

    void Run()
    {
        var clock = Stopwatch.StartNew();
        double next = TickSeconds;
        while (!_stop)
        {
            lock (_gate)
            {
                try
                {
                    _net.PollEvents();
                    if (clock.Elapsed.TotalSeconds >= next)
                    {
                        next += TickSeconds;
                        _tick++;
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
                }
                catch (Exception e) { Console.Error.WriteLine($"planet host: {e}"); }
            }
            Thread.Sleep(5);
        }
    }

    void Leave(NetPeer peer)
    {
        _security.Forget(peer);
        if (!_sessions.Remove(peer, out var session) || session.PlayerId == 0) return;
        if (_sessions.Values.All(s => s.PlayerId != session.PlayerId)) _sim.SetAway(session.PlayerId, true);
        // Plans are attended while anybody is connected; with nobody they go on rails.
        if (_sessions.Values.All(s => s.PlayerId == 0)) _sim.SetPlansAttended(false);
    }

    void Send(Session session) => session.Peer.Send(_w, DeliveryMethod.ReliableOrdered);

    void Hello(Session session, NetDataReader r)
    {
        ushort version = r.GetUShort();
        int playerId = r.GetInt();
        r.GetString();
        string token = r.GetString();
        // Only the player the gateway admitted, on the key it issued for that login, gets in.
        if (version != Protocol.Version || !_admitted.TryGetValue(playerId, out var admission)
            || admission.Token != token || _security.KeyIdOf(session.Peer) != admission.KeyId)
        {
            session.Peer.Disconnect();
            return;
        }
        foreach (var old in _sessions.Values.Where(s => s.PlayerId == playerId).ToList()) old.Peer.Disconnect();
        session.PlayerId = playerId;
        session.Name = admission.Name;
        _sim.SetAway(playerId, false);
        _sim.SetPlansAttended(true);
        _sim.MarkVisited(playerId);
        var welcome = new WelcomeInfo(PlanetId, playerId, _tick, TickSeconds, _spawn[playerId]);
        PlanetCodec.WriteWelcome(_w, welcome, _sim.Grid.N, _sim.Rules.RequireSurvey);
        Send(session);
        Sync(session, _sim.ReadOverview());
    }

    void Receive(Session session, byte[] bytes)
    {
        var type = (MsgType)bytes[0];
        var r = new NetDataReader(bytes);
        r.GetByte();
        int request = 0;
        try
        {
            if (session.PlayerId == 0)
            {
                if (type == MsgType.Hello) Hello(session, r);
                return;
            }
            switch (type)
            {
                case MsgType.View:
                    var focus = Codec.GetCell(r);
                    session.View = (focus, Math.Clamp(r.GetFloat(), 0, MaxViewMeters));
                    session.Forget();
                    Sync(session, _sim.ReadOverview());
                    return;
                case MsgType.Chat:
                    var text = r.GetString(ChatMessage.MaxLength).Trim();
                    if (text.Length == 0) return;
                    PlanetCodec.WriteChat(_w, session.PlayerId, session.Name, text);
                    foreach (var s in _sessions.Values.Where(s => s.PlayerId != 0)) Send(s);
                    return;
                case MsgType.CameraAt:
                    if (CameraCodec.TryReadAt(bytes, out var place)) session.Camera = place;
                    return;
                case MsgType.ColonyLandmarksRequest:
                    if (!ColonyLandmarkCodec.TryReadRequest(bytes, out request, out var planet))
                        Answer(session, request, CommandResult.InvalidArgument, 0);
                    else if (planet != PlanetId) Answer(session, request, CommandResult.NotHere, 0);
                    else SendLandmarks(session, request);
                    return;
            }
            var (result, value) = Command(session.PlayerId, type, bytes, r, out request);
            if (request != 0) Answer(session, request, result, value);
            SyncAll();
            return;
        }
        catch (Exception e)
        {
            // A message shorter or other than PlanetClient writes it is refused; anything else is the host's fault.
            if (e is not (IndexOutOfRangeException or ArgumentException or InvalidDataException or OverflowException))
                Console.Error.WriteLine($"planet host: {type} from player {session.PlayerId}: {e}");
        }
        if (request != 0) Answer(session, request, CommandResult.InvalidArgument, 0);
    }

    void Answer(Session session, int request, CommandResult result, int value)
    {
        PlanetCodec.WriteCommandResult(_w, request, result, value);
        Send(session);
    }

    void SendLandmarks(Session session, int request)
    {
        var buildings = _sim.CaptureColonyLandmarks().SelectMany(o => o.Buildings).ToList();
        int offset = 0;
        do
        {
            var part = buildings.Skip(offset).Take(ColonyLandmarkCodec.MaxBuildings).ToList();
            ColonyLandmarkCodec.Write(_w, new ColonyLandmarkBatch(request, PlanetId, _sim.SimSeconds, offset, buildings.Count, part));
            Send(session);
            offset += part.Count;
        } while (offset < buildings.Count);
    }

    public void Dispose()
    {
        _stop = true;
        _loop?.Join();
        _net.Stop();
    }
}
