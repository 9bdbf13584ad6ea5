using System.Security.Cryptography;

namespace ManKind.Net.Update;

/// <summary>What the files of an install folder are against one release.</summary>
public sealed class InstallCheckResult
{
    internal InstallCheckResult(ReleaseManifest manifest, List<ReleaseFile> ok, List<ReleaseFile> missing,
        List<ReleaseFile> differing, List<ReleaseFile> unreadable, Dictionary<string, string> reasons)
    {
        Manifest = manifest;
        Ok = ok.AsReadOnly();
        Missing = missing.AsReadOnly();
        Differing = differing.AsReadOnly();
        Unreadable = unreadable.AsReadOnly();
        // Kept in the manifest's order, so a plan downloads in the order the release lists.
        var good = ok.ToHashSet();
        Needed = manifest.Files.Where(f => !good.Contains(f)).ToList().AsReadOnly();
        Reasons = reasons.AsReadOnly();
    }

    public ReleaseManifest Manifest { get; }
    public int Build => Manifest.Build;
    public IReadOnlyList<ReleaseFile> Ok { get; }
    public IReadOnlyList<ReleaseFile> Missing { get; }
    public IReadOnlyList<ReleaseFile> Differing { get; }
    public IReadOnlyList<ReleaseFile> Unreadable { get; }

    /// <summary>Every file that has to be put in place: missing, differing or unreadable.</summary>
    public IReadOnlyList<ReleaseFile> Needed { get; }

    /// <summary>Why each needed file is needed, by path.</summary>
    public IReadOnlyDictionary<string, string> Reasons { get; }

    public bool IsClean => Needed.Count == 0;
}

/// <summary>Compares an install folder with a release's manifest, file by file.</summary>
public static class InstallCheck
{
    public static async Task<InstallCheckResult> RunAsync(string installDir, ReleaseManifest manifest,
        IProgress<InstallCheckProgress>? progress, CancellationToken ct)
    {
        List<ReleaseFile> ok = [], missing = [], differing = [], unreadable = [];
        var reasons = new Dictionary<string, string>();
        long bytesDone = 0;
        int filesDone = 0;
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            string path = ReleasePaths.Resolve(installDir, file.Path);
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) { missing.Add(file); reasons[file.Path] = "missing"; }
                // A different length is enough to know: the file is not read.
                else if (info.Length != file.Size) { differing.Add(file); reasons[file.Path] = "its size differs"; }
                else
                {
                    await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, useAsync: true);
                    string sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
                    if (sha == file.Sha256) ok.Add(file);
                    else { differing.Add(file); reasons[file.Path] = "its content differs"; }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                unreadable.Add(file);
                reasons[file.Path] = "can't be read: " + UpdateText.Clause(e.Message);
            }
            bytesDone += file.Size;
            filesDone++;
            progress?.Report(new InstallCheckProgress(bytesDone, manifest.TotalSize, filesDone, manifest.Files.Count));
        }
        return new InstallCheckResult(manifest, ok, missing, differing, unreadable, reasons);
    }
}

/// <summary>The release an install folder says it holds: its own <c>release.json</c>, checked.</summary>
public static class InstalledRelease
{
    /// <summary>The install folder's verified release, or false with why there is none.</summary>
    public static bool TryLoad(string installDir, ReleaseVerifier verifier, out VerifiedRelease? release, out string why)
    {
        release = null;
        string path = ReleasePaths.Resolve(installDir, "release.json");
        byte[] bytes;
        try
        {
            if (!File.Exists(path)) { why = "no release.json in the game's folder"; return false; }
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            why = "release.json can't be read: " + UpdateText.Clause(e.Message);
            return false;
        }
        if (!verifier.TryVerify(bytes, out release, out string? problem))
        {
            why = "release.json isn't valid: " + problem;
            return false;
        }
        why = "";
        return true;
    }
}
