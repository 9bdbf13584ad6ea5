/*
 * Checks the installed game files against the release a server publishes. Under _gate, Run cancels
 * any earlier run, takes a new work number and marks the state as fetching. It then asks the
 * server for its release, compares that build with the installed one, and checks the install
 * directory against the release manifest. Each write-back compares the captured work number with
 * _work, so a newer Run makes older runs drop their results. A cancelled token makes failures
 * return without a report. Settle writes the final state in one step and must be called with _gate
 * held.
 */
using System.Net.Http;
using ManKind.Net;
using ManKind.Net.Update;

namespace ManKind.Client;

public sealed partial class GameFiles
{
    /// <summary>
    /// Ask the server at <paramref name="at"/> which release it publishes and check the installed files against it.
    /// A quiet check keeps the current line up until the answer. <paramref name="basis"/> is the server build the
    /// check answers for. Superseded work (another check, an update, a changed address) drops its result.
    /// </summary>
    private async void Run((string Gateway, string Pin) at, bool quiet, int? basis)
    {
        // Captures this run's generation; every later lock compares it with _work to learn whether
        // a newer run has taken over.
        int work;
        CancellationToken token;
        lock (_gate)
        {
            if (IsDevelopment) return;
            // Cancelling the previous source stops its fetch or file check; that run's catch then
            // sees its token cancelled and returns quietly.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            token = _cts.Token;
            work = ++_work;
            _asking = at;
            _fetching = true;
            _target = null;
            _checkProgress = null;
            if (!quiet) _phase = Phase.Checking;
            Changed();
        }

        VerifiedRelease? release;
        try
        {
            using var server = Connect(at.Gateway, at.Pin);
            release = await server.GetReleaseAsync(token);
        }
        catch (Exception e)
        {
            // A cancelled run has been superseded, and reporting its error would overwrite the
            // newer run's state.
            if (token.IsCancellationRequested) return;
            // ReleaseException gives NotValid with no retry; GatewayException gives ServerError
            // and anything else gives NoAnswer, both with retry.
            string head = e is ReleaseException ? CantCheckWhy.NotValid
                : e is GatewayException ? CantCheckWhy.ServerError : CantCheckWhy.NoAnswer;
            CantCheck(work, at, head, Describe(e), retry: e is not ReleaseException, basis);
            return;
        }

        int installed;
        lock (_gate) installed = _installed?.Build ?? 0;
        // A server build below the installed one is refused without retry, e.g. installed 120 and
        // published 118; with nothing installed, installed is 0 and any build passes.
        if (release is not null && release.Build < installed)
        {
            CantCheck(work, at, CantCheckWhy.Older, $"the server publishes {release.Version} (build {release.Build}), older than build {installed} here", false, basis);
            return;
        }
        if (release is null)
        {
            lock (_gate)
            {
                // The generation test sits inside the same lock as Settle, so no newer run can
                // start between the test and the write.
                if (work != _work) return;
                Settle(at, basis, null, null, Phase.NoRelease);
            }
            Say("the server publishes no release: the game's files are not checked");
            return;
        }

        lock (_gate)
        {
            if (work != _work) return;
            // Fetching ends here and _target exposes the release while the file check runs; Settle
            // clears both.
            _fetching = false;
            _target = release;
            Changed();
        }
        InstallCheckResult check;
        try
        {
            // Progress from a superseded run is discarded so it cannot overwrite the newer run's
            // progress.
            var progress = new Reporter<InstallCheckProgress>(p =>
            {
                lock (_gate)
                {
                    if (work != _work) return;
                    _checkProgress = p;
                    Changed();
                }
            });
            check = await RunCheck(InstallDir!, release.Manifest, progress, token);
        }
        catch (Exception e)
        {
            if (token.IsCancellationRequested) return;
            CantCheck(work, at, CantCheckWhy.Unreadable, Describe(e), false, basis);
            return;
        }

        // A clean check is UpToDate whatever the build; differences at the same build mean
        // RepairNeeded, otherwise UpdateRequired, e.g. installed 120, release 121, files differ
        // gives UpdateRequired.
        Phase phase = check.IsClean ? Phase.UpToDate : release.Build == installed ? Phase.RepairNeeded : Phase.UpdateRequired;
        lock (_gate)
        {
            if (work != _work) return;
            Settle(at, basis, release, check, phase);
        }
        // The message is said outside the lock, after the state has been recorded.
        Say(phase switch
        {
            Phase.UpToDate => $"up to date: every file matches {release.Version}",
            Phase.RepairNeeded => $"repair needed: {Files(check.Needed.Count)} differ from {release.Version}",
            _ => $"update required: the server publishes {release.Version} (build {release.Build})",
        });
    }

    /// <summary>Records a finished check. Callers hold _gate.</summary>
    private void Settle((string Gateway, string Pin) at, int? basis, VerifiedRelease? release, InstallCheckResult? check, Phase phase)
    {
        // Clears the in-flight markers and records which address and basis this result answers
        // for.
        _asking = null;
        _checkedFor = at;
        _basis = basis;
        _retry = false;
        _fetching = false;
        _target = null;
        _checkProgress = null;
        _release = release;
        _check = check;
        _phase = phase;
        Changed();
    }
}
