namespace ManKind.Net.Update;

/// <summary>The paths a release may name inside an install folder, and where they land.</summary>
public static class ReleasePaths
{
    /// <summary>
    /// Why a release path is not allowed, or null: relative, '/'-separated, no '.' or '..' part,
    /// not in the updater's own folder. Only a plan may name
    /// <c>release.json</c>, the release's own record.
    /// </summary>
    public static string? Problem(string path, bool releaseFileAllowed)
    {
        if (string.IsNullOrEmpty(path)) return "empty";
        if (path.Contains('\\')) return "uses \\; release paths use /";
        if (path.Contains(':')) return "not relative";
        string[] parts = path.Split('/');
        foreach (string part in parts)
        {
            if (part.Length == 0) return "not relative, or an empty part";
            if (part is "." or "..") return "a . or .. part";
        }
        if (parts[0].Equals("update", StringComparison.OrdinalIgnoreCase)) return "inside the updater's own folder";
        if (!releaseFileAllowed && path.Equals("release.json", StringComparison.OrdinalIgnoreCase))
            return "release.json is the release's own record";
        return null;
    }

    /// <summary>The full path of a release path inside the install folder.</summary>
    public static string Resolve(string installDir, string path)
    {
        if (Problem(path, true) is { } problem) throw new ReleaseException($"bad path \"{path}\": {problem}");
        return Path.GetFullPath(Path.Combine(installDir, path.Replace('/', Path.DirectorySeparatorChar)));
    }
}
