using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ManKind.Net.Update;

namespace ManKind.Net;

/// <summary>
/// The client's handle on the public HTTPS gateway: register, log in, read the client release, and
/// a verified download session (<see cref="Downloader"/>).
/// </summary>
public sealed class GatewayClient : IDisposable
{
    private const long MaxManifestBytes = 16 * 1024 * 1024;

    private readonly HttpClientHandler _handler;
    private readonly HttpClient _http;
    private readonly HttpClient _downloads;

    /// <param name="baseUrl">The gateway's public URL, e.g. <c>https://manage.example.com</c> —
    /// the host must be the certificate's name, because that is what TLS verifies.</param>
    /// <param name="pinSha256">Pin the server certificate to SHA-256 of its DER bytes, as hex
    /// (colons allowed), instead of the platform's root store.</param>
    /// <param name="timeout">Per-request timeout, so a dead gateway fails the form instead of hanging
    /// it — the downloads client gets none, because a download is allowed as long as it needs to flow.</param>
    public GatewayClient(
        string baseUrl,
        string? pinSha256 = null,
        TimeSpan? timeout = null)
    {
        _handler = new HttpClientHandler();
        if (!string.IsNullOrEmpty(pinSha256))
        {
            // "ab:CD:01" becomes "ABCD01", so colon-separated and lowercase pins compare equal to
            // the computed hash.
            var pin = pinSha256.Replace(":", "").ToUpperInvariant();
            // Pinning replaces chain and name checks entirely: any certificate whose SHA-256 hex
            // matches is accepted and every other one fails, even one the root store would trust.
            // Convert.ToHexString yields uppercase, which is why the pin is uppercased.
            _handler.ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                cert is not null
                && Convert.ToHexString(SHA256.HashData(cert.RawData)) == pin;
        }
        // Both clients share one handler, and therefore the pin, so neither may dispose it;
        // Dispose releases it last, after both clients.
        _http = new HttpClient(_handler, disposeHandler: false)
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = timeout ?? TimeSpan.FromSeconds(15),
        };
        // A per-request timeout would cut off a large download that is still flowing, so this
        // client waits indefinitely.
        _downloads = new HttpClient(_handler, disposeHandler: false)
        {
            BaseAddress = _http.BaseAddress,
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    private sealed record RegisterBody(int PlayerId, string Name);

    /// <summary>
    /// Creates an account and returns its new player id.
    /// </summary>
    public async Task<int> RegisterAsync(
        string name,
        string password,
        string factionId = "haven")
    {
        using var resp = await _http.PostAsJsonAsync(
            "/register",
            new { name, password, faction_id = factionId });
        // Only 201 counts as success here; any other 2xx is turned into a GatewayException as
        // well.
        if (resp.StatusCode != HttpStatusCode.Created)
            throw await GatewayException.From(resp);
        var body = await resp.Content.ReadFromJsonAsync<RegisterBody>();
        // A body of JSON null makes this throw NullReferenceException rather than a
        // GatewayException.
        return body!.PlayerId;
    }

    /// <summary>
    /// Exchanges credentials for a login result. Passing the client's release report and a
    /// faction sends them along in the same request.
    /// </summary>
    public async Task<LoginResult> LoginAsync(
        string name,
        string password,
        ClientReport? client = null,
        string? factionId = null)
    {
        object body = new
        {
            name,
            password,
            client,
            faction_id = factionId,
        };
        using var resp = await _http.PostAsJsonAsync("/login", body);
        if (!resp.IsSuccessStatusCode) throw await GatewayException.From(resp);
        return (await resp.Content.ReadFromJsonAsync<LoginResult>())!;
    }

    /// <summary>
    /// The newest verified release, or <c>null</c> if the gateway has not published one
    /// yet — absence is a third state rather than an error. See <see cref="ReleaseVerifier"/>.
    /// </summary>
    /// <param name="verifier">The verifier to check against, defaulting to
    /// <see cref="ReleaseVerifier.Trusted"/>.</param>
    public async Task<VerifiedRelease?> GetReleaseAsync(
        ReleaseVerifier? verifier = null,
        CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync(
            "/client/release", HttpCompletionOption.ResponseHeadersRead, ct);
        // A 404 is read as "no release published" and returns null, which is checked before the
        // general failure test.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        if (!resp.IsSuccessStatusCode) throw await GatewayException.From(resp);
        // Refuse an oversized manifest before buffering it rather than after.
        if (resp.Content.Headers.ContentLength is > MaxManifestBytes)
            throw new ReleaseException(
                $"the server's release.json is larger than {MaxManifestBytes} bytes");
        byte[] bytes;
        using (var stream = await resp.Content.ReadAsStreamAsync(ct))
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[64 * 1024];
            int n;
            while ((n = await stream.ReadAsync(chunk, ct)) > 0)
            {
                buffer.Write(chunk, 0, n);
                // Stopping just past the cap still hands over more than MaxManifestBytes, so the
                // verifier sees a body longer than any allowed manifest instead of a silently cut
                // one that might still parse. This covers servers that send no Content-Length or
                // state a false one.
                if (buffer.Length > MaxManifestBytes)
                    break;
            }
            bytes = buffer.ToArray();
        }
        // The raw bytes go to the verifier unparsed, so whatever it checks is taken over exactly
        // what arrived.
        return (verifier ?? ReleaseVerifier.Trusted).Verify(bytes);
    }

    /// <summary>
    /// A download session against the same gateway, sharing the pinned handler. It uses the
    /// downloads client, which has no timeout. See <see cref="UpdateDownloader"/>.
    /// </summary>
    public UpdateDownloader Downloader(string installDir) =>
        new(_downloads, installDir);

    /// <summary>
    /// The gateway's server status. A refusal or an empty answer throws a
    /// <see cref="GatewayException"/>.
    /// </summary>
    public async Task<ServerStatus?> GetServerStatusAsync(
        CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync("/server-status", ct);
        if (!resp.IsSuccessStatusCode) throw await GatewayException.From(resp);
        return await resp.Content.ReadFromJsonAsync<ServerStatus>(ct)
            ?? throw new GatewayException(resp.StatusCode, "the gateway sent no status");
    }

    public void Dispose()
    {
        _downloads.Dispose();
        _http.Dispose();
        _handler.Dispose();
    }
}

/// <summary>
/// A refusal from the gateway. A 401 does not distinguish "wrong password" from
/// "no such account", so probing cannot learn which names exist.
/// </summary>
public sealed class GatewayException : Exception
{
    public HttpStatusCode Status { get; }
    public string? Code { get; }

    internal GatewayException(HttpStatusCode status, string message, string? code = null)
        : base(message)
    {
        Status = status;
        Code = code;
    }

    /// <summary>
    /// Both the 428 status and the "faction_required" code must be present; another 428 does not
    /// qualify.
    /// </summary>
    public bool FactionSelectionRequired =>
        Status == HttpStatusCode.PreconditionRequired && Code == "faction_required";

    /// <summary>
    /// The gateway answered 426 Upgrade Required.
    /// </summary>
    public bool UpgradeRequired => Status == HttpStatusCode.UpgradeRequired;

    internal static async Task<GatewayException> From(HttpResponseMessage resp)
    {
        // The body is read once, up front, because it feeds both the reason and the code.
        var body = await resp.Content.ReadAsStringAsync();

        // Identity, conflict and rate refusals get a fixed message; anything else shows the
        // reason the body gives, or the bare status. A structured body may also carry a code.
        string? code = null;
        // For 401, 409 and 429 the body's own reason is never shown, so one name cannot be told
        // apart from another by its wording.
        string reason = resp.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "wrong name or password",
            HttpStatusCode.Conflict => "that name is taken",
            HttpStatusCode.TooManyRequests => "too many attempts, wait a minute",
            _ => Reason(body, resp.Content.Headers.ContentType?.MediaType)
                ?? resp.StatusCode.ToString(),
        };
        // A code is picked up for every status, fixed-message ones included; a body that is not
        // JSON simply leaves it null.
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("code", out var value)
                && value.ValueKind == JsonValueKind.String)
                code = value.GetString();
        }
        catch (JsonException) { }

        return new GatewayException(resp.StatusCode, reason, code);
    }

    /// <summary>
    /// The human reason a refusal body carries, or <c>null</c> if it has none.
    /// </summary>
    internal static string? Reason(string body, string? mediaType)
    {
        var trimmed = body.Trim();
        if (trimmed.Length == 0) return null;

        // A ProblemDetails answer has its human reason in "detail"; "title" is a fixed
        // category per status, so it is only a fallback. As a JSON string body, the whole
        // reason is the body. A JSON object with neither has no reason at all.
        try
        {
            using var document = JsonDocument.Parse(trimmed);
            var root = document.RootElement;
            // A JSON string body such as "\"banned\"" yields "banned"; an empty or blank string
            // yields null.
            if (root.ValueKind == JsonValueKind.String) return Nonempty(root.GetString());
            if (root.ValueKind == JsonValueKind.Object)
            {
                // "detail" is tried before "title", and a blank "detail" falls through to "title".
                foreach (var key in new[] { "detail", "title" })
                {
                    if (root.TryGetProperty(key, out var member)
                        && member.ValueKind == JsonValueKind.String
                        && Nonempty(member.GetString()) is { } detail)
                        return detail;
                }
                // Without this return, a JSON object with no usable reason would fall through and
                // have its raw JSON shown.
                return null;
            }
        }
        catch (JsonException) { }

        // Plain text is shown as it is; an HTML page is never printed.
        return mediaType == "text/html" ? null : trimmed;
    }

    internal static string? Nonempty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>
/// Remembers, per key, the last value recorded for a Haven notice, kept in a tab-separated
/// line-per-entry file so that it survives a restart.
/// </summary>
public sealed class HavenNoticesSeen
{
    private readonly string? _path;
    private readonly Dictionary<string, long> _refundNamed = new(StringComparer.Ordinal);

    public HavenNoticesSeen(string? path = null)
    {
        _path = path;
        if (path is null)
            return;

        // A missing file is the common case rather than damage; an unreadable one stays silent.
        try
        {
            if (!File.Exists(path))
                return;
            foreach (var line in File.ReadAllLines(path))
            {
                // The last tab separates key from value, so a key that contains tabs still loads.
                // split > 0 skips lines that have an empty key.
                var split = line.LastIndexOf('\t');
                if (split > 0
                    && long.TryParse(
                        line[(split + 1)..],
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var refundNamed))
                    _refundNamed[line[..split]] = refundNamed;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static string Key(string server, int playerId, HavenView h) =>
        $"{server.Trim().TrimEnd('/').ToLowerInvariant()}|{playerId}|{(int)h.Graduation}|{h.GiftLimitEndsUnixMs}";

    public bool TryGet(string key, out long refundNamed) =>
        _refundNamed.TryGetValue(key, out refundNamed);

    public void Set(string key, long refundNamed)
    {
        // Recording an unchanged value is skipped so the file does not gain a duplicate line each
        // time.
        if (_refundNamed.TryGetValue(key, out var have) && have == refundNamed)
            return;
        _refundNamed[key] = refundNamed;
        // A key with a line break in it cannot survive a line-per-entry file; otherwise
        // append one line rather than rewriting the file.
        if (_path is null || key.Contains('\n') || key.Contains('\r'))
            return;
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (dir is { Length: > 0 }) Directory.CreateDirectory(dir);
            // Write failures are swallowed, so the memory copy can be ahead of the file; after a
            // restart the notice may show again.
            File.AppendAllText(
                _path,
                key + "\t"
                + refundNamed.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
