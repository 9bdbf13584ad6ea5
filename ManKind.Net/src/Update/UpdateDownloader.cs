using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;

namespace ManKind.Net.Update;

/// <summary>How far a download had got, for a progress display.</summary>
/// <param name="BytesPerSecond">The rate so far this session; zero before anything arrived.</param>
public readonly record struct DownloadProgress(long BytesDone, long BytesTotal, int FilesDone, int FilesTotal, double BytesPerSecond)
{
    /// <summary>How complete the download is, by bytes; by files when there is no byte total.</summary>
    public double Fraction => BytesTotal > 0
        ? Math.Min(1.0, (double)BytesDone / BytesTotal)
        : FilesTotal > 0 ? (double)FilesDone / FilesTotal : 1.0;

    public int Percent => (int)Math.Floor(Fraction * 100.0);
}

/// <summary>
/// Fetches a plan's files from the gateway into the staging folder, each named for its hash and
/// checked against it. A file already staged with the right hash is not fetched again.
/// </summary>
public sealed class UpdateDownloader
{
    private readonly HttpClient _http;
    private readonly string _installDir;

    public UpdateDownloader(HttpClient http, string installDir)
    {
        _http = http;
        _installDir = installDir;
    }

    /// <summary>Stages every file of the plan, and the release's own <c>release.json</c>.</summary>
    /// <exception cref="UpdateException">a file is not served, or arrives other than the release says.</exception>
    public async Task StageAsync(UpdatePlan plan, VerifiedRelease release, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        if (plan.Build != release.Build)
            throw new ArgumentException($"the plan is for build {plan.Build}, not the release's build {release.Build}", nameof(plan));
        Directory.CreateDirectory(UpdateLayout.StagingFolder(_installDir));

        // Files with the same content are fetched once.
        var files = plan.Entries.Where(e => !e.IsReleaseFile).DistinctBy(e => e.Sha256).ToList();
        long done = 0, fetched = 0;
        int filesDone = 0;
        var clock = Stopwatch.StartNew();
        void Report() => progress?.Report(new DownloadProgress(done, plan.DownloadBytes, filesDone, files.Count,
            fetched == 0 ? 0 : fetched / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));

        foreach (var entry in files)
        {
            string staged = UpdateLayout.StagedFile(_installDir, entry.Sha256);
            if (File.Exists(staged) && new FileInfo(staged).Length == entry.Size && ReleaseHash.OfFile(staged) == entry.Sha256)
                done += entry.Size;
            else
            {
                string part = staged + ".part";
                using (var response = await _http.GetAsync("/client/files/" + entry.Sha256, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                        throw new UpdateException($"The server doesn't serve {entry.Path} of release {release.Version}.", notServed: true);
                    if (!response.IsSuccessStatusCode)
                        throw new UpdateException($"The server answered {(int)response.StatusCode} for {entry.Path}.");

                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long got = 0;
                    await using (var input = await response.Content.ReadAsStreamAsync(ct))
                    await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        var buffer = new byte[81920];
                        int n;
                        while ((n = await input.ReadAsync(buffer, ct)) > 0)
                        {
                            got += n;
                            if (got > entry.Size)
                                throw new UpdateException($"{entry.Path} is larger than release {release.Version} says.", notServed: true);
                            hash.AppendData(buffer, 0, n);
                            await output.WriteAsync(buffer.AsMemory(0, n), ct);
                            done += n;
                            fetched += n;
                            Report();
                        }
                    }
                    if (Convert.ToHexStringLower(hash.GetHashAndReset()) != entry.Sha256)
                    {
                        File.Delete(part);
                        throw new UpdateException($"{entry.Path} arrived other than release {release.Version} says.", notServed: true);
                    }
                }
                File.Move(part, staged, overwrite: true);
            }
            filesDone++;
            Report();
        }

        // release.json is staged from the very bytes that were verified, never fetched again.
        if (plan.Entries.Any(e => e.IsReleaseFile))
            AtomicFile.Write(UpdateLayout.StagedFile(_installDir, release.ReleaseSha256), release.ReleaseJson);
    }
}
