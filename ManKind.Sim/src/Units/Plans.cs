namespace ManKind.Sim.Units;

/// <summary>
/// One leg of a unit's orders on the rails: the cell it goes to, its length in seconds and
/// the point of the plan it belongs to.
/// </summary>
public readonly record struct RailLeg(
    Grid.CellId Goal,
    int Seconds,
    int Point);

/// <summary>
/// A unit held aboard a transport: enough of its record to re-create it where it is set
/// down. It carries no plan of its own, so it arrives idle.
/// </summary>
public sealed class HeldUnit
{
    public required int Id { get; init; }
    public required int Owner { get; init; }
    public required byte Kind { get; init; }
    public required double Speed { get; init; }
    /// <summary>
    /// NoCargo unless given, matching a freshly added unit.
    /// </summary>
    public byte CargoResource { get; init; } = UnitStore.NoCargo;
    public long CargoGrams { get; init; }
    public int Damage { get; init; }
    public required Numerics.Vec3d Start { get; init; }
}

/// <summary>
/// One leg of a shelter run as the plans see it (AGENTS.md): the station being gone towards,
/// the move order doing it, and the members not yet arrived.
/// </summary>
public sealed class ShelterLeg
{
    public required int Building { get; init; }
    public required int Order { get; init; }
    public required List<int> Members { get; init; }
}

/// <summary>
/// One plan over a group of units (AGENTS.md, move orders and plans): the orders as given and
/// how far they have got.
/// </summary>
public sealed class UnitPlan
{
    /// <summary>The plan's id and the player it belongs to.</summary>
    public required int Id { get; init; }
    public required int Owner { get; init; }

    /// <summary>What the plan does.</summary>
    public PlanOp Op { get; set; }

    public PlanState State { get; set; }
    public PlanEnd End { get; set; }

    /// <summary>Why it failed: the result of the step it failed on, as a command would
    /// report it.</summary>
    public ManKind.Sim.Simulation.CommandResult Refusal { get; set; }

    /// <summary>What is next: the index of the point or leg the plan carries out next.</summary>
    public int Next { get; set; }

    /// <summary>The current leg, the cell it heads for, and how many legs were skipped.</summary>
    public int Leg;
    public Grid.CellId LegGoal;
    public int Skips;

    /// <summary>The units under this plan.</summary>
    public List<int> Members { get; } = [];

    /// <summary>The plan's points (waypoints, stations, ends), by kind of plan.</summary>
    public List<Grid.CellId> Points { get; } = [];

    /// <summary>Escort/follow: the target, and what kind of thing it is.</summary>
    public int Target { get; set; }
    public ManKind.Sim.Combat.CombatRefKind TargetKind { get; set; }

    /// <summary>Ticks: when the current leg started, since when the plan has waited, and when
    /// the target was last seen. LegTick starts far in the past, the others at -1.</summary>
    public long LegTick = long.MinValue / 2;

    public long WaitSince = -1;
    public long LastSeen = -1;

    /// <summary>Transport: the legs of the line.</summary>
    public List<RailLeg> Legs { get; } = [];

    /// <summary>How often the route is to run again; -1 forever.</summary>
    public int Cycle = -1;

    /// <summary>Transport: the units held aboard.</summary>
    public List<HeldUnit> Held { get; } = [];

    /// <summary>Defend: the shelter run in force (AGENTS.md), one leg per station gone
    /// towards until arrived; null when none is being carried.</summary>
    public List<ShelterLeg>? Shelter;

    /// <summary>Defend: how many finished their runs, for the event they report together.</summary>
    public int Sheltered;

    /// <summary>Attached to the rails: the runs follow the logistics line instead of the
    /// roads.</summary>
    public bool OnRails;

    /// <summary>On the rails: the start of the current ride, for metering it.</summary>
    public long RailFrom;

    /// <summary>Whether the unit is following something around (follow or escort).</summary>
    public bool Following => Op is PlanOp.Follow or PlanOp.Escort;
}
