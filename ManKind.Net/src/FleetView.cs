/*
 * Encodes a fleet snapshot (its ships and charted system ids) into one message tagged with marker
 * byte 61, and decodes it back with strict checks. TryRead reads the fields in exactly the order
 * Write puts them, so a change to one must be matched in the other. Malformed, out-of-range or
 * trailing input makes TryRead return false instead of throwing.
 */
using System.IO;
using LiteNetLib.Utils;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;

namespace ManKind.Net;

public sealed record FleetViewInfo(
    IReadOnlyList<FleetShipView> Ships, IReadOnlyList<string> ChartedSystems);

public static class FleetCodec
{
    public static void Write(NetDataWriter writer, FleetViewInfo view)
    {
        // Both counts are sent as ushort, so longer lists are refused rather than silently
        // truncated.
        if (view.Ships.Count > ushort.MaxValue ||
            view.ChartedSystems.Count > ushort.MaxValue) throw new InvalidDataException("Fleet too large.");
        // Reset drops earlier contents, so afterwards the writer holds only this message.
        writer.Reset();
        writer.Put((byte)61);
        writer.Put((ushort)view.Ships.Count);
        foreach (FleetShipView ship in view.Ships)
        {
            writer.Put(ship.Hull); writer.Put((byte)ship.Kind); writer.Put(ship.Environment);
            writer.Put(ship.State); writer.Put(ship.Revision); writer.Put(ship.StationId);
        }
        writer.Put((ushort)view.ChartedSystems.Count);
        foreach (string system in view.ChartedSystems) writer.Put(system);
    }
    public static bool TryRead(ReadOnlySpan<byte> bytes, out FleetViewInfo? view)
    {
        // view stays null on every false return, including the caught reader exceptions.
        view = null;
        try
        {
        NetDataReader reader = new(bytes.ToArray());
        if (reader.GetByte() != 61) return false;
        int ship_count = reader.GetUShort();
        // Each ship takes at least 18 bytes, so a count the remaining bytes cannot hold is refused
        // before the list is sized from it; with 36 bytes left, at most 2 ships pass.
        if (ship_count > reader.AvailableBytes / 18) return false;
        List<FleetShipView> ships = new(ship_count); HashSet<int> hulls = new();
        for (int a = 0; a < ship_count; a++)
        {
            FleetShipView ship = new(reader.GetInt(), (HullKind)reader.GetByte(), reader.GetString(128),
                reader.GetByte(), reader.GetLong(), reader.GetString(128));
            // Hulls must be positive and unique within the message, the kind and environment must
            // resolve, State must be 0 to 3, and Revision must not be negative.
            if (ship.Hull <= 0 || !hulls.Add(ship.Hull) || !HullCatalog.IsValid(ship.Kind) ||
                StarSystems.Of(ship.Environment) is null ||
                ship.State > 3 || ship.Revision < 0) return false;
            ships.Add(ship);
        }
        int chart_count = reader.GetUShort();
        if (chart_count > reader.AvailableBytes / 2) return false;
        List<string> charted = new(chart_count);
        for (int a = 0; a < chart_count; a++)
        {
            string system = reader.GetString(128);
            if (StarSystems.ById(system) is null || charted.Contains(system)) return false;
            charted.Add(system);
        }
        // Leftover bytes mean the input does not match this layout, so the whole read fails.
        if (reader.AvailableBytes != 0) return false;
        view = new FleetViewInfo(ships, charted);
        return true;
        }
        catch (Exception error) when (error is ArgumentException or IndexOutOfRangeException or
            InvalidOperationException) { return false; }
    }
}
