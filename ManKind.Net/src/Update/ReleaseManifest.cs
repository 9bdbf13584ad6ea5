using System.Text.Json;

namespace ManKind.Net.Update;

/// <summary>One file a release carries: where it goes, what it hashes to and how long it is.</summary>
public sealed record ReleaseFile(string Path, string Sha256, long Size);

/// <summary>
/// What a release is: its build, its version, the game's executable, the update helper and every
/// file, as the JSON bytes <see cref="ReleaseSigning" /> signs.
/// </summary>
public sealed class ReleaseManifest
{
    /// <summary>The one manifest format this build reads and writes.</summary>
    public const int CurrentFormat = 1;

    public int Build { get; }
    public string Version { get; }

    /// <summary>The file the game is started from, one of <see cref="Files" />.</summary>
    public string Executable { get; }

    /// <summary>The update helper, one of <see cref="Files" />.</summary>
    public string Updater { get; }

    /// <summary>Every file of the release, in the order the manifest lists them.</summary>
    public IReadOnlyList<ReleaseFile> Files { get; }

    /// <summary>The bytes of every file together.</summary>
    public long TotalSize { get; }

    public ReleaseManifest(int build, string version, string executable, string updater, IEnumerable<ReleaseFile> files)
    {
        if (build < 1) throw new ReleaseException($"manifest: build {build}");
        if (VersionProblem(version) is { } versionProblem)
            throw new ReleaseException($"manifest: version \"{version}\": {versionProblem}");

        var list = files.ToList();
        // Paths differing only in case are one file on Windows, so they are refused together.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in list)
        {
            if (ReleasePaths.Problem(file.Path, false) is { } pathProblem)
                throw new ReleaseException($"manifest: bad path \"{file.Path}\": {pathProblem}");
            if (!ReleaseHash.IsValid(file.Sha256))
                throw new ReleaseException($"manifest: \"{file.Path}\": its sha256 is not 64 lower-case hex digits");
            if (file.Size < 0) throw new ReleaseException($"manifest: \"{file.Path}\": a negative size");
            if (!seen.Add(file.Path)) throw new ReleaseException($"manifest: \"{file.Path}\" is listed twice");
        }
        // Both are started from the install folder, so both must be files the release puts there.
        if (!list.Any(f => f.Path == executable)) throw new ReleaseException($"manifest: the executable \"{executable}\" is not one of its files");
        if (!list.Any(f => f.Path == updater)) throw new ReleaseException($"manifest: the updater \"{updater}\" is not one of its files");

        Build = build;
        Version = version;
        Executable = executable;
        Updater = updater;
        Files = list.AsReadOnly();
        TotalSize = list.Sum(f => f.Size);
    }

    /// <summary>Why a version string is not one a release may carry, or null when it is.</summary>
    public static string? VersionProblem(string version)
    {
        return string.IsNullOrWhiteSpace(version) ? "empty" : null;
    }

    /// <summary>Reads a manifest, or throws <see cref="ReleaseException" />.</summary>
    public static ReleaseManifest Parse(ReadOnlySpan<byte> utf8Json)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(utf8Json.ToArray()); }
        catch (JsonException e) { throw new ReleaseException("manifest: not JSON", e); }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new ReleaseException("manifest: not a JSON object");
            int format = Int(root, "format");
            if (format != CurrentFormat) throw new ReleaseException($"manifest: format {format}, this game reads {CurrentFormat}");
            if (!root.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array)
                throw new ReleaseException("manifest: \"files\" is missing or not a list");

            var list = new List<ReleaseFile>();
            foreach (var item in files.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) throw new ReleaseException("manifest: a file entry is not a JSON object");
                list.Add(new ReleaseFile(Str(item, "path"), Str(item, "sha256"), Long(item, "size")));
            }
            return new ReleaseManifest(Int(root, "build"), Str(root, "version"), Str(root, "executable"), Str(root, "updater"), list);
        }
    }

    /// <summary>The manifest as JSON: the same manifest always gives the same bytes.</summary>
    public byte[] ToJsonBytes()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("format", CurrentFormat);
            writer.WriteNumber("build", Build);
            writer.WriteString("version", Version);
            writer.WriteString("executable", Executable);
            writer.WriteString("updater", Updater);
            writer.WriteStartArray("files");
            foreach (var file in Files)
            {
                writer.WriteStartObject();
                writer.WriteString("path", file.Path);
                writer.WriteString("sha256", file.Sha256);
                writer.WriteNumber("size", file.Size);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>A whole number field of a JSON object, or <see cref="ReleaseException" />.</summary>
    public static int Int(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i)
            ? i : throw new ReleaseException($"\"{name}\" is missing or not a whole number");

    /// <summary>A 64-bit whole number field of a JSON object, or <see cref="ReleaseException" />.</summary>
    public static long Long(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l)
            ? l : throw new ReleaseException($"\"{name}\" is missing or not a whole number");

    /// <summary>A string field of a JSON object, or <see cref="ReleaseException" />.</summary>
    public static string Str(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : throw new ReleaseException($"\"{name}\" is missing or not a string");
}
