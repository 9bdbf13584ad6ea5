/*
 * Runs the updater helper against temporary install folders. Prepare writes old files, stages the
 * new contents under their SHA-256 names, writes a plan that lists release.json first, and
 * supplies the id of a process that has already exited. The tests then call Program.Run with a
 * launcher delegate that records restarts instead of starting them, or call UpdateApplier.Apply
 * with a BeforeMove hook that throws. They inspect the installed files, the log and the result
 * read back by TakeLastResult, and delete the folder at the end.
 */
using System.Diagnostics;
using System.Text;
using ManKind.Net.Update;
using Xunit;

namespace ManKind.Tests;

public class UpdaterTests
{
    // An install folder with old files, the new ones staged, a plan that lists release.json first
    // and the id of a process that has already exited.
    private static (string Install, List<string> Args) Prepare(bool spoilData)
    {
        // Eight hex digits of a new Guid keep parallel runs apart.
        string install = Path.Combine(Path.GetTempPath(), "mk-update-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(install, "data"));
        var files = new[] { ("release.json", "new release"), ("game.exe", "new game"), ("data/a.pck", "new data") };
        var entries = new StringBuilder();
        foreach (var (path, text) in files)
        {
            File.WriteAllText(Path.Combine(install, path), "old " + path);
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            string sha = ReleaseHash.Of(bytes);
            Directory.CreateDirectory(UpdateLayout.StagingFolder(install));
            // When spoiling, data/a.pck is staged as three bytes that cannot match the hash listed
            // in the plan.
            File.WriteAllBytes(UpdateLayout.StagedFile(install, sha), spoilData && path == "data/a.pck" ? [1, 2, 3] : bytes);
            // Entries follow the files order, so the plan lists release.json first and the helper
            // must move it to the end itself.
            entries.Append($"{(entries.Length > 0 ? "," : "")}{{\"path\":\"{path}\",\"sha256\":\"{sha}\",\"size\":{bytes.Length}}}");
        }
        File.WriteAllText(UpdateLayout.PlanFile(install), $"{{\"format\":1,\"build\":2,\"version\":\"1.1\",\"files\":[{entries}]}}");

        // The process is waited on here, so by the time the helper looks at this id the process
        // has already exited.
        using var gone = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        gone.WaitForExit();
        // "--user=ann" is the argument the helper must pass on to the restarted game.
        var line = new UpdaterCommandLine(install, UpdateLayout.PlanFile(install), gone.Id, Path.Combine(install, "game.exe"), ["--user=ann"]);
        return (install, line.ToArguments().ToList());
    }

    [Fact]
    public void HelperSwapsStagedFilesReleaseLastAndRestartsTheGame()
    {
        var (install, args) = Prepare(spoilData: false);
        var started = new List<(string Exe, IReadOnlyList<string> Args, string Dir)>();

        // The delegate stands in for starting a process: it records the executable, arguments and
        // directory, then returns 1.
        int code = ManKind.Updater.Program.Run(args, (exe, a, dir) => { started.Add((exe, a, dir)); return 1; });

        Assert.Equal(0, code);
        Assert.Equal("new game", File.ReadAllText(Path.Combine(install, "game.exe")));
        Assert.Equal("new data", File.ReadAllText(Path.Combine(install, "data", "a.pck")));
        Assert.Equal("new release", File.ReadAllText(Path.Combine(install, "release.json")));
        string log = File.ReadAllText(UpdateLayout.LogFile(install));
        // The log must show data/a.pck in place before release.json.
        Assert.True(log.IndexOf("data/a.pck in place", StringComparison.Ordinal) < log.IndexOf("release.json in place", StringComparison.Ordinal));
        Assert.True(UpdateLayout.TakeLastResult(install)!.Ok);
        // The game is restarted from the install folder with only the pass-through argument.
        Assert.Equal((Path.Combine(install, "game.exe"), "--user=ann", install), (started[0].Exe, started[0].Args.Single(), started[0].Dir));
        Directory.Delete(install, true);
    }

    [Fact]
    public void HelperPutsTheOldFilesBackWhenAStagedFileDoesNotMatchItsHash()
    {
        var (install, args) = Prepare(spoilData: true);

        int code = ManKind.Updater.Program.Run(args, (_, _, _) => 1);

        // A failed apply exits with 1.
        Assert.Equal(1, code);
        Assert.Equal("old game.exe", File.ReadAllText(Path.Combine(install, "game.exe")));
        Assert.Equal("old data/a.pck", File.ReadAllText(Path.Combine(install, "data", "a.pck")));
        Assert.Equal("old release.json", File.ReadAllText(Path.Combine(install, "release.json")));
        // The result names the staged file that failed its hash and records that the old files
        // were restored.
        var result = UpdateLayout.TakeLastResult(install)!;
        Assert.False(result.Ok);
        Assert.True(result.Restored);
        Assert.Equal("data/a.pck", result.File);
        Assert.Contains("does not match", result.Error);
        Directory.Delete(install, true);
    }

    [Fact]
    public void AnApplyCutOffMidSwapLeavesAResultTheGameReadsAsInterrupted()
    {
        var (install, _) = Prepare(spoilData: false);
        var plan = UpdatePlan.Load(UpdateLayout.PlanFile(install));

        // The process dies at the first move: nothing after it runs.
        Assert.Throws<InvalidOperationException>(() => UpdateApplier.Apply(install, plan,
            new ApplyOptions { BeforeMove = (_, _) => throw new InvalidOperationException("killed") }));

        // GameFiles must report the result left by the cut-off apply as InterruptedText.
        Assert.Equal(ManKind.Client.GameFiles.InterruptedText,
            ManKind.Client.GameFiles.LastUpdateText(UpdateLayout.TakeLastResult(install)!));
        Directory.Delete(install, true);
    }
}
