using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ManKind.Sim.Simulation;
using ManKind.Sim.Station;
using ManKind.Sim.Systems;

namespace ManKind.Net;

/// <summary>
/// Presentation facts about the Haven opening and graduation (SPEC.md §4.7/§12.5): frozen wire
/// values rendered in one place, the closure banner, the cover, refund &amp; destruction notices,
/// the gate checks and the gift row notes. Everything is a pure function of the view.
/// </summary>
public static class HavenPresentation
{
    public static int ExtendDays(HavenView h, long now)
    {
        // Nothing can be extended on a test server, after graduation, or while cover is held for a
        // late reopening.
        if (!h.Live || h.Graduated || h.EndOfCoverUnixMs == long.MaxValue) return 0;
        // While destruction is still ahead, extending counts from the current end of cover. Once
        // it has passed, extending counts from now.
        var reference = h.DestructionUnixMs > now ? h.EndOfCoverUnixMs : now;
        var deadline = Graduation.Add(now, Graduation.MaximumPermitMs);
        // The result is whole days that still fit inside 28 days from now, floored and clamped to
        // 0..28. For example, if cover ends in 10 days, 18 more days fit. After destruction, all
        // 28 fit.
        return (int)Math.Clamp((deadline - reference) / Graduation.DayMs, 0, 28);
    }

    /// <summary>The per-player gate state (SPEC.md §12.5): the gate rules fed with a record rebuilt
    /// from the view, and the Cinder closure while test closures are open off a live server.</summary>
    public static GateState GateState(PlayerView view, StarSystemDef system, SystemBody gate)
    {
        // Closures are ignored only when test closures are open and the server is not live,
        // including when the view carries no Haven state.
        var cinder = view.GatePolicy is { TestClosuresOpen: true } && view.Haven is not { Live: true };
        var h = view.Haven;
        if (h == null) return GateRules.StateOf(view.Techs, system, gate, ignoreClosures: cinder);
        // The record is rebuilt from the view's flags alone: LeftAt and ReopenedAt carry only
        // whether they are set, not when.
        var record = new HavenRecord { LeftAt = h.Graduated ? 1 : 0 };
        var state = new HavenGateRecord { LiveFrom = h.Live ? 1 : 0, ReopenedAt = h.GateReopened ? 1 : 0 };
        return GateRules.StateOf(view.Techs, system, gate, record, state,
            ignoreClosures: cinder || (h.Live && h.GateReopened));
    }

    /// <summary>Whether this gate keeps travellers out (SPEC.md §4.4): on a live server a haven exit
    /// is closed until the gates reopen; otherwise the gate rules decide.</summary>
    public static bool IsGateClosed(PlayerView view, StarSystemDef system, SystemBody gate)
    {
        // A gate with no destination, or one whose destination is unknown, never counts as closed.
        if (gate.GateTo == null) return false;
        var destination = StarSystems.ById(gate.GateTo);
        if (destination == null) return false;
        var h = view.Haven;
        if (h != null && h.Live)
        {
            // On a live server a Haven exit opens exactly when the gates have reopened, whatever
            // the other gate rules say.
            if (GateRules.IsHavenExit(system, destination)) return !h.GateReopened;
            return GateRules.IsClosed(system, gate, h.GateReopened && GateRules.IsHavenDestination(destination));
        }
        return GateRules.IsClosed(system, gate, view.GatePolicy is { TestClosuresOpen: true });
    }

    /// <summary>Whether any gate out of the player's home system is closed (SPEC.md §4.7).</summary>
    public static bool HavenExitsClosed(PlayerView view)
    {
        var home = FactionCatalog.HomeFor(view.FactionId);
        // One closed gate out of the home system is enough.
        return home.Gates.Any(gate => IsGateClosed(view, home, gate));
    }

    /// <summary>Whether passing this transit would be early graduation (SPEC.md §4.7): a
    /// not-yet-graduated player leaving Haven through a reopened exit on a live server.</summary>
    public static bool NeedsEarlyConfirmation(PlayerView view, StarSystemDef from, StarSystemDef to)
    {
        var h = view.Haven;
        // Already-graduated players, and test servers, never need the early-graduation
        // confirmation.
        return GateRules.IsHavenExit(from, to) && h is { Live: true, GateReopened: true, Graduated: false };
    }

    /// <summary>Whether a system lies beyond closed gates (SPEC.md §4.7/§12.5): it cannot be reached
    /// from the player's home system through gates that are open for this player.</summary>
    public static bool BeyondClosedGate(PlayerView view, StarSystemDef system)
    {
        var home = FactionCatalog.HomeFor(view.FactionId);
        var reachable = new HashSet<string> { home.Id };
        var queue = new Queue<StarSystemDef>();
        queue.Enqueue(home);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var gate in current.Gates)
            {
                StarSystemDef next;
                // The assignment happens inside the condition, so next is only used after a
                // successful lookup.
                if (gate.GateTo == null || (next = StarSystems.ById(gate.GateTo)) == null) continue;
                // Add returns false for a system already reached, which stops the search from
                // looping through cycles. Closed gates are never crossed.
                if (IsGateClosed(view, current, gate) || !reachable.Add(next.Id)) continue;
                queue.Enqueue(next);
            }
        }
        // The home system is always reachable, so it is never reported as beyond a closed gate.
        return !reachable.Contains(system.Id);
    }

    /// <summary>Whether <paramref name="target"/> is the tech that completes Tech Level 1: true only
    /// for a required Tech Level 1 tech that closes the set while it is still incomplete.</summary>
    public static bool IsLastTl1(ulong techs, TechId target)
        => !TechCatalog.Tl1Complete(techs)
            && TechCatalog.Required(1).Any(t => t.Id == target)
            && TechCatalog.Tl1Complete(techs | TechCatalog.Bit(target));

    /// <summary>
    /// long.MaxValue marks cover held for a late reopening, and 0 or less marks a deadline that has
    /// not started. Anything past 253402300799999 (the end of year 9999 UTC) cannot be represented
    /// by DateTimeOffset, which throws on it.
    /// </summary>
    public static string Date(long time)
        => time == long.MaxValue ? "held until the gate reopens"
            : time <= 0 ? "not started"
            : time > 253402300799999L ? "a later date"
            : DateTimeOffset.FromUnixTimeMilliseconds(time).ToUniversalTime()
                            .ToString("yyyy-MM-dd HH:mm 'UTC'");

    public static string Remaining(long until, long now)
    {
        if (until == long.MaxValue) return "held until the gate reopens";
        // This rounds up to whole seconds and floors at zero. For example, 1 ms left shows as 1 s.
        // 90,061,000 ms is 90,061 s, which shows as "1d 1h".
        var secs = Math.Max(0, (until - now + 999) / 1000);
        return secs >= 86_400 ? $"{secs / 86_400}d {secs % 86_400 / 3600}h"
            : $"{secs / 3600}h {secs % 3600 / 60:00}m {secs % 60:00}s";
    }

    /// <summary>Grams as whole tonnes for the haven figures (SPEC.md §12.5).</summary>
    public static string Tonnes(long grams) => $"{grams / 1_000_000:N0} t";

    /// <summary>
    /// The order of checks matters. long.MaxValue comes first because DestructionUnixMs is not a
    /// real instant for it. EndOfCover 0 comes before the destruction test because
    /// DestructionUnixMs is then 0, and now &gt;= 0 would wrongly report removal.
    /// </summary>
    public static string Cover(HavenView h, long now)
    {
        if (!h.Live) return "Test server: no settlement permits or graduation. Haven colonies on a test server are never cleared.";
        if (h.EndOfCoverUnixMs == long.MaxValue) return "Haven colonies are held until the announced gate reopening actually happens; no paid extension is needed.";
        var refund = h.RefundCredits > 0 ? $" Refund paid: {h.RefundCredits:N0} cr." : "";
        if (h.Graduated && h.EndOfCoverUnixMs == 0) return "You have graduated with no Haven colony cover. No further Haven building or permits." + refund;
        if (h.EndOfCoverUnixMs == 0) return "Your first Haven building starts 14 days of free settlement cover.";
        // Destruction is tested before the graduated branch, so a graduate whose colonies are gone
        // gets the removal text.
        if (now >= h.DestructionUnixMs) return "Haven settlement cover has ended. Buildings and the goods left in their colonies have been removed." + refund;
        if (h.Graduated)
            return (now < h.EndOfCoverUnixMs
                ? $"Graduated · your Haven colonies keep working until {Date(h.EndOfCoverUnixMs)} ({Remaining(h.EndOfCoverUnixMs, now)}), then are destroyed at {Date(h.DestructionUnixMs)}."
                : $"Graduated · Haven colonies are destroyed at {Date(h.DestructionUnixMs)} ({Remaining(h.DestructionUnixMs, now)}).")
                + " No further Haven building or permits." + refund;
        // This case covers the 12-hour grace between the end of cover and destruction.
        if (now >= h.EndOfCoverUnixMs) return $"Permit expired. Colonies keep working until {Date(h.DestructionUnixMs)} ({Remaining(h.DestructionUnixMs, now)}), then buildings and stored goods are destroyed. Extend at Haven Station or evacuate.";
        return $"Settlement Permit · covered until {Date(h.EndOfCoverUnixMs)} ({Remaining(h.EndOfCoverUnixMs, now)}). Colonies keep working for 12 hours after cover ends, then buildings and stored goods are destroyed. {h.StructureCount} buildings · {h.PricePerDay:N0} cr/day.";
    }

    /// <summary>The gate-reopening notice: test server, reopened or still closed with the
    /// announced reopening date.</summary>
    public static string GateNotice(HavenView h, long now)
    {
        if (!h.Live) return "Test server: completing TL1 does not graduate you. Your station accounts are available from the start (3,000 t each).";
        if (h.GateReopened) return h.Graduated
            ? "The Haven regional gates are open. You have graduated. Haven storage remains available when docked."
            : "Leaving Haven before Tech Level 1 is early graduation. Finishing Tech Level 1 also graduates you: your permit ends then (unused paid days refunded), and your Haven colonies are destroyed 12 hours later. Your station accounts remain available (3,000 t each).";
        var when = h.ReopeningPlannedUnixMs > 0
            ? $" Reopening announced for {Date(h.ReopeningPlannedUnixMs)} ({Remaining(h.ReopeningPlannedUnixMs, now)})."
            : " A reopening date has not been announced.";
        return "The Haven regional gates are closed. Nobody graduates or trades with players yet. Station accounts are available from the start (3,000 t each); keep renewing your permit. At reopening, completed TL1 graduates receive seven days' grace, then 12 hours to evacuate, provided their colonies still stand at the announced date." + when;
    }

    /// <summary>The TL1 screen's standing line (SPEC.md §4.7).</summary>
    public static string Tl1Line(HavenView h, long now)
    {
        if (!h.Live) return "On this test server, finishing Tech Level 1 does not graduate you. Station storage is already available (3,000 t per station).";
        if (h.Graduated) return "You have graduated. Tech Level 2 still needs all of Tech Level 1; you can finish it beyond the gate.";
        if (h.GateReopened) return "Finishing Tech Level 1 graduates you. Your Haven colonies are then destroyed 12 hours later.";
        return h.ReopeningPlannedUnixMs > 0
            ? $"Station storage is already available (3,000 t per station). You graduate when the Haven regional gates open ({Date(h.ReopeningPlannedUnixMs)}, in {Remaining(h.ReopeningPlannedUnixMs, now)}). If your permit still covers your Haven colonies on that date (keep it extended until then), they keep working until 7 days after the gate opens and are destroyed 12 hours after that."
            : "Station storage is already available (3,000 t per station). You graduate when the Haven regional gates open; its date will be announced at least 29 days ahead.";
    }

    /// <summary>The banner once Tech Level 1 is complete (SPEC.md §4.7, §6.2), for a test server,
    /// reopened gates, a late reopening or a still pending one.</summary>
    public static string Tl1Banner(HavenView h, long now, bool cinderClosed)
    {
        if (!h.Live) return "Tech Level 1 complete. Your station accounts remain available (3,000 t each). "
            + (cinderClosed ? "The Haven regional gates are closed for now." : "The Haven regional gates are open (gas for fuel).");
        if (h.GateReopened)
        {
            var text = "Tech Level 1 complete: you have graduated. Your station accounts remain available (3,000 t each), and you can trade with other graduates.";
            // A negative allowance means no gift limit applies, so the sentence is left out.
            var left = h.EffectiveGiftAllowance(now);
            if (left >= 0) text += $" Until {Date(h.GiftLimitEndsUnixMs)} you can give them at most 3,000 cr in all ({left:N0} cr left).";
            return text + Colonies(h, now);
        }
        if (h.EndOfCoverUnixMs == long.MaxValue)
            return "Tech Level 1 complete. Your station accounts remain available (3,000 t each). The Haven regional gates open late: your Haven colonies are held, free, until they do, then keep working for 7 days and are destroyed 12 hours later.";
        return "Tech Level 1 complete. Your station accounts remain available (3,000 t each)."
            + (h.ReopeningPlannedUnixMs > 0
                ? $" You graduate when the Haven regional gates open, on {Date(h.ReopeningPlannedUnixMs)} ({Remaining(h.ReopeningPlannedUnixMs, now)}). Keep your permit extended until then: if it still covers your Haven colonies on that date, they keep working until 7 days after the gate opens and are destroyed 12 hours later."
                : " You graduate when the Haven regional gates open. Its date will be announced at least 29 days ahead.");
    }

    /// <summary>The colony sentence of the TL1 banner and the graduation notice: empty unless a
    /// graduated player still has colonies that have not been destroyed (SPEC.md §4.7).</summary>
    private static string Colonies(HavenView h, long now)
    {
        // This uses the same exclusions as Cover: no building yet, cover held, or colonies already
        // destroyed. In all of these the sentence is empty.
        if (!h.Graduated || h.EndOfCoverUnixMs == 0 || h.EndOfCoverUnixMs == long.MaxValue || now >= h.DestructionUnixMs) return "";
        return now < h.EndOfCoverUnixMs
            ? $" Your Haven colonies keep working until {Date(h.EndOfCoverUnixMs)}, then are destroyed at {Date(h.DestructionUnixMs)} ({Remaining(h.DestructionUnixMs, now)}) with everything stored in them."
            : $" Your Haven colonies are destroyed at {Date(h.DestructionUnixMs)} ({Remaining(h.DestructionUnixMs, now)}) with everything stored in them.";
    }

    /// <summary>The notice on TL2 while graduation is still pending (SPEC.md §4.7).</summary>
    public static string ReopeningNotice(HavenView h, long now)
    {
        // Callers are expected to pass a view with a planned date. Otherwise Date renders "not
        // started".
        var gate = h.ReopeningPlannedUnixMs;
        return $"The Haven regional gates open on {Date(gate)} ({Remaining(gate, now)}). "
            + (h.StorageOpen ? "Your Tech Level 1 is complete, so you graduate then" : "If your Tech Level 1 is complete by then, you graduate then")
            + $": no more permits or building in Haven, and trade with other graduates. If your permit still covers your Haven colonies on that date, they keep working until 7 days after the gate opens, {Date(Graduation.Add(gate, Graduation.ReopeningGraceMs))}, or longer if it opens late, and are destroyed 12 hours later with everything stored in them; paid days past that are refunded."
            + (h.StorageOpen ? "" : " If you finish Tech Level 1 after the gate opens, you graduate then, and your colonies are destroyed 12 hours later.");
    }

    /// <summary>Whether the graduation notice is owed now (SPEC.md §4.7/§6.2): only for a graduated
    /// player on a live server, when it has not been shown before or the colonies still stand.</summary>
    public static bool GraduationNoticeDue(HavenView h, long now, bool sawNewThisSession, bool shownBefore)
        => h.Live && h.Graduated && (!(!sawNewThisSession && now >= h.DestructionUnixMs) || !shownBefore);

    /// <summary>The graduation notice's text (SPEC.md §4.7/§6.3): how the player graduated, the
    /// colonies, the refund and the gift limit.</summary>
    public static string GraduationNotice(HavenView h, long now)
    {
        var how = h.Graduation == GraduationKind.Reopening ? "The Haven regional gates are open, and you have graduated." : "You have graduated.";
        var colonies = Colonies(h, now);
        // long.MaxValue cover is excluded because its destruction instant would be a placeholder,
        // not a date that has passed.
        var destroyed = h.DestructionUnixMs > 0 && h.EndOfCoverUnixMs != long.MaxValue && now >= h.DestructionUnixMs;
        // The ternary binds before the appended station-account sentence, so that sentence is
        // added only when no colony sentence was produced.
        how += colonies.Length > 0 ? colonies + " Move what you want to keep into your storage at Haven Station (3,000 t), or sell it."
            : (destroyed ? " Your Haven colonies were destroyed at " + Date(h.DestructionUnixMs) + " with everything stored in them." : "")
            + " Your station account at Haven (3,000 t) remains available while you are docked there.";
        if (h.RefundCredits > 0) how += " " + RefundNotice(h);
        var left = h.EffectiveGiftAllowance(now);
        return how + (left < 0 ? " You can now trade with other graduates."
            : $" You can now trade with other graduates; until {Date(h.GiftLimitEndsUnixMs)} you can give them at most 3,000 cr in all ({left:N0} cr left).");
    }

    /// <summary>The refund sentence for unused permit days.</summary>
    public static string RefundNotice(HavenView h)
        => $"{h.RefundCredits:N0} cr for the permit days you had not used is back in your account.";

    public static string Gifts(HavenView h, long now)
    {
        if (!h.Live) return "You can send credits to friends.";
        if (!h.Graduated) return "Trading with other players opens when you graduate, and then only with other graduates." + (h.GateReopened ? "" : " Nobody graduates until the Haven regional gates open.");
        var left = h.EffectiveGiftAllowance(now);
        return "You can give credits to friends who have graduated: graduates trade only with graduates."
            + (left < 0 ? "" : $" As a new graduate you can give at most 3,000 cr in all until {Date(h.GiftLimitEndsUnixMs)} ({Remaining(h.GiftLimitEndsUnixMs, now)}): {left:N0} cr left.");
    }

    /// <summary>The refusal text the new-graduate gift limit produces (SPEC.md §4.7).</summary>
    public static string GiftLimitRefusal(HavenView h, long now)
        => $"a new graduate can give at most 3,000 cr in all until {Date(h.GiftLimitEndsUnixMs)}: {Math.Max(0, h.EffectiveGiftAllowance(now)):N0} cr left";

    /// <summary>The per-row note of the gift screen (SPEC.md §4.7): graduates-only trading and the
    /// new-graduate gift limit, per contact. Null when nothing beyond the plain send applies.</summary>
    public static string GiftRowNote(HavenView h, int contactIndex, long now)
    {
        if (h == null || !h.Live) return null;
        if (!h.Graduated) return "Graduate to trade";
        // An index outside the flag array is treated as a contact who has not graduated.
        if (contactIndex < 0 || contactIndex >= h.ContactGraduated.Length || !h.ContactGraduated[contactIndex]) return "Has not graduated";
        // Only an allowance of exactly zero blocks a send. -1 (no limit) and any positive amount
        // do not.
        return h.EffectiveGiftAllowance(now) == 0 ? "Gift allowance used" : null;
    }

    /// <summary>The on-screen amount ladder: 100 and 500 cr, capped by whatever gift allowance is
    /// left while the limit holds (SPEC.md §4.7); amounts of zero are left out.</summary>
    public static long[] GiftAmounts(HavenView h, long now)
    {
        // A missing view is treated as unlimited.
        var left = h?.EffectiveGiftAllowance(now) ?? -1;
        // Each step is capped at the allowance left, and then zeros and duplicates are dropped.
        // For example, 50 left gives [50], 300 gives [100, 300], 80 gives [80], and 0 gives an
        // empty ladder.
        return left < 0 ? [100, 500]
            : [.. new[] { Math.Min(100, left), Math.Min(500, left) }.Where(a => a > 0).Distinct()];
    }

    /// <summary>The line naming the stock in the Haven colonies' cores, to the tonne (SPEC.md
    /// §12.5), or null when no figure is known.</summary>
    public static string StockNote(HavenView h)
        => h is { StockAtStakeGrams: >= 0 } ? "Stock in your Haven colonies' cores, lost with them: about "
            + Tonnes(h.StockAtStakeGrams) + " across Cradle, Kiln and Shoal, each as last counted there; extraction adds to it while you are away." : null;

    /// <summary>The current warning stage of the permit and destruction ladder (SPEC.md §3.3), or
    /// null when there is nothing to warn about.</summary>
    public static string WarningStage(HavenView h, long now)
    {
        // There is no warning on a test server, before the first building, while cover is held, or
        // once destruction has passed.
        if (!h.Live || h.EndOfCoverUnixMs is 0 or long.MaxValue || now >= h.DestructionUnixMs) return null;
        // The final hour before destruction outranks every other stage, including graduated.
        if (h.DestructionUnixMs - now <= 3_600_000) return "destruction-hour";
        if (h.Graduated) return "graduated";
        if (now >= h.EndOfCoverUnixMs) return "expired";
        var left = h.EndOfCoverUnixMs - now;
        // The thresholds are 1 day, 2 days and 7 days, in milliseconds. More than a week of cover
        // left gives no warning.
        return left <= Graduation.DayMs ? "permit-day" : left <= 2 * Graduation.DayMs ? "permit-two-days"
            : left <= 7 * Graduation.DayMs ? "permit-week" : null;
    }
}

/// <summary>
/// The player's Haven state for rendering (SPEC.md §4.7): built by the server from the player's
/// records and carried in the snapshot, like the gate-policy block.
/// </summary>
public sealed class HavenView
{
    public long EndOfCoverUnixMs;            // 0 = never opened a building; long.MaxValue = held for a late reopening
    /// <summary>Zero before any building; otherwise the end of cover plus the 12-hour grace.</summary>
    public long DestructionUnixMs
        => EndOfCoverUnixMs == 0 ? 0
        : ManKind.Sim.Simulation.Graduation.Add(EndOfCoverUnixMs, 12 * 3_600_000L);
    public int StructureCount;               // buildings: the permit price's escalation input
    public long PricePerDay;                 // what a permit day costs for these buildings
    public GraduationKind Graduation;
    public bool Graduated => Graduation != GraduationKind.New;
    public long RefundCredits;               // permit days unused at graduation, paid back
    public bool StorageOpen;                 // TL1: station storage open
    public long[] StorageGrams = new long[ResourceTypes.Count];
    public bool Live;                        // false on a test server: no permits and no graduation (SPEC.md §4.7)
    /// <summary>
    /// Only whether ReopenedAt is set travels; the instant does not.
    /// </summary>
    public bool GateReopened;                // reopened > 0 on the gate record
    public long ReopeningPlannedUnixMs;
    public long GiftAllowanceLeft = -1;      // -1: unlimited; else what the new-graduate gift limit leaves (SPEC.md §4.7)
    public long GiftLimitEndsUnixMs;         // 0 while no limit applies; else when the limit ends
    public bool[] ContactGraduated = [];     // per contact: whether that contact has graduated (SPEC.md §4.7)
    public long NowUnixMs
    {
        // Server time advanced by the local time elapsed since this view was received.
        get => ManKind.Sim.Simulation.Graduation.Add(ServerNowUnixMs, (long)((Stopwatch.GetTimestamp() - _receivedAt) * 1000.0 / Stopwatch.Frequency));
    }
    public long ServerNowUnixMs;             // the server instant the rest of this view is decided at (SPEC.md §12.5)
    /// <summary>
    /// Once the limit's end has passed, the allowance reads as unlimited (-1), whatever was sent in
    /// the snapshot. An end of 0 means no limit is in force.
    /// </summary>
    public long EffectiveGiftAllowance(long now) => GiftLimitEndsUnixMs > 0 && now >= GiftLimitEndsUnixMs ? -1 : GiftAllowanceLeft;
    public long RefundableCredits;           // what leaving now would refund; 0 once graduated (SPEC.md §4.7)
    /// <summary>
    /// -1 is the default when no figure is known, and StockNote then shows nothing. FromProfile
    /// always sets 0 or more.
    /// </summary>
    public long StockAtStakeGrams = -1;      // the colonies' stock while destruction is pending, else 0 (SPEC.md §12.5)

    /// <summary>
    /// This is captured when the view is constructed, which for a received view is when the
    /// snapshot is read.
    /// </summary>
    private readonly long _receivedAt = Stopwatch.GetTimestamp();

    public static HavenView FromProfile(PlayerProfile profile, HavenRecord record, HavenGateRecord gate, long now, Func<int, bool> contactGraduated)
    {
        var state = ManKind.Sim.Simulation.Graduation.Of(record, gate, now);
        var buildings = HavenStation.PermitStructureCount(record, gate, profile.HavenStructureCounts, now);
        return new()
        {
            EndOfCoverUnixMs = state.EndOfCover,
            StructureCount = buildings,
            PricePerDay = HavenStation.PermitPricePerDay(buildings),
            Graduation = state.Kind,
            RefundCredits = record.RefundCredits,
            StorageOpen = state.StorageOpen,
            StorageGrams = (long[])profile.HavenStorageGrams.Clone(),
            Live = state.Live,
            GateReopened = gate.ReopenedAt > 0,
            ReopeningPlannedUnixMs = gate.ReopeningPlanned,
            GiftAllowanceLeft = ManKind.Sim.Simulation.Graduation.GiftAllowance(record, gate, profile.NewGraduateGiven, now) ?? -1,
            GiftLimitEndsUnixMs = state.GiftLimitEndsAt,
            ContactGraduated = [.. profile.Contacts.Select(c => contactGraduated(c.PlayerId))],
            ServerNowUnixMs = now,
            RefundableCredits = state.Graduated ? 0 : HavenStation.Refund(record with { LeftAt = now }, gate),
            StockAtStakeGrams = state.DestructionAt != 0 && now < state.DestructionAt ? profile.HavenStockGrams.Sum() : 0,
        };
    }

    /// <summary>The HavenView block after the snapshot's wallet line (SPEC.md §13.5).</summary>
    internal void Write(LiteNetLib.Utils.NetDataWriter w, int contactCount)
    {
        // This check runs before anything is put, so a mismatch leaves the writer untouched rather
        // than holding half a block. Read takes contactCount from the same Contacts list, so both
        // sides must agree on it.
        if (ContactGraduated.Length != contactCount) throw new InvalidOperationException("Haven contact flags must match Contacts.");
        w.Put(EndOfCoverUnixMs); w.Put(StructureCount); w.Put(PricePerDay);
        w.Put((byte)Graduation); w.Put(RefundCredits); w.Put(StorageOpen);
        // The count and the loop below must select exactly the same entries, or Read will misparse
        // everything after them. Both stop at ResourceTypes.Count and both skip non-positive
        // amounts.
        var held = StorageGrams.Take(ResourceTypes.Count).Count(n => n > 0);
        w.Put((byte)held);
        for (var i = 0; i < Math.Min(ResourceTypes.Count, StorageGrams.Length); i++)
            if (StorageGrams[i] > 0) { w.Put((byte)i); w.Put(StorageGrams[i]); }
        // The field order here is the wire format; Read must consume the fields in exactly this
        // order.
        w.Put(Live); w.Put(GateReopened); w.Put(ReopeningPlannedUnixMs);
        w.Put(GiftAllowanceLeft); w.Put(GiftLimitEndsUnixMs);
        for (var i = 0; i < contactCount; i += 8)
        {
            byte mask = 0;
            // Contact i + j goes to bit j of its group byte. For example, contact 10 is bit 2 of
            // the second byte. Read unpacks with the same layout.
            for (var j = 0; j < 8 && i + j < contactCount; j++) if (ContactGraduated[i + j]) mask |= (byte)(1 << j);
            w.Put(mask);
        }
        w.Put(ServerNowUnixMs); w.Put(RefundableCredits); w.Put(StockAtStakeGrams);
    }

    /// <summary>Every field written by <see cref="Write"/>, read back; listed kinds only
    /// (SPEC.md §13.5): a truncated block or an unknown graduation kind fails as a malformed
    /// payload.</summary>
    internal static HavenView Read(LiteNetLib.Utils.NetDataReader r, int contactCount)
    {
        // Fixed prefix (3 longs, StructureCount int, kind byte, storage flag) and the storage count
        // byte; then per entry index byte + grams long (9 each), the fixed block through
        // StockAtStake and the contact flag bits.
        if (r.AvailableBytes < 8 * 3 + 4 + 1 + 1 + 1) throw new System.IO.InvalidDataException("Truncated Haven state.");
        var view = new HavenView
        {
            EndOfCoverUnixMs = r.GetLong(), StructureCount = r.GetInt(), PricePerDay = r.GetLong(),
            Graduation = (GraduationKind)r.GetByte(), RefundCredits = r.GetLong(), StorageOpen = r.GetBool(),
        };
        // The kind is cast from a raw byte, so any value above Reopening is rejected here. This
        // relies on Reopening being the highest listed kind; adding a kind after it means
        // changing this bound.
        if (view.Graduation > GraduationKind.Reopening) throw new System.IO.InvalidDataException("Unknown Haven graduation kind.");
        var held = r.GetByte();
        if (held > ResourceTypes.Count) throw new System.IO.InvalidDataException("Too many Haven storage entries.");
        // The 50 is the fixed tail after the storage entries: Live and GateReopened (1 byte each)
        // plus six longs (ReopeningPlanned, GiftAllowanceLeft, GiftLimitEnds, ServerNow,
        // RefundableCredits, StockAtStake) at 8 bytes each. The contact flags take one byte per
        // started group of 8; for example, 9 contacts need 2 bytes. Checking it all up front means
        // the reads below cannot run past the end.
        if (r.AvailableBytes < held * 9 + 50 + (contactCount + 7) / 8) throw new System.IO.InvalidDataException("Truncated Haven state.");
        // Each index may appear once and must carry a positive amount, which mirrors Write, where
        // only positive amounts are sent. A zero or duplicate entry therefore means a malformed
        // payload, not an overwrite.
        for (var n = 0; n < held; n++) { var idx = r.GetByte(); var grams = r.GetLong(); if (!(idx < ResourceTypes.Count && grams > 0 && view.StorageGrams[idx] == 0)) throw new System.IO.InvalidDataException("Invalid Haven storage entry."); view.StorageGrams[idx] = grams; }
        view.Live = r.GetBool(); view.GateReopened = r.GetBool(); view.ReopeningPlannedUnixMs = r.GetLong();
        view.GiftAllowanceLeft = r.GetLong(); view.GiftLimitEndsUnixMs = r.GetLong();
        view.ContactGraduated = new bool[contactCount];
        for (var i = 0; i < contactCount; i += 8)
        {
            var mask = r.GetByte();
            for (var j = 0; j < 8 && i + j < contactCount; j++) view.ContactGraduated[i + j] = (mask & (1 << j)) != 0;
        }
        view.ServerNowUnixMs = r.GetLong(); view.RefundableCredits = r.GetLong(); view.StockAtStakeGrams = r.GetLong();
        return view;
    }
}
