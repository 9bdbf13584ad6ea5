/*
 * Keeps a player's station-held goods consistent in two cases: stations that no longer exist, and
 * choosing between an incoming profile and the previously stored one. RetiredStationRecovery.Apply
 * folds retired accounts into Haven's station account, points stored hulls there, and moves a
 * player docked in a stationless system to that layout's NearStationHold. It then bumps
 * StationAccountsRevision. StationAccountRules.Merge uses that revision: when the previous
 * profile's revision is higher, its station data replaces the incoming profile's.
 */
using System.Collections.Frozen;
using ManKind.Sim.Simulation;
using ManKind.Sim.Space;
using ManKind.Sim.Systems;

namespace ManKind.Sim.Station;

/// <summary>
/// The set keeps only ids that still appear as navigation anchors in a system without a station,
/// and it compares them ordinally.
/// </summary>
public static class RetiredStationRecovery
{
    /// <summary>Accounts that only ever existed at the removed yards. Their loads and hulls belong to
    /// the station of <see cref="StarSystems.Haven"/> now; nothing new is created for these ids.</summary>
    public static IReadOnlySet<string> RetiredStationIds { get; } = new[]
    {
        "cinder.station", "gloam.station", "serein.station", "morrow.station",
        "amber.station", "kestrel.station", "redoubt.station",
    }.Where(id => StarSystems.All.Any(s => !s.HasStation &&
        s.Bodies.Any(b => b.Kind == BodyKind.NavigationAnchor && b.Id == id)))
        .ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Returns false and leaves the profile untouched when there is no retired account, no retired
    /// hull and no stranded docking. Otherwise it writes back the accounts, hulls, place and
    /// revision and returns true.
    /// </summary>
    public static bool Apply(PlayerProfile profile)
    {
        var owned = profile.StationAccounts.Keys.Where(RetiredStationIds.Contains).ToArray();
        bool migratedHulls = profile.StoredHulls.Any(h => RetiredStationIds.Contains(h.StationId));
        var here = StarSystems.BySpaceEnvironment(profile.Location);
        // A player counts as stranded when ships are not yet migrated and they are docked in a
        // known system that has no station.
        bool lost = !profile.ShipsMigrated && here is not null && !here.HasStation
            && profile.SpacePlace.Kind == SpacePlaceKind.Docked;
        if (owned.Length == 0 && !migratedHulls && !lost) return false;

        // Nothing on the profile changes until every write is ready on the copy.
        var copy = profile.Clone();
        string havenId = StarSystems.Haven.Station.Id;
        if (owned.Length != 0)
        {
            // Haven's account is created when it is missing or null, so the merge always has a
            // target.
            if (!copy.StationAccounts.TryGetValue(havenId, out var merged) || merged is null)
                copy.StationAccounts[havenId] = merged = new StationAccount();
            // Negative quantities and arrays of unequal length throw InvalidDataException, and
            // checked sums throw on overflow. All of this happens on the copy, so a throw leaves
            // the profile as it was.
            Validate(merged);
            foreach (var id in owned)
            {
                var account = copy.StationAccounts[id];
                if (account is not null)
                {
                    Validate(account);
                    if (account.Grams.Length != merged.Grams.Length
                        || account.GroundUnits.Length != merged.GroundUnits.Length)
                        throw new InvalidDataException("Retired station inventory dimensions differ.");
                    for (int i = 0; i < account.Grams.Length; i++)
                        merged.Grams[i] = checked(merged.Grams[i] + account.Grams[i]);
                    for (int i = 0; i < account.GroundUnits.Length; i++)
                        merged.GroundUnits[i] = checked(merged.GroundUnits[i]
                            + account.GroundUnits[i]);
                    merged.Colonists = checked(merged.Colonists + account.Colonists);
                }
                // Null accounts are simply removed.
                copy.StationAccounts.Remove(id);
            }
            _ = merged.TotalGrams;
        }
        copy.StoredHulls = copy.StoredHulls
            .Select(h => RetiredStationIds.Contains(h.StationId)
                ? h with { StationId = havenId } : h).ToList();
        if (lost)
            copy.SpacePlace = SpaceLayout.Of(here!).NearStationHold;
        // The higher revision makes Merge prefer this result over an older stored profile.
        copy.StationAccountsRevision = checked(copy.StationAccountsRevision + 1);

        profile.StationAccounts = copy.StationAccounts;
        profile.StoredHulls = copy.StoredHulls;
        profile.SpacePlace = copy.SpacePlace;
        profile.StationAccountsRevision = copy.StationAccountsRevision;
        return true;
    }

    private static void Validate(StationAccount account)
    {
        if (account.Colonists < 0 || account.Grams.Any(g => g < 0)
            || account.GroundUnits.Any(n => n < 0))
            throw new InvalidDataException("Retired station inventory contains a negative quantity.");
    }
}

public static class StationAccountRules
{
    /// <summary>
    /// Negative revisions throw. A missing previous profile, or one whose revision is equal or
    /// lower, leaves incoming as it is. For example, incoming revision 3 against previous 5 takes
    /// the previous station data, while 5 against 5 keeps incoming.
    /// </summary>
    public static void Merge(PlayerProfile incoming, PlayerProfile? previous)
    {
        if (incoming.StationAccountsRevision < 0
            || previous?.StationAccountsRevision < 0)
            throw new InvalidDataException("A station account revision cannot be negative.");
        if (previous is null || previous.StationAccountsRevision
            <= incoming.StationAccountsRevision)
            return;

        // A fresh ordinal dictionary is built from each account's Clone(), and null entries become
        // empty accounts.
        incoming.StationAccounts = previous.StationAccounts.ToDictionary(
            x => x.Key, x => x.Value?.Clone() ?? new StationAccount(),
            StringComparer.Ordinal);
        incoming.StationAccountsRevision = previous.StationAccountsRevision;
        incoming.HavenStorageGrams = (long[])previous.HavenStorageGrams.Clone();
        // The hold, location, place and hulls follow previous only while neither profile has
        // ShipsMigrated.
        if (!incoming.ShipsMigrated && !previous.ShipsMigrated)
        {
            incoming.Cargo = previous.Cargo.Clone();
            incoming.CargoVisitId = previous.CargoVisitId;
            incoming.Location = previous.Location;
            incoming.SpacePlace = previous.SpacePlace;
            incoming.StoredHulls = new List<StoredHull>(previous.StoredHulls);
        }
        incoming.Skimmers = previous.Skimmers;
        incoming.SkimmerSinceUnixMs = previous.SkimmerSinceUnixMs;
        incoming.SkimmerBankGrams = previous.SkimmerBankGrams;
        // The introduction step takes the larger byte value of the two profiles.
        incoming.Introduction = (StarterIntroduction)Math.Max((byte)incoming.Introduction,
            (byte)previous.Introduction);
        // Credits, their revision and gifts received all come from previous through
        // SetCreditBalance.
        incoming.SetCreditBalance(previous.Credits, previous.CreditRevision,
            previous.GiftCreditsReceived);
    }
}
