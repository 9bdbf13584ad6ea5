/*
 * Keeps a client-side replica of one game server's world over a LiteNetLib connection and turns
 * player commands into numbered request messages. Connect clears every replica, then Open starts a
 * socket whose connect event sends the hello. Incoming packets go through Handle, which fills
 * units, structures, hostiles, plans, fleets, landmarks and space traffic. The caller must call
 * Poll often: it pumps the sockets, which runs the listener handlers on that thread, and also
 * times out landmark requests, writes roster caches, reports commands refused locally and retries
 * resyncs. Every outgoing message is built in the shared writer _w and then sent, so two messages
 * are never built at the same time.
 */
using System.Diagnostics;
using System.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;
using ManKind.Sim.Units;


namespace ManKind.Net;

public sealed partial class PlanetClient : IDisposable
{
    /// <summary>Spacing between repeated resynchronisation requests while the socket stays up.</summary>
    public const double ResyncRetrySeconds = 6;
    /// <summary>Upper bound of the exponential back-off while the server keeps not answering (6, 12, 24,
    /// 48, 48…).</summary>
    public const double MaxResyncRetrySeconds = 48;
    /// <summary>How long the clock may report a traffic sequence ahead of the applied one before the
    /// delta traffic counts as lost and a resync is asked for.</summary>
    public const double LostDeltaSeconds = 3;
    /// <summary>How long after Welcome the full ship set may take before it is asked for directly.</summary>
    public const double JoinSetSeconds = 12;
    /// <summary>Bounds the traffic buffered before Welcome reveals the layout. A link that floods
    /// ahead of Welcome cannot grow it; overflow discards the buffer and asks for a resync afterwards.</summary>
    public const int MaxEarlyTraffic = 256;

    /// <summary>
    /// When Open replaces a used socket, it stores the clock time plus this many seconds.
    /// PollRetired stops the socket once the clock passes that mark.
    /// </summary>
    internal const double RetiredSocketSeconds = 2;
    // Retried only while nothing has been welcomed.
    internal const int MaxHandshakeRetries = 2;

    /// <summary>
    /// The socket in use now. Open swaps in a new one once this one has been used.
    /// </summary>
    private NetManager _net;
    /// <summary>
    /// Stays false only for the socket the constructor made, so the first Open uses that socket
    /// instead of retiring one that never connected.
    /// </summary>
    private bool _netUsed;
    // Sockets replaced by a reconnect stop only after two seconds: their goodbye packets can still be
    // in flight, and stopping at once would discard them, leaving a server that times out alone.
    private long _retiredBytesReceived;
    private long _retiredBytesSent;
    /// <summary>
    /// Kept so the disconnect handler can reopen toward the same server when it retries a
    /// handshake.
    /// </summary>
    private IPEndPoint _endPoint;
    /// <summary>
    /// Set to MaxHandshakeRetries by Connect and lowered by one on each retry, so a failed join
    /// makes at most three attempts in all.
    /// </summary>
    private int _handshakeRetriesLeft;
    private readonly EventBasedNetListener _listener = new();
    /// <summary>
    /// Retired sockets, each paired with the clock time after which PollRetired may stop it.
    /// </summary>
    private readonly List<(NetManager socket, double closeAt)> _retired = new();
    /// <summary>
    /// Every listener handler ignores events whose peer is not this one. Because one listener is
    /// shared by all sockets, this is what filters out late events from retired sockets and from a
    /// peer let go by Disconnect.
    /// </summary>
    private NetPeer _peer;
    // The peer Disconnect let go of, so its goodbye can be seen to finish.
    private NetPeer _left;
    /// <summary>
    /// Messages sent and delivery events seen on the current connection. Open sets both to zero,
    /// and AllSentAcknowledged compares them.
    /// </summary>
    private int _sent;
    private int _acknowledged;
    // User data for delivery events, so sent messages can be counted as acknowledged.
    private static readonly object Tracked = new();
    /// <summary>
    /// The single writer for every outgoing message. Begin, Request or a codec resets it, the
    /// caller appends fields, then Send transmits it.
    /// </summary>
    private readonly NetDataWriter _w = new();
    /// <summary>
    /// ServerTickNow turns this stopwatch's elapsed time into ticks and adds them to Welcome's
    /// server tick.
    /// </summary>
    private readonly Stopwatch _sinceWelcome = new();
    /// <summary>
    /// Local monotonic time, started at construction. LocalSeconds reads it unless TestClock is
    /// set, and retired-socket deadlines and construction receipt times use it directly.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Request ids start at 1 and go up by one for each command, even ones refused locally. Resync
    /// orders use 0 instead.
    /// </summary>
    private int _nextRequest = 1;
    private int _playerId;
    private string _name = "";
    private string _token = "";
    private string _lastEnvironment;

    /// <summary>
    /// The replicated space traffic. Traffic, roster and clock messages feed it, and ResetSpace
    /// clears it.
    /// </summary>
    private readonly SpaceTable _table = new();
    private readonly SpaceTickClock _tickClock = new();
    /// <summary>
    /// Copies of roster and traffic packets that arrived before Welcome made the layout known.
    /// EnterSpace replays them in the order they arrived.
    /// </summary>
    private readonly List<byte[]> _earlyTraffic = new();
    private bool _resyncWanted;
    /// <summary>
    /// When the last resync was sent in local seconds, or null when none is outstanding.
    /// TrySendResync measures its back-off from here.
    /// </summary>
    private double? _resyncSentAt;
    /// <summary>
    /// Resyncs sent since the last complete full set. ResyncWait doubles with each one.
    /// </summary>
    private int _resyncsUnanswered;
    /// <summary>
    /// The local time and applied sequence at the moment the clock first reported a newer sequence.
    /// If the applied sequence is still the same LostDeltaSeconds later, a resync is asked for.
    /// </summary>
    private (double at, uint seq)? _clockAhead;
    /// <summary>
    /// Local time of entering space. Poll compares it against JoinSetSeconds.
    /// </summary>
    private double _spaceWelcomeAt;
    /// <summary>
    /// Reused by OnTraffic to collect the removals one table update reports.
    /// </summary>
    private readonly List<ShipRemoval> _removedScratch = new();
    /// <summary>
    /// Commands refused before sending, with their request ids. Poll raises CommandCompleted for
    /// them, so callers always get the id back before any result arrives.
    /// </summary>
    private readonly List<(int, CommandResult)> _localResults = new();

    public Dictionary<int, RemoteUnit> Units { get; } = new();
    public Dictionary<int, RemoteStructure> Structures { get; } = new();
    public KnownResourceMap ResourceKnowledge { get; } = new();
    public PlayerView View { get; private set; } = new();
    public bool HasFleet { get; private set; }
    public IReadOnlyList<FleetShipView> Fleet { get; private set; } = Array.Empty<FleetShipView>();
    public IReadOnlyList<string> ChartedSystems { get; private set; } = Array.Empty<string>();
    /// <summary>The hull that ship commands address when they name none.</summary>
    public int SelectedHull { get; set; } = 1;
    /// <summary>
    /// Raised from OnCamera each time a fleet view is decoded.
    /// </summary>
    public event Action<FleetViewInfo> FleetChanged;
    public CameraPlace LastCameraReport { get; private set; }

    /// <summary>
    /// The handlers are attached once to a listener that every socket from NewSocket shares. Each
    /// handler checks its peer against _peer first.
    /// </summary>
    public PlanetClient()
    {
        _net = NewSocket();
        // When the connection opens, the hello goes out with its fields in this order: a leading
        // byte, a ushort, the player id, name, token, and the cached roster epoch and version for
        // the destination. The order of Put calls fixes the byte layout. An exception is counted
        // as a fault and does not stop event polling.
        _listener.PeerConnectedEvent += peer =>
        {
            if (peer != _peer) return;
            try
            {
                _w.Reset();
                _w.Put((byte)1);
                _w.Put((ushort)20);
                _w.Put(_playerId);
                _w.Put(_name);
                _w.Put(_token);
                WriteRosterVersion(_w);
                Send(peer);
            }
            catch (Exception e) { Fault(e); }
        };
        // Counts deliveries for the current peer only. Send asks for a delivery event on every
        // message, so _acknowledged catches up with _sent once the server has confirmed them all.
        _listener.DeliveryEvent += (peer, _) =>
        {
            if (peer == _peer) _acknowledged++;
        };
        _listener.PeerDisconnectedEvent += (peer, info) =>
        {
            if (peer != _peer) return;
            _peer = null;
            // Retries only when the server was not found, no Welcome has come, retries are left
            // and an endpoint is stored. Open then retires this socket and connects a fresh one.
            // If Open throws, the code falls through and reports the disconnect.
            if (info.Reason == DisconnectReason.PeerNotFound && Welcome is null && _handshakeRetriesLeft > 0
                && _endPoint != null)
            {
                _handshakeRetriesLeft--;
                HandshakeRetries++;
                try
                {
                    Open();
                    return;
                }
                catch (Exception e) { Fault(e); }
            }
            // Otherwise the reason is kept as text and Disconnected is raised. A peer dropped by
            // Disconnect never reaches this line, because _peer was already cleared.
            LastDisconnectReason = info.Reason.ToString();
            Raise(Disconnected, LastDisconnectReason);
        };
        // Exceptions from decoding, including the InvalidDataException thrown for a malformed
        // fleet view, become counted faults and do not escape into PollEvents.
        _listener.NetworkReceiveEvent += (peer, reader, _, _) =>
        {
            if (peer != _peer) return;
            try { Handle(reader); }
            catch (Exception e) { Fault(e); }
        };
    }

    /// <summary>
    /// Every socket wraps its packets in a BlackoutLayer. That layer gets a delegate that reads
    /// Blackout each time it is called, so setting Blackout later affects sockets that already
    /// exist. Statistics are turned on for the byte totals. With AutoRecycle, a received reader is
    /// reused after its handler returns, so any bytes kept for later must be copied, as
    /// _earlyTraffic does with ToArray.
    /// </summary>
    NetManager NewSocket()
    {
        var socket = new NetManager(_listener, new BlackoutLayer(Security, () => Blackout))
        {
            EnableStatistics = true,
            AutoRecycle = true,
            DisconnectTimeout = 10000,
            ChannelsCount = 2,
        };
        socket.Start();
        return socket;
    }

    /// <summary>
    /// Compares names exactly (ordinal) against the last fleet view.
    /// </summary>
    public bool IsCharted(string system) =>
        ChartedSystems.Contains(system, StringComparer.Ordinal);

    /// <summary>
    /// Before Welcome, no ship counts as here. A hull missing from the fleet counts as here only
    /// while no fleet view has arrived. A known hull is here when its environment equals the
    /// welcomed planet id.
    /// </summary>
    public bool ShipHere(int hull)
    {
        var w = Welcome;
        if (w is null)
            return false;
        var ship = Fleet.FirstOrDefault(s => s.Hull == hull);
        return ship is null ? !HasFleet : ship.Environment == w.PlanetId;
    }

    /// <summary>
    /// Maps the request id of each CameraTo to the environment it asked for. Connect clears it.
    /// </summary>
    readonly Dictionary<int, string> _cameraRequests = new();

    public int CameraTo(string environment)
    {
        int request = _nextRequest++;
        _cameraRequests[request] = environment;
        CameraCodec.WriteTo(_w, request, environment);
        Send();
        return request;
    }

    /// <summary>
    /// Only reports places in the current environment. LastCameraReport is updated even when no
    /// peer is connected, since Send then transmits nothing.
    /// </summary>
    public void CameraAt(CameraPlace place)
    {
        if (Welcome?.PlanetId != place.Environment)
            return;
        CameraCodec.WriteAt(_w, place);
        Send();
        LastCameraReport = place;
    }

    /// <summary>
    /// Handles only FleetView and returns false for any other type so the caller can try other
    /// handlers. The selected hull is kept while it is still in the fleet; otherwise the first ship
    /// is selected. An empty fleet leaves the selection as it was.
    /// </summary>
    bool OnCamera(MsgType type, ReadOnlySpan<byte> bytes)
    {
        if (type != MsgType.FleetView)
            return false;
        if (!FleetCodec.TryRead(bytes, out var view) || view == null) throw new System.IO.InvalidDataException("Malformed fleet view.");
        Fleet = view.Ships;
        ChartedSystems = view.ChartedSystems;
        HasFleet = true;
        if (Fleet.Count > 0 && Fleet.All(s => s.Hull != SelectedHull))
            SelectedHull = Fleet[0].Hull;
        Raise(FleetChanged, view);
        return true;
    }

    bool RefuseRemoteShip(int request, int hull)
    {
        // A hull of 0 or less, or one missing from a known fleet, gives InvalidArgument. A known
        // hull that is elsewhere gives NotHere. Without a fleet view, ShipHere returns true once
        // welcomed, so then only a missing Welcome gives NotHere. A refusal is queued and reported
        // by the next Poll under this request id.
        var result = hull <= 0 || HasFleet && Fleet.All(s => s.Hull != hull)
            ? CommandResult.InvalidArgument
            : !ShipHere(hull) ? CommandResult.NotHere : CommandResult.Ok;
        if (result == CommandResult.Ok)
            return false;
        _localResults.Add((request, result));
        return true;
    }

    public int CitySettlers(int structureId, int count)
    { int r = Request(MsgType.CitySettlers); _w.Put(structureId); _w.Put(count); Send(); return r; }
    /// <summary>
    /// The percent is clamped to 0–255 only so it fits in one byte. A value such as 150 is sent
    /// unchanged.
    /// </summary>
    public int SetFoodReserve(int coreId, int percent)
    { int r = Request(MsgType.SetFoodReserve); _w.Put(coreId); _w.Put((byte)Math.Clamp(percent, 0, 255)); Send(); return r; }

    /// <summary>Fires once per hostile or wreck removed, with the reason.</summary>
    public event Action<int, HostileRemoval> HostileRemoved;
    public event Action<RemoteWreck> WreckAdded;
    public event Action<IReadOnlyList<CombatEventRecord>> CombatEventsReceived;
    /// <summary>Fires for each notice while a handler is attached; without one the notice is kept for
    /// <see cref="TakeUnheardNotices"/>.</summary>
    public event Action<CombatNotice> CombatNoticeReceived;

    /// <summary>
    /// Holds at most 32 notices. Adding one more drops the oldest.
    /// </summary>
    readonly List<CombatNotice> _unheard = new();

    /// <summary>Drains the buffer of notices nobody played, oldest first.</summary>
    public IReadOnlyList<CombatNotice> TakeUnheardNotices()
    {
        // Copied before clearing so the list returned stays intact.
        var drained = _unheard.ToArray();
        _unheard.Clear();
        return drained;
    }
    /// <summary>Malformed combat and plan messages, counted rather than thrown so one bad packet cannot
    /// end the connection.</summary>
    public int CombatFaults { get; private set; }

    public Dictionary<int, RemoteHostile> Hostiles { get; } = new();
    public Dictionary<int, RemoteWreck> Wrecks { get; } = new();

    /// <summary>
    /// Called by Connect, so hostiles and wrecks from the world left behind do not carry over.
    /// </summary>
    void ClearCombat() { Hostiles.Clear(); Wrecks.Clear(); }

    /// <summary>Where a hostile is now, carried forward on its key so it glides between the world's
    /// periodic messages instead of stepping.</summary>
    public Vec3d PositionOf(RemoteHostile h)
    {
        // Elapsed ticks are turned into seconds using the welcomed tick length, or 0.1 s before
        // Welcome, and negative values become zero. Example: ServerTickNow 105, KeyTick 100,
        // TickSeconds 0.1 gives 0.5 s of extrapolation.
        var elapsed = Math.Max(0, (ServerTickNow - h.KeyTick) * (Welcome?.TickSeconds ?? 0.1));
        return Codec.Extrapolate(h.KeyPosition, h.KeyVelocity, elapsed, PlanetRadius);
    }

    bool OnCombat(MsgType type, NetDataReader r)
    {
        switch (type)
        {
            case MsgType.Hostiles:
                // A message that fails to decode is counted in CombatFaults and still reported as
                // handled, so the connection stays up.
                if (!CombatCodec.TryReadHostiles(r, out uint tick, out var added, out var updated, out var removed)) { CombatFaults++; return true; }
                foreach (var f in added)
                {
                    // A hostile exists only from the record that first names it; a later record for
                    // an unknown id is skipped.
                    if (!Hostiles.TryGetValue(f.Id, out var known))
                    {
                        // Only a record marked First can create a hostile.
                        if (!f.First) continue;
                        known = Hostiles[f.Id] = new() { Id = f.Id };
                    }
                    // Kind and raid owner come only from a first record. Every record refreshes
                    // the keyframe tick, position, velocity and hit points.
                    if (f.First) { known.Kind = f.Kind; known.RaidOwner = f.RaidOwner; }
                    known.KeyTick = tick;
                    known.KeyPosition = f.Position;
                    known.KeyVelocity = f.Velocity;
                    known.Hp = f.Hp;
                }
                // Entries in this list become wrecks. Each one replaces any wreck with the same
                // id, and WreckAdded fires even when it replaces one.
                foreach (var w in updated)
                {
                    var wreck = new RemoteWreck
                    { Id = w.Id, Kind = w.Kind, Position = w.Position, Heading = w.Heading, Fresh = w.Fresh };
                    Wrecks[w.Id] = wreck;
                    Raise(WreckAdded, wreck);
                }
                foreach (var x in removed)
                {
                    // Wreck removals refer to wrecks; any other reason removes a hostile. The event
                    // fires only if something was actually removed.
                    bool was = x.Why is HostileRemoval.WreckDespawned or HostileRemoval.WreckOutOfView
                        ? Wrecks.Remove(x.Id) : Hostiles.Remove(x.Id);
                    // Removing an id that is not held raises no event, so repeated removals are
                    // harmless.
                    if (was) Raise(HostileRemoved, x.Id, x.Why);
                }
                return true;
            case MsgType.CombatEvents:
                // The tick in an events message is read but not used.
                if (CombatCodec.TryReadEvents(r, out _, out var events)) Raise(CombatEventsReceived, events);
                else CombatFaults++;
                return true;
            case MsgType.CombatNotice:
                // With no handler the notice waits until it is taken.
                if (!CombatCodec.TryReadNotice(r, out var note)) { CombatFaults++; return true; }
                // With a handler attached, the notice is passed on and not buffered.
                if (CombatNoticeReceived is not null) Raise(CombatNoticeReceived, note);
                else
                {
                    _unheard.Add(note);
                    if (_unheard.Count > 32) _unheard.RemoveAt(0); // never unboundedly long
                }
                return true;
        }
        return false;
    }

    public int RequestsMade => _nextRequest - 1;
    public WelcomeInfo Welcome { get; private set; }
    public int PlanetGridN { get; private set; }
    public bool ResourceSurveyRequired { get; private set; }
    public bool HasView { get; private set; }

    public long Credits => View.Credits;
    public int Settlers => View.Settlers;
    public ContractBoard Contracts { get; private set; }

    /// <summary>One construction site's progress as the server last reported it.</summary>
    public readonly record struct SiteProgress(int Permille, int Builders, long ReceivedMs);
    /// <summary>
    /// ConstructionOf treats ReceivedMs as a reading of _clock in milliseconds.
    /// </summary>
    public Dictionary<int, SiteProgress> Construction { get; } = new();

    /// <summary>Completed permille of one site, advanced linearly since it was received; null when the
    /// site has no reported progress.</summary>
    public (float Fraction, int Builders)? ConstructionOf(int structureId)
    {
        // Without a known structure, the raw reported fraction is returned. Otherwise progress
        // runs forward at Builders ÷ BuildSeconds per second. Example: 400 permille, 2 builders,
        // 10 s passed, 100 s build gives 0.4 + 2 × 10 ÷ 100 = 0.6. The result is capped at 0.999,
        // so only the server can mark a site finished.
        if (!Construction.TryGetValue(structureId, out var p)) return null;
        if (!Structures.TryGetValue(structureId, out var s)) return (p.Permille / 1000f, p.Builders);
        double passed = (_clock.ElapsedMilliseconds - p.ReceivedMs) / 1000.0;
        // A BuildSeconds below 1 is treated as 1 so the division stays finite.
        double total = Math.Max(1, StructureCatalog.Get(s.Kind).BuildSeconds);
        return ((float)Math.Min(0.999, p.Permille / 1000.0 + p.Builders * passed / total), p.Builders);
    }

    /// <summary>The only site one ship may work on right now, read from the snapshot it sees; null
    /// when nothing is unfinished within reach.</summary>
    public int? ShipSite(int owner, PlanetGrid grid)
    {
        // Only a landed ship that is not moving can build, and its position is its landed cell's
        // center.
        if (ShipMoving(owner) || !LandedShips.TryGetValue(owner, out var cell)) return null;
        var position = grid.CellCenter(cell);
        int? nearest = null;
        foreach (var structure in Structures.Values)
        {
            // Skips finished structures, those of other owners, and those with a larger id than
            // the current pick. The result is therefore the smallest id among the reachable
            // unfinished sites, whatever order the dictionary is read in.
            if (structure.Finished || structure.Owner != owner || nearest is int current && current < structure.Id)
                continue;
            // Distance is the chord between the two cell centers times the grid radius, given to
            // the catalog's reach test for a ship builder (true).
            if (StructureCatalog.BuilderReaches(true, structure.Kind,
                    (grid.CellCenter(structure.Anchor) - position).Length * grid.Radius))
                nearest = structure.Id;
        }
        // A site is returned only while at least one structure of this owner has reported builders
        // above zero.
        if (nearest is not int site) return null;
        foreach (var (id, progress) in Construction)
            if (progress.Builders > 0 && Structures.TryGetValue(id, out var s) && s.Owner == owner)
                return site;
        return null;
    }

    public event Action<ChatMessage> ChatReceived;
    public List<ChatMessage> ChatLines { get; } = new();

    public Dictionary<int, CellId> LandedShips { get; } = new();
    public Dictionary<int, RemoteSurfaceShip> SurfaceShips { get; } = new();
    uint? _surfaceShipsTick;
    public Dictionary<int, RemoteSurfaceTransition> SurfaceTransitions { get; } = new();
    uint? _surfaceTransitionsTick;
    public double PlanetRadius { get; set; } = 1000.0;
    public SecureLayer Security { get; } = new();

    public sealed record RemoteSurfaceShip(SurfaceShipRecord State, double ReceivedAt);
    public sealed record RemoteSurfaceTransition(SurfaceTransitionRecord State, double ReceivedAt);

    /// <summary>How far past the reported tick a dock must still hold to count as confirmed.</summary>
    public const int DockLeadTicks = 10;
    /// <summary>
    /// The destination whose cached roster the hello offers. Connect sets it from its argument or
    /// from the camera destination left pending.
    /// </summary>
    string _joiningEnvironment;
    string _cameraDestination;

    /// <summary>
    /// For the local player, also trusts View.ShipMoving. Before Welcome it compares against the
    /// player id stored by Connect.
    /// </summary>
    public bool ShipMoving(int owner) =>
        SurfaceShips.ContainsKey(owner) || SurfaceTransitions.ContainsKey(owner)
        || owner == (Welcome?.PlayerId ?? _playerId) && View.ShipMoving;
    public SurfaceTransitionRecord? ShipTransition(int owner)
    {
        if (!SurfaceTransitions.TryGetValue(owner, out var remote)) return null;
        // Elapsed time runs forward by the local seconds since the record arrived, clamped to the
        // duration. Example: 1.0 s elapsed, received 0.5 s ago, duration 1.2 gives 1.2.
        return remote.State with { ElapsedSeconds = Math.Clamp(
            remote.State.ElapsedSeconds + Math.Max(0, LocalSeconds - remote.ReceivedAt),
            0,
            remote.State.DurationSeconds) };
    }

    public Vec3d? ShipPositionOf(int owner, PlanetGrid grid)
    {
        if (SurfaceTransitions.TryGetValue(owner, out var transition)) return transition.State.Direction;
        // Used only while the goal cell lies inside this grid. Otherwise the code falls through to
        // the landed cell.
        if (SurfaceShips.TryGetValue(owner, out var ship) && ship.State.Goal.I < grid.N && ship.State.Goal.J < grid.N)
        {
            // A paused ship is not moved forward, and a running one is moved forward by at most 2
            // s of local time.
            double seconds = ship.State.Paused ? 0 : Math.Clamp(LocalSeconds - ship.ReceivedAt, 0, 2);
            // The step passed to Advance is 20 × seconds ÷ grid.Radius. For example, 1.5 s on a
            // radius of 1000 gives 0.03.
            return SurfaceShipFlight.Advance(ship.State.Direction, grid.CellCenter(ship.State.Goal),
                20 * seconds / grid.Radius);
        }
        return LandedShips.TryGetValue(owner, out var cell) ? grid.CellCenter(cell) : null;
    }

    public bool Connected => _peer is not null && Welcome is not null;
    public string LastDisconnectReason { get; private set; }

    public event Action<WelcomeInfo> Welcomed;
    public event Action<int, CommandResult, int> CommandCompleted;
    public event Action<string, int, string, string> Redirected;
    public event Action<string> Disconnected;
    public event Action<int, RemovalReason> ShipRemoved;
    public long Faults { get; private set; }
    public Exception LastFault { get; private set; }

    public IReadOnlyDictionary<int, RemoteShip> Traffic => _table.Ships;
    public uint TrafficDigest => _table.Digest;
    public uint TrafficSeq => _table.AppliedSeq;
    public SpaceLayout Layout { get; private set; }
    public SpacePlaceKind? EntryKind { get; private set; }
    public TrafficCounts SpaceCounts { get; private set; }
    public long Resyncs { get; private set; }
    public long TrafficRejected { get; private set; }
    public string LastTrafficProblem { get; private set; }
    /// <summary>
    /// OnTraffic throws away this many valid-looking traffic messages, counting down by one each
    /// time.
    /// </summary>
    internal int DropTraffic { get; set; }
    internal uint LastClockTick { get; private set; }
    public double SpaceTickNow => _tickClock.Now(LocalSeconds);
    public double SpaceClockRate => _tickClock.Rate;
    public long SpaceClockStalls => _tickClock.Stalls;
    public long SpaceClockSnaps => _tickClock.Snaps;

    /// <summary>
    /// The ship keyed by the player id given to Connect.
    /// </summary>
    public RemoteShip MyShip => _table.Ships.TryGetValue(_playerId, out var ship) ? ship : null;

    /// <summary>
    /// With the own ship present, its plan is checked at the current whole tick. Without it, the
    /// docked entry kind is trusted only until the full ship set arrives, and after that the answer
    /// is false.
    /// </summary>
    public bool IsDocked =>
        Layout is not null && (MyShip is { } ship
            ? SpaceTraffic.IsDocked(ship.Plan, (long)Math.Floor(SpaceTickNow))
            : !_table.HasFullSet && EntryKind == SpacePlaceKind.Docked);

    /// <summary>
    /// Confirmed means docked both at the highest reported tick and DockLeadTicks beyond the later
    /// of that tick and now. Example: reported 200, now 203.7 gives checks at 200 and 213.
    /// </summary>
    public bool IsDockConfirmed =>
        Layout is not null && (MyShip is { } ship
            ? SpaceTraffic.IsDocked(ship.Plan, SpaceTickReported)
              && SpaceTraffic.IsDocked(ship.Plan,
                  Math.Max(SpaceTickReported, (long)Math.Floor(SpaceTickNow)) + DockLeadTicks)
            : !_table.HasFullSet && EntryKind == SpacePlaceKind.Docked);

    public bool IsInside =>
        Layout is not null && (MyShip is { } ship
            ? SpaceTraffic.IsInside(ship.Plan, (long)Math.Floor(SpaceTickNow))
            : !_table.HasFullSet && EntryKind == SpacePlaceKind.Docked);

    /// <summary>
    /// Tests can set TestClock to control every use of local time, except those that read _clock
    /// directly.
    /// </summary>
    double LocalSeconds => TestClock?.Invoke() ?? _clock.Elapsed.TotalSeconds;
    internal Func<double> TestClock { get; set; }
    public NetBlackout Blackout { get; set; }

    /// <summary>
    /// Completed landmark lists per planet id, keyed exactly (ordinal).
    /// </summary>
    readonly Dictionary<string, ColonyLandmarkSnapshot> _colonyLandmarks = new(StringComparer.Ordinal);

    /// <summary>
    /// At most one pending request per planet. A newer request replaces the older one, and batches
    /// that still carry the old request id are then ignored.
    /// </summary>
    readonly Dictionary<string, LandmarkRequest> _landmarkRequests = new(StringComparer.Ordinal);

    public event Action<string> ColonyLandmarksChanged;
    public event Action<string, CommandResult> ColonyLandmarksFailed;

    public bool HasColonyLandmarks(string planetId) => _colonyLandmarks.ContainsKey(planetId);
    public bool ColonyLandmarksLoading(string planetId) => _landmarkRequests.ContainsKey(planetId);

    public IReadOnlyList<ColonyLandmark> LandmarksFor(string planetId) =>
        _colonyLandmarks.GetValueOrDefault(planetId)?.Buildings ?? Array.Empty<ColonyLandmark>();

    /// <summary>
    /// The request id is used up even when refused. A refusal is raised at once, not through Poll.
    /// </summary>
    public int RequestColonyLandmarks(string planetId)
    {
        int request = _nextRequest++;
        if (Worlds.ById(planetId) is null || _peer is null || Welcome is null)
        {
            Raise(ColonyLandmarksFailed, planetId, CommandResult.InvalidArgument);
            return request;
        }
        _landmarkRequests[planetId] = new LandmarkRequest(request, planetId, LocalSeconds);
        ColonyLandmarkCodec.WriteRequest(_w, request, planetId);
        Send();
        return request;
    }

    void ClearColonyLandmarks()
    {
        _colonyLandmarks.Clear();
        _landmarkRequests.Clear();
    }

    void PollColonyLandmarks()
    {
        // Requests older than 15 s fail with Busy; the array copy lets the loop remove
        // entries.
        foreach (var pending in _landmarkRequests.Values.Where(p => LocalSeconds - p.At > 15).ToArray())
            FailColonyLandmarks(pending.Request, CommandResult.Busy);
    }

    /// <summary>
    /// Finds the pending entry by request id. If the request already finished or was replaced,
    /// nothing happens.
    /// </summary>
    void FailColonyLandmarks(int request, CommandResult result)
    {
        var pending = _landmarkRequests.Values.FirstOrDefault(p => p.Request == request);
        if (pending == null) return;
        _landmarkRequests.Remove(pending.Planet);
        Raise(ColonyLandmarksFailed, pending.Planet, result);
    }

    /// <summary>
    /// Gathers the pages of one landmark reply. Total stays -1 until the first page sets it
    /// together with Revision, and Ids catches repeated buildings.
    /// </summary>
    sealed class LandmarkRequest(int request, string planet, double at)
    {
        public readonly int Request = request;
        public readonly string Planet = planet;
        public readonly double At = at;
        public long Revision;
        public int Total = -1;
        public readonly List<ColonyLandmark> Buildings = new();
        public readonly HashSet<int> Ids = new();
    }

    void OnColonyLandmarks(ReadOnlySpan<byte> bytes)
    {
        // Dropped silently before Welcome, when the packet fails to decode, or when it does not
        // match the pending request for its planet.
        if (Welcome is null || !ColonyLandmarkCodec.TryRead(bytes, out var batch)
            || !_landmarkRequests.TryGetValue(batch.PlanetId, out var pending) || pending.Request != batch.Request)
            return;
        // A page must start exactly where the gathered list ends and keep the total and revision
        // set by the first page. It may not be older than a snapshot already held or repeat an id.
        // A rejected page leaves the request pending until it completes or times out after 15 s.
        if (batch.Offset != pending.Buildings.Count || pending.Total >= 0
                && (pending.Total != batch.Total || pending.Revision != batch.Revision)
            || _colonyLandmarks.TryGetValue(batch.PlanetId, out var held) && batch.Revision < held.Revision
            || batch.Buildings.Any(b => pending.Ids.Contains(b.Id)))
            return;
        pending.Revision = batch.Revision;
        pending.Total = batch.Total;
        foreach (var building in batch.Buildings)
        {
            pending.Ids.Add(building.Id);
            pending.Buildings.Add(building);
        }
        // Example: a total of 5 arriving as pages of 3 (offset 0) and 2 (offset 3) completes on
        // the second page. A total of 0 completes on an empty first page.
        if (pending.Buildings.Count != batch.Total) return;
        // Publishes a read-only copy and drops the pending entry before raising the event, so
        // handlers already see the request as finished.
        _colonyLandmarks[batch.PlanetId] = new ColonyLandmarkSnapshot(batch.PlanetId, batch.Revision,
            Array.AsReadOnly(pending.Buildings.ToArray()));
        _landmarkRequests.Remove(batch.PlanetId);
        Raise(ColonyLandmarksChanged, batch.PlanetId);
    }

    /// <summary>Every plan the server last reported, except those that have ended.</summary>
    public Dictionary<int, PlanRecord> Plans { get; } = new();
    public event Action<IReadOnlyList<PlanRecord>> PlansReceived;

    public int UnitOrder(PlanOp op, int plan, IReadOnlyList<int> unitIds, IReadOnlyList<CellId> points, int target)
    {
        // The codec writes the request id into the order itself, so Request is not used. The
        // target kind is fixed to Structure and the confirmation flag to false.
        int r = _nextRequest++;
        Begin(MsgType.UnitOrder);
        // Lists are copied to arrays so later changes by the caller do not touch the queued order.
        UnitPlanCodec.WriteOrder(_w, r, new(op, plan, unitIds.ToArray(), points.ToArray(), target,
            CombatRefKind.Structure, false));
        Send();
        return r;
    }

    /// <summary>Orders the units to attack one target; the server resolves the attack.</summary>
    public int Attack(IReadOnlyList<int> unitIds, CombatRef target, bool confirmed = false)
    {
        // An attack has no plan id (0) and no waypoints. The target's own kind and the
        // confirmation flag are sent.
        int r = _nextRequest++;
        Begin(MsgType.UnitOrder);
        UnitPlanCodec.WriteOrder(_w, r, new(PlanOp.Attack, 0, unitIds.ToArray(),
            Array.Empty<CellId>(), target.Id, target.Kind, confirmed));
        Send();
        return r;
    }

    /// <summary>
    /// Returns the first plan that lists the unit as a member, searching in a straight line. Ended
    /// plans are never stored, so they are never returned.
    /// </summary>
    public PlanRecord PlanOf(int unitId)
    {
        foreach (var p in Plans.Values)
            if (Array.IndexOf(p.Members, unitId) >= 0) return p;
        return null;
    }

    /// <summary>Drop plans of the world left behind.</summary>
    void ClearPlans() => Plans.Clear();

    bool OnPlans(MsgType type, NetDataReader r)
    {
        if (type != MsgType.UnitPlans) return false;
        // Each plans message replaces the whole set. PlansReceived still receives the full list,
        // ended plans included.
        if (!UnitPlanCodec.TryReadPlans(r, out var list)) { CombatFaults++; return true; }
        Plans.Clear();
        foreach (var p in list)
            if (p.State != PlanState.Ended) Plans[p.Id] = p;
        Raise(PlansReceived, list);
        return true;
    }

    /// <summary>Durable roster cache; null disables restore and storage (tests, headless tools).</summary>
    public string RosterCacheDirectory { get; set; }
    /// <summary>
    /// Roster snapshots per environment, loaded from disk on demand or stored after a complete
    /// roster.
    /// </summary>
    readonly Dictionary<string, SpaceRosterInfo> _rosterCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Disk writes waiting to happen, keyed by file path. A newer snapshot for the same path
    /// replaces a waiting one.
    /// </summary>
    readonly Dictionary<string, SpaceRosterInfo> _pendingRosterWrites = new(StringComparer.Ordinal);
    Task _rosterWrite;
    double _nextRosterWrite;

    /// <summary>
    /// Looks in memory first, then reads the file for the joining destination: its name is escaped
    /// to be safe in a path and given a .json ending, and files over 16 MiB are skipped. Read,
    /// access, JSON and argument errors are swallowed. The epoch and version go into the hello,
    /// with an empty string and 0 when nothing loaded.
    /// </summary>
    void WriteRosterVersion(NetDataWriter writer)
    {
        SpaceRosterInfo cached = null;
        var destination = _joiningEnvironment;
        var directory = RosterCacheDirectory;
        if (destination is not null && !_rosterCache.TryGetValue(destination, out cached) && directory is not null)
        {
            try
            {
                var path = System.IO.Path.Combine(directory, Uri.EscapeDataString(destination) + ".json");
                if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length <= 16 * 1024 * 1024)
                    cached = System.Text.Json.JsonSerializer.Deserialize<SpaceRosterInfo>(
                        System.IO.File.ReadAllText(path));
                if (cached is not null) _rosterCache[destination] = cached;
            }
            catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException
                or System.Text.Json.JsonException or ArgumentException)
            { }
        }
        writer.Put(cached?.Epoch ?? "");
        writer.Put(cached?.Version ?? 0u);
    }

    void RestoreRoster()
    {
        // Needs both a Welcome and a layout, because the snapshot is keyed by planet id and
        // rebuilt against the layout.
        if (Welcome is not { } welcome || Layout is not { } layout) return;
        if (_rosterCache.TryGetValue(welcome.PlanetId, out var cached))
            _table.RestoreRosterCache(cached, layout);
    }

    bool OnRoster(MsgType type, ReadOnlySpan<byte> bytes)
    {
        if (type != MsgType.SpaceRoster) return false;
        // Before Welcome, rosters are buffered up to MaxEarlyTraffic, and any beyond that are
        // dropped with no resync. After Welcome in a place without a layout, they are dropped. In
        // both cases the message counts as handled.
        if (Layout is not { } layout || Welcome is not { } welcome)
        {
            if (Welcome is null && _earlyTraffic.Count < MaxEarlyTraffic) _earlyTraffic.Add(bytes.ToArray());
            return true;
        }
        // A roster that fails to decode, or that the table refuses, causes a resync and is not
        // cached.
        if (!SpaceRosterCodec.TryRead(bytes, out var roster) || roster is null)
        {
            RequestResync();
            return true;
        }
        if (!_table.ApplyRoster(roster, layout))
        {
            RequestResync();
            return true;
        }
        // A roster in several parts is cached only after its last part is applied.
        if (roster.More) return true;
        var cached = _table.RosterSnapshot;
        if (cached is null) return true;
        _rosterCache[welcome.PlanetId] = cached;
        var directory = RosterCacheDirectory;
        if (directory is not null)
        {
            var path = System.IO.Path.Combine(directory, Uri.EscapeDataString(welcome.PlanetId) + ".json");
            // Queued for PollRosterCache, so no file work happens while packets are being handled.
            _pendingRosterWrites[path] = cached;
        }
        return true;
    }

    /// <summary>Keep filesystem work off the network frame: at most one latest-snapshot write per second.</summary>
    void PollRosterCache()
    {
        // Waits while a write is still running, for at most one start per second, and only when
        // something is queued.
        if (_rosterWrite is { IsCompleted: false } || LocalSeconds < _nextRosterWrite || _pendingRosterWrites.Count == 0) return;
        var pending = _pendingRosterWrites.First();
        _pendingRosterWrites.Remove(pending.Key);
        _nextRosterWrite = LocalSeconds + 1;
        // The write runs on the thread pool. It goes to a temporary file first and then replaces
        // the target, so a reader sees either the old file or the whole new one. IO, access and
        // argument errors are swallowed.
        _rosterWrite = Task.Run(() =>
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pending.Key)!);
                System.IO.File.WriteAllText(pending.Key + ".tmp", System.Text.Json.JsonSerializer.Serialize(pending.Value));
                System.IO.File.Move(pending.Key + ".tmp", pending.Key, true);
            }
            catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
            { }
        });
    }

    /// <summary>
    /// The highest tick any Welcome, traffic or clock message has carried. Reported only ever
    /// raises it.
    /// </summary>
    public uint SpaceTickReported { get; private set; }
    /// <summary>Forget the space traffic state of the place last joined.</summary>
    void ResetSpace()
    {
        // Called by Connect. Besides the table and clock, it clears the buffered traffic and all
        // resync and back-off state, so a new place starts without pending retries.
        _table.Clear();
        _tickClock.Reset();
        _earlyTraffic.Clear();
        _resyncWanted = false;
        _resyncSentAt = null;
        _resyncsUnanswered = 0;
        _clockAhead = null;
        Layout = null;
        EntryKind = null;
        SpaceCounts = default;
        SpaceTickReported = 0;
    }

    /// <summary>Close the session cleanly.</summary>
    public void Disconnect()
    {
        // The gate policy is cleared on the view and on the stored Welcome.
        View.GatePolicy = null;
        if (Welcome is { } w)
            Welcome = w with { GatePolicy = null };
        // The peer is kept in _left so DisconnectAcknowledged can watch its goodbye finish.
        // Because _peer becomes null, that peer's later disconnect event is ignored and
        // Disconnected is not raised for a disconnect asked for here.
        _peer?.Disconnect();
        _left = _peer;
        _peer = null;
    }

    public void Poll()
    {
        // Events on the current socket run first, then the retired sockets are pumped, then the
        // time-based tasks.
        _net.PollEvents();
        PollRetired();
        PollColonyLandmarks();
        PollRosterCache();
        if (_localResults.Count > 0)
        {
            // Copied before raising, so a handler that issues a command refused locally has that
            // result reported on the next Poll.
            var results = _localResults.ToArray();
            _localResults.Clear();
            foreach (var (r, result) in results) Raise(CommandCompleted, r, result, 0);
        }
        // The full set may still be missing well after Welcome; ask for it directly.
        if (Layout is not null && !_table.HasFullSet && LocalSeconds - _spaceWelcomeAt > JoinSetSeconds)
            _resyncWanted = true;
        // When a layout is set but the full set is still missing JoinSetSeconds after entering
        // space (for example, entered at 100 s and still incomplete at 112 s), the flag is set.
        // TrySendResync then still keeps to its back-off.
        if (_resyncWanted)
            TrySendResync();
    }

    /// <summary>Connect to (host,port), joining as playerId. Resets received replica state; the caller
    /// resends its View to start receiving entities.</summary>
    public void Connect(string host, int port, int playerId, string name, string token = "",
        string sessionKey = "", string environment = null)
    {
        // The roster cached for this destination is offered in the Hello.
        _joiningEnvironment = environment ?? _cameraDestination;
        // A pending camera destination is used up by this join. Everything received for the
        // previous place is cleared below before the new socket opens.
        _cameraDestination = null;
        _cameraRequests.Clear();
        // The fleet and the selected hull survive a reconnect as the same player and are cleared
        // only when the player id changes.
        if (_playerId != playerId)
        {
            Fleet = Array.Empty<FleetShipView>();
            ChartedSystems = Array.Empty<string>();
            HasFleet = false;
            SelectedHull = 1;
        }
        LastCameraReport = null;
        _playerId = playerId;
        _name = name;
        _token = token;
        Welcome = null;
        PlanetGridN = 0;
        ResourceSurveyRequired = false;
        ResourceKnowledge.Reset("", 0);
        ClearColonyLandmarks();
        ClearCombat();
        ClearPlans();
        View = new PlayerView();
        HasView = false;
        LastView = null;
        Units.Clear();
        Structures.Clear();
        LandedShips.Clear();
        SurfaceShips.Clear();
        _surfaceShipsTick = null;
        SurfaceTransitions.Clear();
        _surfaceTransitionsTick = null;
        Contracts = null;
        Construction.Clear();
        // Also cancels any pending or backed-off resync from the previous place.
        ResetSpace();

        // Clean goodbye before rebinding - while the old authenticator and addresses are still in
        // place — so the server ends the visit now rather than after the connection times out.
        _peer?.Disconnect();
        _peer = null;
        var endPoint = NetUtils.MakeEndPoint(host, port);
        // The endpoint is bound to the security layer only when the session key decodes to a key.
        // Otherwise any earlier binding is left as it is.
        var key = SessionKey.FromBase64(sessionKey);
        if (key is not null) Security.Bind(endPoint, key);
        _endPoint = endPoint;
        // Each Connect restores the full handshake retry budget.
        _handshakeRetriesLeft = MaxHandshakeRetries;
        Open();
    }

    /// <summary>Open the current socket toward the stored endpoint, retiring the previous one.</summary>
    void Open()
    {
        // Retires the used socket together with the time it may stop, so its goodbye can still
        // leave.
        if (_netUsed)
        {
            _retired.Add((_net, _clock.Elapsed.TotalSeconds + RetiredSocketSeconds));
            _net = NewSocket();
        }
        _netUsed = true;
        // Delivery counters belong to one connection, so they start again at zero with each
        // socket.
        _sent = _acknowledged = 0;
        // LiteNetLib sends this string as the connection key. The peer returns at once, and the
        // hello goes out later from PeerConnectedEvent.
        _peer = _net.Connect(_endPoint, "lawless-frontier-10");
    }

    /// <summary>Keep pumping older sockets so their goodbyes can leave, and stop each once its grace
    /// runs out, keeping its byte counts.</summary>
    void PollRetired()
    {
        // Walks the list backwards so RemoveAt does not skip an entry.
        if (_retired.Count == 0) return;
        double now = _clock.Elapsed.TotalSeconds;
        for (int i = _retired.Count - 1; i >= 0; i--)
        {
            var (net, closeAt) = _retired[i];
            // Each retired socket is still pumped, so its goodbye exchange can complete before it
            // is stopped.
            net.PollEvents();
            if (now < closeAt) continue;
            _retired.RemoveAt(i);
            // Byte counts are taken before stopping, so the totals keep this socket's traffic.
            _retiredBytesReceived += net.Statistics.BytesReceived;
            _retiredBytesSent += net.Statistics.BytesSent;
            // Stop runs on the thread pool so the caller's frame does not wait for it, and any
            // exception it throws is swallowed.
            ThreadPool.QueueUserWorkItem(static n =>
            {
                try { n.Stop(); }
                catch (Exception) { }
            }, net, preferLocal: false);
        }
    }

    /// <summary>
    /// The counter and the last exception stand in for throwing, for handler and decode errors that
    /// are caught.
    /// </summary>
    void Fault(Exception e) { Faults++; LastFault = e; }

    /// <summary>
    /// Example: ServerTick 1000, 2.5 s since Welcome and 0.05 s ticks give 1050. Before Welcome the
    /// value is 0.
    /// </summary>
    public double ServerTickNow =>
        Welcome is null ? 0 : Welcome.ServerTick + _sinceWelcome.Elapsed.TotalSeconds / Welcome.TickSeconds;

    public Vec3d PositionAt(RemoteUnit u, double serverTick)
    {
        // Same extrapolation as for hostiles, with the given tick instead of now.
        var elapsed = Math.Max(0, (serverTick - u.KeyTick) * (Welcome?.TickSeconds ?? 0.1));
        return Codec.Extrapolate(u.KeyPosition, u.KeyVelocity, elapsed, PlanetRadius);
    }

    public Vec3d PositionOf(RemoteUnit u) => PositionAt(u, ServerTickNow);

    /// <summary>
    /// A unit counts while it moves, when it has no yield timer, or until YieldsIn seconds have
    /// passed since YieldsToldAt. Example: told at 10 with 5 gives true until 15.
    /// </summary>
    public bool Counts(RemoteUnit u) =>
        u.KeyVelocity.LengthSquared > 0 || u.YieldsIn is not uint yieldsIn || LocalSeconds - u.YieldsToldAt < yieldsIn;

    public void SendView(CellId focus, float radiusMeters)
    {
        Begin(MsgType.View);
        Codec.PutCell(_w, focus);
        _w.Put(radiusMeters);
        Send();
        // LastView is recorded even if no peer was connected to send to.
        LastView = (focus, radiusMeters);
    }

    public (CellId Focus, float Radius)? LastView { get; private set; }

    public int PlaceStructure(StructureKind kind, CellId anchor, int rotation = 0)
    {
        int r = Request(MsgType.PlaceStructure);
        _w.Put((byte)kind);
        Codec.PutCell(_w, anchor);
        // The rotation is cut down to a byte.
        _w.Put((byte)rotation);
        Send();
        return r;
    }

    public int MoveUnits(IReadOnlyList<int> unitIds, CellId goal)
    {
        int r = Request(MsgType.MoveUnits);
        _w.Put((ushort)unitIds.Count);
        foreach (var id in unitIds) _w.Put(id);
        Codec.PutCell(_w, goal);
        Send();
        return r;
    }

    public int SpawnUnits(int count, CellId near, float speed)
    {
        int r = Request(MsgType.SpawnUnits);
        _w.Put((ushort)count);
        Codec.PutCell(_w, near);
        _w.Put(speed);
        Send();
        return r;
    }

    public int Travel(string destination, bool acceptsEarlyGraduation = false, int hull = 0)
    {
        int r = _nextRequest++;
        // A hull of 0 means the selected hull. The ship check follows, and a refusal skips sending
        // but still returns the id.
        hull = hull == 0 ? SelectedHull : hull;
        if (RefuseRemoteShip(r, hull)) return r;
        Begin(MsgType.Travel);
        _w.Put(r);
        _w.Put(destination);
        _w.Put((byte)(acceptsEarlyGraduation ? 1 : 0));
        _w.Put(hull);
        Send();
        return r;
    }

    public int SpaceOrder(SpaceOp op, float x = 0, float z = 0, int hull = 0)
    {
        int r = _nextRequest++;
        // Arguments are checked locally first. A failing check is reported through Poll and
        // nothing is sent.
        var check = SpaceCodec.CheckOrder(op, x, z);
        if (check != CommandResult.Ok)
        {
            _localResults.Add((r, check));
            return r;
        }
        hull = hull == 0 ? SelectedHull : hull;
        // A Resync order skips the ship check because it does not address a particular ship.
        if (op != SpaceOp.Resync && RefuseRemoteShip(r, hull)) return r;
        SpaceCodec.WriteOrder(_w, r, op, x, z, hull);
        Send();
        return r;
    }

    public int SetRecipe(int plantId, Recipe recipe)
    { int r = Request(MsgType.SetRecipe); _w.Put(plantId); _w.Put((byte)recipe); Send(); return r; }
    public int SetExtraction(int extractorId, ResourceType resource)
    { int r = Request(MsgType.SetExtraction); _w.Put(extractorId); _w.Put((byte)resource); Send(); return r; }
    public int StartResearch(TechId tech)
    { int r = Request(MsgType.StartResearch); _w.Put((byte)tech); Send(); return r; }
    public int QueueVehicle(int workshopId, UnitKind kind)
    { int r = Request(MsgType.QueueVehicle); _w.Put(workshopId); _w.Put((byte)kind); Send(); return r; }

    public int MoveShip(CellId cell, int hull = 0)
    {
        int r = _nextRequest++;
        hull = hull == 0 ? SelectedHull : hull;
        if (RefuseRemoteShip(r, hull)) return r;
        Begin(MsgType.MoveShip);
        _w.Put(r);
        Codec.PutCell(_w, cell);
        _w.Put(hull);
        Send();
        return r;
    }

    public int LandShip(CellId cell, int hull = 0)
    {
        int r = _nextRequest++;
        hull = hull == 0 ? SelectedHull : hull;
        if (RefuseRemoteShip(r, hull)) return r;
        Begin(MsgType.LandShip);
        _w.Put(r);
        Codec.PutCell(_w, cell);
        _w.Put(hull);
        Send();
        return r;
    }

    public int LoadShip(int settlers, ResourceType resource, long grams, IReadOnlyList<int> unitIds = null, int hull = 0)
    {
        int r = _nextRequest++;
        hull = hull == 0 ? SelectedHull : hull;
        if (RefuseRemoteShip(r, hull)) return r;
        Begin(MsgType.LoadShip);
        _w.Put(r);
        _w.Put(settlers);
        _w.Put((byte)resource);
        _w.Put(grams);
        _w.Put((ushort)(unitIds?.Count ?? 0));
        if (unitIds != null)
            foreach (var id in unitIds) _w.Put(id);
        _w.Put(hull);
        Send();
        return r;
    }

    public int UnloadShip(int settlers, ResourceType resource, long grams, int hull = 0)
    {
        int r = _nextRequest++;
        hull = hull == 0 ? SelectedHull : hull;
        if (RefuseRemoteShip(r, hull)) return r;
        Begin(MsgType.UnloadShip);
        _w.Put(r);
        _w.Put(settlers);
        _w.Put((byte)resource);
        _w.Put(grams);
        _w.Put(hull);
        Send();
        return r;
    }

    public int TransferShipVehicles(int structureId, UnitKind? kind = null, int hull = 0)
    {
        int r = _nextRequest++;
        hull = hull == 0 ? SelectedHull : hull;
        if (RefuseRemoteShip(r, hull)) return r;
        Begin(MsgType.TransferShipVehicles);
        _w.Put(r);
        _w.Put(structureId);
        _w.Put((byte)(kind is UnitKind k ? (int)k : 255));
        _w.Put(hull);
        Send();
        return r;
    }

    public int StationTrade(StationOp op, byte arg = 0, long amount = 0, int hull = 0)
    {
        int r = _nextRequest++;
        hull = hull == 0 ? SelectedHull : hull;
        // Station trade is refused as NotHere unless the welcomed environment is a space one. This
        // check comes before the ship check.
        if (Welcome is null || !StarSystems.IsSpace(Welcome.PlanetId))
        {
            _localResults.Add((r, CommandResult.NotHere));
            return r;
        }
        if (RefuseRemoteShip(r, hull)) return r;
        Begin(MsgType.StationTrade);
        _w.Put(r);
        _w.Put((byte)op);
        _w.Put(arg);
        _w.Put(amount);
        _w.Put(hull);
        Send();
        return r;
    }

    public void SendChat(string text)
    {
        Begin(MsgType.Chat);
        // Cut to the first 200 UTF-16 characters.
        _w.Put(text.Length > 200 ? text.Substring(0, 200) : text);
        Send();
    }

    public int SetRelation(int playerId, string name, Relation relation)
    {
        int r = Request(MsgType.Social);
        // SetRelation and GiveCredits share the Social layout: a selector byte, player id, name,
        // relation and amount. Each fills the fields it does not use with zero or an empty name.
        _w.Put((byte)0);
        _w.Put(playerId);
        _w.Put(name);
        _w.Put((byte)relation);
        _w.Put(0L);
        Send();
        return r;
    }

    public int GiveCredits(int playerId, long amount)
    {
        int r = Request(MsgType.Social);
        _w.Put((byte)1);
        _w.Put(playerId);
        _w.Put("");
        _w.Put((byte)0);
        _w.Put(amount);
        Send();
        return r;
    }

    public int Dismantle(int structureId)
    { int r = Request(MsgType.Dismantle); _w.Put(structureId); Send(); return r; }

    /// <summary>
    /// The two-argument form links to a core as LinkKind.Stock.
    /// </summary>
    public int Relink(int structureId, int coreId) => Relink(structureId, LinkKind.Stock, coreId);
    public int Relink(int structureId, LinkKind kind, int target)
    { int r = Request(MsgType.Relink); _w.Put(structureId); _w.Put((byte)kind); _w.Put(target); Send(); return r; }

    public int SetStandby(int structureId, bool on)
    { int r = Request(MsgType.SetStandby); _w.Put(structureId); _w.Put(on); Send(); return r; }

    public int HaulRoute(int haulerOrRouteId, int fromCore, int toCore, ResourceType resource)
    {
        int r = Request(MsgType.HaulRoute);
        _w.Put(haulerOrRouteId);
        _w.Put(fromCore);
        _w.Put(toCore);
        _w.Put((byte)resource);
        Send();
        return r;
    }

    public int LanderRoute(int landerOrRouteId, int coreId, LanderMode mode, ResourceType resource,
        string destination = "", int destinationCore = 0)
    {
        int r = Request(MsgType.LanderRoute);
        _w.Put(landerOrRouteId);
        _w.Put(coreId);
        _w.Put((byte)mode);
        _w.Put((byte)resource);
        _w.Put(destination);
        _w.Put(destinationCore);
        Send();
        return r;
    }

    public int ResetExportRoute(int routeId)
    { int r = Request(MsgType.ResetExportRoute); _w.Put(routeId); Send(); return r; }
    public int DockUnit(int unitId, int structureId)
    { int r = Request(MsgType.DockUnit); _w.Put(unitId); _w.Put(structureId); Send(); return r; }
    public int UndockUnit(int structureId, int slot)
    { int r = Request(MsgType.UndockUnit); _w.Put(structureId); _w.Put((byte)slot); Send(); return r; }

    public int LoadDocked(int structureId, int slot, ResourceType resource, long grams)
    {
        int r = Request(MsgType.LoadDocked);
        _w.Put(structureId);
        _w.Put((byte)slot);
        _w.Put((byte)resource);
        _w.Put(grams);
        Send();
        return r;
    }

    public int UnloadDocked(int structureId, int slot)
    { int r = Request(MsgType.UnloadDocked); _w.Put(structureId); _w.Put((byte)slot); Send(); return r; }
    public int SetReceivingCore(int coreId)
    { int r = Request(MsgType.SetReceivingCore); _w.Put(coreId); Send(); return r; }
    public int RepairStructure(int structureId)
    { int r = Request(MsgType.RepairStructure); _w.Put(structureId); Send(); return r; }
    public int RepairDocked(int structureId)
    { int r = Request(MsgType.RepairDocked); _w.Put(structureId); Send(); return r; }

    /// <summary>
    /// Starts a message that carries a request id. The caller appends its fields and then calls
    /// Send.
    /// </summary>
    int Request(MsgType t)
    {
        int r = _nextRequest++;
        Begin(t);
        _w.Put(r);
        return r;
    }

    /// <summary>
    /// Resets the shared writer so nothing from the previous message is left in it.
    /// </summary>
    void Begin(MsgType t)
    {
        _w.Reset();
        _w.Put((byte)t);
    }

    void Send()
    {
        // With no peer, the message is silently dropped and no counter changes, though the caller
        // still gets its request id.
        if (_peer is not null) Send(_peer);
    }

    void Send(NetPeer peer)
    {
        // Reliable and ordered, with the shared Tracked object as user data so DeliveryEvent fires
        // and AllSentAcknowledged can follow it.
        peer.SendWithDeliveryEvent(_w, DeliveryMethod.ReliableOrdered, Tracked);
        _sent++;
    }

    /// <summary>
    /// Lets tests feed a reader straight into Handle without a socket.
    /// </summary>
    internal void Receive(NetDataReader r) => Handle(r);

    void EnterSpace(WelcomeInfo w, byte? entered)
    {
        var system = StarSystems.BySpaceEnvironment(w.PlanetId);
        // A place that is not a space environment has no layout, so buffered traffic cannot be
        // decoded and is discarded.
        if (system is null)
        {
            Layout = null;
            EntryKind = null;
            _earlyTraffic.Clear();
            return;
        }
        // The layout must be set before RestoreRoster and before the replay, because both return
        // early or buffer again without it.
        Layout = SpaceLayout.Of(system);
        RestoreRoster();
        byte kind = entered ?? 0;
        // Entry bytes above 3 are treated as 0, and a missing byte also gives 0.
        EntryKind = (SpacePlaceKind)(kind > 3 ? 0 : kind);
        _spaceWelcomeAt = LocalSeconds;
        // The clock is sampled with the Welcome tick before the buffered traffic is replayed, so
        // Floor in OnTraffic works from this starting point.
        _tickClock.Sample(w.ServerTick, LocalSeconds);
        Reported(w.ServerTick);
        var early = _earlyTraffic.ToArray();
        _earlyTraffic.Clear();
        // Each buffered copy is offered to OnRoster first and goes to OnTraffic only if OnRoster
        // does not take it.
        foreach (var bytes in early)
            if (!OnRoster((MsgType)bytes[0], bytes)) OnTraffic(bytes);
    }

    void OnTraffic(ReadOnlySpan<byte> bytes)
    {
        if (Layout is null)
        {
            // After Welcome in a place without a layout, traffic is dropped and not buffered.
            if (Welcome is not null) return;
            if (_earlyTraffic.Count < MaxEarlyTraffic) _earlyTraffic.Add(bytes.ToArray());
            else
            {
                // On overflow the whole buffer is dropped and a resync is flagged. TrySendResync
                // waits until a layout exists before sending it.
                _earlyTraffic.Clear();
                _resyncWanted = true;
            }
            return;
        }
        if (DropTraffic > 0)
        {
            DropTraffic--;
            return;
        }
        // A rejected message is counted, its problem text is kept, and a resync is asked for. The
        // table is left untouched.
        if (!SpaceCodec.TryReadTraffic(bytes, Layout, out var message, out var problem))
        {
            TrafficRejected++;
            LastTrafficProblem = problem;
            RequestResync();
            return;
        }
        // The tick clock is held at or above the message tick, and the highest reported tick is
        // raised.
        _tickClock.Floor(message.Header.ServerTick, LocalSeconds);
        Reported(message.Header.ServerTick);
        _removedScratch.Clear();
        TableUpdate update;
        // If Apply throws, a resync is flagged before the exception is rethrown to the receive
        // handler, which counts it as a fault.
        try
        {
            update = _table.Apply(message, _removedScratch);
        }
        catch
        {
            _resyncWanted = true;
            throw;
        }
        // Only the last part of a full set clears pending resync state and the back-off, ending
        // the doubling wait.
        if (message.Header.FullSet && !message.Header.More)
        {
            _resyncWanted = false;
            _resyncSentAt = null;
            _resyncsUnanswered = 0;
            _clockAhead = null;
        }
        if (update == TableUpdate.Inconsistent) RequestResync();
        // Copied before raising, so handlers cannot disturb the list being walked.
        if (_removedScratch.Count > 0)
            foreach (var removal in _removedScratch.ToArray())
                Raise(ShipRemoved, removal.PlayerId, removal.Reason);
    }

    void OnClock(ReadOnlySpan<byte> bytes)
    {
        // A clock that fails to decode is ignored and does not cause a resync.
        if (!SpaceCodec.TryReadClock(bytes, out var clock)) return;
        _tickClock.Sample(clock.Tick, LocalSeconds);
        Reported(clock.Tick);
        SpaceCounts = clock.Counts;
        LastClockTick = clock.Tick;
        // Sequence checks are skipped while there is no layout, no complete full set, or a full
        // set still being assembled.
        if (Layout is null || !_table.HasFullSet || _table.AssemblingFullSet) return;
        // Equal sequences must also give equal digests. A newer sequence is found by signed
        // difference, which works across uint wrap: applied 4294967295 and clock 2 give a
        // difference of 3, so the clock is ahead.
        if (clock.Seq == _table.AppliedSeq)
        {
            _clockAhead = null;
            if (clock.Digest != _table.Digest) RequestResync();
        }
        else if ((int)(clock.Seq - _table.AppliedSeq) > 0)
        {
            // The timer restarts whenever the applied sequence has moved since it began, so only a
            // sequence stuck for LostDeltaSeconds causes a resync.
            if (_clockAhead is not { } ahead || ahead.seq != _table.AppliedSeq)
                _clockAhead = (LocalSeconds, _table.AppliedSeq);
            else if (LocalSeconds - ahead.at >= LostDeltaSeconds)
            {
                _clockAhead = null;
                RequestResync();
            }
        }
        else
            _clockAhead = null;
    }

    void Reported(uint tick)
    {
        // Ticks never go backwards here, even if messages arrive out of order.
        if (tick > SpaceTickReported) SpaceTickReported = tick;
    }

    /// <summary>
    /// Flags a resync and tries to send it now. TrySendResync decides whether the back-off allows
    /// it.
    /// </summary>
    void RequestResync()
    {
        _resyncWanted = true;
        TrySendResync();
    }

    /// <summary>
    /// With 1 unanswered the wait is 6 s, then 12 s, 24 s and 48 s. With 5 the wait is min(48, 96)
    /// = 48 s. With 0 the wait is 6 s, but then no send time is stored.
    /// </summary>
    double ResyncWait =>
        Math.Min(MaxResyncRetrySeconds, ResyncRetrySeconds * Math.Pow(2, Math.Max(0, _resyncsUnanswered - 1)));

    void TrySendResync()
    {
        // The flag stays set while there is no peer or no layout, so a later Poll can still send
        // it.
        if (!_resyncWanted || _peer is null || Layout is null) return;
        double now = LocalSeconds;
        // Inside the wait the flag is left set and the next Poll tries again.
        if (_resyncSentAt is double sentAt && now - sentAt < ResyncWait) return;
        _resyncWanted = false;
        _resyncSentAt = now;
        _resyncsUnanswered++;
        Resyncs++;
        // A resync uses request id 0 and hull 1 and goes straight to the peer, so it cannot be
        // refused locally.
        SpaceCodec.WriteOrder(_w, 0, SpaceOp.Resync, 0, 0, 1);
        Send(_peer);
    }

    void Raise<T>(Action<T> handlers, T a)
    {
        if (handlers is null) return;
        // Each handler runs in its own try block, so one that throws is counted as a fault and the
        // rest still run.
        foreach (Action<T> handler in handlers.GetInvocationList())
        {
            try { handler(a); }
            catch (Exception e) { Fault(e); }
        }
    }

    void Raise<T1, T2>(Action<T1, T2> handlers, T1 a, T2 b)
    {
        if (handlers is null) return;
        foreach (Action<T1, T2> handler in handlers.GetInvocationList())
        {
            try { handler(a, b); }
            catch (Exception e) { Fault(e); }
        }
    }

    void Raise<T1, T2, T3>(Action<T1, T2, T3> handlers, T1 a, T2 b, T3 c)
    {
        if (handlers is null) return;
        foreach (Action<T1, T2, T3> handler in handlers.GetInvocationList())
        {
            try { handler(a, b, c); }
            catch (Exception e) { Fault(e); }
        }
    }

    void Raise<T1, T2, T3, T4>(Action<T1, T2, T3, T4> handlers, T1 a, T2 b, T3 c, T4 d)
    {
        if (handlers is null) return;
        foreach (Action<T1, T2, T3, T4> handler in handlers.GetInvocationList())
        {
            try { handler(a, b, c, d); }
            catch (Exception e) { Fault(e); }
        }
    }

    public void Dispose()
    {
        // Stops every socket at once, with no grace period for goodbyes.
        _net.Stop();
        foreach (var (socket, _) in _retired) socket.Stop();
        _retired.Clear();
    }

    public int? GroundBuilderSite(RemoteUnit unit, PlanetGrid grid)
    {
        // Only ground builders are considered.
        if (unit.Kind != UnitKind.GroundBuilder) return null;
        int? nearest = null;
        foreach (var structure in Structures.Values)
        {
            // As in ShipSite, this picks the smallest-id reachable unfinished site of the unit's
            // owner, using the reach test for a ground builder (false). The distance is measured
            // from the unit's keyframe position, not from an extrapolated one.
            if (structure.Finished || structure.Owner != unit.Owner || nearest is int current && current < structure.Id)
                continue;
            if (StructureCatalog.BuilderReaches(false, structure.Kind,
                    (grid.CellCenter(structure.Anchor) - unit.KeyPosition).Length * grid.Radius))
                nearest = structure.Id;
        }
        if (nearest is not int site) return null;
        foreach (var (id, progress) in Construction)
            if (progress.Builders > 0 && Structures.TryGetValue(id, out var s) && s.Owner == unit.Owner)
                return site;
        return null;
    }

    public long KeyframesReceived { get; private set; }
    public int LocalPort => _net.LocalPort;
    // Retired sockets count too, while their goodbyes are still leaving.
    public long BytesReceived => _retiredBytesReceived + _net.Statistics.BytesReceived
        + _retired.Sum(r => r.socket.Statistics.BytesReceived);
    /// <summary>
    /// As with BytesReceived, this adds stopped sockets, the current socket and sockets still in
    /// their grace period.
    /// </summary>
    public long BytesSent => _retiredBytesSent + _net.Statistics.BytesSent
        + _retired.Sum(r => r.socket.Statistics.BytesSent);
    internal long HandshakeRetries { get; private set; }
    internal int RetiredSockets => _retired.Count;
    // Messages sent on this connection against those the peer acknowledged, so tests can wait on delivery.
    internal bool AllSentAcknowledged => _peer is not null && _acknowledged == _sent;
    internal int SentOnThisConnection => _sent;
    /// <summary>
    /// True once the peer released by Disconnect reports itself Disconnected. Before any Disconnect
    /// it is false.
    /// </summary>
    internal bool DisconnectAcknowledged => _left?.ConnectionState == ConnectionState.Disconnected;
}
