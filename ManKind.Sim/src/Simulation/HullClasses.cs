using System;

namespace ManKind.Sim.Simulation;

/// <summary>
/// The attributes of every hull class, in one place.
/// </summary>
public static class HullClasses
{
	/// <summary>
	/// A ship type's class, read by HullKinds.ClassOf; changing it resizes every Plumbline hull.
	/// </summary>
	public const HullClass Plumbline   = HullClass.Class3;
	public const HullClass MaxAtCollar = HullClass.Class3;
	public const HullClass MaxAtHub    = HullClass.Class4;
	/// <summary>
	/// Lands compares against this, so raising it to Class4 lets class 4 hulls land.
	/// </summary>
	public const HullClass MaxLanding  = HullClass.Class3;

	public const HullClass Min = HullClass.Class1;
	public const HullClass Max = HullClass.Class4;

	/// <summary>
	/// A cast byte like 0 or 5 fails here; Lands and CanCarry return false for it instead of
	/// throwing.
	/// </summary>
	public static bool IsValid(HullClass c) => c is >= Min and <= Max;

	/// <summary>
	/// Class 3 is 1.0. Every hull scales with this; the box figures below are class 3's.
	/// </summary>
	public static double Scale(HullClass c) => c switch
	{
		HullClass.Class1 => 0.3,
		HullClass.Class2 => 0.55,
		HullClass.Class3 => 1.00,
		HullClass.Class4 => 2.00,
		_ => throw new ArgumentOutOfRangeException(nameof(c), c, "not a hull class"),
	};

	/// <summary>
	/// The collision volume around the ship's own frame (length, height, width), class 3's
	/// figures scaled by <see cref="Scale"/>.
	/// </summary>
	public static HullBox Box(HullClass c)
	{
		// Throws for an invalid class before any box is built. Example: class 1 gives a LengthHigh
		// of 11.19 × 0.3 ≈ 3.36.
		double k = Scale(c);

		return new HullBox(
			HalfWidth: 11.19 * k,
			Bottom:  -0.60 * k,
			Top: 6.77 * k,
			Nose:  15.02 * k,
			Tail:   12.08 * k
		);
	}

	/// <summary>
	/// The reach of a hull of this class. Class 3's is 470.
	/// </summary>
	public static double Reach(HullClass c) => c switch
	{
		HullClass.Class1 => 150.0,
		HullClass.Class2 => 260.0,
		HullClass.Class3 => 470.0,
		HullClass.Class4 => 940.0,
		_ => throw new ArgumentOutOfRangeException(nameof(c), c, "not a hull class"),
	};

	/// <summary>
	/// Whether a hull of this class can land. Class 4 doesn't land at all.
	/// </summary>
	public static bool Lands(HullClass c) => IsValid(c) && c <= MaxLanding;

	/// <summary>
	/// A hold never carries a ship its own size or bigger.
	/// </summary>
	public static bool CanCarry(HullClass holder, HullClass cargo)
		=> IsValid(holder) && IsValid(cargo) && cargo < holder;
}
