using System.Diagnostics;
using ManKind.Net.Update;

namespace ManKind.Updater;

/// <summary>The update helper: waits for the game to close, puts the staged update in place, starts the game again.</summary>
public static class Program
{
    public static int Main(string[] args) => Run(args, UpdateProcess.Start);

    /// <summary>The helper's whole run. <paramref name="start" /> starts the game again, from the install folder.</summary>
    public static int Run(IReadOnlyList<string> args, Func<string, IReadOnlyList<string>, string, int> start)
    {
        UpdaterCommandLine line;
        try { line = UpdaterCommandLine.Parse(args); }
        catch (ArgumentException e)
        {
            // The message ends with UpdaterCommandLine.Usage.
            Console.Error.WriteLine(e.Message);
            return 2;
        }

        string install = line.InstallDir;
        UpdateLayout.Log(install, $"helper: waiting for the game (pid {line.GamePid}) to close");
        if (!WaitForExit(line.GamePid, UpdaterCommandLine.MaxWaitForGame))
            UpdateLayout.Log(install, "helper: the game is still running; applying anyway, a file in use is put back");

        ApplyResult result;
        try
        {
            var plan = UpdatePlan.Load(line.PlanFile);
            UpdateLayout.Log(install, $"helper: plan for build {plan.Build} ({plan.Version}), {plan.Entries.Count} files");
            result = UpdateApplier.Apply(install, plan);
        }
        catch (ReleaseException e)
        {
            // The game reads this result when it starts again.
            result = new ApplyResult(false, 0, "", 0, e.Message, DateTimeOffset.UtcNow);
            UpdateLayout.Log(install, "helper: " + e.Message);
            UpdateLayout.WriteResult(install, result);
        }

        try
        {
            int pid = start(line.RestartExecutable, line.RestartArguments, install);
            UpdateLayout.Log(install, $"helper: {Path.GetFileName(line.RestartExecutable)} started again (pid {pid})");
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            UpdateLayout.Log(install, "helper: the game could not be started again: " + e.Message);
            return 1;
        }
        return result.Ok ? 0 : 1;
    }

    /// <summary>Whether the process is gone within the limit; one that no longer exists has.</summary>
    private static bool WaitForExit(int pid, TimeSpan limit)
    {
        try
        {
            using var game = Process.GetProcessById(pid);
            return game.WaitForExit(limit);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return true;
        }
    }
}
