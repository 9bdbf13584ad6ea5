using ManKind.Sim.Numerics;

namespace ManKind.Sim.Units;

/// <summary>
/// Struct-of-arrays store for units (AGENTS.md). Position is a unit vector on the sphere.
/// </summary>
public sealed class UnitStore
{
    /// <summary>Cargo resource of a unit that carries nothing.</summary>
    public const byte NoCargo = 255;

    /// <summary>
    /// All arrays share one length and index; Grow and RemoveAt must touch every one of them, or
    /// the columns fall out of step.
    /// </summary>
    public int[] Id = new int[64];
    public int[] Owner = new int[64];
    public Vec3d[] Position = new Vec3d[64];
    public Vec3d[] Velocity = new Vec3d[64];
    public double[] Speed = new double[64];

    /// <summary>-1 = idle; a move order id while moving to a cell.</summary>
    public int[] Order = new int[64];

    /// <summary>Ticks spent without getting closer to the goal.</summary>
    public int[] Stalled = new int[64];

    /// <summary>Fewest flow steps to the goal reached so far, for telling whether the unit
    /// still advances.</summary>
    public int[] BestSteps = new int[64];

    /// <summary>The order the unit was last released from, or 0.</summary>
    public int[] LastOrder = new int[64];

    /// <summary>Engine-defined unit kind (AGENTS.md).</summary>
    public byte[] Kind = new byte[64];

    /// <summary>The resource carried, or <see cref="NoCargo"/>, and its amount in grams.</summary>
    public byte[] CargoResource = new byte[64];
    public long[] CargoGrams = new long[64];

    /// <summary>Combat (AGENTS.md): hit points taken.</summary>
    public int[] Damage = new int[64];

    /// <summary>The tick since which the unit has been idle, or <see cref="IdlePending"/> for
    /// a unit restored from a save.</summary>
    public long[] IdleSince = new long[64];

    /// <summary>An <see cref="IdleSince"/> that is not known yet.</summary>
    public const long IdlePending = long.MaxValue;

    /// <summary>Source of the current tick.</summary>
    public Func<long> Now { get; set; } = () => 0;

    public int Count { get; private set; }

    private int _nextId = 1;
    private readonly Dictionary<int, int> _indexOfId = [];

    /// <summary>Adds a unit. The id it is given is deterministic and identical on every
    /// instance.</summary>
    public int Add(int owner, Vec3d position, double speed, byte kind = 0)
    {
        if (Count == Id.Length) Grow();

        var index = Count++;
        var id = _nextId++;
        Kind[index] = kind;
        CargoResource[index] = NoCargo;
        CargoGrams[index] = 0;
        Damage[index] = 0;
        // Now is called at add time; its default returns 0 until a tick source is set.
        IdleSince[index] = Now();

        Id[index] = id;
        Owner[index] = owner;
        // Stored normalized, since the sphere math treats positions as unit vectors.
        Position[index] = position.Normalized();
        Velocity[index] = Vec3d.Zero;
        Speed[index] = speed;
        Order[index] = -1;
        Stalled[index] = 0;
        BestSteps[index] = int.MaxValue;
        LastOrder[index] = 0;
        _indexOfId[id] = index;
        return id;
    }

    /// <summary>Puts back a unit read from a save (AGENTS.md), under its old id and
    /// order: the id counter moves behind it.</summary>
    public void Restore(
        int id, int owner, Vec3d position, double speed, int order, byte kind = 0)
    {
        if (Count == Id.Length) Grow();

        var index = Count++;
        Kind[index] = kind;
        CargoResource[index] = NoCargo;
        CargoGrams[index] = 0;
        Damage[index] = 0;
        // The real idle tick is unknown after a load, so the marker stands in until it is set.
        IdleSince[index] = IdlePending;

        Id[index] = id;
        Owner[index] = owner;
        // Not normalized here, unlike Add; the position is kept exactly as saved.
        Position[index] = position;
        Velocity[index] = Vec3d.Zero;
        Speed[index] = speed;
        Order[index] = order;
        Stalled[index] = 0;
        BestSteps[index] = int.MaxValue;
        LastOrder[index] = 0;
        _indexOfId[id] = index;
        // The counter never moves backwards, so restoring in any order still leaves it past every
        // id seen.
        _nextId = Math.Max(_nextId, id + 1);
    }

    public int IndexOf(int id) => _indexOfId.TryGetValue(id, out var index) ? index : -1;

    /// <summary>The id the next unit will be minted with: stored ahead of a save's units
    /// (see <see cref="Restore"/>), so that restoring into a fresh instance carries on
    /// where it would have, instead of starting over and colliding with the world's.</summary>
    public int NextId { get => _nextId; set => _nextId = Math.Max(_nextId, value); }

    internal void RemoveAt(int i)
    {
        _indexOfId.Remove(Id[i]);

        // Swap-remove: the last unit moves into the freed slot, so any index held across a removal
        // can now name a different unit.
        var last = --Count;
        if (i != last)
        {
            Id[i] = Id[last];
            Owner[i] = Owner[last];
            Position[i] = Position[last];
            Velocity[i] = Velocity[last];
            Speed[i] = Speed[last];
            Order[i] = Order[last];
            Stalled[i] = Stalled[last];
            BestSteps[i] = BestSteps[last];
            LastOrder[i] = LastOrder[last];
            Kind[i] = Kind[last];
            CargoResource[i] = CargoResource[last];
            CargoGrams[i] = CargoGrams[last];
            Damage[i] = Damage[last];
            IdleSince[i] = IdleSince[last];
            // The moved unit's id is pointed at its new slot; the removed id was dropped from the
            // map above.
            _indexOfId[Id[i]] = i;
        }
    }

    private void Grow()
    {
        // Doubling keeps appends amortized constant; arrays start at 64.
        var size = Id.Length * 2;
        Array.Resize(ref Id, size);
        Array.Resize(ref Owner, size);
        Array.Resize(ref Position, size);
        Array.Resize(ref Velocity, size);
        Array.Resize(ref Speed, size);
        Array.Resize(ref Order, size);
        Array.Resize(ref Stalled, size);
        Array.Resize(ref BestSteps, size);
        Array.Resize(ref LastOrder, size);
        Array.Resize(ref Kind, size);
        Array.Resize(ref CargoResource, size);
        Array.Resize(ref CargoGrams, size);
        Array.Resize(ref Damage, size);
        Array.Resize(ref IdleSince, size);
    }
}
