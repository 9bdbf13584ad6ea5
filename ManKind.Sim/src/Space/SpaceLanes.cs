namespace ManKind.Sim.Space
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// The two SPACE occupancy tables (plan 0011) - the typed replacement of the unmanned ships'
	/// two void*[] per port and the flat two-lane * six-position int[] - behind the public indexes.
	/// The "reservation ledger of space": ships own destinations.
	/// </summary>
	/// <remarks>
	/// <para>
	/// <b>In-lanes</b> are positions with a holder: the protected audit (plan 0005 item 3) - a player
	/// reserves a free slot, only the holder releases a held one, the release reports whether it
	/// owned the slot. The geometry is now a ctor parameter (plan 0027): the routing graph's own
	/// per-port counts and the out-lane count, defaults reproducing the bytes. NEVER {0} for
	/// lanelessness ({0} is the FREE marker).
	/// </para>
	/// <para>
	/// <b>Out-lanes</b> are times - the ShipRoutePlanner's synchronisation per the interlock doctrine:
	/// every out-lane admission must fit behind - or ahead of - the REAL ticket sets, handling
	/// multiple departing ships per port. Not a flat time array: tickets carry the ship's hull size,
	/// and the headway depends on the two ships' sizes (plan 0004 section 8.5, item 35): the writer
	/// uses whatever headway matches its own size vs the lead's - and lifetime is the largest
	/// headway of any kind.
	/// </para>
	/// <para>
	/// Times are absolute server ticks on a 64-bit line (plan 0011), so the planner's gap test
	/// never compares wrapped tickets.
	/// </para>
	/// </remarks>
	internal sealed class SpaceLanes
	{
		/// <summary>The free marker - player id 0 never holds a position.</summary>
		public const int Free = 0;

		/// <summary>
		/// Position count per in-lane. Every entry is positive, as the constructor enforces.
		/// </summary>
		private readonly int[] _positions;
		/// <summary>
		/// Offset of each in-lane's first slot in the flat _holders array. For counts {3, 2, 4}
		/// this is {0, 3, 5}.
		/// </summary>
		private readonly int[] _first;
		/// <summary>
		/// One slot per position across all in-lanes. Free (0) marks an empty slot.
		/// </summary>
		private readonly int[] _holders;
		/// <summary>
		/// One list per out-lane, kept in ascending tick order. NextFree, FirstFit and InsertAt all
		/// rely on that order.
		/// </summary>
		private readonly List<Ticket>[] _tickets;

		/// <summary>The default table: six in-lanes and nine out-lanes.</summary>
		public SpaceLanes() : this(Enumerable.Range(0, 6).Select(SpaceLayout.PositionsOf).ToArray(), 9) {
		}

		/// <summary>The geometry form (plan 0027): one position count per PORT (the graph's
		/// <see cref="Battle.Routes.RoutingTable.PositionsPerPort"/>), one lane per out-lane.</summary>
		public SpaceLanes(IReadOnlyList<int> positions, int lanes) {
			// Rejects an empty geometry, any non-positive count, and fewer out-lanes than
			// in-lanes.
			if (positions.Count == 0 || positions.Any(p => p <= 0) || lanes < positions.Count) throw new ArgumentOutOfRangeException(nameof(positions));
			_positions = positions.ToArray();
			_first = new int[_positions.Length];
			var first = 0;
			// Running prefix sum. After the loop, first is the total number of positions, e.g. 9
			// for {3, 2, 4}.
			for (var p = 0; p < _positions.Length; p++) { _first[p] = first; first += _positions[p]; }
			_holders = new int[first];
			_tickets = new List<Ticket>[lanes];
			for (var lane = 0; lane < _tickets.Length; lane++) _tickets[lane] = new List<Ticket>();
		}

		private SpaceLanes(SpaceLanes other) {
			// The geometry arrays are shared between copies, since only a constructor ever writes
			// them.
			_positions = other._positions;
			_first = other._first;
			// Holders and ticket lists are copied, so reserving, taking or pruning on a clone
			// leaves the source untouched. Ticket is a value type, so copying the list copies the
			// tickets.
			_holders = (int[])other._holders.Clone();
			_tickets = other._tickets.Select(t => new List<Ticket>(t)).ToArray();
		}

		/// <summary>The in-lane count - the plan 0027 geometry's "the lane array's own count".</summary>
		public int InLanes => _positions.Length;
		/// <summary>The out-lane count.</summary>
		public int LaneCount => _tickets.Length;

		/// <summary>One in-lane's position count.</summary>
		public int Positions(int inLane) => (uint)inLane < (uint)_positions.Length ? _positions[inLane] : throw new ArgumentOutOfRangeException(nameof(inLane), $"in-lane {inLane}");

		/// <summary>An independent copy - the streaming flush's in-lane staging (plan 0015 D3).</summary>
		public SpaceLanes Clone() => new SpaceLanes(this);

		/// <summary>The rider at an in-lane position, 0 = free.</summary>
		public int HolderOf(int inLane, int position) => _holders[Index(inLane, position)];

		/// <summary>The lowest free position of an in-lane, -1 if full.</summary>
		public int LowestFree(int inLane) {
			// Scans in position order, so the lowest free index wins.
			for (var position = 0; position < Positions(inLane); position++) if (_holders[Index(inLane, position)] == Free) return position;
			return -1;
		}

		/// <summary>The held positions of an in-lane - the lane-load pressure's reader.</summary>
		public int HeldCount(int inLane) {
			var held = 0;
			for (var position = 0; position < Positions(inLane); position++) if (_holders[Index(inLane, position)] != Free) held++;
			return held;
		}

		/// <summary>Claims a position for a rider; only the holder may reserve back (plan 0005 item 3).</summary>
		public void Reserve(int inLane, int position, int playerId) {
			// 0 is the Free marker, so storing it would look like an empty slot.
			if (playerId == Free) throw new ArgumentException("player id 0 cannot hold a position", nameof(playerId));
			var index = Index(inLane, position);
			// Re-reserving by the current holder does not throw and leaves the slot unchanged.
			if (_holders[index] != Free && _holders[index] != playerId) throw new InvalidOperationException($"in-lane {inLane} position {position} is held by {_holders[index]}, not free for {playerId}");
			_holders[index] = playerId;
		}

		/// <summary>Releases a position - only the holder may; true iff the release happened.</summary>
		public bool Release(int inLane, int position, int playerId) {
			var index = Index(inLane, position);
			// A wrong holder, or the Free id on an empty slot, returns false and changes nothing.
			if (_holders[index] != playerId || playerId == Free) return false;
			_holders[index] = Free;
			return true;
		}

		private int Index(int inLane, int position) {
			// The unsigned compare rejects negatives and values too large in one test. The in-lane
			// check runs first, so _positions[inLane] is never read out of range.
			if ((uint)inLane >= (uint)_positions.Length || (uint)position >= (uint)_positions[inLane]) throw new ArgumentOutOfRangeException(nameof(position), $"in-lane {inLane} position {position}");
			// For counts {3, 2, 4}, in-lane 1 position 1 maps to index 3 + 1 = 4.
			return _first[inLane] + position;
		}

		/// <summary>The lane's tickets in ascending time order (a copy).</summary>
		public IReadOnlyList<long> Tickets(int lane) => LaneList(lane).Select(t => t.Tick).ToArray();

		/// <summary>The tickets with their sizes, ascending - for a caller's re-planning.</summary>
		public IReadOnlyList<(long Tick, Simulation.HullSize Size)> TicketsWithSize(int lane) =>
			LaneList(lane).Select(t => (t.Tick, t.Size)).ToArray();

		/// <summary>
		/// A ticket's lifetime: the largest headway against ANY size, on the lane's own geometry.
		/// </summary>
		public static int Lifetime(int lane, Simulation.HullSize hullSize) {
			var lifetime = 0;
			// Walks every size from Light to Heavy. On the hub in-lane this gives Light 31 and
			// Heavy 36; on any other lane it gives 25.
			for (var size = Simulation.HullSize.Light; size <= Simulation.HullSize.Heavy; size++) {
				lifetime = Math.Max(lifetime, FlightRules.Headway(lane, hullSize, size));
			}
			return lifetime;
		}

		/// <summary>The "past except the head" query: the earliest a ship may claim the tail slot - after the latest ticket, respecting the taker's headway.</summary>
		public long NextFree(int lane, long now, Simulation.HullSize hullSize = Simulation.HullSize.Medium) {
			var list = LaneList(lane);
			// An empty lane imposes no wait.
			if (list.Count == 0) return now;
			// Only the last ticket is checked, because the list is sorted. A last ticket at 100 on
			// a non-hub lane gives 125.
			return Math.Max(now, list[^1].Tick + FlightRules.Headway(lane, list[^1].Size, hullSize));
		}

		/// <summary>
		/// The interlock's fit: the earliest tick at or after <paramref name="earliest"/> with
		/// tickets.last + H(ticket, taker) &lt;= t and tickets.first &gt;= t + H(taker, ticket), times
		/// absolute so tickets behind <paramref name="now"/> have dropped out, the taker's headway
		/// depending on the sizes (plan 0004 section 8.5, item 35).
		/// </summary>
		public long Earliest(int lane, long earliest, long now, Simulation.HullSize hullSize) => FirstFit(lane, LaneList(lane), earliest, now, hullSize);

		/// <summary>
		/// <see cref="Earliest"/> over the set with <paramref name="othersFirst"/> inserted as if
		/// committed - the Free-out tie-break's pre-simulation (plan 0016 item 4): each rival - in
		/// presentation order - is fitted (never earlier than its own plan's realised tick) and
		/// joins the set before the caller's own fit.
		/// </summary>
		public long EarliestAfter(int lane, long earliest, long now, Simulation.HullSize hullSize, IReadOnlyList<(long Tick, Simulation.HullSize Size)> othersFirst) {
			// With no rivals, the lane is fitted directly and nothing is copied.
			if (othersFirst.Count == 0) return Earliest(lane, earliest, now, hullSize);
			// A working copy, so the rivals are never committed to the real lane.
			var list = new List<Ticket>(LaneList(lane));
			foreach (var (tick, size) in othersFirst) {
				// Each rival is fitted from its own tick against the lane and the rivals placed
				// before it.
				var slot = FirstFit(lane, list, tick, now, size);
				// Inserted sorted, because the next FirstFit needs ascending order.
				list.Insert(InsertAt(list, slot), new Ticket(slot, size));
			}
			return FirstFit(lane, list, earliest, now, hullSize);
		}

		private static long FirstFit(int lane, List<Ticket> tickets, long earliest, long now, Simulation.HullSize hullSize) {
			// Never earlier than now.
			var t = Math.Max(earliest, now);
			foreach (var ticket in tickets) {
				var h = FlightRules.Headway(lane, ticket.Size, hullSize);
				// Skips a ticket whose headway against the taker has already run out.
				if (ticket.Tick + h <= now) continue;
				// A ticket at or before t pushes t to the end of its headway.
				if (ticket.Tick <= t) { if (t < ticket.Tick + h) t = ticket.Tick + h; }
				else if (ticket.Tick < t + FlightRules.Headway(lane, hullSize, ticket.Size)) t = ticket.Tick + h;
			}
			return t;
		}

		/// <summary>Takes the earliest legal slot, inserted sorted - plan 0011's sorted-array replacement, prune then insert.</summary>
		public long Take(int lane, long earliest, long now, Simulation.HullSize hullSize) {
			// Pruning before the fit keeps expired tickets from piling up. FirstFit would skip
			// them anyway.
			Prune(lane, now);
			var tick = Earliest(lane, earliest, now, hullSize);
			Insert(lane, tick, hullSize);
			return tick;
		}

		/// <summary>Inserts a ticket sorted - the CancelFurtherOrders rebuild.</summary>
		public void Insert(int lane, long tick, Simulation.HullSize hullSize) {
			// Inserts the caller's tick as given, without any fit check.
			var list = LaneList(lane);
			list.Insert(InsertAt(list, tick), new Ticket(tick, hullSize));
		}

		private static int InsertAt(List<Ticket> list, long tick) {
			// Scans from the tail, so appending a new latest tick costs nothing. A tick equal to
			// an existing one lands after it.
			var at = list.Count; while (at > 0 && list[at - 1].Tick > tick) at--; return at;
		}

		/// <summary>Cancels the ticket of a non-current leg at its start tick; false for the current leg (the leg advance's ticket).</summary>
		public bool Cancel(int lane, long start, long now) {
			// A leg whose start is already past is the current leg and keeps its ticket. A start
			// equal to now can still be cancelled.
			if (start < now) return false;
			var list = LaneList(lane);
			// Removes the first ticket at exactly that tick, whatever its size.
			var index = list.FindIndex(t => t.Tick == start);
			if (index < 0) return false;
			list.RemoveAt(index);
			Prune(lane, now);
			return true;
		}

		/// <summary>
		/// A ticket expires once its tick plus the lifetime for its size is reached. A hub heavy at
		/// 100 drops at now &gt;= 136.
		/// </summary>
		private void Prune(int lane, long now) => LaneList(lane).RemoveAll(t => t.Tick + Lifetime(lane, t.Size) <= now);

		/// <summary>
		/// The unsigned compare rejects negative lane numbers as well.
		/// </summary>
		private List<Ticket> LaneList(int lane) => (uint)lane < (uint)_tickets.Length ? _tickets[lane] : throw new ArgumentOutOfRangeException(nameof(lane), $"lane {lane}");

		private readonly record struct Ticket(long Tick, Simulation.HullSize Size);
	}
}
