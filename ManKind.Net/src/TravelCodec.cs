using System;
namespace ManKind.Net;
public static class TravelCodec
{
    static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    public static bool TryRead(ReadOnlySpan<byte> packet, out int request, out string destination, out bool acceptsEarlyGraduation, out int hull)
    {
        request = 0; destination = ""; acceptsEarlyGraduation = false; hull = 1;
        if (packet.Length < 7 || packet[0] != 13) return false;
        request = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(1,4));
        var byteLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(packet.Slice(5,2));
        // The length field counts one more than the text bytes, so 0 and 1 both mean empty. A
        // field of 6 gives 5 text bytes and a 12-, 13- or 17-byte packet (flag, then hull).
        var textLength = Math.Max(0,byteLength-1); var minimum = 7+textLength;
        if (packet.Length!=minimum && packet.Length!=minimum+1 && packet.Length!=minimum+5) return false;
        // The optional flag byte may only be 0 or 1.
        if (packet.Length>minimum && packet[minimum]!=0 && packet[minimum]!=1) return false;
        try { destination = Utf8.GetString(packet.Slice(7,textLength)); } catch (System.Text.DecoderFallbackException) { return false; }
        // Old clients have no event-flags byte, so they cannot consent to early graduation.
        acceptsEarlyGraduation = packet.Length>minimum && packet[minimum]==1;
        // Clients that name no hull address their first ship; a named hull must be positive.
        if (packet.Length==minimum+5) hull = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(packet.Slice(minimum+1,4));
        return hull > 0;
    }
}
