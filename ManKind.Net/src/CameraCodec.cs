/*
 * Builds and parses the camera packets and the shared encoding of a camera place. WriteTo and
 * WriteAt reset the writer and put a message-type byte, followed either by the request and
 * environment or by a pose. TryReadTo and TryReadAt return false instead of throwing on malformed
 * input or leftover bytes. WritePlace and ReadPlace both pass the place through Clamp, which
 * refuses unknown environments and impossible combinations and pulls each numeric field into
 * range. Encoded and decoded places therefore obey the same limits.
 */
using System.IO;
using LiteNetLib.Utils;
using ManKind.Sim.Grid;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Net;

/// <summary>
/// Decoded CameraTo request: the request number and the environment name exactly as read.
/// </summary>
public readonly record struct CameraToInfo(int Request, string Environment);

/// <summary>Camera packets and the raw <see cref="CameraPlace"/> pose encoding.</summary>
public static class CameraCodec
{
    /// <summary>
    /// Written before every pose so ReadPlace can refuse a stream that is not positioned at one.
    /// </summary>
    public const byte Marker = 177;

    public static void WriteTo(NetDataWriter writer, int request, string environment)
    {
        // Resetting makes the writer hold exactly this one packet.
        writer.Reset();
        writer.Put((byte)MsgType.CameraTo);
        writer.Put(request);
        writer.Put(environment);
    }

    public static bool TryReadTo(ReadOnlySpan<byte> bytes, out CameraToInfo move)
    {
        move = default;
        try
        {
            NetDataReader reader = new(bytes.ToArray());
            if (reader.GetByte() != (byte)MsgType.CameraTo) return false;
            int request = reader.GetInt();
            string environment = reader.GetString(128);
            // Trailing bytes or a blank environment mark the packet as malformed.
            if (reader.AvailableBytes != 0 || string.IsNullOrWhiteSpace(environment)) return false;
            move = new CameraToInfo(request, environment);
            return true;
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidOperationException) { return false; }
    }

    public static void WriteAt(NetDataWriter writer, CameraPlace place)
    {
        writer.Reset();
        writer.Put((byte)MsgType.CameraAt);
        WritePlace(writer, place);
    }

    public static bool TryReadAt(ReadOnlySpan<byte> bytes, out CameraPlace? place)
    {
        place = null;
        try
        {
            NetDataReader reader = new(bytes.ToArray());
            if (reader.GetByte() != (byte)MsgType.CameraAt) return false;
            place = ReadPlace(reader);
            // The whole span must be the pose; leftover bytes make the read fail.
            return reader.AvailableBytes == 0;
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or InvalidOperationException
            or InvalidDataException)
        {
            place = null;
            return false;
        }
    }

    /// <summary>One camera pose, clamped before it is written.</summary>
    public static void WritePlace(NetDataWriter writer, CameraPlace place)
    {
        // Clamping comes first, so the wire never carries an out-of-range or refused place; Clamp
        // throws before the marker is put, so nothing is written for an invalid place.
        place = Clamp(place);
        writer.Put(Marker);
        writer.Put(place.Environment);
        // Kind byte: 1 for a space pose, 2 for a planet cell with its radius, 0 for neither;
        // ReadPlace switches on the same values.
        if (place.Space is { } pose)
        {
            writer.Put((byte)1);
            writer.Put(pose.Target.X);
            writer.Put(pose.Target.Y);
            writer.Put(pose.Target.Z);
            writer.Put(pose.Distance);
            writer.Put(pose.Pitch);
            writer.Put(pose.Yaw);
        }
        else if (place.PlanetCell is { } cell)
        {
            writer.Put((byte)2);
            Codec.PutCell(writer, cell);
            writer.Put(place.Radius);
        }
        else writer.Put((byte)0);
    }

    /// <summary>The place a decoded pose resolves to, clamped the same way encoding clamps it.</summary>
    public static CameraPlace ReadPlace(NetDataReader reader)
    {
        if (reader.GetByte() != Marker) throw new InvalidDataException("Missing camera pose.");
        string environment = reader.GetString(128);
        byte kind = reader.GetByte();
        // C# evaluates arguments left to right, so the GetDouble calls read X, Y, Z, distance,
        // pitch and yaw in the order WritePlace put them.
        CameraPlace place = kind switch
        {
            0 => new CameraPlace(environment, default, default, 0f),
            1 => new CameraPlace(environment, new CameraPose(new Vec3d(
                    reader.GetDouble(), reader.GetDouble(), reader.GetDouble()), reader.GetDouble(),
                    reader.GetDouble(), reader.GetDouble()), default, 0f),
            2 => new CameraPlace(environment, default, Codec.GetCell(reader), reader.GetFloat()),
            _ => throw new InvalidDataException("Invalid camera pose kind."),
        };
        return Clamp(place);
    }

    /// <summary>What one player's camera legitimately is: pose finite and inside the environment's
    /// bounds, the cell on a real face, the radius positive. Every field is clamped or refused.</summary>
    public static CameraPlace Clamp(CameraPlace place)
    {
        StarSystemDef system = StarSystems.Of(place.Environment) ?? throw new InvalidDataException("Unknown camera environment.");
        if (place.Space is { } pose)
        {
            // Space poses are cell-free; a cell, a non-finite axis or a non-space environment is refused.
            if (place.PlanetCell is not null || !(StarSystems.IsSpace(place.Environment) && double.IsFinite(pose.Target.X) &&
                                                  double.IsFinite(pose.Target.Y) && double.IsFinite(pose.Target.Z) &&
                                                  double.IsFinite(pose.Distance) && double.IsFinite(pose.Pitch) && double.IsFinite(pose.Yaw)))
                throw new InvalidDataException("Invalid space camera pose.");
            SpaceLayout layout = SpaceLayout.Of(system);
            double bound = layout.BoundsHalfSide;
            // IEEERemainder wraps yaw into about -π..π, so 7.0 becomes about 0.717; pitch stays
            // within 0.1..1.1 and distance within 8000..1.2e6.
            CameraPose clamped = pose with
            {
                Target = new Vec3d(Math.Clamp(pose.Target.X, -bound, bound), Math.Clamp(pose.Target.Y, -bound, bound), Math.Clamp(pose.Target.Z, -bound, bound)),
                Distance = Math.Clamp(pose.Distance, 8000, 1.2e6),
                Pitch = Math.Clamp(pose.Pitch, 0.1, 1.1),
                Yaw = Math.IEEERemainder(pose.Yaw, Math.Tau),
            };
            // The layout rebuilds the returned pose from the clamped values, and the radius is
            // zeroed because only planet places use it.
            return place with { Space = layout.Camera(clamped.Target, clamped.Distance, clamped.Pitch, clamped.Yaw), Radius = 0f };
        }
        if (place.PlanetCell is { } cell)
        {
            // A cell in a space environment, a face out of the cube or a non-finite radius is refused.
            if (StarSystems.IsSpace(place.Environment) || (int)cell.Face > 5 || !float.IsFinite(place.Radius)) throw new InvalidDataException("Invalid planet camera pose.");
            PlanetDefinition world = Worlds.ById(place.Environment) ?? throw new InvalidDataException("Unknown planet camera.");
            int side = Math.Max(2, (int)Math.Round(world.Radius * Math.PI / 2.0 / world.CellSize));
            return place with { PlanetCell = new CellId(cell.Face, Math.Clamp(cell.I, 0, side - 1), Math.Clamp(cell.J, 0, side - 1)), Radius = Math.Clamp(place.Radius, 1f, 10_000_000f) };
        }
        // A place with neither pose nor cell keeps only its environment, and its radius is zeroed.
        return place with { Radius = 0f };
    }
}
