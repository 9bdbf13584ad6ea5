using System.Diagnostics;

namespace ManKind.Net.Update;

/// <summary>
/// Puts a staged plan in place: each file is copied from staging beside its target and checked
/// against its hash, the old file is moved to the backup folder and the new one moved in,
/// <c>release.json</c> last. On any failure every file already swapped is put back.
/// </summary>
public static class UpdateApplier
{
    private sealed class ApplyFailure(string path, string reason, bool inUse) : Exception(reason)
    {
        public string Path { get; } = path;
        public bool InUse { get; } = inUse;
    }

    /// <summary>Applies the plan and writes its <see cref="ApplyResult" /> where <see cref="UpdateLayout.ResultFile" /> says.</summary>
    public static ApplyResult Apply(string installDir, UpdatePlan plan, ApplyOptions? options = null)
    {
        options ??= new ApplyOptions();
        string backups = UpdateLayout.BackupFolder(installDir);
        // Each swapped entry, with whether an old file was moved aside for it.
        var swapped = new List<(PlanEntry Entry, bool HadOld)>();
        ApplyResult result;
        UpdateLayout.Log(installDir, $"apply: build {plan.Build} ({plan.Version}), {plan.Entries.Count} files");
        // Stands until the final result replaces it: read back at the next start, it says the swap was cut off.
        UpdateLayout.WriteResult(installDir, new ApplyResult(false, plan.Build, plan.Version, plan.Entries.Count,
            "the update was cut off part-way", DateTimeOffset.UtcNow) { Interrupted = true });
        try
        {
            foreach (var entry in plan.Entries)
            {
                string target = ReleasePaths.Resolve(installDir, entry.Path);
                string backup = Path.Combine(backups, entry.Path.Replace('/', Path.DirectorySeparatorChar));
                string temp = Path.Combine(Path.GetDirectoryName(target)!,
                    "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(UpdateLayout.StagedFile(installDir, entry.Sha256), temp);
                    if (ReleaseHash.OfFile(temp) != entry.Sha256)
                        throw new ApplyFailure(entry.Path, "its downloaded copy does not match the release", false);
                    bool hadOld = File.Exists(target);
                    if (hadOld)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                        Move(target, backup, options);
                    }
                    swapped.Add((entry, hadOld));
                    Move(temp, target, options);
                    UpdateLayout.Log(installDir, "apply: " + entry.Path + " in place");
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    throw new ApplyFailure(entry.Path, UpdateText.Clause(e.Message), IsInUse(e));
                }
                finally
                {
                    try { if (File.Exists(temp)) UpdateLayout.DeleteFile(temp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            }
            result = new ApplyResult(true, plan.Build, plan.Version, plan.Entries.Count, "", DateTimeOffset.UtcNow);
            // Staging and the plan are cleared only by the apply that ends with release.json: a
            // first step that puts only the helper in place leaves the rest staged.
            if (plan.Entries.Any(e => e.IsReleaseFile)) UpdateLayout.CleanUp(installDir);
            else try { UpdateLayout.DeleteTree(backups); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        catch (ApplyFailure failure)
        {
            bool restored = Restore(installDir, swapped, backups, options);
            string error = $"{failure.Path} couldn't be replaced ({failure.Message})"
                           + (restored ? "; the old files are back" : "; not every old file could be put back");
            result = new ApplyResult(false, plan.Build, plan.Version, plan.Entries.Count, error, DateTimeOffset.UtcNow)
            {
                File = failure.Path, Reason = failure.Message, InUse = failure.InUse, Restored = restored,
            };
        }
        UpdateLayout.Log(installDir, result.Ok ? "apply: done" : "apply: failed: " + result.Error);
        UpdateLayout.WriteResult(installDir, result);
        return result;
    }

    /// <summary>Puts back, newest first, what was swapped: the old file where there was one, none where there was none.</summary>
    private static bool Restore(string installDir, List<(PlanEntry Entry, bool HadOld)> swapped, string backups, ApplyOptions options)
    {
        bool all = true;
        for (int i = swapped.Count - 1; i >= 0; i--)
        {
            var (entry, hadOld) = swapped[i];
            string target = ReleasePaths.Resolve(installDir, entry.Path);
            try
            {
                if (hadOld) Move(Path.Combine(backups, entry.Path.Replace('/', Path.DirectorySeparatorChar)), target, options);
                else if (File.Exists(target)) UpdateLayout.DeleteFile(target);
                UpdateLayout.Log(installDir, "apply: " + entry.Path + " put back");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                all = false;
                UpdateLayout.Log(installDir, "apply: " + entry.Path + " couldn't be put back: " + e.Message);
            }
        }
        return all;
    }

    /// <summary>Moves a file over another, trying again while it is in use, up to <see cref="ApplyOptions.LockWait" />.</summary>
    private static void Move(string from, string to, ApplyOptions options)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                options.BeforeMove?.Invoke(from, to);
                UpdateLayout.MakeWritable(to);
                File.Move(from, to, overwrite: true);
                return;
            }
            catch (IOException e) when (IsInUse(e) && clock.Elapsed < options.LockWait)
            {
                Thread.Sleep(options.RetryStep);
            }
        }
    }

    // ERROR_SHARING_VIOLATION and ERROR_LOCK_VIOLATION: another process holds the file.
    private static bool IsInUse(Exception e) => e is IOException && (e.HResult & 0xFFFF) is 32 or 33;
}
