namespace ManKind.Net.Update;

using System.Text.Json.Serialization;

/// <summary>
/// What an update attempt came to.
/// </summary>
public sealed record ApplyResult(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("build")] int Build,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("files")] int Files,
    [property: JsonPropertyName("error")] string Error,
    [property: JsonPropertyName("at")] DateTimeOffset At)
{
    /// <summary>
    /// These optional details sit outside the constructor. A result read back without them gets
    /// null or false.
    /// </summary>
    [JsonPropertyName("file")] public string? File { get; init; }

    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    [JsonPropertyName("inUse")]
    public bool InUse { get; init; }

    [JsonPropertyName("restored")]
    public bool Restored { get; init; }

    /// <summary>The run that wrote this mended what it ran from, and will run again to finish.</summary>
    [JsonPropertyName("repair")]
    public bool Repair { get; init; }

    // Written before the first file is swapped; read back, the update was cut off part-way.
    [JsonPropertyName("interrupted")]
    public bool Interrupted { get; init; }
}
