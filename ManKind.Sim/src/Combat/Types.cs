using System;
using System.Collections.Generic;
using ManKind.Sim.Grid;
using ManKind.Sim.Navigation;
using ManKind.Sim.Numerics;
using ManKind.Sim.Simulation;

namespace ManKind.Sim.Combat;

/// <summary>
/// One settled blow: when it happened, what it hit, the hull left afterwards, and the result.
/// </summary>
public readonly record struct SettledDamage(
    long Second, DamageTarget Target, int Id, int Slot, int Hp, DamageResult Result, int Owner);

public sealed class Wreck
{
    public required int Id { get; init; }
    public required UnitKind Kind { get; init; }
    public required int Owner { get; init; }
    public required Vec3d Position { get; init; }
    public required Vec3d Facing { get; init; }
    public required long Second { get; init; }
    /// <summary>
    /// A wreck lasts WreckSeconds from the second it was made; one from second 100 despawns at
    /// second 280.
    /// </summary>
    public long DespawnSecond => Second + CombatStore.WreckSeconds;
}

public sealed class CombatStore
{
    public const long WreckSeconds = 180;
    public const int LogCapacity = 4096;
    private int _logStart;
    private int _logCount;
    public const int HeldPerOwner = 32;

    // The survivability record. Append-only across cells, newest last; a ring: the four
    // thousandth fight does not grow the heap, it overwrites the oldest remembered wound.
    // Exactly the record a demonstration reads back — seconds, the blow, the mechanism,
    // the hull left behind.
    private readonly SettledDamage[] _log = new SettledDamage[LogCapacity];

    // Turn-ordered, within a cell. Newest `LogCapacity` of them; oldest first.
    public IReadOnlyList<SettledDamage> Log
    {
        get
        {
            var list = new List<SettledDamage>(_logCount);
            // Slot i maps to physical index (_logStart + i) mod LogCapacity; with _logStart 4090
            // and i 10 that is index 4. The result is a fresh copy, so later records do not change
            // a list already returned.
            for (var i = 0; i < _logCount; i++) list.Add(_log[(_logStart + i) % LogCapacity]);
            return list;
        }
    }

    internal void Record(SettledDamage d)
    {
        // Until full, write one past the newest and grow the count. Once full, the count stays at
        // LogCapacity and the oldest slot is overwritten, so the start index moves forward one.
        if (_logCount < LogCapacity) _log[(_logStart + _logCount++) % LogCapacity] = d;
        else { _log[_logStart] = d; _logStart = (_logStart + 1) % LogCapacity; }
    }

    // Settled blows this session, whole-session rather than the ring above: cheap to ask,
    // and distinguishes "nothing was fired at me" from "fired, blocked by armour".
    public long Faults { get; internal set; }

    // How many whole ticks this cell has advanced — a second, cheap way to ask "did the
    // world run", for sims in which *being attacked* is not guaranteed.
    public long Ticks { get; internal set; }

    /// <summary>
    /// Indexes Specs by the kind's numeric value, so Specs needs an entry at every kind's position.
    /// </summary>
    public HostileSpec Spec(HostileKind kind) => Specs[(int)kind];

    // ---- hostiles ------------------------------------------------------------------------

    internal Stray Add(HostileKind kind, Vec3d position, int raid = 0, int scout = 0)
    {
        // Ids come from a counter that only rises, so a removed stray's id is never given out
        // again here. Hp starts at the full value from the spec for its kind.
        var s = new Stray { Id = NextHostileId++, Kind = kind, Position = position, Hp = Spec(kind).Hp,
                            Raid = raid, Scout = scout };
        Strays.Add(s);
        StrayById[s.Id] = s;
        return s;
    }

    /// <summary>
    /// Both the list and the id lookup are cleared so they stay in step, and the removal is noted
    /// in Gone along with its reason.
    /// </summary>
    internal void Remove(Stray s, StrayGone why)
    {
        Strays.Remove(s);
        StrayById.Remove(s.Id);
        Gone.Add((s.Id, why));
    }

    // The director. Unset means the floor is off: nothing arrives, and the world is what it
    // was before this existed. Tests and demonstrations set what they are about.
    public long? ScoutFirstSeconds { get; set; }
    public long? ScoutEverySeconds { get; set; }
    public long? RaidDelaySeconds { get; set; }
    public int ScoutCount { get; internal set; }      // ever spawned — seeds and naming
    public long ScoutDue { get; internal set; }       // 0 until a tick has learnt the clock
    public int RaidCount { get; internal set; }

    // What a cell's fleet knows. One Read-backed copy per owner; capped, oldest first out.
    public void Hold(int owner, CombatNotice notice)
    {
        // The list is created on first use and then kept, so the owner's notices continue to
        // collect across calls.
        if (!Held.TryGetValue(owner, out var l)) l = Held[owner] = new List<CombatNotice>();
        l.Add(notice);
        // Capping after the add keeps each owner at HeldPerOwner notices at most; the 33rd notice
        // pushes out the oldest.
        Bound(l, HeldPerOwner);
    }

    public IReadOnlyList<CombatNotice> HeldFor(int owner)
        => Held.TryGetValue(owner, out var l) ? l : Array.Empty<CombatNotice>();

    internal static void Bound<T>(List<T> list, int max)
    {
        // Trims from the front, so the newest max entries survive; with 35 entries and max 32, the
        // first three go. A list at or under max, empty included, is left as it is.
        if (list.Count > max) list.RemoveRange(0, list.Count - max);
    }

    // Appended by anything but the tick; consumed in full by Combat.Tick, which moves them
    // into a settlement slot. A direct append outside a tick waits here until the next one.
    public List<DamageEvent> Pending { get; } = new();

    /// <summary>
    /// Keyed by target, id and slot, the same triple a settled record carries.
    /// </summary>
    internal Dictionary<(DamageTarget, int, int), long> PendingSum { get; } = new();

    public List<Wreck> Wrecks { get; } = new();
    /// <summary>
    /// Ids begin at 1, so 0 is free for use as "none", as Raid and Scout use it on a stray.
    /// </summary>
    internal int NextWreckId { get; set; } = 1;
    public List<int> WrecksGone { get; } = new();
    public List<Raid> Raids { get; } = new();
    internal int NextRaidId { get; set; } = 1;
    public List<Scout> Scouts { get; } = new();
    internal int NextScoutId { get; set; } = 1;
    public List<Shell> Shells { get; } = new();
    public HostileSpec[] Specs { get; set; } = HostileCatalog.All;   // constants; swap one for a test
    public List<Stray> Strays { get; } = new();
    public Dictionary<int, Stray> StrayById { get; } = new();
    internal int NextHostileId { get; set; } = 1;
    internal Dictionary<int, Mount> Mounts { get; } = new();          // key: structure id
    /// <summary>
    /// Kept in ascending order so the guns are visited in a fixed order every tick.
    /// </summary>
    internal List<int> Armed { get; } = new();                        // ascending structure ids
    internal List<int> ArmedUnits { get; } = new();                   // ascending vehicle ids
    internal Dictionary<int, Mount> UnitMounts { get; } = new();      // key: vehicle id
    internal Dictionary<(int, int), int[]> ReachByCell { get; } = new();
    // One disc per weapon, keyed by the structure's id — a gantry has two positions (muzzle
    // and breech), so "structure → one point" would lose its breech crew, and they are lost.
    internal Dictionary<int, List<(Vec3d At, double Reach)>> Discs { get; } = new();
    internal Dictionary<int, int[]> Reach { get; } = new();
    internal Dictionary<int, Vec3d> Centers { get; } = new();
    internal Dictionary<(int, int), int[]> NearSectors { get; } = new();
    internal Dictionary<int, Raid> RaidById { get; } = new();
    public List<CombatEvent> Events { get; } = new();
    public List<(int Mount, StrayGone Why)> Gone { get; } = new();
    public HostileSpawns Spawns { get; set; } = HostileSpawns.Off;
    /// <summary>
    /// -1 means no tick has set the clock start yet.
    /// </summary>
    public long ClockStart { get; internal set; } = -1;
    /// <summary>
    /// -1 marks the inactive period as not started.
    /// </summary>
    internal long InactiveSince { get; set; } = -1;
    internal Dictionary<int, long> RaidEnded { get; } = new();
    public List<Mark> Marks { get; } = new();

    // ---- the findings --------------------------------------------------------------------

    // Per owner. A drop lands in every cell's outbox; each cell sees only its own.
    public List<(int Owner, CombatNotice Notice)> Outbox { get; } = new();
    internal Dictionary<int, List<CombatNotice>> Held { get; } = new();
}

public readonly record struct CombatNotice(
    CombatNoticeCode Code, long Second, int A, int B, CellId Where, byte Bearing);

public sealed class Mark
{
    public required int Owner { get; init; }
    public required int Core { get; init; }
    public required double Bearing { get; init; }
    public required double Distance { get; init; }
    public required long Second { get; init; }
    public required long Due { get; init; }
    /// <summary>
    /// -1 means this mark has not gone over its cap.
    /// </summary>
    public long OverCapSince = -1;
}

public readonly record struct CombatRef(CombatRefKind Kind, int Id)
{
    public static CombatRef OfStructure(int id) => new(CombatRefKind.Structure, id);
    public static CombatRef OfUnit(int id) => new(CombatRefKind.Unit, id);
    public static CombatRef OfStray(int id) => new(CombatRefKind.Stray, id);
}

// Transient — a sim that is never rendered could afford to keep these; one that is
// re-simulates, so the wire formats nothing and this stays in memory.
public readonly record struct CombatEvent(
    CombatEventOp Op, CombatRef Shooter, CombatRef Target, Vec3d Point, byte Extra = 0);

public sealed class Stray
{
    public required int Id { get; init; }
    public required HostileKind Kind { get; init; }
    public Vec3d Position;
    public Vec3d Velocity;                 // last tick's metres; what the renderer extrapolates
    public int Hp;
    public int Raid;
    public int Scout;                      // 0: not part of a scout
    public CombatRef? Target;
    public int Cooldown;
    public double Offset;                  // this one's lane at march and pursuit range
    public Vec3d? ChaseFrom;               // where it stood when pursuit began — the leash's anchor
}

public sealed class Raid
{
    public required int Id { get; init; }
    public required int Owner { get; init; }
    public required int Core { get; init; }      // one launch, one target
    public required RaidSize Size { get; init; }
    public required long LaunchSecond { get; init; }
    public long Budget;
    public int Members;
    public double Bearing;
    public double Distance;
    public ManKind.Sim.Navigation.FlowField? Field;
    public bool FieldStale;                      // loss of route forces a rebuild
    public long FieldBuiltSecond;
    public int FieldStructures;
    public long FirstHitSecond = -1;
    public List<int> Structures = new();
    public List<int> Vehicles = new();
}

public sealed class Scout
{
    public required int Id { get; init; }
    public required int Owner { get; init; }
    public required int Core { get; init; }
    public required long SpawnSecond { get; init; }
    public required double Bearing { get; init; }
    public required double Distance { get; init; }
    public required int Stray { get; init; }
    public ScoutPhase Phase;
    public int FixTicks;
    public double CircleAngle;
    public double CircleRadius;
    public bool Spoiled;                         // the guns fired at it; it circles, never reports
}

public sealed class Mount
{
    public double Yaw;
    public int Target;
    public int Cooldown;
    public int Lay;
}

public sealed class Shell
{
    public required int Shooter { get; init; }
    public required int Owner { get; init; }
    public required Vec3d Impact { get; init; }
    public required long ImpactTick { get; init; }
    public required WeaponSpec Weapon { get; init; }
}
