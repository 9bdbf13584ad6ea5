using System.Collections.Generic;
using System.Linq;
using ManKind.Sim.Grid;
using ManKind.Sim.Simulation;
using ManKind.Sim.Units;

namespace ManKind.Client;

/// <summary>
/// The client end of order plans: Shift-held commands accumulate per unit
/// set, send against one plan (the first creating it), and go out one in
/// flight at a time. When the server finds no route, the sent points
/// return to the pending list.
/// </summary>
public sealed class ShiftRoute
{
    private (PlanOp Op, int Target)? _end;
    private int? _inFlight;
    private (PlanOp Op, int Target)? _sentEnd;
    private bool _ended;
    private int[] _units = [];
    private readonly List<CellId> _pending = [];
    private List<CellId> _sent = [];

    /// <summary>The server's plan for the pending units — 0 until one answers.</summary>
    public int Plan { get; private set; }

    /// <summary>The pending units — the first Shift-order's.</summary>
    public IReadOnlyList<int> Units => _units;

    /// <summary>The pending points in client order, not yet sent.</summary>
    public IReadOnlyList<CellId> Pending => _pending;

    public bool InFlight => _inFlight != null;

    public void Add(IReadOnlyList<int> units, PlanOp op, CellId point, int target = 0)
    {
        // A plan that already ended, or a different unit set, starts a fresh round.
        if (_ended || !SameUnits(units)) Reset(units);
        if (op == PlanOp.Waypoints) {
            _pending.Add(point);
            return;
        }
        _end = (op, target);
    }

    /// <summary>The next request's parts — null while one's in flight or nothing's pending.</summary>
    public RouteOrder? Next()
    {
        if (_inFlight != null || (_pending.Count == 0 && _end == null)) return null;
        // With an end pending, one of the eight slots stays free for it. For example, 10 points
        // plus an end send 7 now, leaving 3 and the end.
        int room = _end != null ? 7 : 8;
        var taken = _pending.Take(room).ToArray();
        // The end goes only with the batch that empties the pending list, so it always follows
        // every point.
        var end = _pending.Count <= room ? _end : null;
        if (end == null && taken.Length == 0) return null;
        return new RouteOrder(end?.Op ?? PlanOp.Waypoints, Plan, _units, taken, end?.Target ?? 0);
    }

    /// <summary>The order just went out as <paramref name="request"/>.</summary>
    public void Sent(int request, RouteOrder order)
    {
        _inFlight = request;
        _sent = order.Points.ToList();
        _pending.RemoveRange(0, _sent.Count);
        _sentEnd = order.Op == PlanOp.Waypoints ? null : (order.Op, order.Target);
        // The end leaves the queue once it is sent, so it never goes out twice.
        if (_sentEnd != null) _end = null;
    }

    /// <summary>The request's answer — success records the plan; a missing route puts the sent points back.</summary>
    public void Answered(int request, CommandResult result, int value)
    {
        // Answers to any other request, or when nothing is in flight, are ignored.
        if (request != _inFlight) return;
        _inFlight = null;
        if (result == CommandResult.Ok) {
            Plan = value;
            // The next Add then resets, so later points start a new plan.
            if (_sentEnd != null) _ended = true;
        } else if (result == CommandResult.NoPath) {
            // Inserting at the front puts the sent points back ahead of points added while the
            // request was out.
            _pending.InsertRange(0, _sent);
            // An end added while the request was out wins over the one that was sent.
            _end ??= _sentEnd;
        }
        // Any result other than NoRoute drops the sent points.
        _sent = [];
        _sentEnd = null;
    }

    /// <summary>A new plan round: empty, nothing in flight.</summary>
    public void Reset(IReadOnlyList<int>? units = null)
    {
        _units = units?.ToArray() ?? [];
        _pending.Clear();
        _end = null;
        _inFlight = null;
        _sent = [];
        _sentEnd = null;
        _ended = false;
        Plan = 0;
    }

    /// <summary>
    /// Order of ids does not matter.
    /// </summary>
    private bool SameUnits(IReadOnlyList<int> units) =>
        _units.Length == units.Count && !units.Except(_units).Any();
}
