using Godot;
using System;
using System.Net.Http;
using ManKind.Net;
using ManKind.Net.Update;

namespace ManKind.Client;

// Autoloaded network session for gameplay scenes: logs into the gateway, connects to the
// player's environment node, follows redirects to other nodes, and polls the link every frame.
public partial class NetSession : Node
{
    public PlanetClient Client { get; } = new();
    public string Status { get; private set; } = "offline";
    public int PlayerId { get; private set; }
    public string PlayerName { get; private set; } = "";
    public string GatewayUrl { get; private set; } = "";
    public bool Busy { get; private set; }

    /// <summary>When set, a redirect reconnects to port 9 instead of the port the
    /// redirect names.</summary>
    public bool FaultRedirects { get; set; }

    public event Action<WelcomeInfo>? EnvironmentEntered;
    public event Action<string, bool>? LoginFailed;
    public event Action<string>? LoginSucceeded;
    public event Action? FactionSelectionRequired;
    public event Action? Leaving;
    public event Action<string>? Disconnected;

    public override void _Ready()
    {
        Client.Welcomed += w =>
        {
            Status = $"in {w.PlanetId}";
            EnvironmentEntered?.Invoke(w);
        };
        Client.Disconnected += reason =>
        {
            Status = $"connection lost ({reason})";
            Disconnected?.Invoke(reason);
        };
        // A redirect keeps the player's id, name and the new token and key, passing a null
        // environment so the same environment continues on another node.
        Client.Redirected += (host, port, token, key) =>
        {
            Status = "travelling…";
            // Leaving handler errors are logged and swallowed so the reconnect below still
            // happens.
            try { Leaving?.Invoke(); } catch (Exception e) { GD.PrintErr("Leaving: " + e); }
            Client.Connect(host, FaultRedirects ? 9 : port,
                PlayerId, PlayerName, token, key,
                environment: null); // same environment, just another node
        };
    }

    /// <summary>Logs into the gateway and connects to the player's current
    /// environment node. Signals LoginSucceeded or LoginFailed; Status shows progress.</summary>
    /// <param name="gatewayUrl">Gateway base URL.</param>
    /// <param name="pin">Optional gateway pin.</param>
    /// <param name="name">ManKind account name.</param>
    /// <param name="password">Account password.</param>
    /// <param name="register">Also create the account first.</param>
    public async void Login(string gatewayUrl, string pin, string name, string password,
        bool register, ClientReport? report = null, string? factionId = null)
    {
        // Overlapping logins are dropped rather than queued; Busy is cleared in finally whatever
        // the outcome.
        if (Busy)
        {
            return;
        }
        Busy = true;
        Status = register ? "creating account…" : "logging in…";
        try
        {
            using var gw = new GatewayClient(gatewayUrl.Trim(), pin.Trim());
            if (register)
            {
                await gw.RegisterAsync(name.Trim(), password,
                    factionId ?? throw new ArgumentException("Choose a starting faction."));
            }
            LoginResult login = await gw.LoginAsync(name.Trim(), password, report, factionId);
            PlayerId = login.PlayerId;
            PlayerName = login.Name;
            GatewayUrl = gatewayUrl.Trim();
            // LoginSucceeded fires before the node connection is attempted; reaching the
            // environment is signalled later through EnvironmentEntered.
            LoginSucceeded?.Invoke(login.Name);
            Status = $"connecting to {login.Environment}…";
            Client.Connect(login.Host, login.Port, login.PlayerId, login.Name,
                login.Token, login.SessionKey, login.Environment);
        }
        catch (GatewayException e) when (e.FactionSelectionRequired)
        {
            Status = "choose your starting faction";
            FactionSelectionRequired?.Invoke();
        }
        catch (Exception e)
        {
            // Gateway errors keep their own message; malformed URLs, bad arguments, HTTP failures
            // and cancellations are mapped through MainMenu.NoAnswer; other exceptions report
            // their innermost message.
            string message = e is GatewayException g ? g.Message
                : e is UriFormatException or NotSupportedException or ArgumentException
                    or HttpRequestException or OperationCanceledException ? MainMenu.NoAnswer(e)
                    : e.GetBaseException().Message;
            // Newlines are flattened so Status stays on one line; the listener receives the
            // unflattened message.
            Status = "login failed: " + message.Replace('\n', ' ');
            GD.PrintErr(Status);
            // The flag tells listeners whether the gateway demanded a client upgrade.
            LoginFailed?.Invoke(message, e is GatewayException { UpgradeRequired: true });
        }
        finally
        {
            Busy = false;
        }
    }

    public override void _Process(double delta)
    {
        Client.Poll();
        // A pending blackout change, when present, is logged once per change.
        if (Client.Blackout?.TakeChange() is { } out_reason)
        {
            GD.Print(out_reason);
        }
    }

    public override void _ExitTree() => Client.Dispose();
}
