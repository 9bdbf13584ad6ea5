// A stand-in for the game's gateway and hosts: what every environment host shares, the secure socket,
// the players the gateway admitted, Hello, chat, contacts and the hand-off to another environment.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using ManKind.Net;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;

namespace ManKind.HostStandIn;

/// <summary>One environment served over LiteNetLib through SecureLayer: players the gateway (or another
/// host) admitted connect with their session key, every command they send is answered, and the changed
/// state follows. All hosts of one stand-in run under one lock, so a hand-off between them is one step.</summary>
abstract partial class Host : IDisposable
{
    public const float TickSeconds = 0.1f;

    sealed record Admission(string Name, string Token, string KeyId);

    /// <summary>One connection and what it was last sent.</summary>
    protected sealed class Session(NetPeer peer)
    {
        public readonly NetPeer Peer = peer;
        public int PlayerId;
        public string Name = "";
        public (CellId Focus, float Radius)? View;
        public CameraPlace Camera;
        public byte[] PlayerState;
        public readonly Dictionary<int, RemoteStructure> Structures = new();
        public readonly Dictionary<int, RemoteUnit> Units = new();
        public Dictionary<int, CellId> Landed;
        public List<(int, int, int)> Construction;
        public List<SurfaceShipRecord> Ships;
        public byte[] Plans;
        /// <summary>Survey cells sent so far; -1 until the batch that resets the client's map.</summary>
        public int SurveySent = -1;
        public readonly HashSet<int> Hostiles = new();
        public readonly HashSet<int> Wrecks = new();

        /// <summary>A new view starts from nothing sent.</summary>
        public void Forget()
        {
            PlayerState = null;
            Structures.Clear();
            Units.Clear();
            Landed = null;
            Construction = null;
            Ships = null;
            Plans = null;
        }
    }

    protected readonly StandIn World;
    protected readonly object _gate;
    readonly SecureLayer _security;
    readonly EventBasedNetListener _listener = new();
    readonly NetManager _net;
    readonly ConcurrentDictionary<string, SessionKey> _keys = new();
    readonly Dictionary<int, Admission> _admitted = new();
    protected readonly Dictionary<NetPeer, Session> _sessions = new();
    protected readonly NetDataWriter _w = new();
    Thread _loop;
    volatile bool _stop;
    protected uint _tick;

    public abstract string EnvironmentId { get; }
    public int Port => _net.LocalPort;
    public int Online { get { lock (_gate) return _sessions.Values.Count(s => s.PlayerId != 0); } }

    protected Host(StandIn world, object gate, int port)
    {
        World = world;
        _gate = gate;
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
    }

    /// <summary>Starts the tick loop, once the environment is made.</summary>
    protected void Start()
    {
        _loop = new Thread(Run) { IsBackground = true, Name = EnvironmentId };
        _loop.Start();
    }

    /// <summary>Lets a player in: the session key opens the secure layer, the token proves the Hello.</summary>
    public void Admit(int playerId, string name, string token, SessionKey key)
    {
        _keys[key.IdHex] = key;
        _admitted[playerId] = new Admission(name, token, key.IdHex);
        Admitted(playerId);
    }

    /// <summary>A player was admitted: the environment makes ready for them.</summary>
    protected virtual void Admitted(int playerId) { }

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
                        Step();
                    }
                }
                catch (Exception e) { Console.Error.WriteLine($"{EnvironmentId}: {e}"); }
            }
            Thread.Sleep(5);
        }
    }

    /// <summary>Runs this environment's clock on by <paramref name="ticks"/> at once, as many steps of its loop.</summary>
    internal void Advance(int ticks)
    {
        lock (_gate)
            for (int i = 0; i < ticks; i++) Step();
    }

    void Step()
    {
        _tick++;
        Tick();
    }

    /// <summary>One tick of the environment.</summary>
    protected abstract void Tick();

    void Leave(NetPeer peer)
    {
        _security.Forget(peer);
        if (_sessions.Remove(peer, out var session) && session.PlayerId != 0) Left(session.PlayerId);
    }

    /// <summary>A player's connection ended.</summary>
    protected virtual void Left(int playerId) { }

    protected bool Connected(int playerId) => _sessions.Values.Any(s => s.PlayerId == playerId);

    protected IEnumerable<Session> Players => _sessions.Values.Where(s => s.PlayerId != 0).ToList();

    protected void Send(Session session) => session.Peer.Send(_w, DeliveryMethod.ReliableOrdered);

    void Hello(Session session, NetDataReader r)
    {
        ushort version = r.GetUShort();
        int playerId = r.GetInt();
        r.GetString();
        string token = r.GetString();
        // Only the player admitted here, on the key issued for that login, gets in.
        if (version != Protocol.Version || !_admitted.TryGetValue(playerId, out var admission)
            || admission.Token != token || _security.KeyIdOf(session.Peer) != admission.KeyId)
        {
            session.Peer.Disconnect();
            return;
        }
        foreach (var old in _sessions.Values.Where(s => s.PlayerId == playerId).ToList()) old.Peer.Disconnect();
        session.PlayerId = playerId;
        session.Name = admission.Name;
        Welcome(session);
    }

    /// <summary>Greets a player whose Hello was good: Welcome, then what they see.</summary>
    protected abstract void Welcome(Session session);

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
                case MsgType.Chat:
                    var text = r.GetString(ChatMessage.MaxLength).Trim();
                    if (text.Length == 0) return;
                    PlanetCodec.WriteChat(_w, session.PlayerId, session.Name, text);
                    foreach (var s in Players) Send(s);
                    return;
                case MsgType.CameraAt:
                    if (CameraCodec.TryReadAt(bytes, out var place)) session.Camera = place;
                    return;
                case MsgType.Social:
                {
                    request = r.GetInt();
                    var op = (SocialOp)r.GetByte();
                    int other = r.GetInt();
                    r.GetString();
                    var relation = (Relation)r.GetByte();
                    long amount = r.GetLong();
                    var result = op switch
                    {
                        SocialOp.SetRelation => World.SetRelation(session.PlayerId, other, relation),
                        SocialOp.GiveCredits => World.GiveCredits(session.PlayerId, other, amount),
                        _ => CommandResult.InvalidArgument,
                    };
                    Answer(session, request, result, 0);
                    Changed(session.PlayerId);
                    return;
                }
            }
            if (Other(session, type, bytes, r)) return;
            var (answer, value) = Command(session, type, bytes, r, out request);
            if (request != 0) Answer(session, request, answer, value);
            Changed(session.PlayerId);
            return;
        }
        catch (Exception e)
        {
            // A message shorter or other than PlanetClient writes it is refused; anything else is the host's fault.
            if (e is not (IndexOutOfRangeException or ArgumentException or InvalidDataException or OverflowException))
                Console.Error.WriteLine($"{EnvironmentId}: {type} from player {session.PlayerId}: {e}");
        }
        if (request != 0) Answer(session, request, CommandResult.InvalidArgument, 0);
    }

    /// <summary>A message that is no command (a view, a request answered its own way); false when it is one.</summary>
    protected virtual bool Other(Session session, MsgType type, byte[] bytes, NetDataReader r) => false;

    /// <summary>Applies one command; the result and the value the client's CommandCompleted carries.</summary>
    protected abstract (CommandResult, int) Command(Session session, MsgType type, byte[] bytes, NetDataReader r, out int request);

    /// <summary>Something of this player (or of everyone) changed: what they see is sent again.</summary>
    public abstract void Changed(int playerId);

    protected void Answer(Session session, int request, CommandResult result, int value)
    {
        PlanetCodec.WriteCommandResult(_w, request, result, value);
        Send(session);
    }

    /// <summary>Sends the player's connections on to <paramref name="next"/>, which admits them on the
    /// same key with a new token; the client answers the redirect with a Hello there.</summary>
    protected void Redirect(int playerId, Host next)
    {
        foreach (var session in Players.Where(s => s.PlayerId == playerId))
        {
            var admission = _admitted[playerId];
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            var key = _keys[admission.KeyId];
            next.Admit(playerId, admission.Name, token, key);
            PlanetCodec.WriteRedirect(_w, "127.0.0.1", next.Port, token, key.Base64);
            Send(session);
            session.PlayerId = 0;
        }
        Left(playerId);
    }

    public void Dispose()
    {
        _stop = true;
        _loop?.Join();
        _net.Stop();
    }
}
