
namespace ManKind.Sim.Simulation;

/// <summary>The graduation state (TRADE.md), derived from the haven's record and the gate's
/// timeline: whether the gate is live, whether and when the haven graduated, the cut the
/// graduation clock starts from, the end of cover and the destruction deadline that follows it,
/// the storage capacity and the end of the new-graduate gift limit.</summary>
public sealed record GraduationState(
    bool Live, bool Graduated, bool StorageOpen,
    long GraduatedAt, long Cut, long EndOfCover,
    long DestructionAt, long StorageCapacityGrams, long GiftLimitEndsAt,
    GraduationKind Kind);

public static class Graduation
{
    public const long DayMs = 86_400_000;
    public const long StarterPermitMs = 14 * DayMs; // 1 209 600 000
    public const long MaximumPermitMs = 28 * DayMs; // 2 419 200 000
    /// <summary>
    /// 12 hours, 43 200 000 ms, added to the end of cover to give the destruction deadline.
    /// </summary>
    public const long DestructionDelayMs = 12L * 60L * 60L * 1000L;
    public const long ReopeningGraceMs = 7 * DayMs; // 604 800 000
    public const long GiftWindowMs = 7 * DayMs; // 604 800 000
    public const long NewGraduateGiftLimit = 3_000;
    public const long StorageGrams = 3_000_000_000;

    /// <summary>
    /// With the default nowMs every planned reopening counts as passed, so the locked clock applies
    /// whenever its other conditions hold.
    /// </summary>
    public static GraduationState Of(HavenRecord record, HavenGateRecord gate, long nowMs = long.MaxValue)
    {
        // A zero LiveFrom means the gate is not live; MayTrade and GiftAllowance test it the same
        // way.
        var live = gate.LiveFrom > 0;
        var graduated = live &&
                        gate.ReopenedAt > 0 &&
                        record.Score > 0;
        // A graduation counts as a reopening when TL1 was reached no later than the gate reopened.
        var reopening = graduated && record.Tl1At > 0 && record.Tl1At <= gate.ReopenedAt;

        // Graduation is the later of reopening and score, e.g. ReopenedAt 1 000 and Score 5 000
        // give 5 000.
        var graduatedAt = graduated
            ? Math.Max(gate.ReopenedAt, record.Score)
            : 0;
        // A reopening graduation starts its clock one grace period late, e.g. 5 000 + 604 800 000
        // = 604 805 000.
        var cut = graduated
            ? Add(
                graduatedAt,
                reopening
                    ? ReopeningGraceMs
                    : 0)
            : 0;

        var reopeningArrived = record.Cover > 0 &&
                               gate.ReopeningPlanned > 0 &&
                               record.HoldingSince < gate.ReopeningPlanned &&
                               Add(record.Cover, DestructionDelayMs) > gate.ReopeningPlanned;

        // TL1 arrival before Cover + 12 h while a reopening was planned: the
        // clock locks once the planned reopening instant has passed.
        var postCoverTl1 = live && record.Tl1At > 0 && record.Tl1At < Add(record.Cover, DestructionDelayMs) && reopeningArrived;
        // The clock locks only from the planned reopening onward, and only while the gate has not
        // reopened or this graduation is a reopening.
        var lockedClock = postCoverTl1 && nowMs >= gate.ReopeningPlanned && (gate.ReopenedAt == 0 || reopening);
        // A locked clock with no reopening yet has no end of cover (long.MaxValue); otherwise a
        // graduate takes the earlier of its cover and cut plus credit.
        var baseClock = lockedClock
            ? (gate.ReopenedAt == 0
                ? long.MaxValue
                : Add(cut, record.Credit))
            : graduated
                ? Math.Min(record.Cover, Add(cut, record.Credit))
                : record.Cover;

        // The typed workspace exit distinguishes early exit from TL1: HoldingSince is
        // not reset by graduation, so it cannot act as a proxy.
        var kind = !graduated
            ? GraduationKind.New
            : reopening
                ? GraduationKind.Reopening
                : record.LeftAt > 0 && (record.Tl1At == 0 || record.LeftAt < record.Tl1At)
                    ? GraduationKind.Early
                    : GraduationKind.Tl1;
        // A zero end of cover gives a zero destruction deadline rather than 12 hours.
        return new GraduationState(
            live, graduated, record.Score > 0,
            graduatedAt, cut,
            baseClock,
            baseClock == 0
                ? 0
                : Add(baseClock, DestructionDelayMs),
            record.Score > 0 ? StorageGrams : 0,
            graduated
                ? Add(cut, GiftWindowMs)
                : 0,
            kind);
    }

    /// <summary>While the gate is live, trade requires both parties to be
    /// graduates; before the gate goes live every pair trades.</summary>
    public static bool MayTrade(HavenGateRecord gate, System.Func<int, bool> isGraduate, int a, int b)
        => gate.LiveFrom == 0 || (isGraduate(a) && isGraduate(b));

    /// <summary>The new graduate's gift allowance: up to the flat gift limit, less
    /// what was already given, until the gift window after the reopening (or the
    /// later score) has passed. null = no gift limit (gate not live, not reopened,
    /// or no score).</summary>
    public static long? GiftAllowance(HavenGateRecord gate, long score, long given, long now)
    {
        if (gate.LiveFrom == 0 || gate.ReopenedAt == 0 || score <= 0) return null;
        var reopeningStart = score <= gate.ReopenedAt
            ? Add(gate.ReopenedAt, GiftWindowMs)
            : score;
        return now < Add(reopeningStart, GiftWindowMs)
            ? Math.Max(0, NewGraduateGiftLimit - given)
            : null;
    }

    public static long? GiftAllowance(HavenRecord record, HavenGateRecord gate, long given, long now)
    {
        // The window ends GiftWindowMs after the cut, so a reopening graduate gets 14 days from
        // graduation.
        var graduation = Of(record, gate, now);
        return graduation.Graduated && now < graduation.GiftLimitEndsAt
            ? Math.Max(0, NewGraduateGiftLimit - given)
            : null;
    }

    /// <summary>Credits the time from a graduation inside the outage up to its end,
    /// never lowering the existing credit. Deterministic and pure.</summary>
    public static HavenRecord CreditGraduationInOutage(HavenRecord record, HavenGateRecord gate, long from, long until)
    {
        var graduation = Of(record, gate);
        // Only a graduation inside [from, until) earns credit.
        if (!graduation.Graduated || graduation.GraduatedAt < from || graduation.GraduatedAt >= until) return record;
        // E.g. graduation at 100 and until 400 credit 300; a larger existing credit is kept.
        var credited = until - graduation.GraduatedAt;
        return credited <= record.Credit ? record : record with { Credit = credited };
    }

    /// <summary>Saturating timestamp addition shared by gift and graduation helpers.</summary>
    public static long Add(long value, long increment) => increment <= 0 || value <= long.MaxValue - increment
        ? value + increment
        : long.MaxValue;
}

/// <summary>A hold's capacities: goods in grams, settler slots, vehicle slots and
/// the largest vehicle it takes. None carries nothing.</summary>
public sealed record HoldSpec(long Grams, int Settlers, int VehicleSlots, VehicleSize? MaxVehicle)
{
    public static readonly HoldSpec None = new(0, 0, 0, null);
    public static HoldSpec Goods(long grams) => new(grams, 0, 0, null);
}

/// <summary>A hangar: its number of slots and the largest hull it moors.</summary>
public sealed record HangarSpec(int Slots, HullSize MaxSize);
