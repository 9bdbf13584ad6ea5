/*
 * Packs surface-transition records for one tick into a packet with a leading tag byte, and unpacks
 * them again with strict checks. Write resets the writer and puts the header, then a fixed-size
 * record for each entry. TryRead accepts a packet only if every record passes; otherwise tick
 * stays 0 and records stays empty.
 */
using System; using System.Collections.Generic; using System.Linq; using LiteNetLib.Utils; using ManKind.Sim.Numerics; using ManKind.Sim.Simulation;
namespace ManKind.Net;
public static class SurfaceTransitionCodec
{
    /// <summary>
    /// The header is the tag byte, a 4-byte tick and a 2-byte count. Each record is 45 bytes:
    /// owner, three direction doubles, elapsed, duration and the ascending byte.
    /// </summary>
    public const int HeaderBytes = 7, RecordBytes = 4 + 24 + 8 + 8 + 1;
    public static void Write(NetDataWriter writer, uint tick, IReadOnlyList<SurfaceTransitionRecord> records)
    { writer.Reset(); writer.Put((byte)49); writer.Put(tick); writer.Put((ushort)records.Count);
      foreach (var record in records) { writer.Put(record.Owner); writer.Put(record.Direction.X); writer.Put(record.Direction.Y); writer.Put(record.Direction.Z); writer.Put(record.ElapsedSeconds); writer.Put(record.DurationSeconds); writer.Put(record.Ascending); } }
    public static bool TryRead(ReadOnlySpan<byte> bytes, out uint tick, out IReadOnlyList<SurfaceTransitionRecord> records)
    {
        tick = 0; records = []; if (bytes.Length < HeaderBytes || bytes[0] != 49) return false;
        var reader = new NetDataReader(bytes.ToArray()); reader.GetByte(); var atTick = reader.GetUInt(); var count = reader.GetUShort();
        // The length must match the count exactly, so two records need 7 + 2 × 45 = 97 bytes.
        // Trailing or missing bytes reject the packet.
        if (bytes.Length != HeaderBytes + count * RecordBytes) return false;
        var values = new List<SurfaceTransitionRecord>(count); var owners = new HashSet<int>();
        for (var index = 0; index < count; index++)
        { var owner = reader.GetInt(); var direction = new Vec3d(reader.GetDouble(), reader.GetDouble(), reader.GetDouble()); var elapsed = reader.GetDouble(); var duration = reader.GetDouble(); var ascending = reader.GetByte();
          // Owners must be positive and not repeat. Elapsed must lie within 0 to duration, and
          // duration within (0, 30]. The ascending byte must be 0 or 1. One bad record rejects the
          // whole batch.
          if (owner <= 0 || !owners.Add(owner) || !SurfaceShipFlight.ValidDirection(direction) || !double.IsFinite(elapsed) || !double.IsFinite(duration) || elapsed < 0 || duration <= 0 || duration > 30 || elapsed > duration || ascending > 1) return false;
          values.Add(new(owner, direction, elapsed, duration, ascending != 0)); }
        tick = atTick; records = values; return true;
    }
}
