using ManKind.Sim.Station;
using ManKind.Sim.Systems;

namespace ManKind.Sim.Simulation;

/// <summary>A player known to another: id, name and how they stand.</summary>
public sealed record Contact(int PlayerId, string Name, Relation Relation);

/// <summary>A hull stored at a station.</summary>
public sealed record StoredHull(string StationId, HullKind Kind);

/// <summary>A player's account-wide state, carried between planets and stations.</summary>
public sealed class PlayerProfile
{
    private long _credits;

    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string FactionId { get; set; } = "";
    /// <summary>The planet or space environment the player is in.</summary>
    public string Location { get; set; } = "";
    public SpacePlace SpacePlace { get; set; } = SpacePlace.Docked;
    public HullKind ShipKind { get; set; }
    public bool ShipsMigrated { get; set; }

    /// <summary>Current balance. Every change advances its revision, as on <see cref="PlayerState"/>.</summary>
    public long Credits { get => _credits; set { if (_credits != value) CreditRevision = checked(CreditRevision + 1); _credits = value; } }
    public long CreditRevision { get; set; }
    public long GiftCreditsReceived { get; set; }
    public long NewGraduateGiven { get; set; }

    public ulong Techs { get; set; }
    public StarterIntroduction Introduction { get; set; }
    public StarterTutorialAchievement TutorialAchievements { get; set; }
    public ShipCargo Cargo { get; set; } = new();
    public string CargoVisitId { get; set; } = "";
    public List<Contact> Contacts { get; set; } = new();

    public HavenRecord Haven { get; set; } = new();
    public HavenGateRecord HavenGate { get; set; } = new();
    /// <summary>Structure count and landed stock per home world (<see cref="FactionCatalog.HomeWorlds"/>).</summary>
    public int[] HavenStructureCounts { get; set; } = new int[FactionCatalog.HomeWorlds.Count];
    public long[] HavenStockGrams { get; set; } = new long[FactionCatalog.HomeWorlds.Count];
    /// <summary>The legacy Haven storage pool, by resource.</summary>
    public long[] HavenStorageGrams { get; set; } = new long[ResourceTypes.Count];

    public Dictionary<string, StationAccount> StationAccounts { get; set; } = new(StringComparer.Ordinal);
    public long StationAccountsRevision { get; set; }
    public List<StoredHull> StoredHulls { get; set; } = new();

    public int Skimmers { get; set; }
    public long SkimmerSinceUnixMs { get; set; }
    public long SkimmerBankGrams { get; set; }
    public long ContractDay { get; set; }
    public List<int> ContractsDone { get; set; } = new();

    /// <summary>Sets a saved balance without advancing the revision.</summary>
    public void SetCreditBalance(long credits, long revision, long received)
    {
        if (revision < 0 || received < 0) throw new ArgumentOutOfRangeException(nameof(revision));
        _credits = credits; CreditRevision = revision; GiftCreditsReceived = received;
    }

    /// <summary>A deep copy: no account, array or list is shared with this profile.</summary>
    public PlayerProfile Clone()
    {
        var c = (PlayerProfile)MemberwiseClone();
        c.Cargo = Cargo.Clone();
        c.Contacts = new(Contacts);
        c.HavenStructureCounts = (int[])HavenStructureCounts.Clone();
        c.HavenStockGrams = (long[])HavenStockGrams.Clone();
        c.HavenStorageGrams = (long[])HavenStorageGrams.Clone();
        c.StationAccounts = StationAccounts.ToDictionary(x => x.Key, x => x.Value?.Clone(), StringComparer.Ordinal);
        c.StoredHulls = new(StoredHulls);
        c.ContractsDone = new(ContractsDone);
        return c;
    }
}
