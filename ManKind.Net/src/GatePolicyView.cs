/*
 * Carries one flag saying whether test closures are open. It is written as marker 0xA8 followed by
 * a 0 or 1 byte, and read back as an optional message suffix.
 */
using System.IO;
using LiteNetLib.Utils;
using ManKind.Sim.Simulation;

namespace ManKind.Net;

public readonly record struct GatePolicyView(bool TestClosuresOpen)
{
    internal const byte Marker = 0xA8;
    public static GatePolicyView From(bool requested, HavenGateRecord gate) =>
        new(requested && gate.LiveFrom == 0);
    public void Write(NetDataWriter writer) { writer.Put(Marker); writer.Put((byte)(TestClosuresOpen ? 1 : 0)); }
    internal static GatePolicyView? ReadOptional(NetDataReader reader, bool allowStationAccount = false)
    {
        if (reader.AvailableBytes == 0) return null;
        // In this mode a different next byte means no suffix, so the reader is left unconsumed.
        if (allowStationAccount && reader.PeekByte() != Marker) return null;
        if (reader.AvailableBytes < 2 || reader.GetByte() != Marker) throw new InvalidDataException("Invalid gate policy suffix.");
        byte state = reader.GetByte();
        if (state > 1) throw new InvalidDataException("Invalid gate policy state.");
        return new GatePolicyView(state != 0);
    }
}
