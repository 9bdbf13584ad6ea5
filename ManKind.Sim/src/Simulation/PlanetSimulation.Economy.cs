using ManKind.Sim.Terrain;

namespace ManKind.Sim.Simulation;

public sealed partial class PlanetSimulation
{
    /// <summary>One FNV step of <see cref="EconomyHash"/>: xor the value in, multiply by the 64-bit prime.</summary>
    static void Ur(long v, ref ulong hash)
    {
        unchecked { hash = (hash ^ (ulong)v) * 1099511628211UL; }
    }

    /// <summary>
    /// Every finished core's supply account, in id order: its capacity and stock, the power its
    /// members' groups have and draw, what its running extractors bring in per second, and which
    /// of its members run.
    /// </summary>
    IEnumerable<CoreEconomy> EconomyByCore(PowerState? power)
    {
        power ??= PowerByGroup();
        foreach (var core in _structures.Values.Where(s => StructureCatalog.IsCore(s.Kind) && s.BuildRemaining == 0
                     && s.StockGrams is not null).OrderBy(s => s.Id).ToList())
        {
            var members = _structures.Values.Where(s => s.CoreId == core.Id).OrderBy(s => s.Id).ToList();
            var powered = new HashSet<int>(members.Where(s => power.Running.Contains(s.Id)).Select(s => s.Id));
            var rate = new long[ResourceTypes.Count];
            foreach (var m in members)
                if (powered.Contains(m.Id) && m.Extracting is ResourceType r) rate[(int)r] += ExtractionRate(m);
            int supply = 0, demand = 0;
            foreach (var head in members.Select(GroupOf).Where(g => g != 0).Distinct())
                if (power.Groups.TryGetValue(head, out var group)) { supply += group.Supply; demand += group.Demand; }
            yield return new CoreEconomy(core.Id, CapacityOf(core.Id), core.StockGrams.Sum(), supply, demand, rate, powered);
        }
    }
}
