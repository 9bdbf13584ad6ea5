/*
 * Holds one player's mutable state: credits with a revision counter, gift totals, research,
 * tutorial flags, ship cargo and flight, haven records and exploded-structure history. Credits has
 * three write paths. The property setter bumps CreditRevision on each real change,
 * SetCreditBalance stores all three balance fields exactly as given, and ApplyGiftCredits adds
 * only the unseen part of a gift total without touching the revision. The two haven record setters
 * turn null into a fresh empty record, so those getters never return null.
 */
using ManKind.Sim.Grid;
using System.Text.Json.Serialization;

namespace ManKind.Sim.Simulation;

/// <summary>Mutable runtime state of one player.</summary>
public sealed class PlayerState
{
    private long _credits;

    public bool CargoVisitEstablished { get; set; }
    public int Id { get; set; }

    /// <summary>Current balance. Every change advances its revision.</summary>
    public long Credits { get => _credits; set { if (_credits != value) CreditRevision = checked(CreditRevision + 1); _credits = value; } }
    public long CreditRevision { get; set; }
    public long GiftCreditsReceived { get; set; }

    /// <summary>
    /// Writes the backing field rather than Credits, so the revision becomes the value passed in
    /// instead of being incremented.
    /// </summary>
    public void SetCreditBalance(long credits, long revision, long received)
    {
        // Only the revision and the gift total are range-checked; the balance itself may be any
        // long.
        if (revision < 0 || received < 0) throw new ArgumentOutOfRangeException(nameof(revision));
        _credits = credits; CreditRevision = revision; GiftCreditsReceived = received;
    }

    /// <summary>Idempotently applies the gift reward by the cumulative total received.</summary>
    public long ApplyGiftCredits(long total)
    {
        if (total < 0) throw new ArgumentOutOfRangeException(nameof(total));
        // A total at or below the amount already received adds nothing, so replaying the same
        // total or an older one has no effect. Example: with 100 received, a total of 150 adds 50
        // and stores 150; a second call with 150 returns 0.
        if (total <= GiftCreditsReceived) return 0;
        // Both checked steps throw OverflowException before any field is written, so a failed call
        // leaves the balance and the gift total unchanged.
        long delta = checked(total - GiftCreditsReceived);
        _credits = checked(_credits + delta);
        // Does not advance the credit revision.
        GiftCreditsReceived = total;
        return delta;
    }
    public int Settlers { get; set; }
    public ulong Techs { get; set; }
    public StarterIntroduction TutorialIntroduction { get; set; }
    public StarterTutorialAchievement TutorialAchievements { get; set; }
    public TechId ResearchTarget { get; set; }
    public ulong ResearchPaid { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// There is one progress slot per TechCatalog entry, sized from TechCatalog.All when the object
    /// is constructed.
    /// </summary>
    public long[] ResearchProgress { get; set; } = new long[TechCatalog.All.Length];
    public ShipCargo Cargo { get; set; } = new ShipCargo();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int ShipHull { get; set; }
    /// <summary>
    /// A JsonIgnore with no condition means that ShipMigrationKnown and Away are never written or
    /// read, so they are false after every load.
    /// </summary>
    [JsonIgnore] public bool ShipMigrationKnown { get; set; }
    public long LastVisitSimSeconds { get; set; } = -1;
    public CellId? ShipLanded { get; set; }
    public SurfaceShipFlight ShipFlight { get; set; }
    [JsonIgnore] public bool Away { get; set; }
    public long HavenCoverUntil { get; set; }
    public HavenRecord HavenRecord { get => _havenRecord; set => _havenRecord = value ?? new HavenRecord(); }
    public HavenGateRecord HavenGate { get => _havenGate; set => _havenGate = value ?? new HavenGateRecord(); }
    public bool HavenGraduated { get; set; }
    public int ReceivingCore { get; set; }
    public string CargoVisitId { get; set; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ExplodedStructure> Exploded { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int ExplodedDropped { get; set; }

    /// <summary>
    /// Because the backing fields start as empty records, the getters return a record even before
    /// any assignment.
    /// </summary>
    private HavenRecord _havenRecord = new();
    private HavenGateRecord _havenGate = new();
}
