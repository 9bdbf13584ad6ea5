using LiteNetLib.Utils;
using ManKind.Sim.Combat;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Units;

namespace ManKind.Net;

/// <summary>
/// One standing plan as it is on the wire.
/// </summary>
/// <remarks>
/// <see cref="Next"/> is cut to a byte as it crosses the wire.
/// </remarks>
public sealed record PlanRecord(
    int Id,
    PlanOp Op,
    PlanState State,
    PlanEnd End,
    CommandResult Refusal,
    int[] Members,
    CellId[] Points,
    int Next,
    int Target);

/// <summary>
/// The Manoeuvre Orders codec.
/// </summary>
public static class UnitPlanCodec
{
    /// <summary>The last <see cref="PlanOp"/> a decoder accepts, named here so a new operation is one constant rather than a hunt.</summary>
    public const PlanOp LastOp = PlanOp.Attack;

    /// <summary>Bytes an order writes for <paramref name="n"/> subjects and <paramref name="m"/> points.</summary>
    public static int OrderBytes(int n, int m) => 15 + 4 * n + 5 * m;

    /// <summary>Bytes an Attack order writes for <paramref name="n"/> subjects: request, operation, plan, count, subjects, kind, target, confirmed.</summary>
    public static int AttackBytes(int n) => 16 + 4 * n;

    /// <summary>Writes an order by hand.</summary>
    public static void WriteOrder(NetDataWriter w, int request, UnitOrderMessage order)
    {
        w.Put(request);
        w.Put((byte)order.Op);
        w.Put(order.Plan);
        // Readers accept only 1 to 64 subjects.
        w.Put((byte)order.Units.Length);
        foreach (var c in order.Units) w.Put(c);
        if (order.Op == PlanOp.Attack)
        {
            w.Put((byte)order.TargetKind);
            w.Put(order.Target);
            w.Put((byte)(order.Confirmed ? 1 : 0));
        }
        else
        {
            w.Put((byte)order.Points.Length);
            foreach (var c in order.Points) Codec.PutCell(w, c);
            w.Put(order.Target);
        }
    }

    /// <summary>Decodes an Orders message, rejecting one whose length does not match its counts.</summary>
    public static bool TryReadOrder(byte[] message, out int request, out UnitOrderMessage order)
    {
        order = null!;
        // The request is set whenever its four bytes exist, even when the method returns false. It
        // is zero when they don't.
        request = message.Length >= 1 + sizeof(int) ? BitConverter.ToInt32(message, 1) : 0;
        var tail = message.Length - 1;
        // A connection that claims more subjects than the message holds must not be read past its end.
        if (tail < 10) return false;
        var op = message[5];
        var n = message[10];
        // The subject count must be 1 to 64, and the message must reach index 11 + 4n, where the
        // point count or the attack kind sits. With n = 2, the subjects fill bytes 11 to 18 and
        // byte 19 holds that field.
        if (op > (byte)LastOp || n == 0 || n > 64 || tail < 11 + 4 * n) return false;
        if (op == (byte)PlanOp.Attack) return TryReadAttack(message, n, out order);
        var m = message[11 + 4 * n];
        // This compares the point count with the rule, so the total length must match exactly. For
        // example, n = 2 and m = 3 need 15 + 8 + 15 = 38 bytes after the opcode.
        if (m > UnitPlanner.MaxPoints || tail != OrderBytes(n, m)) return false;
        var r = new NetDataReader(message);
        // These calls skip the opcode, request, operation and subject count that were already
        // checked by index.
        r.GetByte();
        r.GetInt();
        r.GetByte();
        var plan = r.GetInt();
        r.GetByte();
        var units = new int[n];
        for (var i = 0; i < n; i++) units[i] = r.GetInt();
        r.GetByte();
        var points = new CellId[m];
        for (var i = 0; i < m; i++) points[i] = Codec.GetCell(r);
        order = new UnitOrderMessage((PlanOp)op, plan, units, points, r.GetInt());
        return true;
    }

    static bool TryReadAttack(byte[] message, int n, out UnitOrderMessage order)
    {
        order = null!;
        // Checking the exact length first keeps the kind index, 11 + 4n, and the confirmed index,
        // 16 + 4n, inside the message.
        if (message.Length - 1 != AttackBytes(n)) return false;
        var kind = message[11 + 4 * n];
        var confirmed = message[16 + 4 * n];
        if (kind > (byte)CombatRefKind.Stray || confirmed > 1) return false;
        var r = new NetDataReader(message);
        r.GetByte();
        r.GetInt();
        r.GetByte();
        var plan = r.GetInt();
        r.GetByte();
        var units = new int[n];
        for (var i = 0; i < n; i++) units[i] = r.GetInt();
        r.GetByte();
        var target = r.GetInt();
        // Attack orders carry no points.
        order = new UnitOrderMessage(PlanOp.Attack, plan, units, [], target, (CombatRefKind)kind, confirmed == 1);
        return true;
    }

    /// <summary>Translates one standing plan into its wire form.</summary>
    public static PlanRecord Record(UnitPlan p) => new(
        p.Id,
        p.Op,
        p.State,
        p.End,
        p.Refusal,
        [.. p.Members],
        [.. p.Points],
        p.Next,
        p.Target);

    /// <summary>Writes every standing plan as one rollup. Clears the writer first, as every rollup encoder here does.</summary>
    public static void WritePlans(NetDataWriter w, IReadOnlyList<PlanRecord> plans)
    {
        w.Reset();
        // TryReadPlans expects this opcode to be consumed before it runs.
        w.Put((byte)55);
        // The count and the loop both stop at 255, so the count always matches what follows.
        w.Put((byte)Math.Min(plans.Count, byte.MaxValue));
        foreach (var p in plans.Take(byte.MaxValue))
        {
            w.Put(p.Id);
            w.Put((byte)p.Op);
            w.Put((byte)p.State);
            w.Put((byte)p.End);
            w.Put((byte)p.Refusal);
            w.Put((byte)Math.Min(p.Members.Length, byte.MaxValue));
            foreach (var c in p.Members.Take(byte.MaxValue)) w.Put(c);
            w.Put((byte)Math.Min(p.Points.Length, byte.MaxValue));
            foreach (var c in p.Points.Take(byte.MaxValue)) Codec.PutCell(w, c);
            // Next goes out as one byte. Negative values become 0, and 300 becomes 255.
            w.Put((byte)Math.Clamp(p.Next, 0, byte.MaxValue));
            w.Put(p.Target);
        }
    }

    /// <summary>Reads a plans rollup whose opcode has already been consumed, emptying the list on any short read.</summary>
    public static bool TryReadPlans(NetDataReader r, out List<PlanRecord> plans)
    {
        plans = [];
        try
        {
            var count = r.GetByte();
            for (var p = 0; p < count; p++)
            {
                var id = r.GetInt();
                var op = (PlanOp)r.GetByte();
                var state = (PlanState)r.GetByte();
                var end = (PlanEnd)r.GetByte();
                var refusal = (CommandResult)r.GetByte();
                var members = new int[r.GetByte()];
                for (var i = 0; i < members.Length; i++) members[i] = r.GetInt();
                var points = new CellId[r.GetByte()];
                for (var i = 0; i < points.Length; i++) points[i] = Codec.GetCell(r);
                var next = r.GetByte();
                var target = r.GetInt();
                plans.Add(new PlanRecord(id, op, state, end, refusal, members, points, next, target));
            }
            // Trailing bytes fail the read, but the plans already read stay in the list.
            return r.AvailableBytes == 0;
        }
        catch (Exception)
        {
            // Clearing here means a caller never gets a partial list after a short read.
            plans.Clear();
            return false;
        }
    }
}
