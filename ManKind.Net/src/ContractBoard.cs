using System;
using System.Collections.Generic;
using ManKind.Sim.Station;
using LiteNetLib.Utils;
using System.Linq;
using ManKind.Sim.Terrain;

namespace ManKind.Net;

/// <summary>
/// The contract board a viewer draws: the contracts open at the viewed planet
/// on a given day, and which of them this viewer has completed.
/// </summary>
public sealed record ContractBoard(
    long Day,
    IReadOnlyList<Contract> Contracts,
    IReadOnlyList<int> Done)             // contract ids this viewer has completed
{
    public void Write(NetDataWriter w)
    {
        w.Put(Day);
        // The count travels as one byte, so the reader expects at most 255 entries.
        w.Put((byte)Contracts.Count);
        foreach (var c in Contracts)
        {
            w.Put(c.Id);
            w.Put((byte)c.Resource);
            w.Put(c.Grams);
            w.Put(c.Reward);
            // Done is sent only as a flag on each listed contract. Completed ids that are not on
            // this board are not sent.
            w.Put(Done.Contains(c.Id));
        }
    }

    public static ContractBoard Read(NetDataReader r)
    {
        long day = r.GetLong();
        int n = r.GetByte();
        var cs = new List<Contract>(n);
        var done = new List<int>();
        for (int i = 0; i < n; i++)
        {
            // The field order and widths must mirror Write: int id, byte resource, long grams,
            // long reward, then the done flag.
            var c = new Contract(r.GetInt(), (ResourceType)r.GetByte(), r.GetLong(), r.GetLong());
            cs.Add(c);
            if (r.GetBool()) done.Add(c.Id);
        }
        return new ContractBoard(day, cs, done);
    }
}
