// A stand-in for the game's planet host: what each connected player sees, sent when it changes.
using ManKind.Net;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;

namespace ManKind.HostStandIn;

sealed partial class PlanetHost
{
    void SyncAll()
    {
        var overview = _sim.ReadOverview();
        foreach (var session in _sessions.Values.Where(s => s.PlayerId != 0).ToList()) Sync(session, overview);
        // Every session has now been told which strays and wrecks are gone.
        _sim.Combat.Gone.Clear();
        _sim.Combat.WrecksGone.Clear();
    }

    bool Sees(Session s, int owner, Vec3d at) =>
        owner == s.PlayerId || s.View is { } v && (_sim.Grid.CellCenter(v.Focus) - at).Length * _sim.Grid.Radius <= v.Radius;

    void Sync(Session s, PlanetSimulation.Overview overview)
    {
        var view = PlayerView.FromPlanet(_sim, s.PlayerId, World.Profile(s.PlayerId), overview);
        _w.Reset();
        _w.Put((byte)MsgType.PlayerState);
        view.Write(_w);
        var state = _w.CopyData();
        if (s.PlayerState is null || !state.AsSpan().SequenceEqual(s.PlayerState))
        {
            s.PlayerState = state;
            Send(s);
        }
        SyncStructures(s);
        SyncUnits(s);
        SyncSurvey(s);
        SyncHostiles(s);

        // The player's standing plans, ended ones included until they have gone out once.
        UnitPlanCodec.WritePlans(_w, _sim.PlanTable(s.PlayerId).Select(UnitPlanCodec.Record).ToList());
        var plans = _w.CopyData();
        if (s.Plans is null || !plans.AsSpan().SequenceEqual(s.Plans))
        {
            s.Plans = plans;
            Send(s);
        }
        _sim.PlanTableRead(s.PlayerId);

        var landed = _sim.Players.Where(p => p.ShipLanded is not null).ToDictionary(p => p.Id, p => p.ShipLanded!.Value);
        if (s.Landed is null || s.Landed.Count != landed.Count || landed.Any(l => !s.Landed.TryGetValue(l.Key, out var c) || c != l.Value))
        {
            s.Landed = landed;
            PlanetCodec.WriteLandedShips(_w, landed);
            Send(s);
        }

        var ships = _sim.Players.Where(p => p.ShipFlight is not null)
            .Select(p => new SurfaceShipRecord(p.Id, p.ShipFlight.Direction, p.ShipFlight.Goal, p.ShipHull == 0 && p.Away)).ToList();
        // Flying ships are re-sent every sync, and once more when the last one has landed.
        if (ships.Count > 0 || s.Ships is not { Count: 0 })
        {
            s.Ships = ships;
            SurfaceShipCodec.Write(_w, _tick, ships);
            Send(s);
        }
    }

    void SyncStructures(Session s)
    {
        var states = _sim.PublicStates(_sim.Structures);
        var crews = _sim.ConstructionCrews();
        var seen = new HashSet<int>();
        var changed = new List<RemoteStructure>();
        var sites = new List<(int, int, int)>();
        foreach (var st in _sim.Structures)
        {
            if (!Sees(s, st.Owner, _sim.Grid.CellCenter(st.Anchor))) continue;
            seen.Add(st.Id);
            var remote = new RemoteStructure(st.Id, st.Owner, st.Kind, st.Anchor, st.Rotation, st.BuildRemaining == 0,
                st.CoreId == st.Id ? 0 : st.CoreId, st.PowerLink, states.TryGetValue(st.Id, out var p) ? p.Pack() : (byte)0,
                st.Docked is { Count: > 0 } docked ? docked.Select(d => d.Kind).ToArray() : null,
                PlanetSimulation.IsHusk(st) ? RemoteStructure.HuskFlag : (byte)0);
            if (!s.Structures.TryGetValue(st.Id, out var old) || !Same(old, remote)) changed.Add(remote);
            s.Structures[st.Id] = remote;
            if (st.BuildRemaining > 0)
            {
                int total = Math.Max(1, StructureCatalog.Get(st.Kind).BuildSeconds);
                sites.Add((st.Id, (total - Math.Min(total, st.BuildRemaining)) * 1000 / total, crews.GetValueOrDefault(st.Id)));
            }
        }
        var removed = s.Structures.Keys.Where(id => !seen.Contains(id)).ToList();
        foreach (var id in removed) s.Structures.Remove(id);
        for (int i = 0; i < changed.Count; i += 256)
        {
            PlanetCodec.WriteStructures(_w, changed.GetRange(i, Math.Min(256, changed.Count - i)));
            Send(s);
        }
        if (removed.Count > 0)
        {
            PlanetCodec.WriteStructuresRemoved(_w, removed);
            Send(s);
        }
        if (s.Construction is null || !s.Construction.SequenceEqual(sites))
        {
            s.Construction = sites;
            PlanetCodec.WriteConstruction(_w, sites);
            Send(s);
        }
    }

    static bool Same(RemoteStructure a, RemoteStructure b) =>
        a with { Docked = null } == b with { Docked = null }
        && (a.Docked ?? []).AsSpan().SequenceEqual(b.Docked ?? []);

    void SyncUnits(Session s)
    {
        var units = _sim.Units;
        double radius = _sim.Grid.Radius;
        var seen = new HashSet<int>();
        var frames = new List<RemoteUnit>();
        for (int i = 0; i < units.Count; i++)
        {
            if (!Sees(s, units.Owner[i], units.Position[i])) continue;
            int id = units.Id[i];
            seen.Add(id);
            uint? yields = _sim.YieldsInSeconds(i) is long y ? (uint)Math.Min(y, uint.MaxValue) : null;
            // A unit whose last key still predicts where it is gets no new one.
            if (s.Units.TryGetValue(id, out var old) && old.Owner == units.Owner[i] && old.Kind == (UnitKind)units.Kind[i]
                && old.YieldsIn == yields && (old.KeyVelocity - units.Velocity[i]).Length < Protocol.StoppedSpeed
                && (Codec.Extrapolate(old.KeyPosition, old.KeyVelocity, (_tick - old.KeyTick) * TickSeconds, radius)
                    - units.Position[i]).Length * radius < Protocol.KeyframeErrorMeters)
                continue;
            var frame = new RemoteUnit
            {
                Id = id, Owner = units.Owner[i], Kind = (UnitKind)units.Kind[i], KeyTick = _tick,
                KeyPosition = units.Position[i], KeyVelocity = units.Velocity[i], YieldsIn = yields,
            };
            s.Units[id] = frame;
            frames.Add(frame);
        }
        var removed = s.Units.Keys.Where(id => !seen.Contains(id)).ToList();
        foreach (var id in removed) s.Units.Remove(id);
        for (int i = 0; i < frames.Count; i += 256)
        {
            PlanetCodec.WriteUnitKeyframes(_w, _tick, frames.GetRange(i, Math.Min(256, frames.Count - i)));
            Send(s);
        }
        if (removed.Count > 0)
        {
            PlanetCodec.WriteUnitsRemoved(_w, removed);
            Send(s);
        }
    }

    /// <summary>The player's surveyed cells not sent yet, after a first batch that sets the client's
    /// map to this planet's layout.</summary>
    void SyncSurvey(Session s)
    {
        var survey = _sim.Survey(s.PlayerId);
        int known = survey.Count;
        if (s.SurveySent == known) return;
        bool reset = s.SurveySent < 0;
        int sent = Math.Max(0, s.SurveySent);
        do
        {
            var cells = survey.KnownCellsFrom(sent, SurveyCodec.MaxCells)
                .Select(cell => new SurveyCellRecord(cell, _sim.SurveyIncidences(s.PlayerId, cell).ToArray())).ToList();
            sent += cells.Count;
            SurveyCodec.Write(_w, EnvironmentId, survey.LayoutId, sent, reset, cells);
            Send(s);
            reset = false;
        } while (sent < known);
        s.SurveySent = known;
    }

    /// <summary>The strays and wrecks the player sees (a first sighting carries kind and raid owner),
    /// and the ones that left since the last snapshot, with why.</summary>
    void SyncHostiles(Session s)
    {
        var c = _sim.Combat;
        var strays = new List<HostileRecord>();
        foreach (var h in c.Strays)
        {
            int raider = c.Raids.Find(r => r.Id == h.Raid)?.Owner ?? 0;
            if (!Sees(s, raider, h.Position)) continue;
            strays.Add(new HostileRecord(h.Id, s.Hostiles.Add(h.Id), h.Kind, raider, h.Position, h.Velocity,
                CombatCodec.HpByte(h.Hp, c.Spec(h.Kind).Hp)));
        }
        var removed = new List<RemovalRecord>();
        foreach (int id in s.Hostiles.Where(id => strays.All(h => h.Id != id)).ToList())
        {
            s.Hostiles.Remove(id);
            var gone = c.Gone.FindLast(g => g.Mount == id);
            removed.Add(new RemovalRecord(id, c.StrayById.ContainsKey(id) ? HostileRemoval.OutOfView
                : gone.Mount == id ? (HostileRemoval)gone.Why : HostileRemoval.Killed));
        }
        var wrecks = new List<WreckRecord>();
        var inView = c.Wrecks.Where(w => Sees(s, w.Owner, w.Position)).ToList();
        foreach (var w in inView.Where(w => s.Wrecks.Add(w.Id)))
            wrecks.Add(new WreckRecord(w.Id, w.Kind, w.Position, CombatCodec.HeadingByte(w.Facing, w.Position),
                w.Second >= _sim.SimSeconds - 1));
        foreach (int id in s.Wrecks.Where(id => inView.All(w => w.Id != id)).ToList())
        {
            s.Wrecks.Remove(id);
            removed.Add(new RemovalRecord(id, c.Wrecks.Any(w => w.Id == id) ? HostileRemoval.WreckOutOfView : HostileRemoval.WreckDespawned));
        }
        if (strays.Count == 0 && wrecks.Count == 0 && removed.Count == 0) return;
        CombatCodec.WriteHostiles(_w, _tick, strays, wrecks, removed);
        Send(s);
    }

    /// <summary>This tick's war log to each player it concerns, and each notice to its owner; both are
    /// drained once sent.</summary>
    void SendCombatReports()
    {
        var c = _sim.Combat;
        foreach (var s in _sessions.Values.Where(s => s.PlayerId != 0))
        {
            var events = c.Events.Where(e => Sees(s, OwnerOf(e.Shooter), e.Point) || OwnerOf(e.Target) == s.PlayerId)
                .Select(e => new CombatEventRecord(e.Op, e.Shooter, e.Target, e.Point, e.Extra)).ToList();
            if (events.Count > 0)
            {
                CombatCodec.WriteEvents(_w, _tick, events);
                Send(s);
            }
            foreach (var (_, notice) in c.Outbox.Where(n => n.Owner == s.PlayerId))
            {
                CombatCodec.WriteNotice(_w, notice);
                Send(s);
            }
        }
        c.Events.Clear();
        c.Outbox.Clear();
    }

    int OwnerOf(CombatRef r) => r.Kind switch
    {
        CombatRefKind.Structure => _sim.GetStructure(r.Id)?.Owner ?? 0,
        CombatRefKind.Unit when _sim.Units.IndexOf(r.Id) is >= 0 and var i => _sim.Units.Owner[i],
        _ => 0,
    };
}
