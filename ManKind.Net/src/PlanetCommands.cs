/*
 * Encodes and decodes several client network payloads and turns planet snapshots into short-lived
 * presentation events. SpaceRosterCodec and SurfaceShipCodec each pair a writer with a strict
 * reader that returns false on any malformed byte. StationAccountView is built from a player
 * profile, validated, and written as an optional marker-prefixed suffix. ReadOptional reads that
 * suffix back and reports bad data as InvalidDataException. StructureEvents is fed one snapshot
 * per Update call and keeps per-structure rollout and dock counters, which it rebases whenever the
 * grid instance changes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Station;
using ManKind.Sim.Systems;
using LiteNetLib;
using LiteNetLib.Utils;

namespace ManKind.Net;

/// <summary>
/// Both methods share one layout, so a field added to Write must be read in the same position in
/// TryRead, or every later field shifts.
/// </summary>
public static class SpaceRosterCodec
{
    /// <summary>
    /// Resets the writer, so it holds only this piece. The flags byte packs FullSet into bit 0 and
    /// More into bit 1, so FullSet with More gives 3 and FullSet alone gives 1.
    /// </summary>
    public static void Write(NetDataWriter writer, SpaceRosterInfo roster)
    {
        // The count goes out as a ushort and the reader rejects any epoch that is not exactly 32
        // characters, so both are checked before anything is written.
        if (roster.Ships.Count > ushort.MaxValue || roster.Epoch.Length != 32)
            throw new ArgumentException("Invalid roster chunk.");
        writer.Reset(); writer.Put(PlanetCodec.SpaceRoster);
        writer.Put(roster.Epoch, 0); writer.Put(roster.Version);
        writer.Put((byte)((roster.FullSet ? 1 : 0) | (roster.More ? 2 : 0)));
        writer.Put((ushort)roster.Ships.Count);
        foreach (var c in roster.Ships)
        {
            // TryRead rejects zero or negative identities, so they are refused here rather than
            // producing a piece the reader would discard.
            if (c.Owner <= 0 || c.Hull <= 0) throw new ArgumentException("Invalid resting ship identity.");
            Codec.PutVarUInt(writer, (uint)c.Owner); Codec.PutVarUInt(writer, (uint)c.Hull);
            writer.Put(c.Removed);
            // A removed ship carries only its owner, hull and flag. The reader fills the remaining
            // fields with defaults.
            if (c.Removed) continue;
            writer.Put((byte)c.Kind); writer.Put((byte)c.End); writer.Put(c.X); writer.Put(c.Y); writer.Put(c.Z);
            writer.Put(c.PlanVersion); writer.Put(c.Lane); writer.Put(c.Slot); writer.Put(c.Target); writer.Put(c.Yaw);
            writer.Put(SpaceCodec.ClipName(c.Name), 0);
        }
    }

    /// <summary>Reads one roster piece as Write lays it out; false for anything else.</summary>
    public static bool TryRead(ReadOnlySpan<byte> bytes, out SpaceRosterInfo roster)
    {
        // Every false return leaves roster null.
        roster = null;
        try
        {
            var reader = new NetDataReader(bytes.ToArray());
            if (reader.GetByte() != PlanetCodec.SpaceRoster) return false;
            var epoch = reader.GetString(); var version = reader.GetUInt(); var flags = reader.GetByte();
            // Bits above the two flag bits are never written, so a flags value over 3 marks
            // foreign data.
            if (epoch.Length != 32 || flags > 3) return false;
            // The ship count is a ushort, which caps the array at 65535 entries.
            var ships = new RestingShipView[reader.GetUShort()];
            for (var i = 0; i < ships.Length; i++)
            {
                var owner = (int)Codec.GetVarUInt(reader); var hull = (int)Codec.GetVarUInt(reader);
                if (owner <= 0 || hull <= 0) return false;
                if (reader.GetBool()) { ships[i] = new RestingShipView(owner, hull, default, default, 0, 0, 0, 0, Removed: true); continue; }
                var kind = (HullKind)reader.GetByte(); var end = (ManKind.Sim.Space.PlanEnd)reader.GetByte();
                float x = reader.GetFloat(), y = reader.GetFloat(), z = reader.GetFloat();
                var planVersion = reader.GetUShort();
                byte lane = reader.GetByte(), slot = reader.GetByte(), target = reader.GetByte(), yaw = reader.GetByte();
                ships[i] = new RestingShipView(owner, hull, kind, end, x, y, z, planVersion, reader.GetString(), lane, slot, target, yaw);
            }
            // Trailing bytes make the piece invalid.
            if (reader.AvailableBytes != 0) return false;
            // Bit 0 becomes FullSet and bit 1 becomes More, mirroring Write.
            roster = new SpaceRosterInfo(epoch, version, (flags & 1) != 0, (flags & 2) != 0, ships);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidOperationException) { return false; }
    }
}

/// <summary>The shared per-player station account: resource amounts, colonists,
/// stored hulls and ground units held at a station.</summary>
public sealed class StationAccountView
{
    /// <summary>
    /// ReadOptional peeks for this byte to tell whether an account suffix follows at all.
    /// </summary>
    internal const byte Marker = 0xAA;
    public string StationId = "";
    /// <summary>
    /// Validate rejects any capacity other than this value, on both write and read.
    /// </summary>
    public long CapacityGrams = StationInventory.ResourceCapacityGrams;
    /// <summary>
    /// Both arrays are indexed by kind. Validate requires their lengths to equal the catalog
    /// counts.
    /// </summary>
    public long[] Grams = new long[ResourceTypes.Count];
    public int Colonists;
    public int[] GroundUnits = new int[UnitCatalog.All.Length];
    public HullKind[] StoredHulls = Array.Empty<HullKind>();
    public bool StarterBuilderWaiting;
    public HullKind ActiveHullKind;
    /// <summary>
    /// Clamped at zero: with a capacity of 1000 and a gram total of 1200, this yields 0 rather than
    /// -200.
    /// </summary>
    public long FreeGrams => Math.Max(0L, CapacityGrams - Grams.Sum());

    private const int MaximumStationIdLength = 128;
    /// <summary>
    /// The stored-hull count is written as a single byte, so 255 is the most the layout can carry.
    /// </summary>
    private const int MaximumStoredHulls = 255;

    /// <summary>
    /// Returns null when the system has no station. The arrays are cloned so the view does not
    /// share storage with the inventory account. Only hulls stored at this station are listed.
    /// </summary>
    public static StationAccountView? FromProfile(PlayerProfile profile, StarSystemDef system)
    {
        var station = system.Station;
        if (station is null) return null;
        var account = StationInventory.Read(profile, system);
        return new StationAccountView
        {
            StationId = station.Id,
            Grams = (long[])account.Grams.Clone(),
            Colonists = account.Colonists,
            GroundUnits = (int[])account.GroundUnits.Clone(),
            StarterBuilderWaiting = StationInventory.StarterBuilderWaiting(profile, system),
            ActiveHullKind = profile.ShipKind,
            StoredHulls = profile.StoredHulls.Where(h => h.StationId == station.Id)
                .Select(h => h.Kind).ToArray()
        };
    }

    /// <summary>
    /// Validate runs first, so an invalid account throws before any byte reaches the writer. Only
    /// positive entries are sent, as kind/value pairs: Grams {0, 500, 0} writes count 1, then kind
    /// 1 and 500.
    /// </summary>
    public void Write(NetDataWriter writer)
    {
        Validate();
        writer.Put(Marker);
        writer.Put(StationId, 0);
        writer.Put(CapacityGrams);
        writer.Put(Colonists);
        writer.Put((byte)(StarterBuilderWaiting ? 1 : 0));
        writer.Put((byte)ActiveHullKind);
        // The byte cast cannot truncate because Validate limits StoredHulls to 255.
        writer.Put((byte)StoredHulls.Length);
        foreach (var hull in StoredHulls) writer.Put((byte)hull);
        writer.Put((byte)Grams.Count(g => g > 0));
        for (var kind = 0; kind < Grams.Length; kind++) if (Grams[kind] > 0)
        { writer.Put((byte)kind); writer.Put(Grams[kind]); }
        writer.Put((byte)GroundUnits.Count(n => n > 0));
        for (var kind = 0; kind < GroundUnits.Length; kind++) if (GroundUnits[kind] > 0)
        { writer.Put((byte)kind); writer.Put(GroundUnits[kind]); }
    }

    /// <summary>
    /// Returns null and consumes nothing when no bytes remain or the next byte is not the marker.
    /// Otherwise it parses the suffix and wraps reader failures in InvalidDataException.
    /// </summary>
    internal static StationAccountView? ReadOptional(NetDataReader reader)
    {
        if (reader.AvailableBytes == 0 || reader.PeekByte() != Marker) return null;
        if (reader.GetByte() != Marker) throw new InvalidDataException("Unknown station-account suffix.");
        try
        {
            Need(reader, 2);
            var stationId = reader.GetString(MaximumStationIdLength);
            // Fifteen bytes cover the 8-byte capacity, 4-byte colonists, builder flag, active hull
            // kind and hull count.
            Need(reader, 15);
            var account = new StationAccountView
            {
                StationId = stationId,
                CapacityGrams = reader.GetLong(),
                Colonists = reader.GetInt()
            };
            var builderWaiting = reader.GetByte();
            if (builderWaiting > 1) throw new InvalidDataException("Invalid starter-builder flag.");
            account.StarterBuilderWaiting = builderWaiting != 0;
            account.ActiveHullKind = (HullKind)reader.GetByte();
            var hullCount = reader.GetByte();
            if (hullCount > MaximumStoredHulls) throw new InvalidDataException("Too many stored hulls.");
            // The extra byte is the resource count that follows the hull list.
            Need(reader, hullCount + 1);
            account.StoredHulls = new HullKind[hullCount];
            for (var i = 0; i < hullCount; i++) account.StoredHulls[i] = (HullKind)reader.GetByte();
            var resourceCount = reader.GetByte();
            if (resourceCount > ResourceTypes.Count) throw new InvalidDataException("Too many station resources.");
            // Each resource takes 9 bytes (kind and long), plus one byte for the unit count. Three
            // resources therefore need 28 bytes.
            Need(reader, resourceCount * (sizeof(byte) + sizeof(long)) + sizeof(byte));
            for (var i = 0; i < resourceCount; i++)
            {
                var kind = reader.GetByte();
                var grams = reader.GetLong();
                // Grams starts at all zeros, so a nonzero slot means this kind already appeared.
                // Zero or negative amounts are refused because Write never sends them.
                if (kind >= account.Grams.Length || grams <= 0 || account.Grams[kind] != 0)
                    throw new InvalidDataException("Invalid or repeated station resource.");
                account.Grams[kind] = grams;
            }
            var unitCount = reader.GetByte();
            if (unitCount > UnitCatalog.All.Length) throw new InvalidDataException("Too many station unit kinds.");
            // Each unit entry takes 5 bytes (kind and int), and nothing follows the list.
            Need(reader, unitCount * (sizeof(byte) + sizeof(int)));
            for (var i = 0; i < unitCount; i++)
            {
                var kind = reader.GetByte();
                var count = reader.GetInt();
                if (kind >= account.GroundUnits.Length || count <= 0 || account.GroundUnits[kind] != 0)
                    throw new InvalidDataException("Invalid or repeated station unit kind.");
                account.GroundUnits[kind] = count;
            }
            // Re-checks what the loops cannot: that the station id is known, that capacity
            // matches, that hull kinds are defined and that unit kinds are buildable.
            account.Validate();
            return account;
        }
        catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException
            or OverflowException or InvalidOperationException)
        { throw new InvalidDataException("Invalid station-account data.", exception); }
    }

    private static void Need(NetDataReader reader, int bytes)
    {
        if (reader.AvailableBytes < bytes) throw new InvalidDataException("Truncated station-account data.");
    }

    /// <summary>
    /// Shared by Write and ReadOptional, so both directions accept the same values.
    /// </summary>
    private void Validate()
    {
        if (string.IsNullOrWhiteSpace(StationId) || StationId.Length > MaximumStationIdLength
            || !StarSystems.All.Any(system => system.Station?.Id == StationId)
            || CapacityGrams != StationInventory.ResourceCapacityGrams || Colonists < 0
            || Grams.Length != ResourceTypes.Count || Grams.Any(g => g < 0)
            || GroundUnits.Length != UnitCatalog.All.Length || GroundUnits.Any(n => n < 0)
            || !Enum.IsDefined(ActiveHullKind) || StoredHulls.Length > MaximumStoredHulls
            || StoredHulls.Any(hull => !Enum.IsDefined(hull)))
            throw new InvalidDataException("Invalid station-account values.");
        long total = 0;
        foreach (var grams in Grams)
        {
            // Checks the running sum before adding. With the total at long.MaxValue - 5, a next
            // amount of 10 throws instead of wrapping.
            if (grams > long.MaxValue - total)
                throw new InvalidDataException("Station resource total exceeds range.");
            total += grams;
        }
        for (var kind = 0; kind < GroundUnits.Length; kind++)
            if (GroundUnits[kind] > 0 && !UnitCatalog.IsBuildable((UnitKind)(byte)kind))
                throw new InvalidDataException("Unknown stored unit kind.");
    }
}

/// Derives transient, presentation-only structure events from normal fresh snapshots.
public sealed class StructureEvents
{
    /// <summary>
    /// Also the time a non-owned factory must stay in view before its rollouts count.
    /// </summary>
    public const double WatchSeconds = 2;
    /// <summary>
    /// Extra distance added to a factory's pad before it counts as fully in view.
    /// </summary>
    public const double WatchMarginMeters = 40;
    /// <summary>
    /// Count of newly seen units attributed to each factory. Callers compare successive values to
    /// detect a rollout.
    /// </summary>
    private readonly Dictionary<int, ulong> _rollouts = new();
    private readonly Dictionary<int, Parking> _parking = new();
    /// <summary>
    /// First time each non-owned factory was seen fully in view. The entry is removed as soon as
    /// the factory leaves view.
    /// </summary>
    private readonly Dictionary<int, double> _watchedSince = new();
    private readonly List<RemoteStructure> _factories = new();
    /// <summary>
    /// _busy holds the previous update's busy set and _nowBusy the current one. The two are swapped
    /// at the end of Update.
    /// </summary>
    private HashSet<int> _busy = new(), _nowBusy = new();
    /// <summary>
    /// Highest unit id seen so far. Only units with a larger id are treated as new.
    /// </summary>
    private int _newestUnit;
    /// <summary>
    /// Time of the first Update since the last reset.
    /// </summary>
    private double? _arrived;
    private PlanetGrid? _grid;

    public ulong Rollouts(int structureId) => _rollouts.GetValueOrDefault(structureId);
    public (ulong Sequence, DockChange Last) Docks(int structureId) =>
        _parking.TryGetValue(structureId, out var p) ? (p.Sequence, p.Last) : (0, DockChange.None);

    /// <summary>
    /// _factories and _nowBusy are rebuilt at the start of each Update, so they are not cleared
    /// here.
    /// </summary>
    public void Reset()
    {
        _rollouts.Clear(); _parking.Clear(); _watchedSince.Clear(); _busy.Clear();
        _newestUnit = 0; _arrived = null;
    }

    /// <summary>
    /// When no welcome has arrived, self is 0, so no factory counts as the viewer's own.
    /// </summary>
    public void Update(PlanetClient client, PlanetGrid grid, double nowSeconds) =>
        Update(client.Structures, client.Units, client.Welcome?.PlayerId ?? 0,
            client.LastView, grid, nowSeconds);

    /// <summary>
    /// Order matters. Structures are scanned first to fill _factories, _nowBusy and dock state.
    /// Watch then updates visibility before new units are attributed, and the busy sets swap only
    /// after attribution.
    /// </summary>
    public void Update(IReadOnlyDictionary<int, RemoteStructure> structures,
        IReadOnlyDictionary<int, RemoteUnit> units, int self,
        (CellId View, float ViewerRadius)? view, PlanetGrid grid, double nowSeconds)
    {
        // A surface change is a different observation history. Ids and timestamps never
        // cross it, so roster, dock, exit, and watch state rebase rather than spanning a
        // planet, space, or reconnection boundary.
        if (!ReferenceEquals(grid, _grid))
        {
            Reset();
            _grid = grid;
        }
        // With arrival at 10.0, an update at 11.5 is not settled and one at 12.0 is. Units already
        // present on arrival therefore raise _newestUnit without counting as rollouts.
        var baseline = _arrived ??= nowSeconds;
        var settled = nowSeconds - baseline >= WatchSeconds;
        _factories.Clear(); _nowBusy.Clear();
        foreach (var structure in structures.Values)
        {
            if (!StructureCatalog.IsValid(structure.Kind)) continue;
            var docked = structure.Docked;
            if (docked is not null) NoteDocked(structure.Id, docked);
            if (structure.Public.Busy) _nowBusy.Add(structure.Id);
            if (structure.Finished && StructureCatalog.ActivityOf(structure.Kind) == StructureActivity.Producing)
                _factories.Add(structure);
        }
        Watch(view, grid, self, nowSeconds);
        var newest = _newestUnit;
        foreach (var unit in units.Values)
        {
            // Unit ids are compared against the previous maximum, not the running one, so every
            // unit above the old maximum in this snapshot is considered.
            if (unit.Id <= _newestUnit) continue;
            newest = Math.Max(newest, unit.Id);
            if (settled && FactoryAt(unit, self, grid, nowSeconds) is { } id)
                _rollouts[id] = _rollouts.GetValueOrDefault(id) + 1;
        }
        _newestUnit = newest;
        (_busy, _nowBusy) = (_nowBusy, _busy);
        Prune(_parking, structures);
        Prune(_rollouts, structures);
        Prune(_watchedSince, structures);
    }

    /// <summary>
    /// The first sighting only records the kinds, with no event. Later, a shorter list counts as
    /// Undock and any other change as Dock: [A, B] then [A] gives Undock with Sequence 1.
    /// </summary>
    private void NoteDocked(int id, UnitKind[] kinds)
    {
        if (!_parking.TryGetValue(id, out var p)) { _parking[id] = new Parking { Kinds = kinds }; return; }
        if (ReferenceEquals(p.Kinds, kinds) || p.Kinds.AsSpan().SequenceEqual(kinds)) return;
        p.Last = kinds.Length < p.Kinds.Length ? DockChange.Undock : DockChange.Dock;
        p.Sequence++;
        p.Kinds = kinds;
    }

    /// <summary>
    /// A missing view clears every watch. A factory counts as watched when its distance from the
    /// view cell, plus its pad and the margin, fits within the viewer radius. With radius 200,
    /// distance 120 and pad 30, the total is 190, so it is watched.
    /// </summary>
    private void Watch((CellId View, float ViewerRadius)? view, PlanetGrid grid, int self, double now)
    {
        if (view is not var (frame, radius)) { _watchedSince.Clear(); return; }
        var gaze = grid.CellCenter(frame);
        foreach (var factory in _factories)
        {
            if (factory.Owner == self) continue;
            var character = (grid.CellCenter(factory.Anchor) - gaze).Length * grid.Radius;
            // TryAdd keeps the earliest time while the factory stays in view.
            if (character + Pad(factory) + WatchMarginMeters <= radius)
                _watchedSince.TryAdd(factory.Id, now);
            else _watchedSince.Remove(factory.Id);
        }
    }

    /// <summary>
    /// Picks the nearest finished producing factory with the unit's owner that was busy in this or
    /// the previous update and whose pad contains the unit. Another player's factory must also have
    /// been watched for WatchSeconds.
    /// </summary>
    private int? FactoryAt(RemoteUnit unit, int self, PlanetGrid grid, double now)
    {
        int? best = null; var bestLength = double.MaxValue;
        foreach (var factory in _factories)
        {
            // && binds tighter than ||, so a factory is skipped when the owners differ or when it
            // was busy in neither update.
            if (factory.Owner != unit.Owner || !_busy.Contains(factory.Id) && !_nowBusy.Contains(factory.Id)) continue;
            if (factory.Owner != self && (!_watchedSince.TryGetValue(factory.Id, out var since) || now - since < WatchSeconds)) continue;
            var character = (grid.CellCenter(factory.Anchor) - unit.KeyPosition).Length * grid.Radius;
            // The strict comparison keeps the first factory found when two are equally near.
            if (character > Pad(factory) || character >= bestLength) continue;
            best = factory.Id; bestLength = character;
        }
        return best;
    }

    private static double Pad(RemoteStructure factory) => StructureCatalog.Get(factory.Kind).PadRadiusMeters;
    /// <summary>
    /// Scans only when records outnumber structures, so the common case does no work.
    /// </summary>
    private static void Prune<T>(Dictionary<int, T> records, IReadOnlyDictionary<int, RemoteStructure> structures)
    {
        if (records.Count <= structures.Count) return;
        foreach (var id in records.Keys.Where(id => !structures.ContainsKey(id)).ToList()) records.Remove(id);
    }

    /// <summary>
    /// Sequence increments on every dock change, and Last holds the direction of the most recent
    /// one.
    /// </summary>
    private sealed class Parking
    {
        public ulong Sequence;
        public DockChange Last;
        public UnitKind[] Kinds = Array.Empty<UnitKind>();
    }
}

public readonly record struct SurfaceShipRecord(int Owner, Vec3d Direction, CellId Goal, bool Paused);

/// <summary>The exact 7-byte header, 34-byte records and prechecks of the surface-ship message.</summary>
public static class SurfaceShipCodec
{
    /// <summary>
    /// The header is a type byte, a uint tick and a ushort count. A record is 4 owner bytes, 24
    /// direction bytes and 1 paused byte, which leaves 5 bytes for the cell to reach 34.
    /// </summary>
    public const int HeaderBytes = 7, RecordBytes = 34;
    /// <summary>
    /// Writes type byte 45 and performs no validation. The reader enforces owner, direction, face
    /// and flag rules.
    /// </summary>
    public static void Write(NetDataWriter writer, uint tick, IReadOnlyList<SurfaceShipRecord> records)
    {
        writer.Reset(); writer.Put((byte)45); writer.Put(tick);
        writer.Put((ushort)records.Count);
        foreach (var ship in records)
        {
            writer.Put(ship.Owner);
            writer.Put(ship.Direction.X); writer.Put(ship.Direction.Y); writer.Put(ship.Direction.Z);
            Codec.PutCell(writer, ship.Goal);
            writer.Put(ship.Paused);
        }
    }

    public static bool TryRead(ReadOnlySpan<byte> bytes, out uint tick,
        out IReadOnlyList<SurfaceShipRecord> records)
    {
        tick = 0; records = Array.Empty<SurfaceShipRecord>();
        // Rejects short or wrong-type input before copying the bytes.
        if (bytes.Length < HeaderBytes || bytes[0] != 45) return false;
        var reader = new NetDataReader(bytes.ToArray()); reader.GetByte();
        var time = reader.GetUInt(); var count = reader.GetUShort();
        // Requiring the exact length means two records must arrive as exactly 75 bytes, and the
        // loop never reads past the end.
        if (bytes.Length != HeaderBytes + count * RecordBytes) return false;
        var values = new List<SurfaceShipRecord>(count); var seen = new HashSet<int>();
        for (var i = 0; i < count; i++)
        {
            var owner = reader.GetInt(); var dx = reader.GetDouble(); var dy = reader.GetDouble(); var dz = reader.GetDouble();
            var direction = new Vec3d(dx, dy, dz); var goal = Codec.GetCell(reader); var paused = reader.GetByte();
            // seen.Add fails on a repeated owner, so each owner appears at most once per message.
            // Paused must be exactly 0 or 1.
            if (owner <= 0 || !seen.Add(owner) || !SurfaceShipFlight.ValidDirection(direction)
                || (uint)goal.Face >= 6 || paused > 1) return false;
            values.Add(new SurfaceShipRecord(owner, direction, goal, paused != 0));
        }
        // The outputs are assigned only here, so a failed read leaves tick 0 and an empty list.
        tick = time; records = values; return true;
    }
}

public readonly record struct SurfaceTransitionRecord(
    int Owner, Vec3d Direction, double ElapsedSeconds,
    double DurationSeconds, bool Ascending);
