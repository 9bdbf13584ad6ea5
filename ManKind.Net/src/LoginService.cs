/*
 * Plain records for a login's session details, a server's reported state with player and
 * environment counts, and an optional published client build.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ManKind.Sim.Systems;

namespace ManKind.Net;

public sealed record LoginResult(int PlayerId, string Name, string Environment,
                                 string Host, int Port, string Token, string SessionKey);
public sealed record ServerStatus(string State, string Message, long Players,
                                  int Environments, PublishedRelease? Client = null)
{
    public const string Online = "online", Maintenance = "maintenance", Offline = "offline";
}
public sealed record PublishedRelease(int Build, string Version);
