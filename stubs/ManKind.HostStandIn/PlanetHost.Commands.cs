// A stand-in for the game's planet host: each planet command, read as PlanetClient writes it, applied through PlanetSimulation.
using LiteNetLib.Utils;
using ManKind.Net;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.HostStandIn;

sealed partial class PlanetHost
{
    protected override (CommandResult, int) Command(Session session, MsgType type, byte[] bytes, NetDataReader r, out int request)
    {
        request = 0;
        int owner = session.PlayerId;
        switch (type)
        {
            case MsgType.UnitOrder:
                bool read = UnitPlanCodec.TryReadOrder(bytes, out request, out var order);
                if (!read) return (CommandResult.InvalidArgument, 0);
                return _sim.UnitOrder(owner, order.Op, order.Plan, order.Units, order.Points, order.Target,
                    order.TargetKind, order.Confirmed);
            case MsgType.Travel:
            {
                // From the ground a ship goes to its system's space; the rest of a journey starts there.
                if (!TravelCodec.TryRead(bytes, out request, out var destination, out _, out int hull)) return (CommandResult.InvalidArgument, 0);
                if (destination != StarSystems.ByPlanet(EnvironmentId)?.SpaceEnvironmentId) return (CommandResult.NotHere, 0);
                if (!_sim.HasShipHere(owner, hull)) return (CommandResult.NotHere, 0);
                var result = LiftOff(owner, hull);
                if (result != CommandResult.Ok) return (result, 0);
                Answer(session, request, result, 0);
                Redirect(owner, World.HostFor(destination));
                request = 0;
                return (result, 0);
            }
            case MsgType.CameraTo:
                if (!CameraCodec.TryReadTo(bytes, out var move)) return (CommandResult.InvalidArgument, 0);
                request = move.Request;
                return (move.Environment == EnvironmentId ? CommandResult.Ok : CommandResult.NotHere, 0);
        }
        request = r.GetInt();
        switch (type)
        {
            case MsgType.PlaceStructure:
            {
                var kind = (StructureKind)r.GetByte();
                var anchor = Codec.GetCell(r);
                int rotation = r.GetByte();
                return ValidCell(anchor) ? _sim.PlaceStructure(owner, kind, anchor, rotation) : (CommandResult.InvalidArgument, 0);
            }
            case MsgType.MoveUnits:
            {
                var ids = Ids(r, r.GetUShort());
                var goal = Codec.GetCell(r);
                return (ValidCell(goal) ? _sim.MoveUnits(owner, ids, goal) : CommandResult.InvalidArgument, 0);
            }
            case MsgType.SpawnUnits:
            {
                int count = Math.Min((int)r.GetUShort(), 200);
                var near = Codec.GetCell(r);
                float speed = r.GetFloat();
                if (!ValidCell(near) || !(speed > 0)) return (CommandResult.InvalidArgument, 0);
                var cells = _sim.FreeCellsNear(near, count);
                foreach (var cell in cells) _sim.SpawnUnit(owner, _sim.Grid.CellCenter(cell), speed);
                return (CommandResult.Ok, cells.Count);
            }
            case MsgType.SetExtraction:
                return (_sim.SetExtraction(owner, r.GetInt(), (ResourceType)r.GetByte()), 0);
            case MsgType.StartResearch:
                return (_sim.StartResearch(owner, (TechId)r.GetByte()), 0);
            case MsgType.QueueVehicle:
                return (_sim.QueueVehicle(owner, r.GetInt(), (UnitKind)r.GetByte()), 0);
            case MsgType.LandShip:
            {
                var cell = Codec.GetCell(r);
                return (Hull(owner, r) ?? _sim.LandShip(owner, cell), 0);
            }
            case MsgType.MoveShip:
            {
                var cell = Codec.GetCell(r);
                return (Hull(owner, r) ?? _sim.MoveShip(owner, cell), 0);
            }
            case MsgType.LoadShip:
            {
                int settlers = r.GetInt();
                var resource = (ResourceType)r.GetByte();
                long grams = r.GetLong();
                var ids = Ids(r, r.GetUShort());
                return (Hull(owner, r) ?? _sim.LoadShip(owner, settlers, resource, grams, ids), 0);
            }
            case MsgType.UnloadShip:
            {
                int settlers = r.GetInt();
                var resource = (ResourceType)r.GetByte();
                long grams = r.GetLong();
                return (Hull(owner, r) ?? _sim.UnloadShip(owner, settlers, resource, grams), 0);
            }
            case MsgType.TransferShipVehicles:
            {
                int structure = r.GetInt();
                byte kind = r.GetByte();
                if (Hull(owner, r) is { } refused) return (refused, 0);
                var (result, count) = _sim.TransferShipVehicles(owner, structure, kind == 255 ? null : (UnitKind)kind);
                return (result, count);
            }
            case MsgType.Dismantle:
                return (_sim.Dismantle(owner, r.GetInt()), 0);
            case MsgType.Relink:
                return (_sim.Relink(owner, r.GetInt(), (LinkKind)r.GetByte(), r.GetInt()), 0);
            case MsgType.SetStandby:
                return (_sim.SetStandby(owner, r.GetInt(), r.GetBool()), 0);
            case MsgType.SetRecipe:
                return (_sim.SetRecipe(owner, r.GetInt(), (Recipe)r.GetByte()), 0);
            case MsgType.HaulRoute:
            {
                int id = r.GetInt(), from = r.GetInt(), to = r.GetInt();
                var resource = (ResourceType)r.GetByte();
                // No cores named: the id is a route, recalled.
                if (from == 0 && to == 0) return (_sim.RecallHauler(owner, id), 0);
                var (result, route) = _sim.StartRoute(owner, id, from, to, resource);
                return (result, route);
            }
            case MsgType.LanderRoute:
            {
                int id = r.GetInt(), core = r.GetInt();
                var mode = (LanderMode)r.GetByte();
                var resource = (ResourceType)r.GetByte();
                string destination = r.GetString();
                int destinationCore = r.GetInt();
                if (core == 0) return (_sim.RecallLander(owner, id), 0);
                var (result, route) = _sim.StartLanderRoute(owner, id, core, mode, resource, destination, destinationCore);
                return (result, route);
            }
            case MsgType.ResetExportRoute:
                return _sim.ResetExportRoute(owner, r.GetInt());
            case MsgType.DockUnit:
                return (_sim.DockUnit(owner, r.GetInt(), r.GetInt()), 0);
            case MsgType.UndockUnit:
                return _sim.UndockUnit(owner, r.GetInt(), r.GetByte());
            case MsgType.LoadDocked:
                return (_sim.LoadDocked(owner, r.GetInt(), r.GetByte(), (ResourceType)r.GetByte(), r.GetLong()), 0);
            case MsgType.UnloadDocked:
                return (_sim.UnloadDocked(owner, r.GetInt(), r.GetByte()), 0);
            case MsgType.SetReceivingCore:
                return (_sim.SetReceivingCore(owner, r.GetInt()), 0);
            case MsgType.RepairStructure:
                return (_sim.RepairStructure(owner, r.GetInt()), 0);
            case MsgType.RepairDocked:
                return (_sim.RepairDocked(owner, r.GetInt()), 0);
            case MsgType.CitySettlers:
                return (_sim.MoveSettlers(owner, r.GetInt(), r.GetInt()), 0);
            case MsgType.SetFoodReserve:
                return (_sim.SetFoodReserve(owner, r.GetInt(), r.GetByte()), 0);
            default:
                // Station trade and space orders are served in space.
                return (CommandResult.NotHere, 0);
        }
    }

    static int[] Ids(NetDataReader r, int count)
    {
        var ids = new int[count];
        for (int i = 0; i < count; i++) ids[i] = r.GetInt();
        return ids;
    }

    /// <summary>Ship commands name a hull: only the hull the player has on this planet answers.</summary>
    CommandResult? Hull(int owner, NetDataReader r) =>
        _sim.HasShipHere(owner, r.GetInt()) ? null : CommandResult.NotHere;

    bool ValidCell(CellId cell) =>
        (uint)cell.Face < 6 && cell.I >= 0 && cell.J >= 0 && cell.I < _sim.Grid.N && cell.J < _sim.Grid.N;
}
