using System;
using System.Collections.Generic;
using LiteNetLib.Utils;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;

namespace ManKind.Net;

/// <summary>A stray in a hostile snapshot. <paramref name="First"/> marks the first sighting, which also
/// carries kind and raid owner.</summary>
public readonly record struct HostileRecord(int Id, bool First, HostileKind Kind, int RaidOwner, Vec3d Position, Vec3d Velocity, byte Hp);

/// <summary>A corpse at a cell (fresh flag set the frame it died, so the client can play a death cue).</summary>
public readonly record struct WreckRecord(int Id, UnitKind Kind, Vec3d Position, byte Heading, bool Fresh);

/// <summary>An id that left scope and why.</summary>
public readonly record struct RemovalRecord(int Id, HostileRemoval Why);

/// <summary>One entry of the combat war log.</summary>
public readonly record struct CombatEventRecord(
    CombatEventOp Op, CombatRef Shooter, CombatRef Target, Vec3d Point, byte Extra = 0);

/// <summary>Serializer/parser for host↔client combat snapshots, war log and notices.</summary>
public static class CombatCodec
{
    /// <summary>Max war log entries per reply (a byte count — beyond this the newest are kept).</summary>
    public const int MaxEvents = 255;

    /// <summary>Fine-hp scale: the true HP mapped onto a byte. Ceiling round, and a survivor never
    /// displays 0.</summary>
    public static byte HpByte(int hp, int full) =>
        hp <= 0 || full <= 0 ? (byte)0 : (byte)Math.Clamp(((long)hp * 255 + full - 1) / full, 1, 255);

    /// <summary>Facing → the 256-step heading the client redraws with.</summary>
    public static byte HeadingByte(Vec3d facing, Vec3d at)
    {
        // The angle is measured from east toward north on the tangent plane at the given point, so
        // the same facing gives different bytes at different places.
        var (east, north) = PlanetGrid.TangentFrame(at);
        var angle = Math.Atan2(facing.Dot(north), facing.Dot(east));
        // Masking wraps a rounded half-turn of 128 and a full turn of 256 back into range: an
        // angle of -π/2 gives -64, which becomes 192.
        return (byte)((int)Math.Round(angle / (2 * Math.PI) * 256) & 0xFF);
    }

    /// <summary>The heading unit a <see cref="HeadingByte"/> stands for, back on the tangent plane.</summary>
    public static Vec3d Facing(byte heading, Vec3d at)
    {
        var (east, north) = PlanetGrid.TangentFrame(at);
        // This is the inverse of HeadingByte, accurate to one step of 2π/256 radians.
        var angle = heading / 256.0 * 2d * Math.PI;
        return east * Math.Cos(angle) + north * Math.Sin(angle);
    }

    /// <summary>The combat snapshot: every stray (first sighting carries kind and raid owner), every
    /// recent wreck, and the stray ids that left scope this tick.</summary>
    public static void WriteHostiles(NetDataWriter w, uint tick,
        IReadOnlyList<HostileRecord> strays, IReadOnlyList<WreckRecord> wrecks,
        IReadOnlyList<RemovalRecord> removed)
    {
        // Reset clears anything left in the writer, so each call yields exactly one snapshot
        // starting with its type byte.
        w.Reset();
        w.Put((byte)51);
        w.Put(tick);
        w.Put((ushort)strays.Count);
        foreach (var h in strays)
        {
            // The low bit flags a first sighting, so ids must fit in 31 bits; the reader shifts it
            // back out.
            Codec.PutVarUInt(w, (uint)((h.Id << 1) | (h.First ? 1 : 0)));
            // Kind and raid owner go only with a first sighting; later records omit them and the
            // reader leaves them zero.
            if (h.First) { w.Put((byte)h.Kind); Codec.PutVarUInt(w, (uint)h.RaidOwner); }
            Codec.PutDirection(w, h.Position);
            // Velocity is encoded relative to the position, so the reader must decode the
            // direction first and pass it in.
            Codec.PutVelocity(w, h.Velocity, h.Position);
            w.Put(h.Hp);
        }
        w.Put((ushort)wrecks.Count);
        foreach (var x in wrecks)
        {
            Codec.PutVarUInt(w, (uint)x.Id);
            w.Put((byte)x.Kind);
            Codec.PutDirection(w, x.Position);
            w.Put(x.Heading);
            w.Put((byte)(x.Fresh ? 1 : 0));
        }
        w.Put((ushort)removed.Count);
        foreach (var r in removed) { Codec.PutVarUInt(w, (uint)r.Id); w.Put((byte)r.Why); }
    }

    /// <summary>
    /// The type byte is expected to be consumed already; reading starts at the tick.
    /// </summary>
    public static bool TryReadHostiles(NetDataReader r, out uint tick,
        out List<HostileRecord> strays, out List<WreckRecord> wrecks, out List<RemovalRecord> removed)
    {
        // The outputs are assigned before the try so a rejected packet still leaves empty lists
        // and a zero tick.
        strays = new List<HostileRecord>(); wrecks = new List<WreckRecord>(); removed = new List<RemovalRecord>(); tick = 0;
        try
        {
            tick = r.GetUInt();
            int n = r.GetUShort();
            for (int i = 0; i < n; i++)
            {
                uint tagged = Codec.GetVarUInt(r);
                int id = (int)(tagged >> 1);
                bool first = (tagged & 1) != 0;
                HostileKind kind = 0;
                int owner = 0;
                if (first) { kind = (HostileKind)r.GetByte(); owner = (int)Codec.GetVarUInt(r); }
                var pos = Codec.GetDirection(r);
                var vel = Codec.GetVelocity(r, pos);
                byte hp = r.GetByte();
                // Anything outside the fixed registry is a sender bug or garbage — reject the whole packet.
                if (!HostileCatalog.IsValid(kind)) return false;
                strays.Add(new HostileRecord(id, first, kind, owner, pos, vel, hp));
            }
            int wn = r.GetUShort();
            for (int i = 0; i < wn; i++)
                wrecks.Add(new WreckRecord((int)Codec.GetVarUInt(r), (UnitKind)r.GetByte(),
                    Codec.GetDirection(r), r.GetByte(), (r.GetByte() & 1) != 0));
            int rn = r.GetUShort();
            for (int i = 0; i < rn; i++) removed.Add(new RemovalRecord((int)Codec.GetVarUInt(r), (HostileRemoval)r.GetByte()));
            return true;
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException or InvalidOperationException) { return false; }
    }

    private static void PutRef(NetDataWriter w, CombatRef r) { w.Put((byte)r.Kind); Codec.PutVarUInt(w, (uint)r.Id); }
    private static CombatRef GetRef(NetDataReader r) => new((CombatRefKind)r.GetByte(), (int)Codec.GetVarUInt(r));

    /// <summary>The combat war log, newest kept when trimmed.</summary>
    public static void WriteEvents(NetDataWriter w, uint tick, IReadOnlyList<CombatEventRecord> events)
    {
        w.Reset();
        w.Put((byte)52);
        w.Put(tick);
        // Only the last 255 entries are sent: with 300 events, start is 45 and the count byte is
        // 255.
        int start = Math.Max(0, events.Count - MaxEvents);
        w.Put((byte)(events.Count - start));
        for (int i = start; i < events.Count; i++)
        {
            var e = events[i];
            w.Put((byte)e.Op);
            switch (e.Op)
            {
                case CombatEventOp.Aim or CombatEventOp.Hit:
                    PutRef(w, e.Shooter); PutRef(w, e.Target); break;
                case CombatEventOp.Shell:
                    PutRef(w, e.Shooter); Codec.PutDirection(w, e.Point); w.Put(e.Extra); break;
                case CombatEventOp.Impact:
                    Codec.PutDirection(w, e.Point); w.Put(e.Extra); break;
                // Every op not listed above, Destroyed included, is written with this layout, so a
                // new op needs a case here and in TryReadEvents.
                default: // Destroyed: the target and the direction
                    PutRef(w, e.Target); Codec.PutDirection(w, e.Point); break;
            }
        }
    }

    public static bool TryReadEvents(NetDataReader r, out uint tick, out List<CombatEventRecord> events)
    {
        events = new List<CombatEventRecord>(); tick = 0;
        try
        {
            tick = r.GetUInt();
            int n = r.GetByte();
            for (int i = 0; i < n; i++)
            {
                var op = (CombatEventOp)r.GetByte();
                switch (op)
                {
                    case CombatEventOp.Aim or CombatEventOp.Hit:
                        // The two GetRef calls run left to right, so shooter is read before
                        // target, matching the write order.
                        events.Add(new CombatEventRecord(op, GetRef(r), GetRef(r), Vec3d.Zero)); break;
                    case CombatEventOp.Shell:
                        {
                            var shooter = GetRef(r); var p = Codec.GetDirection(r);
                            events.Add(new CombatEventRecord(op, shooter, default, p, r.GetByte()));
                            break;
                        }
                    case CombatEventOp.Impact:
                        {
                            var p = Codec.GetDirection(r);
                            events.Add(new CombatEventRecord(op, default, default, p, r.GetByte()));
                            break;
                        }
                    case CombatEventOp.Destroyed:
                        {
                            var tgt = GetRef(r); var p = Codec.GetDirection(r);
                            events.Add(new CombatEventRecord(op, default, tgt, p));
                            break;
                        }
                    // Entries carry no length, so an unknown op leaves the rest unreadable and the
                    // whole parcel is refused.
                    default: return false; // unknown op: drop the whole parcel
                }
            }
            return true;
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException or InvalidOperationException) { return false; }
    }

    /// <summary>One feed notice.</summary>
    public static void WriteNotice(NetDataWriter w, CombatNotice n)
    {
        w.Reset();
        w.Put((byte)53);
        w.Put((byte)n.Code);
        // Negative seconds are sent as zero.
        Codec.PutVarUInt(w, (uint)Math.Clamp(n.Second, 0, uint.MaxValue));
        w.Put(n.A); w.Put(n.B);
        Codec.PutCell(w, n.Where);
        w.Put(n.Bearing);
    }

    public static bool TryReadNotice(NetDataReader r, out CombatNotice notice)
    {
        notice = default;
        try
        {
            var code = (CombatNoticeCode)r.GetByte();
            // The reader takes any varint, so this value may exceed what a sender could clamp from
            // its own range.
            long second = Codec.GetVarUInt(r);
            int a = r.GetInt(), b = r.GetInt();
            var where = Codec.GetCell(r);
            // The bearing byte is read after the cell, so the argument order must match the write
            // order.
            notice = new CombatNotice(code, second, a, b, where, r.GetByte());
            return true;
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException or InvalidOperationException) { return false; }
    }
}
