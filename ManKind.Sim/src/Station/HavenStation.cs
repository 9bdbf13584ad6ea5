/*
 * Runs the station services a player uses at Haven and other systems: buying and selling resources
 * at fixed prices, permits bought by the day against the Graduation state, a storage locker gated
 * by that same state, a daily set of delivery contracts, vehicle sales, the starter builder
 * hand-out, and gas skimmers that draw hydrogen over time. Most commands check the station and
 * their arguments first, change the profile only after every check passes, and return a
 * CommandResult either way. BuyPermit works differently: it leaves the record as it is and returns
 * an updated copy and a cost for the caller to apply. Refund reads the same purchase list through
 * UnusedPurchases.
 */
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;
using ManKind.Sim.Systems;
using ManKind.Sim.Terrain;

namespace ManKind.Sim.Station;

public static class HavenStation
{
    /// <summary>
    /// Prices per resource, indexed by the ResourceType value, in credits per 1,000,000 grams. Buy
    /// charges the Buy price, Sell pays the Sell price, and Contracts derives rewards from both.
    /// </summary>
    public static readonly (long Buy, long Sell)[] Prices =
    {
        (2,1), (3,1), (6,3), (10,5), (20,10), (30,15), (35,18), (30,15), (90,45),
        (150,75), (120,60), (60,30), (200,100), (320,160), (2100,350), (20,2), (100,45),
    };

    /// <summary>
    /// PermitCreditsPerBuildingDay sets the permit day rate per structure. Contracts also reuses it
    /// as the base contract size and as the id stride for each day.
    /// </summary>
    public const int PermitCreditsPerBuildingDay = 10, PermitMinimumBuildings = 6, ContractsPerDay = 4;
    /// <summary>
    /// Each skimmer figure is per skimmer: a price in credits, a draw rate in grams per second and
    /// a tank cap in grams, so one skimmer fills its tank after 50,000 seconds.
    /// </summary>
    public const long SkimmerPrice = 2500, SkimmerGramsPerSecond = 2000, SkimmerTankGrams = 100000000;

    /// <summary>
    /// Gives zero when the Graduation state has no destruction time or that time has passed.
    /// Otherwise it sums the counts as long, with negatives treated as zero, and clamps the result
    /// to int.MaxValue.
    /// </summary>
    public static int PermitStructureCount(HavenRecord record, HavenGateRecord gate,
        IEnumerable<int> counts, long now)
    {
        var g = Graduation.Of(record, gate, now);
        return g.DestructionAt == 0 || now >= g.DestructionAt ? 0
            : (int)Math.Min(int.MaxValue, counts.Sum(n => (long)Math.Max(0, n)));
    }
    /// <summary>
    /// At least PermitMinimumBuildings are billed: 3 structures cost 6 × 10 = 60 credits a day, and
    /// 9 cost 90.
    /// </summary>
    public static long PermitPricePerDay(int structureCount)
        => Math.Max(PermitMinimumBuildings, structureCount) * PermitCreditsPerBuildingDay;

    /// <summary>
    /// On success this returns an updated copy of the record and the cost. On any failure it
    /// returns the unchanged record and a cost of 0, so the caller must apply both the record and
    /// the charge.
    /// </summary>
    public static PermitPurchaseResult BuyPermit(HavenRecord record, HavenGateRecord gate,
        long now, int days, int structureCount, long credits, StarSystemDef? system = null)
    {
        if (!NpcStationServices.HasPermits(system ?? StarSystems.Haven) || gate.LiveFrom == 0) return None(CommandResult.NotTraded);
        var state = Graduation.Of(record, gate, now);
        if (state.Graduated) return None(CommandResult.Graduated);
        // Days must be from 1 to 28 and now must be positive. A record with no cover, or with an
        // open-ended EndOfCover, also cannot take a purchase.
        if (days is < 1 or > 28 || now <= 0) return None(CommandResult.InvalidArgument);
        if (record.Cover == 0) return None(CommandResult.InvalidArgument);
        if (state.EndOfCover == long.MaxValue) return None(CommandResult.InvalidArgument);
        // While a permit is active, the new days stack after EndOfCover at the current structure
        // rate. After it lapses, they start now at the minimum rate, because structureCount is
        // replaced with 0. For example, 3 days with 9 structures cost 90 × 3 = 270 while active,
        // but 180 once lapsed.
        bool active = state.DestructionAt > now;
        var start = active ? state.EndOfCover : now;
        var end = Graduation.Add(start, days * Graduation.DayMs);
        // A purchase may not run past now plus MaximumPermitMs, which caps how far ahead cover can
        // be stacked.
        if (end > Graduation.Add(now, Graduation.MaximumPermitMs)) return None(CommandResult.InvalidArgument);

        long rate = PermitPricePerDay(active ? structureCount : 0);
        long cost = rate * days;
        if (credits < cost) return None(CommandResult.NotEnoughCredits);
        // Old purchases are cut down to the part still ahead of now, and the new one goes last, so
        // the list stays in time order for UnusedPurchases and Refund.
        var retained = UnusedPurchases(record, now, record.Cover)
            .Append(new PermitPurchase(start, end, rate)).ToArray();
        // RestartedAt only moves forward, and only when a lapsed permit is restarted.
        return new(CommandResult.Ok,
            record with
            {
                Cover = Math.Max(record.Cover, end),
                Paid = retained,
                RestartedAt = active ? record.RestartedAt : Math.Max(record.RestartedAt, now),
            }, cost);

        PermitPurchaseResult None(CommandResult result) => new(result, record, 0);
    }

    /// <summary>
    /// The purchases are treated as laid back to back and ending at cover. Walking newest first,
    /// each one takes the window from cover minus its length up to cover, clipped at cutoff, and
    /// the walk stops once cover reaches cutoff. For example, with A of 5 days then B of 3 days,
    /// cover at day 10 and cutoff at day 8, B becomes 8 to 10 and A is dropped. The result comes
    /// back in time order, and zero-length entries are skipped.
    /// </summary>
    private static IReadOnlyList<PermitPurchase> UnusedPurchases(HavenRecord record, long cutoff, long cover)
    {
        var retained = new List<PermitPurchase>();
        foreach (var p in (record.Paid ?? Array.Empty<PermitPurchase>()).Reverse())
        {
            if (cover <= cutoff) break;
            var length = Math.Max(0, p.Until - p.From);
            var end = Math.Max(cutoff, cover - length);
            if (end < cover) retained.Add(p with { From = end, Until = cover });
            cover = end;
        }
        retained.Reverse();
        return retained;
    }

    /// <summary>
    /// Graduation is evaluated at long.MaxValue to get the final state. The method gives 0 unless
    /// graduated and not yet refunded, and it does not set Refunded itself.
    /// </summary>
    public static long Refund(HavenRecord record, HavenGateRecord gate)
    {
        var state = Graduation.Of(record, gate, long.MaxValue);
        if (!state.Graduated || record.Refunded) return 0;
        decimal refund = 0;
        // Cover minus record.Credit, floored at zero, is the top of the stack and state.Cut is the
        // bottom, so only time between the two is refunded.
        foreach (var purchase in UnusedPurchases(record, state.Cut,
                     Math.Max(0L, record.Cover - record.Credit)))
        {
            if (purchase.CreditsPerDay <= 0) continue;
            // Only whole minutes count: the millisecond length is divided by 60,000 with
            // truncation before it is priced.
            var minutes = (decimal)((purchase.Until - purchase.From) / 60_000);
            refund += minutes * purchase.CreditsPerDay;
        }
        // Minutes times the day rate are divided by 1,440 minutes a day and floored. For example,
        // 2,160 unused minutes at 60 a day give 129,600 / 1,440 = 90 credits.
        return (long)Math.Min(new decimal(long.MaxValue), Math.Floor(refund / 1440));
    }

    public static CommandResult StoreGoods(PlayerProfile profile, ResourceType resource, long grams,
        StarSystemDef? system = null) => StoreGoods(profile, profile.Haven, profile.HavenGate,
        resource, grams, system);

    /// <summary>
    /// Goods move from the hold into the locker only at Haven's own station, and only within the
    /// capacity Graduation grants; zero capacity means storage is locked.
    /// </summary>
    public static CommandResult StoreGoods(PlayerProfile profile, HavenRecord record,
        HavenGateRecord gate, ResourceType resource, long grams, StarSystemDef? system = null)
    {
        if (!Valid(resource) || grams <= 0) return CommandResult.InvalidArgument;
        var station = system ?? StarSystems.Haven;
        if (!station.HasStation || station.Id != StarSystems.Haven.Id) return CommandResult.NotTraded;
        var capacity = Graduation.Of(record, gate, long.MaxValue).StorageCapacityGrams;
        if (capacity == 0) return CommandResult.TechLocked;
        if (profile.Cargo.Grams[(int)resource] < grams) return CommandResult.NotEnoughResources;
        // Capacity is shared by all resources, so the locker's total plus the new grams must stay
        // within it.
        if (grams > capacity - profile.HavenStorageGrams.Sum()) return CommandResult.CargoFull;
        profile.Cargo.Grams[(int)resource] -= grams;
        profile.HavenStorageGrams[(int)resource] += grams;
        return CommandResult.Ok;
    }

    public static CommandResult TakeGoods(PlayerProfile profile, ResourceType resource, long grams,
        StarSystemDef? system = null) => TakeGoods(profile, profile.Haven, profile.HavenGate,
        resource, grams, system);

    /// <summary>
    /// The gate here is StorageOpen rather than capacity, and the limit is the free space in the
    /// hold.
    /// </summary>
    public static CommandResult TakeGoods(PlayerProfile profile, HavenRecord record,
        HavenGateRecord gate, ResourceType resource, long grams, StarSystemDef? system = null)
    {
        if (!Valid(resource) || grams <= 0) return CommandResult.InvalidArgument;
        var station = system ?? StarSystems.Haven;
        if (!station.HasStation || station.Id != StarSystems.Haven.Id) return CommandResult.NotTraded;
        if (!Graduation.Of(record, gate, long.MaxValue).StorageOpen) return CommandResult.TechLocked;
        if (profile.HavenStorageGrams[(int)resource] < grams) return CommandResult.NotEnoughResources;
        if (grams > profile.Cargo.FreeGrams) return CommandResult.CargoFull;
        profile.HavenStorageGrams[(int)resource] -= grams;
        profile.Cargo.Grams[(int)resource] += grams;
        return CommandResult.Ok;
    }

    /// <summary>
    /// Buckets Unix milliseconds by 3,600,000, so 7,300,000 gives 2. Contracts and Fulfill use the
    /// result as their day key.
    /// </summary>
    public static long ContractDay(long unixMs) => unixMs / 3600000;

    /// <summary>
    /// Pays grams × Sell / 1,000,000 with truncation. For example, 1,500,000 g at a Sell price of 3
    /// pays 4 credits, and 300,000 g at the same price pays 0.
    /// </summary>
    public static CommandResult Sell(PlayerProfile p, ResourceType r, long grams, StarSystemDef? system = null)
    {
        if (!Valid(r) || grams <= 0) return CommandResult.InvalidArgument;
        var station = system ?? StarSystems.Haven;
        if (!station.Trades(r)) return CommandResult.NotTraded;
        if (p.Cargo.Grams[(int)r] < grams) return CommandResult.NotEnoughResources;
        p.Cargo.Grams[(int)r] -= grams;
        p.Credits += grams * Prices[(int)r].Sell / 1_000_000;
        return CommandResult.Ok;
    }

    /// <summary>
    /// The cost rounds up, so a partial million grams is charged in full: 1,500,000 g at Buy 6
    /// costs 9, and 1,000,001 g at Buy 2 costs 3.
    /// </summary>
    public static CommandResult Buy(PlayerProfile p, ResourceType r, long grams, StarSystemDef? system = null)
    {
        if (!Valid(r) || grams <= 0) return CommandResult.InvalidArgument;
        var station = system ?? StarSystems.Haven;
        if (!station.Trades(r)) return CommandResult.NotTraded;
        long cost = CeilDiv(grams * Prices[(int)r].Buy, 1_000_000);
        if (p.Credits < cost) return CommandResult.NotEnoughCredits;
        if (p.Cargo.FreeGrams < grams) return CommandResult.CargoFull;
        p.Credits -= cost;
        p.Cargo.Grams[(int)r] += grams;
        return CommandResult.Ok;
    }

    /// <summary>
    /// Hands the starter a builder at their home station during the introduction.
    /// </summary>
    public static CommandResult LoadStarterBuilder(PlayerProfile p,
        StarSystemDef? system = null)
    {
        // The system defaults to the player's faction home and must equal it.
        system ??= FactionCatalog.HomeFor(p);
        if (!system.HasStation || system.Id != FactionCatalog.HomeFor(p).Id)
            return CommandResult.NotTraded;
        // The call is valid only at the CollectBuilder step. Because it then moves the player to
        // Undock, a repeat call fails with InvalidArgument.
        if (p.Introduction != StarterIntroduction.CollectBuilder) return CommandResult.InvalidArgument;
        if (p.Cargo.Vehicles.Count >= 4) return CommandResult.CargoFull;
        p.Cargo.Vehicles.Add(UnitKind.GroundBuilder);
        p.Introduction = StarterIntroduction.Undock;
        return CommandResult.Ok;
    }

    /// <summary>
    /// Buys a craft or vehicle from the station yard and puts it in the hold.
    /// </summary>
    public static CommandResult BuyVehicle(PlayerProfile p, UnitKind kind,
        StarSystemDef? system = null)
    {
        // The vehicle must be buildable, have a shipyard price, fit in the hold, and use a tech
        // the player knows and this system allows. The hold carries at most four vehicles.
        if (!NpcStationServices.BuysVehicles(system ?? StarSystems.Haven))
            return CommandResult.NotTraded;
        if (!UnitCatalog.IsBuildable(kind)) return CommandResult.InvalidArgument;
        var spec = UnitCatalog.Get(kind);
        if (spec.ShipyardPrice <= 0) return CommandResult.InvalidArgument;
        if (spec.Size > ShipCargo.MaxVehicle) return CommandResult.InvalidArgument;
        if (!TechCatalog.Knows(p.Techs, spec.Tech)) return CommandResult.TechLocked;
        if (!(system ?? StarSystems.Haven).Allows(spec.Tech)) return CommandResult.TechLocked;
        if (p.Cargo.Vehicles.Count >= 4) return CommandResult.CargoFull;
        if (p.Credits < spec.ShipyardPrice) return CommandResult.NotEnoughCredits;
        p.Credits -= spec.ShipyardPrice;
        p.Cargo.Vehicles.Add(kind);
        return CommandResult.Ok;
    }

    /// <summary>
    /// Returns no contracts where the system offers none. It throws if the system is missing from
    /// StarSystems.All, because its position there feeds both the seed and the ids.
    /// </summary>
    public static IReadOnlyList<Contract> Contracts(long day, StarSystemDef? system = null)
    {
        system ??= StarSystems.Haven;
        if (!NpcStationServices.HasContracts(system)) return Array.Empty<Contract>();
        int systemIndex = StarSystems.All.ToList().IndexOf(system);
        if (systemIndex < 0)
            throw new ArgumentException($"system '{system.Id}' is not in StarSystems.All", nameof(system));
        // The seed comes from the day and the system's position, and Fulfill rebuilds this same
        // list to find a contract by id.
        var rng = new DetRandom((ulong)(0x5EEDC0DEL ^ day) + (ulong)systemIndex * 0x9E3779B9UL);
        var pool = system.ContractPool;
        var list = new List<Contract>(ContractsPerDay);
        for (int i = 0; i < ContractsPerDay; i++)
        {
            var r = pool[rng.NextInt(pool.Count)];
            // The amount here counts millions of grams, the same unit as the prices, and is scaled
            // by 1,000,000 when the contract is stored.
            long grams = PermitCreditsPerBuildingDay + rng.NextInt(31);
            // The reward is the amount × Sell × (16 plus a random draw) / 10. Where the station
            // trades the resource, it is capped at 95% of the buy cost. For example, 20 units at
            // prices (30, 15) with a factor of 20 give 600, capped to 20 × 30 × 19 / 20 = 570.
            long reward = grams * Prices[(int)r].Sell * (16 + rng.NextInt(9)) / 10;
            if (system.Trades(r)) reward = Math.Min(reward, grams * Prices[(int)r].Buy * 19 / 20);
            // The id packs the system position × 1,000,000, plus the day modulo 100,000 times 10,
            // plus the slot index.
            list.Add(new Contract(systemIndex * 1_000_000 + (int)(day % 100000) * PermitCreditsPerBuildingDay + i, r, grams * 1_000_000, reward));
        }
        return list;
    }

    public static CommandResult Fulfill(PlayerProfile p, int contractId, long nowUnixMs,
        StarSystemDef? system = null)
    {
        if (!NpcStationServices.HasContracts(system ?? StarSystems.Haven)) return CommandResult.NotTraded;
        long day = ContractDay(nowUnixMs);
        // The player's set of completed contracts is cleared when the day key changes, so ids are
        // remembered for one day only.
        if (p.ContractDay != day) { p.ContractDay = day; p.ContractsDone.Clear(); }
        var c = Contracts(day, system).FirstOrDefault(x => x.Id == contractId);
        if (c is null) return CommandResult.NoSuchContract;
        // Existence is checked before completion, so an id from an earlier day reports
        // NoSuchContract.
        if (p.ContractsDone.Contains(contractId)) return CommandResult.ContractDone;
        if (p.Cargo.Grams[(int)c.Resource] < c.Grams) return CommandResult.NotEnoughResources;
        p.Cargo.Grams[(int)c.Resource] -= c.Grams;
        p.Credits += c.Reward;
        p.ContractsDone.Add(contractId);
        return CommandResult.Ok;
    }

    // --- Hydrogen traffic ------------------------------------------------

    public static long SkimmedGrams(PlayerProfile p, long nowUnixMs)
    {
        if (p.Skimmers <= 0) return 0;
        var elapsed = Math.Max(0, (nowUnixMs - p.SkimmerSinceUnixMs) / 1000);
        var limit = p.Skimmers * SkimmerTankGrams;
        return Math.Min(limit, p.SkimmerBankGrams + Math.Min(limit, elapsed * p.Skimmers * SkimmerGramsPerSecond));
    }

    public static CommandResult BuySkimmer(PlayerProfile p, long nowUnixMs,
        StarSystemDef? system = null)
    {
        var station = system ?? StarSystems.Haven;
        if (!station.HasStation || station.SkimmerGiant is null) return CommandResult.NotTraded;
        if (!TechCatalog.Knows(p.Techs, TechId.GasSkimming)) return CommandResult.TechLocked;
        if (p.Credits < SkimmerPrice) return CommandResult.NotEnoughCredits;
        // The draw so far is banked at the old skimmer count and the clock restarts before a
        // skimmer is added, so past time is not recounted at the new rate.
        p.SkimmerBankGrams = SkimmedGrams(p, nowUnixMs);
        p.SkimmerSinceUnixMs = nowUnixMs;
        p.Credits -= SkimmerPrice;
        p.Skimmers++;
        return CommandResult.Ok;
    }

    /// <summary>Takes what the skimmers drew, up to hold space.</summary>
    public static CommandResult CollectHydrogen(PlayerProfile p, long nowUnixMs,
        StarSystemDef? system = null)
    {
        var station = system ?? StarSystems.Haven;
        if (!station.HasStation || station.SkimmerGiant is null) return CommandResult.NotTraded;
        if (p.Skimmers <= 0) return CommandResult.UnknownStructure;
        long grams = SkimmedGrams(p, nowUnixMs);
        long take = Math.Min(grams, p.Cargo.FreeGrams);
        // Fails when the hold has no room or nothing has been drawn. Whatever the hold cannot take
        // stays banked, and the clock restarts at now.
        if (take <= 0) return CommandResult.CargoFull;
        p.Cargo.Grams[(int)ResourceType.Hydrogen] += take;
        p.SkimmerBankGrams = grams - take;
        p.SkimmerSinceUnixMs = nowUnixMs;
        return CommandResult.Ok;
    }

    private static bool Valid(ResourceType r) => (byte)r < (byte)ResourceTypes.Count;
    /// <summary>
    /// Ceiling division for a non-negative a and a positive b.
    /// </summary>
    private static long CeilDiv(long a, long b) => (a + b - 1) / b;
}
