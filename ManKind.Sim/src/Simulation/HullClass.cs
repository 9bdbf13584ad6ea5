namespace ManKind.Sim.Simulation;

/// <summary>
/// The game's capacity unit. A hull, a hold, and a piece of cargo are all one of these; what
/// fits where is the single rule (<see cref="HullClasses"/>).
///
/// <para>No "none" value: a hull always has a class.</para>
/// </summary>
public enum HullClass : byte
{
	/// <summary>
	/// Values start at 1 and stay in order, because IsValid and CanCarry compare them as numbers.
	/// </summary>
	Class1 = 1,
	Class2 = 2,
	Class3 = 3,
	Class4 = 4,
}
