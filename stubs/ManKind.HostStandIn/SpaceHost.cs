// A stand-in for the game's space host: one system's SpaceTraffic served through the shared Host, with the
// station's services on the player's profile and the hand-off of ships to the planets and through the gates.
using LiteNetLib.Utils;
using ManKind.Net;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Station;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.HostStandIn;

/// <summary>The space host: the traffic runs at the host's tick, every change goes out as a delta on
/// the next sequence number and the clock follows every <see cref="SpaceCodec.ClockEveryTicks"/> ticks.</summary>
sealed class SpaceHost : Host
{
    readonly StarSystemDef _system;
    readonly SpaceTraffic _traffic;
    readonly Dictionary<int, SpacePlaceKind> _entered = new();
    readonly Dictionary<int, bool> _acceptsEarly = new();
    readonly Dictionary<int, byte[]> _sent = new();
    uint _seq;

    public override string EnvironmentId => _system.SpaceEnvironmentId;

    public SpaceHost(StandIn world, object gate, StarSystemDef system, int port) : base(world, gate, port)
    {
        _system = system;
        _traffic = new SpaceTraffic(system);
        Start();
    }

    /// <summary>The player's ship comes into this system at <paramref name="place"/>.</summary>
    public void Enter(PlayerProfile profile, SpacePlace place)
    {
        _entered[profile.Id] = _traffic.Enter(profile.Id, place, _tick, profile.ShipKind);
        profile.Location = EnvironmentId;
        profile.SpacePlace = place ?? SpacePlace.Docked;
    }

    /// <summary>A player logging in here finds their ship where it was left.</summary>
    protected override void Admitted(int playerId)
    {
        if (!_traffic.Contains(playerId)) Enter(World.Profile(playerId), World.Profile(playerId).SpacePlace);
    }

    protected override void Tick()
    {
        var arrivals = new List<TrafficEvent>();
        _traffic.Advance(_tick, e => { if (e.Kind is TrafficEventKind.ReachedPlanet or TrafficEventKind.ReachedGate) arrivals.Add(e); });
        // The introduction ends once the ship that collected the builder has undocked and cleared the station.
        foreach (int id in _traffic.Players)
            if (World.Profile(id) is { Introduction: StarterIntroduction.Undock } profile
                && !_traffic.IsDocked(id, _tick) && _traffic.StateOf(id, _tick) != ShipState.Undocking)
            {
                profile.Introduction = StarterIntroduction.Complete;
                Changed(id);
            }
        foreach (var e in arrivals) Reached(e);
        if (_traffic.Changed.Count > 0 || _traffic.Removed.Count > 0)
        {
            var records = _traffic.Changed.Select(Record)
                .Concat(_traffic.Removed.Select(r => TrafficRecord.Removal(r.PlayerId, r.Reason))).ToList();
            _traffic.ClearChanges();
            SpaceCodec.WriteTraffic(_w, new TrafficHeader(_tick, ++_seq, Digest, false), records);
            foreach (var s in Players) Send(s);
        }
        if (_tick % SpaceCodec.ClockEveryTicks == 0)
            foreach (var s in Players) SendClock(s);
    }

    uint Digest => SpaceCodec.Digest(_traffic.Players.Select(id => (id, _traffic.VersionOf(id))));

    TrafficRecord Record(int id) => TrafficRecord.Upsert(_traffic.PlanOf(id), _traffic.VersionOf(id), World.Profile(id).Name);

    void SendClock(Session s)
    {
        SpaceCodec.WriteClock(_w, _tick, _traffic.Counts(_tick), _seq, Digest);
        Send(s);
    }

    void SendFullSet(Session s)
    {
        SpaceCodec.WriteTraffic(_w, new TrafficHeader(_tick, _seq, Digest, true), _traffic.Players.Select(Record).ToList());
        Send(s);
    }

    /// <summary>A ship at the end of its landing goes down to the planet; one through a gate pays the
    /// gate's fuel and comes out in the next system, or back out of this gate when refused.</summary>
    void Reached(TrafficEvent e)
    {
        var body = _system.Bodies[e.Body];
        var profile = World.Profile(e.PlayerId);
        if (e.Kind == TrafficEventKind.ReachedPlanet)
        {
            if (body.PlanetId is null || World.HostFor(body.PlanetId) is not PlanetHost planet) return;
            _traffic.Remove(e.PlayerId, _tick, RemovalReason.Landed);
            planet.Land(profile);
            Redirect(e.PlayerId, planet);
            return;
        }
        var to = StarSystems.ById(body.GateTo);
        _traffic.Remove(e.PlayerId, _tick, RemovalReason.Gated);
        if (to is null || GateRules.Transit(profile, _system, to, false, _acceptsEarly.GetValueOrDefault(e.PlayerId)) != CommandResult.Ok
            || World.HostFor(to.SpaceEnvironmentId) is not SpaceHost next)
        {
            Enter(profile, SpacePlace.AtGate(body.Id));
            return;
        }
        next.Enter(profile, GateRules.GateBetween(to, _system) is { } back ? SpacePlace.AtGate(back.Id) : null);
        Redirect(e.PlayerId, next);
    }

    protected override void Welcome(Session session)
    {
        int id = session.PlayerId;
        var welcome = new WelcomeInfo(EnvironmentId, id, _tick, TickSeconds, default);
        PlanetCodec.WriteWelcome(_w, welcome, 0, false, (byte)_entered.GetValueOrDefault(id));
        Send(session);
        SendFullSet(session);
        SendClock(session);
        _sent.Remove(id);
        Changed(id);
    }

    protected override void Left(int playerId) => _sent.Remove(playerId);

    protected override (CommandResult, int) Command(Session session, MsgType type, byte[] bytes, NetDataReader r, out int request)
    {
        request = 0;
        int id = session.PlayerId;
        switch (type)
        {
            case MsgType.Travel:
            {
                if (!TravelCodec.TryRead(bytes, out request, out var destination, out bool early, out int hull)) return (CommandResult.InvalidArgument, 0);
                if (hull != 1 || !_traffic.Contains(id)) return (CommandResult.NotHere, 0);
                if (destination == EnvironmentId) return (CommandResult.Ok, 0);
                if (ShipOrder.Travel(_traffic.Layout, destination) is not { } order) return (CommandResult.NotHere, 0);
                if (order.Kind == OrderKind.Jump)
                {
                    var through = GateRules.CanTransit(World.Profile(id), _system, StarSystems.BySpaceEnvironment(destination), false, early);
                    if (through != CommandResult.Ok) return (through, 0);
                    _acceptsEarly[id] = early;
                }
                return (_traffic.Order(id, order, _tick + 1), 0);
            }
            case MsgType.SpaceOrder:
            {
                request = r.GetInt();
                var op = (SpaceOp)r.GetByte();
                float x = r.GetFloat(), z = r.GetFloat();
                int hull = r.GetInt();
                var check = SpaceCodec.CheckOrder(op, x, z);
                if (check != CommandResult.Ok) return (check, 0);
                if (hull != 1 || !_traffic.Contains(id)) return (CommandResult.NotHere, 0);
                if (op == SpaceOp.Resync)
                {
                    SendFullSet(session);
                    return (CommandResult.Ok, 0);
                }
                var order = op switch
                {
                    SpaceOp.Undock => ShipOrder.Undock,
                    SpaceOp.Hold => ShipOrder.Hold,
                    SpaceOp.MoveTo => ShipOrder.MoveTo(x, z),
                    SpaceOp.Park => ShipOrder.Park,
                    _ => ShipOrder.DockAt(SpaceCodec.CollarOf(x, z)),
                };
                return (_traffic.Order(id, order, _tick + 1), 0);
            }
            case MsgType.StationTrade:
            {
                request = r.GetInt();
                var op = (StationOp)r.GetByte();
                byte arg = r.GetByte();
                long amount = r.GetLong();
                int hull = r.GetInt();
                if (hull != 1) return (CommandResult.NotHere, 0);
                if (!_traffic.IsDocked(id, _tick)) return (CommandResult.NotDocked, 0);
                return (Trade(World.Profile(id), op, arg, amount), 0);
            }
            case MsgType.CameraTo:
                if (!CameraCodec.TryReadTo(bytes, out var move)) return (CommandResult.InvalidArgument, 0);
                request = move.Request;
                return (move.Environment == EnvironmentId ? CommandResult.Ok : CommandResult.NotHere, 0);
        }
        return (CommandResult.NotHere, 0);
    }

    /// <summary>One station service on the profile. The goods, colonists and vehicles move through the
    /// station account (<see cref="StationInventory"/>), which the station panel shows; permits take the
    /// Haven record and gate, and contracts and skimmers are the station's own.</summary>
    CommandResult Trade(PlayerProfile p, StationOp op, byte arg, long amount)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var resource = (ResourceType)arg;
        var kind = (UnitKind)arg;
        int count = (int)Math.Clamp(amount, int.MinValue, int.MaxValue);
        switch (op)
        {
            case StationOp.Sell: return StationInventory.Sell(p, resource, amount, _system);
            case StationOp.Buy: return StationInventory.Buy(p, resource, amount, _system);
            case StationOp.BuySettlers: return StationInventory.BuyColonists(p, count, _system);
            case StationOp.BuyVehicle: return StationInventory.BuyVehicle(p, kind, _system);
            case StationOp.Fulfill: return HavenStation.Fulfill(p, count, now, _system);
            case StationOp.BuySkimmer: return HavenStation.BuySkimmer(p, now, _system);
            case StationOp.CollectHydrogen: return HavenStation.CollectHydrogen(p, now, _system);
            case StationOp.LoadStarterBuilder: return StationInventory.LoadStarterBuilder(p, _system);
            case StationOp.BuyPermit:
                var buildings = HavenStation.PermitStructureCount(p.Haven, p.HavenGate, p.HavenStructureCounts, now);
                var permit = HavenStation.BuyPermit(p.Haven, p.HavenGate, now, arg, buildings, p.Credits, _system);
                if (permit.Result != CommandResult.Ok) return permit.Result;
                p.Haven = permit.Record;
                p.Credits -= permit.Cost;
                return CommandResult.Ok;
            case StationOp.StoreGoods: return StationInventory.UnloadGoods(p, resource, amount, _system);
            case StationOp.TakeGoods: return StationInventory.LoadGoods(p, resource, amount, _system);
            case StationOp.LoadColonists: return StationInventory.LoadColonists(p, count, _system);
            case StationOp.UnloadColonists: return StationInventory.UnloadColonists(p, count, _system);
            case StationOp.LoadVehicle: return StationInventory.LoadVehicle(p, kind, _system);
            case StationOp.UnloadVehicle: return StationInventory.UnloadVehicle(p, kind, _system);
            default: return CommandResult.InvalidArgument;
        }
    }

    /// <summary>The player's state from their profile, with the Haven record and this station's
    /// account, and the station's contract board; each sent when it changed.</summary>
    public override void Changed(int playerId)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var s in Players.Where(s => s.PlayerId == playerId))
        {
            var p = World.Profile(playerId);
            var view = PlayerView.FromProfile(p, now).ApplyHaven(p, p.Haven, p.HavenGate, now, World.Graduated)
                .ApplyStation(p, _system);
            _w.Reset();
            _w.Put((byte)MsgType.PlayerState);
            view.Write(_w);
            var state = _w.CopyData();
            if (_sent.TryGetValue(playerId, out var old) && state.AsSpan().SequenceEqual(old)) continue;
            _sent[playerId] = state;
            Send(s);
            if (!NpcStationServices.HasContracts(_system)) continue;
            long day = HavenStation.ContractDay(now);
            _w.Reset();
            _w.Put((byte)MsgType.Contracts);
            new ContractBoard(day, HavenStation.Contracts(day, _system), p.ContractDay == day ? p.ContractsDone : []).Write(_w);
            Send(s);
        }
    }
}
