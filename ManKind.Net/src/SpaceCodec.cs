using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Unicode;
using LiteNetLib.Utils;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;

namespace ManKind.Net;

/// <summary>
/// One <c>SpaceTraffic</c> message (op 33): the header, then its records.
/// <c>FullSet</c> and <c>More</c> ride the flag byte.
/// </summary>
public sealed record TrafficMessage(TrafficHeader Header, IReadOnlyList<TrafficRecord> Records);

/// <summary>
/// The <c>SpaceClock</c> body (op 34): the tick, the traffic population counts, and the
/// traffic change counter and digest.
/// </summary>
public readonly record struct SpaceClockInfo(uint Tick, TrafficCounts Counts, uint Seq, uint Digest);

/// <summary>
/// The <c>SpaceOrder</c> body (op 32) - one helm order. <c>X,Z</c> are the destination: a
/// point order's ground point, a dock order's collar in <c>X</c>.
/// </summary>
public readonly record struct SpaceOrderInfo(int Request, SpaceOp Op, float X, float Z, int Hull = 1);

/// <summary>The wire format of the space traffic - ops 32 to 34. Writers reset the packet
/// buffer before they write.</summary>
public static class SpaceCodec
{
    /// <summary>
    /// The message header: op, server tick, seq, digest, flags, record count.
    /// </summary>
    public const int HeaderBytes = 16;

    /// <summary>One leg: kind byte, endpoint x,y,z, ticks, end speed - 17 bytes.</summary>
    public const int LegBytes = 17;

    /// <summary>
    /// These are the upsert bytes after the two ids, not counting the name or legs: op 1, flags 1,
    /// version 2, start tick 4, end, lane, slot and target 1 each, point 12, speed 2, yaw 1, leg
    /// count 1.
    /// </summary>
    public const int UpsertFixedBytes = 28;

    public const int MaxNameChars = 20;

    /// <summary>
    /// Twenty UTF-16 characters encode to at most 60 UTF-8 bytes, since a BMP character takes at
    /// most 3 bytes and a surrogate pair takes 4 for two characters.
    /// </summary>
    public const int MaxNameBytes = 60;

    /// <summary>
    /// This is the longest VarUInt, which holds uint.MaxValue.
    /// </summary>
    public const int MaxIdBytes = 5;

    /// <summary>
    /// This is at least WorstRecordBytes, so RecordsPerDatagram never counts more records than can
    /// fit.
    /// </summary>
    public const int MaxRecordBytes = 384;

    /// <summary>
    /// Two 5-byte ids, 28 fixed bytes, a 2-byte tag with a 60-byte name, and 16 legs of 17 bytes:
    /// 10 + 28 + 62 + 272 = 372.
    /// </summary>
    public const int WorstRecordBytes = 372;

    /// <summary>The smallest record: a removal with one-byte ids.</summary>
    public const int MinRecordBytes = 4;

    /// <summary>
    /// The whole clock message: op, tick, three counts, seq, digest.
    /// </summary>
    public const int ClockBytes = 19;

    /// <summary>The order message: op, request, order op, x, z, hull.</summary>
    public const int OrderBytes = 18;

    /// <summary>
    /// The per-datagram bytes charged in the traffic model on top of the message itself.
    /// </summary>
    public const int DatagramOverheadBytes = 68;

    /// <summary>
    /// Used only by ModelBytesPerSecond.
    /// </summary>
    public const int MeanRecordBytes = 166;

    public const int ClockEveryTicks = 10;

    /// <summary>Set in an upsert's flag byte when a name follows.</summary>
    private const byte NameFollows = 1;

    /// <summary>The hull kind's bits in an upsert's flag byte, beside {NameFollows}.</summary>
    private const byte KindMask = 0b0011_1110;

    /// <summary>
    /// Records that fit one <c>MaxSinglePacketSize</c> datagram.
    /// </summary>
    public static int RecordsPerDatagram(int maxSinglePacketSize) => Math.Max(0,
        (maxSinglePacketSize - HeaderBytes) / MaxRecordBytes);

    /// <summary>
    /// Modelled traffic bytes per second:
    /// <list type="bullet">
    /// <item><description><c>plansPerSecond · 166</c> - the stream, at the mean record size.</description></item>
    /// <item><description><c>flushesPerSecond · 84</c> - the datagram: the 16-byte header and
    /// the datagram overhead ({DatagramOverheadBytes}).</description></item>
    /// <item><description><c>87</c> - the clock.</description></item>
    /// </list>
    /// </summary>
    public static double ModelBytesPerSecond(double plansPerSecond, double flushesPerSecond) =>
        plansPerSecond * MeanRecordBytes + flushesPerSecond * (HeaderBytes + DatagramOverheadBytes) + 87;

    /// <summary>
    /// Expected datagrams per second when plans arrive at <paramref name="plansPerSecond"/> in
    /// Poisson timing and flush at <c>10 Hz</c> (<c>10·(1 − e^(−λ/10))</c>) - a flush carrying
    /// nothing sends nothing.
    /// </summary>
    public static double ModelFlushesPerSecond(double plansPerSecond) =>
        10 * (1 - Math.Exp(-plansPerSecond / 10));

    /// <summary>
    /// Hashes one ship's player id and version for the registry digest.
    /// </summary>
    public static uint Mix(int playerId, ushort version) => Mix(playerId, 1, version);

    /// <summary>
    /// {Mix} with the hull folded in.
    /// </summary>
    public static uint Mix(int playerId, int hull, ushort version)
    {
        // Adding 1 to version keeps version 0 from zeroing its term. The shifts and multiplies
        // that follow spread every input bit across the word.
        uint word = ((uint)playerId * 0x9E3779B1u ^ (uint)hull * 0xD3A2646Cu) ^ ((uint)version + 1) * 0x85EBCA77u;
        word ^= word >> 16;
        word *= 0x85EBCA6Bu;
        word ^= word >> 13;
        word *= 0xC2B2AE35u;
        word ^= word >> 16;
        return word;
    }

    /// <summary>The order-independent digest over the whole registry.</summary>
    public static uint Digest(IEnumerable<(int PlayerId, ushort Version)> ships)
    {
        uint digest = 0;
        foreach (var (playerId, version) in ships)
        {
            // XOR makes the result independent of order. An empty registry gives 0, and a ship
            // listed twice cancels itself out. This overload always folds in hull 1.
            digest ^= Mix(playerId, version);
        }

        return digest;
    }

    /// <summary>
    /// Writes one SpaceTraffic body. <paramref name="records"/> must fit one datagram.
    /// </summary>
    public static void WriteTraffic(NetDataWriter w, TrafficHeader header, IReadOnlyList<TrafficRecord> records)
    {
        // The record count travels as a ushort.
        if (records.Count > ushort.MaxValue)
        {
            throw new ArgumentException($"{records.Count} records in one message", nameof(records));
        }

        // Resetting makes the op byte the first byte of the buffer.
        w.Reset();
        w.Put((byte)33);
        w.Put(header.ServerTick);
        w.Put(header.Seq);
        w.Put(header.Digest);
        w.Put((byte)((header.FullSet ? 1 : 0) | (header.More ? 2 : 0)));
        w.Put((ushort)records.Count);
        foreach (TrafficRecord record in records)
        {
            PutRecord(w, record);
        }
    }

    private static void PutRecord(NetDataWriter w, TrafficRecord r)
    {
        // The ids must be at least 1 because the reader refuses 0.
        if (r.PlayerId <= 0)
        {
            throw new ArgumentException($"player id {r.PlayerId}", nameof(r));
        }

        Codec.PutVarUInt(w, (uint)r.PlayerId);
        if (r.Hull <= 0)
        {
            throw new ArgumentException($"hull id {r.Hull}", nameof(r));
        }

        Codec.PutVarUInt(w, (uint)r.Hull);

        FlightPlan? plan = r.Plan;
        if (plan == null)
        {
            w.Put((byte)1);
            w.Put((byte)r.Reason);
            return;
        }

        // The record's id and its plan's player must agree, or the receiver would file the plan
        // under the wrong ship.
        if (plan.PlayerId != r.PlayerId)
        {
            throw new ArgumentException($"record {r.PlayerId} carries player {plan.PlayerId}'s plan", nameof(r));
        }

        w.Put((byte)0);
        w.Put((byte)((r.Name == null ? 0 : NameFollows) | KindBits(plan.Kind)));
        if (r.Name != null)
        {
            PutName(w, r.Name);
        }

        w.Put(r.Version);
        w.Put(plan.StartTick);
        w.Put((byte)plan.End);
        w.Put(plan.Lane);
        w.Put(plan.Slot);
        w.Put(plan.Target);
        PutPoint(w, plan.Start);
        w.Put(plan.StartSpeed);
        w.Put(plan.Yaw0);

        // The reader refuses a record with more than 16 legs.
        w.Put((byte)plan.Legs.Count);
        foreach (Leg leg in plan.Legs)
        {
            w.Put((byte)leg.Kind);
            PutPoint(w, leg.End);
            w.Put(leg.Ticks);
            w.Put(leg.EndSpeed);
        }
    }

    /// <summary>The hull kind, shifted into the flag byte's {KindMask} bits.</summary>
    private static byte KindBits(HullKind kind) => (byte)(((byte)kind << 1) & KindMask);

    private static HullKind KindOf(byte flags) => (HullKind)(byte)((flags & KindMask) >> 1);

    private static void PutPoint(NetDataWriter w, Vec3d p)
    {
        // The point is narrowed from double to float, so the receiver sees the float-rounded
        // value.
        w.Put((float)p.X);
        w.Put((float)p.Y);
        w.Put((float)p.Z);
    }

    private static void PutName(NetDataWriter w, string name)
    {
        name = ClipName(name);
        if (name.Length == 0)
        {
            w.Put((ushort)0);
            return;
        }

        byte[] utf8 = Encoding.UTF8.GetBytes(name);
        // The length goes out as byte count + 1, so 0 can stand for an empty name.
        w.Put((ushort)(utf8.Length + 1));
        w.Put(utf8);
    }

    /// <summary>The 20-character cap on a name.</summary>
    public static string ClipName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }

        if (name.Length <= MaxNameChars)
        {
            return name;
        }

        // a high surrogate at the cut would leave half a pair
        int cut = char.IsHighSurrogate(name[MaxNameChars - 1]) ? MaxNameChars - 1 : MaxNameChars;
        return name[..cut];
    }

    /// <summary>
    /// Writes one SpaceClock body.
    /// </summary>
    public static void WriteClock(NetDataWriter w, uint tick, TrafficCounts counts, uint seq, uint digest)
    {
        w.Reset();
        w.Put((byte)34);
        w.Put(tick);
        w.Put(Clamp16(counts.InFlight));
        w.Put(Clamp16(counts.Docked));
        w.Put(Clamp16(counts.Queued));
        w.Put(seq);
        w.Put(digest);
    }

    /// <summary>
    /// Counts saturate at 0 and 65535 instead of wrapping.
    /// </summary>
    private static ushort Clamp16(int v) => (ushort)Math.Clamp(v, 0, ushort.MaxValue);

    /// <summary>Writes one SpaceOrder body.</summary>
    public static void WriteOrder(NetDataWriter w, int request, SpaceOp op, float x, float z, int hull = 1)
    {
        w.Reset();
        w.Put((byte)32);
        w.Put(request);
        w.Put((byte)op);
        w.Put(x);
        w.Put(z);
        w.Put(hull);
    }

    /// <summary>
    /// Reads one SpaceTraffic body's records, validated through {FlightPlan}'s checks.
    /// <paramref name="layout"/> is the server's world; null validates without one.
    /// </summary>
    public static bool TryReadTraffic(ReadOnlySpan<byte> message, SpaceLayout? layout,
        [NotNullWhen(true)] out TrafficMessage? decoded, out string? problem)
    {
        // decoded stays null on every failure path.
        decoded = null;
        var r = new SpanReader(message);
        if (!r.Byte(out byte op) || op != 33)
        {
            return Fail("not a SpaceTraffic message", out problem);
        }

        if (!r.UInt(out uint tick) || !r.UInt(out uint seq) || !r.UInt(out uint digest)
            || !r.Byte(out byte flags) || !r.UShort(out ushort count))
        {
            return Fail("truncated header", out problem);
        }

        // Only bit 0 (FullSet) and bit 1 (More) are defined, and More without FullSet is refused.
        if ((flags & ~0b11) != 0 || ((flags & 2) != 0 && (flags & 1) == 0))
        {
            return Fail($"unknown header flags {flags:x2}", out problem);
        }

        // no record is smaller than MinRecordBytes, so a count past the bytes left is
        // nothing but malformed.
        if (count > r.Left / MinRecordBytes)
        {
            return Fail($"{count} records in {r.Left} bytes", out problem);
        }

        var records = new TrafficRecord[count];
        for (int i = 0; i < count; i++)
        {
            if (!TryReadRecord(ref r, layout, out records[i], out problem))
            {
                problem = $"record {i}: {problem}";
                return false;
            }
        }

        // Trailing bytes fail the whole message, so every accepted byte belongs to a record.
        if (r.Left != 0)
        {
            return Fail($"{r.Left} bytes after the last record", out problem);
        }

        decoded = new TrafficMessage(new TrafficHeader(tick, seq, digest, (flags & 1) != 0, (flags & 2) != 0), records);
        problem = null;
        return true;
    }

    private static bool TryReadRecord(ref SpanReader r, SpaceLayout? layout, out TrafficRecord record, out string? problem)
    {
        record = default;
        if (!r.VarUInt(out uint player))
        {
            return Fail("bad player id", out problem);
        }

        // The id is cast to int below, so values past int.MaxValue are refused. Zero is refused
        // too, because the writer never sends it.
        if (player == 0 || player > int.MaxValue)
        {
            return Fail($"player id {player}", out problem);
        }

        if (!(r.VarUInt(out uint hull) && hull != 0) || hull > int.MaxValue)
        {
            return Fail("bad hull id", out problem);
        }

        if (!r.Byte(out byte op))
        {
            return Fail("truncated", out problem);
        }

        if (op == 1)
        {
            if (!r.Byte(out byte reason))
            {
                return Fail("truncated removal", out problem);
            }

            if (reason > 3)
            {
                return Fail($"unknown removal reason {reason}", out problem);
            }

            record = TrafficRecord.Removal((int)player, (RemovalReason)reason, (int)hull);
            problem = null;
            return true;
        }

        if (op != 0)
        {
            return Fail($"unknown op {op}", out problem);
        }

        if (!r.Byte(out byte flags))
        {
            return Fail("truncated", out problem);
        }

        if ((flags & ~(NameFollows | KindMask)) != 0)
        {
            return Fail($"unknown record flags {flags:x2}", out problem);
        }

        HullKind body = KindOf(flags);
        if (!HullCatalog.IsValid(body))
        {
            return Fail($"undefined hull kind {(byte)body}", out problem);
        }

        string? name = null;
        // With the flag set, tag 0 gives "" and not null. A null name means no name was sent, and
        // "" means an empty name was sent.
        if ((flags & NameFollows) != 0 && !r.Name(out name))
        {
            return Fail("bad name", out problem);
        }

        if (!(r.UShort(out ushort version) && r.UInt(out uint start) && r.Byte(out byte end)
            && r.Byte(out byte lane) && r.Byte(out byte slot) && r.Byte(out byte target)
            && r.Point(out Vec3d p0) && r.UShort(out ushort v0) && r.Byte(out byte yaw)
            && r.Byte(out byte legCount)))
        {
            return Fail("truncated plan", out problem);
        }

        // checked before the loop - and against the bytes actually left, so a datagram too
        // short says so before reading any leg.
        if (legCount > 16)
        {
            return Fail($"{legCount} legs, more than {16}", out problem);
        }

        if (r.Left < legCount * LegBytes)
        {
            return Fail("truncated legs", out problem);
        }

        var legs = new Leg[legCount];
        for (int i = 0; i < legCount; i++)
        {
            // The bytes were checked above, so these reads cannot fail and their results are
            // discarded.
            _ = r.Byte(out byte kind);
            _ = r.Point(out Vec3d q);
            _ = r.UShort(out ushort legTicks);
            _ = r.UShort(out ushort speed);
            legs[i] = new Leg((LegKind)kind, q, legTicks, speed);
        }

        // A plan that fails these checks returns their text as the problem, without building
        // anything.
        problem = layout == null
            ? FlightPlan.Problem(p0, (PlanEnd)end, lane, slot, target, legs, body)
            : FlightPlan.Problem(p0, (PlanEnd)end, lane, slot, target, legs, layout, body);
        if (problem != null)
        {
            return false;
        }

        FlightPlan built;
        try
        {
            built = new FlightPlan((int)player, start, p0, v0, yaw, (PlanEnd)end, lane, slot, target, legs, body);
        }
        catch (ArgumentException ex)
        {
            // The constructor may still refuse, and that is turned into a failed read so malformed
            // input never throws out of TryReadTraffic.
            return Fail(ex.Message, out problem);
        }

        record = TrafficRecord.Upsert(built, version, name, (int)hull);
        return true;
    }

    /// <summary>
    /// Reads one SpaceClock body. False for a packet that is not well-formed.
    /// </summary>
    public static bool TryReadClock(ReadOnlySpan<byte> message, out SpaceClockInfo clock)
    {
        clock = default;
        var r = new SpanReader(message);
        if (message.Length != ClockBytes || !r.Byte(out byte op) || op != 34)
        {
            return false;
        }

        // The exact length was checked above, so no read here can fail.
        _ = r.UInt(out uint tick);
        _ = r.UShort(out ushort inFlight);
        _ = r.UShort(out ushort docked);
        _ = r.UShort(out ushort queued);
        _ = r.UInt(out uint seq);
        _ = r.UInt(out uint stateDigest);
        clock = new SpaceClockInfo(tick,
            new TrafficCounts(inFlight, docked, queued),
            seq, stateDigest);
        return true;
    }

    /// <summary>Validates an order before it is sent. A dock at no collar is refused
    /// here.</summary>
    public static CommandResult CheckOrder(SpaceOp op, float x, float z)
    {
        // This refuses any op value above 5 and any NaN or infinite coordinate.
        if ((byte)op > 5 || !float.IsFinite(x) || !float.IsFinite(z))
        {
            return CommandResult.InvalidArgument;
        }

        return op == SpaceOp.DockAt && CollarOf(x, z) < 0 ? CommandResult.InvalidArgument : CommandResult.Ok;
    }

    /// <summary>The collar index a dock order's <c>(X,Z)</c> names: <c>0,1,2</c> for an exact
    /// whole value at <c>z = 0</c>, else -1.</summary>
    public static int CollarOf(float x, float z)
    {
        // NaN fails every comparison here, so it gives -1. For example, (2, 0) is collar 2, while
        // (1.5, 0) and (1, 0.1) give -1.
        return z == 0
               && x >= 0
               && x < 3
               && x == MathF.Floor(x)
            ? (int)x
            : -1;
    }

    private static bool Fail(string why, out string? problem)
    {
        problem = why;
        return false;
    }

    /// <summary>Reads little-endian; every read refuses the buffer's end - a short packet is a
    /// failed read, not an exception.</summary>
    private ref struct SpanReader(ReadOnlySpan<byte> bytes)
    {
        private readonly ReadOnlySpan<byte> _b = bytes;
        private int _p;

        public readonly int Left => _b.Length - _p;

        public bool Byte(out byte v)
        {
            if (_p >= _b.Length)
            {
                v = 0;
                return false;
            }

            v = _b[_p++];
            return true;
        }

        public bool UShort(out ushort v)
        {
            if (Left < 2)
            {
                v = 0;
                return false;
            }

            v = BinaryPrimitives.ReadUInt16LittleEndian(_b[_p..]);
            _p += 2;
            return true;
        }

        public bool UInt(out uint v)
        {
            if (Left < 4)
            {
                v = 0;
                return false;
            }

            v = BinaryPrimitives.ReadUInt32LittleEndian(_b[_p..]);
            _p += 4;
            return true;
        }

        public bool Int(out int v)
        {
            if (Left < 4)
            {
                v = 0;
                return false;
            }

            v = BinaryPrimitives.ReadInt32LittleEndian(_b[_p..]);
            _p += 4;
            return true;
        }

        public bool Float(out float v)
        {
            if (Left < 4)
            {
                v = 0;
                return false;
            }

            v = BinaryPrimitives.ReadSingleLittleEndian(_b[_p..]);
            _p += 4;
            return true;
        }

        public bool Point(out Vec3d v)
        {
            v = default;
            // All twelve bytes are checked first, so a short point consumes nothing.
            if (Left < 12)
            {
                return false;
            }

            _ = Float(out float x);
            _ = Float(out float y);
            _ = Float(out float z);
            v = new Vec3d(x, y, z);
            return true;
        }

        /// <summary>One 7-bit-group varint, <c>uint32.MaxValue</c> in five bytes.
        /// <b>Minimal</b>: a zero byte that is not the only byte is refused.</summary>
        public bool VarUInt(out uint v)
        {
            v = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                if (!Byte(out byte b))
                {
                    return false;
                }

                // The fifth byte carries bits 28 to 31 only, so a value above 0b1111 would
                // overflow a uint or set a continuation bit, and either is refused here. No
                // encoding therefore runs past five bytes.
                if (shift == 28 && b > 0b1111)
                {
                    return false;
                }

                v |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    // Only minimal encodings pass. A final zero byte after earlier bytes, as in
                    // 0x81 0x00 for 1, is refused, so each value has exactly one encoding.
                    return shift == 0 || b != 0;
                }
            }

            return false;
        }

        /// <summary>Validates the UTF-8 before it decodes, and refuses a name longer than
        /// {MaxNameChars} characters.</summary>
        public bool Name(out string? name)
        {
            name = null;
            if (!UShort(out ushort tagged))
            {
                return false;
            }

            if (tagged == 0)
            {
                name = "";
                return true;
            }

            int bytes = tagged - 1;
            // A tag of 1 would mean an empty name, but the writer sends empty as tag 0. Tag 1 is
            // therefore refused, along with any length past MaxNameBytes or past the bytes left.
            if (bytes == 0 || bytes > SpaceCodec.MaxNameBytes || Left < bytes)
            {
                return false;
            }

            var utf8 = _b.Slice(_p, bytes);
            // Validated first because GetString would quietly replace bad sequences rather than
            // fail.
            if (!Utf8.IsValid(utf8))
            {
                return false;
            }

            string decoded = Encoding.UTF8.GetString(utf8);
            // Sixty ASCII bytes decode to sixty characters, so the byte cap alone does not enforce
            // MaxNameChars.
            if (decoded.Length > SpaceCodec.MaxNameChars)
            {
                return false;
            }

            // The position moves only on success, so a failed name consumes only its two-byte tag.
            _p += bytes;
            name = decoded;
            return true;
        }
    }
}
