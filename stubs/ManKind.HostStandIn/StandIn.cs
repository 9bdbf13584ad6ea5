// A stand-in for the game's gateway and planet host: accounts in memory and the HTTP routes GatewayClient calls.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ManKind.Net;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.HostStandIn;

/// <summary>The gateway on <see cref="HttpListener"/> (TCP 127.0.0.1:Port) and the planet host on
/// LiteNetLib (UDP 127.0.0.1:Port), one process, accounts kept in memory.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>The starter world the stand-in hosts unless told otherwise.</summary>
    public static readonly string DefaultPlanet = StarterPlanets.Cradle.Id;

    sealed class Account
    {
        public int Id;
        public string Name, Faction;
        public byte[] Salt, Hash;
    }

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly HttpListener _http;
    readonly PlanetHost _planet;
    int _nextId = 1;

    public int Port { get; }
    public string PlanetId => _planet.PlanetId;

    StandIn(HttpListener http, PlanetHost planet, int port)
    {
        _http = http;
        _planet = planet;
        Port = port;
        _ = Serve();
    }

    /// <summary>Starts both servers on <paramref name="port"/> (0: a free one).</summary>
    public static StandIn Start(int port, string planetId)
    {
        var world = Worlds.ById(planetId) ?? throw new ArgumentException($"no planet '{planetId}' in the catalog");
        for (int attempt = 0; ; attempt++)
        {
            int p = port != 0 ? port : FreePort();
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{p}/");
            PlanetHost planet = null;
            try
            {
                http.Start();
                planet = new PlanetHost(world, p);
                return new StandIn(http, planet, p);
            }
            catch (Exception e) when (port == 0 && attempt < 10 && e is HttpListenerException or SocketException or InvalidOperationException)
            {
                planet?.Dispose();
                http.Close();
            }
        }
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        int status;
        object body;
        try { (status, body) = Route(context.Request); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        { (status, body) = Problem(400, "bad request", "the body is not the JSON this route reads"); }
        catch (Exception e)
        { (status, body) = Problem(500, "server error", e.Message); }
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
            context.Response.StatusCode = status;
            context.Response.ContentType = status >= 400 ? "application/problem+json" : "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    static (int, object) Problem(int status, string title, string detail) => (status, new { title, detail });

    (int, object) Route(HttpListenerRequest request)
    {
        string path = request.Url!.AbsolutePath.TrimEnd('/');
        switch (request.HttpMethod, path)
        {
            case ("POST", "/register"): return Register(Read(request));
            case ("POST", "/login"): return Login(Read(request));
            case ("GET", "/server-status"):
                return (200, new { state = ServerStatus.Online, message = "ManKind host stand-in", players = _planet.Online, environments = 1 });
            // No release is published: the stand-in holds no key the game trusts.
            case ("GET", "/client/release"): return Problem(404, "not found", "no client release is published here");
            case (_, "/register" or "/login" or "/server-status" or "/client/release"): return Problem(405, "method not allowed", path);
            default: return Problem(404, "not found", path);
        }
    }

    static JsonElement Read(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        using var document = JsonDocument.Parse(reader.ReadToEnd());
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException();
        return document.RootElement.Clone();
    }

    static string Text(JsonElement body, string name) =>
        body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 50_000, HashAlgorithmName.SHA256, 32);

    (int, object) Register(JsonElement body)
    {
        string name = Text(body, "name")?.Trim(), password = Text(body, "password"), faction = Text(body, "faction_id") ?? FactionCatalog.HavenId;
        if (string.IsNullOrEmpty(name) || name.Length > 32 || string.IsNullOrEmpty(password))
            return Problem(400, "bad request", "a name of 1 to 32 characters and a password are needed");
        if (FactionCatalog.All.All(f => f.Id != faction))
            return Problem(400, "bad request", $"no faction '{faction}'");
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Hash(password, salt);
        lock (_accounts)
        {
            if (_accounts.ContainsKey(name)) return Problem(409, "conflict", "that name is taken");
            var account = new Account { Id = _nextId++, Name = name, Faction = faction, Salt = salt, Hash = hash };
            _accounts[name] = account;
            return (201, new { playerId = account.Id, name = account.Name });
        }
    }

    (int, object) Login(JsonElement body)
    {
        string name = Text(body, "name")?.Trim() ?? "", password = Text(body, "password") ?? "";
        Account account;
        lock (_accounts) _accounts.TryGetValue(name, out account);
        // One answer for an unknown name and a wrong password, as GatewayException documents.
        if (account is null || !CryptographicOperations.FixedTimeEquals(Hash(password, account.Salt), account.Hash))
            return Problem(401, "unauthorized", "wrong name or password");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var key = SessionKey.Generate();
        _planet.Admit(account.Id, account.Name, account.Faction, token, key);
        return (200, new
        {
            playerId = account.Id, name = account.Name, environment = _planet.PlanetId,
            host = "127.0.0.1", port = Port, token, sessionKey = key.Base64,
        });
    }

    public void Dispose()
    {
        _http.Close();
        _planet.Dispose();
    }
}
