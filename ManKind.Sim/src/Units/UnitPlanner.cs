using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;

namespace ManKind.Sim.Units;

/// <summary>
/// Plans, the engine owns (AGENTS.md): by id, and by the units attached to them.
/// </summary>
public sealed class UnitPlanner
{
    public const int MaxPoints = 8;
    public const int MaxPlans = 8;
    public const int MaxIds = 64;

    public const double FollowReplanMeters = 8;
    public const int FollowReplanTicks = 20;
    public const double EscortRingMeters = 16;
    public const double GuardLeashMeters = 16;
    public const double ThreatMeters = 40;
    public const double ShelterMeters = 120;
    public const int MinRailSeconds = 1;
    public const long BoardWaitSeconds = 60;
    public const int AttackReplanTicks = 10;
    public const long AttackLostSeconds = 10;

    /// <summary>How many of a route's covered points are kept.</summary>
    public const int KeptPoints = 16;

    /// <summary>By id: replayable order (AGENTS.md, iteration order: sorted).</summary>
    private readonly SortedDictionary<int, UnitPlan> _plans = [];

    /// <summary>Unit to plan it is attached to (AGENTS.md, unit/ plan).</summary>
    private readonly Dictionary<int, UnitPlan> _planOf = [];

    public int NextId { get; set; } = 1;

    public int Count => _plans.Count;
    public IEnumerable<UnitPlan> All => _plans.Values;

    public UnitPlan? Get(int id) => _plans.GetValueOrDefault(id);

    /// <summary>The plan a unit is under, or null.</summary>
    public UnitPlan? PlanOf(int unit) => _planOf.GetValueOrDefault(unit);

    public UnitPlan Create(int owner, PlanOp op) =>
        Add(new UnitPlan { Id = NextId++, Owner = owner, Op = op });

    /// <summary>Adds a plan under its own id, attaches its members to it and moves the id
    /// counter past it.</summary>
    public UnitPlan Add(UnitPlan plan)
    {
        _plans.Add(plan.Id, plan);
        // Bumping NextId past a restored id keeps Create from handing it out again.
        NextId = Math.Max(NextId, plan.Id + 1);
        // Adding a plan whose id already exists throws, and no member is attached.
        foreach (var unit in plan.Members) _planOf[unit] = plan;
        return plan;
    }

    public void Join(UnitPlan plan, int unit)
    {
        plan.Members.Add(unit);
        // A unit already on another plan is re-pointed here, but it stays in the old plan's
        // Members list.
        _planOf[unit] = plan;
    }

    /// <summary>Takes a unit off its plan and returns that plan, or null if it had none.</summary>
    public UnitPlan? Leave(int unit)
    {
        if (!_planOf.Remove(unit, out var plan)) return null;

        plan.Members.Remove(unit);
        return plan;
    }

    public void Remove(UnitPlan plan)
    {
        _plans.Remove(plan.Id);
        foreach (var unit in plan.Members)
            if (_planOf.TryGetValue(unit, out var attached) && ReferenceEquals(attached, plan))
                _planOf.Remove(unit);
    }

    public int CountOf(int owner)
    {
        int n = 0;
        foreach (var plan in _plans.Values)
            if (plan.Owner == owner) n++;
        return n;
    }
}
