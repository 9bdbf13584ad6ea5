using System;

namespace ManKind.Sim.Simulation;

/// <summary>
/// Hull kinds as the simulation treats them: a ship shape whose class is the attribute.
/// </summary>
public static class HullKinds
{
	/// <summary>
	/// Every HullKind needs a case here; an unlisted kind throws rather than getting a default
	/// class.
	/// </summary>
	public static HullClass ClassOf(HullKind kind) => kind switch
	{
		HullKind.Plumbline => HullClasses.Plumbline,
		_ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "not a hull kind"),
	};
}
