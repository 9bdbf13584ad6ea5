namespace ManKind.Sim.Space
{
	/// <summary>
	/// The air traffic control of SIM_DESIGN section 8: every distance, speed, acceleration, rate and
	/// beat here is FROZEN - faithful to the original's flight model.
	/// The latch/heading machine (<c>ShipMechanics.ShipCoreMechanics</c>) is driven by THESE numbers,
	/// one leg per call; building the rule artifact, the builders and the tests against them is how
	/// the institution rule "comply" is checked (plan 0003 D9). Re-reading the disasm for fidelity
	/// (plan 0004) may retune individual profiles, visibly and through their own changes - never by
	/// accident.
	/// </summary>
	public static class FlightRules
	{
		/// <summary>The fixed tick: the servers' "move beat" (original default OSCaptain.TotalBeat).</summary>
		public const double TickSeconds = 0.1;
		/// <summary>
		/// Must stay the reciprocal of TickSeconds (1 / 0.1 = 10), because OrderSpacingTicks is
		/// derived from it.
		/// </summary>
		public const int TicksPerSecond = 10;

		// Cruise profile (SIM_DESIGN 8.2). PROVISIONAL magnitude - plan 0004 reads
		// OSST2() 0x2c-0x40 before the numbers are tests-worthy to the world.
		public const double CruiseSpeed = 5000;
		/// <summary>
		/// Cruise, Brake, GateIn and GateOut all share this pair in SpeedLimit and Acceleration, so
		/// retuning it changes all four kinds.
		/// </summary>
		public const double CruiseAcceleration = 2500;

		// Clearances and the port axis (original-disasm-flight.md).
		public const double VerticalSpeed = 1250;
		/// <summary>
		/// Climb, Descend, Dip and Ascend all take this speed and acceleration.
		/// </summary>
		public const double VerticalAcceleration = 1250;
		/// <summary>Berth centre to the port's own gate plane.</summary>
		public const int PlanetDescentTicks = 280;
		/// <summary>
		/// 280 ticks * 0.1 s = 28 s. The tick count stays the source and the seconds follow from
		/// it.
		/// </summary>
		public const double PlanetDescentSeconds = PlanetDescentTicks * TickSeconds;
		public const int PlanetAscentTicks = 60;
		/// <summary>
		/// 60 ticks * 0.1 s = 6 s.
		/// </summary>
		public const double PlanetAscentSeconds = PlanetAscentTicks * TickSeconds;
		/// <summary>Surface to the inbound gate plane: 3500 of descent plus 100 port lead.</summary>
		public const double PlanetSurfaceDepartureSeconds = 22;
		/// <summary>
		/// Only the Land kind reads these two.
		/// </summary>
		public const double PlanetDescentSpeed = 300;
		public const double PlanetDescentAcceleration = 40;

		// Glide, bay and the collar (original-disasm-flight.md).
		public const double GlideSpeed = 1000;
		/// <summary>
		/// Numerically tied to the speed, so retuning GlideSpeed retunes the acceleration with it.
		/// BayIn and CollarIn follow the same pattern.
		/// </summary>
		public const double GlideAcceleration = GlideSpeed;
		public const double BayInSpeed = 350;
		public const double BayInAcceleration = BayInSpeed;
		/// <summary>
		/// At TickSeconds these are 15 ticks = 1.5 s and 10 ticks = 1 s.
		/// </summary>
		public const int DoorLeadTicks = 15, DoorLagTicks = 10;
		public const double BayOutSpeed = 1250, BayOutAcceleration = 700;
		public const double CollarInSpeed = 350, CollarInAcceleration = CollarInSpeed;
		public const double CollarOutSpeed = 1250, CollarOutAcceleration = 700;

		/// <summary>The gate approach speed.</summary>
		public const double GateApproachSpeed = 2500;

		/// <summary>The controller beat: the server and clients wake every five ticks.</summary>
		public const int BeatTicks = 5;
		/// <summary>The original separator: a ship needs 25 ticks of air between taking two lane slots.</summary>
		public const int HeadwayTicks = 25;
		/// <summary>The one-heavy cell (SIM_DESIGN 8.5 item 8).</summary>
		public const int HubHeadwayOneHeavy = 31;
		/// <summary>
		/// The two-heavy cell: the original's unsigned arithmetic computes larger on these pairs and
		/// the wire rule keeps only the larger (SIM_DESIGN 8.8 item 35); the artifact inherits it.
		/// </summary>
		public const int HubHeadwayTwoHeavy = 36;
		/// <summary>The largest cell of any in-lane (two heavies): the placement lifetime.</summary>
		public const int MaxHeadwayTicks = 36;
		/// <summary>
		/// The lock zone: one half of an original hull's 727.5 units.
		/// </summary>
		public const double LockZone = 363.75;
		/// <summary>
		/// The release fade: a sized published either gate distance is worth five ticks LAGGED from
		/// the creation tick - and nine EARLIER from the gate-publication or configuration instant -
		/// the frozen quirk of the gate-release component (original-disasm-runtime.md step 13.9);
		/// the server fades the gate mask at this moment for a published gate (plan 0043,
		/// SPACE_GATES_DESIGN section 9, revising SIM_DESIGN section 8.6 item 25). The fade shows
		/// the next ship that it is free to pass.
		/// </summary>
		public const int LockFadeTicks = 5;

		/// <summary>Orders are NOT clamped at numeric entry - the server enqueues what it is sent (SIM_DESIGN 8.4).</summary>
		public const int MaxOrdersPerSecond = 2;
		/// <summary>
		/// 10 / 2 = 5 ticks between orders. This is integer division, so a rate that does not
		/// divide TicksPerSecond truncates: 3 per second gives 3 ticks, not 3.33.
		/// </summary>
		public const int OrderSpacingTicks = TicksPerSecond / MaxOrdersPerSecond;
		/// <summary>The frozen per-ship leg cap; a list reaching it yields one Continue to the requester at the last admitted point, the server advancing.</summary>
		public const int MaxLegs = 16;

		/// <summary>The original's glide depth (ports of six blocks of 2500); revised to 800 in the artifacts (SIM_DESIGN 8.4).</summary>
		public const double GlideDepth = 400;
		/// <summary>The shared hub port's glide depth in the artifacts - the second port's depth.</summary>
		public const double HubGlideDepth = 2 * GlideDepth;

		/// <summary>
		/// The planner headway - the EXACT original derivation: the larger of this ship's wire size
		/// and the lead at the entry. Light-light is the unit (SIM_DESIGN 8.8 item 35); the
		/// two-heavy pair is the unsigned wrap that the artifact keeps.
		/// </summary>
		public static int Headway(LaneRef lane, Simulation.HullSize lead, Simulation.HullSize follow) {
			// Only the hub's in-lane depends on hull sizes. Every out-lane and every non-hub
			// in-lane uses the flat 25 ticks, whatever the sizes.
			if (lane.Kind != LaneKind.In || lane.Part != StationPart.Hub) return HeadwayTicks;
			// Counts the heavies in the pair, from 0 to 2. Light and Medium count alike, and
			// swapping lead and follow gives the same result.
			int hand = (lead == Simulation.HullSize.Heavy ? 1 : 0)
				+ (follow == Simulation.HullSize.Heavy ? 1 : 0);
			// 0 heavies gives 25, 1 gives 31 and 2 gives 36. MaxHeadwayTicks must stay at least
			// the largest of these.
			return hand switch { 0 => HeadwayTicks, 1 => HubHeadwayOneHeavy, _ => HubHeadwayTwoHeavy };
		}

		/// <summary>The route-table form, used by the tests and the ship core.</summary>
		public static int Headway(int lane, Simulation.HullSize lead, Simulation.HullSize follow) =>
			Headway(SpaceLayout.LaneOf((byte)lane), lead, follow);

		// The per-kind motion rules (8.2): a leg's TABLE domain on the original's 0x28/0x2a tables
		// crossed with 8.7's turn pauses. The cruise/descend/climb/port magnitudes are the frozen
		// heteroclinic (original-disasm-flight.md: 5000/5000/1250/1250/300/1250); the glide constants above are
		// frozen under the same proof (glide-1000.md - three endpoint numbers set 1000, bay 350/1250,
		// collar 350/700; the unlisted 1000 m/s cap is the heteroclinic's attractor, and the collar
		// SPPED acceleration 700 stopped the series locally). The wire
		// values are S = 5000 (8.4); no 0x26/0x2c byte is a profile-table entry (8.7). These retune
		// the tables - visibly and through their own changes (plan 0004).

		/// <summary>Each kind's speed limit in m/s.</summary>
		public static double SpeedLimit(LegKind kind) => kind switch {
			LegKind.Wait => 0,
			LegKind.Cruise or LegKind.Brake or LegKind.GateIn or LegKind.GateOut => CruiseSpeed,
			LegKind.Climb or LegKind.Descend or LegKind.Dip or LegKind.Ascend => VerticalSpeed,
			LegKind.Land => PlanetDescentSpeed,
			LegKind.Glide => GlideSpeed,
			LegKind.BayIn => BayInSpeed,
			LegKind.BayOut => BayOutSpeed,
			LegKind.CollarIn => CollarInSpeed,
			LegKind.CollarOut => CollarOutSpeed,
			_ => 0,
		};

		/// <summary>Each kind's acceleration magnitude in m/s2 (the hyperbolic approach of 8.2).</summary>
		public static double Acceleration(LegKind kind) => kind switch {
			LegKind.Cruise or LegKind.Brake or LegKind.GateIn or LegKind.GateOut => CruiseAcceleration,
			LegKind.Climb or LegKind.Descend or LegKind.Dip or LegKind.Ascend => VerticalAcceleration,
			LegKind.Land => PlanetDescentAcceleration,
			LegKind.Glide => GlideAcceleration,
			LegKind.BayIn => BayInAcceleration,
			LegKind.BayOut => BayOutAcceleration,
			LegKind.CollarIn => CollarInAcceleration,
			LegKind.CollarOut => CollarOutAcceleration,
			_ => 0,
		};
	}
}
