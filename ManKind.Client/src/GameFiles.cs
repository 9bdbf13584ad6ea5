using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManKind.Net;
using ManKind.Net.Update;

namespace ManKind.Client;

/// <summary>
/// Is this copy of the game the one the server it logs in to publishes?
/// <para>
/// Checking runs in the background and is shown as a line on the login screen, not as a modal. An update downloads
/// only the files that changed; when the game's own files have to be replaced, an update helper puts them in place
/// while the game is closed and then starts it again.
/// </para>
/// </summary>
public sealed partial class GameFiles
{
    /// <summary>Where the check of the game's files stands.</summary>
    public enum Phase
    {
        /// <summary>The game was run from its source tree or the editor: the files under it are not checked.</summary>
        Development,
        /// <summary>No answer about the release yet: the server is not reachable yet, or this client never asked it.</summary>
        Waiting,
        /// <summary>Looking at the files or asking the server, quietly, in the background.</summary>
        Checking,
        /// <summary>The server answered and publishes no release, so there is nothing to check against: no gate.</summary>
        NoRelease,
        /// <summary>The server's release, every file matches it: no gate.</summary>
        UpToDate,
        /// <summary>The server publishes a different release. No login until the update is done.</summary>
        UpdateRequired,
        /// <summary>Some files differ from the server's release: restoring them is the repair. No login until it is done.</summary>
        RepairNeeded,
        /// <summary>Could not look: no answer, an error, or an invalid, older, or locally unreadable release. Not a refusal to log in.</summary>
        CantCheck,
        /// <summary>Downloading the files. Cancellable, and anything already downloaded is kept.</summary>
        Downloading,
        /// <summary>Putting the downloaded files in place.</summary>
        Finishing,
        /// <summary>The update helper has been started and the game is closing.</summary>
        Restarting,
    }

    /// <summary>How a {see cref="View"} should read.</summary>
    public enum Tone { Neutral, Good, Attention, Bad }

    /// <summary>What the dialog should draw right now.</summary>
    public sealed record View(Phase Phase, string Line, string Detail, double? Progress, string? Action, string? LoginBlocked, Tone Tone, string? Timing = null);

    /// <summary>Why a check could not be made.</summary>
    public static class CantCheckWhy
    {
        public const string NoAnswer = "no answer from the server";
        public const string ServerError = "an error from the server";
        public const string NotValid = "the release isn't valid";
        public const string Older = "the release is older";
        public const string Unreadable = "files can't be read";
        public static readonly string[] All = [NoAnswer, ServerError, NotValid, Older, Unreadable];
    }

    private sealed record Failure(string Text, int Build, string Version, bool NotServed = false);

    private sealed class Reporter<T> : IProgress<T>
    {
        readonly Action<T> _report;

        public Reporter(Action<T> report) => _report = report;

        public void Report(T value) => _report(value);
    }

    public const string CantWrite = "The game's folder can't be written: move the game to a folder you own, then start it from there.";
    public const string InterruptedText = "The last update was cut off part-way, so some game files may be old or missing: update again.";

    public static readonly string[] EngineFlagsKept = ["--windowed", "--fullscreen", "--maximized", "--single-window", "--headless", "--verbose", "-v"];
    public static readonly string[] EngineOptionsKept = ["--rendering-method", "--rendering-driver", "--display-driver", "--audio-driver", "--gpu-index", "--screen", "--resolution", "--position"];

    readonly object _gate = new();
    readonly ReleaseVerifier? _verifier;

    View _view;
    int _changes;
    Phase _phase;
    VerifiedRelease? _installed;
    VerifiedRelease? _release;
    InstallCheckResult? _check;
    (string Gateway, string Pin)? _checkedFor;
    (string Gateway, string Pin)? _asking;      // a check in flight
    int? _basis;                                // the server's build whose answer we acted on; null: never answered
    bool _retry;                                // check again if the server answers with a build we have not seen
    int _work;
    CancellationTokenSource? _cts;
    bool _fetching;
    InstallCheckProgress? _checkProgress;
    DownloadProgress? _downloadProgress;
    VerifiedRelease? _target;                   // the release being moved to
    string? _cantCheck;
    string? _cantCheckWhy;
    Failure? _error;
    (bool Ok, int Build, string Text)? _last;   // the outcome of the last update
    readonly HashSet<int> _noticed = [];        // releases already mentioned on the select screen

    public GameFiles(string? installDir, ReleaseVerifier? verifier)
    {
        // The path is made absolute once here, so everything that is later handed to the updater
        // and the helper names the same folder whatever the working directory is.
        InstallDir = installDir is null ? null : Path.GetFullPath(installDir);
        _verifier = verifier;
        // A checked install cannot work without a verifier. Only the development build, which has
        // no folder, may pass null.
        if (InstallDir is not null && verifier is null)
            throw new ArgumentNullException(nameof(verifier));
        _phase = InstallDir is null ? Phase.Development : Phase.Waiting;
        _view = Render();
        // Connect is settable so that tests can replace it. The default only runs for a checked
        // install, where the constructor has already made sure the verifier is not null.
        Connect = (url, pin) => ReleaseServer.Gateway(url, pin, _verifier!);
    }

    /// <summary>A copy that is not checked: the development build.</summary>
    public static GameFiles Development() => new(null, null);

    /// <summary>The folder the game was started from, or null in the development build (nothing to check).</summary>
    public string? InstallDir { get; }

    /// <summary>Nothing to check because there is no release to check against.</summary>
    public bool IsDevelopment => InstallDir is null;

    /// <summary>
    /// The launch, the process id, the restart arguments, the check and the error text are all
    /// settable. This lets them be replaced without starting real processes or touching the disk.
    /// </summary>
    public Func<string, IReadOnlyList<string>, string, int> StartProcess { get; set; } = UpdateProcess.Start;

    public int ProcessId { get; set; } = Environment.ProcessId;

    public Func<string, string, string, IReadOnlyList<string>> RestartArguments { get; set; } = (_, _, _) => Array.Empty<string>();

    public Func<string, ReleaseManifest, IProgress<InstallCheckProgress>, CancellationToken, Task<InstallCheckResult>> RunCheck { get; set; } =
        (dir, manifest, progress, ct) => InstallCheck.RunAsync(dir, manifest, progress, ct);

    public Func<Exception, string> Describe { get; set; } = e => e.GetBaseException().Message;

    public Func<string, string, ReleaseServer> Connect { get; set; }

    /// <summary>Asked to close the game once the update helper has been started.</summary>
    public Action? Quit { get; set; }

    public event Action<string>? Logged;

    public View Current
    {
        get { lock (_gate) return _view; }
    }

    public int Changes
    {
        get { lock (_gate) return _changes; }
    }

    public Phase State
    {
        get { lock (_gate) return _phase; }
    }

    public VerifiedRelease? Installed
    {
        get { lock (_gate) return _installed; }
    }

    public int InstalledBuild
    {
        get { lock (_gate) return _installed?.Build ?? 0; }
    }

    public VerifiedRelease? Release
    {
        get { lock (_gate) return _release; }
    }

    public InstallCheckResult? Check
    {
        get { lock (_gate) return _check; }
    }

    /// <summary>No answer about the release yet.</summary>
    public bool Settling
    {
        get { lock (_gate) return _phase is Phase.Waiting or Phase.Checking; }
    }

    /// <summary>An update is downloading, being put in place, or restarting the game.</summary>
    public bool Updating
    {
        get { lock (_gate) return Busy; }
    }

    /// <summary>
    /// Busy is read without taking the lock, so every caller must already hold _gate.
    /// </summary>
    bool Busy => _phase is Phase.Downloading or Phase.Finishing or Phase.Restarting;

    public ClientReport Report
    {
        get
        {
            lock (_gate)
            {
                if (IsDevelopment)
                    return ClientReport.Development;
                // The check result goes into the report only in the phases where it describes the
                // server's current release. While waiting, checking or failing, any stored check
                // may be stale.
                var check = _phase is Phase.UpToDate or Phase.UpdateRequired or Phase.RepairNeeded ? _check : null;
                return ClientReport.From(_installed, check);
            }
        }
    }

    /// <summary>Load what the disk says, record what the previous run of the updater did, and say so in the log.</summary>
    public void Start()
    {
        if (IsDevelopment)
        {
            Say("development build: the game's files are not checked");
            return;
        }
        // Read what the last update left first, so that a failed one names itself in the log.
        var result = UpdateLayout.TakeLastResult(InstallDir!);
        if (!InstalledRelease.TryLoad(InstallDir!, _verifier, out var release, out string why))
            Say(why + "; counted as build 0");
        lock (_gate)
        {
            _installed = release;
            if (result is not null)
                _last = (result.Ok, result.Build, LastUpdateText(result));
            Changed();
        }
        if (result is not null)
            Say(result.Ok
                ? $"the last update put {result.Version} in place ({result.Files} files{(result.Repair ? ", a repair" : "")})"
                : "the last update failed: " + result.Error);
        Say("installed: " + (release is null ? "no release (build 0)" : $"{release.Version} (build {release.Build})")
            + ", in " + InstallDir);
    }

    /// <summary>Stop checking a server because the field changed: the answer would apply to a different address.</summary>
    public void AddressChanged()
    {
        lock (_gate)
        {
            // While an update is downloading, being put in place or restarting, the address it is
            // working against stays fixed. Changing the field then does nothing.
            if (IsDevelopment || Busy)
            {
                return;
            }

            _cts?.Cancel();
            // Bumping _work makes every result still in flight for the old address fail its "work
            // != _work" test, so it is dropped rather than applied.
            _work++;
            _asking = null;
            _checkedFor = null;
            _error = null;
            _phase = Phase.Waiting;
            Changed();
        }
    }

    /// <summary>
    /// The status of the server at an address: check it for a release, unless it is the one already asked about
    /// and its build has not changed since.
    /// </summary>
    public void Consider(string gateway, string pin, ServerStatus? status)
    {
        var key = (Gateway: gateway.Trim(), Pin: pin.Trim());
        bool quiet;
        lock (_gate)
        {
            // A second status for the same address while a check for it is already in flight is
            // ignored, so no duplicate check starts.
            if (IsDevelopment || Busy || (_asking is { } ask && ask.Gateway == key.Gateway && ask.Pin == key.Pin))
                return;
            bool same = _checkedFor is { } at && at.Gateway == key.Gateway && at.Pin == key.Pin;
            // "moved" means the server now reports a different client build than the one last
            // acted on. A null status never counts as moved.
            bool moved = status is not null && status.Client?.Build != _basis;
            // The check is skipped only when all of these hold: same address, no pending retry,
            // the build has not moved, and an answer has already come in. Waiting always checks.
            if (same && !_retry && !moved && _phase != Phase.Waiting)
                return;
            // A retry of an address that could not be checked is quiet, so the "Can't check" line
            // stays up instead of flashing back to "Checking".
            quiet = same && _phase == Phase.CantCheck && _retry;
        }
        Run(key, quiet, status?.Client?.Build);
    }

    /// <summary>Check again now.</summary>
    public void Recheck(string gateway, string pin)
    {
        lock (_gate) { if (IsDevelopment || Busy) return; }
        Run((gateway.Trim(), pin.Trim()), false, null);
    }

    /// <summary>Press the button: start the update it offers, or cancel the one in progress.</summary>
    public void Act(string gateway, string pin, string user)
    {
        Phase phase;
        // The phase is read under the lock, but the action runs after the lock is released. Update
        // takes the lock again and checks the phase again, so a phase that changed in between is
        // harmless.
        lock (_gate) phase = _phase;
        switch (phase)
        {
            case Phase.UpdateRequired:
            case Phase.RepairNeeded:
                Update(user);
                break;
            case Phase.CantCheck:
                Recheck(gateway, pin);
                break;
            case Phase.Downloading:
                lock (_gate) _cts?.Cancel();
                break;
        }
    }

    /// <summary>A line about a newer published release, once per release; null when there is nothing new to say.</summary>
    public string? NewReleaseNotice(PublishedRelease? published)
    {
        lock (_gate)
        {
            // HashSet.Add returns false for a build already in the set. Each newer build is
            // therefore announced only once per run. Builds at or below the installed one are
            // never added.
            if (published is null || published.Build <= (_installed?.Build ?? 0) || !_noticed.Add(published.Build))
                return null;
        }
        return $"Update {published.Version} is out: you'll need it the next time you log in.";
    }

    private void CantCheck(int work, (string Gateway, string Pin) at, string head, string why, bool retry, int? basis)
    {
        lock (_gate)
        {
            // A result from superseded work is thrown away, so a slow answer cannot overwrite a
            // newer state.
            if (work != _work)
                return;
            _asking = null;
            _checkedFor = at;
            _retry = retry;
            _basis = basis;
            _release = null;
            _check = null;
            _cantCheck = head;
            _cantCheckWhy = why;
            _phase = Phase.CantCheck;
            Changed();
        }
        Say($"can't check: {head} ({why})");
    }

    /// <summary>
    /// Download what the checked release needs and put it in place. Cancellable, and anything already
    /// downloaded is kept.
    /// </summary>
    private async void Update(string user)
    {
        int work;
        VerifiedRelease release;
        InstallCheckResult check;
        (string Gateway, string Pin) at;
        Phase from;
        CancellationToken token;
        lock (_gate)
        {
            // The button can be pressed after the state has moved on. Without a checked release,
            // check and address there is nothing to download against.
            if (_phase is not (Phase.UpdateRequired or Phase.RepairNeeded) || _release is null || _check is null || _checkedFor is null)
                return;
            release = _release;
            check = _check;
            at = _checkedFor.Value;
            from = _phase;
            // Any earlier check or download is cancelled first. Its continuations then also lose
            // the _work test because of the increment below.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            token = _cts.Token;
            work = ++_work;
            _asking = null;
            _error = null;
            // Clearing _last hides the text of the previous update while a new one is running.
            _last = null;
        }

        string install = InstallDir!;
        if (!UpdateLayout.CanWrite(install, out string denied))
        {
            Failed(work, release, CantWrite, denied);
            return;
        }

        var plan = UpdatePlan.For(release, check);
        // Release files (those marked IsReleaseFile) are left out of the file count shown to the
        // user.
        int files = plan.Entries.Count(e => !e.IsReleaseFile);

        lock (_gate)
        {
            if (work != _work)
                return;
            _phase = Phase.Downloading;
            _target = release;
            // The file total counts distinct hashes, because files with the same content are
            // downloaded only once.
            _downloadProgress = new DownloadProgress(0, plan.DownloadBytes, 0, plan.Entries.Where(e => !e.IsReleaseFile).Select(e => e.Sha256).Distinct().Count(), 0);
            Changed();
        }
        Say($"{(from == Phase.RepairNeeded ? "repair" : "update")} to {release.Version}: downloading {Files(files)}, {Size(plan.DownloadBytes)}");

        try
        {
            using var server = Connect(at.Gateway, at.Pin);
            var downloader = server.Downloader(install);
            var progress = new Reporter<DownloadProgress>(p =>
            {
                lock (_gate)
                {
                    if (work != _work)
                        return;
                    _downloadProgress = p;
                    Changed();
                }
            });
            // Staging runs on the thread pool, so disk and network work stays off the caller's
            // thread. Progress callbacks check _work before storing.
            await Task.Run(() => downloader.StageAsync(plan, release, progress, token), token);
        }
        catch (Exception e)
        {
            lock (_gate)
            {
                if (work != _work)
                    return;
                // After a failure or a cancel the phase goes back to UpdateRequired or
                // RepairNeeded, so the button offers the same action again.
                _phase = from;
            }
            bool notServed = e is UpdateException ue && ue.NotServed;
            Failed(
                work, release,
                e is OperationCanceledException && token.IsCancellationRequested
                    ? "Cancelled. What was already downloaded is kept for next time."
                    : e is UpdateException ? e.Message : "Couldn't download the update: " + Describe(e),
                null,
                notServed);
            // The server does not serve what it published: ask it again which release it has.
            if (notServed) Run(at, false, null);
            return;
        }

        // Finish runs only after staging completed without an exception.
        await Finish(work, plan, release, at, user, from == Phase.RepairNeeded);
    }

    /// <summary>
    /// Put the downloaded files in place, or, when the game's own files have to be replaced, start the update
    /// helper with the arguments the game should restart with and close.
    /// </summary>
    private async Task Finish(int work, UpdatePlan plan, VerifiedRelease release, (string Gateway, string Pin) at, string user, bool repair)
    {
        string install = InstallDir!;
        lock (_gate)
        {
            if (work != _work)
                return;
            _phase = Phase.Finishing;
            Changed();
        }
        try
        {
            string updater = release.Manifest.Updater;
            // The update helper cannot replace itself while it runs. A new helper is therefore put
            // in place from inside the game first, and the rest of the plan is given to it.
            if (plan.NeedsRestart && plan.Replaces(updater))
            {
                var first = plan.Only(updater);
                var reset = await Task.Run(() => UpdateApplier.Apply(install, first));
                // The result file that Apply writes is consumed right away. Otherwise the next
                // Start would report this step as "the last update".
                UpdateLayout.TakeLastResult(install);
                if (!reset.Ok) throw new UpdateException("Couldn't put the new update helper in place: " + reset.Error);
                plan = plan.Without(updater);
                Say("the new update helper is in place");
            }
            // When no file needs the game closed, everything is applied in-process and the install
            // is checked again. No restart happens.
            if (!plan.NeedsRestart)
            {
                var done = await Task.Run(() => UpdateApplier.Apply(install, plan));
                UpdateLayout.TakeLastResult(install);
                if (!done.Ok) throw new UpdateException("Couldn't finish the update: " + done.Error);
                lock (_gate)
                {
                    if (work != _work)
                        return;
                    _installed = release;
                    _last = (true, release.Build, repair ? RepairedText(release.Version) : UpdatedText(release.Version));
                }
                Say(release.Version + " in place, with no restart needed");
                // The check is run again so that the phase comes from the files on disk, not from
                // an assumption that the apply succeeded.
                Run(at, false, null);
                return;
            }

            string plans = UpdateLayout.PlanFile(install);
            // The plan is saved to a file because the helper reads it after this process has
            // exited.
            plan.Save(plans);
            string exe = ReleasePaths.Resolve(install, updater);
            string subject = ReleasePaths.Resolve(install, release.Manifest.Executable);
            // The helper is given this process's id, so it can wait for the game to exit before it
            // replaces the game's files.
            var command = new UpdaterCommandLine(install, plans, ProcessId, subject, RestartArguments(at.Gateway, at.Pin, user));
            UpdateLayout.Log(install,
                $"game: build {plan.Build} ({plan.Version}) staged, {plan.Entries.Count} files to put in place; starting the helper and closing");
            StartProcess(exe, command.ToArguments(), install);
        }
        catch (Exception e)
        {
            string message = e is UpdateException ? e.Message : "Couldn't finish the update: " + e.Message;
            // Logging to the install folder may itself fail, for example when the folder cannot be
            // written. That failure must not hide the original message.
            try { UpdateLayout.Log(install, "game: " + message); } catch (Exception) { }
            lock (_gate)
            {
                if (work != _work)
                    return;
                // _error keeps the message after the re-check below. Render shows it in preference
                // to the normal detail.
                _error = new Failure(message, release.Build, release.Version);
            }
            Say(message);
            Run(at, false, null);
            return;
        }

        lock (_gate)
        {
            if (work != _work)
                return;
            _phase = Phase.Restarting;
            Changed();
        }
        Say("the helper is started: closing to finish the update");
        // The game closes only after the helper has been started. If Quit is not set, the game
        // stays in Restarting.
        Quit?.Invoke();
    }

    private void Failed(int work, VerifiedRelease release, string message, string? why, bool notServed = false)
    {
        string text = why is null ? message : message + " (" + why + ")";
        lock (_gate)
        {
            if (work != _work)
                return;
            _error = new Failure(text, release.Build, release.Version, notServed);
            Changed();
        }
        Say(text);
    }

    /// <summary>
    /// Callers must hold _gate. _changes lets pollers notice a new View without comparing its
    /// contents.
    /// </summary>
    private void Changed()
    {
        _view = Render();
        _changes++;
    }

    private void Say(string line) => Logged?.Invoke(line);

    private View Render()
    {
        string? blocked = _phase switch
        {
            Phase.Waiting or Phase.Checking => "Checking the game's files…",
            Phase.UpdateRequired => "Update to " + VersionOf(_release) + " first: press Update above.",
            Phase.RepairNeeded => "Repair the game's files first: press Repair above.",
            Phase.Downloading or Phase.Finishing => "Updating the game…",
            Phase.Restarting => "Restarting…",
            _ => null,
        };
        // A failure from this session outranks the failed result left by a previous run.
        string? problem = _error?.Text ?? (_last is { Ok: false } failed ? failed.Text : null);

        switch (_phase)
        {
            case Phase.Development:
                return new View(_phase, "Development build · not checked",
                    "Run from the editor or source: nothing is checked, and a server that publishes a release won't let it log in.",
                    null, null, null, Tone.Neutral);
            case Phase.Waiting:
                return new View(_phase, "Checking game files…", "Waiting for the server's answer.", null, null, blocked, Tone.Neutral);
            case Phase.Checking:
            {
                if (_fetching || _target is null)
                    return new View(_phase, "Checking game files…", "Asking the server which release it publishes.", null, null, blocked, Tone.Neutral);
                var progress = _checkProgress ?? new InstallCheckProgress(0, _target.Manifest.TotalSize, 0, _target.Manifest.Files.Count);
                return new View(_phase, $"Checking game files… {progress.Percent} %",
                    $"Against release {_target.Version}: {Files(progress.FilesTotal)}, {Size(progress.BytesTotal)}.",
                    progress.Fraction, null, blocked, Tone.Neutral);
            }
            case Phase.NoRelease:
                return new View(_phase, "Not checked · no release on this server",
                    InstalledWords() + ". This server doesn't check game files, so any game may log in.",
                    null, null, null, Tone.Neutral);
            case Phase.UpToDate:
            {
                // The text about the finished update is shown only while the release that is up to
                // date is the same build the update installed.
                string detail = _last is { Ok: true } done && done.Build == _release?.Build
                    ? done.Text
                    : $"Every game file matches release {VersionOf(_release)} ({Files(_check?.Ok.Count ?? 0)}).";
                return new View(_phase, "Up to date · " + VersionOf(_release), detail, null, null, null, Tone.Good);
            }
            case Phase.UpdateRequired:
            {
                var plan = _release is not null && _check is not null ? UpdatePlan.For(_release, _check) : null;
                int count = plan is not null ? plan.Entries.Count(e => !e.IsReleaseFile) : 0;
                string line = count == 0
                    ? "Update required · " + VersionOf(_release)
                    : $"Update required · {VersionOf(_release)} · {Files(count)}, {Size(plan!.DownloadBytes)}";
                return new View(_phase, line,
                    problem ?? InstalledWords() + ". Update downloads only the files that changed, then the game restarts.",
                    null, "Update", blocked, problem is not null ? Tone.Bad : Tone.Attention);
            }
            case Phase.RepairNeeded:
            {
                int count = _check?.Needed.Count ?? 0;
                return new View(_phase, "Repair needed · " + Files(count) + " " + (count == 1 ? "differs" : "differ"),
                    problem ?? Reasons(), null, "Repair", blocked, problem is not null ? Tone.Bad : Tone.Attention);
            }
            case Phase.CantCheck:
                return new View(_phase, "Can't check: " + _cantCheck, _cantCheckWhy ?? "", null, "Check again", null, Tone.Bad);
            case Phase.Downloading:
            {
                var progress = _downloadProgress ?? new DownloadProgress(0, 0, 0, 0, 0);
                // A rate that is infinite, NaN or at most zero shows no speed. The clamp keeps the
                // cast to long from overflowing.
                string speed = double.IsFinite(progress.BytesPerSecond) && progress.BytesPerSecond > 0
                    ? " · " + Size(progress.BytesPerSecond >= long.MaxValue ? long.MaxValue : (long)progress.BytesPerSecond) + "/s"
                    : "";
                // Math.Max keeps the total at least 1, so the line never reads "of 0". The current
                // file is capped at the total, so it cannot read "file 5 of 4".
                int total = Math.Max(1, progress.FilesTotal);
                return new View(_phase, $"Downloading {VersionOf(_target)}… {progress.Percent} %",
                    $"{Size(progress.BytesDone)} of {Size(progress.BytesTotal)}{speed} · file {Math.Min(progress.FilesDone + 1, total)} of {total}",
                    progress.Fraction, "Cancel", blocked, Tone.Attention, DownloadTiming(progress));
            }
            case Phase.Finishing:
                return new View(_phase, "Finishing the update…", "Putting the new files in place.", null, null, blocked, Tone.Attention, "Installing files…");
            default:
                return new View(Phase.Restarting, "Restarting to finish the update…",
                    "The game closes, the update helper puts the new files in place, and the game starts again.",
                    null, null, blocked, Tone.Attention, "Restarting…");
        }
    }

    public static string DownloadTiming(DownloadProgress progress)
    {
        // Once every byte has arrived, files can still be pending, for example while they are
        // being verified. So the text depends on the file count.
        if (progress.BytesDone >= progress.BytesTotal)
            return progress.FilesDone >= progress.FilesTotal
                ? "Download complete · preparing installation…"
                : "Download received · verifying…";
        double rate = progress.BytesPerSecond;
        if (!double.IsFinite(rate) || rate <= 0)
            return "Estimating time remaining…";
        // The remaining time is rounded up to whole seconds. Example: 10,000,000 bytes in total,
        // 4,000,000 done, 1,000,000 bytes/s gives 6 s. A negative BytesDone counts as zero.
        double remaining = Math.Ceiling((progress.BytesTotal - Math.Max(0L, progress.BytesDone)) / rate);
        if (!double.IsFinite(remaining))
            return "Estimating time remaining…";
        if (remaining > 86400)
            return "Est. download time left: over 24 h";
        // The time is at least 1 s, so an estimate never reads "0 s".
        long seconds = Math.Max(1L, (long)remaining);
        // Minutes are rounded up for the hour format. Example: 3,661 s gives 62 min, shown as "1 h
        // 2 min". Below an hour, seconds are shown exactly: 125 s reads "2 min 5 s".
        long minutes = (seconds + 59) / 60;
        string left = seconds < 60 ? $"{seconds} s"
            : seconds < 3600 ? (seconds % 60 == 0 ? $"{seconds / 60} min" : $"{seconds / 60} min {seconds % 60} s")
            : minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes / 60} h {minutes % 60} min";
        return "Est. download time left: " + left;
    }

    public static string UpdatedText(string version) => "Updated to " + version + ": every game file matches it.";

    public static string RepairedText(string version) => "Repaired: every game file matches " + version + " again.";

    public static string ReleaseChangedText(string now, string before) =>
        $"Release {now} came out while {before} was downloading: press Update again.";

    public static string LastUpdateText(ApplyResult result)
    {
        if (result.Ok)
            return result.Repair ? RepairedText(result.Version) : UpdatedText(result.Version);
        if (result.Interrupted)
            return InterruptedText;
        // Only the part after the last '/' is shown, for example "data/a.pck" reads "a.pck". A
        // path without '/' is shown whole, because LastIndexOf returns -1.
        string? file = string.IsNullOrEmpty(result.File) ? null : result.File.Substring(result.File.LastIndexOf('/') + 1);
        if (file is null)
            return "The last update failed: " + result.Error;
        if (!result.Restored)
            return "The last update stopped at " + file + " and couldn't put every file back: update again.";
        if (!result.InUse)
            return $"The last update didn't finish, so nothing was changed: {file} couldn't be replaced ({result.Reason ?? "no reason given"}).";
        return "The last update didn't finish, so nothing was changed: " + file + " was in use.";
    }

    private string InstalledWords() =>
        _installed is not null
            ? $"This game is {_installed.Version} (build {_installed.Build})"
            : "This game is not from a release yet";

    private string Reasons()
    {
        if (_check is null)
            return "";
        // At most two differing files are named, each with its reason or "differs". The rest are
        // counted, for example "; and 3 more".
        var shown = _check.Needed.Take(2).Select(f => f.Path + ": " + _check.Reasons.GetValueOrDefault(f.Path, "differs")).ToList();
        int more = _check.Needed.Count - shown.Count;
        return string.Join("; ", shown) + (more > 0 ? $"; and {more} more" : "") + ".";
    }

    /// <summary>
    /// Counts use invariant group separators: 1234 reads "1,234 files".
    /// </summary>
    public static string Files(int n) =>
        n == 1 ? "1 file" : n.ToString("N0", CultureInfo.InvariantCulture) + " files";

    private static string Capitalised(string why) =>
        why.Length > 0 ? char.ToUpperInvariant(why[0]) + why.Substring(1) : why;

    /// <summary>
    /// The units are decimal, not binary: 1,500 reads "1.5 KB" and 2,500,000,000 reads "2.50 GB".
    /// Negative values fall into the bytes case.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1000 => $"{bytes} bytes",
        < 1_000_000 => (bytes / 1000d).ToString("0.0", CultureInfo.InvariantCulture) + " KB",
        < 1_000_000_000 => (bytes / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + " MB",
        _ => (bytes / 1e9).ToString("0.00", CultureInfo.InvariantCulture) + " GB",
    };

    /// <summary>The engine's own arguments: everything after the executable up to the first "--" or "++".</summary>
    public static List<string> EngineArgumentsOf(IReadOnlyList<string> commandLine) =>
        commandLine.Skip(1).TakeWhile(a => a is not ("--" or "++")).ToList();

    /// <summary>The arguments the game restarts with after an update: the kept engine options, then the login and menu switches.</summary>
    public static List<string> RestartArgumentsFrom(IReadOnlyList<string> engineArgs, IReadOnlyList<string> userArgs,
        IReadOnlyCollection<string> menuSwitches, string gateway, string pin, string user)
    {
        var kept = new List<string>();
        for (int i = 0; i < engineArgs.Count; i++)
        {
            string arg = engineArgs[i];
            int equals = arg.IndexOf('=');
            if (EngineFlagsKept.Contains(arg))
            {
                kept.Add(arg);
            }
            else if (EngineOptionsKept.Contains(arg))
            {
                // An option given without a following value is dropped, so a half option is never
                // passed on at restart.
                if (i + 1 < engineArgs.Count)
                {
                    kept.Add(arg);
                    // ++i consumes the value, so the value is not examined again as an argument of
                    // its own.
                    kept.Add(engineArgs[++i]);
                }
            }
            else if (equals > 0 && EngineOptionsKept.Contains(arg.Substring(0, equals)))
            {
                kept.Add(arg);
            }
        }

        var game = new List<string>();
        if (gateway.Trim().Length > 0)
            game.Add("--gateway=" + gateway.Trim());
        if (pin.Trim().Length > 0)
            game.Add("--pin=" + pin.Trim());
        if (user.Trim().Length > 0)
            game.Add("--user=" + user.Trim());
        foreach (string switchArg in userArgs)
        {
            // The switch name is the text before '=' with leading dashes removed. Gateway, pin and
            // user are left out because they were just added from the current values.
            string name = switchArg.TrimStart('-').Split('=', 2)[0];
            if (name is not ("gateway" or "pin" or "user") && menuSwitches.Contains(name))
                game.Add(switchArg);
        }
        // The "--" separator is added only when there are game arguments, so a restart with only
        // engine options does not end in a bare "--".
        if (game.Count > 0)
        {
            kept.Add("--");
            kept.AddRange(game);
        }
        return kept;
    }

    internal static string VersionOf(VerifiedRelease? release) => release?.Version ?? "?";
}
