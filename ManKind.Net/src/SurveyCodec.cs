/*
 * Encodes and decodes batches of per-cell resource incidences for one planet and layout at a given
 * revision. Write checks every argument and throws on bad input. TryRead parses the span directly
 * in little-endian order and returns false on any malformed, out-of-range or trailing byte. Each
 * cell stores a bitmask of nonzero incidences followed by only those values, so zeros cost no
 * bytes.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Buffers.Binary; using LiteNetLib.Utils; using ManKind.Sim.Grid; using ManKind.Sim.Simulation;
namespace ManKind.Net;
public readonly record struct SurveyCellRecord(CellId Cell, byte[] Incidences);
public sealed record SurveyBatch(string PlanetId, string LayoutId, long Revision, bool Reset, IReadOnlyList<SurveyCellRecord> Cells);
public static class SurveyCodec
{
    public const int MaxCells = 256;
    public const int MaxIdentityBytes = 128;
    /// <summary>
    /// Sets an upper bound for TryRead: fixed fields, two identities at their maximum size, and for
    /// each cell 9 header bytes plus at most one byte per resource type.
    /// </summary>
    public static readonly int MaxPacketBytes = 16 + MaxIdentityBytes * 2 + MaxCells * (9 + ResourceTypes.Count);
    static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
    public static void Write(NetDataWriter writer, string planetId, string layoutId, long revision, bool reset, IReadOnlyList<SurveyCellRecord> cells)
    {
        if (revision < 0 || cells.Count > MaxCells) throw new ArgumentOutOfRangeException(nameof(cells));
        var planetBytes = Identity(planetId); var layoutBytes = Identity(layoutId); var seen = new HashSet<CellId>();
        foreach (var cell in cells)
        {
            // Coordinates must fit in 16 bits and faces must be 0 to 5. Each cell may appear once,
            // with exactly one incidence per resource type, each from 0 to 100.
            if ((uint)cell.Cell.Face >= 6 || cell.Cell.I is < 0 or > ushort.MaxValue || cell.Cell.J is < 0 or > ushort.MaxValue || !seen.Add(cell.Cell)
                || cell.Incidences is null || cell.Incidences.Length != ResourceTypes.Count || cell.Incidences.Any(value => value > 100))
                throw new ArgumentException("Invalid survey cell.", nameof(cells));
        }
        writer.Reset(); writer.Put((byte)46); writer.Put(revision); writer.Put(reset);
        writer.Put((byte)planetBytes.Length); writer.Put(planetBytes); writer.Put((byte)layoutBytes.Length); writer.Put(layoutBytes);
        writer.Put((ushort)cells.Count);
        foreach (var cell in cells)
        {
            Codec.PutCell(writer, cell.Cell);
            // One bit per resource type marks a nonzero value. Incidences [0, 40, 0, 7] give
            // present = 0b1010 = 10, followed by the bytes 40 and 7.
            uint present = 0;
            for (var index = 0; index < cell.Incidences.Length; index++)
                if (cell.Incidences[index] != 0) present |= 1U << index;
            writer.Put(present);
            for (var index = 0; index < cell.Incidences.Length; index++)
                if (cell.Incidences[index] != 0) writer.Put(cell.Incidences[index]);
        }
    }
    static byte[] Identity(string value)
    {
        var bytes = StrictUtf8.GetBytes(value);
        // The strict encoding throws on unencodable text. The 1 to 128 byte limit lets the length
        // fit in the single prefix byte.
        if (bytes.Length == 0 || bytes.Length > MaxIdentityBytes) throw new ArgumentException("Invalid survey identity.", nameof(value));
        return bytes;
    }
    public static bool TryRead(ReadOnlySpan<byte> bytes, int gridN, out SurveyBatch? batch)
    {
        batch = null;
        // A gridN below 2 rejects every packet. The 14-byte minimum covers the tag, revision,
        // reset flag, two length bytes and the count.
        if (gridN < 2 || bytes.Length < 14 || bytes.Length > MaxPacketBytes || bytes[0] != 46) return false;
        var revision = BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(1, 8));
        var reset = bytes[9];
        if (revision < 0 || reset > 1) return false;
        var offset = 10;
        if (!ReadIdentity(bytes, ref offset, out var planet) || !ReadIdentity(bytes, ref offset, out var layout) || bytes.Length - offset < 2) return false;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2)); offset += 2;
        if (count > MaxCells) return false;
        var records = new List<SurveyCellRecord>(count); var seen = new HashSet<CellId>();
        // Mask bits at or above ResourceTypes.Count are rejected at 82. Cells must lie inside the
        // gridN grid and must not repeat.
        var allowedBits = (1U << ResourceTypes.Count) - 1;
        for (var record = 0; record < count; record++)
        {
            if (bytes.Length - offset < 9) return false;
            var cell = new CellId((CubeFace)bytes[offset], BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset + 1, 2)), BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset + 3, 2)));
            var present = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset + 5, 4)); offset += 9;
            if ((uint)cell.Face >= 6 || cell.I >= gridN || cell.J >= gridN || (present & ~allowedBits) != 0 || !seen.Add(cell)) return false;
            var values = new byte[ResourceTypes.Count];
            for (var index = 0; index < values.Length; index++)
                if ((present & (1U << index)) != 0)
                {
                    // A present value must be between 1 and 100, because zero is carried only by a
                    // cleared bit. Absent types stay 0 in values.
                    if (offset >= bytes.Length || bytes[offset] == 0 || bytes[offset] > 100) return false;
                    values[index] = bytes[offset++];
                }
            records.Add(new(cell, values));
        }
        // Bytes left over after the last cell reject the packet.
        if (offset != bytes.Length) return false;
        batch = new(planet, layout, revision, reset != 0, records); return true;
    }
    static bool ReadIdentity(ReadOnlySpan<byte> bytes, ref int offset, out string value)
    {
        value = "";
        if (offset >= bytes.Length) return false;
        var length = bytes[offset++];
        // The length byte must be 1 to 128 and fit in the remaining bytes. Invalid UTF-8 returns
        // false, and offset advances only on success.
        if (length == 0 || length > MaxIdentityBytes || bytes.Length - offset < length) return false;
        try { value = StrictUtf8.GetString(bytes.Slice(offset, length)); }
        catch (System.Text.DecoderFallbackException) { return false; }
        offset += length; return true;
    }
}
