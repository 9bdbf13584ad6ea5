using System.IO;
using LiteNetLib.Utils;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;

namespace ManKind.Net;

/// <summary>
/// Planet host messages that have no codec of their own, one writer and one reader each. Writers
/// reset the writer and put the type byte; readers start after it and throw on malformed data.
/// </summary>
public static class PlanetCodec
{
    public const byte SpaceRoster = (byte)MsgType.SpaceRoster;

    static void Begin(NetDataWriter w, MsgType type, int count = 0)
    {
        if (count > ushort.MaxValue) throw new ArgumentException($"{count} entries in one {type} message.");
        w.Reset();
        w.Put((byte)type);
    }

    /// <summary>Welcome: the place joined, its grid size, whether mining needs a survey, and how a
    /// space place was entered; gate policy and camera place follow only when set.</summary>
    public static void WriteWelcome(NetDataWriter w, WelcomeInfo welcome, int gridN, bool surveyRequired, byte entered = 0)
    {
        Begin(w, MsgType.Welcome);
        w.Put(welcome.PlanetId); w.Put(welcome.PlayerId); w.Put(welcome.ServerTick); w.Put(welcome.TickSeconds);
        Codec.PutCell(w, welcome.SpawnHint);
        w.Put(gridN); w.Put(surveyRequired); w.Put(entered);
        w.Put(welcome.RosterEpoch ?? ""); w.Put(welcome.RosterVersion);
        welcome.GatePolicy?.Write(w);
        if (welcome.CameraPlace is { } place) CameraCodec.WritePlace(w, place);
    }

    public static WelcomeInfo ReadWelcome(NetDataReader r, out int gridN, out bool surveyRequired, out byte entered)
    {
        string planet = r.GetString(128); int player = r.GetInt(); uint tick = r.GetUInt(); float tickSeconds = r.GetFloat();
        CellId spawn = Codec.GetCell(r);
        gridN = r.GetInt(); surveyRequired = r.GetBool(); entered = r.GetByte();
        string epoch = r.GetString(128); uint version = r.GetUInt();
        // Server time is counted in ticks of this length, so it must be positive.
        if (string.IsNullOrEmpty(planet) || !(tickSeconds > 0) || gridN < 0) throw new InvalidDataException("Invalid welcome.");
        var gate = GatePolicyView.ReadOptional(r, true);
        CameraPlace place = r.AvailableBytes > 0 ? CameraCodec.ReadPlace(r) : null;
        return new WelcomeInfo(planet, player, tick, tickSeconds, spawn, gate, place, epoch, version);
    }

    /// <summary>The answer to one request; value carries what the command produced (an id, an amount), 0 when nothing.</summary>
    public static void WriteCommandResult(NetDataWriter w, int request, CommandResult result, int value = 0)
    {
        Begin(w, MsgType.CommandResult);
        w.Put(request); w.Put((byte)result); w.Put(value);
    }

    public static (int Request, CommandResult Result, int Value) ReadCommandResult(NetDataReader r)
        => (r.GetInt(), (CommandResult)r.GetByte(), r.GetInt());

    /// <summary>Unit keys as of one tick: position and velocity, plus the seconds until the unit
    /// yields when it is waiting.</summary>
    public static void WriteUnitKeyframes(NetDataWriter w, uint tick, IReadOnlyList<RemoteUnit> units)
    {
        Begin(w, MsgType.UnitKeyframes, units.Count);
        w.Put(tick); w.Put((ushort)units.Count);
        foreach (var u in units)
        {
            w.Put(u.Id); w.Put(u.Owner); w.Put((byte)u.Kind);
            Codec.PutDirection(w, u.KeyPosition);
            Codec.PutVelocity(w, u.KeyVelocity, u.KeyPosition);
            w.Put(u.YieldsIn.HasValue);
            if (u.YieldsIn is uint yields) w.Put(yields);
        }
    }

    public static List<RemoteUnit> ReadUnitKeyframes(NetDataReader r)
    {
        uint tick = r.GetUInt(); int n = r.GetUShort();
        var units = new List<RemoteUnit>(n);
        for (int i = 0; i < n; i++)
        {
            var u = new RemoteUnit { Id = r.GetInt(), Owner = r.GetInt(), Kind = (UnitKind)r.GetByte(), KeyTick = tick };
            u.KeyPosition = Codec.GetDirection(r);
            u.KeyVelocity = Codec.GetVelocity(r, u.KeyPosition);
            if (r.GetBool()) u.YieldsIn = r.GetUInt();
            units.Add(u);
        }
        return units;
    }

    public static void WriteUnitsRemoved(NetDataWriter w, IReadOnlyList<int> ids) => WriteIds(w, MsgType.UnitsRemoved, ids);
    public static int[] ReadUnitsRemoved(NetDataReader r) => ReadIds(r);
    public static void WriteStructuresRemoved(NetDataWriter w, IReadOnlyList<int> ids) => WriteIds(w, MsgType.StructuresRemoved, ids);
    public static int[] ReadStructuresRemoved(NetDataReader r) => ReadIds(r);

    static void WriteIds(NetDataWriter w, MsgType type, IReadOnlyList<int> ids)
    {
        Begin(w, type, ids.Count);
        w.Put((ushort)ids.Count);
        foreach (var id in ids) w.Put(id);
    }

    static int[] ReadIds(NetDataReader r)
    {
        var ids = new int[r.GetUShort()];
        for (int i = 0; i < ids.Length; i++) ids[i] = r.GetInt();
        return ids;
    }

    /// <summary>New or changed structures, each whole; a docked list of length 0 reads back as null.</summary>
    public static void WriteStructures(NetDataWriter w, IReadOnlyList<RemoteStructure> structures)
    {
        Begin(w, MsgType.Structures, structures.Count);
        w.Put((ushort)structures.Count);
        foreach (var s in structures)
        {
            w.Put(s.Id); w.Put(s.Owner); w.Put((byte)s.Kind);
            Codec.PutCell(w, s.Anchor);
            w.Put((byte)s.Rotation); w.Put(s.Finished); w.Put(s.StockLink); w.Put(s.PowerLink); w.Put(s.State);
            var docked = s.Docked ?? Array.Empty<UnitKind>();
            w.Put((byte)Math.Min(docked.Length, byte.MaxValue));
            foreach (var kind in docked.Take(byte.MaxValue)) w.Put((byte)kind);
            w.Put(s.Flags);
        }
    }

    public static List<RemoteStructure> ReadStructures(NetDataReader r)
    {
        int n = r.GetUShort();
        var structures = new List<RemoteStructure>(n);
        for (int i = 0; i < n; i++)
        {
            int id = r.GetInt(), owner = r.GetInt(); var kind = (StructureKind)r.GetByte();
            var anchor = Codec.GetCell(r);
            int rotation = r.GetByte(); bool finished = r.GetBool();
            int stock = r.GetInt(), power = r.GetInt(); byte state = r.GetByte();
            var docked = new UnitKind[r.GetByte()];
            for (int k = 0; k < docked.Length; k++) docked[k] = (UnitKind)r.GetByte();
            structures.Add(new RemoteStructure(id, owner, kind, anchor, rotation, finished, stock, power, state,
                docked.Length == 0 ? null : docked, r.GetByte()));
        }
        return structures;
    }

    /// <summary>Go on at another node: its address and the token and session key to present there.</summary>
    public static void WriteRedirect(NetDataWriter w, string host, int port, string token, string sessionKey)
    {
        Begin(w, MsgType.Redirect);
        w.Put(host); w.Put(port); w.Put(token ?? ""); w.Put(sessionKey ?? "");
    }

    public static (string Host, int Port, string Token, string SessionKey) ReadRedirect(NetDataReader r)
        => (r.GetString(), r.GetInt(), r.GetString(), r.GetString());

    /// <summary>Every ship landed on this planet, by owner, with its cell.</summary>
    public static void WriteLandedShips(NetDataWriter w, IReadOnlyDictionary<int, CellId> ships)
    {
        Begin(w, MsgType.LandedShips, ships.Count);
        w.Put((ushort)ships.Count);
        foreach (var (owner, cell) in ships) { w.Put(owner); Codec.PutCell(w, cell); }
    }

    public static List<(int Owner, CellId Cell)> ReadLandedShips(NetDataReader r)
    {
        int n = r.GetUShort();
        var ships = new List<(int, CellId)>(n);
        for (int i = 0; i < n; i++) ships.Add((r.GetInt(), Codec.GetCell(r)));
        return ships;
    }

    /// <summary>One chat line from a player; the receiver stamps the time it arrived.</summary>
    public static void WriteChat(NetDataWriter w, int playerId, string name, string text)
    {
        Begin(w, MsgType.Chat);
        w.Put(playerId); w.Put(name ?? "");
        w.Put(text.Length > ChatMessage.MaxLength ? text.Substring(0, ChatMessage.MaxLength) : text);
    }

    public static ChatMessage ReadChat(NetDataReader r, long receivedUnixMs)
        => new(receivedUnixMs, r.GetInt(), r.GetString(), r.GetString(ChatMessage.MaxLength));

    /// <summary>Progress of every construction site in view: completed permille and builders at work.</summary>
    public static void WriteConstruction(NetDataWriter w, IReadOnlyList<(int StructureId, int Permille, int Builders)> sites)
    {
        Begin(w, MsgType.Construction, sites.Count);
        w.Put((ushort)sites.Count);
        foreach (var (id, permille, builders) in sites)
        {
            w.Put(id); w.Put((ushort)Math.Clamp(permille, 0, 1000)); w.Put((byte)Math.Clamp(builders, 0, 255));
        }
    }

    public static List<(int StructureId, int Permille, int Builders)> ReadConstruction(NetDataReader r)
    {
        int n = r.GetUShort();
        var sites = new List<(int, int, int)>(n);
        for (int i = 0; i < n; i++) sites.Add((r.GetInt(), r.GetUShort(), r.GetByte()));
        return sites;
    }
}
