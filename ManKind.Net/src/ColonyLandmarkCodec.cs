/*
 * Builds and parses the request and reply messages for a planet's colony landmarks. A type-47
 * request carries a positive request id and a length-prefixed UTF-8 planet identity. A type-48
 * reply batch repeats that id and planet and adds a revision, an offset/total window and up to 256
 * fixed-size building records. The writers throw on invalid input, while the readers return false
 * and check exact lengths, header consistency through ValidHeader, and per-record ranges. Cell
 * coordinates are bounded using the planet's radius and cell size.
 */
namespace ManKind.Net;

using System;
using LiteNetLib.Utils;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Terrain;

public sealed record ColonyLandmarkBatch(int Request, string PlanetId, long Revision, int Offset, int Total,
    System.Collections.Generic.IReadOnlyList<ColonyLandmark> Buildings);

/// <summary>One planet's landmarks once every batch of a request is in.</summary>
public sealed record ColonyLandmarkSnapshot(string PlanetId, long Revision,
    System.Collections.Generic.IReadOnlyList<ColonyLandmark> Buildings);

public static class ColonyLandmarkCodec
{
    public const int MaxBuildings = 256;
    public const int MaxTotal = 65536;
    const int MaxIdentity = 128;
    /// <summary>
    /// 12 bytes per record: id 4, kind 1, cell face 1, I 2, J 2, rotation 1, finished 1.
    /// </summary>
    const int RecordBytes = 4 + 1 + 1 + 2 + 2 + 1 + 1;
    /// <summary>
    /// Throwing on invalid bytes lets ReadIdentity turn malformed UTF-8 into a false result.
    /// </summary>
    static readonly System.Text.UTF8Encoding Utf8 = new(false, true);

    public static void WriteRequest(NetDataWriter w, int request, string planetId)
    {
        w.Reset();
        w.Put((byte)47);
        w.Put(request);
        PutIdentity(w, planetId);
    }

    public static bool TryReadRequest(ReadOnlySpan<byte> bytes, out int request, out string planetId)
    {
        request = 0;
        planetId = "";
        // 7 bytes is the type byte, a 4-byte request, a length byte and at least one identity
        // byte; the final p == bytes.Length check rejects trailing bytes.
        if (bytes.Length < 7 || bytes[0] != 47) return false;
        request = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[1..]);
        var p = 5;
        return request > 0 && ReadIdentity(bytes, ref p, out planetId) && p == bytes.Length;
    }

    public static void Write(NetDataWriter w, ColonyLandmarkBatch batch)
    {
        if (!ValidHeader(batch.Request, batch.PlanetId, batch.Revision, batch.Offset, batch.Total,
                batch.Buildings.Count))
            throw new ArgumentException("Invalid landmark batch.");
        // Reset makes the buffer hold only this message.
        w.Reset();
        w.Put((byte)48);
        w.Put(batch.Request);
        PutIdentity(w, batch.PlanetId);
        w.Put(batch.Revision);
        w.Put(batch.Offset);
        w.Put(batch.Total);
        // ValidHeader has already capped the count at 256, so the checked cast cannot overflow.
        w.Put(checked((ushort)batch.Buildings.Count));
        foreach (var b in batch.Buildings)
        {
            w.Put(b.Id);
            w.Put((byte)b.Kind);
            Codec.PutCell(w, b.Anchor);
            w.Put(b.Rotation);
            w.Put(b.Finished);
        }
    }

    public static bool TryRead(ReadOnlySpan<byte> bytes, out ColonyLandmarkBatch? batch)
    {
        batch = null;
        // 24 bytes: type, request, identity length, revision, offset, total and count, without the
        // identity text itself.
        const int HeaderBytes = 1 + 4 + 1 + 8 + 4 + 4 + 2;
        // Size limits are applied before any parsing: at least one identity byte, and at most a
        // maximum identity plus 256 records.
        if (bytes.Length < HeaderBytes + 1 || bytes.Length > HeaderBytes + 1 + MaxIdentity + MaxBuildings * RecordBytes ||
            bytes[0] != 48) return false;
        var p = 1;
        var request = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[p..]);
        p += 4;
        // 18 bytes remain for revision 8, offset 4, total 4 and count 2.
        if (!ReadIdentity(bytes, ref p, out var planet) || bytes.Length - p < 18) return false;
        var revision = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes[p..]);
        p += 8;
        var offset = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[p..]);
        p += 4;
        var total = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[p..]);
        p += 4;
        var count = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes[p..]);
        p += 2;
        // The body must be exactly count records long, so a short or padded batch fails.
        if (!ValidHeader(request, planet, revision, offset, total, count) ||
            bytes.Length - p != count * RecordBytes) return false;
        // ValidHeader has already confirmed that the planet resolves.
        var world = Worlds.ById(planet);
        var bound = System.Math.Max(2, (int)System.Math.Round(world.Radius *
            System.Math.PI / 2.0 / world.CellSize));
        var buildings = new ColonyLandmark[count];
        var ids = new System.Collections.Generic.HashSet<int>();
        for (var i = 0; i < count; i++, p += RecordBytes)
        {
            var id = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes[p..]);
            var kind = (StructureKind)bytes[p + 4];
            var anchor = new CellId((CubeFace)bytes[p + 5],
                System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes[(p + 6)..]),
                System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes[(p + 8)..]));
            var rotation = bytes[p + 10];
            var finished = bytes[p + 11];
            // Rejects duplicate or non-positive ids, unknown kinds, a face of 6 or more,
            // out-of-range indices, rotations above 3, and finished flags other than 0 or 1.
            if (id <= 0 || !ids.Add(id) || !StructureCatalog.IsValid(kind) || (int)anchor.Face >= 6 ||
                anchor.I >= bound || anchor.J >= bound || rotation > 3 || finished > 1)
                return false;
            buildings[i] = new(id, kind, anchor, rotation, finished == 1);
        }
        batch = new(request, planet, revision, offset, total, System.Array.AsReadOnly(buildings));
        return true;
    }

    /// <summary>
    /// The window must fit within total; for example, offset 250 with total 300 allows up to 50
    /// buildings, and an empty batch is valid only when total and offset are both 0.
    /// </summary>
    static bool ValidHeader(int request, string planet, long revision, int offset, int total, int count) =>
        request > 0 && Worlds.ById(planet) is not null && revision > 0 && total is >= 0 and <= MaxTotal &&
        count is >= 0 and <= MaxBuildings && offset is >= 0 && offset <= total &&
        count <= total - offset && (count > 0 || (total == 0 && offset == 0));

    static void PutIdentity(NetDataWriter w, string value)
    {
        var bytes = Utf8.GetBytes(value);
        // The single length byte holds 1..128.
        if (bytes.Length == 0 || bytes.Length > MaxIdentity) throw new ArgumentException("Invalid planet identity.");
        w.Put((byte)bytes.Length);
        w.Put(bytes);
    }

    static bool ReadIdentity(ReadOnlySpan<byte> bytes, ref int p, out string value)
    {
        value = "";
        if (p >= bytes.Length) return false;
        var length = bytes[p++];
        if (length is 0 or > MaxIdentity || bytes.Length - p < length) return false;
        // Invalid UTF-8 becomes false instead of an exception.
        try { value = Utf8.GetString(bytes.Slice(p, length)); } catch (System.Text.DecoderFallbackException) { return false; }
        p += length;
        return true;
    }
}
