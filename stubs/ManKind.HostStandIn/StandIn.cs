// A stand-in for the game's gateway and hosts: accounts and profiles in memory, the HTTP routes GatewayClient
// calls, and the environments players reach, each made when first needed.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ManKind.Net;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.HostStandIn;

/// <summary>The gateway on <see cref="HttpListener"/> (TCP 127.0.0.1:Port) and the starting planet's host on
/// LiteNetLib (UDP 127.0.0.1:Port), one process, accounts and profiles kept in memory. Each other
/// environment (a system's space, another planet) gets its own host on a free UDP port when a player
/// first travels there.</summary>
public sealed class StandIn : IDisposable
{
    /// <summary>The starter world the stand-in hosts unless told otherwise.</summary>
    public static readonly string DefaultPlanet = StarterPlanets.Cradle.Id;
    /// <summary>The stand-in's opening stake for a new player: credits, and settlers aboard the ship.</summary>
    const long StartCredits = 5000;
    const int StartSettlers = 20;

    sealed class Account
    {
        public int Id;
        public string Name, Faction;
        public byte[] Salt, Hash;
    }

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly HttpListener _http;
    readonly object _gate = new();
    readonly Dictionary<int, PlayerProfile> _profiles = new();
    readonly Dictionary<string, Host> _hosts = new(StringComparer.Ordinal);
    readonly string _planetId;
    int _nextId = 1;

    public int Port { get; }
    public string PlanetId => _planetId;

    StandIn(HttpListener http, PlanetDefinition planet, int port)
    {
        _http = http;
        _planetId = planet.Id;
        Port = port;
        _hosts[planet.Id] = new PlanetHost(this, _gate, planet, port);
        _ = Serve();
    }

    /// <summary>The player's profile, carried with them between environments.</summary>
    internal PlayerProfile Profile(int playerId) { lock (_gate) return _profiles[playerId]; }

    /// <summary>The host of an environment, made the first time: a planet of the catalog or a
    /// system's space; null for anything else.</summary>
    internal Host HostFor(string environment)
    {
        lock (_gate)
        {
            if (_hosts.TryGetValue(environment, out var host)) return host;
            if (Worlds.ById(environment) is { } world) host = new PlanetHost(this, _gate, world, 0);
            else if (StarSystems.BySpaceEnvironment(environment) is { } system) host = new SpaceHost(this, _gate, system, 0);
            else return null;
            return _hosts[environment] = host;
        }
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
            try
            {
                http.Start();
                return new StandIn(http, world, p);
            }
            catch (Exception e) when (port == 0 && attempt < 10 && e is HttpListenerException or SocketException or InvalidOperationException)
            {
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
                Host[] hosts;
                lock (_gate) hosts = _hosts.Values.ToArray();
                return (200, new { state = ServerStatus.Online, message = "ManKind host stand-in", players = hosts.Sum(h => h.Online), environments = hosts.Length });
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
            // A new player starts the introduction: the starter builder waits at the home station.
            var profile = new PlayerProfile { Id = account.Id, Name = name, FactionId = faction, Credits = StartCredits, Location = _planetId, Introduction = StarterIntroduction.CollectBuilder };
            profile.Cargo.Settlers = StartSettlers;
            lock (_gate) _profiles[account.Id] = profile;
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
        // The player goes back to the environment their profile was last in.
        Host host;
        lock (_gate)
        {
            host = HostFor(_profiles[account.Id].Location);
            host.Admit(account.Id, account.Name, token, key);
        }
        return (200, new
        {
            playerId = account.Id, name = account.Name, environment = host.EnvironmentId,
            host = "127.0.0.1", port = host.Port, token, sessionKey = key.Base64,
        });
    }

    /// <summary>Marks another player as friend or enemy in the player's contacts, or drops them (Neutral).</summary>
    internal CommandResult SetRelation(int playerId, int other, Relation relation)
    {
        if (other == playerId || relation > Relation.Enemy) return CommandResult.InvalidArgument;
        if (!_profiles.TryGetValue(other, out var them)) return CommandResult.UnknownPlayer;
        var contacts = _profiles[playerId].Contacts;
        contacts.RemoveAll(c => c.PlayerId == other);
        if (relation != Relation.Neutral) contacts.Add(new Contact(other, them.Name, relation));
        return CommandResult.Ok;
    }

    internal bool Graduated(int playerId) =>
        _profiles.TryGetValue(playerId, out var p) && Graduation.Of(p.Haven, p.HavenGate, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).Graduated;

    /// <summary>Credits from one player to another: while the Haven gate is live only between graduates,
    /// and within a new graduate's gift allowance. The balance is on the planet the player is on, else
    /// on the profile; the recipient's gift total rises by the amount, which the planet applies once.</summary>
    internal CommandResult GiveCredits(int playerId, int other, long amount)
    {
        if (other == playerId || amount <= 0) return CommandResult.InvalidArgument;
        if (!_profiles.TryGetValue(other, out var them)) return CommandResult.UnknownPlayer;
        var me = _profiles[playerId];
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!Graduation.MayTrade(me.HavenGate, Graduated, playerId, other)) return CommandResult.TradeRestricted;
        if (Graduation.GiftAllowance(me.Haven, me.HavenGate, me.NewGraduateGiven, now) is long left && amount > left)
            return CommandResult.GiftLimit;
        var giver = (_hosts.GetValueOrDefault(me.Location) as PlanetHost)?.Player(playerId);
        if ((giver?.Credits ?? me.Credits) < amount) return CommandResult.NotEnoughCredits;
        if (giver is not null) giver.Credits -= amount;
        me.Credits -= amount;
        me.NewGraduateGiven += amount;
        them.SetCreditBalance(them.Credits + amount, them.CreditRevision + 1, them.GiftCreditsReceived + amount);
        if (_hosts.GetValueOrDefault(them.Location) is { } host)
        {
            (host as PlanetHost)?.Player(other)?.ApplyGiftCredits(them.GiftCreditsReceived);
            host.Changed(other);
        }
        return CommandResult.Ok;
    }

    public void Dispose()
    {
        _http.Close();
        Host[] hosts;
        lock (_gate) hosts = _hosts.Values.ToArray();
        foreach (var host in hosts) host.Dispose();
    }
}
