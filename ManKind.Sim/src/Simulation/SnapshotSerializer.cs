/*
 * Converts a PlanetSnapshot to compact JSON, as UTF-8 bytes or a string, and back, with one shared
 * options object for every path.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ManKind.Sim.Simulation;

/// <summary>Canonical deterministic JSON snapshot: everything that defines world state.</summary>
public static class SnapshotSerializer
{
    /// <summary>
    /// Enums go out by name, not number.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    public static byte[] ToBytes(PlanetSnapshot s) => JsonSerializer.SerializeToUtf8Bytes(s, Options);

    /// <summary>
    /// A JSON null yields InvalidDataException.
    /// </summary>
    public static PlanetSnapshot FromBytes(ReadOnlySpan<byte> data) =>
        JsonSerializer.Deserialize<PlanetSnapshot>(data, Options) ?? throw new InvalidDataException("empty snapshot");

    public static string ToJson(PlanetSnapshot s) => JsonSerializer.Serialize(s, Options);

    /// <summary>
    /// Deep copy via a byte round trip.
    /// </summary>
    public static PlanetSnapshot Clone(PlanetSnapshot s) => FromBytes(ToBytes(s));
}
