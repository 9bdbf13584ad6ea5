using System.Linq;
using ManKind.Sim.Space;
using ManKind.Sim.Simulation;

namespace ManKind.Net;

/// <summary>
/// The space table: what each ship last announced about itself that we are not running.
///
/// <para>
/// Pure data, and exactly what the architecture says the client must hold: flight plans and
/// their versions, never positions. Positions are recomputed from a plan and the clock, which
/// is why this carries almost nothing and a displaying client reproduces the server's
/// picture. A client holds an entry <i>only</i> for a ship it is not running, so running your
/// own ship is structurally impossible, not checked after the fact.
/// </para>
///
/// <para>
/// Three things keep it trustworthy without ever growing:
/// </para>
/// <list type="bullet">
/// <item><description>One announcement lists every other ship, so an entry that is absent after a full set is gone, and there is no separate departure message to lose.</description></item>
/// <item><description>Applied in sequence order, so a stale or replayed announcement falls out for free and a stale entry can never shadow a newer one.</description></item>
/// <item><description>
/// Checked against the running digest of the server's whole picture after it is applied, and healed by a comparison alone: a mismatch makes the client ask for a full set. A
/// desynced client is thus always corrected, on a message it only sends when it already knows
/// it is wrong.
/// </description></item>
/// </list>
/// </summary>
public sealed class SpaceTable
{
    private readonly Dictionary<int, RemoteShip> _ships = new();

    /// <summary>The digest the server announced with the last state we adopted.</summary>
    public uint Digest { get; private set; }

    /// <summary>The sequence number of the last state we adopted.</summary>
    public uint AppliedSeq { get; private set; }

    /// <summary>Whether we have ever been given the whole picture.</summary>
    /// <remarks>Delta announcements mean nothing before that.</remarks>
    public bool HasFullSet { get; private set; }

    // One set can arrive in several datagrams, because a dense system's payload does not
    // fit in one. Its records are held back until its last piece arrives: adopting half a
    // set and then applying deltas on top of it could leave a ghost the protocol would
    // never clear. Discarding a set that stalls is safe, since the next one stands on its
    // own and the digest check asks for a fresh copy if one is lost.
    private List<TrafficRecord>? _staging;
    /// <summary>
    /// Meaningful only while _staging is not null.
    /// </summary>
    private TrafficHeader _stagingHeader;

    /// <summary>
    /// True while a set has been started but not finished, so a short-term state change can
    /// be refused rather than knocking a ship out of somebody's view.
    /// </summary>
    public bool HasStagingFullSet => _staging is not null;

    /// <summary>True while either a ship set or a roster is being assembled from pieces.</summary>
    public bool AssemblingFullSet => _staging is not null || _rosterStaging is not null;

    /// <summary>The ships we hold, for display.</summary>
    public IReadOnlyDictionary<int, RemoteShip> Ships => _ships;

    /// <summary>Forget everything, and wait for a fresh full set.</summary>
    public void Clear()
    {
        _ships.Clear();
        Digest = 0;
        AppliedSeq = 0;
        HasFullSet = false;
        _staging = null;
        // The roster goes too, so the next full set is rebuilt from ships alone.
        ClearRoster();
    }

    /// <summary>
    /// Apply one announcement.
    /// </summary>
    /// <param name="message">The announcement, already decoded.</param>
    /// <param name="removed">
    /// Where ships that have left this client's picture are recorded, if the caller wants to
    /// react to it: close an open cockpit, for instance.
    /// </param>
    public TableUpdate Apply(
        TrafficMessage message,
        ICollection<ShipRemoval>? removed = null
    )
    {
        TrafficHeader header = message.Header;

        // Stage a set that arrived in pieces until the last one is in.
        if (header.FullSet && (header.More || _staging != null))
        {
            // A piece whose sequence or digest differs from the staged set's belongs to a newer
            // set, so the older, unfinished pieces are dropped and staging restarts with this one.
            if (
                _staging == null
                || _stagingHeader.Seq != header.Seq
                || _stagingHeader.Digest != header.Digest
            )
            {
                _staging = new List<TrafficRecord>();
                _stagingHeader = header;
            }
            _staging.AddRange(message.Records);
            if (header.More)
                return TableUpdate.Ignored;
            TrafficMessage whole = new TrafficMessage(
                header with { More = false },
                _staging.ToArray()
            );
            // Staging must be cleared before re-entering, otherwise the reassembled message would
            // take the staging branch again and add its records a second time.
            _staging = null;
            return Apply(whole, removed);
        }

        // Once a set has started arriving, deltas are held back. Applying one now would
        // build on a table we no longer hold, so when the staged set is adopted it would
        // carry that error over: a ghost, and a digest that then never matched. One more set
        // corrects it.
        if (_staging != null)
            return TableUpdate.Ignored;

        // Deltas before the first full set mean nothing: no base picture to apply them to.
        if (!header.FullSet && !HasFullSet)
            return TableUpdate.Ignored;

        // A gap is applied anyway, but always reported as inconsistent, so the client asks
        // for a full set rather than trusting a table that may have missed something.
        bool gap = !header.FullSet && header.Seq != unchecked(AppliedSeq + 1);

        // A full set rebuilds from zero and is adopted unconditionally: it stands on its
        // own, so losing one only delays the correction to the next.
        Dictionary<int, RemoteShip>? seen = null;
        if (header.FullSet)
        {
            // Remember who the picture contained and what they were called, so ships it no
            // longer lists can be reported as gone.
            if (_ships.Count > 0)
                seen = new Dictionary<int, RemoteShip>(_ships);
            _ships.Clear();
            // Zero is the XOR of no ships; the digest is rebuilt from the roster and then the
            // records.
            Digest = 0;

            // The last roster we accepted still applies: a full ship set carries none of
            // the resting spheres.
            foreach ((int id, RemoteShip resting) in _resting)
            {
                // Resting ships count toward the digest just as announced ones do. Because they
                // are put back before the departure check, a full set never reports them as gone.
                _ships[id] = resting;
                Digest ^= SpaceCodec.Mix(id, resting.Hull, resting.Version);
            }
            HasFullSet = true;
        }

        bool incomplete = false;

        foreach (TrafficRecord record in message.Records)
        {
            // Take this ship's old contribution back out before touching the table, because
            // a gone ship names nothing to take it back out by.
            RemoteShip? previous = null;
            if (_ships.Remove(record.PlayerId, out RemoteShip? old))
            {
                previous = old;
                // The digest is an XOR of one Mix per ship, so the same Mix taken out again
                // cancels it: (A ^ B) ^ B leaves A. The order of records therefore never changes
                // the digest, and a repeated PlayerId in one message leaves only its last record
                // counted.
                Digest ^= SpaceCodec.Mix(record.PlayerId, old.Hull, old.Version);
            }

            if (record.Plan is null)
            {
                // Gone. The reason travels too, and is not guessed here.
                removed?.Add(new ShipRemoval(record.PlayerId, record.Reason));
                continue;
            }

            // An announcement may omit the name; the one we held before carries over. A ship
            // we never held a name for leaves the table inconsistent until the server sends it.
            string? name = record.Name ?? previous?.Name
                ?? (seen != null && seen.TryGetValue(record.PlayerId, out RemoteShip? prior)
                    ? prior.Name
                    : null
                );

            if (name is null)
            {
                incomplete = true;
                // The empty name is only a placeholder. The flag reports the update as
                // inconsistent, so a full set is requested.
                name = "";
            }

            _ships[record.PlayerId] = new RemoteShip(name, record.Plan, record.Version, record.Hull);
            Digest ^= SpaceCodec.Mix(record.PlayerId, record.Hull, record.Version);
        }

        // Everything the table knew that the announcement no longer mentions has left.
        if (seen != null && removed != null)
        {
            // Sorted because dictionary order is unspecified, so removals are reported in the same
            // order every time. This runs only for a full set adopted over a non-empty table.
            foreach (int id in seen.Keys.OrderBy(x => x))
            {
                if (!_ships.ContainsKey(id))
                    removed.Add(new ShipRemoval(id, RemovalReason.Departed));
            }
        }

        // The picture is now whatever the announcement said, whatever that was.
        AppliedSeq = header.Seq;

        // AppliedSeq is adopted even when the result is inconsistent, so later deltas are measured
        // from this announcement.
        return Digest == header.Digest && !incomplete && !gap ? TableUpdate.Consistent : TableUpdate.Inconsistent;
    }

    // ───────────────────────── the resting roster ─────────────────────────

    private readonly Dictionary<int, RemoteShip> _resting = new();

    // The views each resting ship was built from, kept for the roster snapshot.
    private readonly Dictionary<int, RestingShipView> _restingViews = new();

    private List<RestingShipView>? _rosterStaging;
    private SpaceRosterInfo? _rosterHeader;

    /// <summary>
    /// The identity of the roster we hold (its epoch), for telling a client after
    /// a restart that its cached version must be ignored and a new one taken whole.
    /// </summary>
    public string RosterEpoch { get; private set; } = "";

    /// <summary>The version of the roster we hold, for asking the peer for it.</summary>
    public uint RosterVersion { get; private set; }

    /// <summary>The roster we hold, as a full view to present to our own simulation.</summary>
    /// <remarks>
    /// Everything the roster spheres were built from, so the simulation can reproduce the
    /// server's roster exactly, and can persist it for the next start.
    /// </remarks>
    public SpaceRosterInfo? RosterSnapshot =>
        RosterEpoch.Length == 0
            ? null
            : new SpaceRosterInfo(
                RosterEpoch,
                RosterVersion,
                FullSet: true,
                More: false,
                _restingViews.Values.OrderBy(s => s.Owner).ToArray()
            );

    /// <summary>
    /// Build from a cached roster, in one unfragmented load.
    /// </summary>
    public void RestoreRosterCache(SpaceRosterInfo roster, SpaceLayout layout)
    {
        ClearRoster();
        // A cached roster is always loaded as one whole set, which also skips the epoch check. On
        // failure the roster stays empty, because the one held before was already cleared.
        if (!ApplyRoster(roster with { FullSet = true, More = false }, layout))
            ClearRoster();
    }

    private void ClearRoster()
    {
        _resting.Clear();
        _restingViews.Clear();
        _rosterStaging = null;
        _rosterHeader = null;
        RosterEpoch = "";
        RosterVersion = 0;
    }

    /// <summary>Returns false for a corrupt snapshot, leaving the old roster in place.</summary>
    public bool ApplyRoster(SpaceRosterInfo roster, SpaceLayout layout)
    {
        // A delta for a roster we were never given the whole of means nothing, and
        // applying it would make a partial roster look complete.
        if (!roster.FullSet && roster.Epoch != RosterEpoch)
            return false;

        // One roster can also arrive in several datagrams; it is half a roster until the last
        // one is in, and a roster missing ships moves theirs the wrong way.
        if (_rosterStaging is null || _rosterHeader?.Epoch != roster.Epoch || _rosterHeader.Version != roster.Version || _rosterHeader.FullSet != roster.FullSet)
        {
            // Pieces of a different epoch, version or kind start a new assembly, and earlier
            // unfinished pieces are discarded.
            _rosterStaging = new List<RestingShipView>();
            _rosterHeader = roster;
        }
        _rosterStaging.AddRange(roster.Ships);
        if (roster.More)
            return true; // true: keep what the older roster we already hold was, not this half

        // Staging is cleared before validation, so a rejected roster leaves no pieces behind to
        // mix with the next one.
        RestingShipView[] views = _rosterStaging.ToArray();
        _rosterStaging = null;
        _rosterHeader = null;

        // Build and validate the whole roster before touching the table, so a corrupt snapshot
        // leaves the correct roster in place rather than half of either.
        var resting = new Dictionary<int, RemoteShip>();
        // A view the FlightPlan constructor rejects with ArgumentException counts as corrupt, the
        // same as one FlightPlan.Problem objects to.
        try
        {
            foreach (RestingShipView v in views)
            {
                // Removed views need no plan. They matter only in the overlay below.
                if (v.Removed)
                    continue;
                var plan = new FlightPlan(
                    v.Owner,
                    0,
                    new ManKind.Sim.Numerics.Vec3d(v.X, v.Y, v.Z),
                    0,
                    v.Yaw,
                    v.End,
                    v.Lane,
                    v.Slot,
                    v.Target,
                    System.Array.Empty<Leg>(),
                    v.Kind
                );
                if (FlightPlan.Problem(plan.Start, plan.End, plan.Lane, plan.Slot, plan.Target, plan.Legs, layout, plan.Kind) is not null)
                    return false;
                // If an owner appears twice, the last view wins here, and the overlay below
                // applies the views in the same order.
                resting[v.Owner] = new RemoteShip(v.Name ?? "", plan, v.PlanVersion, v.Hull);
            }
        }
        catch (System.ArgumentException)
        {
            return false;
        }

        // A full set rebuilds, a delta overlays.
        if (roster.FullSet)
        {
            // Only now, after every view has passed validation, is the held roster changed.
            _resting.Clear();
            _restingViews.Clear();
        }
        foreach (RestingShipView v in views)
        {
            _resting.Remove(v.Owner);
            _restingViews.Remove(v.Owner);
            if (v.Removed)
                continue;
            // Every view that is not removed has an entry in resting, because validation either
            // built one for it or returned false.
            _resting[v.Owner] = resting[v.Owner];
            _restingViews[v.Owner] = v;
        }
        // The ship table itself is untouched. A changed roster reaches Ships only when the next
        // full ship set is adopted.
        RosterEpoch = roster.Epoch;
        RosterVersion = roster.Version;
        return true;
    }
}

/// <summary>What a client needs to know about one resting ship, for its roster sphere.</summary>
public sealed record RestingShipView(
    int Owner,
    int Hull,
    HullKind Kind,
    PlanEnd End,
    float X,
    float Y,
    float Z,
    ushort PlanVersion,
    string? Name = null,
    byte Lane = 255,
    byte Slot = 255,
    byte Target = 255,
    byte Yaw = 0,
    bool Removed = false
);
