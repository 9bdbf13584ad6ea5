/*
 * Dispatches each datagram from the host on its leading type byte and applies it to the client's
 * mirrored state. Camera, roster, combat and plan messages go first to their own handlers, each of
 * which claims a message by returning true. Camera and roster handlers get the raw span including
 * the type byte; combat and plan handlers get the reader already past it. The other types update
 * collections in place or replace them whole, and any event is raised after the matching state is
 * stored. Welcome resets the per-planet state and enters space before Welcomed fires.
 */
using System.IO;
using LiteNetLib.Utils;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

namespace ManKind.Net;

// The receiving half: every datagram from the host, read by its type byte.
public sealed partial class PlanetClient
{
    void Handle(NetDataReader reader)
    {
        // The whole message, type byte included, for the readers that check it themselves.
        var bytes = new ReadOnlySpan<byte>(reader.RawData, reader.Position, reader.AvailableBytes);
        // Reading the type byte advances the reader, so every PlanetCodec reader below starts just
        // after it.
        var type = (MsgType)reader.GetByte();
        // The handlers short-circuit in this order, so a type claimed by an earlier one never
        // reaches the switch.
        if (OnCamera(type, bytes) || OnRoster(type, bytes) || OnCombat(type, reader) || OnPlans(type, reader))
            return;
        switch (type)
        {
            case MsgType.Welcome:
                OnWelcome(reader);
                break;
            case MsgType.CommandResult:
                var (request, result, value) = PlanetCodec.ReadCommandResult(reader);
                // An accepted camera move names the environment the coming redirect joins.
                if (_cameraRequests.Remove(request, out var environment) && result == CommandResult.Ok)
                    _cameraDestination = environment;
                // A rejected request reaches FailColonyLandmarks before CommandCompleted is
                // raised.
                if (result != CommandResult.Ok) FailColonyLandmarks(request, result);
                Raise(CommandCompleted, request, result, value);
                break;
            case MsgType.UnitKeyframes:
                foreach (var frame in PlanetCodec.ReadUnitKeyframes(reader))
                {
                    // One instance per id is kept and updated in place.
                    if (!Units.TryGetValue(frame.Id, out var unit)) Units[frame.Id] = unit = frame;
                    unit.Owner = frame.Owner; unit.Kind = frame.Kind; unit.KeyTick = frame.KeyTick;
                    unit.KeyPosition = frame.KeyPosition; unit.KeyVelocity = frame.KeyVelocity;
                    // Alongside the countdown, the local time it arrived is kept.
                    // KeyframesReceived counts units, not messages.
                    unit.YieldsIn = frame.YieldsIn; unit.YieldsToldAt = LocalSeconds;
                    KeyframesReceived++;
                }
                break;
            case MsgType.UnitsRemoved:
                foreach (var id in PlanetCodec.ReadUnitsRemoved(reader)) Units.Remove(id);
                break;
            case MsgType.Structures:
                foreach (var s in PlanetCodec.ReadStructures(reader)) Structures[s.Id] = s;
                break;
            case MsgType.StructuresRemoved:
                // Dropping a structure also drops any construction progress held for it.
                foreach (var id in PlanetCodec.ReadStructuresRemoved(reader)) { Structures.Remove(id); Construction.Remove(id); }
                break;
            case MsgType.PlayerState:
                // HasView stays true once any PlayerState has arrived.
                View = PlayerView.Read(reader);
                HasView = true;
                break;
            case MsgType.Contracts:
                Contracts = ContractBoard.Read(reader);
                break;
            case MsgType.Redirect:
                var (host, port, token, key) = PlanetCodec.ReadRedirect(reader);
                Raise(Redirected, host, port, token, key);
                break;
            case MsgType.LandedShips:
                // Each message is the full set, so clearing first removes ships it no longer
                // lists.
                LandedShips.Clear();
                foreach (var (owner, cell) in PlanetCodec.ReadLandedShips(reader)) LandedShips[owner] = cell;
                break;
            case MsgType.Chat:
                // The arrival time is stamped here in Unix milliseconds, since the message itself
                // carries none.
                var line = PlanetCodec.ReadChat(reader, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                ChatLines.Add(line);
                Raise(ChatReceived, line);
                break;
            case MsgType.Construction:
                // Progress is replaced wholesale, and each site stores the client clock at arrival
                // with its permille and builders.
                Construction.Clear();
                foreach (var (id, permille, builders) in PlanetCodec.ReadConstruction(reader))
                    Construction[id] = new SiteProgress(permille, builders, _clock.ElapsedMilliseconds);
                break;
            case MsgType.SurfaceShips:
                if (!SurfaceShipCodec.TryRead(bytes, out var shipTick, out var ships)) throw new InvalidDataException("Malformed surface ships.");
                // A set older than the one held is stale.
                if (_surfaceShipsTick is uint shipsHeld && shipTick < shipsHeld) break;
                // Only older ticks are dropped. With 100 held, 99 is ignored while 100 or 101
                // replaces the whole set.
                _surfaceShipsTick = shipTick;
                SurfaceShips.Clear();
                foreach (var ship in ships) SurfaceShips[ship.Owner] = new RemoteSurfaceShip(ship, LocalSeconds);
                break;
            case MsgType.SurfaceTransitions:
                if (!SurfaceTransitionCodec.TryRead(bytes, out var moveTick, out var moves)) throw new InvalidDataException("Malformed surface transitions.");
                if (_surfaceTransitionsTick is uint movesHeld && moveTick < movesHeld) break;
                _surfaceTransitionsTick = moveTick;
                SurfaceTransitions.Clear();
                foreach (var move in moves) SurfaceTransitions[move.Owner] = new RemoteSurfaceTransition(move, LocalSeconds);
                break;
            case MsgType.SurveyCells:
                // The survey is decoded against the grid size from Welcome. A survey that does not
                // decode is skipped, not thrown.
                if (SurveyCodec.TryRead(bytes, PlanetGridN, out var survey)) ResourceKnowledge.Apply(survey);
                break;
            case MsgType.ColonyLandmarks:
                OnColonyLandmarks(bytes);
                break;
            case MsgType.SpaceTraffic:
                OnTraffic(bytes);
                break;
            case MsgType.SpaceClock:
                OnClock(bytes);
                break;
            // Types this client does not know are left unread.
        }
    }

    void OnWelcome(NetDataReader reader)
    {
        var welcome = PlanetCodec.ReadWelcome(reader, out int gridN, out bool surveyRequired, out byte entered);
        Welcome = welcome;
        // The server's player id is authoritative.
        _playerId = welcome.PlayerId;
        // PlanetGridN is set before ResourceKnowledge.Reset and before any later SurveyCells
        // decoding relies on it.
        PlanetGridN = gridN;
        // Positions are extrapolated on the named planet's sphere.
        if (Worlds.ById(welcome.PlanetId) is { } world) PlanetRadius = world.Radius;
        ResourceSurveyRequired = surveyRequired;
        ResourceKnowledge.Reset(welcome.PlanetId, gridN);
        _sinceWelcome.Restart();
        // EnterSpace gets the entered byte before Welcomed handlers run.
        EnterSpace(welcome, entered);
        Raise(Welcomed, welcome);
    }
}
