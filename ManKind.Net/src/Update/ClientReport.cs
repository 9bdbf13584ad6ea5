using System.Text.Json.Serialization;

namespace ManKind.Net.Update;

/// <summary>What the eligibility check thought of one connection's installed client, in a form that survives writing to disk.</summary>
public sealed record ClientCheckReport(
    [property: JsonPropertyName("build")] int Build,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("missing")] int Missing,
    [property: JsonPropertyName("differing")] IReadOnlyList<string> Differing);

/// <summary>
/// What the running server knows about the client it shipped to one connection, for the operator's website.
/// </summary>
public sealed record ClientReport(
    [property: JsonPropertyName("build")] int Build,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("check")] ClientCheckReport? Check)
{
    /// <summary>Most file paths that will be sent, however many differ.</summary>
    public const int MaxDiffering = 50;

    /// <summary>The version a development build reports.</summary>
    public const string DevelopmentVersion = "development";

    /// <summary>What an installation that carries no record shows.</summary>
    public const string NoVersion = "none";

    /// <summary>The report a development build gives.</summary>
    public static ClientReport Development { get; } = new(0, DevelopmentVersion, new ClientCheckReport(0, false, 0, []));

    /// <summary>Describes what the installed client was and what the check found of it.</summary>
    /// <param name="installed">The installation's record, or <see langword="null"/> when it carries none or the check never ran.</param>
    /// <param name="check">The check of that installation, or <see langword="null"/> when it never ran.</param>
    public static ClientReport From(VerifiedRelease? installed, InstallCheckResult? check) => new(
        installed?.Build ?? 0,
        installed?.Version ?? NoVersion,
        check == null ? null : new ClientCheckReport(
            check.Build,
            check.IsClean,
            check.Missing.Count,
            check.Differing.Concat(check.Unreadable).Select(f => f.Path).Take(MaxDiffering).ToList().AsReadOnly()));
}
