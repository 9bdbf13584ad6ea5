/*
 * Keeps each station's stock of resource grams, colonists and ground units for a player profile,
 * and moves credits and goods between that stock, the profile's credits and its ship cargo. Every
 * trade and transfer command goes through Apply. Apply clones the profile, folds any legacy Haven
 * storage into Haven's account, checks the data, and runs the command's operation against the
 * clone. Credits, accounts, cargo and the introduction step are copied back to the profile only
 * when the operation returns Ok. Overflow in the checked arithmetic turns into InvalidArgument
 * before anything is copied back; Read returns a detached snapshot and changes nothing.
 */
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Station;

/// <summary>Per-station stock of resources, colonists and ground units.</summary>
public sealed class StationAccount
{
    /// <summary>
    /// One bucket per resource, indexed by (int)ResourceType, so its length follows
    /// ResourceTypes.Count.
    /// </summary>
    private long[] _grams = new long[ResourceTypes.Count];

    /// <summary>
    /// Passed through <see cref="ResourceTypes.Fit"/> on write.
    /// </summary>
    public long[] Grams { get => _grams; set => _grams = ResourceTypes.Fit(value); }

    /// <summary>Colonists available here.</summary>
    public int Colonists { get; set; }

    /// <summary>
    /// Indexed by (int)UnitKind; its length follows the unit catalog.
    /// </summary>
    private int[] _groundUnits = new int[UnitCatalog.All.Length];
    /// <summary>Ground units stored here, by unit kind. Shorter arrays are padded.</summary>
    public int[] GroundUnits
    {
        get => _groundUnits;
        set
        {
            // Arrays at least the catalog length are kept by reference, even longer ones. Null or
            // shorter arrays are copied into a fresh zeroed array: a 2-entry input [a, b] with a
            // 5-kind catalog gives [a, b, 0, 0, 0].
            if (value is not null && value.Length >= UnitCatalog.All.Length)
            {
                _groundUnits = value;
                return;
            }
            _groundUnits = new int[UnitCatalog.All.Length];
            value?.CopyTo(_groundUnits, 0);
        }
    }

    /// <summary>
    /// Capacity is shared by all resources, so free space is judged against this sum rather than
    /// per bucket.
    /// </summary>
    public long TotalGrams => Grams.Sum();

    /// <summary>Remaining capacity at this station.</summary>
    public long FreeGrams => Math.Max(0, StationInventory.ResourceCapacityGrams - TotalGrams);

    /// <summary>
    /// The arrays are cloned, so changes to the copy never reach this account's arrays; Grams still
    /// passes through Fit on the way in.
    /// </summary>
    public StationAccount Clone() => new()
    {
        Grams = (long[])Grams.Clone(),
        Colonists = Colonists,
        GroundUnits = (int[])GroundUnits.Clone()
    };
}

public static class StationInventory
{
    /// <summary>
    /// Three million kilograms per station, shared across every resource bucket through FreeGrams.
    /// </summary>
    public const long ResourceCapacityGrams = 3_000_000_000L;
    /// <summary>
    /// Credits per colonist; BuyColonists multiplies this by the requested count.
    /// </summary>
    public const long ColonistPrice = 25L;

    /// <summary>
    /// Gives a copy of the station's account for display or checks. A system without a station
    /// yields an empty account.
    /// </summary>
    public static StationAccount Read(
        PlayerProfile profile,
        StarSystemDef? system = null)
    {
        system ??= FactionCatalog.HomeFor(profile);
        var station = system.Station;
        if (station == null) return new StationAccount();
        // A stored account is cloned, so callers can edit the result without touching the profile.
        var account = profile.StationAccounts.TryGetValue(station.Id, out var value) && value is not null
            ? value.Clone()
            : new StationAccount();
        // The legacy Haven pool counts toward Haven's account.
        if (system.Id == StarSystems.Haven.Id) AddLegacy(account, profile.HavenStorageGrams);
        // Unlike Apply, Read does not catch the OverflowException that AddLegacy throws on
        // negative or overflowing legacy stock.
        return account;
    }

    /// <summary>True while the starter builder waits at the home station.</summary>
    public static bool StarterBuilderWaiting(PlayerProfile profile, StarSystemDef? system = null)
    {
        system ??= FactionCatalog.HomeFor(profile);
        // The starter waits at the home station only.
        var leader = FactionCatalog.HomeFor(profile);
        // Any system other than the profile's home answers false, even while the introduction is
        // at CollectBuilder.
        return system.HasStation && system.Id == leader.Id &&
            profile.Introduction == StarterIntroduction.CollectBuilder;
    }

    public static CommandResult Buy(PlayerProfile profile, ResourceType resource,
                                    long grams, StarSystemDef? system = null) =>
        Apply(profile, system, (copy, account, current) =>
        {
            if (!Quantity(resource, grams)) return CommandResult.InvalidArgument;
            if (!current.Trades(resource)) return CommandResult.NotTraded;
            // Quantity has already made grams a whole number of millions, so the division is
            // exact. For example, 5,000,000 g at a buy price of 12 costs 5 × 12 = 60 credits.
            // Prices come from HavenStation for every station.
            long cost = checked(grams / 1_000_000 *
                                HavenStation.Prices[(int)resource].Item1);
            if (copy.Credits < cost) return CommandResult.NotEnoughCredits;
            // The credit check runs before the capacity check, so a buyer short on both gets
            // NotEnoughCredits.
            if (account.FreeGrams < grams) return CommandResult.CargoFull;
            account.Grams[(int)resource] = checked(account.Grams[(int)resource] + grams);
            copy.Credits = checked(copy.Credits - cost);
            return CommandResult.Ok;
        });

    public static CommandResult Sell(PlayerProfile profile, ResourceType resource,
                                     long grams, StarSystemDef? system = null) =>
        Apply(profile, system, (copy, account, current) =>
        {
            if (!Quantity(resource, grams)) return CommandResult.InvalidArgument;
            if (!current.Trades(resource)) return CommandResult.NotTraded;
            if (account.Grams[(int)resource] < grams) return CommandResult.NotEnoughResources;
            // Item2 is the per-million sell price; for example, 3,000,000 g at 7 pays 21 credits.
            long credits = checked(grams / 1_000_000 *
                                   HavenStation.Prices[(int)resource].Item2);
            copy.Credits = checked(copy.Credits + credits);
            account.Grams[(int)resource] -= grams;
            return CommandResult.Ok;
        });

    public static CommandResult BuyColonists(PlayerProfile profile, int count,
                                             StarSystemDef? system = null) =>
        Apply(profile, system, (copy, account, current) =>
        {
            // The service check comes before count validation, so a bad count at a station that
            // does not buy colonists reports NotTraded.
            if (!NpcStationServices.BuysColonists(current)) return CommandResult.NotTraded;
            if (count <= 0) return CommandResult.InvalidArgument;
            // Count is widened to long before multiplying, so only a result past the long range
            // can overflow.
            long cost = checked((long)count * ColonistPrice);
            if (copy.Credits < cost) return CommandResult.NotEnoughCredits;
            account.Colonists = checked(account.Colonists + count);
            copy.Credits = checked(copy.Credits - cost);
            return CommandResult.Ok;
        });

    public static CommandResult BuyVehicle(PlayerProfile profile, UnitKind kind,
                                           StarSystemDef? system = null) =>
        Apply(profile, system, (copy, account, current) =>
        {
            if (!NpcStationServices.BuysVehicles(current)) return CommandResult.NotTraded;
            if (!UnitCatalog.IsBuildable(kind)) return CommandResult.InvalidArgument;
            var spec = UnitCatalog.Get(kind);
            // A buildable kind with no positive shipyard price cannot be bought here.
            if (spec.ShipyardPrice <= 0) return CommandResult.NotTraded;
            // Both the player's research and the current system must allow the unit's tech.
            if (!TechCatalog.Knows(copy.Techs, spec.Tech) || !current.Allows(spec.Tech)) return CommandResult.TechLocked;
            if (copy.Credits < spec.ShipyardPrice) return CommandResult.NotEnoughCredits;
            account.GroundUnits[(int)kind] = checked(account.GroundUnits[(int)kind] + 1);
            copy.Credits = checked(copy.Credits - spec.ShipyardPrice);
            return CommandResult.Ok;
        });

    public static CommandResult LoadGoods(PlayerProfile profile, ResourceType resource,
                                          long grams, StarSystemDef? system = null) =>
        Apply(profile, system, (copy, account, _) =>
        {
            if (!Quantity(resource, grams)) return CommandResult.InvalidArgument;
            if (account.Grams[(int)resource] < grams) return CommandResult.NotEnoughResources;
            // The limit here is the ship cargo's free space, not the station's.
            if (copy.Cargo.FreeGrams < grams) return CommandResult.CargoFull;
            copy.Cargo.Grams[(int)resource] = checked(copy.Cargo.Grams[(int)resource] + grams);
            account.Grams[(int)resource] -= grams;
            return CommandResult.Ok;
        });

    public static CommandResult UnloadGoods(PlayerProfile profile, ResourceType resource,
                                            long grams, StarSystemDef? system = null) =>
        Apply(profile, system, (copy, account, _) =>
        {
            if (!Quantity(resource, grams)) return CommandResult.InvalidArgument;
            if (copy.Cargo.Grams[(int)resource] < grams) return CommandResult.NotEnoughResources;
            // Unloading is limited by the station's shared capacity, not the ship's.
            if (account.FreeGrams < grams) return CommandResult.CargoFull;
            account.Grams[(int)resource] = checked(account.Grams[(int)resource] + grams);
            copy.Cargo.Grams[(int)resource] -= grams;
            return CommandResult.Ok;
        });

    public static CommandResult LoadColonists(PlayerProfile profile, int count,
                                              StarSystemDef? system = null) =>
        Apply(profile, system, (copy, account, _) =>
        {
            if (count <= 0) return CommandResult.InvalidArgument;
            if (account.Colonists < count) return CommandResult.NotEnoughSettlers;
            // A ship holds at most 60 settlers, the same cap Valid(ShipCargo) enforces. With 55
            // aboard, loading 6 fails because 6 > 60 − 55.
            if (count > 60 - copy.Cargo.Settlers) return CommandResult.CargoFull;
            copy.Cargo.Settlers = checked(copy.Cargo.Settlers + count);
            account.Colonists -= count;
            return CommandResult.Ok;
        });

    public static CommandResult UnloadColonists(PlayerProfile profile, int count,
                                                StarSystemDef? system = null) =>
        Apply(profile, system, (copy, account, _) =>
        {
            if (count <= 0) return CommandResult.InvalidArgument;
            if (copy.Cargo.Settlers < count) return CommandResult.NotEnoughSettlers;
            // The station account has no colonist cap, so only int overflow can stop an unload.
            account.Colonists = checked(account.Colonists + count);
            copy.Cargo.Settlers -= count;
            return CommandResult.Ok;
        });

    public static CommandResult LoadVehicle(PlayerProfile profile, UnitKind kind,
                                            StarSystemDef? system = null) =>
        Apply(profile, system, (copy, account, current) =>
        {
            if (!UnitCatalog.IsBuildable(kind)) return CommandResult.InvalidArgument;
            // The starter builder handoff takes nothing from station stock.
            bool starter = kind == UnitKind.GroundBuilder &&
                StarterBuilderWaiting(copy, current);
            // The starter handoff skips the stock check here and the decrement below.
            if (!starter && account.GroundUnits[(int)kind] == 0) return CommandResult.NotEnoughResources;
            // Units larger than size class 2 cannot be carried as cargo.
            if ((byte)UnitCatalog.Get(kind).Size > 2)
                return CommandResult.ClassTooLarge;
            // At most four vehicles fit aboard, whatever their kind.
            if (copy.Cargo.Vehicles.Count >= 4) return CommandResult.CargoFull;
            copy.Cargo.Vehicles.Add(kind);
            // The handoff moves the introduction on to Undock, so StarterBuilderWaiting is false
            // from then on.
            if (starter) copy.Introduction = StarterIntroduction.Undock;
            else account.GroundUnits[(int)kind]--;
            return CommandResult.Ok;
        });

    public static CommandResult UnloadVehicle(PlayerProfile profile, UnitKind kind,
                                              StarSystemDef? system = null) =>
        Apply(profile, system, (copy, account, _) =>
        {
            if (!UnitCatalog.IsBuildable(kind)) return CommandResult.InvalidArgument;
            // Removes one matching vehicle; NotEnoughResources is returned when none of that kind
            // is aboard.
            if (!copy.Cargo.Vehicles.Remove(kind)) return CommandResult.NotEnoughResources;
            account.GroundUnits[(int)kind] = checked(account.GroundUnits[(int)kind] + 1);
            return CommandResult.Ok;
        });

    /// <summary>Hands over the starter builder at the home station.</summary>
    public static CommandResult LoadStarterBuilder(PlayerProfile profile,
                                                   StarSystemDef? system = null)
    {
        // A system other than home, or one without a station, gives NotTraded. At home with no
        // builder waiting, the result is InvalidArgument.
        system ??= FactionCatalog.HomeFor(profile);
        if (!system.HasStation || system.Id != FactionCatalog.HomeFor(profile).Id)
            return CommandResult.NotTraded;
        return StarterBuilderWaiting(profile, system)
            ? LoadVehicle(profile, UnitKind.GroundBuilder, system)
            : CommandResult.InvalidArgument;
    }

    /// <summary>
    /// Shared transaction wrapper for the commands. The operation gets the profile clone, that
    /// clone's account for this station, and the system. It must return Ok for any change to reach
    /// the profile.
    /// </summary>
    private static CommandResult Apply(PlayerProfile profile, StarSystemDef? system,
        Func<PlayerProfile, StationAccount, StarSystemDef, CommandResult> operation)
    {
        system ??= FactionCatalog.HomeFor(profile);
        var station = system.Station;
        if (station == null) return CommandResult.NotTraded;
        try
        {
            // Negative revision or gift counters are rejected before any copy is made.
            if (profile.StationAccountsRevision < 0 ||
                profile.CreditRevision < 0 || profile.GiftCreditsReceived < 0)
                return CommandResult.InvalidArgument;
            // Work on a copy; the profile changes only when the operation succeeds.
            var copy = profile.Clone();
            // Migrate old Haven pool before committing station account.
            if (copy.HavenStorageGrams.Any(n => n != 0))
            {
                string haven = StarSystems.Haven.Station!.Id;
                if (!copy.StationAccounts.TryGetValue(haven, out var havenAccount) ||
                    havenAccount == null)
                    copy.StationAccounts[haven] = havenAccount = new StationAccount();
                AddLegacy(havenAccount, copy.HavenStorageGrams);
                // The pool is emptied after the move, so the grams are not counted again through
                // Read or a later Apply.
                copy.HavenStorageGrams = new long[ResourceTypes.Count];
            }
            string id = station.Id;
            // A station without a stored account gets a fresh empty one on the clone.
            if (!copy.StationAccounts.TryGetValue(id, out var account) || account == null)
                copy.StationAccounts[id] = account = new StationAccount();
            // Both the account and the ship cargo are checked after the migration, so migrated
            // stock is checked too.
            if (!Valid(account) || !Valid(copy.Cargo))
                return CommandResult.InvalidArgument;
            var result = operation(copy, account, system);
            if (result != CommandResult.Ok) return result;
            // The revision rises once per successful command.
            copy.StationAccountsRevision = checked(copy.StationAccountsRevision + 1);
            // Commit balance as one publication.
            profile.SetCreditBalance(
                copy.Credits,
                copy.CreditRevision,
                copy.GiftCreditsReceived);
            // Only these fields and the credit balance are copied back; any other change on the
            // clone is dropped.
            profile.StationAccounts = copy.StationAccounts;
            profile.StationAccountsRevision = copy.StationAccountsRevision;
            profile.HavenStorageGrams = copy.HavenStorageGrams;
            profile.Cargo = copy.Cargo;
            profile.Introduction = copy.Introduction;
            return CommandResult.Ok;
        }
        catch (OverflowException) { return CommandResult.InvalidArgument; }
    }

    /// <summary>
    /// The resource index must be below the bucket count, and grams must be a positive whole number
    /// of millions; 2,500,000 g fails.
    /// </summary>
    private static bool Quantity(ResourceType resource, long grams) =>
        (int)resource < ResourceTypes.Count && grams >= 1_000_000 && grams % 1_000_000 == 0;

    /// <summary>
    /// Every stored count must be non-negative before an operation can run.
    /// </summary>
    private static bool Valid(StationAccount account) =>
        account.Colonists >= 0 && account.Grams.All(n => n >= 0) && account.GroundUnits.All(n => n >= 0);

    /// <summary>
    /// Every vehicle aboard must be a buildable kind, and settlers must stay within 0 to 60.
    /// </summary>
    private static bool Valid(ShipCargo cargo) =>
        cargo.Settlers >= 0 && cargo.Settlers <= 60 &&
        cargo.Grams.All(n => n >= 0) && cargo.Vehicles.All(UnitCatalog.IsBuildable);

    /// <summary>Adds every legacy bucket to the account; negative legacy stock throws.</summary>
    private static void AddLegacy(StationAccount account, long[] legacy)
    {
        // Thrown as OverflowException so Apply turns it into InvalidArgument.
        if (legacy.Any(n => n < 0)) throw new OverflowException("Negative legacy station stock.");
        // Legacy data can have more buckets than the account. The account is widened first so
        // every legacy index has a slot; the wider array still passes through the Grams setter.
        if (legacy.Length > account.Grams.Length)
        {
            var widened = new long[legacy.Length];
            account.Grams.CopyTo(widened, 0);
            account.Grams = widened;
        }
        // Each bucket is added with overflow checking.
        for (int i = 0; i < legacy.Length; i++)
            account.Grams[i] = checked(account.Grams[i] + legacy[i]);
    }
}
