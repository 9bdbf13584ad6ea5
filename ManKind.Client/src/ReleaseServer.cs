/*
 * Defines where the client gets a verified release and an update downloader; the static Gateway
 * factory builds the one shown implementation, which forwards both calls to a single GatewayClient
 * and disposes that client when it is disposed itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ManKind.Net;
using ManKind.Net.Update;

namespace ManKind.Client;

public abstract class ReleaseServer : IDisposable
{
    public abstract Task<VerifiedRelease> GetReleaseAsync(CancellationToken ct);
    public abstract UpdateDownloader Downloader(string installDir);
    public virtual void Dispose()
    {
    }

    public static ReleaseServer Gateway(string url, string pin, ReleaseVerifier verifier) => new GatewayServer(url, pin, verifier);

    private sealed class GatewayServer : ReleaseServer
    {
        private readonly GatewayClient _client;
        private readonly ReleaseVerifier _verifier;

        public GatewayServer(string url, string pin, ReleaseVerifier verifier)
        {
            // Trimming the url and pin drops stray whitespace, and a null url or pin throws here;
            // the client is given a 15-second timeout.
            _client = new GatewayClient(url.Trim(), pin.Trim(), TimeSpan.FromSeconds(15));
            _verifier = verifier;
        }

        /// <summary>
        /// The verifier saved at construction is passed to the client on every call.
        /// </summary>
        public override Task<VerifiedRelease> GetReleaseAsync(CancellationToken ct) => _client.GetReleaseAsync(_verifier, ct);
        public override UpdateDownloader Downloader(string installDir) => _client.Downloader(installDir);
        public override void Dispose() => _client.Dispose();
    }
}
